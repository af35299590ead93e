/*
 * Driver record holding the instance, product, room and driver names plus the licence endpoint,
 * key, numeric type and active flag.
 */
namespace Sellevan.Licencing.Common.Models;

public class DriverViewModel
{
    public int Id { get; set; }
    public string InstanceId { get; set; }
    /// <summary>
    /// The null! initializers only silence nullable warnings, so these strings are null until they
    /// are assigned.
    /// </summary>
    public string ProductId { get; set; } = null!;
    public string? LicenceEndpoint { get; set; }
    public string? LicenceKey { get; set; }
    public bool IsActive { get; set; }
    public int LicenceType { get; set; }
    public string RoomName { get; set; } = null!;
    public string DriverName { get; set; } = null!;
}
