/*
 * Installs and uninstalls a per-user desktop application from a single executable. Run without
 * arguments, it shows a dark-themed WinForms dialog. Clicking Install locks the dialog and runs
 * PerformInstall on a worker thread, which unpacks an embedded zip under the user's local
 * application data, copies the running executable there as Uninstall.exe, creates the chosen
 * shortcuts and writes an uninstall entry under HKEY_CURRENT_USER; back on the UI thread it can
 * then launch the installed program. Run with /uninstall as its first argument, as the shortcut
 * and registry entry written at install do, Main skips the form, and RunUninstall removes the
 * shortcuts and registry key and leaves deletion of the install folder to a delayed cmd process.
 * The install folder path is built the same way in the constructor and in RunUninstall, so both
 * must change together.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace ElnoDor {
    public class SetupForm : Form {
        private const string AppName = "PelsaLia";
        private const string AppVersion = "1.0.0";
        private const string Publisher = "PelsaLia";
        /// <summary>
        /// The key is used under HKEY_CURRENT_USER, so the entry is listed for this user only;
        /// PerformInstall creates or reopens it and RunUninstall deletes the whole tree.
        /// </summary>
        private const string UninstallRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelsaLia";
        /// <summary>
        /// Set once in the constructor; RunUninstall is static and cannot see it, so it rebuilds
        /// the same path itself.
        /// </summary>
        private readonly string installDir;

        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkLaunch;
        private Button btnInstall;
        private Button btnCancel;
        private ProgressBar progressBar;
        private Label statusLabel;

        // DWM attributes (Dark Title Bar)
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Called from Main before any window exists; any exception from the call is swallowed
        /// there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        public SetupForm() {
            // Resolves to Programs\PelsaLia inside the user's local application data folder, a
            // per-user location; the destination label shows this exact path.
            installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", AppName);

            this.Text = AppName + " Setup";
            this.ClientSize = new Size(520, 365);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(4, 7, 20);
            this.ForeColor = Color.FromArgb(238, 245, 255);
            this.Font = new Font("Segoe UI", 9.5f);

            try {
                // Takes the icon embedded in the running executable for the title bar; any failure
                // leaves the default form icon.
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }

            // Apply Dark Title Bar on Handle Creation
            this.HandleCreated += (s, e) => {
                try {
                    int useDarkMode = 1;

                    // Sends the same 4-byte value 1 under two attribute ids. The HRESULT results
                    // are ignored and the catch covers the call failing outright, so the dialog
                    // still opens with a standard title bar either way.
                    DwmSetWindowAttribute(this.Handle, 20, ref useDarkMode, 4);
                    DwmSetWindowAttribute(this.Handle, 19, ref useDarkMode, 4);
                } catch { }
            };

            // Top Accent gradient bar
            Panel topBar = new Panel { Dock = DockStyle.Top, Height = 4 };
            topBar.Paint += (s, e) => {
                // Paints a left-to-right gradient from the light blue to the saturated blue across
                // the bar's current width, creating and disposing a brush on each paint.
                using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(0, 0),
                    new Point(topBar.Width, 0),
                    Color.FromArgb(215, 230, 253),
                    Color.FromArgb(26, 112, 247)
                )) {
                    e.Graphics.FillRectangle(brush, topBar.ClientRectangle);
                }
            };
            this.Controls.Add(topBar);

            // Windows Installer label
            Label eyebrowLabel = new Label {
                Text = "WINDOWS INSTALLER  ·  v" + AppVersion,
                ForeColor = Color.FromArgb(70, 137, 250),
                Font = new Font("Consolas", 8.5f, FontStyle.Bold),
                Location = new Point(28, 24),
                AutoSize = true
            };
            this.Controls.Add(eyebrowLabel);

            // Title
            Label titleLabel = new Label {
                Text = "Install PelsaLia",
                ForeColor = Color.FromArgb(238, 245, 255),
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                Location = new Point(25, 44),
                AutoSize = true
            };
            this.Controls.Add(titleLabel);

            // Description
            Label descLabel = new Label {
                Text = "OEM ROM Ports, OrangeFox Recoveries && Fenrir Bootloader Suite.\nInstalls cleanly for your user account (no administrator prompt needed).",
                ForeColor = Color.FromArgb(147, 173, 214),
                Location = new Point(28, 90),
                Size = new Size(464, 42)
            };
            // The text uses && because a Label treats a single & as a mnemonic marker by default;
            // && renders as one &.
            this.Controls.Add(descLabel);

            // Install destination
            Label destLabel = new Label {
                Text = "Destination: " + installDir,
                ForeColor = Color.FromArgb(160, 195, 251),
                BackColor = Color.FromArgb(10, 17, 38),
                Font = new Font("Consolas", 8.5f),
                Location = new Point(28, 140),
                Size = new Size(464, 28),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0)
            };
            this.Controls.Add(destLabel);

            // Checkboxes
            chkDesktop = new CheckBox {
                Text = "Create Desktop shortcut",
                Checked = true,
                ForeColor = Color.FromArgb(238, 245, 255),
                Location = new Point(28, 182),
                AutoSize = true
            };
            chkStartMenu = new CheckBox {
                Text = "Create Start Menu shortcut",
                Checked = true,
                ForeColor = Color.FromArgb(238, 245, 255),
                Location = new Point(28, 208),
                AutoSize = true
            };
            chkLaunch = new CheckBox {
                Text = "Launch PelsaLia after installation",
                Checked = true,
                ForeColor = Color.FromArgb(238, 245, 255),
                Location = new Point(28, 234),
                AutoSize = true
            };
            // All three boxes start checked; the first two are passed into PerformInstall and the
            // third is read by RunInstallAsync only after a successful install.
            this.Controls.Add(chkDesktop);
            this.Controls.Add(chkStartMenu);
            this.Controls.Add(chkLaunch);

            // Progress Bar
            progressBar = new ProgressBar {
                Location = new Point(28, 274),
                Size = new Size(464, 10),
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };
            // Hidden until an install starts; it only ever shows 15 and then 100, since
            // PerformInstall reports no intermediate progress.
            this.Controls.Add(progressBar);

            // Status Label
            statusLabel = new Label {
                Text = "Ready to install.",
                ForeColor = Color.FromArgb(147, 173, 214),
                Location = new Point(28, 290),
                Size = new Size(290, 22)
            };
            this.Controls.Add(statusLabel);

            // Cancel button
            btnCancel = new Button {
                Text = "Cancel",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(15, 25, 54),
                ForeColor = Color.FromArgb(238, 245, 255),
                Location = new Point(288, 312),
                Size = new Size(92, 34),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(40, 62, 110);
            // Cancel only closes the form; RunInstallAsync disables it while an install runs, so
            // it cannot close the dialog mid-install.
            btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(btnCancel);

            // Install button
            btnInstall = new Button {
                Text = "Install",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 112, 247),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(390, 312),
                Size = new Size(102, 34),
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            // The lambda awaits RunInstallAsync, which reports install failures itself through a
            // message box.
            btnInstall.Click += async (s, e) => await RunInstallAsync();
            this.Controls.Add(btnInstall);
        }

        /// <summary>
        /// Runs on the UI thread. It locks the dialog, hands the file, shortcut and registry work
        /// to the thread pool with Task.Run, and after the await resumes on the UI thread to update
        /// controls, optionally launch the app and close. On failure both buttons are re-enabled
        /// and the exception message is shown, so the user can retry or cancel; the progress bar
        /// stays visible at 15.
        /// </summary>
        private async Task RunInstallAsync() {
            btnInstall.Enabled = false;
            btnCancel.Enabled = false;
            progressBar.Visible = true;
            progressBar.Value = 15;
            statusLabel.Text = "Extracting application files...";

            try {
                // PerformInstall receives the two shortcut choices as plain booleans and touches
                // no controls itself.
                await Task.Run(() => PerformInstall(chkDesktop.Checked, chkStartMenu.Checked));

                progressBar.Value = 100;
                statusLabel.Text = "Installed successfully!";

                if (chkLaunch.Checked) {
                    // Starts the app through the shell with the install folder as working
                    // directory, matching the shortcuts; any exception here goes to the catch
                    // below.
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(installDir, "PelsaLia.exe")) {
                        WorkingDirectory = installDir,
                        UseShellExecute = true
                    });
                }

                MessageBox.Show("PelsaLia has been installed to:\n" + installDir,
                    "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            } catch (Exception ex) {
                btnInstall.Enabled = true;
                btnCancel.Enabled = true;
                statusLabel.Text = "Installation failed.";
                MessageBox.Show("Installation failed:\n" + ex.Message,
                    "PelsaLia Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on a worker thread. The steps run in order, and any exception stops the remaining
        /// ones and propagates to RunInstallAsync, leaving what was already written in place.
        /// Extracted files and the uninstaller copy are overwritten and the registry key is
        /// reopened, so running setup again over an existing install refreshes it.
        /// </summary>
        private void PerformInstall(bool createDesktop, bool createStartMenu) {
            Directory.CreateDirectory(installDir);

            // 1. Extract payload.zip from embedded resources
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
                // The resource name must be exactly "payload.zip"; without it nothing is extracted
                // and only the empty install folder exists.
                if (s == null) throw new Exception("Embedded payload.zip resource not found.");
                // The resource is copied to a uniquely named temp file because ZipFile.OpenRead
                // takes a path; the "N" format gives 32 hex digits with no dashes.
                string tempZip = Path.Combine(Path.GetTempPath(), "pelsalia_payload_" + Guid.NewGuid().ToString("N") + ".zip");
                try {
                    using (FileStream fs = File.Create(tempZip)) {
                        s.CopyTo(fs);
                    }
                    using (ZipArchive archive = ZipFile.OpenRead(tempZip)) {
                        foreach (ZipArchiveEntry entry in archive.Entries) {
                            // FullName keeps the archive's folder structure, e.g. an entry
                            // bin/x.dll lands at installDir\bin\x.dll, with its parent folder
                            // created first.
                            string dest = Path.Combine(installDir, entry.FullName);
                            string dir = Path.GetDirectoryName(dest);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            // An entry with an empty Name is a folder entry whose FullName ends
                            // with a slash; only its directory is created. File entries overwrite
                            // any existing file.
                            if (!string.IsNullOrEmpty(entry.Name)) {
                                entry.ExtractToFile(dest, true);
                            }
                        }
                    }
                } finally {
                    // Deleting the temp copy is best effort; a failure here does not fail the
                    // install.
                    try { File.Delete(tempZip); } catch { }
                }
            }

            // 2. Copy the uninstaller
            string appExe = Path.Combine(installDir, "PelsaLia.exe");
            string uninstallExe = Path.Combine(installDir, "Uninstall.exe");
            string icon = Path.Combine(installDir, "pelsalia.ico");

            // Copy current setup executable as Uninstall.exe
            string currentExe = Application.ExecutablePath;
            // Skips the copy when setup is itself running as the installed Uninstall.exe, since a
            // file cannot be copied onto itself.
            if (!string.Equals(currentExe, uninstallExe, StringComparison.OrdinalIgnoreCase)) {
                File.Copy(currentExe, uninstallExe, true);
            }

            // 3. Create Desktop Shortcut
            if (createDesktop) {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                CreateShortcut(Path.Combine(desktop, "PelsaLia.lnk"), appExe, installDir, icon);
            }

            // 4. Create Start Menu Shortcut
            if (createStartMenu) {
                string startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    "PelsaLia");
                Directory.CreateDirectory(startMenu);
                CreateShortcut(Path.Combine(startMenu, "PelsaLia.lnk"), appExe, installDir, icon);
                // The uninstall shortcut targets the copied setup executable with /uninstall,
                // which Main routes to RunUninstall.
                CreateShortcut(Path.Combine(startMenu, "Uninstall PelsaLia.lnk"), uninstallExe, installDir, icon, "/uninstall");
            }

            // 5. Register in Control Panel
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegKey)) {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", installDir);
                key.SetValue("DisplayIcon", appExe);
                // The path is quoted so a folder containing spaces stays one argument, leaving
                // /uninstall as args[0] in Main.
                key.SetValue("UninstallString", String.Format("\"{0}\" /uninstall", uninstallExe));
                key.SetValue("URLInfoAbout", "https://project-site.example/");
                // NoModify and NoRepair set to 1 make the system's installed-programs list offer
                // only removal for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Creates a .lnk file through the WScript.Shell object: its CreateShortcut returns a
        /// shortcut object for the given path, the properties are set on it, and nothing is written
        /// until Save. Arguments are set only when non-empty, so the app shortcuts carry none.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string workDir, string iconPath, string arguments = "") {
            // WScript.Shell is reached by COM late binding, so its members are resolved only at
            // run time. Where a WScript assembly is reachable (Mono, which has no COM), its
            // WScript.Shell stand-in is used instead; on Windows there is none and COM is used.
            Type shellType = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workDir;
            if (!string.IsNullOrEmpty(arguments)) {
                shortcut.Arguments = arguments;
            }
            // When the payload has no pelsalia.ico, the shortcut keeps the target's own icon.
            if (File.Exists(iconPath)) {
                shortcut.IconLocation = iconPath;
            }
            shortcut.Description = "PelsaLia — Builds & Releases";
            shortcut.Save();
        }

        /// <summary>
        /// Static and runs without any form, called from Main. Each removal checks for existence
        /// first, and DeleteSubKeyTree gets false so a missing key raises no error. A failure in
        /// any step skips the rest and is shown in a message box.
        /// </summary>
        private static void RunUninstall() {
            DialogResult result = MessageBox.Show(
                "Remove PelsaLia and its shortcuts from this PC?",
                "Uninstall PelsaLia",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            // Must be the same path the constructor installs to, since this is the folder handed
            // to rmdir below.
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", AppName);

            try {
                // Remove shortcuts
                string desktopLink = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "PelsaLia.lnk");
                if (File.Exists(desktopLink)) File.Delete(desktopLink);

                string startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelsaLia");
                // Removing the whole Start menu folder also removes the "Uninstall PelsaLia"
                // shortcut created next to the app shortcut.
                if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);

                // Remove registry key
                Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKey, false);

                // Launch deferred deletion
                // Notice: We need to delete Uninstall.exe itself, which is inside installDir.
                // We spawn a detached cmd which waits 2 seconds to allow this process to exit, then deletes files.
                ProcessStartInfo psi = new ProcessStartInfo(
                    "cmd.exe",
                    "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"%SETUP_TARGET_DIR%\"") {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The folder path reaches cmd through an environment variable of the child
                // process, which cmd expands inside the quotes, rather than being spliced into the
                // command string. EnvironmentVariables takes effect only because UseShellExecute
                // is false.
                psi.EnvironmentVariables["SETUP_TARGET_DIR"] = installDir;

                MessageBox.Show("PelsaLia has been uninstalled.",
                    "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The cmd process is started only once the box is dismissed and is not waited
                // for, so this process can exit and release Uninstall.exe before rmdir runs.
                Process.Start(psi);
            } catch (Exception ex) {
                // On any error the cmd process is never started, so the install folder stays in
                // place.
                MessageBox.Show("Error during uninstall:\n" + ex.Message,
                    "Uninstall PelsaLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The WinForms message loop and dialogs need the main thread to be single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            try {
                // Marks the process DPI-aware before any window is created, so the fixed pixel
                // layout is not scaled by the system; any failure is ignored.
                SetProcessDPIAware();
            } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument is checked, case-insensitively; anything else, including no
            // arguments, opens the setup dialog.
            if (args != null && args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) {
                RunUninstall();
            } else {
                Application.Run(new SetupForm());
            }
        }
    }
}
