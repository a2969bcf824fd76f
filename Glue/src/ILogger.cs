namespace WelviRex
{
    /// <summary>
    /// Declared in ascending severity, so implicit values run from 0 for Debug to 4 for Fatal;
    /// reordering shifts them.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Used during development to log needed information not part of the final release
        /// </summary>
        Debug,
        /// <summary>
        /// Log informations that will be useful in error cases within the final release
        /// </summary>
        Info,
        /// <summary>
        /// For problems detected by the system that can be auto-fixed or ignored with possible system malfunctions
        /// </summary>
        Warning,
        /// <summary>
        /// Used for system errors where the program can continue running, but something didn't work as expected
        /// </summary>
        Error,
        /// <summary>
        /// Major errors where the program can't recover and a neww start should be required
        /// </summary>
        Fatal
    }

    public delegate void LogAction(LogLevel lvl, string tag, string message);
}
