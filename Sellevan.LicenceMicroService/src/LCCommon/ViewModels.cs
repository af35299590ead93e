using Sellevan.Logging.Abstractions;

namespace LCCommon.ViewModels
{
    /// <summary>The logging state the Product Wrapper page shows.</summary>
    public class SellevanLogViewModel
    {
        public LogEventLevel Enabled { get; set; }
        public bool LogTimerRunning { get; set; }
    }

    /// <summary>The licence server's answer to a key change, as the Product Wrapper page shows it.</summary>
    public class LicenceResponseViewModel
    {
        public string Message { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string LicenceExpire { get; set; }
        public string LicenceStart { get; set; }
        public string LicenceKey { get; set; }
        public string LicenceStatus { get; set; }
    }
}
