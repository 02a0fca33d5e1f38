/*
 * Unpacks a zip update package into a fresh temp folder and installs its entries into folders
 * named in the package's content.xml. The constructor extracts the archive and loads content.xml.
 * Install then walks the Entries list, resolving each entry's Folder through GetFullPath and
 * PopulateFullPathRec. It skips file names that fail IsRelativeWithinBase, and it copies files
 * that are missing or newer after backing up the ones it replaces. Run starts run.exe from the
 * same temp folder and waits for it, and the finalizer removes the folder unless Install has
 * started WELDAVIKUPDATE.EXE from it.
 */
namespace weldavik.webupdate.client
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Windows.Forms;
  using System.Xml;
  using weldavik.core.log;
  using weldavik.webupdate.client.interfaces;
  using ClrLib;
  using weldavik.webupdate.client.entities;
  using LocalizationClr;
  using Microsoft.Win32;
  using System.Security.Permissions;

  public class ZipUpdate
  {
    /// <summary>
    /// Outcome of one entry, used only in the debug line after the copy; it stays NotInstalled when
    /// nothing was copied, including in Restoring mode.
    /// </summary>
    private enum InstallStatus
    {
      NotInstalled,
      Updated,
      Created
    }

    private readonly ILogger m_logger;

    /// <summary>
    /// Unique folder under %TEMP% named by a new GUID, so separate packages never extract into the
    /// same place; every source path in Install and Run is built from it.
    /// </summary>
    private readonly string m_tmpDir;
    /// <summary>
    /// Stays an empty document when the archive has no content.xml; Install and PopulateFullPathRec
    /// expect a loaded document, because they read its second top-level node as the root.
    /// </summary>
    private readonly XmlDocument m_contentXml = new XmlDocument();
    private readonly ILocalizationWrapper m_localization;
    private readonly UpdateClientInterface m_updateClient;
    /// <summary>
    /// Set by Install before any folder is resolved; Directories entries whose Parent is TargetDir
    /// are rooted here.
    /// </summary>
    private string m_targetDir = "";
    /// <summary>
    /// Cleared once WELDAVIKUPDATE.EXE has been started from the temp folder, so the finalizer
    /// leaves that executable in place.
    /// </summary>
    private bool m_deleteTmpDir = true;

    public ZipUpdate(UpdateClientInterface updateClient, string path, ILocalizationWrapper localization)
    {
      m_logger = LogManager.GetLogger(GetType());
      m_updateClient = updateClient;
      m_localization = localization;
      // The folder path is the TEMP variable, a backslash and a GUID, and CreateDirectory must run
      // before extraction writes into it.
      m_tmpDir = System.Environment.GetEnvironmentVariable("TEMP") + "\\" + System.Guid.NewGuid();
      System.IO.Directory.CreateDirectory(m_tmpDir);
      var zipsys = new ZipSystem();
      zipsys.vLoad(path);
      zipsys.vExtract(m_tmpDir);
      // content.xml is optional at this point; without it m_contentXml stays empty.
      if (File.Exists(m_tmpDir + "\\content.xml"))
      {
        m_contentXml.Load(m_tmpDir + "\\content.xml");
      }
    }

    /// <summary>
    /// Best-effort cleanup when the object is collected; any failure to delete is swallowed so that
    /// the finalizer cannot throw.
    /// </summary>
    ~ZipUpdate()
    {
      if (m_deleteTmpDir && Directory.Exists(m_tmpDir))
      {
        try
        {
          Directory.Delete(m_tmpDir, true);
        }
        catch (Exception)
        {
          // folder is locked, do nothing
        }
      }
    }

    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public void Install(string targetDir, BackupHandler backupHandler, string component = "")
    {
      // For a component ending in _OLD this is the lowercased suffix of the matching configured
      // component, which is cut out of file names below; otherwise it is null.
      var oldArdName = GetOldArdNameIfAny(component);
      if (oldArdName != null)
      {
        oldArdName = oldArdName.ToLower();
      }

      m_targetDir = targetDir;
      // ChildNodes[1] is taken as the root element. Each child of its Entries element describes
      // one file through a File child, a Folder child and an optional ExcludeComponentAndLanguages
      // child.
      foreach (XmlNode xmlNode in m_contentXml.ChildNodes[1]["Entries"].ChildNodes)
      {
        var fileName = xmlNode["File"].InnerText;
        // Rooted names, names containing a colon and names with a part made only of two or more
        // dots are logged and skipped rather than aborting the install.
        if (!IsRelativeWithinBase(fileName))
        {
          m_logger.Error("Ignore invalid file name in package: " + fileName);
          continue;
        }

        // Source path inside the extracted package; it keeps the original file name even when the
        // destination name is changed below.
        var oldFQN = m_tmpDir + "\\" + fileName;

        if (m_logger.IsDebugEnabled)
        {
          m_logger.Debug("Checking...");
        }

        // The updater executable is not copied. It is started hidden from the temp folder with the
        // exe and resources folders as arguments, plus /server for server-type updates, and its
        // process id is handed to the client.
        if (fileName.ToUpper() == "WELDAVIKUPDATE.EXE")
        {
          Process proc = new Process();
          proc.StartInfo.FileName = oldFQN;
          string serverCommand = "";
          if (m_updateClient.Config.Type == UpdateType.SERVER)
          {
            serverCommand = "/server";
          }

          proc.StartInfo.Arguments = "/wuofwu " + serverCommand + " /exeDir \"" + m_updateClient.Config.ExeDir + "\" /resDir \"" + m_updateClient.Config.ResourcesDir + "\"";
          proc.StartInfo.CreateNoWindow = true;
          proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          proc.Start();
          m_updateClient.WuOfWuId = proc.Id;
          m_deleteTmpDir = false;
        }
        else if (m_updateClient.Config.Type != UpdateType.SERVER
                 && fileName.ToUpper() != "TORVOTRO.DLL"
                 && fileName.ToUpper() != "DDSUPDATE.EXE"
                 && fileName.ToUpper() != "WELDAVIKWEBUPDATEHELPER.EXE"
                 && fileName.ToUpper() != "WELDAVIKLIB.DLL"
                 && fileName.ToUpper() != "WELDAVIKLOGCSHARP.DLL"
                 && fileName.ToUpper() != "WELDAVIKLOCALIZATIONCLR.DLL"
                 && fileName.ToUpper() != "WELDAVIKXMLCLR.DLL"
                 && fileName.ToUpper() != "LOG4NET.DLL")
        {
          // Reached only for non-server updates and for names outside the listed helper
          // executables and libraries. movedetected stays false only when an old name is known but
          // is absent from the file name, and such files skip the exclusion check. Example: with
          // oldArdName "x2", "abc_x2.dll" becomes "abc_.dll". Whenever an old name is known, the
          // destination name is lowercased.
          var movedetected = false;
          if (oldArdName != null)
          {
            fileName = fileName.ToLower();
            if (fileName.Contains(oldArdName))
            {
              fileName = fileName.Replace(oldArdName, "");
              movedetected = true;
            }
          }
          else
          {
            movedetected = true;
          }

          // Folder holds a symbolic name that is resolved to an absolute path. The destination
          // uses the possibly shortened file name.
          var folder = GetFullPath(xmlNode["Folder"].InnerText);
          var newFQN = folder + "\\" + fileName;
          var status = InstallStatus.NotInstalled;

          if (File.Exists(newFQN) && m_logger.IsDebugEnabled)
          {
            m_logger.Debug("\tDestination: " + newFQN);
            m_logger.Debug(string.Format("\tDestination.LastWriteTime:\t{0}", File.GetLastWriteTime(newFQN)));
          }

          if (m_logger.IsDebugEnabled)
          {
            m_logger.Debug("\tSource: " + oldFQN);
            m_logger.Debug(string.Format("\tSource.LastWriteTime:\t\t\t\t{0}", File.GetLastWriteTime(oldFQN)));
          }

          // Copies when the destination is missing or when the package file's last write time is
          // strictly later; an equal or older source leaves the installed file alone.
          var copy = File.Exists(newFQN) ? File.GetLastWriteTime(oldFQN).CompareTo(File.GetLastWriteTime(newFQN)) > 0 : true;

          if (m_logger.IsDebugEnabled)
          {
            m_logger.Debug(string.Format("Copy? {0}", copy));
          }

          // A file is kept from copying when one of its excluded components is configured and the
          // entry's Language either equals the configured language upper-cased, compared as
          // written, or is STD in any case.
          if (copy && xmlNode["ExcludeComponentAndLanguages"] != null && movedetected)
          {
            // Testen ob das File zu einer / mehreren excludeten Komponente/n gehört und nicht kopiert werden soll.
            foreach (XmlNode xmlSubNode in xmlNode["ExcludeComponentAndLanguages"].ChildNodes)
            {
              if (m_updateClient.Config.Components.Contains(xmlSubNode["Component"].InnerText.ToUpper()))
              {
                if (m_updateClient.Config.Language.ToUpper() == xmlSubNode["Language"].InnerText || xmlSubNode["Language"].InnerText.ToUpper() == "STD")
                {
                  copy = false;

                  if (m_logger.IsDebugEnabled)
                  {
                    m_logger.Debug("NO COPY! Component was excluded!");
                  }
                }
              }
            }
          }

          if (copy)
          {
            // After the first failure there are five silent retries 200 ms apart, six attempts in
            // all; from then on every failure asks the user to retry or cancel. Each pass
            // recreates the folder first.
            var maxCopyAttempts = 5;
            bool repeat;
            do
            {
              Directory.CreateDirectory(folder);
              repeat = false;
              try
              {
                // In Restoring mode nothing is copied and status stays NotInstalled, but the
                // folder is still created.
                if (m_updateClient.CurrentMode != Mode.Restoring)
                {
                  var isNew = !File.Exists(newFQN);
                  if (!isNew)
                  {
                    // An existing file is backed up before it is overwritten; a retry calls the
                    // backup handler again if the file still exists.
                    backupHandler.BackupFile(newFQN);
                  }

                  m_updateClient.SetSubStatusMessage(newFQN);
                  m_logger.Info("Installing: " + xmlNode["File"].InnerText + " (" + (isNew ? "Created" : "Updated") + ")");

                  File.Copy(oldFQN, newFQN, true);
                  // Sets the creation time to the copied file's last write time, so both
                  // timestamps follow the package file.
                  File.SetCreationTime(newFQN, File.GetLastWriteTime(newFQN));
                  if (isNew)
                  {
                    status = InstallStatus.Created;
                  }
                  else
                  {
                    status = InstallStatus.Updated;
                  }
                }
              }
              catch (Exception ex)
              {
                // Access and I/O errors in an existing folder count as a locked file and are
                // retried. When the folder is missing the error is only logged, and the loop ends
                // without copying. Any other exception is shown to the user and aborts the whole
                // install.
                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                  if (Directory.Exists(folder))
                  {
                    m_logger.Error("Error when copying from " + oldFQN + " to " + newFQN, ex);
                    if (maxCopyAttempts > 0)
                    {
                      repeat = true;
                      maxCopyAttempts--;
                      System.Threading.Thread.Sleep(200);
                    }
                    else
                    {
                      DialogResult result;
                      // DDSUTIL.EXE gets its own message asking the user to close the program,
                      // while every other file shows the locked path. Choosing Cancel throws
                      // InstallAbortedException.
                      if (fileName.ToUpper() == "DDSUTIL.EXE")
                      {
                        result = m_updateClient.ShowMessage(m_localization.Localize("WELDAVIK_Info_updated") + Environment.NewLine + m_localization.Localize("Please_close"), m_localization.Localize("Error"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                      }
                      else
                      {
                        result = m_updateClient.ShowMessage(m_localization.Localize("File_locked") + ":" + Environment.NewLine + newFQN + Environment.NewLine + Environment.NewLine + m_localization.Localize("Close_locking_process"), m_localization.Localize("Error"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                      }

                      if (result == DialogResult.Retry)
                      {
                        repeat = true;
                      }
                      else
                      {
                        throw new InstallAbortedException();
                      }
                    }
                  }
                  else
                  {
                    m_logger.Error(ex.Message, ex);
                  }
                }
                else
                {
                  m_updateClient.ShowMessage(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  m_logger.Fatal("WebUpdate: Error when copying from " + oldFQN + " to " + newFQN, ex);
                  throw new InstallAbortedException();
                }
              }
            } while (repeat);
          }

          // A .dll that lands directly in the Windows system folder has its shared-DLL count
          // raised, whether or not it was copied this time.
          if (IsSystemDll(newFQN))
          {
            IncreaseDllCount(newFQN);
          }

          if (m_logger.IsDebugEnabled)
          {
            m_logger.Debug(string.Format("{0}: {1}", status, newFQN));
          }
        }
        else if (m_logger.IsDebugEnabled)
        {
          m_logger.Debug("Ignore " + fileName);
        }
      }

      System.Threading.Thread.Sleep(500); // Sleep to let the moved files actually appear...
    }

    /// <summary>
    /// For "ABC_OLD" this finds the first configured component that starts with "ABC_" and returns
    /// the text between its first and second underscore. For example, a configured "ABC_NEW1"
    /// yields "NEW1". Components without the _OLD suffix give null.
    /// </summary>
    private string GetOldArdNameIfAny(string component)
    {
      if (component.EndsWith("_OLD"))
      {
        var configuredComponent = m_updateClient.Config.Components.ToList().Find(x => x.StartsWith(component.Split('_')[0] + "_" /* ard_old -> ard */ ));
        return configuredComponent.Split('_')[1];
      }

      return null;
    }

    /// <summary>
    /// Rejects null, rooted paths and any colon, then splits on both slash kinds and rejects the
    /// path if any trimmed part is two or more dots only. A single "." passes, so "bin/./a.dll" is
    /// accepted, while "bin/../a.dll" and "bin/ .. /a.dll" are not.
    /// </summary>
    private static bool IsRelativeWithinBase(string relativePath)
    {
      if (relativePath == null || Path.IsPathRooted(relativePath) || relativePath.Contains(":"))
      {
        return false;
      }

      return !relativePath.Split('\\', '/').Any(part =>
      {
        var trimmed = part.Trim();
        return trimmed.Length > 1 && trimmed.All(c => c == '.');
      });
    }

    /// <summary>
    /// Compares directory and extension case-insensitively by upper-casing both; a file in a
    /// subfolder of the system folder does not match.
    /// </summary>
    private bool IsSystemDll(string path)
    {
      return Path.GetDirectoryName(path).ToUpper() == Environment.GetFolderPath(Environment.SpecialFolder.System).ToUpper() && Path.GetExtension(path).ToUpper() == ".DLL";
    }

    /// <summary>
    /// Adds one to the path's counter under the machine-wide SharedDlls key, starting at 1 when no
    /// value exists. Opening the key for writing needs write access to HKLM.
    /// </summary>
    private void IncreaseDllCount(string path)
    {
      RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDlls", true);
      object valueObj = rk.GetValue(path);

      int value;
      if (valueObj == null)
      {
        value = 1;
      }
      else
      {
        value = (int)valueObj;
        value++;
      }

      rk.SetValue(path, value, RegistryValueKind.DWord);
      rk.Close();
    }

    /// <summary>
    /// Folder names are collected from innermost to outermost and then joined in reverse with
    /// backslashes. Example: a Directories entry with DefaultPath "BIN" and Parent TargetDir, with
    /// target C:\App, gives ["Bin", "C:\App"] and the result "C:\App\Bin". A name that matches
    /// nothing yields an empty string.
    /// </summary>
    private string GetFullPath(string folder)
    {
      var folders = new List<string>();

      PopulateFullPathRec(folders, folder);

      var fullPath = "";
      for (var i = folders.Count - 1; i >= 0; i--)
      {
        fullPath += folders[i];
        if (i > 0)
        {
          fullPath += "\\";
        }
      }

      return fullPath;
    }

    /// <summary>
    /// Fixed names map straight to configured or Windows folders and end the recursion. Any other
    /// name is looked up in the package's Directories list: its DefaultPath is added, then the
    /// recursion follows its Parent until TargetDir or a fixed name is reached.
    /// </summary>
    private void PopulateFullPathRec(List<string> folders, string currentFolder)
    {
      if (currentFolder == "EXEDIR")
      {
        folders.Add(m_updateClient.Config.ExeDir);
        return;
      }

      if (currentFolder == "INIDIR")
      {
        folders.Add(m_updateClient.Config.IniDir);
        return;
      }

      if (currentFolder == "SYSDIR")
      {
        folders.Add(m_updateClient.Config.SysDir);
        return;
      }

      if (currentFolder == "USERDIR")
      {
        folders.Add(m_updateClient.Config.UserDir);
        return;
      }

      if (currentFolder == "PROJECTSDIR")
      {
        folders.Add(m_updateClient.Config.ProjectDir);
        return;
      }

      if (currentFolder == "PROJECTTEMPLATESDIR")
      {
        folders.Add(m_updateClient.Config.ProjectTemplatesDir);
        return;
      }

      if (currentFolder == "SystemFolder")
      {
        folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        return;
      }

      if (currentFolder == "WindowsFolder")
      {
        // WindowsFolder is the parent of the system folder, and WindowsVolume is that folder's
        // root.
        folders.Add(Str.sParentPath(Environment.GetFolderPath(Environment.SpecialFolder.System)));
        return;
      }

      if (currentFolder == "WindowsVolume")
      {
        folders.Add(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)));
        return;
      }

      // Both old-folder names resolve to SysDir, and SYSBIMOLDDIR resolves to its Bim subfolder.
      if (currentFolder == "LIBOLDDIR")
      {
        folders.Add(m_updateClient.Config.SysDir);
        return;
      }

      if (currentFolder == "DATOLDDIR")
      {
        folders.Add(m_updateClient.Config.SysDir);
        return;
      }

      if (currentFolder == "SYSBIMOLDDIR")
      {
        folders.Add(Path.Combine(m_updateClient.Config.SysDir, "Bim"));
        return;
      }

      foreach (XmlNode xmlNode in m_contentXml.ChildNodes[1]["Directories"].ChildNodes)
      {
        if (xmlNode["Name"].InnerText == currentFolder)
        {
          var defaultPath = xmlNode["DefaultPath"].InnerText;
          // An absolute DefaultPath or one that steps up with dots aborts resolution with
          // InvalidDataException, whereas a bad file name is only skipped.
          if (!IsRelativeWithinBase(defaultPath))
          {
            throw new InvalidDataException("Invalid folder in package: " + defaultPath);
          }

          // The path is lowercased and then title-cased in the current culture, so "PROGRAM DATA"
          // becomes "Program Data", and created folders get this casing.
          folders.Add(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(defaultPath.ToLower()));

          if (xmlNode["Parent"].InnerText == "TargetDir")
          {
            folders.Add(m_targetDir);
          }
          else
          {
            PopulateFullPathRec(folders, xmlNode["Parent"].InnerText);
          }
        }
      }
    }

    /// <summary>
    /// Runs run.exe from the extracted package with the quoted INI folder as its only argument, and
    /// blocks until that process exits.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public void Run()
    {
      Process p = new Process
      {
        StartInfo =
        {
          WindowStyle = ProcessWindowStyle.Hidden,
          CreateNoWindow = false,
          FileName = m_tmpDir + "\\run.exe",
          Arguments = "\"" + m_updateClient.Config.IniDir + "\""
        }
      };

      p.Start();
      p.WaitForExit();
      p.Dispose();
    }
  }
}
