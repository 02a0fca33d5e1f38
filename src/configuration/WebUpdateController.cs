/*
 * Reads and rewrites update settings in WeldavikVer.ini, and each method opens the file afresh
 * through IniFile. Show resolves the file locations and opens the settings view, which calls back
 * into getCurrentWorkMode, getUpdatePath and setCurrentWorkModeAndUpdatePath. The setters write
 * nothing when both values are unchanged and save the file once at the end.
 */
using ClrLib;
using weldavik.webupdate.client.interfaces;
using LocalizationClr;
using System.IO;

namespace weldavik.webupdate.client.configuration
{
  /// <summary>
  /// Backs the update settings dialog. It reads and writes the Update and Base sections of
  /// WeldavikVer.ini in the INI folder.
  /// </summary>
  public class WebUpdateController : IWebUpdateController
  {
    /// <summary>
    /// Client and Shared correspond to the stored UpdateType values CLIENT and SHARED; Individual
    /// covers every other value, including none.
    /// </summary>
    public enum WorkMode
    {
      Client,
      Shared,
      Individual
    }

    IWeldavikFileLocations weldavikFileLocations;

    /// <summary>
    /// Must run first, because it sets weldavikFileLocations, which every other method uses.
    /// </summary>
    public void Show(string pathToMainIni)
    {
      weldavikFileLocations = new WeldavikFileLocations(new FileSystem(), pathToMainIni);
      var localization = new LocalizationWrapper(Path.Combine(Path.Combine(Path.GetDirectoryName(weldavikFileLocations.ExePath), "Resources", "Localization"), "WebUpdate.localize"));
      new WebUpdateView(localization, this).ShowDialog();
    }

    public WorkMode getCurrentWorkMode()
    {
      IFileSystem fileSystem = new FileSystem();
      // A missing key yields "not-found", which falls to Individual like any other unrecognized
      // value.
      IniFile weldavikIni = new IniFile(fileSystem, Path.Combine(weldavikFileLocations.sIniPath, "WeldavikVer.ini"));
      switch (weldavikIni.sGetValue("Update", "UpdateType", "not-found"))
      {
        case "CLIENT":
          return WorkMode.Client;
        case "SHARED":
          return WorkMode.Shared;
        default:
          return WorkMode.Individual;
      }
    }

    public string getUpdatePath()
    {
      IFileSystem fileSystem = new FileSystem();
      IniFile weldavikIni = new IniFile(fileSystem, Path.Combine(weldavikFileLocations.sIniPath, "WeldavikVer.ini"));
      // Falls back to an Updates folder under the INI folder when no Path is stored.
      return weldavikIni.sGetValue("Update", "Path", Path.Combine(weldavikFileLocations.sIniPath, "Updates"));
    }

    public void setCurrentWorkModeAndUpdatePath(WorkMode workMode, string updatePath)
    {
      // Comparing with the stored values keeps an unchanged dialog from rewriting the file or
      // resetting the Base entries.
      if (workMode == getCurrentWorkMode() && updatePath == getUpdatePath())
        return;

      switch (workMode)
      {
        case WorkMode.Client:
          setWorkModeToClientOrShared(workMode, updatePath);
          break;
        case WorkMode.Shared:
          setWorkModeToClientOrShared(workMode, updatePath);
          break;
        case WorkMode.Individual:
          setWorkModeToIndividual();
          break;
        default:
          break;
      }
    }

    private void setWorkModeToClientOrShared(WorkMode clientOrShared, string updatePath)
    {
      IFileSystem fileSystem = new FileSystem();
      IniFile weldavikIni = new IniFile(fileSystem, Path.Combine(weldavikFileLocations.sIniPath, "WeldavikVer.ini"));
      // Path and mode are checked separately, so changing only the path leaves the Base and Ard
      // entries untouched.
      if (updatePath != getUpdatePath())
      {
        weldavikIni.vWriteEntry("Update", "Path", updatePath);
      }

      if (clientOrShared != getCurrentWorkMode())
      {
        // Switching between Client and Shared copies Base_Date into Date and sets the Gdp, Bld,
        // Elp, Hvac and Utl entries to 0, both for the current language and for Std, along with
        // the Ard entries. Language is read before any write.
        var useLang = weldavikIni.sGetValue("Base", "Language");

        weldavikIni.vWriteEntry("Update", "UpdateType", clientOrShared == WorkMode.Client ? "CLIENT" : "SHARED");
        weldavikIni.vWriteEntry("Base", "Date", weldavikIni.sGetValue("Base", "Base_Date", ""));
        weldavikIni.vWriteEntry("Base", "Gdp_" + useLang, "0");
        weldavikIni.vWriteEntry("Base", "Gdp_Std", "0");
        weldavikIni.vWriteEntry("Base", "Bld_" + useLang, "0");
        weldavikIni.vWriteEntry("Base", "Bld_Std", "0");
        weldavikIni.vWriteEntry("Base", "Elp_" + useLang, "0");
        weldavikIni.vWriteEntry("Base", "Elp_Std", "0");
        weldavikIni.vWriteEntry("Base", "Hvac_" + useLang, "0");
        weldavikIni.vWriteEntry("Base", "Hvac_Std", "0");
        weldavikIni.vWriteEntry("Base", "Utl_" + useLang, "0");
        weldavikIni.vWriteEntry("Base", "Utl_Std", "0");

        weldavikIni.vWriteEntry("Ard", "Bld", "0");
        weldavikIni.vWriteEntry("Ard", "Elp", "0");
        weldavikIni.vWriteEntry("Ard", "Hvac", "0");
      }
      weldavikIni.vSave();
    }

    private void setWorkModeToIndividual()
    {
      IFileSystem fileSystem = new FileSystem();
      IniFile weldavikIni = new IniFile(fileSystem, Path.Combine(weldavikFileLocations.sIniPath, "WeldavikVer.ini"));
      // Individual is stored by removing UpdateType, which getCurrentWorkMode then reads as
      // not-found. The path goes back to the default Updates folder and the Base entries are kept.
      weldavikIni.vDeleteEntry("Update", "UpdateType");
      weldavikIni.vWriteEntry("Update", "Path", Path.Combine(weldavikFileLocations.sIniPath, "Updates"));
      weldavikIni.vSave();
    }
  }
}
