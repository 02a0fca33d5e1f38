/*
 * Tests the updater's install jobs using packages, update lists and patch folders written straight
 * to disk, so no update server runs. Each test builds a fresh temp Installation, runs the updater,
 * then checks files under App/Docs and the values in WeldavikVer.ini and WeldavikCip.ini. The
 * updater runs either as the built exe in its own process (RunExe) or in this process on its own
 * UI thread (Run). The class shares the "updater" collection, so xUnit never runs these tests in
 * parallel with other tests that change the updater's static settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using log4net.Core;
using log4net.Repository.Hierarchy;
using weldavik.core.log;
using Xunit;

namespace weldavik.webupdate.client.tests
{
    /// <summary>
    /// The updater's jobs that need no update server.
    /// </summary>
    [Collection("updater")]
    public class InstallJobTests
    {
        [Fact]
        public void InstallSwitchInstallsTheDownloadedPackagesAndRecordsTheirVersions()
        {
            using (var installation = new Installation())
            {
                // The package already sits in the local Updates folder, and the update list names
                // it with version 4, so /install needs no download.
                Installation.WritePackage(Path.Combine(installation.UpdateDir, "p1.upd"), "readme.txt", "new text");
                installation.WriteUpdateList("p1", "ELP", "4");

                // The built exe runs as a separate process, and the quoted ini folder points it at
                // this temp installation's ini files.
                Installation.RunExe("/install /iniFileLocation \"" + installation.IniDir + "\"");

                Assert.Equal("new text", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "readme.txt")));
                Assert.Equal("4", installation.Ver("Base", "Elp_EN"));
                // The expected Date is the update list's timestamp written day first without
                // leading zeros.
                Assert.Equal("4.3.2026", installation.Ver("Base", "Date"));
                // Success is read from the [WebUpdate] section of WeldavikCip.ini.
                Assert.Equal("1", installation.Cip("Success"));
                // Once the install is done, the saved update list must be gone.
                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "updates.xml")));
            }
        }

        [Fact]
        public void InstallStartsTheHelperWithDebugLoggingOff()
        {
            using (var installation = new Installation())
            {
                // The helper is copied into App/Bin, the ExeDir named in this installation's
                // WeldavikMain.ini, so that there is a helper beside the host to start.
                File.Copy(Path.Combine(Installation.InstallDir, "Bin", "WeldavikWebUpdateHelper.exe"), Path.Combine(installation.AppDir, "Bin", "WeldavikWebUpdateHelper.exe"));
                Installation.WritePackage(Path.Combine(installation.UpdateDir, "p1.upd"), "readme.txt", "new text");
                installation.WriteUpdateList("p1", "ELP", "4");
                string helperLog = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "WeldavikWebUpdateHelper.log");
                // Deleting any earlier log means the wait below can only be ended by a log that
                // this run writes.
                File.Delete(helperLog);

                // While the client runs, the callback sets the root level of the core log
                // assembly's log4net repository to Info, and the helper's log is then expected to
                // begin with /checkNewUpdateFiles.
                installation.Run(Mode.Install, null, client =>
                    ((Hierarchy)log4net.LogManager.GetRepository(typeof(LogManager).Assembly)).Root.Level = Level.Info);

                Installation.WaitFor(() => File.Exists(helperLog));
                Assert.StartsWith("/checkNewUpdateFiles", File.ReadAllText(helperLog));
            }
        }

        [Fact]
        public void PatchInstallsOnlyThePackagesThatInfoDatAllowsForThisInstallation()
        {
            using (var installation = new Installation())
            {
                // The date written here lies before this installation's [Base] Date. Of the three
                // packages, only the English ELP one fits an installation with language EN and no
                // HVAC component.
                string patch = WritePatch(installation, new DateTime(2025, 6, 1));

                installation.Run(Mode.InstallPatch, patch);

                Assert.Equal("elp", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "hvac.txt")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "french.txt")));
            }
        }

        [Fact]
        public void PatchForNewerInstallationsIsRefusedAndInstallsNothing()
        {
            using (var installation = new Installation())
            {
                // This date lies after the installation's [Base] Date, so the patch is expected to
                // be refused.
                string patch = WritePatch(installation, new DateTime(2026, 6, 1));

                // The refusal shows a window with this exact title, and RunExe presses Return on
                // it so the process can end.
                Installation.RunExe("/iniFileLocation \"" + installation.IniDir + "\" /patchPath \"" + patch + "\"", "DDScad Patch");

                // A refused patch must leave no trace: not even the Docs folder is created, and no
                // Success key is written.
                Assert.False(Directory.Exists(Path.Combine(installation.AppDir, "Docs")));
                Assert.Null(installation.Cip("Success"));
            }
        }

        [Fact]
        public void ClientSetupInstallsTheSharedPackagesNotYetInstalledAndTakesTheSharedVersions()
        {
            using (var installation = new Installation("CLIENT"))
            {
                string shared = Path.Combine(installation.Root, "share");
                string sharedUpdates = Path.Combine(shared, "Updates");
                Directory.CreateDirectory(sharedUpdates);
                // Only [Update] Path contains "Path=" plus the Updates folder, so this Replace
                // redirects the updates to share/Updates and leaves everything else alone.
                File.WriteAllText(installation.VerIni, File.ReadAllText(installation.VerIni).Replace("Path=" + installation.UpdateDir, "Path=" + sharedUpdates));
                // The shared WeldavikVer.ini sits in the parent of the shared Updates folder, and
                // its versions differ from the local ones so that taking them over can be seen.
                File.WriteAllText(Path.Combine(shared, "WeldavikVer.ini"), "[Base]\nElp_EN=7\nDate=9.9.2026\n[Ard]\nElp=2\n");
                Installation.WritePackage(Path.Combine(sharedUpdates, "old.zupd"), "old.txt", "old");
                Installation.WritePackage(Path.Combine(sharedUpdates, "new.zupd"), "new.txt", "new");
                // installed.dat already lists old.zupd, so only new.zupd counts as not yet
                // installed.
                File.WriteAllLines(Path.Combine(installation.IniDir, "installed.dat"), new[] { Path.Combine(sharedUpdates, "old.zupd") });

                // btnNext is clicked on the UI thread once it is enabled and visible, which lets
                // the client setup go ahead.
                installation.Run(Mode.DownloadAndInstall, null, client => Installation.ClickWhenEnabled(client, "btnNext"));

                Assert.True(File.Exists(Path.Combine(installation.AppDir, "Docs", "new.txt")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "old.txt")));
                // installed.dat must now hold two lines, old.zupd plus the newly installed
                // new.zupd.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(installation.IniDir, "installed.dat")).Length);
                Assert.Equal("7", installation.Ver("Base", "Elp_EN"));
                Assert.Equal("9.9.2026", installation.Ver("Base", "Date"));
                Assert.Equal("2", installation.Ver("Ard", "Elp"));
                // Installing from the shared folder leaves the package there.
                Assert.True(File.Exists(Path.Combine(sharedUpdates, "new.zupd")));
            }
        }

        /// <summary>
        /// A patch folder with three packages: one for ELP in English, one for a component this
        /// installation lacks and one for ELP in French.
        /// </summary>
        private static string WritePatch(Installation installation, DateTime oldestInstallation)
        {
            // The zip names match the sIds in info.dat. info.dat and date.dat are written with
            // BinaryFormatter, so they hold a List of UpdateInfo and a DateTime.
            string patch = Path.Combine(installation.Root, "patch");
            Directory.CreateDirectory(patch);
            Installation.WritePackage(Path.Combine(patch, "elp.zupd"), "elp.txt", "elp");
            Installation.WritePackage(Path.Combine(patch, "hvac.zupd"), "hvac.txt", "hvac");
            Installation.WritePackage(Path.Combine(patch, "french.zupd"), "french.txt", "french");
            var infos = new List<UpdateInfo>
            {
                new UpdateInfo { sId = "elp", sLanguage = "EN", sComponent = "ELP" },
                new UpdateInfo { sId = "hvac", sLanguage = "STD", sComponent = "HVAC" },
                new UpdateInfo { sId = "french", sLanguage = "FR", sComponent = "ELP" }
            };
            using (var stream = File.Create(Path.Combine(patch, "info.dat")))
            {
                new BinaryFormatter().Serialize(stream, infos);
            }
            using (var stream = File.Create(Path.Combine(patch, "date.dat")))
            {
                new BinaryFormatter().Serialize(stream, oldestInstallation);
            }
            return patch;
        }
    }
}
