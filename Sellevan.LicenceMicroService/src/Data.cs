/*
 * Holds the licence summary that SummaryHandler fills in and serializes as the Data of a JSend
 * response. Most JSON keys come from nameof, so renaming one of those properties also renames its
 * JSON key.
 */
using Sellevan.Licencing.Common.Models;
using Newtonsoft.Json;

public class Data
{
    public Data()
    {

        // Set here so a new Data never starts with a null component list; SummaryHandler replaces
        // it with the shared instance.
        ProductWebComponents = new ProductWebComponents();


    }

    [JsonProperty(nameof(Magic))]
    public bool Magic { get; set; }

    [JsonProperty(nameof(Pset))]
    public bool Pset { get; set; }

    [JsonProperty(nameof(DaysSinceLastCheckIn))]
    public int DaysSinceLastCheckIn { get; set; }

    [JsonProperty(nameof(LicenceWarning))]
    public int LicenceWarning { get; set; }

    [JsonProperty(nameof(DaysUntilLicenceExpire))]
    public int DaysUntilLicenceExpire { get; set; }

    [JsonProperty(nameof(LicenceType))]
    public int LicenceType { get; set; }

    [JsonProperty(nameof(InstanceId))]
    public string InstanceId { get; set; }

    [JsonProperty(nameof(ProductId))]
    public string ProductId { get; set; }

    [JsonProperty(nameof(DemoActive))]
    public bool DemoActive { get; set; }

    [JsonProperty(nameof(Iset))]
    public bool Iset { get; set; }

    [JsonProperty(nameof(LicenceKey))]
    public string LicenceKey { get; set; }

    /// <summary>
    /// Sent under the key WebComponents rather than the property name.
    /// </summary>
    [JsonProperty("WebComponents")]
    public ProductWebComponents ProductWebComponents { get; set; }

    /// <summary>
    /// Has no attribute, so Json.NET writes it under its property name.
    /// </summary>
    public VersionMessageViewModel ProductData { get; set; }

    [JsonProperty(nameof(LoadedVersion))]
    public string LoadedVersion { get; set; }

    [JsonProperty(nameof(LicenceExpire))]
    public string LicenceExpire { get; set; }

    [JsonProperty(nameof(LicenceStart))]
    public string LicenceStart { get; set; }
}
