/*
 * Forwards each log call to every subscribed handler; with none subscribed the message is dropped.
 */
namespace WelviRex
{
    public class Logger
    {
        internal static event LogAction gLog;
        public static void Log(LogLevel lvl, string tag, string message)
        {
            if (gLog != null)
            {
                gLog(lvl, tag, message);
            }
        }
    }
}
