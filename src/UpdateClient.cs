/*
 * Drives a wizard-style form that finds, downloads and installs update packages for the host
 * application, and picks its path from the Mode given to the constructor. The constructor loads
 * the configuration and then takes one of these paths: it installs at once (patch, install and
 * auto modes), it checks the servers or the local update folder on a worker thread, or at startup
 * it hands over to a helper process. Results come back to the form through CheckingComplete,
 * DownloadComplete and InstallComplete, and each of these moves itself onto the UI thread with
 * Invoke before it touches any control. Pending work is kept between runs in updates.xml and
 * pendingUpdates.dat. Installing backs up the ini folder first, and closing the form restores that
 * backup unless m_doCleanUp has been cleared.
 */
using System;
using System.Windows.Forms;
using ClrLib;
using System.IO;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Xml.Schema;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using weldavik.core.log;
using weldavik.webupdate.client.entities;
using weldavik.webupdate.client.interfaces;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// Inherits from <see cref="AbstractUpdateClient"/>.
    /// Defines and initializes the user interface.
    /// Handles the download and installation of newly found updates.
    /// </summary>
    public class UpdateClient : AbstractUpdateClient
    {
        /// <summary>
        /// Runs once before the first instance is built, so the logger that the instance
        /// constructor asks for right away already knows its configuration and log folders.
        /// </summary>
        static UpdateClient()
        {
            LogManager.Init(UpdateConfig.GetConfigurationsFolder(), UpdateConfig.GetLogFolder());
        }
        /// <summary>
        /// Denominator used by ProgressBarTick. DownloadUpdates sets it to the total download size
        /// in bytes and CollectSysInfo sets it to 10.
        /// </summary>
        long m_progressMax = 100;
        /// <summary>
        /// Amount added by each ProgressBarTick: 4096 while downloading and 1 while collecting
        /// system information.
        /// </summary>
        double m_progressStep = 10;
        /// <summary>
        /// Full paths of local packages to install when the update type is CLIENT. It is filled
        /// either by scanning the update folder or by reading pendingUpdates.dat one path per line.
        /// </summary>
        List<String> m_clientUpdates = new List<String>();
        /// <summary>
        /// Update list with an Updates root. Its children carry id, fileSize, component, language,
        /// version and timestamp attributes. It is loaded from updates.xml or built from server
        /// answers in CheckForUpdates.
        /// </summary>
        XmlDocument m_updatesXml;
        /// <summary>
        /// Bytes still to download, summed by CalculateTotalFileSize. Zero means every listed
        /// package is already on disk, and several branches take that as ready to install.
        /// </summary>
        int m_totalFileSize = 0;
        String m_detailsTitle = null;
        /// <summary>
        /// Link data from the last listed update that carries both details attributes. A non-null
        /// value switches ShowNewUpdatesPanel to the layout with a clickable link.
        /// </summary>
        string m_details = null;
        /// <summary>
        /// Text and link of an update notice. Once the link is set, ShowAssert shows a modal dialog
        /// that the user must accept before the wizard goes on.
        /// </summary>
        string m_assertText = null;
        string m_assertLink = null;
        /// <summary>
        /// Server base addresses that GetUpdates tries in order. A configured custom address
        /// replaces the built-in list entirely.
        /// </summary>
        List<string> m_urls = new List<string>();
        /// <summary>
        /// Id of a listed update flagged wuofwu="1". When it is set, DownloadComplete installs that
        /// update's .zupd into the current folder on a SERVER install.
        /// </summary>
        String m_wUofWU = null;
        /// <summary>
        /// These five fields are filled from the Base section of the version ini by
        /// GetWeldavikVerInfo. Product, target version, language and update code are upper-cased;
        /// the build date is kept as written.
        /// </summary>
        string m_productFromIni;
        String m_targetVersionFromIni;
        String m_languageFromIni;
        String m_updateCodeFromIni;
        String m_buildDateFromIni;
        /// <summary>
        /// Worker running CheckForUpdates, DownloadUpdates or InstallUpdates. CleanUp aborts it
        /// unless CleanUp itself is running on it.
        /// </summary>
        Thread m_thread = null;
        /// <summary>
        /// Position of the hand-driven progress marquee, stepped by MarqueeWin2000 and applied by
        /// Marquee.
        /// </summary>
        int m_marqueeValue = 0;
        Thread m_marqueeThread = null;
        /// <summary>
        /// Running total for ProgressBarTick, zeroed by ProgressBarReset.
        /// </summary>
        double m_progressValue = 0;
        /// <summary>
        /// While true, closing the form runs CleanUp, which restores the ini backup. It is cleared
        /// when an install finishes, before a restart to install, and after a corrupt package.
        /// </summary>
        bool m_doCleanUp = true;
        /// <summary>
        /// Newest update timestamp seen during an install. It starts at the last update date from
        /// the configuration and is written back as the Base Date entry.
        /// </summary>
        DateTime m_newDate;
        /// <summary>
        /// Backs up the ini folder before installing and restores it in CleanUp. It is only created
        /// after the configuration loaded, so it stays null when the constructor returns early.
        /// </summary>
        readonly BackupHandler m_backupHandler;
        readonly AssertUI m_assertUI = null;
        private readonly ILogger m_log;
        private readonly IFileSystem m_fileSys;
        /// <summary>
        /// Receives the UpdateWithUpdateStart, UpdateWithSuccess and UpdateWithCorruptPackage calls
        /// made during an update attempt.
        /// </summary>
        private readonly WeldavikCipIniWrapperInterface m_weldavikCipIniWrapper;

        /// <summary>
        /// Chooses the run path from mode. Leftover helper copies are removed first. If the
        /// configuration fails to load, or another instance runs from the same folder, the instance
        /// becomes DoNothing before any control exists. InstallPatch and Install never build a
        /// server list. Startup, InvokedFromStartup and the remaining modes first read the version
        /// ini and any saved update list, and then choose between showing results, offering an
        /// install, or checking on a worker thread. Every other outcome ends as DoNothing, which
        /// the caller can read from CurrentMode.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public UpdateClient(IFileSystem fileSys, Mode mode)
        {
            m_log = LogManager.GetLogger(GetType());
            m_fileSys = fileSys;
            m_assertUI = new AssertUI();
            CurrentMode = mode;
            // Runs before InitConfig because it only needs the executable path, not Config.
            DeleteNotNeededFiles();
            // The || short-circuits, so WUProcessRunning, which reads Config.ExeDir, only runs
            // once the configuration has loaded.
            if (!InitConfig() || WUProcessRunning())
            {
                CurrentMode = Mode.DoNothing;
                return;
            }
            m_weldavikCipIniWrapper = new WeldavikCipIniWrapper(m_fileSys, Config.IniDir);
            // Marks the start of an update attempt. InstallUpdates or ExitCorruptWebUpdate later
            // records the matching success or corrupt package.
            m_weldavikCipIniWrapper.UpdateWithUpdateStart();
            // Built with the last update date from the configuration plus a file and a zip helper.
            // Every install path backs up through this one instance.
            m_backupHandler = new BackupHandler(new FileSystem(), new ZipSystem(), Config.DateOfLastUpdate);

            // Only at startup does the version ini wrapper store the host application's window
            // handle.
            if (CurrentMode == Mode.Startup)
            {
                var weldavikVerIniWrapper = new WeldavikVerIniWrapper(m_fileSys, Config.IniDir);
                weldavikVerIniWrapper.UpdateApplicationWindowHandle();
            }

            // Patch installs use no server list and no marquee. The form shows a continuous bar,
            // and InstallUpdates reads the packages from PatchPath.
            if (CurrentMode == Mode.InstallPatch)
            {
                InitializeComponent();
                InitText();
                FixDialogLayout();
                lbStatus.Text = Config.Localization.Localize("Installing_updates");
                m_thread = new Thread(InstallUpdates);
                // Shown first, so the thread waits for the message loop, and the caller sets
                // PatchPath before the thread reads it.
                Show();
                m_thread.Start();
                return;
            }

            InitializeComponent();
            InitText();
            // The address list is built before any mode that may contact a server, including the
            // auto mode and the startup check below.
            InitUrls();
            // Passed by reference so the helper can reorder the list in place before the first
            // request is made.
            Web.vShuffleAllButFirst(ref m_urls);
            // At startup the form stays hidden unless updates turn up, so no busy indicator is set
            // up.
            if (CurrentMode != Mode.Startup)
                InitProgressBar();

            // A manual download started while the host application runs is switched to
            // InvokedFromWeldavikApp, and the host's main ini path is handed to WeldavikApp.
            if (CurrentMode == Mode.DownloadAndInstall)
            {
                // Invoked while the host application is running
                if (WeldavikApp.IsRunning())
                {
                    CurrentMode = Mode.InvokedFromWeldavikApp;
                    WeldavikApp.WeldavikMainLocation = Config.IniDir + "\\WeldavikMain.ini";
                }
            }
            // Baseline for the Base Date entry that InstallUpdates writes after installing server
            // packages.
            m_newDate = Config.DateOfLastUpdate;
            if (CurrentMode == Mode.DownloadAndInstallAuto)
            {
                DownloadAndInstallAutoMode();
                return;
            }
            if (CurrentMode == Mode.Install)
            {
                InstallMode();
                return;
            }

            // Everything below needs product, version and language from the version ini. If these
            // can't be read, the instance falls through to DoNothing.
            if (GetWeldavikVerInfo())
            {
                // The saved lists are loaded first, so a run started by the startup helper or left
                // from an earlier session reuses them instead of asking the servers again.
                LoadUpdateList();
                CalculateTotalFileSize();

                int numberOfUpdatesFromFile = NumberOfUpdates();

                // At startup a saved list goes straight to CheckingComplete. Otherwise the check
                // runs on this thread, because nothing is on screen yet.
                if (CurrentMode == Mode.Startup)
                {
                    if (numberOfUpdatesFromFile > 0)
                        CheckingComplete(numberOfUpdatesFromFile, "");
                    else 
                        CheckForUpdates();
                }
                else if (CurrentMode == Mode.InvokedFromStartup)
                {
                    // Started from the startup helper: with bytes still to download,
                    // CheckingComplete offers the new-updates panel; with everything already
                    // downloaded, only the install question is shown.
                    if (m_totalFileSize > 0)
                    {
                        CheckingComplete(numberOfUpdatesFromFile, string.Empty);
                    }
                    else
                    {
                        ShowInstallNowPanel(true);
                    }
                    Show();
                    return;
                }
                // pending install(s) found
                else if (m_totalFileSize == 0 && m_updatesXml != null)
                {
                    // A loaded list whose packages are all on disk needs only the install-now
                    // question, without focus, and no server check.
                    ShowInstallNowPanel(false);
                    return;
                }
                else
                {
                    // In the remaining interactive modes the check runs on a worker, so the form
                    // stays responsive. CheckingComplete hands the result back to the UI thread.
                    m_thread = new Thread(CheckForUpdates);
                    m_thread.Start();
                    return;
                }
            }
            // Reached only when GetWeldavikVerInfo returned false.
            CurrentMode = Mode.DoNothing;
        }
        /// <summary>
        /// Returns true when another process with the looked-up name runs from the same executable
        /// folder. Folders are compared after ToUpper, so case is ignored. An instance in a
        /// different folder doesn't block this one. Any exception while inspecting processes is
        /// logged, and the method then reports false.
        /// </summary>
        private bool WUProcessRunning()
        {
            try
            {
                //Check if WebUpdate is running in more than one process, this coulmn occur when testing in Team City. 
                Process[] processes = Process.GetProcessesByName("WeldavikUpdate");
                for (int i = 0; i < processes.Length; i++)
                {
                    // The Process class represents the current processes. If the current process matches the one running,
                    // not our own application (which would lock it out useless) our process is running.
                    if (Process.GetCurrentProcess().Id != processes[i].Id)
                    {
                        // MainModule of another process can throw when it can't be read. The catch
                        // below then ends the whole scan with false.
                        string processFolder = Path.GetDirectoryName(processes[i].MainModule.FileName);
                        if(Config.ExeDir.ToUpper() == processFolder.ToUpper())
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Fatal("WebUpdate is already running!", e);
            }
            return false;
        }

        private void InitText()
        {
            // Each button caption gets a leading &, so its first letter becomes the keyboard
            // accelerator. The Cancel text is trimmed of surrounding whitespace before the & is
            // added.
            btnNext.Text = "&" + Config.Localization.Localize("Next") + " >";
            btnCancel.Text = "&" + Config.Localization.Localize("Cancel").Trim(); // key for "Cancel"
            Text = Config.ProductName;
            lbStatus.Text = Config.Localization.Localize("Checking_for_updates");
            bntFinish.Text = "&" + Config.Localization.Localize("Finish");
            chSysInfo.Text = Config.Localization.Localize("Sysinfo");
        }

        /// <summary>
        /// Counts the children of the loaded update list. Only when no list with an Updates root is
        /// loaded does it fall back to the client package list. Math.Max against 0 leaves that
        /// count unchanged; for example, no xml and three client paths give 3.
        /// </summary>
        private int NumberOfUpdates()
        {
            int numberOfUpdates = 0;
            if (m_updatesXml != null && m_updatesXml["Updates"] != null)
            {
                numberOfUpdates = m_updatesXml["Updates"].ChildNodes.Count;
            }
            else if (m_clientUpdates != null)
            {
                numberOfUpdates = Math.Max(numberOfUpdates, m_clientUpdates.Count);
            }

            return numberOfUpdates;
        }

        /// <summary>
        /// Install-only run. After loading the saved lists, it installs on a worker if either list
        /// has entries, with the title-bar close box removed. With nothing pending it ends as
        /// DoNothing but still starts the helper that checks for new update files.
        /// </summary>
        private void InstallMode()
        {
            if (m_log.IsDebugEnabled)
                m_log.Debug("Installing pending files");
            ControlBox = false;
            LoadUpdateList();

            // m_updatesXml["Updates"] is read without a null check, so a loaded updates.xml must
            // have an Updates root here.
            var hasPendingUpdates =
                (m_updatesXml != null && m_updatesXml["Updates"].ChildNodes.Count > 0) ||
                (m_clientUpdates != null && m_clientUpdates.Count > 0);

            if (hasPendingUpdates)
            {
                FixDialogLayout();
                lbStatus.Text = Config.Localization.Localize("Installing_updates");
                m_thread = new Thread(InstallUpdates);
                m_thread.Start();
                Show();
            }
            else
            {
                if (m_log.IsDebugEnabled)
                    m_log.Debug("No pending files");
                CurrentMode = Mode.DoNothing;
                CheckNewUpdateFiles(Config.ExeDir);
                if (m_marqueeThread != null)
                    m_marqueeThread.Abort();
            }
        }

        /// <summary>
        /// Unattended path. A saved updates.xml takes priority: its missing packages are
        /// downloaded, and DownloadComplete then installs them. Otherwise a non-empty
        /// pendingUpdates.dat is installed directly. The connection is opened without the startup
        /// flag. With neither file the instance ends as DoNothing, while an empty
        /// pendingUpdates.dat starts nothing and leaves the mode as it was.
        /// </summary>
        private void DownloadAndInstallAutoMode()
        {
            if (m_log.IsDebugEnabled)
                m_log.Debug("DownloadAndInstallAuto");
            FixDialogLayout();
            pbProgress.Style = ProgressBarStyle.Continuous;
            pbProgress.Value = 0;
            string updatesXmlFile = Config.UpdateDir + "\\updates.xml";
            // download missing updates
            if (File.Exists(updatesXmlFile))
            {
                if (m_updatesXml == null)
                    m_updatesXml = new XmlDocument();
                m_updatesXml.Load(updatesXmlFile);
                // Has to run before DownloadUpdates, which uses the total as its progress maximum.
                CalculateTotalFileSize();
                Web.vInitInternetConnection(new ClrLibLogToWeldavikLogger(GetType()), m_fileSys, Config.Localization, m_urls, "updates", Config.IniDir + "\\WeldavikVer.ini", false);
                m_thread = new Thread(DownloadUpdates);
                m_thread.Start();
                Show();
            // install pending updates
            }
            else if (File.Exists(Config.UserDir + "\\pendingUpdates.dat"))
            {
                m_clientUpdates = new List<string>(File.ReadAllLines(Config.UserDir + "\\pendingUpdates.dat"));
                if (m_clientUpdates.Count > 0)
                {
                    Web.vInitInternetConnection(new ClrLibLogToWeldavikLogger(GetType()), m_fileSys, Config.Localization, m_urls, "updates", Config.IniDir + "\\WeldavikVer.ini", false);
                    m_thread = new Thread(InstallUpdates);
                    m_thread.Start();
                    Show();
                }
            }
            else
                CurrentMode = Mode.DoNothing;
        }

        /// <summary>
        /// Adds to m_totalFileSize the listed size of each package that is missing, or whose file
        /// length differs from the listed size by more than 100 bytes. For a listed size of 5000, a
        /// 4950-byte file counts as present, while a 4800-byte file adds 5000. The total is added
        /// to, not reset, and a node without a fileSize or id attribute throws.
        /// </summary>
        private void CalculateTotalFileSize()
        {
            if (m_updatesXml != null)
            {
                foreach (XmlNode updateInfo in m_updatesXml["Updates"].ChildNodes)
                {
                    var updatesFileSize = Convert.ToInt32(updateInfo.Attributes["fileSize"].Value);
                    var packagePath = Config.UpdateDir + "\\" + updateInfo.Attributes["id"].Value + ".upd";
                    var packageFileInfo = new FileInfo(packagePath);
                    // The || stops at a missing file, so the FileInfo length is only read for a
                    // file that exists.
                    if (!File.Exists(packagePath) || Math.Abs(packageFileInfo.Length - updatesFileSize) > 100)
                    {
                        m_totalFileSize += updatesFileSize;
                    }
                }
            }
        }

        /// <summary>
        /// When the OS reports version 5.0, the bar is driven by hand from MarqueeWin2000 on its
        /// own thread. Everywhere else the built-in marquee style animates it.
        /// </summary>
        private void InitProgressBar()
        {
            if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0)
            {
                pbProgress.Style = ProgressBarStyle.Continuous;
                m_marqueeThread = new Thread(MarqueeWin2000);
                m_marqueeThread.Start();
            }
            else
            {
                pbProgress.MarqueeAnimationSpeed = 50;
                pbProgress.Style = ProgressBarStyle.Marquee;
            }
        }

        /// <summary>
        /// Without a custom address, seven built-in servers are listed. A configured CustomUrl
        /// becomes the only entry, so GetUpdates then has no other server to fall back to.
        /// </summary>
        private void InitUrls()
        {
            if (Config.CustomUrl == null)
            {
                m_urls.Add("http://update.example");
                m_urls.Add("http://update0.example");
                m_urls.Add("http://update1.example");
                m_urls.Add("http://update2.example");
                m_urls.Add("http://update3.example");
                m_urls.Add("http://update4.example");
                m_urls.Add("http://update5.example");
            }
            else
            {
                m_urls.Add(Config.CustomUrl);
            }
        }

        /// <summary>
        /// Builds Config for the current mode and handles each known setup failure the same way: a
        /// message box unless running at startup, a fatal log entry, DoNothing, and false.
        /// UpdateServerAbortException ends silently with false. Any exception not listed here
        /// propagates out of the constructor.
        /// </summary>
        private bool InitConfig()
        {
            try
            {
                Config = new UpdateConfig(m_fileSys, CurrentMode);
                return true;
            }
            catch (AppExeNotFoundException e)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: Cannot find application executable in current directory!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("Cannot find application executable in current directory!", e);
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (WeldavikMainIniNotFoundException)
            {
                if (CurrentMode != Mode.Startup)
                {
                    // Config keeps whatever it held before the failed construction, which is null
                    // on a fresh instance. The ?. keeps the message from throwing, and the folder
                    // then shows as empty text.
                    ShowMessage("WebUpdate: WeldavikMain.ini not found in : " + Config?.IniDir, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("WebUpdate: WeldavikMain.ini not found in : " + Config?.IniDir);
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (RegEntryNotFoundException e)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: Cannot find registry entry: " + e.Key, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("Cannot find registry entry: " + e.Key);
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (RegEntryMissingIniFileLocationException e)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: Cannot find \"IniFileLocation\" in registry entry: " + e.Key, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("Cannot find \"IniFileLocation\" in registry entry: " + e.Key);
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (IniFile.IniFileEntryDoesNotExistException e)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage(string.Format("WebUpdate: Entry for {0} is not found", e.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("WebUpdate: Entry for " + e.Message + " is not set in WeldavikMain.ini", e);
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (WeldavikVerIniMissingException)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("Could not find WeldavikVer.ini!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("Could not find WeldavikVer.ini!");
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (ResourcesNotFoundException)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: WebUpdate.localize not found ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal("WebUpdate.localize not found");
                CurrentMode = Mode.DoNothing;
                return false;
            }
            catch (UpdateServerAbortException)
            {
                CurrentMode = Mode.DoNothing;
                return false;
            }
        }

        /// <summary>
        /// Removes helper copies left in the executable's folder. WebUpdateTemp.exe is the copy
        /// that CheckNewUpdateFiles starts. The folder is cut from Application.ExecutablePath at
        /// its last separator because Config isn't loaded yet. File.Delete on a missing file
        /// doesn't throw, so only failures such as a locked file reach the empty catches.
        /// </summary>
        private static void DeleteNotNeededFiles()
        {
            int lastSeperator;
            String exeDir;
            lastSeperator = Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar);
            exeDir = Application.ExecutablePath.Substring(0, lastSeperator);
            try
            {
                // temp exe from previous update, can now be removed.
                File.Delete(exeDir + "\\WebUpdateTemp.exe");
            }
            catch (Exception)
            {
                // if file is in use, it cannot be deleted. Just remove it next time.
            }
            try
            {
                // new exe from previous update, can now be removed.
                File.Delete(exeDir + "\\WeldavikWebUpdateHelper_.exe");
            }
            catch (Exception)
            {
                // if file is in use, it cannot be deleted. Just remove it next time.
            }
        }

        /// <summary>
        /// Checks for pending updates when started at startup.
        /// </summary>
        /// <returns>True if updates are found</returns>
        private bool DoUpdateCheck()
        {
            if (CurrentMode == Mode.Startup)
            {
                LoadUpdateList();
                CalculateTotalFileSize();
                return m_totalFileSize > 0 || m_clientUpdates.Count > 0;
            }
            return true;
        }

        /// <summary>
        /// Switches the form to the progress view: a continuous bar at 0, the Next button hidden
        /// and disabled, and only Cancel available. Every path that installs without asking uses
        /// it.
        /// </summary>
        private void FixDialogLayout()
        {
            pbProgress.Style = ProgressBarStyle.Continuous;
            pbProgress.Value = 0;
            panProgress.Visible = true;
            panNewUpdates.Visible = false;
            btnNext.Enabled = false;
            btnNext.Visible = false;
            btnCancel.Visible = true;
            btnCancel.Enabled = true;
        }

        /// <summary>
        /// Endless loop that steps the marquee every 300 ms through 20, 40, 60, 80 and 100. It then
        /// sets -20, so the next step shows 0 again. It only stops when HideProgressPanel, CleanUp,
        /// InstallMode, InstallComplete or bntFinish_Click aborts the thread.
        /// </summary>
        private void MarqueeWin2000()
        {
            while (true)
            {
                Thread.Sleep(300);
                m_marqueeValue += 20;
                Marquee();
                if (m_marqueeValue == 100)
                {
                    Marquee();
                    m_marqueeValue = -20;
                }
            }
        }

        public delegate void MarqueeDelegate();

        /// <summary>
        /// When called from the marquee thread, it re-invokes itself on the UI thread. Values above
        /// 100 are clamped before the bar is set.
        /// </summary>
        public void Marquee()
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new MarqueeDelegate(Marquee));
                return;
            }
            else
            {
                if (m_marqueeValue > 100)
                    m_marqueeValue = 100;
                pbProgress.Value = m_marqueeValue;
            }
        }

        /// <summary>
        /// Reads the Base entries that the server queries need. A missing Product, Version,
        /// Language or Date entry shows a localized error unless running at startup, is logged as
        /// fatal, and returns false; the constructor then ends as DoNothing.
        /// </summary>
        private bool GetWeldavikVerInfo()
        {
            var weldavikVerIniFile = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");
            try
            {
                m_productFromIni = weldavikVerIniFile.sGetValue("Base", "Product").ToUpper();

                m_targetVersionFromIni = weldavikVerIniFile.sGetValue("Base", "Version").ToUpper();
                m_languageFromIni = weldavikVerIniFile.sGetValue("Base", "Language").ToUpper();
                m_buildDateFromIni = weldavikVerIniFile.sGetValue("Base", "Date");
            }
            catch (IniFile.IniFileEntryDoesNotExistException e)
            {
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: " + string.Format(Config.Localization.Localize("IniEntryNotFound"), e.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                m_log.Fatal(string.Format(Config.Localization.Localize("IniEntryNotFound"), e.Message), e);
                return false;
            }

            m_updateCodeFromIni = weldavikVerIniFile.sGetValue("Base", "UpdateCode").ToUpper();
            return true;
        }

        /// <summary>
        /// Asks the servers for updates to one component and language, and appends each returned
        /// update node to updatesXml. Servers are tried in m_urls order, skipping any listed in
        /// Web.UnreachableServers. That list is shared across calls, so a server that failed for
        /// one component isn't tried again for the next. The first server that answers ends the
        /// call. The method also records the wuofwu id, details and notice attributes of returned
        /// updates, with later nodes overwriting earlier ones.
        /// </summary>
        private void GetUpdates(ref XmlDocument updatesXml, string product, String targetVersion, String updateCode, String component, String language, String version, String date, String customVersion)
        {
            // Product, component and language are upper-cased here. The target version and update
            // code already arrive upper-cased from GetWeldavikVerInfo, or as ALL.
            var properties = new Hashtable
            {
                { "product", product.ToUpper() },
                { "targetVersion", targetVersion },
                { "component", component.ToUpper() },
                { "language", language.ToUpper() },
                { "version", version },
                { "updateCode", updateCode },
                { "date", date },
                { "customVersion", customVersion },
                { "licenseNo", Config.LicenseNo }
            };
            // Adds a QA flag to the query when the configuration asks for it.
            if (Config.IsRanorexQA)
            {
                properties.Add("RanorexQA", "true");
            }

            foreach (string url in m_urls)
            {
                try
                {
                    if (!Web.UnreachableServers.Contains(url))
                    {
                        var updatesFromServer = new XmlDocument();
                        // sHttpGetText requests url + "/updates" with the properties above. Every
                        // failure from here to the return, including unparsable text, goes to the
                        // catch below.
                        updatesFromServer.LoadXml(Web.sHttpGetText(new ClrLibLogToWeldavikLogger(GetType()), url + "/updates", properties, false));

                        // Validate xml
                        var veh = new ValidationEventHandler(ValidationError);
                        var schemaLocManager = new XmlNamespaceManager(updatesFromServer.NameTable);
                        schemaLocManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        // The schema location named in the response itself is added to the
                        // document's schemas, and the document is validated against it, with
                        // errors passed to ValidationError.
                        XmlNode schemaLocNode = updatesFromServer.DocumentElement.SelectSingleNode("@xsi:schemaLocation", schemaLocManager);
                        updatesFromServer.Schemas.Add(null, schemaLocNode.InnerText);
                        updatesFromServer.Validate(veh);

                        foreach (XmlNode updateInfo in updatesFromServer["Updates"].ChildNodes)
                        {
                            // This throw is caught below like any other failure. It only reaches
                            // CheckForUpdates once no other server is left to try.
                            if (updateInfo.Attributes["fileSize"].Value == "0")
                                throw new NullLengthUpdateException();
                            // ImportNode copies the node into the target document, which
                            // AppendChild requires for a node that belongs to another document.
                            updatesXml["Updates"].AppendChild(updatesXml.ImportNode(updateInfo, true));
                            var updatesFileSize = Convert.ToInt32(updateInfo.Attributes["fileSize"].Value);
                            if (m_log.IsDebugEnabled)
                                m_log.Debug("Add new update: " + updateInfo.OuterXml);
                            var isCriticalUpdate = updateInfo.Attributes["critical"].Value.ToUpper() == "TRUE";
                            if (isCriticalUpdate && m_log.IsDebugEnabled)
                                m_log.Debug("Previous is a critical update ");
                            if (updateInfo.Attributes["wuofwu"] != null && updateInfo.Attributes["wuofwu"].Value.ToUpper() == "1")
                            {
                                m_wUofWU = updateInfo.Attributes["id"].Value;
                                if (m_log.IsDebugEnabled)
                                    m_log.Debug("Previous is WUofWU-update");
                            }
                            if (updateInfo.Attributes["details_title"] != null && updateInfo.Attributes["details"] != null)
                            {
                                m_detailsTitle = updateInfo.Attributes["details_title"].Value;
                                m_details = updateInfo.Attributes["details"].Value;
                            }
                            if (updateInfo.Attributes["assert_text"] != null && updateInfo.Attributes["assert_link"] != null)
                            {
                                m_assertText = updateInfo.Attributes["assert_text"].Value;
                                m_assertLink = updateInfo.Attributes["assert_link"].Value;
                            }
                        }
                        return;
                    }
                }
                catch (Exception e)
                {
                    // With seven addresses, a failing server is recorded while fewer than six are
                    // marked. Once six are marked, the next failure is rethrown to the caller.
                    if (Web.UnreachableServers.Count < m_urls.Count - 1)
                    {
                        Web.UnreachableServers.Add(url);
                        m_log.Error("Server unreachable: " + url, e);
                    }
                    else
                        throw; // No server is reachable, throw exception to be caught by caller
                }
            }
        }

        /// <summary>
        /// Fills the update list and reports the count to CheckingComplete. CLIENT installs only
        /// scan the local update folder for packages not yet in installed.dat. Other types open the
        /// connection first. Then, if no list is loaded yet, they query the servers once per
        /// component found in the version ini. Connection and authentication failures either end
        /// the application or report an error instead.
        /// </summary>
        private void CheckForUpdates()
        {
            if (Config.Type == UpdateType.CLIENT)
            {
                string installedPath = Path.Combine(Config.IniDir, "installed.dat");
                var installedFiles = new List<string>();
                if (File.Exists(installedPath))
                {
                    installedFiles = File.ReadAllLines(installedPath).ToList();
                }
                try
                {
                    // installed.dat holds the paths that InstallUpdates recorded after earlier
                    // client installs. They are passed to FileUtil.GetFiles along with the folder
                    // and the *upd pattern.
                    m_clientUpdates = FileUtil.GetFiles(Config.UpdateDir, "*upd", installedFiles);
                }
                catch (IOException e)
                {
                    Console.Error.WriteLine(e.Message);
                    ShowMessage(e.Message, Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Application.Exit only asks the message loops to end and then returns, so the
                    // method still sets DoNothing and returns on its own.
                    Application.Exit();
                    CurrentMode = Mode.DoNothing;
                    return;
                }
                Thread.Sleep(250);
                m_log.Info(string.Format("Completed checking. New updates: {0}", m_clientUpdates.Count));
                CheckingComplete(m_clientUpdates.Count, "");
                return;
            }
            try
            {
                // A SERVER install reads the version ini in the current folder; the others read
                // the one in the ini folder. Only at startup is the last flag passed as true.
                if (Config.Type == UpdateType.SERVER)
                    Web.vInitInternetConnection(new ClrLibLogToWeldavikLogger(GetType()), m_fileSys, Config.Localization, m_urls, "updates", Config.CurrentDir + "\\WeldavikVer.ini", false);
                else
                    Web.vInitInternetConnection(new ClrLibLogToWeldavikLogger(GetType()), m_fileSys, Config.Localization, m_urls, "updates", Config.IniDir + "\\WeldavikVer.ini", CurrentMode == Mode.Startup);
            }
            catch (Web.ProxyAuthException e)
            {
                Console.Error.WriteLine(e.Message);
                Application.Exit();
                CurrentMode = Mode.DoNothing;
                return;
            }
            catch (Web.ClientAuthException e)
            {
                // At startup the failure stays silent and the application exits. Otherwise it is
                // shown on the finish panel.
                if (CurrentMode == Mode.Startup)
                {
                    Console.Error.WriteLine(e.Message);
                    Application.Exit();
                    CurrentMode = Mode.DoNothing;
                    return;
                }
                else
                {
                    CheckingComplete(0, Config.Localization.Localize("ClientAuthFailed") + Environment.NewLine + Config.Localization.Localize("RepairDDSCAD"));
                    CurrentMode = Mode.DoNothing;
                    return;
                }
            }
            catch (WebException e)
            {
                Console.Error.WriteLine(e.Message);
                if (CurrentMode != Mode.Startup)
                {
                    ShowMessage("WebUpdate: " + Config.Localization.Localize("Connection_error"), Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                    CurrentMode = Mode.DoNothing;
                Application.Exit();
                return;
            }
            if (m_log.IsDebugEnabled)
                m_log.Debug("Checking for updates");

            // An empty update code is sent as ALL.
            if (m_updateCodeFromIni == "")
                m_updateCodeFromIni = "ALL";

            string errorMessage = "";
            // A list already loaded from updates.xml is reused as it stands, and no server is
            // asked.
            if (m_updatesXml == null || m_updatesXml.ChildNodes == null || m_updatesXml.ChildNodes.Count <= 0)
            {
                m_updatesXml = new XmlDocument();
                // The XML declaration node comes first, then the Updates root that GetUpdates
                // appends to.
                XmlNode docNode = m_updatesXml.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                m_updatesXml.AppendChild(docNode);

                XmlElement parRoot = m_updatesXml.CreateElement("", "Updates", "");
                m_updatesXml.AppendChild(parRoot);
                IniFile iniFile;
                if (Config.Type == UpdateType.SERVER)
                {
                    iniFile = new IniFile(m_fileSys, Config.CurrentDir + "\\WeldavikVer.ini");
                }
                else
                {
                    iniFile = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");
                }
                // Every Base key that splits into exactly two parts on _ is a component and
                // language pair. A key CORE_EN with value 12 queries component CORE, language EN,
                // version 12. Keys such as Version or Date have no underscore and are skipped.
                List<IniFile.Entry> baseEntries = iniFile.GetValues("Base");
                // A missing or empty CustomVersion is sent as 0.
                var customVersion = iniFile.sGetValue("Base", "CustomVersion", "");
                if (customVersion=="")
                {
                    customVersion = "0";
                }                
                try
                {
                    foreach (IniFile.Entry entry in baseEntries)
                    {
                        string[] components = entry.Key.Split('_');
                        if (components.Length == 2)
                        {
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, components[0], components[1], iniFile.sGetValue("Base", entry.Key, ""), m_buildDateFromIni, customVersion);
                        }
                    }
                    
                    // The three main component versions come from the Ard section. For example,
                    // Bld_Ard = x gives component BLD_X, queried with the product language and the
                    // Bld version.
                    GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "BLD_" + iniFile.sGetValue("Ard", "Bld_Ard", "").ToUpper(), m_languageFromIni, iniFile.sGetValue("Ard", "Bld", ""), m_buildDateFromIni, customVersion);
                    GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "ELP_" + iniFile.sGetValue("Ard", "Elp_Ard", "").ToUpper(), m_languageFromIni, iniFile.sGetValue("Ard", "Elp", ""), m_buildDateFromIni, customVersion);
                    GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "HVAC_" + iniFile.sGetValue("Ard", "Hvac_Ard", "").ToUpper(), m_languageFromIni, iniFile.sGetValue("Ard", "Hvac", ""), m_buildDateFromIni, customVersion);

                    // With OldSupport=1, each installed component also gets two queries for its
                    // _OLD packages: one in STD and one in the product language.
                    if (iniFile.sGetValue("Ard", "OldSupport", "0") == "1")
                    {
                        if (Config.Components.Contains("BLD"))
                        {
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "BLD_OLD", "STD", iniFile.sGetValue("Ard", "BldOld_Std"), m_buildDateFromIni, customVersion);
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "BLD_OLD", m_languageFromIni, iniFile.sGetValue("Ard", "BldOld_" + m_languageFromIni), m_buildDateFromIni, customVersion);
                        }
                        if (Config.Components.Contains("ELP"))
                        {
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "ELP_OLD", "STD", iniFile.sGetValue("Ard", "ElpOld_Std"), m_buildDateFromIni, customVersion);
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "ELP_OLD", m_languageFromIni, iniFile.sGetValue("Ard", "ElpOld_" + m_languageFromIni), m_buildDateFromIni, customVersion);
                        }
                        if (Config.Components.Contains("HVAC"))
                        {
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "HVAC_OLD", "STD", iniFile.sGetValue("Ard", "HvacOld_Std"), m_buildDateFromIni, customVersion);
                            GetUpdates(ref m_updatesXml, m_productFromIni, m_targetVersionFromIni, m_updateCodeFromIni, "HVAC_OLD", m_languageFromIni, iniFile.sGetValue("Ard", "HvacOld_" + m_languageFromIni), m_buildDateFromIni, customVersion);
                        }
                    }
                    // SERVER and SHARED installs forward the license;id lines that client installs
                    // append to clients.log, one clog request per line. The file is deleted once
                    // read, and any failure is only logged.
                    if (Config.Type == UpdateType.SERVER || Config.Type == UpdateType.SHARED)
                    {
                        try
                        {
                            var filePath = Config.CurrentDir + "\\Updates\\logs\\clients.log";
                            var lines = File.ReadAllLines(filePath);
                            File.Delete(filePath);
                            for (int i = 0; i < lines.Length; i++)
                            {
                                string[] pair = lines[i].Split(';');
                                var pairs = new Hashtable
                                {
                                    {"license", pair[0]},
                                    {"id", pair[1]}
                                };

                                Web.sHttpGetText(new ClrLibLogToWeldavikLogger(GetType()), ref m_urls,
                                    "clog",
                                    ref pairs);
                            }
                        }
                        catch (Exception e)
                        {
                            m_log.Error("Failed to report client act!", e);
                        }
                    }
                }
                catch (NullLengthUpdateException)
                {
                    // Every catch here keeps the nodes already appended and sets errorMessage for
                    // CheckingComplete. At startup it only switches to DoNothing instead of
                    // showing a message box.
                    if (CurrentMode != Mode.Startup)
                    {
                        ShowMessage("WebUpdate: " + Config.Localization.Localize("Update_error"), Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                        CurrentMode = Mode.DoNothing;
                    m_log.Error("Error, length = 0: ");
                    errorMessage = Config.Localization.Localize("Update_error");
                }
                catch (WebException)
                {
                    // GetUpdates passes failures on only when no untried server remains, so these
                    // catches see the last server's error.
                    if (CurrentMode != Mode.Startup)
                    {
                        ShowMessage("WebUpdate: " + Config.Localization.Localize("Connection_error"), Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                        CurrentMode = Mode.DoNothing;
                    m_log.Error("Connection error.");
                    errorMessage = Config.Localization.Localize("Connection_error");
                }
                catch (XmlException)
                {
                    if (CurrentMode != Mode.Startup)
                    {
                        ShowMessage("WebUpdate: " + Config.Localization.Localize("Server_error"), Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                        CurrentMode = Mode.DoNothing;
                    m_log.Error("Server error.");
                    errorMessage = Config.Localization.Localize("Server_error");
                }

                Thread.Sleep(250);

                if (errorMessage == "")
                    m_log.Info("Completed checking. New updates: " + m_updatesXml["Updates"].ChildNodes.Count);
                // Adds the bytes still missing for the newly listed packages.
                CalculateTotalFileSize();
            }
            // Also runs when a saved list was reused, with that list's count and no error.
            CheckingComplete(m_updatesXml["Updates"].ChildNodes.Count, errorMessage);
        }

        public delegate void CheckingCompleteDelegate(int newUpdates, string errorMessage);

        /// <summary>
        /// The UI-thread end of every check: it hides the progress panel and decides what the user
        /// sees next. CheckDownloadAndInstall starts the download or install at once. Otherwise, an
        /// error, no updates outside startup, or a SERVER install with nothing to download shows
        /// the finish panel. At startup the user is asked in a separate dialog. In the other modes
        /// an optional notice comes first, followed by either the install question or the
        /// new-updates panel.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public void CheckingComplete(int newUpdates, String errorMessage)
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new CheckingCompleteDelegate(CheckingComplete), new object[] { newUpdates, errorMessage });
                return;
            }
            HideProgressPanel();
            if (CurrentMode == Mode.CheckDownloadAndInstall)
            {
                StartDownloadingOrInstall();
            }
            else
            {
                // && binds tighter than ||, so the finish panel shows for any error, for zero
                // updates when not at startup, or for SERVER type with zero bytes to download. At
                // startup with zero updates none of these applies, and the startup branch below
                // ends quietly.
                if (errorMessage != "" || newUpdates == 0 && CurrentMode != Mode.Startup || Config.Type == UpdateType.SERVER && m_totalFileSize == 0)
                {
                    if (errorMessage == "")
                    {
                        ShowFinishPanel(Config.Localization.Localize("No_updates_found"), Config.Localization.Localize("Up_to_date"));
                    }
                    else
                    {
                        ShowFinishPanel(Config.Localization.Localize("Error"), errorMessage);
                    }
                    return;
                }
                if (CurrentMode == Mode.Startup)
                {
                    // Also skipped while another update run is active, as reported by
                    // WeldavikApp.IsWebupdateRunning.
                    if (NumberOfUpdates() > 0 && !WeldavikApp.IsWebupdateRunning())
                    {
                        Startup startup = new Startup();
                        if (startup.AskUser(Startup.Mode.NewUpdates, Config) == Startup.Result.PerformUpdates)
                        {
                            // Saving first lets the run that the helper starts load the list
                            // through LoadUpdateList, so it doesn't query the servers again.
                            SaveUpdateList();
                            StartWebupdateExe();
                        }
                        else
                        {
                            CurrentMode = Mode.DoNothing;
                        }
                    }
                    else
                    {
                        CurrentMode = Mode.DoNothing;
                    }
                }
                else
                {
                    if (ShowAssert())
                    {
                        // With the host running and nothing left to download, only the install
                        // question is shown.
                        if (WeldavikApp.IsRunning() && m_totalFileSize == 0)
                        {
                            ShowInstallNowPanel(true);
                        }
                        else
                        {
                            ShowNewUpdatesPanel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the update notice, if there is one, as a modal dialog in place of this form, which
        /// is made fully transparent meanwhile. Accepting restores the form at the dialog's
        /// position and returns true. Any other result exits the application, sets DoNothing and
        /// returns false. Without a notice link it returns true at once.
        /// </summary>
        private bool ShowAssert()
        {
            if (m_assertLink != null)
            {
                Opacity = 0;
                // A positive X means the form already has a screen position to reuse; otherwise
                // the dialog is centred on the screen.
                if (Location.X > 0)
                    m_assertUI.Location = Location;
                else
                    m_assertUI.StartPosition = FormStartPosition.CenterScreen;
                m_assertUI.AssertLink = m_assertLink;
                m_assertUI.AssertText = m_assertText;
                m_assertUI.Text = Text;
                m_assertUI.StatusText = Config.Localization.Localize("New_updates_available");
                m_assertUI.NextText = Config.Localization.Localize("Next");
                m_assertUI.CancelText = Config.Localization.Localize("Cancel");
                if (m_assertUI.ShowDialog() == DialogResult.OK)
                {
                    Opacity = 1;
                    Location = m_assertUI.Location;
                    return true;
                }

                Application.Exit();
                CurrentMode = Mode.DoNothing;
                return false;
            }
            return true;
        }
        private delegate void OpenLinkDelegate(string link);

        public delegate void ExitAppDelegate();

        /// <summary>
        /// Callable from any thread. The exit itself always runs on the UI thread.
        /// </summary>
        public void ExitApp()
        {
            if (pbProgress.InvokeRequired)
            {
                // The UI thread exits the application; ending this thread's loop first would, under
                // Mono, end the UI loop before it takes the call below.
                try
                {
                    pbProgress.Invoke(new ExitAppDelegate(ExitApp));
                }
                catch (Exception)
                {
                    // Exception if form is released
                }
            }
            else
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Loads the saved server list and the saved client list when their files exist, and leaves
        /// the fields as they are otherwise. The details and notice attributes are taken from the
        /// last update node that carries each pair.
        /// </summary>
        private void LoadUpdateList()
        {
            var updateFile = Config.UpdateDir + "\\updates.xml";
            if (File.Exists(updateFile))
            {
                if (m_updatesXml == null)
                    m_updatesXml = new XmlDocument();
                m_updatesXml.Load(updateFile);

                foreach (XmlNode updateInfo in m_updatesXml["Updates"].ChildNodes)
                {
                    if (updateInfo.Attributes["details_title"] != null && updateInfo.Attributes["details"] != null)
                    {
                        m_detailsTitle = updateInfo.Attributes["details_title"].Value;
                        m_details = updateInfo.Attributes["details"].Value;
                    }
                    if (updateInfo.Attributes["assert_text"] != null && updateInfo.Attributes["assert_link"] != null)
                    {
                        m_assertText = updateInfo.Attributes["assert_text"].Value;
                        m_assertLink = updateInfo.Attributes["assert_link"].Value;
                    }
                }
            }
            if (File.Exists(Config.UserDir + "\\pendingUpdates.dat"))
            {
                m_clientUpdates = new List<string>(File.ReadAllLines(Config.UserDir + "\\pendingUpdates.dat"));
            }
        }

        /// <summary>
        /// Writes each list only when it is non-empty, so an empty list never creates or overwrites
        /// a file. The update folder is created if needed; the user folder is expected to exist
        /// already.
        /// </summary>
        private void SaveUpdateList()
        {
            if (m_updatesXml != null && m_updatesXml["Updates"] != null && m_updatesXml["Updates"].ChildNodes.Count > 0)
            {
                Directory.CreateDirectory(Config.UpdateDir);
                m_updatesXml.Save(Config.UpdateDir + "\\updates.xml");
            }
            if (m_clientUpdates != null && m_clientUpdates.Count > 0)
            {
                // write to file
                File.WriteAllLines(Config.UserDir + "\\pendingUpdates.dat", m_clientUpdates.ToArray());
            }
        }
        
        /// <summary>
        /// Copies the helper executable into the TEMP folder and starts it hidden with
        /// /startupdownload and the executable folder, file name, process name and main ini path.
        /// The folder and ini paths are quoted; the file and process names are not. On success the
        /// mode becomes DoNothing. Any failure is only logged, and the mode then stays as it was.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        private void StartWebupdateExe()
        {
            try
            {
                string helper;
                try
                {
                    helper = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "ddswebhelper.exe");
                    File.Copy(Path.Combine(Config.ExeDir, "WeldavikWebUpdateHelper.exe"), helper, true);
                }
                catch
                {
                    // When the fixed name in TEMP can't be written, a new GUID-named folder gives
                    // a fresh path for the copy.
                    helper = Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString())).FullName, "ddswebhelper.exe");
                    File.Copy(Path.Combine(Config.ExeDir, "WeldavikWebUpdateHelper.exe"), helper, true);
                }
                var helperProcess = new Process();
                helperProcess.StartInfo.FileName = helper;
                helperProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                helperProcess.StartInfo.CreateNoWindow = true;
                helperProcess.StartInfo.Arguments = "/startupdownload" +
                    " /exeDir \"" + Config.ExeDir + "\"" +
                    " /exeFilename " + Config.ExeFilename +
                    " /processName " + Path.GetFileNameWithoutExtension(Config.ExeFilename) +
                    " /iniFileLocation \"" + Config.IniDir + "\\WeldavikMain.ini\"";
                helperProcess.Start();
                CurrentMode = Mode.DoNothing; // trick so the other will not have to read from WeldavikVer, because we are still updating
            }
            catch (Exception e)
            {
                m_log.Error(e.Message, e);
            }
        }

        private bool PendingInstalls()
        {
            bool pendingDownloads = false;

            var updatesXml = new XmlDocument();
            string updateXmlFilePath = Config.UpdateDir + "\\updates.xml";
            if (File.Exists(updateXmlFilePath))
            {
                updatesXml.Load(updateXmlFilePath);
                if (updatesXml["Updates"].ChildNodes.Count > 0)
                    pendingDownloads = true;
            }

            if (File.Exists(Config.UserDir + "\\pendingUpdates.dat"))
                if (File.ReadAllLines(Config.UserDir + "\\pendingUpdates.dat").Length != 0)
                    pendingDownloads = true;
            return pendingDownloads;
        }

        /// <summary>
        /// Fills the new-updates panel with a headline, an optional download size, an instruction
        /// that depends on type, mode and remaining bytes, and, when details exist, a link label.
        /// Sizes under 1 MiB show in KB: 524288 bytes gives 0 in the integer test and shows 512 KB,
        /// while 3145728 bytes gives 3 and shows 3 MB.
        /// </summary>
        private void ShowNewUpdatesPanel()
        {
            panNewUpdates.Visible = true;
            lbStatus.Text = Config.Localization.Localize("New_updates_found");
            lbNewUpdates.Text = Config.Localization.Localize("New_updates_available");
            var isDownlaodSizeLessThanOneMB = (m_totalFileSize / 1048576) < 1;
            var downloadSize = isDownlaodSizeLessThanOneMB
                ? Convert.ToString(Math.Round(m_totalFileSize / 1024d))
                : Convert.ToString(Math.Round(m_totalFileSize / 1048576d));
            if (m_log.IsDebugEnabled)
                m_log.Debug("Download size: " + downloadSize);
            // CLIENT installs take packages from a local folder, so no size is shown for them.
            if (Config.Type != UpdateType.CLIENT && m_totalFileSize > 0)
            {
                lbNewUpdates.Text += Environment.NewLine;
                lbNewUpdates.Text += string.Format(isDownlaodSizeLessThanOneMB ? Config.Localization.Localize("Download_size_KB") : Config.Localization.Localize("Download_size_MB"), downloadSize);
            }
            // Without details the instruction is appended to the headline. With details it goes
            // into lbNext, below the link.
            if (m_details == null)
            {
                if (Config.Type == UpdateType.SERVER)
                    lbNewUpdates.Text += Environment.NewLine + Config.Localization.Localize("Press_next_download");
                else if (CurrentMode == Mode.DownloadAndInstall && Config.Type == UpdateType.CLIENT)
                    lbNewUpdates.Text += Environment.NewLine + Config.Localization.Localize("Press_next_install");
                else if (m_totalFileSize == 0)
                    lbNewUpdates.Text += Environment.NewLine + Config.Localization.Localize("Press_next_install");
                else
                    lbNewUpdates.Text += Environment.NewLine + Config.Localization.Localize("Press_next_download_install");
            }
            else
            {
                lbWhatIsIncluded.Text = Config.Localization.Localize("What_is_included");

                llLink.Visible = true;
                llLink.Text = Config.Localization.Localize("See_what_is_included");

                // Only the keyword inside the localized sentence becomes clickable. Its link data
                // is m_details, which ClickedOnLink opens.
                var keyWord = Config.Localization.Localize("See_what_is_included_link_word");
                if (!string.IsNullOrWhiteSpace(keyWord))
                {
                    int pos = llLink.Text.IndexOf(keyWord);
                    int len = keyWord.Length;

                    llLink.Links.Add(pos, len, m_details);

                    llLink.LinkClicked += ClickedOnLink;
                }

                if (Config.Type == UpdateType.SERVER)
                {
                    lbNext.Text = Environment.NewLine + Config.Localization.Localize("Press_next_download");
                }
                else if (m_totalFileSize == 0)
                {
                    lbNext.Text = Environment.NewLine + Config.Localization.Localize("Press_next_install");
                }

                else
                {
                    lbNext.Text = Environment.NewLine + Config.Localization.Localize("Press_next_download_install");
                }
            }

            // A non-empty survey id offers the system information checkbox, checked by default.
            // DownloadUpdates sends the information if it is still checked.
            if (Config.SysInfoId != "")
            {
                chSysInfo.Checked = true;
                chSysInfo.Visible = true;
            }
            btnNext.Enabled = true;
            btnNext.Focus();
        }

        /// <summary>
        /// Swaps to the finish panel with Finish focused and Cancel disabled. ShowInstallNowPanel
        /// re-enables Cancel afterwards to turn the panel into a yes/no question.
        /// </summary>
        private void ShowFinishPanel(string statusText, string finishedText)
        {
            panFinished.Visible = true;
            btnCancel.Enabled = false;
            bntFinish.Enabled = true;
            bntFinish.Visible = true;
            bntFinish.Focus();
            btnNext.Visible = false;
            panProgress.Visible = false;
            panFinished.Visible = true;
            lbStatus.Text = statusText;
            lbFinshed.Text = finishedText;
        }

        private void ShowFinishPanel(string statusText, String finishedText, string checkboxText)
        {
            ShowFinishPanel(statusText, finishedText);
            chFinishedCheck.Visible = true;
            chFinishedCheck.Checked = false;
            chFinishedCheck.Text = checkboxText;
        }

        /// <summary>
        /// Speed 0 stops the built-in marquee and value 100 leaves the bar full before the panel is
        /// hidden. The hand-driven marquee thread is aborted as well.
        /// </summary>
        private void HideProgressPanel()
        {
            pbProgress.MarqueeAnimationSpeed = 0;
            pbProgress.Value = 100;
            panProgress.Visible = false;
            if (m_marqueeThread != null)
                m_marqueeThread.Abort();
        }

        /// <summary>
        /// Opens the link through the helper's /browse switch. Double quotes are stripped from the
        /// link so the whole value stays one quoted argument. Disposing the Process object only
        /// releases its handle; the helper keeps running.
        /// </summary>
        private void ClickedOnLink(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = Config.ExeDir + "\\WeldavikWebUpdateHelper.exe"
            };
            startInfo.Arguments = "/browse \"" + e.Link.LinkData.ToString().Replace("\"", "") + "\"";
            using (Process exeProcess = Process.Start(startInfo))
            {
                return;
            }
        }

        /// <summary>
        /// Downloades updates and collects system information (if <see cref="chSysInfo"/> is checked).
        /// </summary>
        private void DownloadUpdates()
        {
            // Scale for ProgressBarTick during the download: each tick adds 4096 bytes, so a
            // 40960-byte total moves the bar 10 percent per tick. After the packages arrive,
            // system information is sent if still requested, and DownloadComplete takes over on
            // the UI thread.
            m_progressMax = m_totalFileSize;
            m_progressStep = 4096;

            // The key server's refusal is thrown on this thread, so it is caught here.
            try
            {
                startDownloadPackages();
            }
            catch (InternServerConnectionException)
            {
                ShowMessage("Could not connect to intern weldavik web service." + Environment.NewLine + "Are you connected to VPN?", "Intern web update error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The return skips both system information and DownloadComplete, and leaves the
                // form as it is.
                return;
            }
            catch (ExitApplicationException)
            {
                // The program exits: nothing more is downloaded or installed.
                ExitApp();
                return;
            }
            

            // Collected after the packages. CollectSysInfo switches the bar to its own 10-step
            // scale.
            if (chSysInfo.Checked)
            {
                CollectSysInfo();
            }            
            DownloadComplete();
        }

        /// <summary>
        /// Hands the update list, configuration and server list to PackagesDownloader, with this
        /// form's UI methods as callbacks: the progress label, the progress value, a callback that
        /// fills the bar, an Abort/Retry/Ignore error box, a plain error box, and ExitApp. Each of
        /// these marshals itself to the UI thread, so the downloader may call them from the worker.
        /// </summary>
        private void startDownloadPackages()
        {// Download data
            var progressBarCallbacks = new ProgressBarCallbacks(ProgressLabel, ProgressBarValue, () => ProgressBarValue(100));
            var showMessageCallbacks = new ShowMessageCallbacks((message, caption) => ShowMessage(message, caption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error),
                (message, caption) => ShowMessage(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error));
            var applicationCallbacks = new ApplicationCallbacks(ExitApp);
            var packagesDownlaoder = new PackagesDownloader(m_updatesXml, Config, showMessageCallbacks, progressBarCallbacks, applicationCallbacks);
            packagesDownlaoder.Download(m_urls);
        }

        public delegate void DownloadCompleteDelegate();

        /// <summary>
        /// Runs once all packages have arrived. A SERVER install finishes here by writing the new
        /// versions into the current folder's version ini. The other types go on to install, or
        /// first ask the user when the host application is running in an interactive mode.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public void DownloadComplete()
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new DownloadCompleteDelegate(DownloadComplete));
                return;
            }
            if (Config.Type == UpdateType.SERVER)
            {
                if (m_wUofWU != null)
                {
                    // The wuofwu package is installed into the current folder before the finish
                    // panel shows and the versions are written.
                    ZipUpdate zipUpdate = new ZipUpdate(this, Config.UpdateDir + "\\" + m_wUofWU + ".zupd", Config.Localization);
                    zipUpdate.Install(Config.CurrentDir, m_backupHandler, "");
                }
                ShowFinishPanel(Config.Localization.Localize("Update_complete"), Config.Localization.Localize("Now_up_to_date"));
                var iniFile = new IniFile(m_fileSys, Config.CurrentDir + "\\WeldavikVer.ini");

                foreach (XmlNode updateInfo in m_updatesXml["Updates"].ChildNodes)
                {
                    var component = updateInfo.Attributes["component"].Value;
                    var language = updateInfo.Attributes["language"].Value;
                    var version = updateInfo.Attributes["version"].Value;
                    var customAttribute = "";
                    // With no custom attribute the indexer gives null, so .Value throws and the
                    // value stays empty.
                    try
                    {
                        customAttribute = updateInfo.Attributes["custom"].Value;
                    }
                    catch (Exception)
                    {
                        // custom attribute doesn't exist.
                    }
                    // Version keys follow one rule, also used in InstallUpdates. A custom update
                    // sets Base CustomVersion. Component BLD_OLD with language DE writes Ard
                    // BLDOLD_DE. Any other two-part component, such as ELP_X, writes Ard ELP. A
                    // one-part component CORE with language EN writes Base CORE_EN.
                    if (customAttribute == "true")
                    {
                        iniFile.vWriteEntry("Base", "CustomVersion", version);
                    }
                    else
                    {
                        var innerComponent = component.Split('_');

                        if (innerComponent.Length == 2 && innerComponent[1].ToUpper() == "OLD")
                        {
                            iniFile.vWriteEntry("Ard", component.Replace("_", "") + "_" + language, version);
                        }
                        else if (innerComponent.Length == 2)
                        {
                            iniFile.vWriteEntry("Ard", innerComponent[0], version);
                        }
                        else
                        {
                            iniFile.vWriteEntry("Base", component + "_" + language, version);
                        }
                    }
                }
                iniFile.vSave();
            }
            else
            {
                if (CurrentMode == Mode.DownloadAndInstall || CurrentMode == Mode.InvokedFromStartup)
                {
                    // While the host runs, the install waits for the user's answer on the
                    // install-now panel.
                    if (WeldavikApp.IsRunning())
                        ShowInstallNowPanel(true);
                    else
                    {
                        CurrentMode = Mode.DownloadAndInstall;
                        m_thread = new Thread(InstallUpdates);
                        m_thread.Start();
                    }
                }
                else
                {
                    m_thread = new Thread(InstallUpdates);
                    m_thread.Start();
                }
            }
        }

        /// <summary>
        /// Reuses the finish panel as a yes/no question, with Finish as Yes and Cancel as No.
        /// Setting DoInstall makes bntFinish_Click save the lists and restart the host with
        /// /install. No goes through btnCancel_Click, and the closing form then runs CleanUp unless
        /// m_doCleanUp was cleared earlier.
        /// </summary>
        private void ShowInstallNowPanel(Boolean setFocus)
        {
            // Brought to the foreground only when not silent and when the caller asks for focus.
            if (!IsSilent &setFocus)
            {
                NativeMethods.SetForegroundWindow(Handle);
            }
            if (Config.Type == UpdateType.CLIENT)
                ShowFinishPanel(Config.Localization.Localize("New_updates_found"), "Do you want to install updates now?");
            else
                ShowFinishPanel(Config.Localization.Localize("Download_complete"), Config.Localization.Localize("Install_Now"));
            chFinishedCheck.Visible = false;
            chFinishedCheck.Checked = false;
            btnCancel.Enabled = true;
            bntFinish.Text = Config.Localization.Localize("Yes");
            btnCancel.Text = Config.Localization.Localize("No");
            bntFinish.Focus();
            CurrentMode = Mode.DoInstall;
        }

        public delegate DialogResult ShowMessageDelegate(String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon);

        /// <summary>
        /// Silent runs log the message and return Abort without any dialog, so callers see Abort as
        /// the answer. From a worker thread the call is marshalled to the UI thread and its result
        /// returned. A failing MessageBox also yields Abort.
        /// </summary>
        public override DialogResult ShowMessage(String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (IsSilent)
            {
                m_log.Info(caption + ": " + text);
                return DialogResult.Abort;
            }
            // The null check covers calls made before InitializeComponent, such as those from
            // InitConfig in the constructor.
            if (pbProgress != null && pbProgress.InvokeRequired)
                return (DialogResult) pbProgress.Invoke(new ShowMessageDelegate(ShowMessage), new object[] {text, caption, buttons, icon});
            try
            {
                return MessageBox.Show(this, text, caption, buttons, icon);
            }
            catch
            {
                return DialogResult.Abort;
            }
        }

        /// <summary>
        /// Collects the system information and sends it to WELDAVIK.
        /// Assumes that the Progressbar has been reset by <see cref="DownloadUpdates"/>.
        /// </summary>
        private void CollectSysInfo()
        {
            ProgressLabel(Config.Localization.Localize("Collecting_sysInfo"));
            ProgressBarReset();
            // Ten steps of 1. Collect may tick through the callback, and the two ticks below move
            // the bar after the XML is built and after it is posted.
            ProgressBarMax(10);
            ProgressBarStep(1);
            SystemInfo sysInfo = new SystemInfo();
            sysInfo.Collect(ProgressBarTick);
            sysInfo.Survey = Config.SysInfoId;
            XmlDocument sysXml = sysInfo.XmlDoc();
            ProgressBarTick();
            // The XML goes to the sysinfo endpoint of the server list. Afterwards the SysInfo
            // entry in the version ini is written as null and saved.
            Web.sHttpPost(new ClrLibLogToWeldavikLogger(GetType()), m_urls, "sysinfo", sysXml.OuterXml);
            ProgressBarTick();
            IniFile weldavikVer = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");
            weldavikVer.vWriteEntry("Base", "SysInfo", null);
            weldavikVer.vSave();
            Thread.Sleep(200);
        }

        /// <summary>
        /// Installs the new updates.
        /// </summary>
        private void InstallUpdates()
        {
            // Worker-thread install, done in one of three ways: from a patch folder, from local
            // client packages, or from the downloaded server list. Each way writes version
            // information and then calls InstallComplete. An InstallAbortedException from any
            // package reaches the outer catch, which restores the backup and exits. Other package
            // failures go to ExitCorruptWebUpdate, and the method then returns.
            if (m_log.IsDebugEnabled)
                m_log.Debug("Installing updates");
            try
            {
                int index = 1;
                int count;
                m_doCleanUp = true;
                ProgressBarReset();
                // The ini folder is backed up before any package runs, except when CleanUp has
                // already switched the mode to Restoring.
                if(CurrentMode != Mode.Restoring)
                    m_backupHandler.BackupFolder(Config.IniDir);
                if (CurrentMode == Mode.InstallPatch)
                {
                    // info.dat holds a list of UpdateInfo records and date.dat a DateTime, both
                    // read back with BinaryFormatter.
                    FileStream stream = new FileStream(Path.Combine(PatchPath, "info.dat"), FileMode.Open);
                    BinaryFormatter formatter = new BinaryFormatter();
                    var updatesInformation = (List<UpdateInfo>)formatter.Deserialize(stream);
                    stream.Close();
                    stream = new FileStream(Path.Combine(PatchPath, "date.dat"), FileMode.Open);
                    formatter = new BinaryFormatter();
                    var patchDate = (DateTime)formatter.Deserialize(stream);
                    stream.Close();

                    // An installation whose last update date is before the patch date is refused.
                    // Equal or later dates pass.
                    if (Config.DateOfLastUpdate < patchDate)
                    {
                        String text = "Patch is not valid for current installation.";
                        MessageBox.Show(text + Environment.NewLine + "Your installation is date: " + Config.DateOfLastUpdate.ToShortDateString() + "." + Environment.NewLine + "Supported installation date by patch is " + patchDate.ToShortDateString() + " or newer.", "DDScad Patch");
                        CleanUp();
                        Console.Error.WriteLine(text);
                        Application.Exit();
                        return;
                    }
                    // *upd matches names ending in upd, which covers .upd, .zupd and .czupd.
                    var patches = Directory.GetFiles(PatchPath, "*upd");
                    count = patches.Length;
                    foreach (var patch in patches)
                    {
                        ProgressLabel(String.Format(Config.Localization.Localize("Installing"), index, count));
                        bool isValidPatch = false;
                        // A patch applies when some record has the patch's lower-cased file name
                        // as its id, a std or matching language, and a component that is
                        // installed. Other patches are skipped but still count toward the
                        // progress.
                        foreach (var info in updatesInformation)
                        {
                            if (Path.GetFileNameWithoutExtension(patch).ToLower() == info.sId)
                            {
                                if (info.sLanguage.ToLower() == "std" || info.sLanguage.ToLower() == Config.Language.ToLower())
                                {
                                    if (Config.Components.Contains(info.sComponent))
                                    {
                                        isValidPatch = true;
                                    }
                                }
                            }
                        }

                        if(isValidPatch)
                        {
                            try
                            {
                                var updateHelper = new ZipUpdate(this, patch, Config.Localization);
                                // Only .zupd packages are installed into the target folder, and
                                // only .czupd packages are run. Any other file is opened but not
                                // applied.
                                if (patch.EndsWith(".zupd"))
                                {
                                    updateHelper.Install(Config.TargetDir, m_backupHandler, "");
                                }
                                else if (patch.EndsWith(".czupd"))
                                {
                                    updateHelper.Run();
                                }
                            }
                            catch (InstallAbortedException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                ExitCorruptWebUpdate(patch, e);
                                return;
                            }
                        }
                        
                        // Progress is index divided by count, as a percentage: with 3 patches the
                        // bar shows 33, 66 and 100.
                        ProgressBarValue((int) ((((double) index)/count)*100));
                        index++;
                    }
                }
                else if (Config.Type == UpdateType.CLIENT)
                {
                    // installed.dat lists client packages that are already installed. Each success
                    // is added to the list, and the file is written once after the loop, so a
                    // return from ExitCorruptWebUpdate leaves it unchanged.
                    string installedPath = Path.Combine(Config.IniDir, "installed.dat");
                    var installedFiles = new List<string>();
                    if (File.Exists(installedPath))
                    {
                        installedFiles = File.ReadAllLines(installedPath).ToList();
                    }
                    count = m_clientUpdates.Count;
                    foreach (string path in m_clientUpdates)
                    {
                        ProgressLabel(String.Format(Config.Localization.Localize("Installing"), index, count));
                        try
                        {
                            var updateHelper = new ZipUpdate(this, path, Config.Localization);
                            if (path.EndsWith(".zupd"))
                            {
                                updateHelper.Install(Config.TargetDir, m_backupHandler, "");
                            }
                            else if (path.EndsWith(".czupd"))
                            {
                                updateHelper.Run();
                            }
                        }
                        catch (InstallAbortedException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            ExitCorruptWebUpdate(path, e);
                            return;
                        }
                        installedFiles.Add(path);
                        ProgressBarValue((int) ((((double) index)/count)*100));
                        index++;

                        try
                        {
                            // Each installed package is appended as license;name to clients.log
                            // under the update folder, where a SERVER or SHARED check later
                            // reports it. Write failures are only logged.
                            var file = new FileInfo(Config.UpdateDir + "\\logs\\clients.log");
                            using (StreamWriter sw = file.AppendText())
                            {
                                sw.WriteLine(Config.LicenseNo + ";" + Path.GetFileNameWithoutExtension(path));
                            }
                        }
                        catch (Exception e)
                        {
                            m_log.Error("Could not report to server.", e);
                        }
                    }
                    File.WriteAllLines(installedPath, installedFiles.ToArray());

                    // copy version entries from the update folder's parent to the ini folder
                    var iniFile = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");
                    var updateFile = new IniFile(m_fileSys, Str.sParentPath(Config.UpdateDir) + "\\WeldavikVer.ini");

                    foreach (var entry in updateFile.GetValues("Base"))
                    {
                        iniFile.vWriteEntry("Base", entry.Key, entry.Value);
                    }
                    foreach (var entry in updateFile.GetValues("Ard"))
                    {
                        iniFile.vWriteEntry("Ard", entry.Key, entry.Value);
                    }
                    iniFile.vSave();
                }
                else
                {
                    // Server and shared installs: version entries are collected in iniFile while
                    // installing and saved once at the end.
                    var iniFile = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");

                    count = m_updatesXml["Updates"].ChildNodes.Count;
                    foreach (XmlNode updateInfo in m_updatesXml["Updates"].ChildNodes)
                    {
                        ProgressLabel(String.Format(Config.Localization.Localize("Installing"), index, count));

                        var id = updateInfo.Attributes["id"].Value;
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Installing package: " + id);
                        bool success = true;
                        string postFix=null;
                        // SHARED folders hold .zupd files for normal updates and .czupd files for
                        // custom ones. Every other type uses .upd.
                        if (Config.Type == UpdateType.SHARED)
                        {
                            if (updateInfo.Attributes["custom"] == null)
                                postFix = ".zupd";
                            else
                                postFix = ".czupd";
                        }
                        else
                            postFix = ".upd";
                        var updatePackage = Path.Combine(Config.UpdateDir, id + postFix);
                        try
                        {
                            var updateHelper = new ZipUpdate(this, updatePackage, Config.Localization);
                            // Normal packages are installed into the target folder for their
                            // component. Custom packages are run instead.
                            if (updateInfo.Attributes["custom"] == null)
                            {
                                SetSubStatusMessage("");
                                updateHelper.Install(Config.TargetDir, m_backupHandler, updateInfo.Attributes["component"].InnerText);
                            }
                            else
                            {
                                SetSubStatusMessage("");
                                updateHelper.Run();
                            }
                        }
                        catch (InstallAbortedException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            ExitCorruptWebUpdate(updatePackage, e);
                            return;
                        }
                        if (success)
                        {
                            String component = updateInfo.Attributes["component"].Value;
                            String language = updateInfo.Attributes["language"].Value;
                            String version = updateInfo.Attributes["version"].Value;
                            var customUpdate = "";
                            var customAttribute = updateInfo.Attributes["custom"];
                            if (customAttribute!=null)
                                customUpdate = customAttribute.Value;
                            if (customUpdate == "true")
                            {
                                iniFile.vWriteEntry("Base", "CustomVersion", version);
                            }
                            else
                            {
                                var innerComponent = component.Split('_');
                                if (innerComponent.Length == 2 && innerComponent[1].ToUpper() == "OLD")
                                {
                                    iniFile.vWriteEntry("Ard", component.Replace("_", "") + "_" + language, version);
                                }
                                else if (innerComponent.Length == 2)
                                {
                                    iniFile.vWriteEntry("Ard", innerComponent[0], version);
                                }
                                else
                                    {
                                     iniFile.vWriteEntry("Base", component + "_" + language, version);
                                }                                
                            }
                        }
                        ProgressBarValue((int)((((double)index) / count) * 100));
                        // The timestamp text before the first space is split on hyphens into year,
                        // month and day. The newest timestamp becomes m_newDate.
                        var timestamp = updateInfo.Attributes["timestamp"].Value.Split(' ')[0].Split('-');
                        DateTime updateTimestamp = new DateTime(Convert.ToInt32(timestamp[0]), Convert.ToInt32(timestamp[1]), Convert.ToInt32(timestamp[2]));
                        if (updateTimestamp.CompareTo(m_newDate) > 0)
                        {
                            m_newDate = updateTimestamp;
                        }
                        index++;
                    }
                    // Written as day, month and year joined by dots, without zero padding.
                    iniFile.vWriteEntry("Base", "Date", m_newDate.Day + "." + m_newDate.Month + "." + m_newDate.Year);

                    // A second IniFile is opened on the same file after the packages ran. Its
                    // SourceRevision and SysFilesRevision values, when present, are copied into
                    // iniFile so the save below writes them.
                    var weldavikIniFileForSourceAndSysFileRevision = new IniFile(m_fileSys, Config.IniDir + "\\WeldavikVer.ini");
                    var sourceRevisionEntry = weldavikIniFileForSourceAndSysFileRevision.GetEntry("Base", "SourceRevision");
                    if (sourceRevisionEntry != null)
                    {
                        var sourceRevisionEntryValue = sourceRevisionEntry.Value;
                        iniFile.vWriteEntry("Base", "SourceRevision", sourceRevisionEntryValue);
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Source revision: " + sourceRevisionEntryValue);
                    }
                    var sysFilesEntry = weldavikIniFileForSourceAndSysFileRevision.GetEntry("Base", "SysFilesRevision");
                    if (sysFilesEntry != null)
                    {
                        var sysFilesEntryValue = sysFilesEntry.Value;
                        iniFile.vWriteEntry("Base", "SysFilesRevision", sysFilesEntryValue);
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Sysfiles revision: " + sysFilesEntryValue);
                    }
                    iniFile.vSave();
                }
                // Records success for this attempt before InstallComplete runs on the UI thread.
                m_weldavikCipIniWrapper.UpdateWithSuccess();
                Thread.Sleep(1000);
                m_log.Info("Installation complete");
                InstallComplete();
            }
            catch (InstallAbortedException e)
            {
                m_log.Fatal("Installation aborted", e);
                // CleanUp runs here on the worker thread. It skips aborting m_thread because that
                // is the current thread.
                CleanUp();
                Console.Error.WriteLine(e.Message);
                Application.Exit();
            }
        }

        /// <summary>
        /// Ends the install after a package failed. The package is deleted so it is fetched again,
        /// the failure is recorded through the ini wrapper and logged, the user is told unless
        /// silent, and the process exit code becomes 1.
        /// </summary>
        private void ExitCorruptWebUpdate(string pathToPackage, Exception e)
        {
            try
            {
                File.Delete(pathToPackage);
            }
            // ReSharper disable EmptyGeneralCatchClause
            catch
            // ReSharper restore EmptyGeneralCatchClause
            {
                //Could not delete file, try again next time.
            }
            m_weldavikCipIniWrapper.UpdateWithCorruptPackage();
            m_log.Fatal("Update package corrupt: " + pathToPackage, e);
            ShowMessage(Config.Localization.Localize("Update_package_corrupt") + Environment.NewLine, Config.Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
            // Closing restores the backed-up ini folder, which would take back the count above.
            m_doCleanUp = false;
            ExitApp();
        }

        /// <summary>
        /// Installation is complete, clean up
        /// </summary>
        public delegate void InstallCompleteDelegate();

        /// <summary>
        /// Finishes an install on the UI thread. If the close-and-install option is chosen and the
        /// host isn't running, the host is restarted and the application exits. Install and auto
        /// modes fill the bar and exit. Any other mode leaves the finish panel open, though silent
        /// runs always exit. Clearing m_doCleanUp keeps the new state. CLIENT packages and backups
        /// are deleted, the saved lists are removed, and an empty update folder is deleted.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public void InstallComplete()
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new InstallCompleteDelegate(InstallComplete));
                return;
            }
            bool exit = false;
            m_doCleanUp = false;
            if (rbCloseDownloadInstall.Checked && !WeldavikApp.IsRunning())
            {
                if (m_log.IsDebugEnabled)
                    m_log.Debug("Restart WELDAVIK");
                WeldavikApp.ExeFolder = Config.ExeDir;
                WeldavikApp.ExeFileName = Config.ExeFilename;
                WeldavikApp.vRestart(Config.ExeDir, false, false, "", Config.ResourcesDir, Config.IniDir);
                if (m_marqueeThread != null)
                    m_marqueeThread.Abort();
                CheckNewUpdateFiles(Config.ExeDir);
                exit = true;
            }
            else if (CurrentMode == Mode.Install || CurrentMode == Mode.DownloadAndInstallAuto)
            {
                ProgressBarValue(100); // fix for progres bar if last file not updated
                Thread.Sleep(500);
                if (m_marqueeThread != null)
                    m_marqueeThread.Abort();
                CheckNewUpdateFiles(Config.ExeDir);
                exit = true;
            }
            else
            {
                panProgress.Visible = false;
                panFinished.Visible = true;
                lbStatus.Text = Config.Localization.Localize("Update_complete");
                btnNext.Visible = false;
                bntFinish.Visible = true;
                bntFinish.Enabled = true;
                btnCancel.Enabled = false;
                lbFinshed.Text = Config.Localization.Localize("Now_up_to_date");
            }
            if (IsSilent)
                exit = true;
            // Only CLIENT installs delete their .upd and .backup files from the update folder.
            if (Config.Type == UpdateType.CLIENT)
            {
                if (Directory.Exists(Config.UpdateDir))
                {
                    string[] files = Directory.GetFiles(Config.UpdateDir, "*.upd");
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Deleting: " + files[i]);
                        File.Delete(files[i]);
                    }
                    files = Directory.GetFiles(Config.UpdateDir, "*.backup");
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Deleting: " + files[i]);
                        File.Delete(files[i]);
                    }
                }
            }

            if (File.Exists(Config.UserDir + "\\pendingUpdates.xml"))
                File.Delete(Config.UserDir + "\\pendingUpdates.xml");
            if (File.Exists(Config.UpdateDir + "\\updates.xml"))
                File.Delete(Config.UpdateDir + "\\updates.xml");
            if (File.Exists(Config.UserDir + "\\pendingUpdates.dat"))
                File.Delete(Config.UserDir + "\\pendingUpdates.dat");

            try
            {
                // Directory.GetFiles can throw as well. The outer catch reports that with a
                // message box, while a failed delete is only logged.
                if (Directory.Exists(Config.UpdateDir) && Directory.GetFiles(Config.UpdateDir).Length == 0)
                {
                    try
                    {
                        Directory.Delete(Config.UpdateDir);
                    }
                    catch (Exception e)
                    {
                        m_log.Error(e.Message, e);
                    }
                }
            }
            catch (Exception)
            {
                ShowMessage("Could not delete " + Config.UpdateDir, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            if (exit)
                Application.Exit();
        }
        public delegate void ProgressBarIncrementDelegate(long value);

        /// <summary>
        /// Clamps to 0 through 100: 150 shows 100 and -5 shows 0.
        /// </summary>
        public void ProgressBarSet(long value)
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new ProgressBarIncrementDelegate(ProgressBarSet), new object[] { value });
                return;
            }
            if (value > 100)
                value = 100;
            else if (value < 0)
                value = 0;
            pbProgress.Value = (int)value;
        }

        public delegate void ProgressBarValueDelegate(int value);

        /// <summary>
        /// Clamps only the upper end; callers pass percentages.
        /// </summary>
        public void ProgressBarValue(int value)
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new ProgressBarValueDelegate(ProgressBarValue), new object[] { value });
                return;
            }

            if (value > 100)
                value = 100;
            pbProgress.Value = value;
        }

        public delegate void ProgressBarTickDelegate();

        /// <summary>
        /// Adds the step to the running total and shows the total as a percentage of m_progressMax.
        /// With max 10 and step 1 the bar reads 10, 20 and so on up to 100, and anything past 100
        /// is held at 100.
        /// </summary>
        public void ProgressBarTick()
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new ProgressBarTickDelegate(ProgressBarTick));
                return;
            }
            m_progressValue += m_progressStep;
            int value = (int) ((m_progressValue*100)/m_progressMax);
            if (value > 100)
                value = 100;
            pbProgress.Value = value;
        }

        /// <summary>
        /// ProgressBarMax and ProgressBarStep only set fields. They take effect at the next
        /// ProgressBarTick and need no marshalling.
        /// </summary>
        public void ProgressBarMax(int value)
        {
            m_progressMax = value;
        }

        public void ProgressBarStep(int value)
        {
            m_progressStep = value;
        }

        public delegate void ProgressBarResetDelegate();

        /// <summary>
        /// Clearing m_progressValue as well restarts the tick total, so a new scale starts from 0.
        /// </summary>
        public void ProgressBarReset()
        {
            if (pbProgress.InvokeRequired)
            {
                pbProgress.Invoke(new ProgressBarResetDelegate(ProgressBarReset));
                return;
            }
            pbProgress.Value = 0;
            m_progressValue = 0;
        }

        public delegate void ProgressLabelDelegate(string text);

        /// <summary>
        /// Marshals through lbProgress itself when called from a worker thread.
        /// </summary>
        public void ProgressLabel(String text)
        {
            if (lbProgress.InvokeRequired)
            {
                lbProgress.Invoke(new ProgressLabelDelegate(ProgressLabel), new object[] { text });
                return;
            }
            lbProgress.Text = text;
        }

        /// <summary>
        /// Starts the helper's /checkNewUpdateFiles run with the resources folder, using the
        /// WebUpdateTemp.exe copy in the executable folder. DeleteNotNeededFiles removes that copy
        /// on the next start. A missing helper is logged and nothing starts. Every other failure is
        /// logged as well.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        private void CheckNewUpdateFiles(String exeDir)
        {
            try
            {
                if (!File.Exists(exeDir + "\\WeldavikWebUpdateHelper.exe"))
                {
                    m_log.Error(exeDir + "\\WeldavikWebUpdateHelper.exe not found");
                    return;
                }
                var process = new Process();

                // try copy exe since we may not be able to run the original next time, will throw exception if we already have made a copy
                if (!File.Exists(exeDir + "\\WebUpdateTemp.exe"))
                {
                    try
                    {
                        File.Copy(exeDir + "\\WeldavikWebUpdateHelper.exe", exeDir + "\\WebUpdateTemp.exe");
                    }
                    catch (Exception e)
                    {
                        m_log.Error(e.Message, e);
                    }
                }

                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = exeDir + "\\WebUpdateTemp.exe";
                process.StartInfo.Arguments = "/checkNewUpdateFiles" +
                    " /webresDir \"" + Config.ResourcesDir + "\"";
                if (m_log.IsDebugEnabled)
                {
                    m_log.Debug("Starting " + exeDir + "\\WeldavikWebUpdateHelper.exe " + process.StartInfo.Arguments);
                }
                bool started = process.Start();
                if (m_log.IsDebugEnabled)
                {
                    m_log.Debug(String.Format("Started helper : {0}", started));
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.Message, e);
            }
        }

        private static void ValidationError(object sender, ValidationEventArgs args)
        {
        }

        /// <summary>
        /// Every close passes through here, Application.Exit included, so the backup is restored
        /// unless some path cleared m_doCleanUp.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_doCleanUp)
                CleanUp();
        }

        /// <summary>
        /// Cancel, and No on the install-now panel, only exit. Restoring happens in OnFormClosing.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Deletes the update list
        /// Restores backups
        /// </summary>
        private void CleanUp()
        {
            // Deletes updates.xml so the next run builds its list again. A file that can't be
            // deleted is only logged.
            string updatesXmlPath = Path.Combine(Config.UpdateDir, "updates.xml");
            if (File.Exists(updatesXmlPath))
            {
                try
                {
                    File.Delete(updatesXmlPath);
                    if (m_log.IsDebugEnabled)
                        m_log.Debug("File deleted: " + updatesXmlPath);
                }
                catch (IOException error)
                {
                    m_log.Error(error.Message, error);
                }
            }
            // WuOfWuId holds a process id. When no such process exists, GetProcessById throws and
            // the empty catch ignores it.
            try
            {
                Process.GetProcessById(WuOfWuId).Kill();
            }
            catch
            {
            }
            // Restoring keeps InstallUpdates from taking a new backup if it is started again.
            CurrentMode = Mode.Restoring;
            m_backupHandler.RestoreAll();
            if (m_log.IsDebugEnabled)
                m_log.Debug("Canceled");
            // Aborting is skipped when CleanUp runs on the install worker itself, so the restore
            // above and the exit that follows still run.
            if (m_thread != null && Thread.CurrentThread != m_thread)
                m_thread.Abort();
            if (m_marqueeThread != null)
                m_marqueeThread.Abort();
        }

        /// <summary>
        /// Change panels
        /// </summary>
        private void bntNext_Click(object sender, EventArgs e)
        {
            StartDownloadingOrInstall();
        }

        /// <summary>
        /// Shared by the Next button and CheckDownloadAndInstall mode. CLIENT installs go straight
        /// to InstallUpdates. Other types download first, and close the host beforehand if the user
        /// chose that option.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        private void StartDownloadingOrInstall()
        {
            ShowProgressDialog();
            {
                if (Config.Type == UpdateType.CLIENT)
                {
                    m_thread = new Thread(InstallUpdates);
                    m_thread.Start();
                }
                else
                {
                    if (rbCloseDownloadInstall.Checked) //close weldavik
                    {
                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Closing WELDAVIK");
                        WeldavikApp.vClose();
                    }
                    m_thread = new Thread(DownloadUpdates);
                    m_thread.Start();
                }
            }
        }

        /// <summary>
        /// Like FixDialogLayout, but it only disables Next and leaves the visibility of the Next
        /// and Cancel buttons unchanged.
        /// </summary>
        private void ShowProgressDialog()
        {
            pbProgress.Style = ProgressBarStyle.Continuous;
            pbProgress.Value = 0;
            panProgress.Visible = true;
            panNewUpdates.Visible = false;
            btnNext.Enabled = false;
        }

        /// <summary>
        /// In DoInstall mode the form hides, the lists are saved for the restarted run, cleanup is
        /// turned off so the backup isn't restored on exit, and the host restarts with /install.
        /// Otherwise the new-update-file helper runs. Both paths end in DoNothing and an exit.
        /// </summary>
        private void bntFinish_Click(object sender, EventArgs e)
        {
            if (CurrentMode == Mode.DoInstall) //install now
            {
                Hide();
                SaveUpdateList();
                m_doCleanUp = false;
                if (m_log.IsDebugEnabled)
                    m_log.Debug("Updating WELDAVIK");
                WeldavikApp.vRestart(Config.ExeDir, true, true, "/install", Config.ResourcesDir, Config.IniDir);
            }
            else
            {
                CheckNewUpdateFiles(Config.ExeDir);
            }
            if (m_marqueeThread != null)
                m_marqueeThread.Abort();
            CurrentMode = Mode.DoNothing;
            Application.Exit();

        }

        private void rbCloseDownloadInstall_CheckedChanged(object sender, EventArgs e)
        {
        }
        public delegate void SetStatusMessageDelegate(string message);

        /// <summary>
        /// Marshals through pbProgress, which lives on the same UI thread as lbStatus.
        /// </summary>
        public void SetStatusMessage(string message)
        {
            if (lbStatus.InvokeRequired)
            {
                pbProgress.Invoke(new SetStatusMessageDelegate(SetStatusMessage), new object[] {message});
                return;
            }

            lbStatus.Text = message;
        }

        public delegate void SetSubStatusMessageDelegate(string message);

        /// <summary>
        /// Sets the SubStatus message text and handles cross thread controll
        /// </summary>
        public override void SetSubStatusMessage(string message)
        {
            if (lbSubStatus.InvokeRequired)
            {
                pbProgress.Invoke(new SetSubStatusMessageDelegate(SetSubStatusMessage), new object[] {message});
                return;
            }

            // The text is shortened by Str.sShortenText with a length of 57 before it is shown.
            lbSubStatus.Text = Str.sShortenText(message, 57);
        }

        /// <summary>
        /// the mode for this instance of UpdateClient
        /// </summary>
        public override Mode CurrentMode { get; set; }

        /// <summary>
        /// Process id that CleanUp tries to kill; 0 unless set.
        /// </summary>
        public override int WuOfWuId { get; set; }

        /// <summary>
        /// Path to the configuration for this instance of UpdateClient
        /// </summary>
        public override UpdateConfigInterface Config { get; set; }

        /// <summary>
        /// Folder holding the *upd patch packages together with info.dat and date.dat.
        /// </summary>
        public String PatchPath { get; set; }
        /// <summary>
        /// When set, messages are only logged and answered with Abort, the install-now panel isn't
        /// brought to the front, and InstallComplete always exits.
        /// </summary>
        public bool IsSilent { get; set; }

        #region Visual Studio layout stuff

        /// <summary>
        /// Designer container, disposed in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Button btnCancel;
        private Button btnNext;
        private Panel panProgress;
        private Panel panFinished;
        private Panel panTop;
        private Label lbStatus;
        private Button bntFinish;
        private Panel panNewUpdates;
        private Label lbNewUpdates;
        private ProgressBar pbProgress;
        private Label lbProgress;
        private Label lbFinshed;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private CheckBox chFinishedCheck;
        public Label lbSubStatus;
        /// <summary>
        /// Checked means close the host before downloading and restart it after installing.
        /// rbContinueWorking is checked by default.
        /// </summary>
        private RadioButton rbCloseDownloadInstall;
        private RadioButton rbContinueWorking;
        private CheckBox chSysInfo;
        private LinkLabel llLink;
        private Label lbWhatIsIncluded;
        private Label lbNext;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateClient));
            btnCancel = new Button();
            btnNext = new Button();
            panProgress = new Panel();
            lbSubStatus = new Label();
            lbProgress = new Label();
            pbProgress = new ProgressBar();
            panFinished = new Panel();
            chFinishedCheck = new CheckBox();
            lbFinshed = new Label();
            panTop = new Panel();
            lbStatus = new Label();
            bntFinish = new Button();
            panNewUpdates = new Panel();
            lbWhatIsIncluded = new Label();
            lbNext = new Label();
            llLink = new LinkLabel();
            chSysInfo = new CheckBox();
            rbCloseDownloadInstall = new RadioButton();
            rbContinueWorking = new RadioButton();
            lbNewUpdates = new Label();
            pictureBox1 = new PictureBox();
            pictureBox2 = new PictureBox();
            panProgress.SuspendLayout();
            panFinished.SuspendLayout();
            panTop.SuspendLayout();
            panNewUpdates.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).BeginInit();
            SuspendLayout();
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(btnCancel, "btnCancel");
            btnCancel.Name = "btnCancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(btnNext, "btnNext");
            btnNext.Name = "btnNext";
            btnNext.UseVisualStyleBackColor = true;
            btnNext.Click += new EventHandler(bntNext_Click);
            // 
            // panProgress
            // 
            panProgress.Controls.Add(lbSubStatus);
            panProgress.Controls.Add(lbProgress);
            panProgress.Controls.Add(pbProgress);
            resources.ApplyResources(panProgress, "panProgress");
            panProgress.Name = "panProgress";
            // 
            // lbSubStatus
            // 
            resources.ApplyResources(lbSubStatus, "lbSubStatus");
            lbSubStatus.Name = "lbSubStatus";
            // 
            // lbProgress
            // 
            resources.ApplyResources(lbProgress, "lbProgress");
            lbProgress.Name = "lbProgress";
            // 
            // pbProgress
            // 
            resources.ApplyResources(pbProgress, "pbProgress");
            pbProgress.Name = "pbProgress";
            // 
            // panFinished
            // 
            panFinished.Controls.Add(chFinishedCheck);
            panFinished.Controls.Add(lbFinshed);
            resources.ApplyResources(panFinished, "panFinished");
            panFinished.Name = "panFinished";
            // 
            // chFinishedCheck
            // 
            resources.ApplyResources(chFinishedCheck, "chFinishedCheck");
            chFinishedCheck.Checked = true;
            chFinishedCheck.CheckState = CheckState.Checked;
            chFinishedCheck.Name = "chFinishedCheck";
            chFinishedCheck.UseVisualStyleBackColor = true;
            // 
            // lbFinshed
            // 
            resources.ApplyResources(lbFinshed, "lbFinshed");
            lbFinshed.Name = "lbFinshed";
            // 
            // panTop
            // 
            panTop.BackColor = System.Drawing.SystemColors.Menu;
            panTop.Controls.Add(lbStatus);
            resources.ApplyResources(panTop, "panTop");
            panTop.Name = "panTop";
            // 
            // lbStatus
            // 
            resources.ApplyResources(lbStatus, "lbStatus");
            lbStatus.Name = "lbStatus";
            // 
            // bntFinish
            // 
            bntFinish.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(bntFinish, "bntFinish");
            bntFinish.Name = "bntFinish";
            bntFinish.UseVisualStyleBackColor = true;
            bntFinish.Click += new EventHandler(bntFinish_Click);
            // 
            // panNewUpdates
            // 
            panNewUpdates.Controls.Add(lbWhatIsIncluded);
            panNewUpdates.Controls.Add(lbNext);
            panNewUpdates.Controls.Add(llLink);
            panNewUpdates.Controls.Add(chSysInfo);
            panNewUpdates.Controls.Add(rbCloseDownloadInstall);
            panNewUpdates.Controls.Add(rbContinueWorking);
            panNewUpdates.Controls.Add(lbNewUpdates);
            resources.ApplyResources(panNewUpdates, "panNewUpdates");
            panNewUpdates.Name = "panNewUpdates";
            // 
            // lbWhatIsIncluded
            // 
            resources.ApplyResources(lbWhatIsIncluded, "lbWhatIsIncluded");
            lbWhatIsIncluded.Name = "lbWhatIsIncluded";
            // 
            // lbNext
            // 
            resources.ApplyResources(lbNext, "lbNext");
            lbNext.Name = "lbNext";
            // 
            // llLink
            // 
            resources.ApplyResources(llLink, "llLink");
            llLink.Name = "llLink";
            llLink.TabStop = true;
            // 
            // chSysInfo
            // 
            resources.ApplyResources(chSysInfo, "chSysInfo");
            chSysInfo.Name = "chSysInfo";
            chSysInfo.UseVisualStyleBackColor = true;
            // 
            // rbCloseDownloadInstall
            // 
            resources.ApplyResources(rbCloseDownloadInstall, "rbCloseDownloadInstall");
            rbCloseDownloadInstall.Name = "rbCloseDownloadInstall";
            rbCloseDownloadInstall.UseVisualStyleBackColor = true;
            rbCloseDownloadInstall.CheckedChanged += new EventHandler(rbCloseDownloadInstall_CheckedChanged);
            // 
            // rbContinueWorking
            // 
            resources.ApplyResources(rbContinueWorking, "rbContinueWorking");
            rbContinueWorking.Checked = true;
            rbContinueWorking.Name = "rbContinueWorking";
            rbContinueWorking.TabStop = true;
            rbContinueWorking.UseVisualStyleBackColor = true;
            // 
            // lbNewUpdates
            // 
            resources.ApplyResources(lbNewUpdates, "lbNewUpdates");
            lbNewUpdates.Name = "lbNewUpdates";
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Properties.Resources.line;
            pictureBox1.InitialImage = Properties.Resources.line;
            resources.ApplyResources(pictureBox1, "pictureBox1");
            pictureBox1.Name = "pictureBox1";
            pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            pictureBox2.Image = Properties.Resources.line;
            pictureBox2.InitialImage = Properties.Resources.line;
            resources.ApplyResources(pictureBox2, "pictureBox2");
            pictureBox2.Name = "pictureBox2";
            pictureBox2.TabStop = false;
            // 
            // UpdateClient
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(pictureBox2);
            Controls.Add(pictureBox1);
            Controls.Add(panTop);
            Controls.Add(btnNext);
            Controls.Add(btnCancel);
            Controls.Add(bntFinish);
            Controls.Add(panNewUpdates);
            Controls.Add(panFinished);
            Controls.Add(panProgress);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UpdateClient";
            FormClosing += new FormClosingEventHandler(OnFormClosing);
            panProgress.ResumeLayout(false);
            panProgress.PerformLayout();
            panFinished.ResumeLayout(false);
            panFinished.PerformLayout();
            panTop.ResumeLayout(false);
            panTop.PerformLayout();
            panNewUpdates.ResumeLayout(false);
            panNewUpdates.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).EndInit();
            ResumeLayout(false);

        }
        #endregion

        #endregion
    }
}
