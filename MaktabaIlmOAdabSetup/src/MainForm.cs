/*
 * Runs an installer window that unpacks a zip archive embedded in the executable into a chosen
 * folder, then optionally creates a desktop shortcut and starts ObsaRex.exe from there. The
 * constructor builds every control through InitializeUi, and ApplyLanguage swaps their texts
 * between English and Urdu according to the shared _isUrdu flag. The extract button and, in
 * silent-update mode, the form's Shown event both lead into RunExtractionAsync. That method locks
 * input, unpacks entries on a worker thread while posting progress back to the UI thread, and
 * closes the form on success. In silent mode it first waits for a running ObsaRex process to exit.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MaktabaIlmOAdabSetup
{
    public class MainForm : Form
    {
        /// <summary>
        /// Set once from the command line. It switches to Urdu, starts extraction automatically,
        /// unchecks the shortcut box, waits for ObsaRex to exit and suppresses the success message
        /// box.
        /// </summary>
        private readonly bool _isSilentUpdate;
        /// <summary>
        /// Toggled by the language button and read by ApplyLanguage, the browse dialog and every
        /// message or status text, so all of them follow the current language.
        /// </summary>
        private bool _isUrdu = false;

        /// <summary>
        /// All controls are assigned in InitializeUi, which the constructor runs before anything
        /// reads them; null! only silences nullable warnings until then.
        /// </summary>
        private Panel _headerPanel = null!;
        private PictureBox _logoBox = null!;
        private Label _lblTitle = null!;
        private Label _lblSubtitle = null!;
        private Button _btnLang = null!;
        private Label _lblPrompt = null!;
        private TextBox _txtPath = null!;
        private Button _btnBrowse = null!;
        private CheckBox _chkShortcut = null!;
        private CheckBox _chkLaunch = null!;
        private ProgressBar _progressBar = null!;
        private Label _lblStatus = null!;
        private Button _btnExtract = null!;

        public MainForm(bool isSilentUpdate, string? targetDir)
        {
            // Must be stored before InitializeUi runs, because the initial state of the shortcut
            // checkbox reads it.
            _isSilentUpdate = isSilentUpdate;
            InitializeUi(targetDir);

            if (_isSilentUpdate)
            {
                // Silent updates always show Urdu. ApplyLanguage is needed here because
                // InitializeUi fills the controls with the English texts.
                _isUrdu = true;
                ApplyLanguage();
                // Extraction is deferred to Shown so the window and its progress bar are visible
                // before the work starts.
                this.Shown += async (s, e) => await RunExtractionAsync(true);
            }
        }

        private void InitializeUi(string? targetDir)
        {
            this.Text = "مکتبہ علم و ادب — Maktaba Ilm o Adab";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.ClientSize = new Size(560, 385);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(245, 247, 249);
            this.Font = new Font("Segoe UI", 10F);

            // Set icon safely
            try
            {
                // Reuses the executable's associated icon for the title bar; if that fails, the
                // default icon stays and the form still opens.
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { /* ignore */ }

            // Header Panel
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 86,
                BackColor = Color.FromArgb(11, 59, 43)
            };
            this.Controls.Add(_headerPanel);

            _logoBox = new PictureBox
            {
                Location = new Point(18, 16),
                Size = new Size(54, 54),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            LoadEmbeddedIcon(_logoBox);
            _headerPanel.Controls.Add(_logoBox);

            _lblTitle = new Label
            {
                Location = new Point(84, 15),
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Text = "Maktaba Ilm o Adab (v1.0)"
            };
            _headerPanel.Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Location = new Point(86, 47),
                AutoSize = true,
                ForeColor = Color.FromArgb(180, 224, 206),
                Font = new Font("Segoe UI", 10F),
                Text = "Portable Islamic Digital Library & Research Companion"
            };
            _headerPanel.Controls.Add(_lblSubtitle);

            _btnLang = new Button
            {
                Location = new Point(458, 22),
                Size = new Size(82, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(14, 78, 57),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Text = "اردو",
                Cursor = Cursors.Hand
            };
            _btnLang.FlatAppearance.BorderColor = Color.FromArgb(65, 168, 125);
            _btnLang.FlatAppearance.BorderSize = 1;
            _btnLang.Click += (s, e) =>
            {
                _isUrdu = !_isUrdu;
                ApplyLanguage();
            };
            _headerPanel.Controls.Add(_btnLang);

            // Body content
            _lblPrompt = new Label
            {
                Location = new Point(22, 108),
                Size = new Size(516, 24),
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                Text = "Choose where to extract (unzip) the app:"
            };
            this.Controls.Add(_lblPrompt);

            // A --dir argument wins. Otherwise D:\ is preferred when that drive exists, with C:\
            // as the fallback; for example, no argument plus an existing D drive gives D:\Maktaba
            // Ilm o Adab.
            string defaultPath = !string.IsNullOrWhiteSpace(targetDir)
                ? targetDir!
                : (Directory.Exists("D:\\") ? "D:\\Maktaba Ilm o Adab" : "C:\\Maktaba Ilm o Adab");

            _txtPath = new TextBox
            {
                Location = new Point(22, 140),
                Size = new Size(406, 32),
                Font = new Font("Segoe UI", 10.5F),
                Text = defaultPath
            };
            this.Controls.Add(_txtPath);

            _btnBrowse = new Button
            {
                Location = new Point(438, 138),
                Size = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(14, 122, 83),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Text = "Browse...",
                Cursor = Cursors.Hand
            };
            _btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(14, 122, 83);
            _btnBrowse.FlatAppearance.BorderSize = 1;
            _btnBrowse.Click += BtnBrowse_Click;
            this.Controls.Add(_btnBrowse);

            // Unchecked by default in silent mode, so an update does not recreate the desktop
            // shortcut.
            _chkShortcut = new CheckBox
            {
                Location = new Point(22, 188),
                Size = new Size(516, 26),
                Checked = !_isSilentUpdate,
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(55, 65, 81),
                Text = "Create a shortcut on Desktop automatically"
            };
            this.Controls.Add(_chkShortcut);

            // Checked in both modes, so a silent update restarts ObsaRex.exe after extraction.
            _chkLaunch = new CheckBox
            {
                Location = new Point(22, 218),
                Size = new Size(516, 26),
                Checked = true,
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(55, 65, 81),
                Text = "Launch Maktaba Ilm o Adab after extraction"
            };
            this.Controls.Add(_chkLaunch);

            // The 0–100 range matches the percent computed per entry in RunExtractionAsync.
            _progressBar = new ProgressBar
            {
                Location = new Point(22, 258),
                Size = new Size(516, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            this.Controls.Add(_progressBar);

            _lblStatus = new Label
            {
                Location = new Point(22, 282),
                Size = new Size(516, 24),
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(75, 85, 99),
                Text = "Ready to extract."
            };
            this.Controls.Add(_lblStatus);

            _btnExtract = new Button
            {
                Location = new Point(22, 316),
                Size = new Size(516, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(14, 122, 83),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Text = "Extract / Install Here",
                Cursor = Cursors.Hand
            };
            _btnExtract.FlatAppearance.BorderSize = 0;
            // The async lambda becomes an async void handler, so RunExtractionAsync must deal with
            // its own errors. A second click cannot start a parallel run, because the method
            // disables this button before its first await.
            _btnExtract.Click += async (s, e) => await RunExtractionAsync(true);
            this.Controls.Add(_btnExtract);
        }

        /// <summary>
        /// Rewrites the text of every user-visible control for the current _isUrdu value, and the
        /// status text also depends on silent mode. Called during extraction, it replaces the
        /// progress text until the next progress update arrives.
        /// </summary>
        private void ApplyLanguage()
        {
            if (_isUrdu)
            {
                _lblTitle.Text = "مکتبہ علم و ادب (v1.0)";
                _lblSubtitle.Text = "پورٹیبل اسلامی ڈیجیٹل مکتبہ و تحقیقی سافٹ ویئر";
                // The button shows the language it switches to, not the current one.
                _btnLang.Text = "English";
                _lblPrompt.Text = "ایپ کو کس فولڈر میں ایکسٹریکٹ (انسٹال) کرنا ہے:";
                _btnBrowse.Text = "تلاش کریں...";
                _chkShortcut.Text = "ڈیسک ٹاپ پر شارٹ کٹ خودکار بنائیں";
                _chkLaunch.Text = "مکمل ہونے کے بعد مکتبہ علم و ادب شروع کریں";
                _lblStatus.Text = _isSilentUpdate ? "اپڈیٹ انسٹال ہو رہی ہے..." : "ایکسٹریکٹ کرنے کے لیے تیار ہے۔";
                _btnExtract.Text = "یہاں ایکسٹریکٹ اور انسٹال کریں";
            }
            else
            {
                _lblTitle.Text = "Maktaba Ilm o Adab (v1.0)";
                _lblSubtitle.Text = "Portable Islamic Digital Library & Research Companion";
                _btnLang.Text = "اردو";
                _lblPrompt.Text = "Choose where to extract (unzip) the app:";
                _btnBrowse.Text = "Browse...";
                _chkShortcut.Text = "Create a shortcut on Desktop automatically";
                _chkLaunch.Text = "Launch Maktaba Ilm o Adab after extraction";
                _lblStatus.Text = _isSilentUpdate ? "Installing update..." : "Ready to extract.";
                _btnExtract.Text = "Extract / Install Here";
            }
        }

        private static void LoadEmbeddedIcon(PictureBox box)
        {
            try
            {
                // The image reads from its stream for as long as it lives, so the stream is left open.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app_icon.png");
                if (stream != null)
                {
                    box.Image = Image.FromStream(stream);
                }
            }
            catch { /* ignore */ }
        }

        private void BtnBrowse_Click(object? sender, EventArgs e)
        {
            // The dialog starts in the current path if that exists, otherwise at C:\, and is
            // disposed when the handler returns.
            using var dialog = new FolderBrowserDialog
            {
                Description = _isUrdu ? "فولڈر منتخب کریں" : "Select installation folder",
                SelectedPath = Directory.Exists(_txtPath.Text) ? _txtPath.Text : "C:\\"
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string selected = dialog.SelectedPath;
                // Keeps installs in a dedicated subfolder. Picking D:\Apps yields D:\Apps\Maktaba
                // Ilm o Adab, while a folder already ending in that name, in any case, is kept as
                // is.
                if (!selected.EndsWith("Maktaba Ilm o Adab", StringComparison.OrdinalIgnoreCase))
                {
                    selected = Path.Combine(selected, "Maktaba Ilm o Adab");
                }
                _txtPath.Text = selected;
            }
        }

        /// <summary>
        /// Both callers pass true, so an existing Velvivio.db is never overwritten by this method.
        /// On failure the inputs are re-enabled so the user can retry.
        /// </summary>
        private async Task RunExtractionAsync(bool preserveExistingDb)
        {
            // Reads the textbox, so a path typed by hand or set by --dir is used directly.
            // Whitespace-only input stops here, before any control is disabled.
            string targetDir = _txtPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(targetDir))
            {
                MessageBox.Show(_isUrdu ? "براہ کرم درست فولڈر منتخب کریں۔" : "Please enter a valid folder path.",
                    "Maktaba Ilm o Adab", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Inputs are locked before the first await, so a second click or a path edit cannot
            // start an overlapping run.
            _btnExtract.Enabled = false;
            _btnBrowse.Enabled = false;
            _txtPath.Enabled = false;
            _chkShortcut.Enabled = false;
            _chkLaunch.Enabled = false;

            try
            {
                // If running a silent update, wait about 5s for the main app process to close
                if (_isSilentUpdate)
                {
                    // Polls up to 15 times at 350 ms, about 5.25 s in all. If ObsaRex is still
                    // running after that, extraction goes ahead anyway, and locked files are left
                    // to the retries in RetryWriteEntry.
                    for (int i = 0; i < 15; i++)
                    {
                        // Matches by process name without the .exe extension.
                        if (System.Diagnostics.Process.GetProcessesByName("ObsaRex").Length == 0)
                        {
                            break; // Closed!
                        }
                        await Task.Delay(350);
                    }
                }

                // Create target folder and the PDF subdirectory instantly
                Directory.CreateDirectory(targetDir);
                // PDF is created even if the archive holds no entries under it.
                Directory.CreateDirectory(Path.Combine(targetDir, "PDF"));

                // Unpacking runs on a thread-pool thread so the window keeps responding. Any
                // exception thrown inside resurfaces at this await and reaches the catch below.
                await Task.Run(() =>
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    using var payloadStream = assembly.GetManifestResourceStream("Velvivio_Portable.zip")
                        ?? throw new InvalidOperationException("Embedded archive Velvivio_Portable.zip not found.");

                    using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
                    // Math.Max prevents a division by zero when the archive is empty; in that case
                    // the loop below simply does nothing.
                    int total = Math.Max(1, archive.Entries.Count);
                    int current = 0;

                    foreach (var entry in archive.Entries)
                    {
                        current++;
                        // GetFullPath resolves any .. segments in the entry name, so the check
                        // below compares resolved paths.
                        string destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));

                        // Guard against zip path traversal vulnerabilities
                        if (!destPath.StartsWith(Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase))
                        {
                            // Rejected entries post no progress update, but current was already
                            // incremented, so later percentages still count them.
                            continue;
                        }

                        // Zip directory entries have an empty Name, because their FullName ends in
                        // a slash.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // Directory
                            Directory.CreateDirectory(destPath);
                        }
                        else
                        {
                            // File
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                            // Skips only when the database already exists at that location; a
                            // fresh install still writes it.
                            if (preserveExistingDb && entry.Name.Equals("Velvivio.db", StringComparison.OrdinalIgnoreCase) && File.Exists(destPath))
                            {
                                // Skip overwriting existing Velvivio.db on auto-update
                                continue;
                            }
                            // Overwrites existing files and retries when they are briefly locked.
                            RetryWriteEntry(entry, destPath);
                        }

                        // Example: entry 10 of 40 gives 25. The clamp keeps the value inside the
                        // progress bar's range.
                        int percent = (int)((current * 100.0) / total);
                        percent = Math.Clamp(percent, 0, 100);

                        // Update UI on UI thread
                        this.BeginInvoke(new Action(() =>
                        {
                            // BeginInvoke posts without waiting, so the worker never blocks on a
                            // repaint. percent and entry are fresh for each iteration, so each
                            // posted update shows its own values.
                            _progressBar.Value = percent;
                            _lblStatus.Text = _isUrdu ? $"ایکسٹریکٹ جاری ہے: {percent}% ({entry.Name})" : $"Extracting: {percent}% ({entry.Name})";
                        }));
                    }
                });

                // Completed
                if (_chkShortcut.Checked)
                {
                    // Errors are swallowed inside this call, so a failed shortcut never turns a
                    // finished extraction into an error.
                    CreateDesktopShortcut(targetDir);
                }

                // Controls are used directly here because the await above resumed on the UI
                // thread.
                _progressBar.Value = 100;
                _lblStatus.Text = _isUrdu ? "مکمل ہو گیا!" : "Extraction complete!";

                if (_chkLaunch.Checked)
                {
                    string exePath = Path.Combine(targetDir, "ObsaRex.exe");
                    // If the archive did not contain ObsaRex.exe, nothing is launched and no
                    // message is shown.
                    if (File.Exists(exePath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = targetDir,
                            UseShellExecute = true
                        });
                    }
                }
                else if (!_isSilentUpdate)
                {
                    // Shown only when the launch box is unchecked and the run is not silent.
                    MessageBox.Show(_isUrdu ? "ایپ کامیابی سے انسٹال ہو گئی!" : "Maktaba Ilm o Adab installed successfully!", "Maktaba Ilm o Adab", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Closing the only form ends Application.Run, which ends the setup process.
                this.Close();
            }
            catch (Exception ex)
            {
                // Partially extracted files stay in place. A retry overwrites them, except an
                // existing Velvivio.db.
                MessageBox.Show((_isUrdu ? "خرابی پیش آئی:\n" : "Extraction error:\n") + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _btnExtract.Enabled = true;
                _btnBrowse.Enabled = true;
                _txtPath.Enabled = true;
                _chkShortcut.Enabled = true;
                _chkLaunch.Enabled = true;
            }
        }

        /// <summary>
        /// Makes up to five attempts with 500 ms pauses, about 2 s of waiting in total. The when
        /// filter lets an IOException on the fifth attempt escape to the catch in
        /// RunExtractionAsync, and other exception types are never retried.
        /// </summary>
        private static void RetryWriteEntry(ZipArchiveEntry entry, string destPath)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    entry.ExtractToFile(destPath, overwrite: true);
                    break;
                }
                catch (IOException) when (i < 4)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Builds a .lnk through the WScript.Shell COM object in a hidden PowerShell process. The
        /// shortcut targets ObsaRex.exe, uses the install folder as working directory, and takes
        /// app_icon.ico as its icon only when that file exists.
        /// </summary>
        private static void CreateDesktopShortcut(string targetDir)
        {
            try
            {
                string exePath = Path.Combine(targetDir, "ObsaRex.exe");
                string iconPath = Path.Combine(targetDir, "app_icon.ico");
                // The shortcut name is fixed, so reinstalling saves over the same desktop
                // shortcut.
                string lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "مکتبہ علم و ادب.lnk");

                // Use PowerShell to create a standard Windows Shortcut (.lnk)
                string psCommand = $"$ws = New-Object -ComObject WScript.Shell; " +
                                   $"$s = $ws.CreateShortcut('{lnkPath.Replace("'", "''")}'); " +
                                   $"$s.TargetPath = '{exePath.Replace("'", "''")}'; " +
                                   $"$s.WorkingDirectory = '{targetDir.Replace("'", "''")}'; " +
                                   $"if (Test-Path '{iconPath.Replace("'", "''")}') {{ $s.IconLocation = '{iconPath.Replace("'", "''")}' }}; " +
                                   $"$s.Save()";

                // The whole script goes in double quotes as one -Command argument. Bypass lets it
                // run whatever the local script policy is, and no console window appears.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + psCommand + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using var proc = System.Diagnostics.Process.Start(psi);
                // Blocks the UI thread for at most 5 s. If PowerShell takes longer, setup
                // continues without waiting for the shortcut.
                proc?.WaitForExit(5000);
            }
            catch { /* ignore shortcut errors */ }
        }
    }
}
