/*
 * Adapts ClrLib's LoggerInterface to the ILogger from weldavik.core.log, so messages from ClrLib
 * calls such as Web.sHttpGetText go through LogManager like the rest of this client. Each call
 * forwards to one logger obtained for the given type. The Is...Enabled methods report the matching
 * level properties of that logger.
 */
using System;
using ClrLib.Logging.Intf;
using weldavik.core.log;

namespace weldavik.webupdate.client
{
    public class ClrLibLogToWeldavikLogger: LoggerInterface
    {
        private readonly ILogger m_logger;

        /// <summary>
        /// The type names the logger, as with LogManager.GetLogger elsewhere in this client.
        /// </summary>
        public ClrLibLogToWeldavikLogger(Type type)
        {
            m_logger = LogManager.GetLogger(type);
        }

        public void Debug(string message)
        {
            m_logger.Debug(message);
        }

        public void Error(string message)
        {
            m_logger.Error(message);
        }

        public void Fatal(string message)
        {
            m_logger.Fatal(message);
        }

        public void Info(string message)
        {
            m_logger.Info(message);
        }

        public bool IsDebugEnabled()
        {
            return m_logger.IsDebugEnabled;
        }

        public bool IsErrorEnabled()
        {
            return m_logger.IsErrorEnabled;
        }

        public bool IsFatalEnabled()
        {
            return m_logger.IsFatalEnabled;
        }

        public bool IsInfoEnabled()
        {
            return m_logger.IsInfoEnabled;
        }

        public bool IsWarnEnabled()
        {
            return m_logger.IsWarnEnabled;
        }

        public void Warn(string message)
        {
            m_logger.Warn(message);
        }
    }
}
