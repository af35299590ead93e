// The example host: plays Crestron Home's part and no more. It loads the driver through its
// entry point, hands it its configuration (the licence key from the command line, empty when
// none), and reads lines from standard input to show the UI definition, read a property and
// run a command. Every event the driver raises is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Sellevan.Chome.Notifications;

var licenceKey = args.Length > 0 ? args[0] : string.Empty;
var controller = new NotificationsEntryPoint().CreateDriverControllerInstance(
    new Crestron.DeviceDrivers.SDK.DriverControllerCreationArgs(
        Environment.GetEnvironmentVariable("CRESTRON_CONTROLLER_ID") ?? "1",
        Environment.GetEnvironmentVariable("CRESTRON_ROOM_NAME") ?? "Living Room"));
controller.Configure(new Dictionary<string, string> { [NotificationsEntity.LicenceKeySetting] = licenceKey });

var subscribed = new HashSet<string>();
void SubscribeAll()
{
    foreach (var name in controller.EventNames.Where(subscribed.Add))
    {
        controller.Subscribe(name, e => Console.WriteLine("event " + e.Id));
    }
}
SubscribeAll();

Console.WriteLine("Started. Commands: ui, properties, get <name>, commands, run <name> [value], events, key <licence key>, quit");
string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    SubscribeAll();
    switch (parts[0])
    {
        case "ui":
            Console.WriteLine(controller.GetUiDefinition());
            break;
        case "properties":
            Console.WriteLine(string.Join(" ", controller.PropertyNames));
            break;
        case "get" when parts.Length > 1:
            Console.WriteLine(parts[1] + " = " + controller.GetProperty(parts[1])?.ToString());
            break;
        case "commands":
            Console.WriteLine(string.Join(" ", controller.CommandNames));
            break;
        case "run" when parts.Length > 1:
            var values = new Dictionary<string, DriverEntityValue>();
            if (parts.Length > 2)
            {
                values["value"] = bool.TryParse(parts[2], out var flag) ? new DriverEntityValue(flag) : new DriverEntityValue(parts[2]);
            }
            Console.WriteLine(parts[1] + ": " + controller.RunCommand(parts[1], values));
            break;
        case "events":
            Console.WriteLine(string.Join(" ", controller.EventNames));
            break;
        case "key":
            controller.Configure(new Dictionary<string, string> { [NotificationsEntity.LicenceKeySetting] = parts.Length > 1 ? parts[1] : string.Empty });
            Console.WriteLine("The licence key was handed to the driver.");
            break;
        case "quit":
            return;
        default:
            Console.WriteLine("Commands: ui, properties, get <name>, commands, run <name> [value], events, key <licence key>, quit");
            break;
    }
}
