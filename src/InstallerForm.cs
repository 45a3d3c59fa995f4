/*
 * Windows Forms installer that writes a translation into a game folder and can undo it. The
 * constructor builds a fixed dark-themed layout, then fills in the game path from Steam's registry
 * entry, its library list and the app manifest, falling back to fixed drive paths. Install reads
 * encrypted embedded resources and passes them to CryptoHelper. It backs up the originals and
 * overwrites two archive files. When font resources and the package folder exist, it rebuilds the
 * fdata package from its backup with font data appended, and rewrites matching index blocks in
 * root.rdb. Uninstall copies the backups back. All work runs on the UI thread, and Log pumps
 * messages so the window keeps redrawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FatalFrameIICZ
{
    internal class InstallerForm : Form
    {
        /// <summary>
        /// The two archive files that get replaced. The same names plus ".enc" are looked up as
        /// embedded resources, and the same names are used for the copies in the backup folder.
        /// </summary>
        private static readonly string[] PakFiles = new[] { "archive_06.lnk", "load_inf_06.bin" };
        private const string TargetSubPath = "archive";
        /// <summary>
        /// Created directly under the game folder. It holds the first-seen originals of the archive
        /// files until Uninstall restores and deletes them.
        /// </summary>
        private const string BackupFolder = "_czbackup";
        /// <summary>
        /// Used to build the Steam manifest file name, appmanifest_&lt;id&gt;.acf, inside each
        /// library's steamapps folder.
        /// </summary>
        private const string SteamAppId = "3920610";
        private const string SteamFolderName = "FatalFrameII";
        private const string FdataSubPath = "fdata_package";
        private const string FdataFileName = "0x8baaa1ce.fdata";
        private const string RdbFileName = "root.rdb";
        /// <summary>
        /// Compared with the 32-bit field at offset 40 of each IDRK block, and written back into
        /// that field in patched blocks. Only blocks carrying this value are candidates for
        /// patching.
        /// </summary>
        private const uint TKID_G1N = 2020461956;
        /// <summary>
        /// Written as a 16-bit value near the end of every replacement block built in InstallFonts.
        /// </summary>
        private const int ORIG_FDATA_INDEX = 2370;

        /// <summary>
        /// A folder counts as the game folder if either of these subfolders exists. Install still
        /// checks for the archive folder separately, because only one of them is required here.
        /// </summary>
        private static readonly string[] PossibleValidationPaths = new[]
        {
            TargetSubPath,
            FdataSubPath
        };

        private TextBox txtGamePath;
        private Button btnBrowse;
        private Button btnInstall;
        private Button btnUninstall;
        private RichTextBox txtLog;
        private ProgressBar progressBar;

        /// <summary>
        /// Lays out the controls top to bottom. The running y coordinate moves past each block by
        /// that block's height plus a small gap, so inserting a block means shifting every later
        /// offset.
        /// </summary>
        public InstallerForm()
        {
            Text = "Fatal Frame II: Crimson Butterfly REMAKE – Český Překlad by Eldetor";
            Size = new Size(620, 720);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(10, 5, 15);

            // Vertical cursor for the next block of controls. Each later "y +=" moves it below
            // what was just placed.
            int y = 10;

            // === HEADER ===
            var headerPanel = new Panel
            {
                Location = new Point(0, y),
                Size = new Size(620, 50),
                BackColor = Color.FromArgb(15, 8, 22)
            };
            Controls.Add(headerPanel);

            var lblTitle = new Label
            {
                Text = "Český Překlad | Crimson Butterfly REMAKE",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 50, 50),
                AutoSize = true,
                Location = new Point(125, 4)
            };
            headerPanel.Controls.Add(lblTitle);

            var lblSubtitle = new Label
            {
                Text = "Fanouškovská lokalizace | AI překlad | Autor: Eldetor",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(100, 40, 40),
                AutoSize = true,
                Location = new Point(155, 28)
            };
            headerPanel.Controls.Add(lblSubtitle);

            y += 55;

            // === DISCLAIMERS ===
            var disclaimerPanel = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(565, 78),
                BackColor = Color.FromArgb(18, 10, 25),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(disclaimerPanel);

            var lblLegalTitle = new Label
            {
                Text = "PRÁVNÍ UPOZORNĚNÍ",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 50, 50),
                AutoSize = true,
                Location = new Point(8, 5)
            };
            disclaimerPanel.Controls.Add(lblLegalTitle);

            var lblLegal = new Label
            {
                Text = "Neoficiální fanouškovská modifikace poskytovaná zdarma. AI překlad.\n" +
                       "Není propojen se společností Koei Tecmo / Team Fatal Frame.\n" +
                       "Fatal Frame II a všechny související značky jsou majetkem vlastníků.\n" +
                       "Používání této modifikace je ZCELA na vlastní riziko.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(90, 70, 100),
                AutoSize = false,
                Size = new Size(549, 58),
                Location = new Point(8, 20)
            };
            disclaimerPanel.Controls.Add(lblLegal);

            y += 85;

            // First-launch warning
            var firstLaunchPanel = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(565, 58),
                BackColor = Color.FromArgb(30, 15, 10),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(firstLaunchPanel);

            var lblFirstLaunch = new Label
            {
                Text = "⚠ DŮLEŽITÉ – První spuštění",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 160, 40),
                AutoSize = true,
                Location = new Point(8, 5)
            };
            firstLaunchPanel.Controls.Add(lblFirstLaunch);

            var lblFirstLaunchInfo = new Label
            {
                Text = "Při prvním spuštění je hra v JAPONŠTINĚ. Je potřeba se proklikat\n" +
                       "do nastavení a změnit jazyk – až poté se aktivuje čeština.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(180, 130, 40),
                AutoSize = false,
                Size = new Size(549, 35),
                Location = new Point(8, 22)
            };
            firstLaunchPanel.Controls.Add(lblFirstLaunchInfo);

            y += 65;

            // === FOLDER PATH ===
            var lblFolder = new Label
            {
                Text = "Složka s hrou (hlavní složka FatalFrameII):",
                ForeColor = Color.FromArgb(150, 100, 120),
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lblFolder);

            y += 23;

            // The only input the install and uninstall handlers read. They trim it and validate it
            // on every click, so a path typed or pasted by hand works the same as one that was
            // detected.
            txtGamePath = new TextBox
            {
                Location = new Point(20, y),
                Size = new Size(460, 25),
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(18, 10, 25),
                ForeColor = Color.FromArgb(180, 130, 150),
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(txtGamePath);

            btnBrowse = new Button
            {
                Text = "...",
                Location = new Point(488, y - 1),
                Size = new Size(40, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 18, 40),
                ForeColor = Color.FromArgb(180, 130, 150)
            };
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            y += 35;

            // === BUTTONS ===
            btnInstall = new Button
            {
                Text = "INSTALOVAT ČEŠTINU",
                Location = new Point(20, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(150, 30, 30),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            btnUninstall = new Button
            {
                Text = "ODINSTALOVAT",
                Location = new Point(275, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 18, 40),
                ForeColor = Color.FromArgb(180, 130, 150),
                Font = new Font("Segoe UI", 10f)
            };
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);

            y += 52;

            // === PROGRESS ===
            progressBar = new ProgressBar
            {
                Location = new Point(20, y),
                Size = new Size(565, 20),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);

            y += 28;

            // === LOG ===
            txtLog = new RichTextBox
            {
                Location = new Point(20, y),
                Size = new Size(565, 165),
                ReadOnly = true,
                BackColor = Color.FromArgb(6, 3, 10),
                ForeColor = Color.FromArgb(140, 100, 120),
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);

            y += 173;

            var lblCredits = new Label
            {
                Text = "Rudý motýl... teď i česky.",
                ForeColor = Color.FromArgb(180, 50, 50),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lblCredits);

            var lblVersion = new Label
            {
                Text = "v2.0 | by Eldetor | 2026",
                ForeColor = Color.FromArgb(35, 20, 45),
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                Location = new Point(470, y + 2)
            };
            Controls.Add(lblVersion);

            // Auto-detect
            AutoDetectGamePath();
        }

        /// <summary>
        /// Moves the selection to the end first, so the colour applies only to the text being
        /// appended. DoEvents then repaints the window and handles pending input, because install
        /// and uninstall run on the UI thread and would otherwise freeze the form until they
        /// finish.
        /// </summary>
        private void Log(string msg, Color color)
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color;
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            Application.DoEvents();
        }

        private void Log(string msg) => Log(msg, Color.FromArgb(140, 100, 120));

        /// <summary>
        /// Tries candidates in a fixed order and keeps the first one ValidateGamePath accepts. For
        /// each Steam library it tries the manifest's installdir, then the fixed folder name. Only
        /// after all libraries have failed does it try 4 drives × 3 subfolders, 12 guesses in
        /// total.
        /// </summary>
        private void AutoDetectGamePath()
        {
            var libPaths = GetSteamLibraryPaths();
            foreach (var libPath in libPaths)
            {
                // Read app manifest
                var manifestPath = Path.Combine(libPath, "steamapps", $"appmanifest_{SteamAppId}.acf");
                if (File.Exists(manifestPath))
                {
                    var installDir = ReadManifestInstallDir(manifestPath);
                    if (installDir != null)
                    {
                        // The manifest names the folder under steamapps\common. A library that
                        // lists the app but has no such folder falls through to the fixed-name
                        // attempt below.
                        var candidate = Path.Combine(libPath, "steamapps", "common", installDir);
                        if (ValidateGamePath(candidate))
                        {
                            txtGamePath.Text = candidate;
                            return;
                        }
                    }
                }

                // Try common/FatalFrameII directly
                var candidate2 = Path.Combine(libPath, "steamapps", "common", SteamFolderName);
                if (ValidateGamePath(candidate2))
                {
                    txtGamePath.Text = candidate2;
                    return;
                }
            }

            // Fallback: try common drive letters
            foreach (var drive in new[] { "C", "D", "E", "F" })
            {
                foreach (var subPath in new[] { @"Program Files (x86)\Steam", "SteamLibrary", "Steam" })
                {
                    var path = $@"{drive}:\{subPath}\steamapps\common\{SteamFolderName}";
                    if (ValidateGamePath(path))
                    {
                        txtGamePath.Text = path;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first quoted value that follows "installdir" in the manifest text. It
        /// returns null when there is no match or the file cannot be read, since any exception is
        /// swallowed.
        /// </summary>
        private string? ReadManifestInstallDir(string manifestPath)
        {
            try
            {
                var content = File.ReadAllText(manifestPath);
                // Parse: "installdir" "FatalFrameII"
                var match = Regex.Match(content, @"""installdir""\s+""([^""]+)""");
                if (match.Success)
                    return match.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Starts with Steam's own install path from the registry, trying the 32-bit view key first
        /// and then the plain key. It then adds every quoted "path" value from libraryfolders.vdf.
        /// Any failure returns whatever has been collected so far, possibly an empty array. The
        /// list can contain duplicates, which only means a folder gets checked twice.
        /// </summary>
        private string[] GetSteamLibraryPaths()
        {
            var paths = new List<string>();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                             ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
                if (key != null)
                {
                    var steamPath = key.GetValue("InstallPath") as string;
                    if (steamPath != null)
                    {
                        paths.Add(steamPath);
                        var libFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                        if (File.Exists(libFile))
                        {
                            var content = File.ReadAllText(libFile);
                            var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""");
                            foreach (Match m in matches)
                                paths.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                        }
                    }
                }
            }
            catch { }
            return paths.ToArray();
        }

        /// <summary>
        /// Replaces the path box only when the user confirms the dialog. Cancelling leaves the
        /// current text as it was.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog();
            dlg.Description = "Vyber hlavní složku hry Fatal Frame II";
            if (dlg.ShowDialog() == DialogResult.OK)
                txtGamePath.Text = dlg.SelectedPath;
        }

        private bool ValidateGamePath(string gamePath)
        {
            foreach (var sub in PossibleValidationPaths)
            {
                if (Directory.Exists(Path.Combine(gamePath, sub)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the exact name first, then the first listed resource whose name ends in "." plus
        /// the name. Embedded resources usually carry a namespace or folder prefix, so "x.enc"
        /// matches "Some.Prefix.x.enc". The caller owns the returned stream.
        /// </summary>
        private Stream? GetResource(Assembly assembly, string name)
        {
            var stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                foreach (var resName in assembly.GetManifestResourceNames())
                {
                    if (resName == name || resName.EndsWith("." + name))
                    {
                        stream = assembly.GetManifestResourceStream(resName);
                        break;
                    }
                }
            }
            return stream;
        }

        /// <summary>
        /// Only checks that the resource exists. It opens the stream and disposes of it right away,
        /// without reading it.
        /// </summary>
        private bool HasResource(Assembly assembly, string name)
        {
            var stream = GetResource(assembly, name);
            if (stream != null) { stream.Dispose(); return true; }
            return false;
        }

        /// <summary>
        /// Returns the whole resource as a new array, or null if it is absent. The stream is
        /// disposed when the method returns.
        /// </summary>
        private byte[]? ReadResource(Assembly assembly, string name)
        {
            using var stream = GetResource(assembly, name);
            if (stream == null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// A failed validation logs without clearing the earlier log. Both buttons are disabled
        /// during the run because Log calls DoEvents, which could otherwise let a second click
        /// start a nested install or uninstall. Exceptions are logged rather than rethrown, so
        /// files written before the failure stay as they are, and the buttons are always re-enabled
        /// afterwards.
        /// </summary>
        private void BtnInstall_Click(object sender, EventArgs e)
        {
            var gamePath = txtGamePath.Text.Trim();

            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka hry nenalezena!", Color.Red);
                Log("Vyber hlavní složku hry pomocí \"...\"", Color.Yellow);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                Install(gamePath);
            }
            catch (Exception ex)
            {
                Log($"[CHYBA] {ex.Message}", Color.Red);
            }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Fixed order: decrypt everything, back up, write the text files, then do the fonts. Every
        /// text resource is read and decrypted before any game file is touched, so a missing
        /// resource aborts with the folder unchanged. Progress advances 10 per step up to
        /// totalSteps × 10.
        /// </summary>
        private void Install(string gamePath)
        {
            Log("=== INSTALACE ČESKÉHO PŘEKLADU ===", Color.FromArgb(180, 50, 50));
            Log("");

            var assembly = Assembly.GetExecutingAssembly();
            var targetDir = Path.Combine(gamePath, TargetSubPath);
            var fdataDir = Path.Combine(gamePath, FdataSubPath);

            if (!Directory.Exists(targetDir))
            {
                Log("[CHYBA] Složka 'archive' nenalezena!", Color.Red);
                return;
            }

            // Fonts need both resources. If either one is missing, the run has 3 steps and the
            // font branch is skipped entirely.
            bool hasFonts = HasResource(assembly, "font_patch.bin.gz.enc") &&
                            HasResource(assembly, "repack_info.bin.enc");

            int totalSteps = hasFonts ? 5 : 3;

            // Decrypt text/LINK data
            Log($"[1/{totalSteps}] Načítám a dešifruju textová data...", Color.White);
            var decryptedFiles = new Dictionary<string, byte[]>();
            foreach (var pakFile in PakFiles)
            {
                var encData = ReadResource(assembly, pakFile + ".enc");
                if (encData == null)
                {
                    Log($"[CHYBA] Embedded data nenalezena: {pakFile}", Color.Red);
                    Log("Instalátor je poškozený, stáhni ho znovu.", Color.Yellow);
                    return;
                }
                decryptedFiles[pakFile] = CryptoHelper.Decrypt(encData);
            }
            Log($"  Dešifrováno: {PakFiles.Length} soubory", Color.FromArgb(180, 50, 50));
            // The maximum is set only after decryption succeeds. With fonts, 5 steps give a range
            // of 0–50, and without them 3 steps give 0–30. The values set later never exceed it.
            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 10;

            // Backup
            Log($"[2/{totalSteps}] Zálohuji originální textové soubory...", Color.White);
            var backupDir = Path.Combine(gamePath, BackupFolder);
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);

            int backedUp = 0;
            foreach (var pakFile in PakFiles)
            {
                var targetPath = Path.Combine(targetDir, pakFile);
                var backupPath = Path.Combine(backupDir, pakFile);
                // A backup is made only when none exists yet. After a second install, the backup
                // still holds the original file rather than the already translated one.
                if (File.Exists(targetPath) && !File.Exists(backupPath))
                {
                    File.Copy(targetPath, backupPath);
                    backedUp++;
                }
            }
            Log($"  Zálohováno {backedUp} souborů", Color.Gray);
            progressBar.Value = 20;

            // Write text data
            Log($"[3/{totalSteps}] Zapisuji české texty...", Color.White);
            foreach (var pakFile in PakFiles)
            {
                var targetPath = Path.Combine(targetDir, pakFile);
                // Overwrites the live archive files with the decrypted bytes stored earlier in
                // decryptedFiles.
                File.WriteAllBytes(targetPath, decryptedFiles[pakFile]);
            }
            Log($"  Zapsáno: {PakFiles.Length} soubory", Color.FromArgb(180, 50, 50));
            progressBar.Value = 30;

            // Font patching
            if (hasFonts && Directory.Exists(fdataDir))
            {
                Log($"[4/{totalSteps}] Dešifruju a dekomprimuji fontová data...", Color.White);

                var fontEnc = ReadResource(assembly, "font_patch.bin.gz.enc")!;
                var repackInfoEnc = ReadResource(assembly, "repack_info.bin.enc")!;

                var fontGz = CryptoHelper.Decrypt(fontEnc);
                fontEnc = null; // free GC memory before extracting repack info

                Log("  Dešifrováno, dekomprimuji...", Color.Gray);
                var fontDecompressed = CryptoHelper.DecompressGZip(fontGz);
                fontGz = null; // free GC memory before next decrypt

                // The font patch must be decompressed before InstallFonts, which treats it as raw
                // bytes indexed by the repack offsets.
                var repackInfo = CryptoHelper.Decrypt(repackInfoEnc);

                float fontMB = fontDecompressed.Length / 1048576f;
                Log($"  Fontová data: {fontMB:F0} MB", Color.FromArgb(180, 50, 50));
                progressBar.Value = 40;

                Log($"[5/{totalSteps}] Instaluji české fonty...", Color.White);
                InstallFonts(fdataDir, fontDecompressed, repackInfo);
                progressBar.Value = 50;
            }
            else if (hasFonts && !Directory.Exists(fdataDir))
            {
                Log("[VAROVÁNÍ] Složka 'fdata_package' nenalezena, fonty přeskočeny.", Color.Yellow);
            }

            // Fills the bar even when the font step was skipped, because the maximum already
            // counted those steps.
            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== INSTALACE DOKONČENA ===", Color.Lime);
            Log("", Color.White);
            Log("Český překlad byl úspěšně nainstalován!", Color.FromArgb(180, 130, 150));
            // Only when the font step ran: it is skipped without fdata_package or the fdata file.
            if (hasFonts && File.Exists(Path.Combine(fdataDir, FdataFileName)))
                Log("České fonty s diakritikou nainstalovány.", Color.FromArgb(180, 130, 150));
            Log("", Color.White);
            Log("⚠ Při prvním spuštění je hra v JAPONŠTINĚ.", Color.FromArgb(220, 160, 40));
            Log("  Proklikej se do nastavení a změň jazyk.", Color.FromArgb(220, 160, 40));
        }

        /// <summary>
        /// Rebuilds both package files from their ".original" backups on every run. Installing
        /// again rewrites the same result instead of appending the fonts a second time. The repack
        /// info gives each font's id plus its offset and length inside fontPatchData. Offsets are
        /// shifted by the padded original size to get absolute positions in the new fdata file, and
        /// root.rdb blocks with matching ids point to them.
        /// </summary>
        private void InstallFonts(string fdataDir, byte[] fontPatchData, byte[] repackInfoData)
        {
            var fdataPath = Path.Combine(fdataDir, FdataFileName);
            var fdataBackup = fdataPath + ".original";
            var rdbPath = Path.Combine(fdataDir, RdbFileName);
            var rdbBackup = rdbPath + ".original";

            if (!File.Exists(fdataPath))
            {
                Log("  [VAROVÁNÍ] 0x8baaa1ce.fdata nenalezen, fonty přeskočeny.", Color.Yellow);
                return;
            }

            // Parse repack info: count(uint32) + count * 3 x uint32
            int count = BitConverter.ToInt32(repackInfoData, 0);
            var fontEntries = new uint[count][];
            for (int i = 0; i < count; i++)
            {
                uint id = BitConverter.ToUInt32(repackInfoData, 4 + i * 12);
                uint offset = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 4);
                uint length = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 8);
                fontEntries[i] = new[] { id, offset, length };
            }
            Log($"  Fontů k instalaci: {count}", Color.Gray);

            // Backup originals
            if (!File.Exists(fdataBackup))
            {
                Log("  Zálohuji 0x8baaa1ce.fdata...", Color.Gray);
                Application.DoEvents();
                File.Copy(fdataPath, fdataBackup);
            }
            else
            {
                Log("  Záloha 0x8baaa1ce.fdata již existuje", Color.Gray);
            }

            // This check expects root.rdb to exist, because it is copied without testing for it
            // first. The rewrite below reads only the backup.
            if (!File.Exists(rdbBackup))
            {
                File.Copy(rdbPath, rdbBackup);
                Log("  Záloha root.rdb vytvořena", Color.Gray);
            }
            else
            {
                Log("  Záloha root.rdb již existuje", Color.Gray);
            }

            // Step 1: Append font data to 0x8baaa1ce.fdata
            long origSize = new FileInfo(fdataBackup).Length;
            long newFDataSize = origSize;
            if (newFDataSize % 16 != 0)
                newFDataSize += 16 - (newFDataSize % 16);

            Log("  Připojuji fontová data...", Color.Gray);
            Application.DoEvents();

            // Creates a fresh file: the original content, then zero bytes up to the 16-byte
            // boundary, then the full font patch. The 1 MiB buffers are there because the file is
            // copied in one pass.
            using (var outStream = new FileStream(fdataPath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                using (var origStream = new FileStream(fdataBackup, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                    origStream.CopyTo(outStream);

                // Padding to 16-byte alignment
                long padLen = newFDataSize - origSize;
                if (padLen > 0)
                    outStream.Write(new byte[padLen], 0, (int)padLen);

                outStream.Write(fontPatchData, 0, fontPatchData.Length);
            }

            float fileSizeMB = new FileInfo(fdataPath).Length / 1048576f;
            Log($"  {FdataFileName}: {fileSizeMB:F0} MB", Color.Gray);

            // Build lookup: id -> (newAbsoluteOffset, length)
            var fontOffsets = new Dictionary<uint, long[]>();
            for (int i = 0; i < fontEntries.Length; i++)
            {
                long newOffset = newFDataSize + fontEntries[i][1];
                fontOffsets[fontEntries[i][0]] = new long[] { newOffset, fontEntries[i][2] };
            }

            // Step 2: Rewrite root.rdb replacing IDRK0000 entries
            Log("  Patchuji root.rdb...", Color.Gray);
            Application.DoEvents();

            // Each run starts from the backup, so blocks patched by an earlier install are never
            // fed back in.
            var rdbData = File.ReadAllBytes(rdbBackup);
            using var ms = new MemoryStream();

            // Copy RDB header (as-is)
            ms.Write(rdbData, 0, 32);

            int pos = 32; // IDRK blocks start here
            int patched = 0;

            while (pos + 48 <= rdbData.Length)
            {
                if (rdbData[pos] != 'I' || rdbData[pos + 1] != 'D' ||
                    rdbData[pos + 2] != 'R' || rdbData[pos + 3] != 'K')
                    break; // hit end of IDRK section

                // Reads fields of the 48-byte block header: total size at 8, content length at 16,
                // and 32-bit fields at 32, 36 and 40. Only the id at 36 and the hash at 40 decide
                // whether the block is replaced.
                ulong blockSize = BitConverter.ToUInt64(rdbData, pos + 8);
                ulong contentLen = BitConverter.ToUInt64(rdbData, pos + 16);
                uint tagUint = BitConverter.ToUInt32(rdbData, pos + 32);
                uint blockId = BitConverter.ToUInt32(rdbData, pos + 36);
                uint tidHash = BitConverter.ToUInt32(rdbData, pos + 40);

                // Blocks are laid out on 4-byte boundaries, so the step to the next block is
                // rounded up. For example, a size of 61 advances 64 bytes.
                int padBlock = (int)blockSize;
                if (padBlock % 4 != 0) padBlock += 4 - (padBlock % 4);

                if (fontOffsets.ContainsKey(blockId) && tidHash == TKID_G1N)
                {
                    // Patch this font TEX entry
                    long newOffset = fontOffsets[blockId][0];
                    uint newFontLen = (uint)fontOffsets[blockId][1];
                    // Turns the absolute offset back into an offset inside fontPatchData. The
                    // 64-bit value at +24 of that font's data is copied into the new block's field
                    // at offset 24.
                    int fontFileOffset = (int)(newOffset - newFDataSize);
                    ulong texLen = BitConverter.ToUInt64(fontPatchData, fontFileOffset + 24);

                    // Save any extra content
                    byte[] extra = new byte[0];
                    // When the old block's content length is 13, everything between the 48-byte
                    // header and its last 13 bytes is kept. For example, a block size of 77 keeps
                    // 77 − 48 − 13 = 16 bytes. Any other content length keeps nothing.
                    if (contentLen == 0x0D)
                    {
                        int extraLen = (int)(blockSize - 48) - 0x0D;
                        if (extraLen > 0)
                        {
                            extra = new byte[extraLen];
                            Array.Copy(rdbData, pos + 48, extra, 0, extraLen);
                        }
                    }

                    // Write new block
                    using var blockMs = new MemoryStream();
                    using var blockBw = new BinaryWriter(blockMs);
                    // 48 header bytes, then the extra bytes kept from the old block, then 13
                    // content bytes: 2 + 4 + 4 + 2 + 1, matching the five writes at the end. With
                    // 16 extra bytes the size is 77.
                    ulong newBlockSize = (ulong)(48 + extra.Length + 13);
                    // The tag, id and hash are carried over from the old header, and the hash
                    // field is always set to TKID_G1N. The new fdata offset and font length go
                    // into the content written after the extra bytes.
                    blockBw.Write(Encoding.ASCII.GetBytes("IDRK0000"));
                    blockBw.Write(newBlockSize);
                    blockBw.Write(0x0DUL);
                    blockBw.Write(texLen);
                    blockBw.Write(tagUint);
                    blockBw.Write(blockId);
                    blockBw.Write(TKID_G1N);
                    blockBw.Write(0x00020000u);
                    if (extra.Length > 0) blockBw.Write(extra);
                    blockBw.Write((ushort)0x0401);
                    blockBw.Write((uint)newOffset);
                    blockBw.Write(newFontLen);
                    blockBw.Write((ushort)ORIG_FDATA_INDEX);
                    blockBw.Write((byte)0x00);

                    var blockBytes = blockMs.ToArray();

                    // Pad to 4-byte alignment
                    int blockPadLen = (4 - blockBytes.Length % 4) % 4;
                    ms.Write(blockBytes, 0, blockBytes.Length);
                    if (blockPadLen > 0)
                        ms.Write(new byte[blockPadLen], 0, blockPadLen);

                    patched++;
                }
                else
                {
                    // Blocks that are not replaced are copied byte for byte, including their
                    // alignment padding.
                    ms.Write(rdbData, pos, padBlock);
                }

                pos += padBlock;
            }

            // Copy remaining bytes
            if (pos < rdbData.Length)
                ms.Write(rdbData, pos, rdbData.Length - pos);

            // Overwrites the live root.rdb. Its backup and the fdata backup both stay in place for
            // Uninstall.
            File.WriteAllBytes(rdbPath, ms.ToArray());
            Log($"  {patched} fontů aktualizováno v RDB", Color.FromArgb(180, 50, 50));
        }

        /// <summary>
        /// Works like the install handler. Validation failure logs without clearing, the buttons
        /// stay disabled while Uninstall runs, and errors are logged instead of rethrown.
        /// </summary>
        private void BtnUninstall_Click(object sender, EventArgs e)
        {
            var gamePath = txtGamePath.Text.Trim();

            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka hry nenalezena!", Color.Red);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                Uninstall(gamePath);
            }
            catch (Exception ex)
            {
                Log($"[CHYBA] {ex.Message}", Color.Red);
            }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Each kind of backup is restored independently, and the run stops early only when none
        /// exist. Text backups are deleted after they are copied back. The fdata and rdb
        /// ".original" files are left in place, so a later install rebuilds from the same
        /// originals.
        /// </summary>
        private void Uninstall(string gamePath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(180, 50, 50));
            Log("");

            var targetDir = Path.Combine(gamePath, TargetSubPath);
            var backupDir = Path.Combine(gamePath, BackupFolder);
            var fdataDir = Path.Combine(gamePath, FdataSubPath);

            bool hasTextBackup = Directory.Exists(backupDir);
            bool hasFdataBackup = File.Exists(Path.Combine(fdataDir, FdataFileName + ".original"));
            bool hasRdbBackup = File.Exists(Path.Combine(fdataDir, RdbFileName + ".original"));

            if (!hasTextBackup && !hasFdataBackup && !hasRdbBackup)
            {
                Log("[INFO] Zálohy nenalezeny. Použij ověření souborů přes Steam.", Color.Yellow);
                return;
            }

            // One step for text files and one for the font files, so the total is 1 or 2. The
            // early return above rules out 0, so the progress maximum is never zero.
            int totalSteps = (hasTextBackup ? 1 : 0) + (hasFdataBackup || hasRdbBackup ? 1 : 0);
            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 0;

            int step = 0;
            if (hasTextBackup)
            {
                step++;
                Log($"[{step}/{totalSteps}] Obnovuji textové soubory...", Color.White);
                bool restored = false;
                foreach (var pakFile in PakFiles)
                {
                    var targetPath = Path.Combine(targetDir, pakFile);
                    var backupPath = Path.Combine(backupDir, pakFile);
                    // Only files with a backup are restored. An archive file that had no original
                    // when the install ran is left as the translated version.
                    if (File.Exists(backupPath))
                    {
                        File.Copy(backupPath, targetPath, true);
                        File.Delete(backupPath);
                        restored = true;
                    }
                }
                if (restored) Log("  Textové soubory obnoveny", Color.Gray);

                try
                {
                    // The backup folder is removed only once it is empty. Failures here are
                    // ignored, because the files are already restored.
                    if (Directory.GetFiles(backupDir).Length == 0)
                        Directory.Delete(backupDir);
                }
                catch { }
                progressBar.Value = step * 10;
            }

            if (hasFdataBackup || hasRdbBackup)
            {
                step++;
                Log($"[{step}/{totalSteps}] Obnovuji fontové soubory...", Color.White);
                Application.DoEvents();

                if (hasFdataBackup)
                {
                    var fdataPath = Path.Combine(fdataDir, FdataFileName);
                    var fdataBackup = fdataPath + ".original";
                    Log("  Obnovuji 0x8baaa1ce.fdata (může trvat)...", Color.Gray);
                    Application.DoEvents();
                    // This copies the original back over the whole enlarged file, which takes
                    // longer than the rdb copy, so the log line is shown and flushed first.
                    File.Copy(fdataBackup, fdataPath, true);
                    Log("  0x8baaa1ce.fdata obnoven", Color.Gray);
                }

                if (hasRdbBackup)
                {
                    var rdbPath = Path.Combine(fdataDir, RdbFileName);
                    var rdbBackup = rdbPath + ".original";
                    File.Copy(rdbBackup, rdbPath, true);
                    Log("  root.rdb obnoven", Color.Gray);
                }

                progressBar.Value = step * 10;
            }

            // Fills the bar to its maximum whichever steps ran, so the final value matches
            // totalSteps × 10.
            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== ODINSTALACE DOKONČENA ===", Color.Lime);
            Log("Hra je zpět v originálním stavu.", Color.White);
        }
    }
}
