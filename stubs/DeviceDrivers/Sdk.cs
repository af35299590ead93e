// Stand-in for Crestron Home's driver SDK (Crestron.DeviceDrivers.SDK and .SDK.EntityModel): the
// entry point and controller types a driver builds on, the member instances it defines, and the
// few calls through which the host drives a driver: hand the entity its configuration, read its
// UI definition, read a property, run a command and subscribe to an event.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the host tells a driver it creates: its id and the room it sits in.</summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId, string roomName)
        {
            ControllerId = controllerId;
            RoomName = roomName;
        }

        public string ControllerId { get; }
        public string RoomName { get; }
    }

    /// <summary>The resources a driver carries; the stand-in host reads none of them.</summary>
    public class DriverImplementationResources
    {
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources();
        }
    }

    /// <summary>The calls through which the host drives a driver.</summary>
    public abstract class DriverController
    {
        public abstract void Configure(IDictionary<string, string> configuration);
        public abstract string GetUiDefinition();
        public abstract DriverEntityValue? GetProperty(string name);
        public abstract DriverEntityCommandResult RunCommand(string name, IDictionary<string, DriverEntityValue> args);
        public abstract Action Subscribe(string eventName, Action<DriverEntityEvent> handler);
        public abstract IEnumerable<string> PropertyNames { get; }
        public abstract IEnumerable<string> CommandNames { get; }
        public abstract IEnumerable<string> EventNames { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public interface IDriverControllerLocalization
    {
    }

    /// <summary>Takes the configuration the installer enters for a driver.</summary>
    public interface IConfigurationController
    {
        void ApplyConfiguration(IDictionary<string, string> values);
    }

    /// <summary>What the host reads of an entity: its UI definition and its members by name.</summary>
    public interface IDriverEntity
    {
        string GetUiDefinition();
        IDictionary<string, PropertyInstance> Properties { get; }
        IDictionary<string, CommandInstance> Commands { get; }
        IDictionary<string, EventInstance> Events { get; }
    }

    public abstract class EventInstance
    {
        protected EventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
        }

        public abstract Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup);
    }

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterNames)
        {
        }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback);
    }

    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
        }

        public abstract DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup);
    }

    /// <summary>An entity with its id and the controller that takes its configuration.</summary>
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, IDriverEntity entity, IConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public IDriverEntity Entity { get; }
        public IConfigurationController ConfigurationController { get; }
    }

    /// <summary>Hands each host call to the entity's member of that name.</summary>
    public class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _entity;
        private readonly EntityTypeLookup _lookup = new EntityTypeLookup();

        public DispatchingDeviceController(ConfigurableDriverEntity entity, DriverControllerCreationArgs args, IDriverControllerLocalization localization)
        {
            _entity = entity;
        }

        public override IEnumerable<string> PropertyNames => _entity.Entity.Properties.Keys;
        public override IEnumerable<string> CommandNames => _entity.Entity.Commands.Keys;
        public override IEnumerable<string> EventNames => _entity.Entity.Events.Keys;

        public override void Configure(IDictionary<string, string> configuration)
        {
            _entity.ConfigurationController.ApplyConfiguration(configuration);
        }

        public override string GetUiDefinition()
        {
            return _entity.Entity.GetUiDefinition();
        }

        public override DriverEntityValue? GetProperty(string name)
        {
            return _entity.Entity.Properties.TryGetValue(name, out var property) ? property.GetValue(_entity.Entity, _lookup) : null;
        }

        public override DriverEntityCommandResult RunCommand(string name, IDictionary<string, DriverEntityValue> args)
        {
            if (!_entity.Entity.Commands.TryGetValue(name, out var command))
            {
                return DriverEntityCommandResult.Failure;
            }
            var result = DriverEntityCommandResult.Failure;
            command.Execute(_entity.Entity, args ?? new Dictionary<string, DriverEntityValue>(), _lookup, r => result = r);
            return result;
        }

        public override Action Subscribe(string eventName, Action<DriverEntityEvent> handler)
        {
            return _entity.Entity.Events.TryGetValue(eventName, out var instance)
                ? instance.Subscribe(_entity.Entity, handler, _lookup)
                : null;
        }
    }
}
