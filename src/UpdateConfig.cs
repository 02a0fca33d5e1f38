/*
 * Builds the updater's settings in one pass of the constructor. It first finds the folder that
 * holds WeldavikVer.ini: beside the running program, then through
 * WeldavikApp.WeldavikMainLocation, then through a product executable found beside it (via an
 * override file or the registry), and last by letting the user pick a file, which is copied in and
 * marked as a server install. It then reads that file into the properties and writes a few entries
 * back. Unless the type is SERVER, it also reads the folder paths from WeldavikMain.ini. Along the
 * way it reads and sets shared static state in WeldavikApp and Web.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.Versioning;

using weldavik.core.log;

using Microsoft.Win32;

using ClrLib;

using LocalizationClr;

using weldavik.webupdate.client.entities;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// All values are read once in the constructor from WeldavikVer.ini, and from WeldavikMain.ini
    /// unless the type is SERVER. After that they stay fixed.
    /// </summary>
    public class UpdateConfig : UpdateConfigInterface
    {
        private readonly ILogger m_logger;

        /// <summary>
        /// Goes two levels up from the executable file, so C:\P\Bin\app.exe gives
        /// C:\P\Configurations\Log.
        /// </summary>
        public static string GetConfigurationsFolder()
        {
            return Path.Combine(Directory.GetParent(Application.ExecutablePath).Parent.FullName, "Configurations", "Log");
        }

        public static string GetLogFolder()
        {
            DirectoryInfo exeDirectory = Directory.GetParent(Application.ExecutablePath);
            string exePath = exeDirectory.FullName;
            // The search is case-sensitive. The +1 skips the separator, so
            // C:\Prog\BELRITRO\DDScad\MEP 20 gives %AppData%\BELRITRO\DDScad\MEP 20.
            if (exePath.IndexOf("BELRITRO") != -1)
            {
                exePath = exePath.Substring(exePath.IndexOf("BELRITRO") + "BELRITRO".Length + 1);
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELRITRO", exePath);
            }

            // Reached only when the executable folder has no BELRITRO part. The version is the
            // major number from GetVersion.
            string productFolder = "DDScad";
            string versionFolder = "MEP " + GetVersion();
            string exeDirectoryName = exeDirectory?.ToString();
            if (File.Exists(exeDirectoryName + "\\Bsp.exe"))
            {
                versionFolder = "MEP " + GetVersion();
            }
            else if (File.Exists(exeDirectoryName + "\\WeldavikViewer.exe"))
            {
                versionFolder = "Viewer " + GetVersion();
            }

            // Otherwise the folder is %AppData%\BELRITRO\DDScad\<MEP or Viewer plus major
            // version>\<exe folder name>. MEP is used unless only WeldavikViewer.exe is present.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELRITRO", productFolder, versionFolder, exeDirectory.Name);
        }

        #region public get's
        /// <summary>
        /// TargetDir, UserDir, ProjectDir, ProjectTemplatesDir, SysDir and ResourcesDir are only
        /// assigned when Type is not SERVER, and otherwise stay null.
        /// </summary>
        public string TargetDir { get; private set; }
        public string IniDir { get; private set; }
        public string ExeDir { get; private set; }
        public string ExeFilename { get; private set; }
        public string UserDir { get; private set; }
        public string ResourcesDir { get; private set; }
        public string UpdateDir { get; private set; }
        public string ProjectDir { get; private set; }
        public string ProjectTemplatesDir { get; private set; }
        public ILocalizationWrapper Localization { get; private set; }
        public string InternAddress { get; private set; }
        public DateTime DateOfLastUpdate { get; private set; }
        public string LicenseNo { get; private set; }
        public string CurrentDir { get; private set; }
        public string SysInfoId { get; private set; }
        public UpdateType Type { get; private set; }
        public bool InternProxy { get; private set; }
        public string UpdateCode { get; private set; }
        public string Language { get; private set; }
        public string ProductName { get; private set; }
        public string CustomUrl { get; private set; }
        public string SysDir { get; private set; }
        public bool IsRanorexQA { get; private set; }

        /// <summary>
        /// Filled in the constructor: upper-case Base prefixes first, without duplicates, then one
        /// entry per Ard key with an underscore.
        /// </summary>
        public IList<string> Components { get; private set; } = new List<string>();

        #endregion public get's

        #region public

        /// <summary>
        /// Constructor. Sets all the values from WeldavikVer.ini
        /// </summary>
        public UpdateConfig(IFileSystem fileSys, Mode mode)
        {
            m_logger = LogManager.GetLogger(GetType());

            // CurrentDir is the running program's folder. Every WeldavikVer.ini lookup beside the
            // program and the fallback copy use it.
            string executablePath = fileSys.GetApplicationExecutablePath();
            CurrentDir = Str.sStripFilenameFromPath(executablePath);
            ExeFilename = Str.sFilenameFromPath(executablePath);

            // Only AppExeNotFoundException falls back to the user's choice. Registry and other
            // exceptions from SetIniDir leave the constructor.
            try
            {
                SetIniDir(mode);
            }
            catch (AppExeNotFoundException)
            {
                bool foundFile = false;
                string selectedFile = "";
                if (WeldavikApp.WeldavikMainLocation != null && File.Exists(Path.Combine(WeldavikApp.WeldavikMainLocation, "WeldavikVer.ini")))
                {
                    selectedFile = Path.Combine(WeldavikApp.WeldavikMainLocation, "WeldavikVer.ini");
                    foundFile = true;
                }

                if (!foundFile)
                {
                    // This Localization serves only the dialog texts. It is replaced later, once
                    // the type is known.
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    Localization = new LocalizationWrapper(Path.Combine(Path.GetDirectoryName(CurrentDir), "Resources", "Localization", "WebUpdate.localize"));
                    openFileDialog.Title = Localization.Localize("Select_ini");
                    openFileDialog.DefaultExt = "ini";
                    openFileDialog.Filter = "ini file|*.ini";
                    var openResult = openFileDialog.ShowDialog();
                    if (openResult == DialogResult.OK)
                    {
                        selectedFile = openFileDialog.FileName;
                        // The message does not stop the flow; the chosen file is still copied
                        // below under the name WeldavikVer.ini.
                        if (!selectedFile.EndsWith("WeldavikVer.ini", StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(Localization.Localize("Select_ini_fail"), Localization.Localize("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        // A cancelled dialog ends construction, so no UpdateConfig is made.
                        throw new UpdateServerAbortException();
                    }
                }

                // This point is only reached when CurrentDir has no WeldavikVer.ini, because
                // SetIniDir checks for that first. So the copy without overwrite finds no existing
                // file.
                File.Copy(selectedFile, CurrentDir + "\\WeldavikVer.ini");
                // Marking the copy as Server makes the UpdateType parse below yield SERVER. Later
                // runs also find the file beside the program and skip this dialog.
                IniFile ddsver = new IniFile(fileSys, CurrentDir + "\\WeldavikVer.ini");
                ddsver.vWriteEntry("Update", "UpdateType", "Server");
                ddsver.vWriteEntry("Update", "Path", CurrentDir + "\\Updates");
                // Stores the folder the file came from, so C:\X\WeldavikVer.ini gives C:\X.
                ddsver.vWriteEntry("Update", "IniPath", selectedFile.Substring(0, selectedFile.LastIndexOf(Path.DirectorySeparatorChar)));
                ddsver.vSave();
                IniDir = CurrentDir;
                Type = UpdateType.SERVER;
            }

            // This must run after SetIniDir, which may set WeldavikApp.ProcessName, the value the
            // product name depends on.
            SetProductName();

            // Reads from IniDir, which every path above has set. The file's absence throws
            // WeldavikVerIniMissingException.
            var weldavikVerIni = GetWeldavikVerIniFile(fileSys);

            SysInfoId = weldavikVerIni.sGetValue("Base", "SysInfo", "");
            InternAddress = weldavikVerIni.sGetValue("Update", "InternAddress", "");
            if (InternAddress == "")
            {
                InternAddress = "updatebuild.example";
            }

            // Only YES, after trimming and in any case, turns the proxy on. Any other value leaves
            // it false.
            string internProxy = weldavikVerIni.sGetValue("Update", "InternProxy", "");
            if (internProxy.ToUpper().Trim() == "YES")
            {
                InternProxy = true;
            }

            // The value is in seconds and is stored in milliseconds on the shared Web.iTimeOut, so
            // 30 gives 30000. A non-numeric value makes int.Parse throw out of the constructor.
            string timeout = weldavikVerIni.sGetValue("Base", "Timeout");
            if (!string.IsNullOrWhiteSpace(timeout))
            {
                Web.iTimeOut = int.Parse(timeout) * 1000;
            }

            LicenseNo = weldavikVerIni.sGetValue("Base", "License", "");

            string ranorexQA = weldavikVerIni.sGetValue("Base", "RanorexQA", "false");
            // Only the text true, in any case, counts. The default false applies when the key is
            // missing.
            IsRanorexQA = ranorexQA.ToLower() == "true";

            UpdateDir = RemoveLastSlash(weldavikVerIni.sGetValue("Update", "Path", ""));
            
            UpdateCode = weldavikVerIni.sGetValue("Base", "UpdateCode", "");
            Language = weldavikVerIni.sGetValue("Base", "Language", "");

            // Each Base key containing an underscore adds its prefix in upper case, once only, so
            // Mep_A and mep_B give a single MEP; Base_ keys in any case add none.
            foreach (IniFile.Entry item in weldavikVerIni.GetValues("Base"))
            {
                var componentKey = item.Key.Split('_');

                if (componentKey.Length > 1 && componentKey[0].ToUpper() != "BASE")
                {
                    if (!Components.Contains(componentKey[0].ToUpper()))
                    {
                        Components.Add(componentKey[0].ToUpper());
                    }
                }
            }

            try
            {
                // Each Ard key with an underscore adds its prefix plus its value in upper case, so
                // Bld_Ard=5 gives BLD_5. Unlike Base, no duplicate check is made.
                foreach (IniFile.Entry item in weldavikVerIni.GetValues("Ard"))
                {
                    var componentKey = item.Key.Split('_');

                    if (componentKey.Length > 1)
                    {
                        string component = componentKey[0] + "_" + weldavikVerIni.sGetValue("Ard", item.Key, "");
                        Components.Add(component.ToUpper());
                    }
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                // Upper-casing lets Server or server match SERVER. An empty or unknown value makes
                // Enum.Parse throw, which falls back to NORMAL.
                Type = (UpdateType)Enum.Parse(typeof(UpdateType), weldavikVerIni.sGetValue("Update", "UpdateType", "").ToUpper());
            }
            catch (Exception)
            {
                Type = UpdateType.NORMAL;
            }

            // Date format "dd.mm.yyyy"
            string[] dateOfLastInstallCheck = weldavikVerIni.sGetValue("Base", "Date", "").Split('.');
            // Needs three dot-separated numbers, read day, month and year, so 05.03.2021 gives 5
            // March 2021.
            DateOfLastUpdate = new DateTime(Convert.ToInt32(dateOfLastInstallCheck[2]), Convert.ToInt32(dateOfLastInstallCheck[1]), Convert.ToInt32(dateOfLastInstallCheck[0]));

            // Only used when SetIniDir found no product executable, because the exe-based paths
            // set ProcessName first.
            if (WeldavikApp.ProcessName == null)
            {
                WeldavikApp.ProcessName = weldavikVerIni.sGetValue("Base", "Product", "");
            }

            try
            {
                // A handle already set is kept. A missing or non-numeric WHandle makes Convert
                // throw, which leaves the handle at zero.
                if (WeldavikApp.WeldavikAppWindowHandle == IntPtr.Zero)
                {
                    WeldavikApp.WeldavikAppWindowHandle = (IntPtr)Convert.ToInt32(weldavikVerIni.sGetValue("Base", "WHandle", ""));
                }
            }
            catch
            {
                // ignored
            }

            // patch shall not be selected (overwritten) by the user
            if (weldavikVerIni.sGetValue("Ard", "Bld_Ard", "") == "")
            {
                // Components were read above, so these new Ard values only show up the next time
                // the file is read.
                weldavikVerIni.vWriteEntry("Ard", "Bld", "0");
                weldavikVerIni.vWriteEntry("Ard", "Bld_Ard", weldavikVerIni.sGetValue("Ard", "Elp_Ard", ""));
            }
            // The entry is removed and the file saved on every construction, also in SERVER mode.
            weldavikVerIni.vDeleteEntry("Update", "Startup");
            weldavikVerIni.vSave();

            if (Type != UpdateType.SERVER)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("WeldavikMain.ini location: " + IniDir + "\\WeldavikMain.ini");
                }
                if (!File.Exists(IniDir + "\\WeldavikMain.ini"))
                {
                    throw new WeldavikMainIniNotFoundException();
                }
                IniFile weldavikMainIni = new IniFile(fileSys, IniDir + "\\WeldavikMain.ini");

                // These keys may hold several ';'-separated folders; only the first is used,
                // except for SysDir, where all are kept as a fallback.
                string[] sysDirs = weldavikMainIni.sGetValue("FileLocations", "SysDir", "").Split(';');
                ExeDir = RemoveLastSlash(weldavikMainIni.sGetValue("FileLocations", "ExeDir", "").Split(';')[0]);
                UserDir = RemoveLastSlash(weldavikMainIni.sGetValue("FileLocations", "UserDir", "").Split(';')[0]);
                // Drops the last four characters of ExeDir, so C:\App\Exe gives C:\App\ and then
                // C:\App.
                TargetDir = RemoveLastSlash(ExeDir.Substring(0, ExeDir.Length - 4));
                ProjectDir = RemoveLastSlash(weldavikMainIni.sGetValue("FileLocations", "ProjDir", "").Split(';')[0]);
                ProjectTemplatesDir = RemoveLastSlash(weldavikMainIni.sGetValue("FileLocations", "Project.TemplatesDirectory", ""));

                // Looks for a Sys folder beside ExeDir, so C:\App\Exe gives C:\App\Sys. If that
                // folder is missing, the first SysDir entry from WeldavikMain.ini is used.
                SysDir = Path.Combine(Path.GetDirectoryName(ExeDir), "Sys");

                if (!Directory.Exists(SysDir))
                {
                    SysDir = sysDirs[0];
                }

                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Info("IniDir:" + IniDir);
                    foreach (string sysdir in sysDirs)
                    {
                        m_logger.Debug("SysDir:" + sysdir);
                    }
                    m_logger.Debug("ExeDir:" + ExeDir);
                    m_logger.Debug("TargetDir:" + TargetDir);
                    m_logger.Debug("UpdateDir:" + UpdateDir);
                    m_logger.Debug("ExeFilename:" + ExeFilename);
                }
            }
            else
            {
                // SERVER installations have no WeldavikMain.ini, so the running folder is used as
                // ExeDir.
                ExeDir = CurrentDir;
            }

            if (Type == UpdateType.SERVER)
            {
                // Server installs keep the localization file directly in the parent of the program
                // folder, not under Resources\Localization.
                Localization = new LocalizationWrapper(Path.Combine(Path.GetDirectoryName(CurrentDir), "WebUpdate.localize"));
            }
            else
            {
                // The parent of the program folder, so C:\App\Exe gives C:\App\Resources.
                ResourcesDir = Path.Combine(Path.GetDirectoryName(CurrentDir), "Resources");

                if (ResourcesDir != "")
                {
                    Localization = new LocalizationWrapper(Path.Combine(ResourcesDir, "Localization", "WebUpdate.localize"));
                }
                else
                {
                    throw new ResourcesNotFoundException();
                }
            }

            // Unlike the other reads, this one passes no default value.
            CustomUrl = weldavikVerIni.sGetValue("Base", "URL");
        }

        #endregion public

        #region private
        /// <summary>
        /// The first match wins: a WeldavikVer.ini beside the exe, then WeldavikMainLocation, then
        /// the product exe found beside this program.
        /// </summary>
        private void SetIniDir(Mode mode)
        {
            if (File.Exists(CurrentDir + "\\WeldavikVer.ini"))
            {
                IniDir = CurrentDir;
                return;
            }

            if (WeldavikApp.WeldavikMainLocation != null)
            {
                SetIniDirFromWeldavikMainLocation();
                return;
            }

            SetIniDirFromExe(mode);
        }

        private void SetIniDirFromWeldavikMainLocation()
        {
            int iEndIndex = WeldavikApp.WeldavikMainLocation.LastIndexOf(Path.DirectorySeparatorChar);
            // Cuts off the file name, so C:\X\WeldavikMain.ini gives C:\X.
            IniDir = RemoveLastSlash(WeldavikApp.WeldavikMainLocation.Substring(0, iEndIndex));

            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("IniDir is set to " + IniDir);
            }
        }

        private void SetIniDirFromExe(Mode mode)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug($"Looking for DDScad in {CurrentDir}");
            }

            // InstallPatch mode takes the Bsp path even when Bsp.exe is absent. The checks run in
            // this order, so the first executable found decides.
            if (File.Exists(CurrentDir + "\\Bsp.exe") || (mode == Mode.InstallPatch))
            {
                SetIniDirFromBspExe();
                return;
            }

            if (File.Exists(CurrentDir + "\\bua.exe"))
            {
                SetIniDirFromBuaExe();
                return;
            }

            if (File.Exists(CurrentDir + "\\bcp.exe"))
            {
                SetIniDirFromBcpExe();
                return;
            }

            if (File.Exists(CurrentDir + "\\WeldavikViewer.exe"))
            {
                SetIniDirFromViewerExe();
                return;
            }

            // The constructor catches this and asks for the file instead.
            throw new AppExeNotFoundException();
        }

        private void SetIniDirFromBspExe()
        {
            SetIniDirFromExe("Bsp", "DDScad", "MEP");
        }

        private void SetIniDirFromBuaExe()
        {
            SetIniDirFromExe("Bua", "DDScad", "Architect");
        }

        private void SetIniDirFromBcpExe()
        {
            SetIniDirFromExe("Bcp", "DDScad", "Construction");
        }

        private void SetIniDirFromViewerExe()
        {
            SetIniDirFromExe("WeldavikViewer", "DDScad", "Viewer");
        }

        /// <summary>
        /// The override file wins over the registry. Both paths set ProcessName, which
        /// SetProductName reads next.
        /// </summary>
        private void SetIniDirFromExe(string exeName, string firstSubKeyName, string secondSubKeyName)
        {
            IniDir = initIniDirFromFileOverride();
            if (IniDir == null)
            {
                using (RegistryKey registryKey = GetRegistryKeyForApplication(firstSubKeyName, secondSubKeyName))
                {
                    // GetRegistryKeyForApplication has already checked that this value exists. The
                    // using block closes the key once the value is read.
                    IniDir = RemoveLastSlash(registryKey.GetValue("IniFileLocation").ToString());
                }
            }
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("IniDir is set to " + IniDir);
            }

            WeldavikApp.ProcessName = exeName;
        }

        private static string initIniDirFromFileOverride()
        {
            // The file's first line must be a full path to an existing ini file; its folder is
            // returned. Otherwise null sends the caller to the registry.
            string filename = Path.Combine(Application.StartupPath, "MainIniFileLocation.txt");
            if (File.Exists(filename))
            {
                string iniFileLocation = File.ReadLines(filename).First();
                if (File.Exists(iniFileLocation))
                {
                    return Path.GetDirectoryName(iniFileLocation);
                }
            }
            return null;
        }

        private RegistryKey GetRegistryKeyForApplication(string firstSubKeyName, string secondSubKeyName)
        {
            // For major version 20 this gives SOFTWARE\BELRITRO\DDScad\MEP 20 under
            // HKEY_LOCAL_MACHINE.
            string subKeyName = Path.Combine("SOFTWARE", "BELRITRO", firstSubKeyName, $"{secondSubKeyName} {GetVersion()}");
            // Opened read-only. The two exceptions separate a missing key from a key without
            // IniFileLocation. In the second case the key is closed before throwing; otherwise the
            // caller owns it.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(subKeyName, false);
            if (registryKey == null)
            {
                throw new RegEntryNotFoundException($"HKEY_LOCAL_MACHINE\\{subKeyName}");
            }
            if (registryKey.GetValue("IniFileLocation") == null)
            {
                registryKey.Dispose();
                throw new RegEntryMissingIniFileLocationException($"HKEY_LOCAL_MACHINE\\{subKeyName}");
            }

            return registryKey;
        }

        private void SetProductName()
        {
            string version = GetVersion();
            ProductName = $"DDScad {version}";
            // ProcessName is compared exactly, so only WeldavikViewer gets the viewer name. MEP,
            // Architect and Construction all give the same plain name.
            if (WeldavikApp.ProcessName == "WeldavikViewer")
            {
                ProductName = "DDScad Viewer " + version;
            }
        }

        private static string GetVersion()
        {
            string productVersion = Application.ProductVersion;
            if (productVersion.Contains("."))
            {
                try
                {
                    return new Version(productVersion).Major.ToString();
                }
                catch (Exception)
                {
                    return productVersion.Remove(productVersion.IndexOf("."));
                }
            }
            else
            {
                return productVersion;
            }
        }

        private IIniFile GetWeldavikVerIniFile(IFileSystem fileSys)
        {
            string filePath = Path.Combine(IniDir, "WeldavikVer.ini");

            if (!File.Exists(filePath))
            {
                throw new WeldavikVerIniMissingException();
            }
            return new IniFile(fileSys, filePath);
        }

        /// <summary>
        /// Removes at most one trailing backslash, so C:\X\\ gives C:\X\.
        /// </summary>
        string RemoveLastSlash(string path)
        {
            if (path.EndsWith("\\"))
            {
                return path.Substring(0, path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Case-insensitive, so an UpdateCode of abc_intern_x counts. UpdateCode is set in the
        /// constructor and defaults to empty, which gives false.
        /// </summary>
        public bool InternUpdating()
        {
            return UpdateCode.ToUpper().Contains("INTERN_");
        }
        #endregion private
    }
}
