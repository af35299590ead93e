using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Sellevan.Licencing.Common.Models;

/// <summary>
/// Update-check response. The update payload can arrive in either UpdateData or Message.
/// </summary>
public class VersionViewModel
{
    /// <summary>
    /// Shared serializer used to project <see cref="Message"/> into the
    /// <see cref="VersionMessageViewModel"/> shape on success responses.
    /// 
    /// The update payload arrives as a snake_cased JSON object, with keys
    /// such as name, version, last_updated, upgrade_notice, requires,
    /// tested, sections, banners and homepage. Newtonsoft's default
    /// property resolver expects PascalCase keys, which would leave the
    /// view model empty, so <see cref="SnakeCaseNamingStrategy"/> is used.
    /// </summary>
    private static readonly JsonSerializer WooslSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new SnakeCaseNamingStrategy()
        }
    });

    /// <summary>
    /// On success status will be "success", and on failure will be "failed"
    /// </summary>
    public string? Status { get; set; }


    /// <summary>
    /// The unique code associated with the licence response.
    /// Refer to the status code tables. A loose interpretation might be:
    /// Code 1xx -- informational.
    /// Code 2xx -- successful transaction.
    /// Code 3xx -- redirection.
    /// Code 4xx -- failed transaction.
    /// Code 5xx -- server error.
    ///
    /// The "StatusCode" is for debug &amp; logging purposes (so we can quickly identify
    /// an issue). There should not be any code comparing for specific codes unless
    /// documented here, else your code will break.
    ///
    /// RandomNumberType:
    /// 100 - one time response only (see limitations)
    /// 101 - beyond limit, soft fail
    /// 103 - RandomNumberType mismatch hard fail
    ///
    /// LicenceType:
    /// 200 - beyond limit, soft fail
    /// 201 - SerialNumber mismatch hard fail
    /// 202 - ProductId mismatch hard fail
    /// 203 - Expired Licence
    /// 204 - Valid Licence Key
    /// 209 - Invalid Input
    ///
    /// UpdateNoticeType:
    /// 100 - Versions Match (ignore)
    /// 101 - Newer version available
    /// 102 - Failed to get latest version
    /// 103 - Invalid Product ID (the server can't resolve the product -- generic last-resort fallback)
    /// 104 - Site is blocked -- this SKU is not licenced on this domain; client should treat as un-licenced and fall back to the free version
    /// 105 - Domain resolution failed -- the request contained a SKU the server does not recognize, so domain auto-resolution failed; client should prompt for a magic key with onboarding help
    /// </summary>
    public string? StatusCode { get; set; }

    /// <summary>
    /// Can contain false, "uselocal", or a JSON-serialized array containing 
    /// the response data (which should match the structure of a single product's
    /// variations, meaning that it should have, variation_id, download_link, version, description, name)
    ///
    /// Commonly returned strings are "invalid product" when we were unable to match the passed product id 
    /// with one configured in WordPress or the message "faildowload" when the download_link for a
    /// licenced version does not return valid data
    /// </summary>
    /// <remarks>
    /// Exposed as <see cref="JToken"/> so both shapes can be read:
    ///   - <see cref="JTokenType.String"/> when the API sent a plain message
    ///     (e.g. "invalid product", "faildowload")
    ///   - <see cref="JTokenType.Object"/> when the API sent the update payload
    /// The <see cref="ResponseMessage"/> and <see cref="VersionInfo"/>
    /// accessors below give the call sites typed access without forcing
    /// them to switch on the JSON shape.
    /// </remarks>
    public JToken? Message { get; set; }

    /// <summary>
    /// Data object for the new update version -- Used in an update
    /// response from the server.
    /// </summary>
    public VersionMessageViewModel? UpdateData { get; set; }

    /// <summary>
    /// Normalized view of <see cref="Message"/> when the API returned a
    /// plain-string status (e.g. "invalid product", "faildowload", etc.).
    /// Returns <c>null</c> when <see cref="Message"/> is absent or carries
    /// a JSON object that should be read via <see cref="VersionInfo"/>
    /// instead.
    /// </summary>
    [JsonIgnore]
    public string? ResponseMessage =>
        Message is { Type: JTokenType.String }
            ? Message.ToString()
            : null;

    /// <summary>
    /// Normalized view of the update payload, whether it arrived inside
    /// <see cref="UpdateData"/> or <see cref="Message"/> (object on the
    /// message field). Prefers <see cref="UpdateData"/> when both are populated.
    /// </summary>
    [JsonIgnore]
    public VersionMessageViewModel? VersionInfo
    {
        // UpdateData is taken as it is. Only a Message that holds a JSON object is converted. A
        // string, array or null Message gives null.
        get
        {
            // When both are set, UpdateData wins and Message is never parsed.
            if (UpdateData is not null) return UpdateData;
            // Any other token type would make ToObject throw or produce a meaningless object, so
            // only objects are converted.
            if (Message is { Type: JTokenType.Object })
            {
                // Deserializes again on every read and returns a new instance each time, so
                // callers that need it more than once should keep the result. It uses the
                // snake_case serializer so that keys like last_updated bind to LastUpdated.
                return Message.ToObject<VersionMessageViewModel>(WooslSerializer);
            }
            return null;
        }
    }

    ///<summary>
    /// Licence status is the overall licence validation state such
    /// as valid or expired.
    ///</summary>
    public string? LicenceStatus { get; set; }

    /// <summary>
    /// Expiration Date. Use this date to display on admin
    /// when the licence expires. For staff to manually renew.
    /// </summary>
    public string? LicenceExpire { get; set; }

    ///<summary>
    /// Licence Start date. If your product is on subscription the start
    /// date should be the first day of your billing cycle. ie. at
    /// renewal the start date should be the new start date. Use
    /// this to display also to the end user.
    ///</summary>
    public string? LicenceStart { get; set; }

    ///<summary>
    /// Hash is a compination of local machine hardware and must
    /// be active on your domain, otherwise, it will be invalid
    /// </summary>
    public string? Hash { get; set; }
}
