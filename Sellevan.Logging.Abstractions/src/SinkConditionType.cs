namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// The sinks a logger can write to, each turned on or off with ILog.SetCondition.
    /// </summary>
    public enum SinkConditionType
    {
        CrestronConsole,
        MemoryLog,
        FileLog
    }
}
