// Stand-in of the maker's library ClrLib: logging interface, process starter and size texts.
using System;
using System.Diagnostics;
using System.Globalization;

namespace ClrLib.Logging.Intf
{
    public interface LoggerInterface
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Fatal(string message);
        bool IsDebugEnabled();
        bool IsInfoEnabled();
        bool IsWarnEnabled();
        bool IsErrorEnabled();
        bool IsFatalEnabled();
    }
}

namespace ClrLib.Interfaces
{
    public interface IProcessStarter
    {
        void Start(string fileName, string arguments, bool waitForExit);
    }
}

namespace ClrLib.System_wrappers
{
    public class ProcessStarter : ClrLib.Interfaces.IProcessStarter
    {
        public void Start(string fileName, string arguments, bool waitForExit)
        {
            Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            if (waitForExit)
            {
                process.WaitForExit();
            }
        }
    }
}

namespace ClrLib.Util
{
    public static class MemoryUtils
    {
        public enum Unit
        {
            Byte,
            KiloByte,
            MegaByte
        }

        private static readonly string[] Names = { "B", "KB", "MB" };

        /// <summary>
        /// The size in the largest unit, up to maximalUnit, in which it is at least 1: 1536 gives
        /// "1.5 KB".
        /// </summary>
        public static string ConvertWithMaximalUnit(this long bytes, Unit maximalUnit)
        {
            double size = bytes;
            int unit = 0;
            while (unit < (int)maximalUnit && size >= 1024)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("0.##", CultureInfo.CurrentCulture) + " " + Names[unit];
        }
    }
}
