using System.Threading.Tasks;
using Sellevan.Licencing.Common.Models;

namespace Sellevan.Licencing.Common;

/// <summary>
/// Client for the licence server, holding the active licence for one SKU and domain.
/// </summary>
public interface ILicencingServerClient
{
    string Sku { get; }
    string Domain { get; }
    string ActiveLicenceKey { get; }
    Licence LicenceEntity { get; }
    /// <summary>
    /// Counters kept by the implementation; this contract does not define their units or reset
    /// rules.
    /// </summary>
    int FailedDays { get; }
    int RemainingDays { get; }
    bool Iset { get; }
    string? LicenceExpire { get; set; }
    string? LicenceStart { get; set; }

    /// <summary>
    /// Applies a new licence key submitted by an end-user and triggers server verification.
    /// </summary>
    LicenceViewModel? UpdateLicenceKey(string newKey);
    /// <summary>
    /// Returns null when no usable response is available; callers must check before reading
    /// VersionInfo.
    /// </summary>
    Task<VersionViewModel?> GetVersionInfoAsync(string productSku);
    /// <summary>
    /// A null result must be handled separately from a response whose IsSuccess is false.
    /// </summary>
    Task<LicenceViewModel?> CheckLicence();
    void CheckNowTest();
    bool CheckHash(string hardwareId, string hash);
}
