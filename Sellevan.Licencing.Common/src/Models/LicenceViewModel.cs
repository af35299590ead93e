namespace Sellevan.Licencing.Common.Models;

/// <summary>
/// Licence-check response from the licence server.
/// </summary>
public class LicenceViewModel
{
    /// <summary>
    /// On success status will be "success", and on failure will be "failed"
    /// </summary>
    public string Status { get; set; }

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
    /// 201 - SerialNumber mismatch hard fail (works successfully, but server gives message - the user also gets a popup saying "wrong serial number enter valid serial/licence number")
    /// 202 - ProductId mismatch hard fail
    /// 203 - Expired Licence  (this is a soft fail, but should be re-checked every 12 hours until the soft fail result has been received for three consecutive times)
    /// 204 - Valid Licence Key
    /// 205 - Valid Licence Key, But Expiring soon. There should be a way to display on screen, message that the current key is expiring soon (default message will be displayed at the moment)
    /// 209 - Invalid Input
    ///
    /// UpdateNoticeType:
    /// 100 - Versions Match (ignore)
    /// 101 - Newer version available
    /// 102 - Failed to get latest version
    /// 103 - Invalid Product ID (ie. the product entered does not exist on the server)
    ///										  
    /// </summary>
    public string? StatusCode { get; set; }


    ///<summary>
    /// Licence status is the overall licence validation state such 
    /// as valid or expired.
    ///</summary>
    public string? LicenceStatus { get; set; }

    /// <summary>
    /// The server's original response text for THIS request. Not to be
    /// confused with <see cref="LicenceStatus"/> (overall licence state).
    ///
    /// For the failure codes we currently care about the messages are:
    ///   s103 -- "Wrong Nonce"
    ///   s104 -- "Server Nonce Mismatch"
    ///   s201 -- "Wrong serial No" (SerialNumber mismatch)
    ///   s202 -- "Wrong Product ID" (ProductId mismatch -- server's product_id doesn't match the licence's product)
    /// </summary>
    public string? Message { get; set; }

    ///<summary>
    /// Expiration Date. Use this date to display on admin
    /// when the licence expires. For staff to manually renew.
    ///</summary>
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
    public string Hash { get; set; }

    /// <summary>
    /// Success requires one of s100, s101, s205 or s215, together with a LicenceStatus other than
    /// "expired". Any other code, including ones documented above as valid, returns false.
    /// </summary>
    public bool IsSuccess
    {
        get
        {
            // Comparisons are ordinal and case-sensitive. A null LicenceStatus is not "expired",
            // so a matching code with no status counts as success. "s205" with "expired" is a
            // failure.
            if (
              (StatusCode == "s215" && LicenceStatus != "expired")
              || (StatusCode == "s205" && LicenceStatus != "expired")
              || (StatusCode == "s101" && LicenceStatus != "expired")
              || (StatusCode == "s100" && LicenceStatus != "expired")
              )
            {
                return true;
            }

            return false;
        }
    }

    public string? LicenceKey { get; set; }
}
