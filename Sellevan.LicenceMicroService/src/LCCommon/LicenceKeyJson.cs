namespace LCCommon
{
    /// <summary>The body of a licence key change.</summary>
    public class LicenceKeyJson
    {
        public string LicenceKey { get; set; }
    }
}
