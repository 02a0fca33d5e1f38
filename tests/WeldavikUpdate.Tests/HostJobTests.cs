/*
 * Tests that drive the updater the way the host program does. Most tests start the host example
 * WeldavikHost.exe under mono inside a fresh Installation, with that process's temp folder
 * redirected into the test's own folder. They then work the updater's windows, either through
 * xdotool or by invoking form controls on the form's thread. Results are checked in three places:
 * the ini files, the update folder, and the command lines of running processes, which are read
 * from /proc. Because they look at and kill processes machine-wide, and set static state such as
 * WeldavikApp.ProcessName, the tests share the xUnit collection "updater", whose tests never run
 * in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClrLib;
using weldavik.webupdate.client.configuration;
using Xunit;

namespace weldavik.webupdate.client.tests
{
    /// <summary>
    /// The host program's calls into Adapter: through the host example WeldavikHost.exe where the
    /// updater runs from the installation, else as the host calls Adapter.
    /// </summary>
    [Collection("updater")]
    public class HostJobTests
    {
        /// <summary>
        /// Files that must exist in the temp copy WELDAVIK-WU before the updater may be started
        /// from it. Paths are relative to the copy; forward slashes pass through Path.Combine
        /// unchanged on Linux.
        /// </summary>
        private static readonly string[] CopiedFiles =
        {
            "Exe/WeldavikUpdate.exe", "Exe/WeldavikLib.dll", "Exe/WeldavikLocalizationClr.dll", "Exe/WeldavikLogCSharp.dll",
            "Exe/TorvoTro.dll", "Exe/log4net.dll", "Exe/WeldavikXmlClr.dll", "Resources/Localization/WebUpdate.localize"
        };

        /// <summary>
        /// There are two startups. The first has no package on the server, so no updates.xml may be
        /// saved. The second offers elp4, and clicking the balloon must save the list, run the
        /// helper and leave the host running.
        /// </summary>
        [Fact]
        public void StartupCheckRecordsTheStartAndSavesTheListOnlyWhenUpdatesAreClickedFor()
        {
            using (var installation = new Installation())
            {
                string mainIni = Path.Combine(installation.IniDir, "WeldavikMain.ini");
                // Makes WeldavikMain.ini name the Bin of the installation the host is started
                // from, instead of the test's App/Bin, so that the programs the startup check
                // launches are found there.
                File.WriteAllText(mainIni, File.ReadAllText(mainIni).Replace(Path.Combine(installation.AppDir, "Bin"), Path.Combine(Installation.InstallDir, "Bin")));
                installation.StartServer();
                using (StartHost(installation, Installation.InstallDir, "startup"))
                {
                    // After the start is recorded, the check gets three more seconds. Without that
                    // pause, disposing could end the host before it would have written
                    // updates.xml, and the assertion below would pass for the wrong reason.
                    Installation.WaitFor(() => installation.Cip("Started") == "True");
                    Thread.Sleep(3000);
                }
                Assert.False(File.Exists(Path.Combine(installation.UpdateDir, "updates.xml")));

                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                using (var host = StartHost(installation, Installation.InstallDir, "startup"))
                {
                    // Waits for a visible window whose title begins "New updates are available",
                    // then clicks at 20,20 inside the first one found.
                    Installation.Xdotool("search --sync --onlyvisible --name \"^New updates are available\" sleep 1 mousemove --window %1 20 20 click 1");
                    // The helper's log appearing shows the helper ran. A second later the host
                    // must still be alive, so the click must not have ended it.
                    Installation.WaitFor(() => File.Exists(HelperLog(installation)));
                    Thread.Sleep(1000);
                    Assert.True(host.IsRunning, "the host quit after the click");
                }

                Assert.Contains("elp4", File.ReadAllText(Path.Combine(installation.UpdateDir, "updates.xml")));
                Assert.StartsWith("/startupdownload", File.ReadAllText(HelperLog(installation)));
                // If WHandle is missing or not a number, int.Parse throws and the test fails.
                // Otherwise the value must be positive.
                Assert.NotEqual("0", installation.Ver("Base", "WHandle"));
                Assert.True(int.Parse(installation.Ver("Base", "WHandle")) > 0);
            }
        }

        /// <summary>
        /// The update call must copy the updater and its libraries to tmp/WELDAVIK-WU and start
        /// that copy, passing the host's process name and the ini folder.
        /// </summary>
        [Fact]
        public void UpdateStartsTheUpdaterFromItsCopyInTempWithTheHostsProcessAndIniFolder()
        {
            using (var installation = new Installation())
            {
                using (StartHost(installation, Installation.InstallDir, "update"))
                {
                    // Blocks until a window titled exactly "Weldavik host" exists. Only then is
                    // the copy inspected.
                    Installation.Xdotool("search --sync --name \"^Weldavik host$\"");
                    string copy = Path.Combine(installation.Root, "tmp", "WELDAVIK-WU");
                    Assert.All(CopiedFiles, file => Assert.True(File.Exists(Path.Combine(copy, file)), file));
                    string started = Path.Combine(copy, "Exe", "WeldavikUpdate.exe") + " /processName WeldavikHost /iniFileLocation " + installation.IniDir;
                    // The updater may start a moment after the copy is made, so the process table
                    // is polled rather than read once.
                    Installation.WaitFor(() => CommandLines().Values.Any(line => line.Contains(started)));
                    // Disposing the Host ends only the host itself, so the updater started from
                    // the copy is killed here by its path.
                    EndProcessesWith(copy);
                }
            }
        }

        /// <summary>
        /// With TorvoTro.dll removed from the installation, the copy cannot be complete, and
        /// nothing from WELDAVIK-WU may run.
        /// </summary>
        [Fact]
        public void UpdateStartsNothingWhenAFileOfTheInstallationIsMissing()
        {
            using (var installation = new Installation())
            {
                string copyOfInstallation = Path.Combine(installation.Root, "inst");
                foreach (string file in Directory.GetFiles(Installation.InstallDir, "*", SearchOption.AllDirectories))
                {
                    // Keeps each file's path below InstallDir. For example, InstallDir/Bin/a.dll
                    // becomes Root/inst/Bin/a.dll.
                    string target = copyOfInstallation + file.Substring(Installation.InstallDir.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                File.Delete(Path.Combine(copyOfInstallation, "Bin", "TorvoTro.dll"));

                using (StartHost(installation, copyOfInstallation, "update"))
                {
                    Installation.Xdotool("search --sync --name \"^Weldavik host$\"");
                    // Gives a start that must not happen one second to show up before the check.
                    Thread.Sleep(1000);
                    Assert.DoesNotContain(CommandLines().Values, line => line.Contains(Path.Combine(installation.Root, "tmp", "WELDAVIK-WU")));
                }
            }
        }

        /// <summary>
        /// Choosing close, download and install must do two things. It must place elp.txt in
        /// App/Docs. It must then relaunch the host from App/Bin and leave no updater from that Bin
        /// running.
        /// </summary>
        [Fact]
        public void CloseAndInstallAfterTheDownloadRestartsTheHostOnceInstalled()
        {
            using (var installation = new Installation())
            {
                // Puts WeldavikHost.exe into App/Bin, where the updater is expected to relaunch
                // it.
                string bin = CopyBin(installation);
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    // This is a static value, so it stays set for everything else that runs in
                    // this test process.
                    WeldavikApp.ProcessName = "WeldavikHost";
                    Installation.WaitFor(() => client.IsHandleCreated);
                    // The radio button is set through Invoke because WinForms controls must be
                    // changed on the thread that created them.
                    client.Invoke(new Action(() => Installation.Field<RadioButton>(client, "rbCloseDownloadInstall").Checked = true));
                    Installation.ClickWhenEnabled(client, "btnNext");
                });

                Assert.Equal("elp 4", File.ReadAllText(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                Installation.WaitFor(() => CommandLines().Values.Any(line => line.Contains(Path.Combine(bin, "WeldavikHost.exe"))));
                Assert.DoesNotContain(CommandLines().Values, line => line.Contains(Path.Combine(bin, "WeldavikUpdate.exe")));
                EndProcessesWith(bin);
            }
        }

        /// <summary>
        /// Here the host is already running when the download is made. Finish on the install page
        /// must end that host and start it again with /install, before anything is installed.
        /// </summary>
        [Fact]
        public void DownloadWithTheHostRunningOffersToInstallNowAndYesRestartsTheHostToInstall()
        {
            using (var installation = new Installation())
            {
                string bin = CopyBin(installation);
                installation.ServerPackage("elp4", "ELP", "EN", "4", null, "", "elp.txt", "elp 4");
                installation.StartServer();

                installation.Run(Mode.DownloadAndInstall, null, client =>
                {
                    // Disposing the Process object only releases the handle; the host keeps
                    // running.
                    Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "WeldavikHost.exe") + "\"") { UseShellExecute = false }).Dispose();
                    Installation.Xdotool("search --sync --onlyvisible --name \"^Weldavik host$\"");
                    WeldavikApp.ProcessName = "WeldavikHost";
                    Installation.ClickWhenEnabled(client, "btnNext");
                    Installation.WaitFor(() => client.CurrentMode == Mode.DoInstall);
                    Installation.ClickWhenEnabled(client, "bntFinish");
                });

                Installation.WaitFor(() => CommandLines().Values.Any(line => line.Contains(Path.Combine(bin, "WeldavikHost.exe") + " /install")));
                // Only one process may run WeldavikHost.exe from this Bin. The host started above
                // must therefore have ended, leaving the /install one.
                Assert.Single(CommandLines().Values, line => line.Contains(Path.Combine(bin, "WeldavikHost.exe")));
                Assert.Contains("elp4", File.ReadAllText(Path.Combine(installation.UpdateDir, "updates.xml")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "Docs", "elp.txt")));
                EndProcessesWith(bin);
            }
        }

        [Fact]
        public void CancelRestartRecordsStartupFalse()
        {
            using (var installation = new Installation())
            {
                // Recording Startup=False is the only effect this test checks.
                new Adapter().CancelRestartOfApplication(installation.IniDir);

                Assert.Equal("False", installation.Ver("Update", "Startup"));
            }
        }

        [Fact]
        public void ConfigureSavesTheChosenModeAndFolderAndCancelSavesNothing()
        {
            using (var installation = new Installation())
            {
                string localization = Path.Combine(installation.AppDir, "Resources", "Localization");
                Directory.CreateDirectory(localization);
                File.Copy(Path.Combine(Installation.InstallDir, "Resources", "Localization", "WebUpdate.localize"), Path.Combine(localization, "WebUpdate.localize"));
                File.AppendAllText(installation.VerIni, "Bld=4\n");
                // The Replace matches only with "\n" line endings, as the file is written above.
                // With "\r\n" nothing would be inserted, and the Date assertion would fail.
                File.WriteAllText(installation.VerIni, File.ReadAllText(installation.VerIni).Replace("[Base]\n", "[Base]\nBase_Date=2.2.2022\n"));
                string settings = File.ReadAllText(installation.VerIni);

                // Cancel, and then OK with nothing changed, must both leave the ini exactly as it
                // was read into settings.
                Configure(installation, view => Click(view, "button_cancel"));
                Configure(installation, view => Click(view, "button_ok"));
                Assert.Equal(settings, File.ReadAllText(installation.VerIni));

                string shared = Path.Combine(installation.Root, "share", "Updates");
                Configure(installation, view =>
                {
                    Installation.Field<RadioButton>(view, "radioButton_Client").Checked = true;
                    Installation.Field<TextBox>(view, "textBox_UpdateDir").Text = shared;
                    Click(view, "button_ok");
                });
                Assert.Equal("CLIENT", installation.Ver("Update", "UpdateType"));
                Assert.Equal(shared, installation.Ver("Update", "Path"));
                Assert.Equal("2.2.2022", installation.Ver("Base", "Date"));
                Assert.Equal("0", installation.Ver("Base", "Elp_EN"));
                Assert.Equal("0", installation.Ver("Ard", "Bld"));

                Configure(installation, view =>
                {
                    // The individual choice removes UpdateType and sets Path back to the Updates
                    // folder under IniDir.
                    Installation.Field<RadioButton>(view, "radioButton_Indivdiual").Checked = true;
                    Click(view, "button_ok");
                });
                Assert.Null(installation.Ver("Update", "UpdateType"));
                Assert.Equal(Path.Combine(installation.IniDir, "Updates"), installation.Ver("Update", "Path"));
            }
        }

        /// <summary>
        /// An empty title or an empty text must show no icon and never report a click.
        /// </summary>
        [Fact]
        public void BalloonWithoutTitleOrTextShowsNothingAndReportsNoClick()
        {
            using (var untitled = new TrayMessage("", "New updates"))
            using (var empty = new TrayMessage("Weldavik", ""))
            {
                Assert.NotEqual(TrayMessage.Result.MessageClicked, untitled.MessageResult);
                Assert.False(Installation.Field<NotifyIcon>(empty, "m_notifyIcon").Visible);
            }
        }

        [Fact]
        public void ClosingHidesTheBalloonIcon()
        {
            // ApplicationIsClosing must hide every icon in TrayMessage.Icons, this balloon's
            // included.
            using (var balloon = new TrayMessage("Weldavik", "New updates"))
            {
                new Adapter().ApplicationIsClosing();

                Assert.DoesNotContain(TrayMessage.Icons, icon => icon.Visible);
            }
        }

        /// <summary>
        /// Calls Configure as the host does and works its dialog from this thread.
        /// </summary>
        private static void Configure(Installation installation, Action<WebUpdateView> work)
        {
            // Adapter.Configure blocks while its dialog is open, so it runs on a thread of its
            // own. That thread is made STA, as WinForms expects of a UI thread. The apartment has
            // to be set before Start, because SetApartmentState throws once the thread has
            // started.
            var host = new Thread(() => new Adapter().Configure(Path.Combine(installation.IniDir, "WeldavikMain.ini")));
            host.SetApartmentState(ApartmentState.STA);
            host.Start();
            WebUpdateView view = null;
            // Polls Application.OpenForms, assigning view as it goes, until the dialog exists, has
            // a handle and is visible. Calling Invoke before the handle exists would throw.
            Installation.WaitFor(() => (view = Application.OpenForms.OfType<WebUpdateView>().FirstOrDefault()) != null && view.IsHandleCreated && view.Visible);
            view.Invoke(new Action(() => work(view)));
            // The button clicked in work must have closed the dialog so that Configure returns. If
            // the dialog is still open after 30 seconds, the test fails.
            Assert.True(host.Join(30000), "the dialog stayed open");
        }

        private static void Click(Form view, string button)
        {
            Installation.Field<Button>(view, button).PerformClick();
        }

        /// <summary>
        /// Copies the installation's Bin, with the host example, into the test's App/Bin.
        /// </summary>
        private static string CopyBin(Installation installation)
        {
            // Copies only the top-level files of Bin. File.Copy does not overwrite, so it throws
            // if a file of that name is already in App/Bin.
            string bin = Path.Combine(installation.AppDir, "Bin");
            foreach (string file in Directory.GetFiles(Path.Combine(Installation.InstallDir, "Bin")))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            return bin;
        }

        private static string HelperLog(Installation installation)
        {
            return Path.Combine(installation.Root, "tmp", "WeldavikWebUpdateHelper.log");
        }

        /// <summary>
        /// Starts the host example of the installation in folder with the call, its temp folder in
        /// the test's folder; disposing ends it.
        /// </summary>
        private static Host StartHost(Installation installation, string folder, string call)
        {
            string temp = Path.Combine(installation.Root, "tmp");
            Directory.CreateDirectory(temp);
            // The command line is mono "FOLDER/Bin/WeldavikHost.exe" CALL "INIDIR". The quotes
            // keep paths that contain spaces together.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Bin", "WeldavikHost.exe") + "\" " + call + " \"" + installation.IniDir + "\"") { UseShellExecute = false };
            // Both variables are set so that the host's temp folder is Root/tmp. That is where the
            // tests look for WELDAVIK-WU and the helper's log.
            start.EnvironmentVariables["TEMP"] = temp;
            start.EnvironmentVariables["TMPDIR"] = temp;
            return new Host(Process.Start(start));
        }

        /// <summary>
        /// The command lines of this machine's processes, by process id.
        /// </summary>
        private static Dictionary<int, string> CommandLines()
        {
            var commandLines = new Dictionary<int, string>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // In /proc/PID/cmdline the arguments are separated by NUL characters. Turning
                    // them into spaces gives a line such as "mono /x/Bin/WeldavikHost.exe
                    // /install". Folders whose names are not numbers, and processes that end
                    // during the scan, throw here and are skipped.
                    commandLines[int.Parse(Path.GetFileName(folder))] = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
                }
                catch (Exception) { }
            }
            return commandLines;
        }

        private static void EndProcessesWith(string text)
        {
            // Kills every process on the machine whose command line contains text. Processes that
            // have already ended, or that cannot be killed, are passed over.
            foreach (var process in CommandLines().Where(p => p.Value.Contains(text)))
            {
                try { Process.GetProcessById(process.Key).Kill(); } catch (Exception) { }
            }
        }

        private class Host : IDisposable
        {
            private readonly Process m_process;
            public Host(Process process) { m_process = process; }
            public bool IsRunning { get { return !m_process.HasExited; } }
            /// <summary>
            /// Kills the host only if it is still running, then waits for it to exit before
            /// releasing the Process.
            /// </summary>
            public void Dispose() { if (!m_process.HasExited) { m_process.Kill(); } m_process.WaitForExit(); m_process.Dispose(); }
        }
    }
}
