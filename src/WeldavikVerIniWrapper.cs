/*
 * Stores the host window handle under WHandle. The handle comes from the static
 * WeldavikApp.WeldavikAppWindowHandle, which
 * Adapter.CheckForUpdatesAndDownloadFromApplicationStart sets.
 */
using System;
using System.IO;
using ClrLib;
using ClrLib.Logging;
using weldavik.core.log;
using weldavik.webupdate.client.interfaces;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// Writes the host window handle to the Base section of WeldavikVer.ini, so other processes can
    /// read it.
    /// </summary>
    public class WeldavikVerIniWrapper : WeldavikVerIniWrapperInterface
    {
        private static string WELDAVIK_VER_INI = "WeldavikVer.ini";
        private static string BASE_SECTION = "Base";
        private static string BASE_WHANDLE_ENTRY = "WHandle";

        private IFileSystem m_fileSystem;
        private string m_iniDirectory;

        public WeldavikVerIniWrapper(IFileSystem fileSystem, String iniDirectory)
        {
            m_fileSystem = fileSystem;
            this.m_iniDirectory = iniDirectory;
        }

        public void UpdateApplicationWindowHandle()
        {
            // Convert.ToString on the IntPtr gives its decimal number. Call this only after the
            // handle has been set; otherwise whatever the field holds then is written.
            writeBaseEntry(BASE_WHANDLE_ENTRY, Convert.ToString(WeldavikApp.WeldavikAppWindowHandle));
        }

        private void writeBaseEntry(String entry, String value)
        {
            writeEntry(BASE_SECTION, entry, value);
        }

        private void writeEntry(String section, String entry, String value)
        {
            // The path is joined from the constructor's folder on every write, and the file is
            // opened and disposed for each call.
            using (var iniFile = new IniFile(this.m_fileSystem, Path.Combine(this.m_iniDirectory, WELDAVIK_VER_INI)))
            {
                iniFile.vWriteEntry(section, entry, value);
            }
        }
    }
}
