using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Chome.Notifications
{
    /// <summary>
    /// The driver's entry point: builds the notifications entity and hands it to the SDK's
    /// dispatching controller.
    /// </summary>
    public class NotificationsEntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            // The resources are looked up by this type, so the driver's embedded assets are found
            // in this assembly.
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(NotificationsEntryPoint));
            var entity = new NotificationsEntity(args, resources);
            // No localisation is passed; the entity's own friendly names are what panels show.
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController),
                args,
                (IDriverControllerLocalization)null);
        }
    }
}
