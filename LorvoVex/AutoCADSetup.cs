/*
 * Sets up an AutoCAD add-in bundle for the current user, either silently from command-line
 * switches or through a small Windows Forms dialog. Main reads the switches, then calls Install or
 * Uninstall directly or opens SetupForm, whose buttons call the same two methods and show the
 * error text they return. Install unpacks the embedded bundle.zip into the plugins folder, keeps a
 * copy of the running executable in a second folder and registers an uninstall entry. Uninstall
 * deletes the bundle folder and that entry. The registry probes FindAutoCAD, HasLT and HasWebView2
 * only feed the dialog's status text, and the static testDir, set in Main before any path is read,
 * redirects both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorvoVex
{
    /// <summary>
    /// Installs / updates / removes the PeltaVel AutoCAD add-in: a bundle in the
    /// current user's ApplicationPlugins folder, extracted from this executable.
    /// Silent flavour (for PeltaVel automation):
    ///   PeltaVel-AutoCAD-Setup.exe /quiet            install
    ///   PeltaVel-AutoCAD-Setup.exe /uninstall /quiet remove
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Written to the uninstall entry as DisplayVersion and shown in the dialog title.
        /// </summary>
        public const string Version = "0.1.0";
        public const string AppName = "PeltaVel for AutoCAD";

        /// <summary>
        /// Opened under Registry.CurrentUser in both Install and Uninstall, so writing it needs no
        /// administrator rights.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PeltaVelAutoCAD";
        /// <summary>
        /// Null in normal runs. It is set only by Main, and besides moving folders it turns off the
        /// registry entry and the running-AutoCAD check.
        /// </summary>
        private static string testDir; // /testdir: install to an alternative folder (testing)

        /// <summary>
        /// Recomputed on every access so it follows testDir: normally
        /// %APPDATA%\Autodesk\ApplicationPlugins, and with testDir "C:\t" it is
        /// "C:\t\ApplicationPlugins".
        /// </summary>
        private static string PluginsDir
        {
            get
            {
                return testDir == null
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   @"Autodesk\ApplicationPlugins")
                    : Path.Combine(testDir, "ApplicationPlugins");
            }
        }

        /// <summary>
        /// Install and Uninstall both delete this whole folder recursively, so anything else placed
        /// inside it is lost.
        /// </summary>
        private static string BundleDir
        {
            get { return Path.Combine(PluginsDir, "PeltaVel.bundle"); }
        }

        // A copy of this setup lives outside the bundle, so uninstalling always works.
        private static string KeepDir
        {
            get
            {
                // Uses local (non-roaming) app data, and Uninstall leaves this folder in place.
                return testDir == null
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeltaVel")
                    : Path.Combine(testDir, "Keep");
            }
        }

        /// <summary>
        /// Windows Forms message boxes and dialogs require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The first argument with this prefix wins, matched case-insensitively. Substring(9)
            // drops the nine characters of "/testdir:", so "/testdir:out" becomes the full path of
            // "out" under the current directory.
            string testArg = Array.Find(args, delegate(string a) { return a.StartsWith("/testdir:", StringComparison.OrdinalIgnoreCase); });
            if (testArg != null)
                testDir = Path.GetFullPath(testArg.Substring(9));

            // Switches must match a whole argument, case-insensitively, in any order. Other
            // arguments are ignored.
            bool quiet = Array.Exists(args, delegate(string a) { return a.Equals("/quiet", StringComparison.OrdinalIgnoreCase); });
            bool uninstall = Array.Exists(args, delegate(string a) { return a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase); });

            // Exit codes are 0 for success, 1 when the confirmation box is declined, and 2 when
            // Uninstall or Install returns an error.
            if (uninstall)
            {
                if (!quiet && MessageBox.Show("Remove PeltaVel for AutoCAD?", AppName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return 1;
                string error = Uninstall();
                if (!quiet)
                    MessageBox.Show(error ?? "PeltaVel for AutoCAD was removed. It disappears from AutoCAD the next time AutoCAD starts.",
                                    AppName, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return error == null ? 0 : 2;
            }
            // /quiet without /uninstall installs with no UI. The error text is dropped, and only
            // exit code 2 reports the failure.
            if (quiet)
            {
                return Install() == null ? 0 : 2;
            }
            // The interactive path returns 0 whatever the user does in the dialog.
            Application.Run(new SetupForm());
            return 0;
        }

        /// AutoCAD installations found on this PC as (display name, release year).
        public static List<KeyValuePair<string, int>> FindAutoCAD()
        {
            // Stays empty when the full AutoCAD key is absent.
            var found = new List<KeyValuePair<string, int>>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
            {
                if (root == null) return found;                     // AutoCAD LT has its own key
                foreach (string release in root.GetSubKeyNames())
                {
                    // Release subkeys missing from YearOf's table give 0 and are skipped, so
                    // unlisted releases are never reported.
                    int year = YearOf(release);
                    if (year == 0) continue;
                    using (RegistryKey rk = root.OpenSubKey(release))
                    {
                        if (rk == null) continue;
                        foreach (string product in rk.GetSubKeyNames())
                        {
                            if (product.IndexOf(':') < 0) continue; // profile keys are lang:profile
                            using (RegistryKey pk = rk.OpenSubKey(product))
                            {
                                // A subkey that cannot be opened, or whose ProductName is missing
                                // or not a string, is skipped.
                                string name = pk == null ? null : pk.GetValue("ProductName") as string;
                                // Deduplicated by product name. The first release enumerated for a
                                // name keeps its year.
                                if (!string.IsNullOrEmpty(name) && !found.Exists(delegate(KeyValuePair<string, int> f) { return f.Key == name; }))
                                    found.Add(new KeyValuePair<string, int>(name, year));
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Compares case-insensitively. For example, "r24.2" gives 2023, and any unlisted name
        /// gives 0, which callers treat as unknown.
        /// </summary>
        private static int YearOf(string release)
        {
            switch (release.ToUpperInvariant())
            {
                case "R24.0": return 2021;
                case "R24.1": return 2022;
                case "R24.2": return 2023;
                case "R24.3": return 2024;
                case "R25.0": return 2025;
                case "R25.1": return 2026;
                case "R25.2": return 2027;
                default: return 0;
            }
        }

        public static bool HasLT()
        {
            // Only checks whether the key exists. No values are read.
            using (RegistryKey lt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD LT"))
                return lt != null;
        }

        public static bool AutoCADRunning()
        {
            // Always false in test mode, so a running AutoCAD does not block installs into a test
            // folder.
            return testDir == null && System.Diagnostics.Process.GetProcessesByName("acad").Length > 0;
        }

        // WebView2 runtime is needed to show the design UI
        public static bool HasWebView2()
        {
            // The same client key is listed under the 32-bit registry view path and the plain
            // path.
            string[] keys = new string[] {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" };
            RegistryKey[] hives = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
            // Tries each key in both hives, up to four lookups, and stops at the first usable
            // version.
            foreach (string key in keys)
                foreach (RegistryKey hive in hives)
                    using (RegistryKey rk = hive.OpenSubKey(key))
                    {
                        string v = rk == null ? null : rk.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return true;
                    }
            return false;
        }

        public static bool Installed()
        {
            // The bundle manifest decides. A bundle folder without this file counts as not
            // installed.
            return File.Exists(Path.Combine(BundleDir, "PackageContents.xml"));
        }

        /// Returns null on success, an error message otherwise. The bundle is embedded in this
        /// executable.
        public static string Install()
        {
            // Checked before any file is touched, so a refusal leaves an existing bundle
            // untouched.
            if (AutoCADRunning()) return "Close AutoCAD first, then run the setup again.";
            try
            {
                // extract the bundle
                if (Directory.Exists(BundleDir)) Directory.Delete(BundleDir, true);
                // The old folder was deleted first so files no longer in the bundle do not linger.
                // If extraction then fails, the previous bundle is already gone.
                Directory.CreateDirectory(BundleDir);
                // The resource name must match the embedded resource exactly.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // GetFullPath resolves ".." segments in entry names before the prefix
                        // comparison.
                        string target = Path.GetFullPath(Path.Combine(BundleDir, entry.FullName));
                        if (!target.StartsWith(BundleDir, StringComparison.OrdinalIgnoreCase)) continue; // no zip-slip
                        // Zip directory entries end in '/' and carry no data to extract.
                        if (entry.FullName.EndsWith("/"))
                            Directory.CreateDirectory(target);
                        else
                        {
                            // Parent folders are created because an entry may come before its
                            // directory entry, or have none.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Overwrites, in case the archive holds the same path twice.
                            entry.ExtractToFile(target, true);
                        }
                    }

                // a copy of this setup for reinstalling / removing
                Directory.CreateDirectory(KeepDir);
                // Always stored under this fixed file name, whatever the running executable is
                // called.
                string keptSetup = Path.Combine(KeepDir, "PeltaVel-AutoCAD-Setup.exe");
                // When the setup is already running from the kept copy, copying the file onto
                // itself is skipped.
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), keptSetup, StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, keptSetup, true);

                // Registered last, so the entry appears only after extraction and the copy have
                // succeeded.
                if (testDir == null) // no Add/Remove Programs entry when testing into a folder
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", AppName);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", "PeltaVel");
                    k.SetValue("URLInfoAbout", "https://www.peltavel.app/autocad.html");
                    // The icon and both uninstall commands point at the kept copy, so removal does
                    // not depend on the original download.
                    k.SetValue("DisplayIcon", keptSetup);
                    k.SetValue("InstallLocation", BundleDir);
                    k.SetValue("UninstallString", "\"" + keptSetup + "\" /uninstall");
                    k.SetValue("QuietUninstallString", "\"" + keptSetup + "\" /uninstall /quiet");
                    // NoModify and NoRepair hide those options in the Windows uninstall list.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", 1000, RegistryValueKind.DWord);
                }
                // Null is the success value that Main and SetupForm.Run test for.
                return null;
            }
            catch (UnauthorizedAccessException) { return "A file of the add-in is in use. Close AutoCAD, then run the setup again."; }
            catch (IOException e) { return "Could not copy the add-in: " + e.Message + " Close AutoCAD and try again."; }
            catch (Exception e) { return "Setup failed: " + e.Message; }
        }

        public static string Uninstall()
        {
            // Uses the same guard as Install, before anything is deleted.
            if (AutoCADRunning()) return "Close AutoCAD first, then remove the add-in again.";
            try
            {
                // Only the bundle is removed. The kept setup in KeepDir stays.
                if (Directory.Exists(BundleDir)) Directory.Delete(BundleDir, true);
                // Test mode wrote no entry. Passing false stops DeleteSubKeyTree from throwing
                // when the key is already gone, so a second uninstall still succeeds.
                if (testDir == null)
                    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                return null;
            }
            catch (Exception e) { return "Could not remove the add-in: " + e.Message; }
        }
    }

    /// <summary>
    /// Interactive dialog that shows detected prerequisites and calls Program.Install or
    /// Program.Uninstall.
    /// </summary>
    class SetupForm : Form
    {
        /// <summary>
        /// Rewritten in full by RefreshStatus after construction and after every action.
        /// </summary>
        private readonly Label status;
        private readonly Button install, remove;

        public SetupForm()
        {
            Text = Program.AppName + " " + Program.Version;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(520, 330);
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            // Any failure to read the icon is ignored, and the form keeps the default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { Text = Program.AppName, Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                                    ForeColor = System.Drawing.Color.FromArgb(18, 48, 79), AutoSize = true, Location = new System.Drawing.Point(20, 16) };
            // "&&" displays as a single ampersand, because a Label treats one & as a mnemonic
            // marker.
            var intro = new Label { Text = "Adds a PeltaVel tab to AutoCAD's ribbon: MSMA 2 drainage and OSD, MSIG sewer, SPAN water " +
                                           "reticulation, RC slab && beam and EC2 column design from the drawing you have open. Designs run on " +
                                           "www.peltavel.app; sign in with your PeltaVel email and password.",
                                    Location = new System.Drawing.Point(22, 56), Size = new System.Drawing.Size(476, 66) };
            status = new Label { Location = new System.Drawing.Point(22, 128), Size = new System.Drawing.Size(476, 130) };
            install = new Button { Text = "Install", Location = new System.Drawing.Point(300, 280), Size = new System.Drawing.Size(96, 32) };
            remove = new Button { Text = "Uninstall", Location = new System.Drawing.Point(404, 280), Size = new System.Drawing.Size(96, 32) };
            var help = new LinkLabel { Text = "Help and requirements", Location = new System.Drawing.Point(22, 288), AutoSize = true };

            help.LinkClicked += delegate
            {
                // Opens the page through the shell's default handler. Errors are swallowed.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.peltavel.app/autocad.html") { UseShellExecute = true }); } catch { }
            };
            install.Click += delegate { Run(true); };
            remove.Click += delegate { Run(false); };
            // Pressing Enter runs Install.
            AcceptButton = install;

            Controls.AddRange(new Control[] { title, intro, status, install, remove, help });
            // Called here so the dialog opens with its status filled in and the Uninstall button
            // enabled to match.
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            var found = Program.FindAutoCAD();
            var points = new List<string>();
            var supported = new List<string>();
            var unsupported = new List<string>();
            // Only years 2021–2024 count as supported, although YearOf knows releases up to 2027.
            // For example, a 2025 product is listed as not supported.
            foreach (KeyValuePair<string, int> kv in found)
                if (kv.Value >= 2021 && kv.Value <= 2024) supported.Add(kv.Key);
                else unsupported.Add(kv.Key);
            if (supported.Count > 0)
                points.Add("✔  Found: " + string.Join(", ", supported.ToArray()) + ".");
            if (unsupported.Count > 0)
                points.Add("✖  Not supported yet: " + string.Join(", ", unsupported.ToArray()) + " (needs the coming AutoCAD 2025+ version of the add-in).");
            // The LT or none-found message appears only when no full AutoCAD product was found.
            if (found.Count == 0)
                points.Add(Program.HasLT()
                    ? "✖  Only AutoCAD LT was found. AutoCAD LT cannot load add-ins like this one; use www.peltavel.app in your browser."
                    : "✖  No AutoCAD 2021–2024 was found on this PC. You can still install; the add-in loads when such an AutoCAD is installed.");
            points.Add(Program.HasWebView2()
                ? "✔  Microsoft Edge WebView2 Runtime is installed."
                : "✖  Microsoft Edge WebView2 Runtime is missing: install it (free) from Microsoft, then start AutoCAD.");
            if (Program.AutoCADRunning())
                points.Add("!  AutoCAD is running: close it before installing.");
            points.Add(Program.Installed() ? "Installed. Install again to update." : "Not installed yet.");
            // Label renders the "\n" separators as separate lines.
            status.Text = string.Join("\n", points.ToArray());
            // Enabled only while the bundle manifest exists.
            remove.Enabled = Program.Installed();
        }

        private void Run(bool doInstall)
        {
            // The action runs synchronously on the UI thread, so both buttons are disabled first
            // to block repeat clicks while it runs.
            Cursor = Cursors.WaitCursor;
            install.Enabled = remove.Enabled = false;
            string error = doInstall ? Program.Install() : Program.Uninstall();
            Cursor = Cursors.Default;
            // Only Install is re-enabled here; RefreshStatus decides Uninstall from the new state.
            install.Enabled = true;
            // Refreshed before the message box, so the status behind it already shows the outcome.
            RefreshStatus();
            if (error != null)
                MessageBox.Show(this, error, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show(this, doInstall
                    ? "Done. Start AutoCAD: the PeltaVel tab is on the ribbon (or type PELTAVEL)."
                    : "Removed. It disappears from AutoCAD the next time AutoCAD starts.",
                    Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
