/*
 * Copies files into a temporary folder so they can later be copied back or packed into a zip. The
 * constructor creates a folder named by a new GUID under TEMP and starts an XML document whose
 * Backups root carries the given date. BackupFile copies a file into that folder once, under a
 * name unique within it, and records it both in Entries and as a Backup element. RestoreAll copies
 * every entry back. GenerateBackupZip saves the XML as content.xml and zips it with the copies.
 * The finalizer deletes the folder, so restoring or zipping must happen while the object is still
 * reachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ClrLib;
using System.Xml;
using weldavik.core.log;

namespace weldavik.webupdate.client
{
    public class BackupHandler
    {
        private string pathToBackupFolder;
        private IZipSystem _zipSys;
        private IFileSystem _fileSys;
        private ILogger _log = null;

        /// <summary>
        /// Holds one Entry per copied file, in copy order; RestoreAll and GenerateBackupZip walk
        /// this list.
        /// </summary>
        private List<Entry> entries = new List<Entry>();

        private string name = null;
        /// <summary>
        /// Mirrors entries as Backup elements with Filename and Path children; it is written to
        /// disk only by GenerateBackupZip.
        /// </summary>
        private XmlDocument contentXml = new XmlDocument();

        public string PathToBackupFolder
        {
            get { return pathToBackupFolder; }
            set { pathToBackupFolder = value; }
        }
        public IZipSystem ZipSys
        {
            get { return _zipSys; }
            set { _zipSys = value; }
        }

        public List<Entry> Entries
        {
            get { return entries; }
            set { entries = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public XmlDocument ContentXml
        {
            get
            {
                return this.contentXml;
            }
        }

        public BackupHandler(IFileSystem fileSys, IZipSystem zipSys, DateTime date)
        {
            _fileSys = fileSys;
            _log = LogManager.GetLogger(this.GetType());
            _zipSys = zipSys;
            // The GUID becomes the folder name under TEMP, so each handler gets its own folder.
            this.Name = Guid.NewGuid().ToString();

            XmlElement backupsElement = this.contentXml.CreateElement(String.Empty, "Backups", String.Empty);
            XmlAttribute backupsDateAttribute = this.contentXml.CreateAttribute("Date");
            // ToShortDateString follows the current culture, so the stored date format depends on
            // the machine's settings.
            backupsDateAttribute.Value = date.ToShortDateString();
            backupsElement.Attributes.Append(backupsDateAttribute);
            this.contentXml.AppendChild(backupsElement);
            
            PathToBackupFolder = Environment.GetEnvironmentVariable("TEMP") + "\\" + name;
            Directory.CreateDirectory(PathToBackupFolder);
        }
        /// <summary>
        /// Runs when the garbage collector finalizes the object; any failure to delete, such as a
        /// missing folder, is ignored.
        /// </summary>
        ~BackupHandler()
        {
            try
            {
                Directory.Delete(PathToBackupFolder, true);
            }
            catch (Exception)
            {
            }
        }

        public void BackupFolder(String folder)
        {
            string[] files = _fileSys.GetFiles(folder);
            foreach (string file in files)
            {
                // A file that can't be copied is logged by BackupFile and left out, as before.
                try
                {
                    BackupFile(file);
                }
                catch (Exception)
                {
                }
            }
        }

        public void BackupFile(String path)
        {
            // Worked case: once C:\a\x.ini is stored as x.ini, C:\b\x.ini becomes 1_x.ini and
            // C:\c\x.ini becomes 2_x.ini. Backing up C:\a\x.ini again stops the loop at x.ini.
            String name = Str.sFilenameFromPath(path);
            // A file of the same name from another folder gets a number ahead of its name, so the
            // copies don't overwrite each other; the same path always gets the same name.
            for (int i = 1; entries.Exists(e => e.FileName == name && e.Path != path); i++)
            {
                name = i + "_" + Str.sFilenameFromPath(path);
            }
            Entry backup = new Entry(name, path);

            // Entry equality compares both FileName and Path, so a repeat of the same path is
            // skipped and the first copy is not overwritten by a later state of the file.
            if (!this.entries.Contains(backup))
            {
                // not backuped yet

                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Backuping " + path);
                    }
                    _fileSys.Copy(path, pathToBackupFolder + "\\" + name, true);
                    // Listed only once copied, so restore and zip never name a missing file.
                    entries.Add(backup);

                    XmlElement backupElement = this.contentXml.CreateElement(String.Empty, "Backup", String.Empty);
                    // The element is appended under the root created in the constructor.
                    this.contentXml["Backups"].AppendChild(backupElement);

                    XmlElement filenameElement = this.contentXml.CreateElement(String.Empty, "Filename", String.Empty);
                    backupElement.AppendChild(filenameElement);
                    XmlText filenameText = this.contentXml.CreateTextNode(name);
                    filenameElement.AppendChild(filenameText);

                    XmlElement pathElement = this.contentXml.CreateElement(String.Empty, "Path", String.Empty);
                    backupElement.AppendChild(pathElement);
                    XmlText pathText = this.contentXml.CreateTextNode(path);
                    pathElement.AppendChild(pathText);
                }
                catch (Exception exp)
                {
                    _log.Error("Failed to backup " + path, exp);
                    // The caller must not replace a file that has no backup.
                    throw;
                }
            }
            else
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("File already backed up: " + path);
                }
            }
        }

        public void RestoreAll()
        {
            // Entries are restored in copy order. A failed copy is logged and the loop goes on
            // with the next file.
            foreach (Entry entry in this.Entries)
            {
                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Restoring " + entry.FileName);
                    }
                    // The stored copy overwrites the file at its original path.
                    _fileSys.Copy(pathToBackupFolder + "\\" + entry.FileName, entry.Path, true);
                }
                catch (Exception exp)
                {
                    _log.Error("Failed to restore " + entry.Path, exp);
                }
            }
        }

        public void GenerateBackupZip(IWeldavikProgress progress, String pathToBackupZip)
        {
            foreach (Entry entry in entries)
            {
                this._zipSys.vAddFile(this.pathToBackupFolder + Path.DirectorySeparatorChar.ToString() + entry.FileName);
            }
            // The index is saved into the same folder and added after all copied files; vCompress
            // then writes everything to pathToBackupZip.
            this._fileSys.SaveXmlDocument(this.pathToBackupFolder + "\\content.xml", this.contentXml);
            this._zipSys.vAddFile(this.pathToBackupFolder + "\\content.xml");
            
            this._zipSys.vCompress(progress, pathToBackupZip);
        }

        /// <summary>
        /// Pairs the name of a copy in the backup folder with the path it was taken from.
        /// </summary>
        public class Entry
        {
            private string fileName;
            private string path;

            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }
            public string Path
            {
                get { return path; }
                set { path = value; }
            }

            public Entry(string fileName, string path)
            {
                FileName = fileName;
                Path = path;
            }

            public override bool Equals(object obj)
            {
                Entry entry = obj as Entry;
                if (entry.fileName == this.fileName && entry.path == this.path)
                {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
    }
}
