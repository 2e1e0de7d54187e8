// Replaces the logger of the maker's IXVEVO.Displays library, handing on to NLog.
using System;
using System.Diagnostics.Tracing;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace IXVEVO.Displays.Log
{
    public interface ILogger
    {
        void WriteLog(EventLevel level, string message);
        void LogException(Exception exception);
        void LogException(string message, Exception exception);
    }

    /// <summary>
    /// Writes to fileName in logFolderPath (created if missing), with time and level. When the
    /// level was set (from the registry), entries more verbose than it are dropped.
    /// </summary>
    public class NLogFileLogger : ILogger
    {
        private readonly Logger logger;
        private readonly EventLevel logLevel;
        private readonly bool isLogLevelSet;

        public NLogFileLogger(string logFolderPath, string fileName, EventLevel logLevel, bool isLogLevelSet, string loggerName)
        {
            this.logLevel = logLevel;
            this.isLogLevelSet = isLogLevelSet;
            var folder = logFolderPath.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(folder);
            var configuration = new LoggingConfiguration();
            var target = new FileTarget("file")
            {
                FileName = Path.Combine(folder, fileName),
                Layout = "${longdate} ${level:uppercase=true} ${message}"
            };
            configuration.AddRuleForAllLevels(target);
            logger = new LogFactory { Configuration = configuration, AutoShutdown = true }.GetLogger(string.IsNullOrEmpty(loggerName) ? "Agent" : loggerName);
        }

        public void WriteLog(EventLevel level, string message)
        {
            if (isLogLevelSet && level > logLevel)
            {
                return;
            }

            logger.Log(ToNLogLevel(level), message);
        }

        public void LogException(Exception exception)
        {
            LogException(string.Empty, exception);
        }

        public void LogException(string message, Exception exception)
        {
            WriteLog(EventLevel.Error, message + exception);
        }

        private static LogLevel ToNLogLevel(EventLevel level)
        {
            switch (level)
            {
                case EventLevel.Critical: return LogLevel.Fatal;
                case EventLevel.Error: return LogLevel.Error;
                case EventLevel.Warning: return LogLevel.Warn;
                case EventLevel.Verbose: return LogLevel.Debug;
                default: return LogLevel.Info;
            }
        }
    }
}
