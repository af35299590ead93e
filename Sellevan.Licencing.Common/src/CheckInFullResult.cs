using Sellevan.Licencing.Common.Models;

namespace Sellevan.Licencing.Common;

public class CheckInFullResult
{
    /// <summary>
    /// Magic key is the key entered into the chome licences page
    /// or entered in the plugins settings
    /// Server request is in response to display failure message etc.
    /// </summary>
    public CheckInFullRequestType CheckType { get; set; }
    /// <summary>
    /// True when the licence check succeeded. CheckType records how the check was triggered.
    /// </summary>
    public bool IsSuccess { get; set; }
    public LicenceViewModel? LicenceViewModel { get; set; }
}
