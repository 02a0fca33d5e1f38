/*
 * Runs the updater end to end against a local update server that the Installation fixture starts
 * on its server directory. Some tests drive the wizard's buttons from a callback, and others start
 * the executable directly. Afterwards they check the files, the version ini and the CIP ini that
 * the updater leaves behind. The cases cover a normal download and install, a cancel that rolls
 * the install back, the automatic mode, the server setup that keeps packages for its clients, and
 * the posting of system information. They also cover the failure paths: an unreachable server, a
 * key the key server refuses or denies, and a corrupt package. The last test checks the download
 * statistic arithmetic on its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace weldavik.webupdate.client.tests
{
    /// <summary>
    /// The updater's jobs against the update server.
    /// </summary>
    [Collection("updater")]
    public class ServerJobTests
    {
        /// <summary>
        /// Of the two ELP packages only version 4 is installed, so old.txt from version 3 never
        /// appears. The BLD package has its own key and an agreement text, so the agreement page
        /// appears and must be accepted before the install goes on.
        /// </summary>
        [Fact]
        public void CheckDownloadAndInstallTakesTheNewerPackagesAndRecordsThem()
        {
            using (var installation = new Installation())
            {
                // The arguments follow the same order in every test: id, component, language,
                // version, key, extra catalogue attributes, then the file and its content.
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "details_title=\"Electrical 4\" details=\"{server}/notes.txt\"", "elp.txt", "elp 4");
                installation.ServerPackage("elp3", "ELP", "EN", "3", null, "", "old.txt", "elp 3");
                installation.ServerPackage("bld3", "BLD", "STD", "3", "own key", "assert_text=\"I agree\" assert_link=\"{server}/assert.txt\"", "bld.txt", "bld 3");
                File.WriteAllText(Path.Combine(installation.ServerDir, "assert.txt"), "Terms");
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    // The agreement page and its controls are reached through private fields by
                    // name.
                    var assert = Installation.Field<AssertUI>(client, "m_assertUI");
                    var agree = Installation.Field<CheckBox>(assert, "cbAssert");
                    // The page needs a created handle before Invoke can run on it.
                    Installation.WaitFor(() => assert.IsHandleCreated && assert.Visible);
                    // The checkbox and the button are changed through Invoke, because WinForms
                    // controls may only be touched from the thread that created them.
                    assert.Invoke(new Action(() => { agree.Checked = true; Installation.Field<Button>(assert, "btnNext").PerformClick(); }));
                    // After the agreement, the main wizard's Next button starts the install.
                    Installation.ClickWhenEnabled(client, "btnNext");
                });

                Assert.Equal("elp 4", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                Assert.Equal("bld 3", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "bld.txt")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "old.txt")));
                Assert.Equal("4", installation.Ver("Base", "Elp_EN"));
                Assert.Equal("3", installation.Ver("Base", "Bld_Std"));
                Assert.Equal("1.4.2026", installation.Ver("Base", "Date"));
                // One successful run adds exactly one success to the CIP ini.
                Assert.Equal("1", installation.Cip("Success"));
            }
        }

        [Fact]
        public void CancelDuringInstallRestoresTheReplacedFile()
        {
            using (var installation = new Installation())
            {
                string readme = Path.Combine(installation.AppDir, "Docs", "readme.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(readme));
                File.WriteAllText(readme, "old");
                File.SetLastWriteTime(readme, new DateTime(2000, 1, 1));
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "readme.txt", "new");
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    Installation.ClickWhenEnabled(client, "btnNext");
                    // Cancel is pressed only once the new content is on disk, so the test covers
                    // rolling back a file that has already been replaced.
                    Installation.WaitFor(() => File.ReadAllText(readme) == "new");
                    client.Invoke(new Action(Installation.Field<Button>(client, "btnCancel").PerformClick));
                });

                // The old content comes back from the backup taken before the file was replaced.
                Assert.Equal("old", File.ReadAllText(readme));
            }
        }

        [Fact]
        public void AutomaticModeDownloadsAndInstallsTheSavedListWithoutAsking()
        {
            using (var installation = new Installation())
            {
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                installation.StartServer();
                // Automatic mode installs the saved list without showing choices, so Run gets no
                // callback.
                installation.WriteUpdateList("elp4", "ELP", "4");

                installation.Run(Mode.DownloadAndInstallAuto);

                Assert.Equal("elp 4", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                Assert.Equal("4", installation.Ver("Base", "Elp_EN"));
                // The saved list is removed once it has been installed.
                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "updates.xml")));
            }
        }

        [Fact]
        public void ServerSetupKeepsThePackagesForItsClientsAndReportsTheirInstalls()
        {
            using (var installation = new Installation("Server"))
            {
                installation.ExePath = Path.Combine(installation.IniDir, "WeldavikUpdate.exe");
                File.Copy(Path.Combine(Installation.InstallDir, "Resources", "Localization", "WebUpdate.localize"), Path.Combine(installation.Root, "WebUpdate.localize"));
                string clientsLog = Path.Combine(installation.UpdateDir, "logs", "clients.log");
                Directory.CreateDirectory(Path.GetDirectoryName(clientsLog));
                // A pending client log must be posted to the server, where it appears as clog.log,
                // and the local copy is then deleted.
                File.WriteAllText(clientsLog, "L-9;old\n");
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                installation.ServerPackage("elpold2", "ELP_OLD", "EN", "2", null, "", "old.txt", "old 2");
                // With OldSupport set and ElpOld_EN at 1, the ELP_OLD package version 2 counts as
                // newer for the Ard section, while Elp=5 must stay as it is.
                File.WriteAllText(installation.VerIni, File.ReadAllText(installation.VerIni).Replace("[Ard]\n", "[Ard]\nOldSupport=1\nElp=5\nElpOld_EN=1\n"));
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    Installation.ClickWhenEnabled(client, "btnNext");
                    // The server setup ends on a finish page, and its button field is named
                    // bntFinish.
                    Installation.ClickWhenEnabled(client, "bntFinish");
                });

                // The package is kept in the update directory as a zip, which starts with the PK
                // signature, instead of being installed into Docs.
                Assert.Equal("PK", File.ReadAllText(Path.Combine(installation.UpdateDir, "elp4.zupd")).Substring(0, 2));
                Assert.False(Directory.Exists(Path.Combine(installation.AppDir, "Docs")));
                // The versions are still recorded even though nothing was installed locally.
                Assert.Equal("4", installation.Ver("Base", "Elp_EN"));
                Assert.Equal("2", installation.Ver("Ard", "ElpOld_EN"));
                Assert.Equal("5", installation.Ver("Ard", "Elp"));
                Assert.Equal("L-9;old", File.ReadAllText(Path.Combine(installation.ServerDir, "clog.log")).Trim());
                Assert.False(File.Exists(clientsLog));
            }
        }

        [Fact]
        public void SystemInformationIsPostedAndItsRequestCleared()
        {
            using (var installation = new Installation())
            {
                // A SysInfo entry in Base requests system information, and the wizard is expected
                // to tick its checkbox because of it.
                File.WriteAllText(installation.VerIni, File.ReadAllText(installation.VerIni).Replace("[Base]\n", "[Base]\nSysInfo=S-1\n"));
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    Installation.WaitFor(() => Installation.Field<CheckBox>(client, "chSysInfo").Checked);
                    Installation.ClickWhenEnabled(client, "btnNext");
                });

                Assert.Contains("S-1", File.ReadAllText(Path.Combine(installation.ServerDir, "sysinfo.xml")));
                // Once the information has been posted, the request is cleared to an empty value
                // rather than removed.
                Assert.Equal("", installation.Ver("Base", "SysInfo"));
            }
        }

        [Fact]
        public void ServerThatAnswersNothingShowsTheConnectionErrorAndWritesNothing()
        {
            using (var installation = new Installation())
            {
                // No server is started, so the updater cannot connect; the version ini keeps its
                // values and no update list is saved.
                Installation.RunExe("/iniFileLocation \"" + installation.IniDir + "\"", "Error");

                Assert.Equal("3", installation.Ver("Base", "Elp_EN"));
                Assert.Equal("1.1.2026", installation.Ver("Base", "Date"));
                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "updates.xml")));
            }
        }

        [Fact]
        public void PackageWhoseKeyTheKeyServerRefusesIsDeletedAndNotInstalled()
        {
            using (var installation = new Installation())
            {
                installation.ServerPackage("elp4", "ELP", "EN", "4", "own key", "", "elp.txt", "elp 4");
                installation.StartServer();
                // Removing the key from the catalogue after the server has started means the key
                // server refuses the package, so the download is deleted and the version stays at
                // 3.
                File.WriteAllText(Path.Combine(installation.ServerDir, "catalogue.xml"),
                    File.ReadAllText(Path.Combine(installation.ServerDir, "catalogue.xml")).Replace(" key=\"own key\"", ""));

                installation.Run(Mode.DownloadAndInstall, null, client => Installation.ClickWhenEnabled(client, "btnNext"));

                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "elp4.upd")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                Assert.Equal("3", installation.Ver("Base", "Elp_EN"));
            }
        }

        [Fact]
        public void PackageWhoseKeyServerDeniesAccessShowsTheKeyServerError()
        {
            using (var installation = new Installation())
            using (var denying = new HttpListener())
            {
                installation.ServerPackage("elp4", "ELP", "EN", "4", "own key", "", "elp.txt", "elp 4");
                installation.StartServer();
                installation.WriteUpdateList("elp4", "ELP", "4");
                string list = Path.Combine(installation.UpdateDir, "updates.xml");
                // Marking the saved entry as encrypted makes the updater ask the key server for a
                // key.
                File.WriteAllText(list, File.ReadAllText(list).Replace("encrypted=\"0\"", "encrypted=\"1\""));
                int port = Installation.FreePort();
                denying.Prefixes.Add("http://127.0.0.1:" + port + "/");
                denying.Start();
                // This listener answers its one request with 403, and InternAddress in the version
                // ini is pointed at it.
                new Thread(() =>
                {
                    var request = denying.GetContext();
                    request.Response.StatusCode = 403;
                    request.Response.Close();
                }) { IsBackground = true }.Start();
                File.WriteAllText(installation.VerIni, Regex.Replace(File.ReadAllText(installation.VerIni), "InternAddress=.*", "InternAddress=127.0.0.1:" + port));

                // The updater runs under mono as its own process; xdotool with --sync waits until
                // the error window is visible, and the process is then killed instead of closing
                // the dialog.
                using (var updater = Process.Start(new ProcessStartInfo("mono", "\"" + Installation.UpdaterExe + "\" /iniFileLocation \"" + installation.IniDir +
                    "\" /mode DownloadAndInstallAuto") { UseShellExecute = false }))
                {
                    Installation.Xdotool("search --sync --onlyvisible --name \"^Intern web update error$\"");
                    updater.Kill();
                }
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
            }
        }

        [Fact]
        public void CorruptPackageIsDeletedAndCounted()
        {
            using (var installation = new Installation())
            {
                Directory.CreateDirectory(installation.ServerDir);
                // The file holds plain text, so it cannot be opened as a package; it must be
                // deleted and counted in the CIP ini.
                File.WriteAllText(Path.Combine(installation.ServerDir, "elp4.upd"), "not a package");
                installation.StartServer();
                File.WriteAllText(Path.Combine(installation.ServerDir, "catalogue.xml"), "<Catalogue><Update id=\"elp4\" file=\"elp4.upd\" component=\"ELP\" " +
                    "language=\"EN\" version=\"4\" critical=\"false\" encrypted=\"0\" timestamp=\"2026-04-01 10:00:00\" /></Catalogue>");

                // Silent CheckDownloadAndInstall mode needs no clicks, so RunExe can wait for the
                // process alone.
                Installation.RunExe("/iniFileLocation \"" + installation.IniDir + "\" /mode CheckDownloadAndInstall /silent");

                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "elp4.upd")));
                Assert.Equal("1", installation.Cip("CorruptPackage"));
                Assert.Equal("3", installation.Ver("Base", "Elp_EN"));
            }
        }

        [Fact]
        public void DownloadStatisticGivesPercentOfAllPackagesAndTheTimeLeft()
        {
            // The total is 4 * 102400 bytes.
            var statistic = new DownloadPackagesStatistic(4 * 102400);
            // The pause gives the first piece a measurable elapsed time. At 25 percent after about
            // 0.2 s, a steady rate would leave about 0.6 s, and the check accepts 0.3 to 3 s.
            Thread.Sleep(200);

            statistic.DownloadPieceOfPackage(102400);
            Assert.Equal(25, statistic.Percent);
            Assert.True(statistic.TimeRemaining > TimeSpan.FromSeconds(0.3) && statistic.TimeRemaining < TimeSpan.FromSeconds(3), statistic.TimeRemaining.ToString());

            // Completing a package sets its count to 2 * 102400, which includes the first piece of
            // 102400 rather than adding to it. The next piece then brings the total to 3 * 102400
            // of 4 * 102400 bytes, which is 75 percent.
            statistic.PackageDownloadHasCompleted(2 * 102400);
            statistic.DownloadPieceOfPackage(102400);
            Assert.Equal(75, statistic.Percent);
            Assert.Equal(3 * 102400, statistic.DownloadedBytes);
        }
    }
}
