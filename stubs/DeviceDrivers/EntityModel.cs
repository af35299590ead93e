// Stand-in for Crestron Home's driver entity model (Crestron.DeviceDrivers.EntityModel and
// .EntityModel.Data): the definition, metadata, value and result types a driver constructs, kept
// as plain data.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>Resolves entity types for the members; the stand-in has none to resolve.</summary>
    public class EntityTypeLookup
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Unspecified,
        Boolean,
        String
    }

    public enum DriverEntityCommandResult
    {
        Completed,
        Failure
    }

    public class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>A boolean or string value read from a property or handed to a command.</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(bool value)
        {
            _value = value;
        }

        public DriverEntityValue(string value)
        {
            _value = value;
        }

        public T GetValue<T>()
        {
            return (T)_value;
        }

        public override string ToString()
        {
            return _value == null ? string.Empty : _value is bool flag ? (flag ? "true" : "false") : _value.ToString();
        }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, object objectType)
        {
            Type = type;
        }

        public DriverEntityValueType Type { get; }
    }

    public class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition(DriverEntityValueType type, DriverEntityLocalizedString friendlyName)
        {
            Type = type;
            FriendlyName = friendlyName;
        }

        public DriverEntityValueType Type { get; }
        public DriverEntityLocalizedString FriendlyName { get; }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType itemType, object objectType,
            DriverEntityLocalizedString friendlyName, object description, object minimum, object maximum, object step, object units, object values)
        {
            return new DriverEntityPropertyDefinition(type, friendlyName);
        }
    }

    public class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isWritable, bool isReadable, bool isProgrammable)
        {
            IsReadable = isReadable;
        }

        public bool IsReadable { get; }
    }

    public class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName, object description, DriverEntityTypeDefinition type)
        {
            FriendlyName = friendlyName;
            Type = type;
        }

        public DriverEntityLocalizedString FriendlyName { get; }
        public DriverEntityTypeDefinition Type { get; }
    }

    public class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, object result, object description,
            DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    public class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool isProgrammable, bool isHidden)
        {
            IsProgrammable = isProgrammable;
        }

        public bool IsProgrammable { get; }
    }

    public class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public DriverEntityLocalizedString FriendlyName { get; }
    }

    public class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool isProgrammable, string[] tags)
        {
            IsProgrammable = isProgrammable;
        }

        public bool IsProgrammable { get; }
    }

    /// <summary>One raising of an event, named by the event's id.</summary>
    public class DriverEntityEvent
    {
        public DriverEntityEvent(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
