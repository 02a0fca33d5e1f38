using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ClrLib;
using weldavik.core.log;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// WeldavikUpdate.exe. Switches: /processName NAME (the host's process), /iniFileLocation DIR
    /// (the folder of WeldavikMain.ini), /install (installs the downloaded packages), /mode NAME (a
    /// Mode), /patchPath DIR (installs a patch folder), /silent (no message boxes). Without a mode
    /// switch it checks, downloads and installs.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Thread.GetDomain().UnhandledException += UnhandledExceptions.Handler;

            var mode = Mode.DownloadAndInstall;
            string patchPath = null;
            bool silent = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "/processname":
                        WeldavikApp.ProcessName = args[++i];
                        break;
                    case "/inifilelocation":
                        WeldavikApp.WeldavikMainLocation = Path.Combine(args[++i], "WeldavikMain.ini");
                        break;
                    case "/install":
                        mode = Mode.Install;
                        break;
                    case "/mode":
                        mode = (Mode)Enum.Parse(typeof(Mode), args[++i], true);
                        break;
                    case "/patchpath":
                        patchPath = args[++i];
                        mode = Mode.InstallPatch;
                        break;
                    case "/silent":
                        silent = true;
                        break;
                }
            }

            // The install threads that the constructor starts wait for this message loop, so the
            // patch folder and silence are set before they read them.
            var updateClient = new UpdateClient(new FileSystem(), mode) { PatchPath = patchPath, IsSilent = silent };
            if (updateClient.CurrentMode != Mode.DoNothing)
            {
                Application.Run(updateClient);
            }
        }
    }
}
