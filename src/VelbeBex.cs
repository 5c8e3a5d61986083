/*
 * Detects the installed Chrome version, looks up the matching ChromeDriver release on public
 * download endpoints, and replaces chromedriver.exe in the application's startup folder with the
 * downloaded driver. When the form is shown, and on each Refresh click, DetectVersionsAsync reads
 * the version from the executable or the registry. It then asks GetMatchingDriverAsync for a
 * driver version and ZIP URL and stores them in fields that decide whether Update is enabled.
 * BtnUpdate_Click downloads the ZIP to a temp file, extracts the driver into a temp folder, stops
 * running driver processes and copies the file over the old one, reporting 0 to 100 through
 * SetProgress. The CancellationTokenSource and the UpdateCompleted flag are shared by the update,
 * the Cancel button and form closing: cancelling stops the pipeline, and the flag keeps late
 * progress reports from moving the bar back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Chromedriver_VelbeBex
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public class VelbeBex : Form
    {
        /// <summary>
        /// Exists only while an update runs: BtnUpdate_Click creates it, and its finally block
        /// disposes it and sets it back to null, which is why Cancel and form closing check for
        /// null before cancelling.
        /// </summary>
        private CancellationTokenSource CancelSource;

        /// <summary>
        /// ZIP address of the driver matched by the last detection. It is reset at the start of
        /// every detection and stays empty unless the lookup succeeds, so BtnUpdate_Click treats an
        /// empty value as nothing to install.
        /// </summary>
        private string DriverDownloadUrl;
        /// <summary>
        /// Driver version shown in TextBox2 after a successful lookup; it is cleared and set
        /// together with the URL.
        /// </summary>
        private string MatchedDriverVersion;

        /// <summary>
        /// Gate for SetProgress: while it is true, any value below 100 is ignored. It becomes true
        /// when an update ends in any way and when Cancel or closing is hit, and becomes false only
        /// when a new update begins.
        /// </summary>
        private bool UpdateCompleted;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Backing fields for the control properties below. Code reaches the controls through those
        /// properties, whose setters for the three buttons also attach the Click handlers.
        /// </summary>
        private Button _BtnCancel;
        private PictureBox _PictureBox1;
        private ProgressBar _ProgressBar1;
        private Button _BtnUpdate;
        private TextBox _TextBox1;
        private TextBox _TextBox2;
        private Label _Label1;
        private Label _Label2;
        private Label _Label3;
        private Label _LblPercentage;
        private Button _BtnRefresh;

        public VelbeBex()
        {
            // Both handlers are attached before InitializeComponent runs; Shown starts the first
            // detection and FormClosing cancels a running update.
            Shown += VelbeBex_Shown;
            FormClosing += VelbeBex_FormClosing;

            DriverDownloadUrl = string.Empty;
            MatchedDriverVersion = string.Empty;

            UpdateCompleted = false;

            // Creates the controls through the properties, which wires the Click handlers of
            // Cancel, Update and Refresh.
            InitializeComponent();
        }

        /// <summary>
        /// Builds a small modal dialog in code and offers to open the startup folder in
        /// explorer.exe; the using block disposes the popup and the controls it holds once it
        /// closes.
        /// </summary>
        private void ShowUpdateCompletedDialog()
        {
            using (Form popup = new Form())
            {
                popup.Text = "Update Completed";
                popup.StartPosition = FormStartPosition.CenterParent;

                popup.FormBorderStyle = FormBorderStyle.FixedDialog;
                popup.MaximizeBox = false;
                popup.MinimizeBox = false;
                popup.ShowInTaskbar = false;

                popup.ClientSize = new Size(420, 185);
                popup.BackColor = Color.White;

                Label lblMessage = new Label();
                lblMessage.AutoSize = false;
                lblMessage.Location = new Point(25, 25);
                lblMessage.Size = new Size(370, 80);
                lblMessage.TextAlign = ContentAlignment.MiddleCenter;
                lblMessage.Font = new Font("Segoe UI", 11.0f, FontStyle.Regular);

                lblMessage.Text =
                    "Chromedriver Updated.." +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Open folder Now?";

                Button btnOpenFolder = new Button();
                btnOpenFolder.Text = "OK Open Folder";
                btnOpenFolder.Size = new Size(145, 38);
                btnOpenFolder.Location = new Point(55, 125);
                // Setting DialogResult on each button makes a click close the modal dialog and
                // return that value from ShowDialog, so no Click handlers are needed.
                btnOpenFolder.DialogResult = DialogResult.OK;

                Button btnClose = new Button();
                btnClose.Text = "Close";
                btnClose.Size = new Size(145, 38);
                btnClose.Location = new Point(220, 125);
                btnClose.DialogResult = DialogResult.Cancel;

                popup.Controls.Add(lblMessage);
                popup.Controls.Add(btnOpenFolder);
                popup.Controls.Add(btnClose);

                // Enter triggers the open-folder button and Escape the close button.
                popup.AcceptButton = btnOpenFolder;
                popup.CancelButton = btnClose;

                // Passing this as owner gives CenterParent its reference window; only OK opens the
                // folder.
                if (popup.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // The startup path is wrapped in quotes so that a folder name with spaces
                        // reaches explorer.exe as one argument; it is the same folder
                        // ReplaceOldDriverAsync writes chromedriver.exe into.
                        Process.Start(
                            "explorer.exe",
                            "\"" + Application.StartupPath + "\""
                        );
                    }
                    catch (Exception ex)
                    {
                        // A failure to launch explorer is reported but does not affect the update
                        // that has already finished.
                        MessageBox.Show(
                            "Folder could not be opened." +
                            Environment.NewLine +
                            ex.Message,
                            "Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Marks the run as finished first, so SetProgress drops any progress report still pending
        /// from the download. It then signals the token and quits the application without waiting
        /// for the update task to unwind.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            UpdateCompleted = true;

            if (CancelSource != null)
                CancelSource.Cancel();

            Application.Exit();
        }

        /// <summary>
        /// Raised for any close, including the one Application.Exit triggers; cancelling here ends
        /// a running download, delay or copy retry loop at its next token check.
        /// </summary>
        private void VelbeBex_FormClosing(
            object sender,
            FormClosingEventArgs e)
        {
            UpdateCompleted = true;

            if (CancelSource != null)
                CancelSource.Cancel();
        }

        /// <summary>
        /// Single entry point for the bar and the percentage label. The update steps call it
        /// directly, and DownloadFileAsync calls it as its progress callback.
        /// </summary>
        private void SetProgress(int value)
        {
            // After completion or cancellation only 100 gets through, so a late download report
            // such as 45 cannot pull the bar back, while the final 100 after a successful copy
            // still shows.
            if (UpdateCompleted && value < 100)
                return;

            // Clamped because ProgressBar.Value throws for values outside Minimum to Maximum; for
            // example, 130 becomes 100 and -5 becomes 0.
            value = Math.Max(0, Math.Min(100, value));

            // The range is set again on every call so that it always matches the clamp above.
            ProgressBar1.Minimum = 0;
            ProgressBar1.Maximum = 100;
            ProgressBar1.Value = value;

            LblPercentage.Text = value + "%";

            // Refresh repaints at once, so the new value shows even when the UI thread goes
            // straight on to synchronous work such as extraction.
            ProgressBar1.Refresh();
            LblPercentage.Refresh();
        }

        /// <summary>
        /// Returns the first non-blank version found. It checks the file version of chrome.exe in
        /// three install folders, then four registry combinations; an empty string from the last
        /// registry read means Chrome was not found.
        /// </summary>
        private string GetInstalledChromeVersion()
        {
            string[] paths =
            {
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                    "Google\\Chrome\\Application\\chrome.exe"),

                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFilesX86),
                    "Google\\Chrome\\Application\\chrome.exe"),

                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Google\\Chrome\\Application\\chrome.exe")
            };

            // The order decides which install wins when several exist: the Program Files folder
            // first, then Program Files (x86), then the per-user local application data folder.
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    FileVersionInfo info =
                        FileVersionInfo.GetVersionInfo(path);

                    // A file that exists but reports no version falls through to the next
                    // candidate instead of ending the search.
                    if (!string.IsNullOrWhiteSpace(
                        info.FileVersion))
                    {
                        return
                            info.FileVersion.Trim();
                    }
                }
            }

            // The registry fallback tries the current user before the local machine and, within
            // each, the 64-bit view before the 32-bit one, stopping at the first non-blank value.
            string version =
                ReadChromeRegistry(
                    RegistryHive.CurrentUser,
                    RegistryView.Registry64);

            if (!string.IsNullOrWhiteSpace(version))
                return version;

            version =
                ReadChromeRegistry(
                    RegistryHive.CurrentUser,
                    RegistryView.Registry32);

            if (!string.IsNullOrWhiteSpace(version))
                return version;

            version =
                ReadChromeRegistry(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);

            if (!string.IsNullOrWhiteSpace(version))
                return version;

            version =
                ReadChromeRegistry(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32);

            // Returned as it is, so the result is empty when every lookup failed.
            return version;
        }

        /// <summary>
        /// Reads the version value under the BLBeacon key for one hive and view. A missing key or
        /// value, or any exception such as denied access, yields an empty string.
        /// </summary>
        private string ReadChromeRegistry(
            RegistryHive hive,
            RegistryView view)
        {
            try
            {
                // OpenBaseKey with an explicit view lets a 32-bit process read the 64-bit view,
                // and the other way round.
                using (RegistryKey baseKey =
                    RegistryKey.OpenBaseKey(
                        hive,
                        view))
                {
                    using (RegistryKey key =
                        baseKey.OpenSubKey(
                            "SOFTWARE\\Google\\Chrome\\BLBeacon"))
                    {
                        if (key != null)
                        {
                            object value =
                                key.GetValue(
                                    "version");

                            if (value != null)
                            {
                                // ToString also covers a value stored as a non-string type, and
                                // the trim keeps stray whitespace out of the later version split.
                                return
                                    value.ToString()
                                    .Trim();
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies the first chromedriver.exe entry in the ZIP to a flat path in extractFolder and
        /// returns that path. The entry is matched by file name only, case-insensitively, so it is
        /// found inside a subfolder such as chromedriver-win64/ as well as at the archive root.
        /// </summary>
        private string ExtractChromeDriver(
            string zipPath,
            string extractFolder)
        {
            string tempDriver =
                Path.Combine(
                    extractFolder,
                    "chromedriver.exe");

            using (FileStream fileStream =
                File.OpenRead(zipPath))
            using (ZipArchive archive =
                new ZipArchive(
                    fileStream,
                    ZipArchiveMode.Read))
            {
                ZipArchiveEntry driverEntry =
                    null;

                foreach (ZipArchiveEntry entry
                    in archive.Entries)
                {
                    if (string.Equals(
                        Path.GetFileName(
                            entry.FullName),
                        "chromedriver.exe",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        driverEntry = entry;
                        break;
                    }
                }

                // An archive without the driver throws here, and BtnUpdate_Click reports this as a
                // failed update.
                if (driverEntry == null)
                {
                    throw new Exception(
                        "chromedriver.exe was not found inside ZIP.");
                }

                // FileMode.Create overwrites any file of the same name, and FileShare.None keeps
                // other processes from opening it until the copy ends; both streams close before
                // the archive and the ZIP file stream do.
                using (Stream sourceStream =
                    driverEntry.Open())
                using (FileStream destinationStream =
                    new FileStream(
                        tempDriver,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                {
                    sourceStream.CopyTo(
                        destinationStream);
                }
            }

            return tempDriver;
        }

        /// <summary>
        /// Disposes the component container and then always lets the base Form release its own
        /// resources, even if the first step throws.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Builds the borderless window: a header label, an image, two text boxes (TextBox1 for the
        /// detected Chrome version, TextBox2 for the matched driver), a thin progress bar with its
        /// percentage label, and the Refresh, Update and Cancel buttons. Assigning through the
        /// properties wires the button Click handlers. Layout is suspended while the controls are
        /// set up and resumed once at the end. Because FormBorderStyle is None there is no title
        /// bar, so Cancel is the visible way to close the window.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            global::System.ComponentModel.ComponentResourceManager resources =
                new global::System.ComponentModel.ComponentResourceManager(
                    typeof(VelbeBex));

            this.BtnCancel =
                new System.Windows.Forms.Button();

            this.PictureBox1 =
                new System.Windows.Forms.PictureBox();

            this.ProgressBar1 =
                new System.Windows.Forms.ProgressBar();

            this.BtnUpdate =
                new System.Windows.Forms.Button();

            this.TextBox1 =
                new System.Windows.Forms.TextBox();

            this.TextBox2 =
                new System.Windows.Forms.TextBox();

            this.Label1 =
                new System.Windows.Forms.Label();

            this.Label2 =
                new System.Windows.Forms.Label();

            this.Label3 =
                new System.Windows.Forms.Label();

            this.LblPercentage =
                new System.Windows.Forms.Label();

            this.BtnRefresh =
                new System.Windows.Forms.Button();

            ((System.ComponentModel.ISupportInitialize)
                this.PictureBox1)
                .BeginInit();

            this.SuspendLayout();

            this.BtnCancel.BackColor =
                System.Drawing.SystemColors.ControlText;

            this.BtnCancel.FlatAppearance.BorderColor =
                System.Drawing.Color.White;

            this.BtnCancel.FlatAppearance.CheckedBackColor =
                System.Drawing.Color.Silver;

            this.BtnCancel.FlatStyle =
                System.Windows.Forms.FlatStyle.Flat;

            this.BtnCancel.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.BtnCancel.ForeColor =
                System.Drawing.Color.White;

            this.BtnCancel.Location =
                new System.Drawing.Point(273, 175);

            this.BtnCancel.Name =
                "BtnCancel";

            this.BtnCancel.Size =
                new System.Drawing.Size(211, 42);

            this.BtnCancel.TabIndex = 0;

            this.BtnCancel.Text =
                "Cancel";

            this.BtnCancel.UseVisualStyleBackColor =
                false;

            this.PictureBox1.BorderStyle =
                System.Windows.Forms.BorderStyle.Fixed3D;

            this.PictureBox1.Image =
                global::Chromedriver_VelbeBex
                .My
                .Resources
                .Resources
                .chrome_powershell_square_removebg_preview;

            this.PictureBox1.Location =
                new System.Drawing.Point(12, 71);

            this.PictureBox1.Name =
                "PictureBox1";

            this.PictureBox1.Size =
                new System.Drawing.Size(151, 151);

            this.PictureBox1.SizeMode =
                System.Windows.Forms.PictureBoxSizeMode.StretchImage;

            this.PictureBox1.TabIndex = 1;

            this.PictureBox1.TabStop =
                false;

            this.ProgressBar1.Location =
                new System.Drawing.Point(197, 152);

            this.ProgressBar1.Name =
                "ProgressBar1";

            this.ProgressBar1.Size =
                new System.Drawing.Size(516, 10);

            this.ProgressBar1.TabIndex = 2;

            this.BtnUpdate.BackColor =
                System.Drawing.SystemColors.ControlText;

            this.BtnUpdate.FlatAppearance.BorderColor =
                System.Drawing.Color.White;

            this.BtnUpdate.FlatAppearance.CheckedBackColor =
                System.Drawing.Color.Silver;

            this.BtnUpdate.FlatStyle =
                System.Windows.Forms.FlatStyle.Flat;

            this.BtnUpdate.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.BtnUpdate.ForeColor =
                System.Drawing.Color.White;

            this.BtnUpdate.Location =
                new System.Drawing.Point(499, 175);

            this.BtnUpdate.Name =
                "BtnUpdate";

            this.BtnUpdate.Size =
                new System.Drawing.Size(211, 42);

            this.BtnUpdate.TabIndex = 0;

            this.BtnUpdate.Text =
                "Update";

            this.BtnUpdate.UseVisualStyleBackColor =
                false;

            this.TextBox1.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.8f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.TextBox1.Location =
                new System.Drawing.Point(197, 107);

            this.TextBox1.Name =
                "TextBox1";

            this.TextBox1.Size =
                new System.Drawing.Size(255, 28);

            this.TextBox1.TabIndex = 3;

            this.TextBox2.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.8f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.TextBox2.Location =
                new System.Drawing.Point(458, 107);

            this.TextBox2.Name =
                "TextBox2";

            this.TextBox2.Size =
                new System.Drawing.Size(255, 28);

            this.TextBox2.TabIndex = 4;

            this.Label1.AutoSize =
                true;

            this.Label1.Font =
                new System.Drawing.Font(
                    "Comic Sans MS",
                    16.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.Label1.ForeColor =
                System.Drawing.Color.White;

            this.Label1.Location =
                new System.Drawing.Point(22, 18);

            this.Label1.Name =
                "Label1";

            this.Label1.Size =
                new System.Drawing.Size(499, 39);

            this.Label1.TabIndex = 5;

            this.Label1.Text =
                "VelbeBex ChromeDriver Updater";

            this.Label2.AutoSize =
                true;

            this.Label2.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.Label2.ForeColor =
                System.Drawing.Color.White;

            this.Label2.Location =
                new System.Drawing.Point(197, 80);

            this.Label2.Name =
                "Label2";

            this.Label2.Size =
                new System.Drawing.Size(237, 20);

            this.Label2.TabIndex = 6;

            this.Label2.Text =
                "Your Chrome Browser Version";

            this.Label3.AutoSize =
                true;

            this.Label3.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.Label3.ForeColor =
                System.Drawing.Color.White;

            this.Label3.Location =
                new System.Drawing.Point(463, 80);

            this.Label3.Name =
                "Label3";

            this.Label3.Size =
                new System.Drawing.Size(169, 20);

            this.Label3.TabIndex = 6;

            this.Label3.Text =
                "Latest Driver Version";

            this.LblPercentage.AutoSize =
                true;

            this.LblPercentage.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    12.0f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.LblPercentage.ForeColor =
                System.Drawing.Color.FromArgb(
                    255,
                    255,
                    128);

            this.LblPercentage.Location =
                new System.Drawing.Point(179, 185);

            this.LblPercentage.Name =
                "LblPercentage";

            this.LblPercentage.Size =
                new System.Drawing.Size(41, 25);

            this.LblPercentage.TabIndex = 7;

            this.LblPercentage.Text =
                "0%";

            this.BtnRefresh.BackColor =
                System.Drawing.SystemColors.ControlText;

            this.BtnRefresh.FlatAppearance.BorderColor =
                System.Drawing.Color.White;

            this.BtnRefresh.FlatAppearance.CheckedBackColor =
                System.Drawing.Color.Silver;

            this.BtnRefresh.FlatStyle =
                System.Windows.Forms.FlatStyle.Flat;

            this.BtnRefresh.Font =
                new System.Drawing.Font(
                    "Microsoft Sans Serif",
                    10.2f,
                    System.Drawing.FontStyle.Regular,
                    System.Drawing.GraphicsUnit.Point,
                    ((byte)(0)));

            this.BtnRefresh.ForeColor =
                System.Drawing.Color.White;

            this.BtnRefresh.Location =
                new System.Drawing.Point(591, 18);

            this.BtnRefresh.Name =
                "BtnRefresh";

            this.BtnRefresh.Size =
                new System.Drawing.Size(122, 42);

            this.BtnRefresh.TabIndex = 0;

            this.BtnRefresh.Text =
                "Refresh";

            this.BtnRefresh.UseVisualStyleBackColor =
                false;

            this.AutoScaleDimensions =
                new System.Drawing.SizeF(
                    8f,
                    16f);

            this.AutoScaleMode =
                System.Windows.Forms.AutoScaleMode.Font;

            this.BackColor =
                System.Drawing.SystemColors.ControlText;

            this.ClientSize =
                new System.Drawing.Size(748, 242);

            this.Controls.Add(
                this.LblPercentage);

            this.Controls.Add(
                this.Label3);

            this.Controls.Add(
                this.Label2);

            this.Controls.Add(
                this.Label1);

            this.Controls.Add(
                this.TextBox2);

            this.Controls.Add(
                this.TextBox1);

            this.Controls.Add(
                this.ProgressBar1);

            this.Controls.Add(
                this.PictureBox1);

            this.Controls.Add(
                this.BtnRefresh);

            this.Controls.Add(
                this.BtnUpdate);

            this.Controls.Add(
                this.BtnCancel);

            this.FormBorderStyle =
                System.Windows.Forms.FormBorderStyle.None;

            this.Icon =
                ((System.Drawing.Icon)(
                    resources.GetObject(
                        "$this.Icon")));

            this.Name =
                "VelbeBex";

            this.StartPosition =
                System.Windows.Forms.FormStartPosition
                    .CenterScreen;

            this.Text =
                "VelbeBex Pakistan";

            ((System.ComponentModel.ISupportInitialize)
                this.PictureBox1)
                .EndInit();

            this.ResumeLayout(false);

            this.PerformLayout();
        }

        /// <summary>
        /// Like the other button properties, the setter detaches BtnCancel_Click from the control
        /// being replaced and attaches it to the new one, so swapping the control never leaves two
        /// handlers or a handler on an old button.
        /// </summary>
        internal virtual Button BtnCancel
        {
            get
            {
                return this._BtnCancel;
            }

            // Synchronized makes the setter hold a lock on the form instance, so the detach,
            // assign and attach steps cannot interleave between threads.
            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                // A new delegate still removes the old subscription, because delegates compare
                // equal when their target and method match.
                EventHandler handler =
                    new EventHandler(
                        this.BtnCancel_Click);

                if (this._BtnCancel != null)
                    this._BtnCancel.Click -= handler;

                this._BtnCancel = value;

                if (this._BtnCancel != null)
                    this._BtnCancel.Click += handler;
            }
        }

        internal virtual PictureBox PictureBox1
        {
            get
            {
                return this._PictureBox1;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._PictureBox1 = value;
            }
        }

        internal virtual ProgressBar ProgressBar1
        {
            get
            {
                return this._ProgressBar1;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._ProgressBar1 = value;
            }
        }

        internal virtual Button BtnUpdate
        {
            get
            {
                return this._BtnUpdate;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                // Same wiring as BtnCancel, for the Update click.
                EventHandler handler =
                    new EventHandler(
                        this.BtnUpdate_Click);

                if (this._BtnUpdate != null)
                    this._BtnUpdate.Click -= handler;

                this._BtnUpdate = value;

                if (this._BtnUpdate != null)
                    this._BtnUpdate.Click += handler;
            }
        }

        internal virtual TextBox TextBox1
        {
            get
            {
                return this._TextBox1;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._TextBox1 = value;
            }
        }

        internal virtual TextBox TextBox2
        {
            get
            {
                return this._TextBox2;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._TextBox2 = value;
            }
        }

        internal virtual Label Label1
        {
            get
            {
                return this._Label1;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._Label1 = value;
            }
        }

        internal virtual Label Label2
        {
            get
            {
                return this._Label2;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._Label2 = value;
            }
        }

        internal virtual Label Label3
        {
            get
            {
                return this._Label3;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._Label3 = value;
            }
        }

        internal virtual Label LblPercentage
        {
            get
            {
                return this._LblPercentage;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                this._LblPercentage = value;
            }
        }

        internal virtual Button BtnRefresh
        {
            get
            {
                return this._BtnRefresh;
            }

            [global::System.Runtime.CompilerServices
                .MethodImpl(
                    global::System.Runtime.CompilerServices
                        .MethodImplOptions.Synchronized)]
            set
            {
                // Same wiring, for the Refresh click.
                EventHandler handler =
                    new EventHandler(
                        this.BtnRefresh_Click);

                if (this._BtnRefresh != null)
                    this._BtnRefresh.Click -= handler;

                this._BtnRefresh = value;

                if (this._BtnRefresh != null)
                    this._BtnRefresh.Click += handler;
            }
        }

        /// <summary>
        /// Turns a Chrome version into a driver version and a ZIP URL. From major version 115 it
        /// queries the Chrome for Testing endpoints, first for the exact build and then for the
        /// major version; below 115 it uses the older ChromeDriver storage. For example,
        /// 120.0.6099.109 gives build 120.0.6099 and a lookup of LATEST_RELEASE_120.0.6099. Errors
        /// and cancellation pass through to the caller.
        /// </summary>
        private async Task<Tuple<string, string>>
            GetMatchingDriverAsync(
            string chromeVersion,
            CancellationToken
                cancellationToken)
        {
            string[] parts =
                chromeVersion.Split('.');

            // At least major, minor and build are needed, so a value such as 120.0 throws here.
            if (parts.Length < 3)
            {
                throw new Exception(
                    "Invalid Chrome version.");
            }

            int chromeMajor;

            if (!int.TryParse(
                parts[0],
                out chromeMajor))
            {
                throw new Exception(
                    "Invalid Chrome major version.");
            }

            // Only the first three parts form the lookup key, and the fourth part is ignored; for
            // example, 114.0.5735.199 becomes 114.0.5735.
            string chromeBuild =
                parts[0] + "." +
                parts[1] + "." +
                parts[2];

            string driverVersion =
                string.Empty;

            string downloadUrl =
                string.Empty;

            bool exactLookupFailed =
                false;

            // Versions below 115 take the legacy branch.
            if (chromeMajor >= 115)
            {
                try
                {
                    string exactReleaseUrl =
                        "https://googlechromelabs.github.io" +
                        "/chrome-for-testing" +
                        "/LATEST_RELEASE_" +
                        chromeBuild;

                    driverVersion =
                        await DownloadTextAsync(
                            exactReleaseUrl,
                            cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must escape here rather than fall into the broad catch below,
                    // which would otherwise go on to the major-version lookup after the user
                    // cancelled.
                    throw;
                }
                catch
                {
                    // Any other failure, such as an error status for an unknown build, is recorded
                    // so that the major-version lookup below runs instead.
                    exactLookupFailed =
                        true;
                }

                // Also runs when the exact lookup returned blank text; if this second request
                // fails, its exception leaves the method.
                if (exactLookupFailed ||
                    string.IsNullOrWhiteSpace(
                    driverVersion))
                {
                    string majorReleaseUrl =
                        "https://googlechromelabs.github.io" +
                        "/chrome-for-testing" +
                        "/LATEST_RELEASE_" +
                        parts[0];

                    driverVersion =
                        await DownloadTextAsync(
                            majorReleaseUrl,
                            cancellationToken);
                }

                string platformCode;

                // Chosen by the operating system rather than by this process's bitness, so a
                // 32-bit process on 64-bit Windows still fetches the win64 driver.
                if (Environment.Is64BitOperatingSystem)
                    platformCode = "win64";
                else
                    platformCode = "win32";

                // The version comes from the server response; a response of 120.0.6099.109 on
                // 64-bit Windows gives
                // /chrome-for-testing-public/120.0.6099.109/win64/chromedriver-win64.zip.
                downloadUrl =
                    "https://storage.googleapis.com" +
                    "/chrome-for-testing-public" +
                    "/" +
                    driverVersion.Trim() +
                    "/" +
                    platformCode +
                    "/chromedriver-" +
                    platformCode +
                    ".zip";
            }
            else
            {
                // Older versions use one lookup keyed by build, with no major-only fallback, so a
                // failure here ends the method.
                string legacyReleaseUrl =
                    "https://chromedriver.storage.googleapis.com" +
                    "/LATEST_RELEASE_" +
                    chromeBuild;

                driverVersion =
                    await DownloadTextAsync(
                        legacyReleaseUrl,
                        cancellationToken);

                // Only the win32 archive is requested on this branch, whatever the bitness of the
                // operating system.
                downloadUrl =
                    "https://chromedriver.storage.googleapis.com" +
                    "/" +
                    driverVersion.Trim() +
                    "/chromedriver_win32.zip";
            }

            // Item1 is the trimmed driver version and Item2 the ZIP URL; DetectVersionsAsync
            // stores them in the two fields.
            return
                Tuple.Create(
                    driverVersion.Trim(),
                    downloadUrl);
        }

        /// <summary>
        /// Fetches a short text body, such as a version from a LATEST_RELEASE endpoint, and returns
        /// it trimmed. A non-success status throws HttpRequestException, and an elapsed 30-second
        /// timeout surfaces as TaskCanceledException.
        /// </summary>
        private async Task<string> DownloadTextAsync(
            string url,
            CancellationToken
                cancellationToken)
        {
            using (HttpClient client =
                new HttpClient())
            {
                client.Timeout =
                    TimeSpan.FromSeconds(30);

                using (HttpResponseMessage response =
                    await client.GetAsync(
                        url,
                        cancellationToken))
                {
                    response
                        .EnsureSuccessStatusCode();

                    string content =
                        await response
                            .Content
                            .ReadAsStringAsync();

                    return content.Trim();
                }
            }
        }

        /// <summary>
        /// Streams the response to destinationPath in 81920-byte chunks and maps download progress
        /// onto 0 to 90, leaving 92 to 100 for the later steps. Without a usable Content-Length
        /// header no progress is reported along the way, and the bar only jumps to 90 at the end.
        /// </summary>
        private async Task DownloadFileAsync(
            string url,
            string destinationPath,
            Action<int> progressAction,
            CancellationToken
                cancellationToken)
        {
            using (HttpClient client =
                new HttpClient())
            {
                client.Timeout =
                    TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in pieces below instead of being buffered in memory first.
                using (HttpResponseMessage response =
                    await client.GetAsync(
                        url,
                        HttpCompletionOption
                            .ResponseHeadersRead,
                        cancellationToken))
                {
                    response
                        .EnsureSuccessStatusCode();

                    long? totalBytes =
                        response
                            .Content
                            .Headers
                            .ContentLength;

                    // FileMode.Create truncates an existing file, and the last two arguments give
                    // an 81920-byte buffer and asynchronous file I/O.
                    using (Stream contentStream =
                        await response
                            .Content
                            .ReadAsStreamAsync())
                    using (FileStream fileStream =
                        new FileStream(
                            destinationPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            81920,
                            true))
                    {
                        byte[] buffer =
                            new byte[81920];

                        long totalRead = 0;

                        while (true)
                        {
                            int read =
                                await contentStream
                                    .ReadAsync(
                                        buffer,
                                        0,
                                        buffer.Length,
                                        cancellationToken);

                            // A read of 0 bytes marks the end of the body.
                            if (read == 0)
                                break;

                            await fileStream
                                .WriteAsync(
                                    buffer,
                                    0,
                                    read,
                                    cancellationToken);

                            totalRead += read;

                            // Progress is worked out only when the length is known and positive,
                            // which also keeps the division below from dividing by zero.
                            if (totalBytes
                                .HasValue &&
                                totalBytes.Value > 0)
                            {
                                // Multiplying before dividing keeps the precision in long
                                // arithmetic: 4,000,000 of 8,000,000 bytes gives 360,000,000 /
                                // 8,000,000 = 45.
                                int percent =
                                    (int)(
                                        (totalRead *
                                        90) /
                                        totalBytes
                                            .Value);

                                // Clamped so that a body longer than its declared length never
                                // reports more than 90. None of the awaits here use
                                // ConfigureAwait(false), so when the method is started from the UI
                                // thread the callback runs back on that thread and can update the
                                // controls.
                                progressAction(
                                    Math.Max(
                                        0,
                                        Math.Min(
                                            90,
                                            percent)));
                            }
                        }
                    }
                }
            }

            // Reported even without a length header, so the bar always reaches 90 once the file is
            // written.
            progressAction(90);
        }

        /// <summary>
        /// Stops running processes named chromedriver, then copies the new driver over
        /// chromedriver.exe in the startup folder. The copy is tried up to five times, and the last
        /// copy error is rethrown if every attempt fails.
        /// </summary>
        private async Task
            ReplaceOldDriverAsync(
            string newDriverPath,
            CancellationToken
                cancellationToken)
        {
            cancellationToken
                .ThrowIfCancellationRequested();

            // Matches every process with this name that the call returns, not only those started
            // from the startup folder; stopping them releases their hold on the file being
            // replaced. Failures to kill or wait, for example for a process that has already
            // exited, are ignored.
            foreach (Process driverProcess
                in Process
                .GetProcessesByName(
                    "chromedriver"))
            {
                using (driverProcess)
                {
                    try
                    {
                        driverProcess.Kill();

                        // Waits at most 3 seconds for each process; the retry loop below covers a
                        // file that is still held after that.
                        driverProcess
                            .WaitForExit(3000);
                    }
                    catch
                    {
                    }
                }
            }

            string destination =
                Path.Combine(
                    Application.StartupPath,
                    "chromedriver.exe");

            Exception lastError =
                null;

            // Five attempts with four pauses of 500 ms, about 2 seconds of waiting in all, give a
            // process that was just stopped time to release the file.
            for (int attempt = 1;
                attempt <= 5;
                attempt++)
            {
                cancellationToken
                    .ThrowIfCancellationRequested();

                lastError = null;

                try
                {
                    // Attributes are cleared first because File.Copy with overwrite fails on a
                    // read-only destination.
                    if (File.Exists(destination))
                    {
                        File.SetAttributes(
                            destination,
                            FileAttributes.Normal);
                    }

                    File.Copy(
                        newDriverPath,
                        destination,
                        true);

                    // A successful copy ends the method, so leaving the loop means every attempt
                    // failed.
                    return;
                }
                catch (Exception ex)
                {
                    lastError =
                        ex;
                }

                // There is no pause after the fifth attempt, and the delay observes the token, so
                // Cancel ends the wait at once.
                if (attempt < 5)
                {
                    await Task.Delay(
                        500,
                        cancellationToken);
                }
            }

            // An UnauthorizedAccessException rethrown here reaches the permission handler in
            // BtnUpdate_Click.
            if (lastError != null)
                throw lastError;
        }

        /// <summary>
        /// Makes both text boxes read-only, shows 0% and starts the first detection as soon as the
        /// window appears; DetectVersionsAsync catches its own errors.
        /// </summary>
        private async void
            VelbeBex_Shown(
            object sender,
            EventArgs e)
        {
            TextBox1.ReadOnly = true;
            TextBox2.ReadOnly = true;

            SetProgress(0);

            await DetectVersionsAsync();
        }

        /// <summary>
        /// Reruns detection; DetectVersionsAsync disables this button while it runs, so runs cannot
        /// overlap.
        /// </summary>
        private async void
            BtnRefresh_Click(
            object sender,
            EventArgs e)
        {
            await DetectVersionsAsync();
        }

        /// <summary>
        /// Clears the previous match, finds the Chrome version and looks up the driver; only on
        /// success does it store the result and enable Update. If Chrome is missing it ends with
        /// messages in the boxes, and any other error shows a dialog and leaves the URL empty, so
        /// Update stays disabled.
        /// </summary>
        private async Task DetectVersionsAsync()
        {
            // Both buttons stay off for the whole run, so Update cannot start from a half-set
            // match and Refresh cannot start a second run.
            BtnRefresh.Enabled = false;
            BtnUpdate.Enabled = false;

            DriverDownloadUrl =
                string.Empty;

            MatchedDriverVersion =
                string.Empty;

            TextBox1.Text =
                "Detecting...";

            TextBox2.Text =
                "Detecting...";

            try
            {
                // Sets the process-wide protocol to TLS 1.2 before any request goes out.
                ServicePointManager
                    .SecurityProtocol =
                    System.Net.SecurityProtocolType
                        .Tls12;

                string chromeVersion =
                    GetInstalledChromeVersion();

                if (string.IsNullOrWhiteSpace(
                    chromeVersion))
                {
                    TextBox1.Text =
                        "Chrome Not Found";

                    TextBox2.Text =
                        "Driver Not Found";

                    return;
                }

                TextBox1.Text =
                    chromeVersion;

                TextBox2.Text =
                    "Checking...";

                // With CancellationToken.None, detection is not tied to CancelSource, so Cancel
                // and closing do not stop it.
                Tuple<string, string> driver =
                    await GetMatchingDriverAsync(
                        chromeVersion,
                        CancellationToken.None);

                MatchedDriverVersion =
                    driver.Item1;

                DriverDownloadUrl =
                    driver.Item2;

                TextBox2.Text =
                    MatchedDriverVersion;

                // Update is enabled only here, once both fields hold a match.
                BtnUpdate.Enabled =
                    true;
            }
            catch (Exception ex)
            {
                TextBox2.Text =
                    "Driver Not Found";

                MessageBox.Show(
                    "ChromeDriver version could not be detected." +
                    Environment.NewLine +
                    ex.Message,
                    "Detection Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Skips the button when the form was disposed while the lookup was awaited.
                if (!IsDisposed)
                    BtnRefresh.Enabled =
                        true;
            }
        }

        /// <summary>
        /// Runs the install pipeline: progress climbs to 90 during the download, is set to 92
        /// before extraction, 96 before the copy and 100 after it. Every exit path deletes the temp
        /// ZIP and folder, disposes the token source and re-enables the buttons.
        /// </summary>
        private async void
            BtnUpdate_Click(
            object sender,
            EventArgs e)
        {
            // Guards against a click when the last detection found no driver.
            if (string.IsNullOrWhiteSpace(
                DriverDownloadUrl))
            {
                MessageBox.Show(
                    "Matched ChromeDriver is not available." +
                    Environment.NewLine +
                    "Please click Refresh.",
                    "Driver Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            BtnUpdate.Enabled =
                false;

            BtnRefresh.Enabled =
                false;

            // Reopens the gate in SetProgress, which the previous run or a cancel left closed.
            UpdateCompleted =
                false;

            SetProgress(0);

            // Created here and disposed in finally; Cancel and closing signal it through the
            // field.
            CancelSource =
                new CancellationTokenSource();

            // Each name gets its own GUID in "N" form (32 hex digits), so separate runs do not
            // share a temp ZIP or folder.
            string zipPath =
                Path.Combine(
                    Path.GetTempPath(),
                    "chromedriver_" +
                        Guid.NewGuid()
                        .ToString("N") +
                        ".zip");

            string tempFolder =
                Path.Combine(
                    Path.GetTempPath(),
                    "chromedriver_" +
                        Guid.NewGuid()
                        .ToString("N"));

            try
            {
                // ExtractChromeDriver writes into this folder and does not create it itself.
                Directory.CreateDirectory(
                    tempFolder);

                await DownloadFileAsync(
                    DriverDownloadUrl,
                    zipPath,
                    SetProgress,
                    CancelSource.Token);

                // Explicit checks between the steps are needed because extraction is synchronous
                // and takes no token.
                CancelSource.Token
                    .ThrowIfCancellationRequested();

                SetProgress(92);

                string extractedDriver =
                    ExtractChromeDriver(
                        zipPath,
                        tempFolder);

                CancelSource.Token
                    .ThrowIfCancellationRequested();

                SetProgress(96);

                await ReplaceOldDriverAsync(
                    extractedDriver,
                    CancelSource.Token);

                // Set before the 100 so that the gate drops any progress report still pending from
                // the download; 100 itself passes the gate.
                UpdateCompleted = true;

                SetProgress(100);
                // Repaints the whole form so the finished state shows before the pause and the
                // dialog.
                Refresh();

                await Task.Delay(500);

                SetProgress(100);

                ShowUpdateCompletedDialog();
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException includes TaskCanceledException, which HttpClient
                // raises when its timeout elapses as well as when the token is cancelled. The bar
                // is reset before UpdateCompleted is set, as the guard in SetProgress would drop
                // the 0; Cancel and closing have set it already, so their 0 is still dropped.
                SetProgress(0);
                UpdateCompleted = true;

                // Only a timeout leaves the token uncancelled.
                if (!CancelSource.IsCancellationRequested)
                    MessageBox.Show(
                        "ChromeDriver update failed." +
                        Environment.NewLine +
                        "The download timed out.",
                        "Update Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException)
            {
                // Reached for access errors from any step, including a final copy failure rethrown
                // by ReplaceOldDriverAsync.
                UpdateCompleted = true;

                MessageBox.Show(
                    "Access denied." +
                    Environment.NewLine +
                    "Please run this software " +
                    "as Administrator.",
                    "Permission Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an HTTP error status, a ZIP without the driver or a
                // copy error other than access, is shown with its message.
                UpdateCompleted = true;

                MessageBox.Show(
                    "ChromeDriver update failed." +
                    Environment.NewLine +
                    ex.Message,
                    "Update Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup is best effort: a file still in use is left behind rather than replacing
                // the outcome already reported.
                try
                {
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);
                }
                catch
                {
                }

                try
                {
                    if (Directory.Exists(
                        tempFolder))
                    {
                        Directory.Delete(
                            tempFolder,
                            true);
                    }
                }
                catch
                {
                }

                // Setting the field to null after disposing keeps Cancel and closing from calling
                // Cancel on a disposed source.
                if (CancelSource != null)
                {
                    CancelSource.Dispose();
                    CancelSource = null;
                }

                // The buttons are restored only while the form exists. Update follows whether a
                // match is still stored, so it stays available for another attempt after a
                // failure.
                if (!IsDisposed)
                {
                    BtnRefresh.Enabled =
                        true;

                    BtnUpdate.Enabled =
                        !string.IsNullOrWhiteSpace(
                            DriverDownloadUrl);
                }
            }
        }
    }
}
