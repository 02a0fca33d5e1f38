/*
 * Entry points the host application calls into the update client: hiding tray icons on close,
 * turning off the startup flag, a check at startup, a manual update run and the settings dialog.
 * Every public method catches and logs its own exceptions, so none of them throws back to the
 * host. The startup check stores the host's window handle, main ini path and executable name in
 * static fields of WeldavikApp, then shows the update client form on a new thread. Other code,
 * such as WeldavikVerIniWrapper, reads those fields. The manual run instead copies the updater and
 * its libraries into a temp folder and starts that copy as its own process.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using ClrLib;
using weldavik.webupdate.client.configuration;
using weldavik.webupdate.client.interfaces;
using weldavik.core.log;
using weldavik.webupdate;
using ClrLib.Interfaces;
using ClrLib.System_wrappers;

namespace weldavik.webupdate.client
{
    public class Adapter : IAdapter
    {
        /// <summary>
        /// Runs once, before the first Adapter is built or any static member is used, so logging is
        /// set up before the constructor asks LogManager for a logger.
        /// </summary>
        static Adapter()
        {
            LogManager.Init(UpdateConfig.GetConfigurationsFolder(), UpdateConfig.GetLogFolder());
            
        }

        private readonly ILogger m_logger;
        private readonly IWebUpdateController m_webUpdateConfigController;
        private readonly IProcessStarter m_processStarter;
        /// <summary>
        /// Invoked only in RunUpdateClient, so the client is created on the worker thread that runs
        /// its message loop.
        /// </summary>
        private readonly UpdateClientFactory m_updateClientFactory;

        public Adapter()
        {
            m_logger = LogManager.GetLogger(GetType());
            m_webUpdateConfigController = new WebUpdateController();
            m_processStarter = new ProcessStarter();

            // Each call creates a new UpdateClient in Mode.Startup over the real file system.
            m_updateClientFactory = () => new UpdateClient(new FileSystem(), Mode.Startup);
        }

        public void ApplicationIsClosing()
        {
            try
            {
                // A failure here is only logged, so the host's shutdown carries on.
                TrayMessage.HideIcons();
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        public void CancelRestartOfApplication(string iniFilesDirectory)
        {
            try
            {
                // The path is built with a backslash, e.g. folder C:\Ini gives
                // C:\Ini\WeldavikVer.ini.
                String pathToWeldavikVer = iniFilesDirectory + "\\WeldavikVer.ini";
                using (IniFile weldavikVerIni = new IniFile(new FileSystem(), pathToWeldavikVer))
                {
                    // Records Startup=False in the Update section of WeldavikVer.ini in the given
                    // folder.
                    weldavikVerIni.vAddEntry("Update", "Startup", "False", true);
                }
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        public void CheckForUpdatesAndDownloadFromApplicationStart(int weldavikAppHandle, string iniFilesDirectory)
        {
            try
            {
                // These are set before the thread starts so that code, such as
                // WeldavikVerIniWrapper.UpdateApplicationWindowHandle, sees the host's values.
                WeldavikApp.WeldavikAppWindowHandle = new System.IntPtr(weldavikAppHandle);
                WeldavikApp.WeldavikMainLocation = Path.Combine(iniFilesDirectory, "WeldavikMain.ini");
                // Keeps only the text after the last backslash, e.g. "C:\App\Weldavik.exe" gives
                // "Weldavik.exe". With no backslash, index is -1 and the whole path is kept.
                int index = Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar);
                WeldavikApp.ExeFileName = Application.ExecutablePath.Substring(index + 1);

                m_logger.Info("---------Checking from startup------------");
                // A new Thread is a foreground thread by default, so the process stays alive while
                // the client runs. This method itself returns at once.
                Thread thread = new Thread(RunUpdateClient);
                thread.Start();
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        private void RunUpdateClient()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Routes exceptions that no catch handles, on any thread of this application
                // domain, to UnhandledExceptions.Handler.
                Thread.GetDomain().UnhandledException += UnhandledExceptions.Handler;

                var updateClient = m_updateClientFactory();
                // In Mode.DoNothing no window is shown and the thread ends here. Otherwise
                // Application.Run starts a message loop on this thread and blocks until the client
                // form closes.
                if (updateClient.CurrentMode != Mode.DoNothing)
                {
                    Application.Run(updateClient);
                }
            }
            catch (System.Security.SecurityException)
            {
                // A SecurityException is logged as a warning, not an error, and no client runs.
                m_logger.Warn("Unsufficient priviliges");
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        public void CheckForUpdatesAndDownload(string runningProcessName, string iniFilesDirectory)
        {
            try
            {
                // exeFolder is the folder holding this assembly. Resources\Localization and
                // External are looked up in its parent, e.g. assembly in C:\App\Bin gives
                // C:\App\Resources\Localization.
                var exeFolder = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                var resourcesFolder = Path.Combine(Directory.GetParent(exeFolder).FullName, "Resources", "Localization");
                var externalFolder = Path.Combine(Directory.GetParent(exeFolder).FullName, "External");

                var tempDir = Path.Combine(Path.GetTempPath(), "WELDAVIK-WU");
                var tempExeDir = Path.Combine(tempDir, "Exe");
                var tempResourceDir = Path.Combine(tempDir, "Resources", "Localization");

                // The whole temp tree is removed first, so no file from an earlier run is left
                // beside the new copies. If deleting fails, the exception is logged and nothing is
                // started.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                Directory.CreateDirectory(tempExeDir);
                Directory.CreateDirectory(tempResourceDir);

                // The updater and the libraries it loads go into the temp Exe folder, and the
                // localization file goes under the temp root's Resources\Localization. Any missing
                // source file ends the method with a logged error.
                var pathToWeldavikUpdateApp = Path.Combine(exeFolder, "WeldavikUpdate.exe");
                var destWeldavikUpdateAppPath = Path.Combine(tempExeDir, "WeldavikUpdate.exe");
                File.Copy(pathToWeldavikUpdateApp, destWeldavikUpdateAppPath, true);
                File.Copy(Path.Combine(exeFolder, "WeldavikLib.dll"), Path.Combine(tempExeDir, "WeldavikLib.dll"), true);
                File.Copy(Path.Combine(exeFolder, "WeldavikLocalizationClr.dll"), Path.Combine(tempExeDir, "WeldavikLocalizationClr.dll"), true);
                File.Copy(Path.Combine(exeFolder, "WeldavikLogCSharp.dll"), Path.Combine(tempExeDir, "WeldavikLogCSharp.dll"), true);
                File.Copy(Path.Combine(exeFolder, "TorvoTro.dll"), Path.Combine(tempExeDir, "TorvoTro.dll"), true);
                File.Copy(Path.Combine(externalFolder, "log4net.dll"), Path.Combine(tempExeDir, "log4net.dll"), true);
                File.Copy(Path.Combine(resourcesFolder, "WebUpdate.localize"), Path.Combine(tempResourceDir, "WebUpdate.localize"), true);
                File.Copy(Path.Combine(exeFolder, "WeldavikXmlClr.dll"), Path.Combine(tempExeDir, "WeldavikXmlClr.dll"), true);

                // Example: process Weldavik and folder C:\Ini give /processName Weldavik
                // /iniFileLocation "C:\Ini"; only the folder is quoted.
                var args = "/processName " + runningProcessName + " /iniFileLocation \"" + iniFilesDirectory + "\"";
                if(m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("About to call '" + destWeldavikUpdateAppPath + " " + args + "'");
                }
                // This starts the copy in the temp folder, not the updater in exeFolder.
                m_processStarter.Start(destWeldavikUpdateAppPath, args, false);
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        public void Configure(string pathToMainIni)
        {
            try
            {
                // Any exception from the settings dialog is logged, not passed on.
                m_webUpdateConfigController.Show(pathToMainIni);
            }
            catch (Exception exp)
            {
                m_logger.Error(exp.Message, exp);
            }
        }

        /// <summary>
        /// Signature of m_updateClientFactory: takes nothing and returns the client form to run.
        /// </summary>
        public delegate AbstractUpdateClient UpdateClientFactory();
    }
}
