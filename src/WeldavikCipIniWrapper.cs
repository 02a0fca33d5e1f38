/*
 * Tracks a start flag and two running counters in WeldavikCip.ini. UpdateWithUpdateStart writes
 * Started as "True". UpdateWithSuccess and UpdateWithCorruptPackage each add one to their own
 * counter. The file path is fixed in the constructor by joining the ini folder with the file name.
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
    /// Records update outcomes in the WebUpdate section of WeldavikCip.ini in the given folder. The
    /// file is opened anew for every call.
    /// </summary>
    public class WeldavikCipIniWrapper : WeldavikCipIniWrapperInterface
    {
        private static string WELDAVIK_CIP_INI = "WeldavikCip.ini";
        private static string WEBUPDATE_SECTION = "WebUpdate";
        private static string STARTED_ENTRY = "Started";
        private static string SUCCESS_ENTRY = "Success";
        private static string PACKAGE_CORRUPT_ENTRY = "CorruptPackage";

        private IFileSystem m_fileSystem;
        private string m_pathToWeldavikCipIni;

        public WeldavikCipIniWrapper(IFileSystem fileSystem, String iniDirectory)
        {
            m_fileSystem = fileSystem;
            // Path.Combine adds a separator only when needed, so C:\Ini and C:\Ini\ both give
            // C:\Ini\WeldavikCip.ini.
            this.m_pathToWeldavikCipIni = Path.Combine(iniDirectory, WELDAVIK_CIP_INI);
        }

        public void UpdateWithUpdateStart()
        {
            // Convert.ToString(true) yields "True". Every call writes the same value, so repeated
            // starts are not counted.
            writeReportsEntry(STARTED_ENTRY, Convert.ToString(true));
        }

        public void UpdateWithSuccess()
        {
            incrementReportsEntry(SUCCESS_ENTRY);
        }

        public void UpdateWithCorruptPackage()
        {
            incrementReportsEntry(PACKAGE_CORRUPT_ENTRY);
        }

        private void writeReportsEntry(String entry, String value)
        {
            writeEntry(WEBUPDATE_SECTION, entry, value);
        }

        private void writeEntry(String section, String entry, String value)
        {
            using (var iniFile = new IniFile(this.m_fileSystem, this.m_pathToWeldavikCipIni))
            {
                iniFile.vWriteEntry(section, entry, value);
            }
        }

        /// <summary>
        /// Reading and writing happen inside one IniFile block, so the old and new values come from
        /// the same opened file.
        /// </summary>
        private void incrementReportsEntry(String entry)
        {
            using (var iniFile = new IniFile(this.m_fileSystem, this.m_pathToWeldavikCipIni))
            {
                int counterValue;
                // A missing entry reads as the default "0", and a value that isn't a whole number
                // also counts as 0. E.g. "3" becomes 4, while "abc" or no entry becomes 1.
                if (!Int32.TryParse(iniFile.sGetValue(WEBUPDATE_SECTION, entry, "0"), out counterValue))
                {
                    counterValue = 0;
                }

                counterValue += 1;
                iniFile.vWriteEntry(WEBUPDATE_SECTION, entry, counterValue.ToString());
            }
        }
    }
}
