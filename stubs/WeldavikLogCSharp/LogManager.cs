// Stand-in of the maker's logging library: a thin layer over log4net.
using System;
using System.IO;
using System.Reflection;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace weldavik.core.log
{
    /// <summary>
    /// Configures log4net for this assembly's repository, from log4net.config when that file exists
    /// or else with one appending file appender, after clearing any earlier setup; GetLogger wraps
    /// a log4net logger whose calls pass straight through, and Handler logs uncaught exceptions as
    /// fatal.
    /// </summary>
    public interface ILogger
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void Fatal(string message);
        void Fatal(string message, Exception exception);
    }

    public static class LogManager
    {
        private const string CONFIG_FILE = "log4net.config";
        private const string LOG_FILE = "WebUpdate.log";

        /// <summary>
        /// Uses the log4net configuration in configurationsFolder when there is one, else logs to a
        /// file in logFolder.
        /// </summary>
        public static void Init(string configurationsFolder, string logFolder)
        {
            var repository = log4net.LogManager.GetRepository(typeof(LogManager).Assembly);
            repository.ResetConfiguration();
            var configFile = new FileInfo(Path.Combine(configurationsFolder, CONFIG_FILE));
            if (configFile.Exists)
            {
                XmlConfigurator.Configure(repository, configFile);
                return;
            }
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Path.Combine(logFolder, LOG_FILE),
                AppendToFile = true,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(repository, appender);
        }

        public static ILogger GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        private class Logger : ILogger
        {
            private readonly log4net.ILog m_log;

            public Logger(log4net.ILog log)
            {
                m_log = log;
            }

            public bool IsDebugEnabled { get { return m_log.IsDebugEnabled; } }
            public bool IsInfoEnabled { get { return m_log.IsInfoEnabled; } }
            public bool IsWarnEnabled { get { return m_log.IsWarnEnabled; } }
            public bool IsErrorEnabled { get { return m_log.IsErrorEnabled; } }
            public bool IsFatalEnabled { get { return m_log.IsFatalEnabled; } }
            public void Debug(string message) { m_log.Debug(message); }
            public void Info(string message) { m_log.Info(message); }
            public void Warn(string message) { m_log.Warn(message); }
            public void Error(string message) { m_log.Error(message); }
            public void Error(string message, Exception exception) { m_log.Error(message, exception); }
            public void Fatal(string message) { m_log.Fatal(message); }
            public void Fatal(string message, Exception exception) { m_log.Fatal(message, exception); }
        }
    }

    public static class UnhandledExceptions
    {
        /// <summary>
        /// Logs an exception that nothing caught.
        /// </summary>
        public static void Handler(object sender, UnhandledExceptionEventArgs e)
        {
            log4net.LogManager.GetLogger(typeof(UnhandledExceptions)).Fatal("Unhandled exception", e.ExceptionObject as Exception);
        }
    }
}
