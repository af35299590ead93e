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

    // The definitions and metadata are taken as a driver builds them; the stand-in host reads
    // none of them.
    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, object objectType)
        {
        }
    }

    public class DriverEntityPropertyDefinition
    {
        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType itemType, object objectType,
            DriverEntityLocalizedString friendlyName, object description, object minimum, object maximum, object step, object units, object values)
        {
            return new DriverEntityPropertyDefinition();
        }
    }

    public class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isWritable, bool isReadable, bool isProgrammable)
        {
        }
    }

    public class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName, object description, DriverEntityTypeDefinition type)
        {
        }
    }

    public class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, object result, object description,
            DriverEntityLocalizedString friendlyName)
        {
        }
    }

    public class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool isProgrammable, bool isHidden)
        {
        }
    }

    public class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString friendlyName)
        {
        }
    }

    public class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool isProgrammable, string[] tags)
        {
        }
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
