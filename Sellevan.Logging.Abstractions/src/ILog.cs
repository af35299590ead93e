using System;

namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// A logger the parts write to, whatever sink the host gives it.
    /// </summary>
    public interface ILog : IDisposable
    {
        LogEventLevel LogLevel { get; set; }

        ILog ForContext(string context);
        ILog ForContext(string context, string value);

        bool IsEnabledForLevel(LogEventLevel level);

        /// <summary>The logger this one writes through, or null when there is none.</summary>
        object GetUnderlyingLogger();

        /// <summary>Turns one sink on or off.</summary>
        void SetCondition(SinkConditionType condition, bool enabled);

        void Activity(string message);
        void Activity(string message, string context, params object[] args);

        void Event(LogEventLevel level, string message);
        void Event(LogEventLevel level, string message, params object[] args);

        void Exception(Exception exception, string message);
        void Exception(Exception exception, string message, params object[] args);
    }
}
