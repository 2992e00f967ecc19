/*
 * Provides error support in three parts: a serializable SQLException that only forwards to
 * System.Exception, a GetErrorMessage lookup that turns ErrorCode string codes into user-facing
 * text, and a static Logger wrapping one log4net logger. Logger keeps shared static state, so Open
 * must run before any Error or Info call. Close ends logging by shutting the log4net repository
 * down. Each logging call echoes to the console before passing the message on.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ErrorHandling_Share
{
    /// <summary>
    /// Custom Exception for SQL Client
    /// </summary>
    [Serializable()]
    public class SQLException : System.Exception
    {
        /// <summary>
        /// Constructors only forward to System.Exception and the type adds no fields, so it differs
        /// from Exception only in type when caught.
        /// </summary>
        public SQLException() : base() { }
        public SQLException(string Message) : base(Message) { }
        /// <summary>
        /// The message is built with string.Format at construction, so stray braces or more
        /// placeholders than args throw FormatException instead of creating the exception.
        /// </summary>
        public SQLException(string format, params Object[] args)
            : base(string.Format(format, args)) { }
        public SQLException(string message, Exception innerException) : base(message, innerException) { }
        public SQLException(string format, Exception innerException, params Object[] args)
            : base(String.Format(format, args), innerException) { }
        /// <summary>
        /// Deserialization constructor paired with the Serializable attribute, so the exception can
        /// be rebuilt from serialized data.
        /// </summary>
        protected SQLException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The Class of exceptions error codes and its descriptions.
    /// </summary>
    public static class Exchandling
    {

        /// <summary>
        /// Get the error message for the given error code.
        /// </summary>
        /// <param name="e_code">Store error code</param>
        /// <returns></returns>
        public static string GetErrorMessage(string e_code)
        {
            // Starting from the code means an unmatched code, such as GE011, comes back as the
            // code itself, and a null code matches no case and returns null.
            string e_message = e_code;
            switch (e_code)
            {
                case ErrorCode.UNABLE_START_WIZARD: e_message = "Unable to start the Wizard, check whether you have installed the .NET framework in this machine."; break;
                case ErrorCode.UNABLE_TO_LOAD_MENU: e_message = "Unable to load the Navigation menu."; break;
                case ErrorCode.NO_VALID_MDF_LDF_FILE: e_message = "There is no valid data(ldf and mdf) file present in the given directory. Check and proceed further."; break;
                case ErrorCode.INVALID_DIRECTORY: e_message = "The given directory is invalid. Check and proceed further."; break;
                case ErrorCode.UNABLE_TO_LOCATE_FILE: e_message = "Unable to browse the file. Check and proceed further."; break;
                case ErrorCode.UNABLE_TO_LOAD_INSTANCE: e_message = "Unable to load the local instance. Check whether the sql server installed in this machine or not."; break;
                // From here most cases prefix the code, e.g. GE009 gives "GE009 : Unable to load
                // the export location...".
                case ErrorCode.LOAD_EXPORT_LOCATION_FAILED: e_message = e_code + " : Unable to load the export location. Check this before proceeding further."; break;
                case ErrorCode.EMPTY_EXPORT_LOCATION: e_message = e_code + " : The export location looking empty. Provide the same and proceed further."; break;
                case ErrorCode.EXPORT_DIRECTORY_NOT_EXISTS: e_message = e_code + " : The given export directory does not exists. Check and proceed further."; break;
                case ErrorCode.UNABLE_TO_FIND_SQL_SERVER: e_message = e_code + " : Unable to find the sql server in this machine."; break;
                case ErrorCode.SIMILAR_DB_AVAILABLE: e_message = e_code + " : Similar database already attached in server. Detach the existing database and proceed further."; break;
                case ErrorCode.UNABLE_TO_CONSTRUCT_GRID: e_message = e_code + " : Unable to load the database object's to view."; break;
                case ErrorCode.PROGRESS: e_message = e_code + " : It seems export/restore progress now, wait until complete the current progress."; break;
                case ErrorCode.UNABLE_TO_DETACH: e_message = e_code + " : Unable to detach the database from SQL Server."; break;
                case ErrorCode.EXPORT_FAILED: e_message = e_code + " : The export operation failed. For more details, please check with log files. "; break;
                case ErrorCode.EXCEPTION_IN_RELEASE: e_message = e_code + " : Unable to release the object's."; break;
                case ErrorCode.RESTORE_FAILED: e_message = e_code + " : Restore failed to the server. For more information, please refer the log file"; break;
                case ErrorCode.CANNOT_ATTACHDB: e_message = e_code + " : Attached failed,because the database is used by other process.Check and proceed further"; break;
                case ErrorCode.EXCEL_APPLICATION: e_message = e_code + " : Microsoft Excel is not availlable in the machine.Please install to export data."; break;
                // These two return text with a leading space and without the code.
                case ErrorCode.INVALID_MDFFILE: e_message = " Enter .mdf file path in Select MDF File Path"; break;
                case ErrorCode.INVALID_LDFFILE: e_message = " Enter .ldf file path in Select LDF File Path"; break;
                case ErrorCode.HIGHER_DB_VERSION : e_message = "Higher version database file is not supported."; break;
            }
            return e_message;
        }
    }

    /// <summary>
    /// This is the log4net, Logger class
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Null until Open runs; every method below dereferences it, so calling Error, Info or
        /// Close first throws NullReferenceException.
        /// </summary>
        private static ILog Log { get; set; }

        public static void Open()
        {
            // Set before Configure so a configuration that references the logFileName property
            // sees this value when its appenders are built.
            log4net.GlobalContext.Properties["logFileName"] = "SharepointGLR.log";
            // With no arguments, log4net reads its settings from the application's configuration
            // file.
            log4net.Config.XmlConfigurator.Configure();
            // The logger is named after the Logger class itself, so all messages share one logger
            // name whoever calls.
            Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }
        
        /// <summary>
        /// Each Error and Info overload writes to the console unconditionally, and to log4net only
        /// when that level is enabled.
        /// </summary>
        public static void Error(object msg)
        {
            Console.WriteLine(msg);
            if (Log.IsErrorEnabled)
                Log.Error(msg);
        }

        public static void Error(object msg, Exception ex)
        {
            Console.WriteLine(msg);
            Console.WriteLine(ex);
            if (Log.IsErrorEnabled)
                Log.Error(msg, ex);
        }

        /// <summary>
        /// Uses ex.Message as the log text, so a null exception fails here.
        /// </summary>
        public static void Error(Exception ex)
        {
            Console.WriteLine(ex);
            if (Log.IsErrorEnabled)
                Log.Error(ex.Message, ex);
        }

        public static void Info(object msg)
        {
            Console.WriteLine(msg);
            if (Log.IsInfoEnabled)
                Log.Info(msg);
        }

        /// <summary>
        /// Shuts down the whole repository behind this logger, closing its appenders; Log itself is
        /// not cleared.
        /// </summary>
        public static void Close()
        {
            Log.Logger.Repository.Shutdown();
        }
    }

}
