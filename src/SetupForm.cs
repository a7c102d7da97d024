/*
 * Runs a one-window installer: the user picks a target folder and options, then one click
 * downloads an application archive, unpacks it into that folder, adds shortcuts and can start the
 * program. The constructor builds and styles every control in code. The install handler then
 * drives the run in a fixed order: create the folder, stream the download to a temp file, extract
 * on a worker thread, create shortcuts, finish. SetControlsEnabled locks the form for the run and
 * unlocks it on error, and a finally block removes the temporary archive in every outcome.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace DeskSetup
{
    public class SetupForm : Form
    {
        private Label lblTitle;
        private Label lblPath;
        private TextBox txtPath;
        private Button btnBrowse;
        private CheckBox chkDesktopShortcut;
        private CheckBox chkStartMenuShortcut;
        private CheckBox chkLaunchApp;
        private Button btnInstall;
        private ProgressBar progressBar;
        private Label lblStatus;

        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// One HttpClient is shared for the process. The archive address comes from the
        /// DESKSETUP_APP_ZIP_URL environment variable when it is set, otherwise from the built-in
        /// default.
        /// </summary>
        private static readonly string AppZipUrl = Environment.GetEnvironmentVariable("DESKSETUP_APP_ZIP_URL") ?? "https://desk.torsavex.example/ClientApp.zip";

        // DWM Glass API
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public SetupForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Instalace DeskTorsaVex";
            this.Size = new Size(500, 380);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(20, 20, 30);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F);

            lblTitle = new Label
            {
                Text = "Vítejte v instalaci DeskTorsaVex",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Bounds = new Rectangle(20, 20, 440, 30),
                BackColor = Color.Transparent
            };

            lblPath = new Label
            {
                Text = "Cílová složka instalace:",
                Bounds = new Rectangle(20, 70, 440, 20),
                BackColor = Color.Transparent
            };

            txtPath = new TextBox
            {
                Bounds = new Rectangle(20, 95, 340, 25),
                BackColor = Color.FromArgb(30, 30, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TorsaVex.cz", "DeskApp")
            };

            btnBrowse = new Button
            {
                Text = "...",
                Bounds = new Rectangle(370, 94, 90, 27)
            };
            btnBrowse.Click += BtnBrowse_Click;

            chkDesktopShortcut = new CheckBox
            {
                Text = "Vytvořit zástupce na ploše",
                Checked = true,
                Bounds = new Rectangle(20, 140, 440, 25),
                BackColor = Color.Transparent
            };

            chkStartMenuShortcut = new CheckBox
            {
                Text = "Vytvořit zástupce v nabídce Start",
                Checked = true,
                Bounds = new Rectangle(20, 170, 440, 25),
                BackColor = Color.Transparent
            };

            chkLaunchApp = new CheckBox
            {
                Text = "Spustit aplikaci po dokončení instalace",
                Checked = true,
                Bounds = new Rectangle(20, 200, 440, 25),
                BackColor = Color.Transparent
            };

            btnInstall = new Button
            {
                Text = "Instalovat",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Bounds = new Rectangle(370, 290, 90, 35)
            };
            btnInstall.Click += BtnInstall_Click;

            lblStatus = new Label
            {
                Text = "Připraveno k instalaci.",
                Bounds = new Rectangle(20, 240, 440, 20),
                ForeColor = SystemColors.GrayText,
                BackColor = Color.Transparent
            };

            progressBar = new ProgressBar
            {
                Bounds = new Rectangle(20, 265, 440, 15)
            };

            // Stylize buttons for Glass effect
            StyleGlassButton(btnBrowse, Color.FromArgb(100, 100, 100), Color.FromArgb(60, 60, 60));
            StyleGlassButton(btnInstall, Color.FromArgb(42, 90, 156), Color.FromArgb(30, 59, 107));

            this.Controls.AddRange(new Control[] {
                lblTitle, lblPath, txtPath, btnBrowse, 
                chkDesktopShortcut, chkStartMenuShortcut, chkLaunchApp, 
                btnInstall, lblStatus, progressBar 
            });
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Vyberte složku pro instalaci aplikace DeskTorsaVex";
                // Opens the dialog at the folder currently typed in. Cancelling leaves the text
                // unchanged.
                dialog.SelectedPath = txtPath.Text;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    txtPath.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// As an async void event handler, code after each await resumes on the UI thread. That is
        /// why labels and the progress bar are updated directly everywhere except inside Task.Run.
        /// </summary>
        private async void BtnInstall_Click(object sender, EventArgs e)
        {
            string installPath = txtPath.Text;
            // Only blank input is rejected here. Any other invalid path throws inside the try and
            // is reported by the catch.
            if (string.IsNullOrWhiteSpace(installPath))
            {
                MessageBox.Show("Zadejte prosím platnou cílovou složku.", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            SetControlsEnabled(false);
            // Uses a fixed name in the system temp folder. FileMode.Create truncates any leftover
            // file of that name.
            string tempZipPath = Path.Combine(Path.GetTempPath(), "ClientApp.zip");

            try
            {
                // 1. Ensure target directory exists
                if (!Directory.Exists(installPath))
                {
                    lblStatus.Text = "Vytvářím cílovou složku...";
                    Directory.CreateDirectory(installPath);
                }

                // 2. Download Zip
                using var response = await httpClient.GetAsync(new Uri(AppZipUrl), HttpCompletionOption.ResponseHeadersRead);
                // The request asked for ResponseHeadersRead, so the body is read as a stream chunk
                // by chunk rather than buffered whole. A non-success status throws into the catch.
                response.EnsureSuccessStatusCode();

                // This is -1 when the server sends no Content-Length. In that case the bar stays
                // at 0 and the status text is not updated during the download.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                long totalBytesRead = 0;
                byte[] buffer = new byte[8192];

                using (var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        if (totalBytes != -1)
                        {
                            // Multiplying before dividing keeps integer precision. For example,
                            // 1,048,576 of 4,194,304 bytes gives 104,857,600 / 4,194,304 = 25, and
                            // the label shows 1024 KB / 4096 KB.
                            int progressPercentage = (int)(totalBytesRead * 100 / totalBytes);
                            progressBar.Value = progressPercentage;
                            lblStatus.Text = $"Stahuji aplikaci... ({totalBytesRead / 1024} KB / {totalBytes / 1024} KB)";
                        }
                    }
                }

                // 3. Extract Zip
                lblStatus.Text = "Rozbaluji soubory...";
                // Extraction reports no progress, so the bar switches to an indeterminate marquee.
                progressBar.Style = ProgressBarStyle.Marquee;

                // Runs off the UI thread so the window stays responsive. The lambda must not touch
                // any control.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Normalises the root to end in exactly one separator, so C:\App becomes
                    // C:\App\. A sibling such as C:\AppOld\x then fails the prefix test.
                    string installRoot = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    using (ZipArchive archive = ZipFile.OpenRead(tempZipPath))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // GetFullPath resolves ".." segments, so an entry like ..\x.dll maps
                            // outside the root and is skipped by the check below without any
                            // error.
                            string destinationPath = Path.GetFullPath(Path.Combine(installPath, entry.FullName));

                            // Security check: prevent zip slip
                            if (destinationPath.StartsWith(installRoot, StringComparison.Ordinal))
                            {
                                // An entry with an empty Name has a full name ending in a slash,
                                // so only its folder is created.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                                }
                                else
                                {
                                    // Parent folders may not exist yet if the archive has no
                                    // explicit directory entries for them.
                                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                                    entry.ExtractToFile(destinationPath, overwrite: true);
                                }
                            }
                        }
                    }
                });

                // 4. Create Shortcuts
                lblStatus.Text = "Vytvářím zástupce...";
                // Shortcuts and the launch both point at ClientApp.exe in the install root,
                // whether or not the archive contained it.
                string targetExe = Path.Combine(installPath, "ClientApp.exe");

                if (chkDesktopShortcut.Checked)
                {
                    CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DeskTorsaVex", targetExe);
                }

                if (chkStartMenuShortcut.Checked)
                {
                    // Shortcuts go into their own subfolder under the Start menu Programs folder.
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DeskTorsaVex");
                    if (!Directory.Exists(startMenuDir))
                    {
                        Directory.CreateDirectory(startMenuDir);
                    }
                    CreateShortcut(startMenuDir, "DeskTorsaVex", targetExe);
                }

                // 5. Finish
                lblStatus.Text = "Instalace dokončena!";
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 100;

                MessageBox.Show("Aplikace DeskTorsaVex byla úspěšně nainstalována.", "Hotovo", MessageBoxButtons.OK, MessageBoxIcon.Information);

                if (chkLaunchApp.Checked)
                {
                    Process.Start(targetExe);
                }

                // Reached only on success. On failure the form stays open with its controls
                // re-enabled.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Během instalace došlo k chybě: {ex.Message}", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Resets the progress bar and status text so the user can retry.
                SetControlsEnabled(true);
            }
            finally
            {
                // Runs on success and failure alike. The existence check covers failures that
                // happen before the temp file is created.
                if (File.Exists(tempZipPath))
                {
                    File.Delete(tempZipPath);
                }
            }
        }

        /// <summary>
        /// Handles its own exceptions and shows them as a warning, so a failed shortcut does not
        /// abort the rest of the install.
        /// </summary>
        private void CreateShortcut(string directory, string shortcutName, string targetPath)
        {
            try
            {
                string shortcutPath = Path.Combine(directory, shortcutName + ".lnk");
                
                // Use COM to create shortcut (WScript.Shell)
                var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"))!)!;
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                shortcut.Description = "Spustit aplikaci DeskTorsaVex";
                shortcut.TargetPath = targetPath;
                // Sets the working directory to the executable's folder so relative paths resolve
                // there.
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath)!;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Chyba při vytváření zástupce: " + ex.Message;
                MessageBox.Show(lblStatus.Text, "Upozornění", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Must run after base.OnHandleCreated so that Handle is valid. The attributes are set only
        /// when the OS major version is 10 or higher. The return values are ignored, so a rejected
        /// attribute fails silently.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Environment.OSVersion.Version.Major >= 10)
            {
                int darkModeAttr = 1;
                DwmSetWindowAttribute(this.Handle, 20, ref darkModeAttr, sizeof(int));
                int backdropAttr = 3;
                DwmSetWindowAttribute(this.Handle, 38, ref backdropAttr, sizeof(int));
            }
        }

        /// <summary>
        /// Paints a vertical gradient from color1 at the top to color2 at the bottom (90°) into a
        /// bitmap sized from the button's current Width and Height. That is why it is called only
        /// after Bounds are set, with a 1×1 fallback for zero size. BackColor keeps color1 beneath
        /// the image, and Stretch layout scales the bitmap if the button is resized.
        /// </summary>
        private void StyleGlassButton(Button btn, Color color1, Color color2)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(100, 255, 255, 255);
            btn.ForeColor = Color.White;
            btn.BackColor = color1;
            btn.BackgroundImageLayout = ImageLayout.Stretch;

            // Create dynamic gradient background
            Bitmap bmp = new Bitmap(btn.Width > 0 ? btn.Width : 1, btn.Height > 0 ? btn.Height : 1);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, color1, color2, 90F))
                {
                    g.FillRectangle(brush, rect);
                }
            }
            btn.BackgroundImage = bmp;
        }

        /// <summary>
        /// Resets the progress bar to an empty block style both when locking and when unlocking.
        /// The status text is restored only on unlock, after a failure has already been shown in a
        /// message box.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            txtPath.Enabled = enabled;
            btnBrowse.Enabled = enabled;
            chkDesktopShortcut.Enabled = enabled;
            chkStartMenuShortcut.Enabled = enabled;
            chkLaunchApp.Enabled = enabled;
            btnInstall.Enabled = enabled;
            progressBar.Value = 0;
            progressBar.Style = ProgressBarStyle.Blocks;
            
            if (enabled)
            {
                lblStatus.Text = "Připraveno k instalaci.";
            }
        }
    }
}
