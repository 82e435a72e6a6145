namespace Corrade.Logging
{
    /// <summary>
    /// The level a log message is raised with to the listeners of LogExtensions.OnLogMessage.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Debug,
        Error
    }
}
