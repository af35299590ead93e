/*
 * Licensed event payload: an optional driver, the event type and the licence key.
 */
namespace Sellevan.Licencing.Common.Models;

public class LicencedViewModel
{
    public DriverViewModel? Driver { get; set; }
    public string EventType { get; set; }
    public string LicenceKey { get; set; }
}
