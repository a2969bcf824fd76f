/*
 * Hosts a user script. Main loads CustomScript.cs from the working directory, sets up logging and
 * initializes the ZalneriaImpl singleton with the script. It then runs the script's Main and polls
 * once a second until the implementation stops running, then shuts it down. All logging goes
 * through Logger: the file handler here is always subscribed, the console handler only in verbose
 * mode.
 */
using System;
using System.IO;
using System.Threading;
using LanraVik;

namespace WelviRex
{
    class Program
    {
        const string LOG_TAG = "Program";

        // The severity of messages that should be logged.
        static LogLevel minLogLevel = LogLevel.Error;

        /// <summary>
        /// Set in Main before any handler is subscribed; the file logger builds its folder from it.
        /// </summary>
        static string appDataPath;

        // Main function:
        public static void Main(string[] args)
        {
            // Log unhandled exceptions as fatal.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            // Shared data folder built from the entry assembly's company and product names, with
            // fixed folder names in between.
            appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    versionInfo.CompanyName,
                    "Pixera",
                    "Zalneria2",
                    versionInfo.ProductName
                );


            //Load CS script.
            var cs = new Script(File.ReadAllText("./CustomScript.cs"));

            //Set up log Action.
            bool verbose = false;

            // Starts at index 1, so the first argument is never read as a verbose flag.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "verbose" || args[i] == "v" || args[i] == "-v" || args[i] == "/v")
                    verbose = true;
            }

            if (verbose)
                Logger.gLog += LoggerImpl.Log;

            Logger.gLog += Log;

            //Initialize WelviRex namespace.
            var zalneriaImpl = ZalneriaImpl.Instance;
            zalneriaImpl.Initialize(cs);

            //Assign Singleton implementation to public access.
            Zalneria.gInstance = zalneriaImpl;

            Logger.Log(LogLevel.Info, LOG_TAG, "Script started.");

            // Exceptions from the script or the wait loop are logged, and shutdown still runs
            // afterwards.
            try
            {
                //Run user Main.
                cs.Main(args);
                //Wait while the implementation is running.
                while (zalneriaImpl.Running)
                {
                    Thread.Sleep(1000);
                }

            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            Logger.Log(LogLevel.Info, LOG_TAG, "Script ended.");

            //Shutdown the WelviRex namespace.
            zalneriaImpl.Shutdown();
        }

        private static void LogException(Exception ex)
        {
            if (ex is AggregateException)
            {
                LogAgregateException((AggregateException)ex);
            }
            else
            {
                Logger.Log(LogLevel.Fatal, LOG_TAG, ex.ToString());
            }
        }

        /// <summary>
        /// Logs the whole exception first, then each inner exception between marker lines.
        /// </summary>
        private static void LogAgregateException(AggregateException aex)
        {
            Logger.Log(LogLevel.Fatal, LOG_TAG, aex.ToString());
            Logger.Log(LogLevel.Fatal, LOG_TAG, "===START INNER EXCEPTIONS===");

            foreach (var iex in aex.InnerExceptions)
            {
                Logger.Log(LogLevel.Fatal, LOG_TAG, iex.ToString());
            }

            Logger.Log(LogLevel.Fatal, LOG_TAG, "===END INNER EXCEPTIONS===");
        }

        /// <summary>
        /// Logs a header, then the exception, and exits with code -1. A non-Exception object
        /// produces only the header.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Log(LogLevel.Fatal, LOG_TAG, "===UNHANDLED EXCEPTION===");
            if (e.ExceptionObject is Exception)
            {
                LogException((Exception)e.ExceptionObject);
                Environment.Exit(-1);
            }
        }

        // Logging gets redirected here:
        private static void Log(LogLevel lvl, string tag, string message)
        {
            // Only log messages that are serious enough.
            if (lvl < minLogLevel)
            {
                return;
            }

            // Get log file path.
            string logdir = Path.Combine(appDataPath, "Logs");
            // The folder is resolved and created on every call, so it comes back if removed.
            Directory.CreateDirectory(logdir);
            string logfile = Path.Combine(logdir, "log.txt");

            // A global named mutex keyed by the file path serializes writes across processes.
            // Backslashes are replaced because they are not allowed in a mutex name after the
            // Global\ prefix.
            using (var mutex = new Mutex(false, "Global\\" + logfile.Replace('\\', '/')))
            {
                mutex.WaitOne(-1);
                try
                {
                    // Check if too big, only keep one old log file.
                    if (File.Exists(logfile) && new FileInfo(logfile).Length > (1024 * 1024))
                    {
                        // Delete old log file (if exists) and move this one:
                        string oldLogfile = Path.Combine(logdir, "log.txt.old");
                        if (File.Exists(oldLogfile))
                            File.Delete(oldLogfile);
                        // Keeps at most one old file: a log over 1 MiB (1048576 bytes) replaces
                        // log.txt.old, and a new log.txt starts.
                        File.Move(logfile, oldLogfile);
                    }

                    // Create message:
                    string msg = DateTime.Now.ToString("u") + "\t" + lvl.ToString() + "\t" + tag;
                    // Each message line is indented by a tab, so an entry reads as a header line
                    // plus an indented body.
                    msg += "\r\n\t" + message.Replace("\n", "\n\t");

                    if (!File.Exists(logfile))
                    {
                        File.Create(logfile).Close();
                    }

                    // Write message line:
                    File.AppendAllText(logfile, msg + "\r\n\r\n");
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
