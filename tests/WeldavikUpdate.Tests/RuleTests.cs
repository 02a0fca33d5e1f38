/*
 * Checks, one rule per test, the pieces the install jobs rely on: the ini reader and writer, the
 * counters in the CIP ini, the update configuration read from the version ini, installing a single
 * package with backups, the backup zip with its restore, and decrypting a file that was never
 * encrypted. Each test builds its own Installation in a using block, and the shared updater
 * collection keeps these tests from running in parallel with the server job tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ClrLib;
using weldavik.webupdate.client.entities;
using weldavik.webupdate.client.interfaces;
using Xunit;

namespace weldavik.webupdate.client.tests
{
    /// <summary>
    /// The rules that the install jobs rest on.
    /// </summary>
    [Collection("updater")]
    public class RuleTests
    {
        [Fact]
        public void IniFileTellsMissingSectionFromMissingKeyAndSavesOnDispose()
        {
            using (var installation = new Installation())
            {
                // Changes made through this IniFile reach the file only when the block disposes
                // it, which is why the checks on the written values come after the block.
                using (var ini = new IniFile(new FileSystem(), installation.VerIni))
                {
                    // A missing section throws, and the message names that section, so a
                    // maintainer can tell which lookup failed.
                    var missing = Assert.Throws<IniFile.IniFileEntryDoesNotExistException>(() => ini.sGetValue("Nowhere", "Key"));
                    Assert.Contains("Nowhere", missing.Message);
                    Assert.Throws<IniFile.IniFileEntryDoesNotExistException>(() => ini.GetValues("Nowhere"));
                    // A missing key in a present section gives null instead of throwing, and
                    // GetEntry gives null even when the whole section is missing.
                    Assert.Null(ini.sGetValue("Base", "Missing"));
                    Assert.Null(ini.GetEntry("Nowhere", "Key"));
                    // The overload with a default returns that default for a missing section
                    // instead of throwing.
                    Assert.Equal("x", ini.sGetValue("Nowhere", "Key", "x"));
                    // Writing null stores an empty value, which reads back as an empty string
                    // below.
                    ini.vWriteEntry("Base", "Product", null);
                    // With false as the last argument, adding a key that already exists keeps the
                    // old value, so Version still reads 20 afterwards.
                    ini.vAddEntry("Base", "Version", "99", false);
                    ini.vDeleteEntry("Base", "Elp_EN");
                }
                Assert.Equal("", installation.Ver("Base", "Product"));
                Assert.Equal("20", installation.Ver("Base", "Version"));
                Assert.Null(installation.Ver("Base", "Elp_EN"));
            }
        }

        /// <summary>
        /// Each counter adds one to whatever the CIP ini already holds, and a stored value that is
        /// not a number counts as zero.
        /// </summary>
        [Fact]
        public void CipIniCountsSuccessesAndCorruptPackagesFromWhatIsThere()
        {
            using (var installation = new Installation())
            {
                // The non-numeric Success value makes the two successes below end at 2, not fail.
                File.WriteAllText(installation.CipIni, "[WebUpdate]\nSuccess=abc\n");
                var cip = new WeldavikCipIniWrapper(new FileSystem(), installation.IniDir);

                // Starting an update records Started as True, and CorruptPackage, which has no
                // entry yet, goes from zero to 1.
                cip.UpdateWithUpdateStart();
                cip.UpdateWithSuccess();
                cip.UpdateWithSuccess();
                cip.UpdateWithCorruptPackage();

                Assert.Equal("True", installation.Cip("Started"));
                Assert.Equal("2", installation.Cip("Success"));
                Assert.Equal("1", installation.Cip("CorruptPackage"));
            }
        }

        /// <summary>
        /// An unknown update type string falls back to NORMAL, while client maps to CLIENT.
        /// </summary>
        [Theory]
        [InlineData("client", UpdateType.CLIENT)]
        [InlineData("bogus", UpdateType.NORMAL)]
        public void ConfigReadsComponentsFromBaseAndArdAndTheUpdateType(string updateType, UpdateType expected)
        {
            using (var installation = new Installation(updateType))
            {
                // The appended Elp_Ard value adds the component ELP_X1, which is listed after the
                // base components ELP and BLD.
                File.AppendAllText(installation.VerIni, "Elp_Ard=X1\n");

                var config = installation.NewConfig();

                Assert.Equal(expected, config.Type);
                Assert.Equal(new[] { "ELP", "BLD", "ELP_X1" }, config.Components);
                Assert.Equal(installation.AppDir, config.TargetDir);
                // The last update date is parsed from the Date entry in the version ini.
                Assert.Equal(new DateTime(2026, 1, 1), config.DateOfLastUpdate);
            }
        }

        [Fact]
        public void PackageInstallCopiesOnlyNewerAllowedSafeFilesAndBacksUpWhatItReplaces()
        {
            using (var installation = new Installation())
            {
                string docs = Path.Combine(installation.AppDir, "Docs");
                Directory.CreateDirectory(docs);
                File.WriteAllText(Path.Combine(docs, "older.txt"), "old");
                // A very old timestamp makes the packaged copy newer, so this file is replaced and
                // backed up first.
                File.SetLastWriteTime(Path.Combine(docs, "older.txt"), new DateTime(2000, 1, 1));
                File.WriteAllText(Path.Combine(docs, "newer.txt"), "mine");
                // A timestamp one day in the future keeps the local copy, because a packaged file
                // only replaces an older one.
                File.SetLastWriteTime(Path.Combine(docs, "newer.txt"), DateTime.Now.AddDays(1));
                string package = Path.Combine(installation.UpdateDir, "p.upd");
                // DOCS maps to the Docs folder under the application directory. The third entry's
                // name climbs out of its folder and must not be written anywhere. The fourth entry
                // is excluded for component Elp with language STD, and that exclusion must apply
                // to the ELP install below. The trailing arguments pair each archived file name
                // with its content.
                Installation.WritePackageWithEntries(package,
                    "<Entry><File>older.txt</File><Folder>DOCS</Folder></Entry>" +
                    "<Entry><File>newer.txt</File><Folder>DOCS</Folder></Entry>" +
                    "<Entry><File>../evil.txt</File><Folder>DOCS</Folder></Entry>" +
                    "<Entry><File>excluded.txt</File><Folder>DOCS</Folder><ExcludeComponentAndLanguages><Item>" +
                    "<Component>Elp</Component><Language>STD</Language></Item></ExcludeComponentAndLanguages></Entry>",
                    "older.txt", "new", "newer.txt", "packaged", "excluded.txt", "x");
                var client = new FakeClient(installation.NewConfig());
                var backup = new BackupHandler(new FileSystem(), new ZipSystem(), DateTime.Today);

                // Install writes into the configured target directory for component ELP and
                // registers each file it replaces with the backup handler before overwriting it.
                new ZipUpdate(client, package, client.Config.Localization).Install(client.Config.TargetDir, backup, "ELP");

                Assert.Equal("new", File.ReadAllText(Path.Combine(docs, "older.txt")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(docs, "newer.txt")));
                Assert.False(File.Exists(Path.Combine(docs, "excluded.txt")));
                Assert.False(File.Exists(Path.Combine(installation.AppDir, "evil.txt")));
                // Only the replaced file leaves a backup entry; skipped, excluded and kept files
                // leave none.
                Assert.Equal("older.txt", backup.Entries.Single().FileName);
                Assert.Equal("old", File.ReadAllText(Path.Combine(backup.PathToBackupFolder, "older.txt")));
            }
        }

        /// <summary>
        /// If the backup of a file fails, Install must throw InstallAbortedException before
        /// touching the file, so the old content stays and no backup entry is recorded.
        /// </summary>
        [Fact]
        public void PackageInstallReplacesNoFileThatCannotBeBackedUp()
        {
            using (var installation = new Installation())
            {
                string older = Path.Combine(installation.AppDir, "Docs", "older.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(older));
                File.WriteAllText(older, "old");
                File.SetLastWriteTime(older, new DateTime(2000, 1, 1));
                string package = Path.Combine(installation.UpdateDir, "p.upd");
                Installation.WritePackage(package, "older.txt", "new");
                var client = new FakeClient(installation.NewConfig());
                var backup = new BackupHandler(new FileSystem(), new ZipSystem(), DateTime.Today);
                // Removing the backup folder is what makes backing up fail here.
                Directory.Delete(backup.PathToBackupFolder);

                Assert.Throws<InstallAbortedException>(() => new ZipUpdate(client, package, client.Config.Localization).Install(client.Config.TargetDir, backup, "ELP"));

                Assert.Equal("old", File.ReadAllText(older));
                Assert.Empty(backup.Entries);
            }
        }

        [Fact]
        public void BackupZipAndRestoreKeepSameNamedFilesApart()
        {
            using (var installation = new Installation())
            {
                string sameName = Path.Combine(installation.AppDir, "WeldavikVer.ini");
                File.WriteAllText(sameName, "other");
                var backup = new BackupHandler(new FileSystem(), new ZipSystem(), DateTime.Today);
                backup.BackupFile(installation.VerIni);
                // A second file with the same name is stored under a 1_ prefix, and backing up the
                // same path again adds no third entry.
                backup.BackupFile(sameName);
                backup.BackupFile(sameName);
                var progress = new Progress();
                string zip = Path.Combine(installation.Root, "backup.zip");

                backup.GenerateBackupZip(progress, zip);

                using (var archive = ZipFile.OpenRead(zip))
                {
                    // content.xml comes last and records each file's original full path; its first
                    // Backup entry holds the version ini's path.
                    Assert.Equal(new[] { "WeldavikVer.ini", "1_WeldavikVer.ini", "content.xml" }, archive.Entries.Select(e => e.FullName));
                    var content = new XmlDocument();
                    content.Load(archive.GetEntry("content.xml").Open());
                    Assert.Equal(installation.VerIni, content["Backups"]["Backup"]["Path"].InnerText);
                }
                // Progress must end at 100 once the zip is written.
                Assert.Equal(100, progress.Values.Last());
                string settings = File.ReadAllText(installation.VerIni);
                File.WriteAllText(installation.VerIni, "changed");
                File.WriteAllText(sameName, "changed");
                // RestoreAll returns each file to its own path, so the two files with the same
                // name get their own content back.
                backup.RestoreAll();
                Assert.Equal(settings, File.ReadAllText(installation.VerIni));
                Assert.Equal("other", File.ReadAllText(sameName));
            }
        }

        /// <summary>
        /// A file without encryption comes out of vDecryptFile unchanged, whatever key is passed.
        /// </summary>
        [Fact]
        public void DecryptingAPlainFileLeavesItAsItIs()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "plain package");

            Crypt.vDecryptFile(path, "any key");

            Assert.Equal("plain package", File.ReadAllText(path));
            File.Delete(path);
        }

        /// <summary>
        /// Collects every value reported to it so the test can check the last one.
        /// </summary>
        private class Progress : IWeldavikProgress
        {
            public readonly List<int> Values = new List<int>();
            public int Value { set { Values.Add(value); } }
        }

        /// <summary>
        /// A client for ZipUpdate alone: it reports download-and-install mode, ignores status text
        /// and answers every message box with Cancel.
        /// </summary>
        private class FakeClient : UpdateClientInterface
        {
            public FakeClient(UpdateConfigInterface config) { Config = config; }
            public UpdateConfigInterface Config { get; private set; }
            public Mode CurrentMode { get { return Mode.DownloadAndInstall; } }
            public int WuOfWuId { get; set; }
            public void SetSubStatusMessage(string message) { }
            public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { return DialogResult.Cancel; }
        }
    }
}
