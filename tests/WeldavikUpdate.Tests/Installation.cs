/*
 * Builds a throwaway host installation in a temp folder and drives the updater against it. The
 * constructor writes WeldavikVer.ini and WeldavikMain.ini, and the helpers then add packages,
 * update lists, patches or a local UpdateServer with its catalogue. Run starts an UpdateClient in
 * this process after resetting the updater's static settings (process name, main ini location,
 * window handle, unreachable servers), since these outlive a single test. RunExe and Xdotool
 * instead run the built exe under mono and answer its windows. Dispose stops the server and
 * deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ClrLib;
using weldavik.webupdate.server;
using Xunit;

namespace weldavik.webupdate.client.tests
{
    /// <summary>
    /// A host installation in a temp folder: its ini folder (WeldavikVer.ini, WeldavikMain.ini,
    /// Updates) and its program folder App (Bin), run by the built updater.
    /// </summary>
    public class Installation : IDisposable
    {
        /// <summary>
        /// Resolved once for the whole test run by searching upward from the test binaries.
        /// </summary>
        public static readonly string InstallDir = FindInstallDir();
        public static readonly string UpdaterExe = Path.Combine(InstallDir, "Bin", "WeldavikUpdate.exe");

        /// <summary>
        /// A new GUID per instance gives every test its own folder, and Dispose deletes the whole
        /// tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wu-test-" + Guid.NewGuid().ToString("N"));
        public string IniDir { get { return Path.Combine(Root, "ini"); } }
        public string UpdateDir { get { return Path.Combine(IniDir, "Updates"); } }
        public string AppDir { get { return Path.Combine(Root, "App"); } }
        public string VerIni { get { return Path.Combine(IniDir, "WeldavikVer.ini"); } }
        public string CipIni { get { return Path.Combine(IniDir, "WeldavikCip.ini"); } }
        public string ServerDir { get { return Path.Combine(Root, "server"); } }
        /// <summary>
        /// Passed to InstalledFileSystem in Run, so a test can make the updater believe it runs
        /// from another path.
        /// </summary>
        public string ExePath = UpdaterExe;
        private UpdateServer m_server;
        private readonly List<string> m_catalogue = new List<string>();

        public Installation(string updateType = null, string url = "http://127.0.0.1:1")
        {
            Directory.CreateDirectory(Path.Combine(AppDir, "Bin"));
            Directory.CreateDirectory(UpdateDir);
            // Each ini line ends with "\n". UpdateType is written only when a type is given, and
            // the empty [Ard] section is left for the updater to fill. StartServer depends on the
            // exact default URL text and on "[Update]\n" as written here.
            File.WriteAllText(VerIni, "[Base]\nProduct=WeldavikHost\nVersion=20\nLanguage=EN\nDate=1.1.2026\nUpdateCode=ALL\n" +
                "License=L-1\nURL=" + url + "\nElp_EN=3\nBld_Std=2\n\n[Update]\nPath=" + UpdateDir + "\n" +
                (updateType == null ? "" : "UpdateType=" + updateType + "\n") + "\n[Ard]\n");
            // ExeDir is App/Bin, so the updater's program folder, and App/Docs through the DOCS
            // folder, are both inside Root.
            File.WriteAllText(Path.Combine(IniDir, "WeldavikMain.ini"), "[FileLocations]\nExeDir=" + Path.Combine(AppDir, "Bin") +
                "\nUserDir=" + Path.Combine(Root, "User") + "\nSysDir=" + Path.Combine(AppDir, "Sys") + "\nProjDir=" + Path.Combine(Root, "Projects") + "\n");
        }

        public void Dispose()
        {
            // m_server is set only by StartServer, hence the null check.
            m_server?.Dispose();
            // Only IOException is swallowed, for example when the updater still has a file open;
            // other exceptions escape Dispose.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public string Ver(string section, string key)
        {
            // The file is read fresh on each call, so values the updater has just written are
            // seen; a missing key gives null.
            using (var ini = new IniFile(new FileSystem(), VerIni)) { return ini.sGetValue(section, key, null); }
        }

        public string Cip(string key)
        {
            using (var ini = new IniFile(new FileSystem(), CipIni)) { return ini.sGetValue("WebUpdate", key, null); }
        }

        /// <summary>
        /// Writes an update package: content.xml puts each file into the folder DOCS (App/Docs).
        /// </summary>
        public static void WritePackage(string path, params string[] fileNamesAndTexts)
        {
            var entries = "";
            // The array holds name/text pairs, and every file gets an Entry that places it in
            // DOCS.
            for (int i = 0; i < fileNamesAndTexts.Length; i += 2)
            {
                entries += "<Entry><File>" + fileNamesAndTexts[i] + "</File><Folder>DOCS</Folder></Entry>";
            }
            WritePackageWithEntries(path, entries, fileNamesAndTexts);
        }

        /// <summary>
        /// The caller supplies the Entries XML itself, so files can be listed that aren't packed or
        /// placed differently; the array must still have an even length, because i + 1 is read for
        /// each name.
        /// </summary>
        public static void WritePackageWithEntries(string path, string entries, params string[] fileNamesAndTexts)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 0; i < fileNamesAndTexts.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(fileNamesAndTexts[i]).Open()))
                    {
                        writer.Write(fileNamesAndTexts[i + 1]);
                    }
                }
                using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                {
                    // DOCS resolves to the docs folder under TargetDir, which the tests expect to
                    // find as App/Docs.
                    writer.Write("<?xml version=\"1.0\"?><Content><Entries>" + entries + "</Entries><Directories><Directory>" +
                        "<Name>DOCS</Name><DefaultPath>docs</DefaultPath><Parent>TargetDir</Parent></Directory></Directories></Content>");
                }
            }
        }

        /// <summary>
        /// Starts the update server on a free port of this machine and points [Base] URL and
        /// [Update] InternAddress at it.
        /// </summary>
        public void StartServer()
        {
            Directory.CreateDirectory(ServerDir);
            int port = FreePort();
            // The catalogue is written before the server is created, so the server has a file to
            // serve from its first request.
            WriteCatalogue();
            m_server = new UpdateServer(port, ServerDir);
            // The Replace only works when the constructor used its default url; then both [Base]
            // URL and a new [Update] InternAddress point at the chosen port.
            File.WriteAllText(VerIni, File.ReadAllText(VerIni).Replace("URL=http://127.0.0.1:1", "URL=http://127.0.0.1:" + port)
                .Replace("[Update]\n", "[Update]\nInternAddress=127.0.0.1:" + port + "\n"));
        }

        /// <summary>
        /// Puts a package on the server, encrypted with the updater's default key, or with its own
        /// key when ownKey is given; its file goes to App/Docs.
        /// </summary>
        public void ServerPackage(string id, string component, string language, string version, string ownKey, string attributes, string fileName, string text)
        {
            Directory.CreateDirectory(ServerDir);
            string file = Path.Combine(ServerDir, id + ".upd");
            WritePackage(file, fileName, text);
            // The file is encrypted in either case, with the default key when ownKey is null.
            Encrypt(file, ownKey ?? "<DEFAULT_PACKAGE_KEY>");
            // encrypted is "1" and key is written only for an own key. The timestamp's month is
            // the version digit, so version 4 gives month 04 and later versions carry later
            // timestamps; this holds for single-digit versions only.
            m_catalogue.Add("<Update id=\"" + id + "\" file=\"" + id + ".upd\" component=\"" + component + "\" language=\"" + language + "\" version=\"" + version +
                "\" critical=\"false\" encrypted=\"" + (ownKey == null ? "0" : "1") + "\"" + (ownKey == null ? "" : " key=\"" + ownKey + "\"") +
                " timestamp=\"2026-0" + version + "-01 10:00:00\" " + attributes + " />");
            WriteCatalogue();
        }

        /// <summary>
        /// A port of this machine that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused loopback port. The listener is stopped right
            // away, so the port is free again for UpdateServer.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void WriteCatalogue()
        {
            // The whole catalogue is rewritten from m_catalogue each time, so the entries keep the
            // order in which they were added.
            File.WriteAllText(Path.Combine(ServerDir, "catalogue.xml"), "<Catalogue>" + string.Join("", m_catalogue) + "</Catalogue>");
        }

        /// <summary>
        /// Encrypts a file as the updater's Crypt reads it: WUPK, the IV, then AES-256-CBC under the
        /// SHA-256 of the key.
        /// </summary>
        public static void Encrypt(string path, string key)
        {
            byte[] plain = File.ReadAllBytes(path);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, which is why the AES key is 256 bits for any key text.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                // The encryptor uses the Aes defaults, CBC with PKCS7 padding, so the ciphertext
                // is the plain length rounded up to the next multiple of 16.
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The layout is 4 ASCII bytes, then the 16-byte IV, then the ciphertext; a reader
                // takes the IV from bytes 4 to 19.
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("WUPK").Concat(aes.IV).Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// The settings as the updater reads them at its start.
        /// </summary>
        public UpdateConfig NewConfig()
        {
            // The static is set before UpdateConfig is built, so the config reads this
            // installation's WeldavikMain.ini rather than one left behind by an earlier test.
            WeldavikApp.WeldavikMainLocation = Path.Combine(IniDir, "WeldavikMain.ini");
            return new UpdateConfig(new InstalledFileSystem(), Mode.DownloadAndInstall);
        }

        /// <summary>
        /// The update list that the server sent, as the updater saves it in updates.xml.
        /// </summary>
        public void WriteUpdateList(params string[] idsComponentsAndVersions)
        {
            var updates = "";
            for (int i = 0; i < idsComponentsAndVersions.Length; i += 3)
            {
                string id = idsComponentsAndVersions[i];
                // The size comes from the local Updates copy when one exists, otherwise from the
                // server folder; if neither exists, FileInfo.Length throws.
                string package = File.Exists(Path.Combine(UpdateDir, id + ".upd")) ? Path.Combine(UpdateDir, id + ".upd") : Path.Combine(ServerDir, id + ".upd");
                // The link's port matches the constructor's default URL, and every entry is
                // written as English and unencrypted.
                updates += "<Update id=\"" + id + "\" fileSize=\"" + new FileInfo(package).Length + "\" link=\"http://127.0.0.1:1/" + id + ".upd\" critical=\"false\" " +
                    "encrypted=\"0\" component=\"" + idsComponentsAndVersions[i + 1] + "\" language=\"EN\" version=\"" + idsComponentsAndVersions[i + 2] +
                    "\" timestamp=\"2026-03-04 10:00:00\" />";
            }
            File.WriteAllText(Path.Combine(UpdateDir, "updates.xml"), "<?xml version=\"1.0\"?><Updates>" + updates + "</Updates>");
        }

        /// <summary>
        /// Builds and runs the updater on a UI thread of its own, as Program.Main does, until it exits.
        /// </summary>
        public UpdateClient Run(Mode mode, string patchPath = null, Action<UpdateClient> whileRunning = null)
        {
            // These statics outlive one run, so each Run resets them.
            WeldavikApp.ProcessName = "NoRunningHost";
            WeldavikApp.WeldavikMainLocation = Path.Combine(IniDir, "WeldavikMain.ini");
            WeldavikApp.WeldavikAppWindowHandle = IntPtr.Zero;
            // This clears the static list, so that a server marked unreachable by an earlier test
            // is tried again.
            Web.UnreachableServers.Clear();
            UpdateClient client = null;
            Exception error = null;
            var created = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    // The client is built on the new thread, so its form belongs to that thread's
                    // message loop.
                    client = new UpdateClient(new InstalledFileSystem { ExePath = ExePath }, mode) { PatchPath = patchPath, IsSilent = true };
                    // Signalled right after construction, so whileRunning receives a built client
                    // while Application.Run is still going.
                    created.Set();
                    // A client that chose DoNothing shows no form, and the thread simply ends.
                    if (client.CurrentMode != Mode.DoNothing)
                    {
                        Application.Run(client);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                // Signalled again on every path, so that an exception in the constructor can't
                // leave WaitOne blocked; setting an event that is already set does nothing.
                created.Set();
            });
            // Windows Forms needs a single-threaded apartment for its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            created.WaitOne();
            // The callback runs on the test thread, so anything touching controls must marshal to
            // the UI thread, as ClickWhenEnabled does.
            whileRunning?.Invoke(client);
            Assert.True(thread.Join(60000), "the updater did not finish");
            // An exception from the UI thread is only checked after the join, so it fails the test
            // here.
            Assert.Null(error);
            return client;
        }

        /// <summary>
        /// Starts the built WeldavikUpdate.exe with the arguments, answers the window with the title
        /// answerWindow as a user would (Return), and waits for the updater to end.
        /// </summary>
        public static void RunExe(string arguments, string answerWindow = null)
        {
            // The exe is run through mono with UseShellExecute off, so arguments go unchanged and
            // no shell is involved.
            var start = new ProcessStartInfo("mono", "\"" + UpdaterExe + "\" " + arguments) { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                if (answerWindow != null)
                {
                    // The ^ and $ make xdotool match the whole title. It waits for such a visible
                    // window, focuses it and presses Return.
                    Xdotool("search --sync --onlyvisible --name \"^" + answerWindow + "$\" windowfocus --sync key Return");
                }
                Assert.True(process.WaitForExit(60000), "WeldavikUpdate.exe did not finish");
            }
        }

        /// <summary>
        /// Works the windows as a user would, through xdotool; fails when it finds no window in 30 s.
        /// </summary>
        public static void Xdotool(string arguments)
        {
            // timeout ends xdotool after 30 s with a non-zero code, which the assert below turns
            // into a failure naming the arguments.
            using (var xdotool = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + arguments) { UseShellExecute = false }))
            {
                xdotool.WaitForExit();
                Assert.True(xdotool.ExitCode == 0, "xdotool " + arguments);
            }
        }

        public static void ClickWhenEnabled(UpdateClient client, string buttonName)
        {
            var button = Field<Button>(client, buttonName);
            // The form must have a handle before Invoke can be used, and the button must be
            // enabled and visible before a click has any effect.
            WaitFor(() => client.IsHandleCreated && button.Enabled && button.Visible);
            // PerformClick runs on the form's UI thread through Invoke, which waits until the
            // click handler returns.
            client.Invoke(new Action(button.PerformClick));
        }

        public static T Field<T>(object owner, string name)
        {
            // Only private instance fields declared on the object's own runtime type are found; an
            // unknown name makes GetField return null, and the call then throws.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 30 s; the condition is checked before the deadline, so
            // it can still succeed on the final poll.
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private static string FindInstallDir()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks upward from the test binaries. There is no stop at the root, so the build must
            // lie below a folder holding install/Bin/WeldavikUpdate.exe.
            while (!File.Exists(Path.Combine(folder.FullName, "install", "Bin", "WeldavikUpdate.exe")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "install");
        }

        /// <summary>
        /// The file system with the built updater as the running program, so that the updater finds
        /// its resources beside it.
        /// </summary>
        private class InstalledFileSystem : IFileSystem
        {
            private readonly FileSystem m_fileSystem = new FileSystem();
            public string ExePath = UpdaterExe;
            /// <summary>
            /// Only the executable path is replaced; all other calls go to the real FileSystem.
            /// </summary>
            public string GetApplicationExecutablePath() { return ExePath; }
            public string[] GetFiles(string folder) { return m_fileSystem.GetFiles(folder); }
            public void Copy(string source, string destination, bool overwrite) { m_fileSystem.Copy(source, destination, overwrite); }
            public void SaveXmlDocument(string path, XmlDocument document) { m_fileSystem.SaveXmlDocument(path, document); }
        }
    }
}
