using System.Collections.Generic;

namespace Sellevan.Licencing.Common.Models;

/// <summary>
/// Update details such as the version, notices and banners. The snake_case serializer in
/// VersionViewModel binds JSON keys to these properties.
/// </summary>
public class VersionMessageViewModel
{
    public string? Name { get; set; }
    /// <summary>
    /// The version offered by the update.
    /// </summary>
    public string? NewVersion { get; set; }

    /// <summary>
    /// Is what they have in the Updater/Licence.cs class
    /// </summary>
    public string? Version { get; set; }

    /// <remarks>
    /// A pipe seperated string containing the dates.
    /// </remarks>
    public string? LastUpdated { get; set; }
    /// <summary>
    /// Bound from upgrade_notice by the snake_case naming.
    /// </summary>
    public string? UpgradeNotice { get; set; }
    public string? Author { get; set; }
    public string? Tested { get; set; }
    public string? Requires { get; set; }
    public string? Homepage { get; set; }
    /// <summary>
    /// Elements stay untyped objects. Callers have to inspect each element's runtime type.
    /// </summary>
    public List<object>? Sections { get; set; }
    public BannerViewModel? Banners { get; set; }

    /// <summary>
    /// Banner image values, bound from the JSON "banners" object's low and high keys.
    /// </summary>
    public class BannerViewModel
    {
        public string? Low { get; set; }
        public string? High { get; set; }
    }
}
