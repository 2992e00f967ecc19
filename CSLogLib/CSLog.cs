/*
 * Wraps NLog so each message goes to the console and to a size-archived log file. The constructors
 * and ChangePath each build a new LoggingConfiguration with one FileTarget and one rule, assign it
 * to the process-wide LogManager.Configuration, and then fetch the logger named "logger". Because
 * that configuration is global, the latest constructor or ChangePath call decides which file every
 * instance writes to.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace CSLogLib
{
    /**
   * Integration for NLog to C# system
   * constructor for creating logger
   * instance method for changing path of log file. layout and archive settings will be maintained and log file will be changed.
   * constructor for creating logger with path
   * instance method for writing log
   * */
    public class CSLog
    {
        /// <summary>
        /// Set by every constructor and replaced by ChangePath.
        /// </summary>
        private NLog.Logger logger;

        public CSLog()
        {
            var pattern = "${date:format=dd-MM-yy HH\\:mm\\:ss} [${level:format=FirstCharacter}] [${callsite:className=true:fileName=false:includeNamespace=false:skipFrames=0:padding=50:fixedLength=true:alignmentOnTruncation=right}] ${message}";
            var configuration = new LoggingConfiguration();
            var fileTarget = new FileTarget();
            configuration.AddTarget("AsyncWrapper", fileTarget);
            // ${basedir} is the application base directory, so the file goes into a log folder one
            // level above it.
            fileTarget.FileName = @"${basedir}/../log/CSlog.log";
            fileTarget.Layout = pattern;
            // 5 * 1024 * 1024 = 5,242,880 bytes. Past that size the file is archived, and rolling
            // numbering keeps at most 4 archives.
            fileTarget.ArchiveAboveSize = 5*1024*1024;
            fileTarget.MaxArchiveFiles = 4;
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            // The rule name must match the name passed to GetLogger, or no messages reach the
            // file. Trace is the lowest level, so all levels are written.
            var LogRule = new LoggingRule("logger", LogLevel.Trace, fileTarget);
            configuration.LoggingRules.Add(LogRule);
            LogManager.Configuration = configuration;
            this.logger = LogManager.GetLogger("logger");
        }

        public CSLog(string path)
        {
            var pattern = "${date:format=dd-MM-yy HH\\:mm\\:ss} [${level:format=FirstCharacter}] [${callsite:className=true:fileName=false:includeNamespace=false:skipFrames=0:padding=50:fixedLength=true:alignmentOnTruncation=right}] ${message}";
            var configuration = new LoggingConfiguration();
            var fileTarget = new FileTarget();
            configuration.AddTarget("AsyncWrapper", fileTarget);
            // The caller's path replaces the basedir default and is used exactly as given.
            fileTarget.FileName = path;
            fileTarget.Layout = pattern;
            fileTarget.ArchiveAboveSize = 5 * 1024 * 1024;
            fileTarget.MaxArchiveFiles = 4;
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            var LogRule = new LoggingRule("logger", LogLevel.Trace, fileTarget);
            configuration.LoggingRules.Add(LogRule);
            LogManager.Configuration = configuration;
            this.logger = LogManager.GetLogger("logger");
        }
        public void ChangePath(string path)
        {
            // This is logged before the switch, so the notice lands in the old file.
            this.logger.Info("Current Log file path changed to {0}", path);
            var pattern = "${date:format=dd-MM-yy HH\\:mm\\:ss} [${level:format=FirstCharacter}] [${callsite:className=true:fileName=false:includeNamespace=false:skipFrames=0:padding=50:fixedLength=true:alignmentOnTruncation=right}] ${message}";
            var configuration = new LoggingConfiguration();
            var fileTarget = new FileTarget();
            configuration.AddTarget("AsyncWrapper", fileTarget);
            fileTarget.FileName = path;
            fileTarget.Layout = pattern;
            fileTarget.ArchiveAboveSize = 5 * 1024 * 1024;
            fileTarget.MaxArchiveFiles = 4;
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            var LogRule = new LoggingRule("logger", LogLevel.Trace, fileTarget);
            configuration.LoggingRules.Add(LogRule);
            LogManager.Configuration = configuration;
            this.logger = LogManager.GetLogger("logger");
        }
        public void Fatal(Object msg, params Object[] list)
        {
            // A null msg throws here.
            string str = msg.ToString();
            // The console gets the unformatted text. For example, Info("x={0}", 5) prints "INFO ::
            // x={0}" but logs "x=5".
            Console.WriteLine("FATAL :: " + str);
            // string.Format is skipped when there are no arguments, so braces in a plain message
            // do not raise a FormatException.
            this.logger.Fatal (list.Length == 0 ? str : string.Format(str, list));
        }
        public void Error(Object msg, params Object[] list)
        {
            string str = msg.ToString();
            Console.WriteLine("ERROR :: " + str);
            // Follows the same console-then-file pattern as Fatal.
            this.logger.Error(list.Length == 0 ? str : string.Format(str, list));
        }
        public void Warn(Object msg, params Object[] list)
        {
            string str = msg.ToString();
            Console.WriteLine("WARN :: " + str);
            this.logger.Warn(list.Length == 0 ? str : string.Format(str, list));
        }
        public void Info(Object msg, params Object[] list)
        {
            string str = msg.ToString();
            Console.WriteLine("INFO :: " + str);
            this.logger.Info(list.Length == 0 ? str : string.Format(str, list));
        }
        public void Debug(Object msg, params Object[] list)
        {
            string str = msg.ToString();
            Console.WriteLine("DEBUG :: " + str);
            this.logger.Debug(list.Length == 0 ? str : string.Format(str, list));
        }
        public void Trace(Object msg, params Object[] list)
        {
            string str = msg.ToString();
            Console.WriteLine("TRACE :: " + str);
            // Trace messages are always printed to the console. They pass the Trace-level rule, so
            // they reach the file too.
            this.logger.Trace(list.Length == 0 ? str : string.Format(str, list));
        }
    }
}
