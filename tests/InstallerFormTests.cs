/*
 * xUnit tests that drive InstallerForm through its private controls, read by reflection: set the
 * game path box, press buttons with PerformClick, then read the log text and the files left on
 * disk. Each test instance gets its own temp folder, deleted in Dispose. Game builds a small game
 * tree there and OriginalRdb builds a root.rdb from header and block bytes. AssertInstalledFonts
 * rebuilds the exact bytes a patch should produce. The detection test writes a Steam key into
 * LocalMachine, which the static constructor moves into a folder the tests own.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FatalFrameIICZ.Tests
{
    public class InstallerFormTests : IDisposable
    {
        // The font placeholder's one entry, as the README gives it.
        private const uint FontId = 1;
        /// <summary>
        /// Written at offset 40 of each rdb block; the tests expect only a block with this value
        /// there and FontId at 36 to be rewritten.
        /// </summary>
        private const uint TKID_G1N = 2020461956;
        /// <summary>
        /// 21 bytes, 1 to 21; installing pads them with 11 zeros to 32 before appending the font.
        /// </summary>
        private static readonly byte[] Fdata = Enumerable.Range(1, 21).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Bytes 100 to 118 that follow the block's 48-byte header and must survive the patch
        /// unchanged.
        /// </summary>
        private static readonly byte[] Kept = Enumerable.Range(100, 19).Select(i => (byte)i).ToArray();

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string temp = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "ff2cz-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Runs before the first instance is built, so the variable is set before any test reaches
        /// Registry.
        /// </summary>
        static InstallerFormTests()
        {
            // Mono keeps the registry in files; the machine hive goes to a folder of the tests' own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ff2cz-registry"));
        }

        public void Dispose() => Directory.Delete(temp, true);

        [Fact]
        public void StartShowsTheFolderBoxButtonsProgressAndLog()
        {
            using var form = Shown();
            Assert.True(Field<TextBox>(form, "txtGamePath").Visible);
            // Order follows the form's Controls collection, so reordering the buttons there fails
            // this check.
            Assert.Equal(new[] { "...", "INSTALOVAT ČEŠTINU", "ODINSTALOVAT" },
                form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text));
            Assert.True(Field<ProgressBar>(form, "progressBar").Visible);
            Assert.True(Field<RichTextBox>(form, "txtLog").Visible);
        }

        [Fact]
        public void FindsTheGameFolderThroughSteamsRegistryKeyAndLibraries()
        {
            // Steam's own library lists a second library, whose app manifest names "FF2 Remake" as
            // its install folder; "FatalFrameII" is a second candidate found only by its name.
            var steam = Path.Combine(temp, "Steam");
            var common = Path.Combine(temp, "Library", "steamapps", "common");
            var manifestGame = Path.Combine(common, "FF2 Remake");
            var namedGame = Path.Combine(common, "FatalFrameII");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            Directory.CreateDirectory(Path.Combine(manifestGame, "fdata_package"));
            Directory.CreateDirectory(Path.Combine(namedGame, "archive"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{Path.Combine(temp, "Library")}\"\n\t}}\n}}\n");
            File.WriteAllText(Path.Combine(temp, "Library", "steamapps", "appmanifest_3920610.acf"),
                "\"AppState\"\n{\n\t\"installdir\"\t\t\"FF2 Remake\"\n}\n");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valve\Steam"))
                key.SetValue("InstallPath", steam);
            try
            {
                // Detection runs in the constructor, so each call sees the current folders: the
                // manifest's folder first, then the named one once that is gone, and empty text
                // when neither exists.
                Assert.Equal(manifestGame, DetectedPath());
                Directory.Delete(manifestGame, true);
                Assert.Equal(namedGame, DetectedPath());
                Directory.Delete(namedGame, true);
                Assert.Equal("", DetectedPath());
            }
            finally
            {
                // In finally so a failed assert still leaves no Steam key for later runs.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valve");
            }
        }

        [Fact]
        public void BrowseFillsTheBoxWithTheChosenFolderAndCancelLeavesIt()
        {
            using var form = Shown(temp);
            var chosen = Directory.CreateDirectory(Path.Combine(temp, "chosen")).FullName;
            // Armed before the click, because the click returns only once the dialog closes;
            // Cancel must keep the path typed earlier.
            AnswerFolderDialog(chosen, "Cancel");
            Field<Button>(form, "btnBrowse").PerformClick();
            Assert.Equal(temp, Field<TextBox>(form, "txtGamePath").Text);
            AnswerFolderDialog(chosen, "OK");
            Field<Button>(form, "btnBrowse").PerformClick();
            Assert.Equal(chosen, Field<TextBox>(form, "txtGamePath").Text);
        }

        [Fact]
        public void InstallBacksUpTheTextsAndWritesTheEmbeddedOnes()
        {
            var game = Game(fonts: false);
            using var form = Shown(game);
            var log = Click(form, "btnInstall");
            // The raw .enc resource equals what lands on disk because Decrypt returns its input
            // unchanged.
            Assert.Equal(Resource("archive_06.lnk.enc"), File.ReadAllBytes(Path.Combine(game, "archive", "archive_06.lnk")));
            Assert.Equal(Resource("load_inf_06.bin.enc"), File.ReadAllBytes(Path.Combine(game, "archive", "load_inf_06.bin")));
            AssertOriginalTexts(Path.Combine(game, "_czbackup"));
            Assert.Contains("Složka 'fdata_package' nenalezena, fonty přeskočeny.", log);
            Assert.DoesNotContain("České fonty s diakritikou nainstalovány.", log);
            Assert.Contains("=== INSTALACE DOKONČENA ===", log);
            // A finished install leaves the bar at its maximum.
            Assert.Equal(Field<ProgressBar>(form, "progressBar").Maximum, Field<ProgressBar>(form, "progressBar").Value);

            Directory.CreateDirectory(Path.Combine(game, "fdata_package"));
            // With an empty fdata_package the install reaches the font step and stops at the
            // missing fdata file.
            log = Click(form, "btnInstall");
            Assert.Contains("0x8baaa1ce.fdata nenalezen, fonty přeskočeny.", log);
            Assert.DoesNotContain("České fonty s diakritikou nainstalovány.", log);
        }

        [Fact]
        public void InstallAppendsTheFontsAndRewritesOnlyTheMatchingBlock()
        {
            var game = Game();
            using var form = Shown(game);
            var log = Click(form, "btnInstall");
            AssertInstalledFonts(game);
            Assert.Equal(Fdata, File.ReadAllBytes(Path.Combine(game, "fdata_package", "0x8baaa1ce.fdata.original")));
            Assert.Equal(OriginalRdb(), File.ReadAllBytes(Path.Combine(game, "fdata_package", "root.rdb.original")));
            Assert.Contains("1 fontů aktualizováno v RDB", log);
            Assert.Contains("České fonty s diakritikou nainstalovány.", log);
        }

        [Fact]
        public void SecondInstallKeepsTheFirstBackupsAndBuildsFromThem()
        {
            var game = Game();
            using var form = Shown(game);
            Click(form, "btnInstall");
            var log = Click(form, "btnInstall");
            // The backups from the first run are kept, so none are copied; AssertInstalledFonts
            // still sees the font appended once, so the second patch starts from the .original
            // copies.
            Assert.Contains("Zálohováno 0 souborů", log);
            AssertOriginalTexts(Path.Combine(game, "_czbackup"));
            AssertInstalledFonts(game);
        }

        [Fact]
        public void InvalidFolderOrMissingArchiveTouchesNothing()
        {
            using var form = Shown(temp);
            Assert.Contains("[CHYBA] Složka hry nenalezena!", Click(form, "btnUninstall"));
            Assert.Contains("Vyber hlavní složku hry pomocí \"...\"", Click(form, "btnInstall"));

            Directory.CreateDirectory(Path.Combine(temp, "fdata_package"));
            Assert.Contains("[CHYBA] Složka 'archive' nenalezena!", Click(form, "btnInstall"));
            // After the archive check fails, no backup folder or .original file is created.
            Assert.Equal(new[] { Path.Combine(temp, "fdata_package") }, Directory.GetFileSystemEntries(temp));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(temp, "fdata_package")));
        }

        [Fact]
        public void UninstallRestoresTheOriginals()
        {
            var game = Game();
            using var form = Shown(game);
            Click(form, "btnInstall");
            var log = Click(form, "btnUninstall");
            AssertOriginalTexts(Path.Combine(game, "archive"));
            Assert.False(Directory.Exists(Path.Combine(game, "_czbackup")));
            Assert.Equal(Fdata, File.ReadAllBytes(Path.Combine(game, "fdata_package", "0x8baaa1ce.fdata")));
            Assert.Equal(OriginalRdb(), File.ReadAllBytes(Path.Combine(game, "fdata_package", "root.rdb")));
            // Uninstall restores root.rdb from this copy but keeps the copy.
            Assert.True(File.Exists(Path.Combine(game, "fdata_package", "root.rdb.original")));
            Assert.Contains("=== ODINSTALACE DOKONČENA ===", log);
        }

        [Fact]
        public void UninstallWithoutBackupsOnlyLogsItsInfoLine()
        {
            var game = Game();
            using var form = Shown(game);
            Assert.Contains("[INFO] Zálohy nenalezeny.", Click(form, "btnUninstall"));
            AssertOriginalTexts(Path.Combine(game, "archive"));
            Assert.Equal(OriginalRdb(), File.ReadAllBytes(Path.Combine(game, "fdata_package", "root.rdb")));
        }

        /// <summary>
        /// A renamed field makes GetField return null, so the test fails with a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(InstallerForm form, string name) =>
            (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

        private static InstallerForm Shown(string? gamePath = null)
        {
            var form = new InstallerForm();
            // Shown so Visible reports true, since a control on a hidden form reports false; a
            // path set afterwards replaces the detected one.
            form.Show();
            if (gamePath != null) Field<TextBox>(form, "txtGamePath").Text = gamePath;
            return form;
        }

        private static string DetectedPath()
        {
            // Never shown, so the text comes from the constructor alone.
            using var form = new InstallerForm();
            return Field<TextBox>(form, "txtGamePath").Text;
        }

        private static string Click(InstallerForm form, string button)
        {
            Field<Button>(form, button).PerformClick();
            // Returns the log's full text after the click, not only the lines this click added.
            return Field<RichTextBox>(form, "txtLog").Text;
        }

        /// <summary>
        /// Under Mono the folder dialog is a form of its own. Once it is open, this opens its tree
        /// down to the folder, through "My Computer" and the folders that lead to it, selects the
        /// folder's node and presses the named button.
        /// </summary>
        private static void AnswerFolderDialog(string folder, string button)
        {
            // Polls every 100 ms until a form other than the installer is open; ticks before that
            // return and wait.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is InstallerForm));
                if (dialog == null) return;
                // Disposed first so no later tick can answer the dialog twice.
                timer.Dispose();
                var tree = dialog.Controls.OfType<TreeView>().Single();
                tree.SelectedNode = FolderNode(tree.Nodes[0].Nodes, folder);
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// Depth-first search on the dialog's node paths, read through a RealPath property by
        /// reflection. It expands only "MyComputer:" nodes and the ancestors of the folder, since
        /// expanding fills in their children. TrimEnd keeps "/" from becoming "//": for
        /// /tmp/x/chosen, "/" gives prefix "/" and "/tmp" gives "/tmp/", while "/tmpx" gives
        /// "/tmpx/" and is skipped. Returns null when nothing matches.
        /// </summary>
        private static TreeNode? FolderNode(TreeNodeCollection nodes, string folder)
        {
            foreach (TreeNode node in nodes)
            {
                var path = (string)node.GetType().GetProperty("RealPath")!.GetValue(node);
                if (path == folder) return node;
                if (path.StartsWith("MyComputer:") || folder.StartsWith(path.TrimEnd('/') + "/"))
                {
                    node.Expand();
                    var found = FolderNode(node.Nodes, folder);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private static byte[] Resource(string name)
        {
            var assembly = typeof(InstallerForm).Assembly;
            using var stream = assembly.GetManifestResourceStream(
                assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + name)))!;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static byte[] FontData()
        {
            // Same gzip step as DecompressGZip, without Decrypt since that returns its input.
            using var gzip = new GZipStream(new MemoryStream(Resource("font_patch.bin.gz.enc")), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gzip.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// archive/ with both text files, and fdata_package/ with an fdata file whose length is no
        /// multiple of 16 and a root.rdb.
        /// </summary>
        private string Game(bool fonts = true)
        {
            // Always temp/game, so one test can build only one game tree.
            var game = Path.Combine(temp, "game");
            Directory.CreateDirectory(Path.Combine(game, "archive"));
            File.WriteAllText(Path.Combine(game, "archive", "archive_06.lnk"), "original link");
            File.WriteAllText(Path.Combine(game, "archive", "load_inf_06.bin"), "original info");
            if (fonts)
            {
                Directory.CreateDirectory(Path.Combine(game, "fdata_package"));
                File.WriteAllBytes(Path.Combine(game, "fdata_package", "0x8baaa1ce.fdata"), Fdata);
                File.WriteAllBytes(Path.Combine(game, "fdata_package", "root.rdb"), OriginalRdb());
            }
            return game;
        }

        private static void AssertOriginalTexts(string folder)
        {
            Assert.Equal("original link", File.ReadAllText(Path.Combine(folder, "archive_06.lnk")));
            Assert.Equal("original info", File.ReadAllText(Path.Combine(folder, "load_inf_06.bin")));
        }

        /// <summary>
        /// A 32-byte header; the block to patch (size 80: 19 kept bytes, then 13 content bytes);
        /// one of size 61 (padded to 64) whose id is not in the repack info; one with the id but
        /// another field at 40; then a tail that is no block.
        /// </summary>
        private static byte[] OriginalRdb() => Bytes(w =>
        {
            w.Write(Enumerable.Range(0, 32).Select(i => (byte)i).ToArray());
            // Block header 48 bytes plus 19 kept and 13 zero bytes makes exactly 80, the size
            // written.
            Block(w, 80, FontId, TKID_G1N, Kept.Concat(new byte[13]).ToArray());
            // 48 + 16 = 64 bytes written although the size field says 61.
            Block(w, 61, FontId + 1, TKID_G1N, Enumerable.Repeat((byte)7, 16).ToArray());
            Block(w, 61, FontId, TKID_G1N + 1, Enumerable.Repeat((byte)8, 16).ToArray());
            w.Write(Encoding.ASCII.GetBytes("TAIL!"));
        });

        private static void Block(BinaryWriter w, ulong size, uint id, uint field40, byte[] rest)
        {
            w.Write(Encoding.ASCII.GetBytes("IDRK0000"));
            w.Write(size);
            w.Write(0x0DUL);
            w.Write(0x77UL);
            w.Write(0xAABBCCDDu);
            w.Write(id);
            w.Write(field40);
            w.Write(5u);
            w.Write(rest);
        }

        private static void AssertInstalledFonts(string game)
        {
            var font = FontData();
            // The original fdata file, zero padding to 32 bytes, then the font data.
            Assert.Equal(Fdata.Concat(new byte[11]).Concat(font),
                File.ReadAllBytes(Path.Combine(game, "fdata_package", "0x8baaa1ce.fdata")));
            var original = OriginalRdb();
            var patchedBlock = Bytes(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("IDRK0000"));
                w.Write(80UL);
                w.Write(0x0DUL);
                // The 0x77 at offset 24 is replaced by the ulong at offset 24 of the font data.
                w.Write(BitConverter.ToUInt64(font, 24));
                w.Write(0xAABBCCDDu);
                w.Write(FontId);
                w.Write(TKID_G1N);
                // Replaces the 5 that Block writes at offset 44.
                w.Write(0x00020000u);
                w.Write(Kept);
                w.Write((ushort)0x0401);
                // Offset of the font in the patched fdata file: 21 bytes padded to 32; the next
                // value is the font's length.
                w.Write(32u);
                w.Write((uint)font.Length);
                w.Write((ushort)2370);
                w.Write((byte)0);
            });
            // 32 header bytes plus the 80-byte block end at 112; the other two blocks and the tail
            // must stay byte for byte.
            Assert.Equal(original.Take(32).Concat(patchedBlock).Concat(original.Skip(112)),
                File.ReadAllBytes(Path.Combine(game, "fdata_package", "root.rdb")));
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }
    }
}
