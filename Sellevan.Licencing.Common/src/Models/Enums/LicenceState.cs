namespace Sellevan.Licencing.Common.Models.Enums;

/// <summary>
/// Where a driver's licence stands: not yet checked or not checkable, refused, or licensed.
/// </summary>
public enum LicenceState
{
    Unverified,
    Rejected,
    Licensed
}
