// Stand-in of the maker's library ClrLib: a plain control of the host program, found and started
// as an ordinary process.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ClrLib
{
    public static class WeldavikApp
    {
        private const string WEBUPDATE_PROCESS = "WeldavikUpdate";

        public static IntPtr WeldavikAppWindowHandle = IntPtr.Zero;
        public static string WeldavikMainLocation;
        public static string ExeFolder;
        public static string ExeFileName;
        public static string ProcessName;

        /// <summary>
        /// True while a process named ProcessName runs.
        /// </summary>
        public static bool IsRunning()
        {
            return ProcessesNamed(ProcessName).Any();
        }

        /// <summary>
        /// True while another updater process runs.
        /// </summary>
        public static bool IsWebupdateRunning()
        {
            return ProcessesNamed(WEBUPDATE_PROCESS).Any();
        }

        /// <summary>
        /// Ends the host's processes.
        /// </summary>
        public static void vClose()
        {
            foreach (Process process in ProcessesNamed(ProcessName))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Closes the host when asked (and waits for it when asked), then starts it again, the
        /// program that ProcessName names in exeFolder, with the arguments.
        /// </summary>
        public static void vRestart(string exeFolder, bool close, bool wait, string arguments, string resourcesDir, string iniDir)
        {
            if (close)
            {
                vClose();
            }
            while (wait && IsRunning())
            {
                Thread.Sleep(100);
            }
            string exe = Path.Combine(exeFolder, ProcessName + ".exe");
            Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = exeFolder });
        }

        private static Process[] ProcessesNamed(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return new Process[0];
            }
            int self = Process.GetCurrentProcess().Id;
            return Process.GetProcesses().Where(p => p.Id != self && ProgramName(p) == name).ToArray();
        }

        /// <summary>
        /// The program that a process runs. Under Mono a program runs in a process of the runtime
        /// ("mono NAME.exe ..."), so there its command line names the program.
        /// </summary>
        private static string ProgramName(Process process)
        {
            string commandLine = "/proc/" + process.Id + "/cmdline";
            try
            {
                string[] arguments = File.Exists(commandLine) ? File.ReadAllText(commandLine).Split('\0') : new[] { "" };
                return Path.GetFileName(arguments[0]).StartsWith("mono")
                    ? Path.GetFileNameWithoutExtension(arguments.Skip(1).FirstOrDefault(argument => !argument.StartsWith("-")) ?? "")
                    : process.ProcessName;
            }
            catch (Exception)
            {
                // The process has ended meanwhile.
                return null;
            }
        }
    }

    public interface IWeldavikFileLocations
    {
        string sIniPath { get; }
        string ExePath { get; }
    }

    /// <summary>
    /// The folders named by the host's main ini.
    /// </summary>
    public class WeldavikFileLocations : IWeldavikFileLocations
    {
        public WeldavikFileLocations(IFileSystem fileSystem, string pathToMainIni)
        {
            sIniPath = Path.GetDirectoryName(pathToMainIni);
            using (var mainIni = new IniFile(fileSystem, pathToMainIni))
            {
                ExePath = mainIni.sGetValue("FileLocations", "ExeDir", "").Split(';')[0].TrimEnd('\\', '/');
            }
        }

        public string sIniPath { get; private set; }
        public string ExePath { get; private set; }
    }
}
