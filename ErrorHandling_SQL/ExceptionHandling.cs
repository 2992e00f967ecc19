/*
 * Wraps one shared log4net logger in static methods that echo each message to the console and then
 * write it to the log. Open must run before any Error, Info or Close call, because those methods
 * read the Log property that Open assigns.
 */
using log4net;
using log4net.Config;
using System;
using System.Reflection;

namespace ErrorHandling_SQL
{
    /// <summary>
    /// This Class captures the Information and Error messages straight from source point of the Exception to Log File
    /// </summary>
    public static class Logger
    {
        private static ILog Log { get; set; }

        public static void Open()
        {
            // Set before Configure so that a configuration referring to the logFileName property
            // sees this value.
            log4net.GlobalContext.Properties["logFileName"] = "SqlGLR.log";
            XmlConfigurator.Configure();
            // The logger is named after the Logger type, found through reflection.
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public static void Error(Object msg)
        {
            if (Log.IsErrorEnabled)
            {
                Console.WriteLine(msg);
                Log.Error(msg);
            }
        }

        public static void Error(Object msg, Exception ex)
        {
            if (Log.IsErrorEnabled)
            {
                Console.WriteLine(msg);
                Console.WriteLine(ex.Message);
                Log.Error(msg, ex);
            }
        }

        /// <summary>
        /// The exception's message becomes the log message, and the exception itself is passed
        /// along for its details.
        /// </summary>
        public static void Error(Exception ex)
        {
            if (Log.IsErrorEnabled)
            {
                Console.WriteLine(ex.Message);
                Log.Error(ex.Message, ex);
            }
        }

        public static void Info(Object msg)
        {
            if (Log.IsInfoEnabled)
            {
                Console.WriteLine(msg);
                Log.Info(msg);
            }
        }
        public static void Close()
        {
            Log.Logger.Repository.Shutdown();
        }
    }
}
