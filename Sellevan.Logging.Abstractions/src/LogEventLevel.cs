namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// How much an event matters, least first, so levels compare by their order.
    /// </summary>
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
