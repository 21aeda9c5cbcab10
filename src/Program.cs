/*
 * Runs a borderless Windows Forms launcher for one game folder. Main picks normal, update-helper
 * or local-test mode, takes a per-folder mutex and runs LauncherForm. The form loads display and
 * music preferences from GenesisLauncher.ini in that folder, then, once shown, runs Check. Check
 * prepares the framework and has Updater verify and apply files; when the launcher itself must
 * change, it copies its own executable to a temp folder and restarts as a helper that waits for
 * this process to exit. Launch re-verifies, starts the game and hands it a secret over a user-only
 * named pipe, waiting for an "OK" reply. The busy flag blocks overlapping work and closing, and
 * ready decides whether Play launches or re-checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace Genesis
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and
        /// COM-based controls.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string folder = AppDomain.CurrentDomain.BaseDirectory;
            int waitForProcess = 0;
            // Helper mode needs exactly three arguments with a numeric process id, as in --update
            // <folder> 1234; anything else leaves waitForProcess at 0 and starts normally.
            bool updateHelper = args.Length == 3 && args[0] == "--update" && Int32.TryParse(args[2], out waitForProcess);
            // The helper runs from a temp copy of the executable, so its own base directory is not
            // the game folder; the folder comes from the argument instead.
            if (updateHelper) folder = Path.GetFullPath(args[1]);
            // Local-test mode needs both the single flag and a marker file in the game folder;
            // with either missing the launcher starts in normal mode.
            bool localTest = args.Length == 1 && args[0] == "--local-test" && File.Exists(Path.Combine(folder, ".genesis-local-test"));
            try
            {
                if (updateHelper)
                {
                    // The helper must not touch the game folder while the original launcher still
                    // runs. ArgumentException means that process id is already gone, so it is
                    // treated as already exited. HasExited is polled because Mono cannot wait on a
                    // process that it did not start.
                    try { Process original = Process.GetProcessById(waitForProcess); if (!SpinWait.SpinUntil(() => original.HasExited, 30000)) throw new IOException("The original launcher did not close."); }
                    catch (ArgumentException) { }
                }
                // The mutex name comes from a hash of the upper-cased folder path without a trailing
                // backslash, which the helper's path lacks, so a normal start and the helper, and
                // casing differences in the path, map to one lock. The "Local\\" prefix limits the
                // lock to the current session.
                using (Mutex singleInstance = new Mutex(false, "Local\\GenesisLauncher-" + Updater.HashText(folder.TrimEnd('\\').ToUpperInvariant())))
                {
                    // A second launcher for the same folder waits up to five seconds for the lock,
                    // then fails with the message box from the outer catch.
                    if (!singleInstance.WaitOne(5000)) throw new InvalidOperationException("Another launcher is already managing this game folder.");
                    // The mutex is released only after Application.Run returns, so the lock is
                    // held for the form's whole lifetime.
                    try { Application.Run(new LauncherForm(folder, updateHelper, localTest)); }
                    finally { singleInstance.ReleaseMutex(); }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Genesis Conquer", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
    /// <summary>
    /// Main window: it owns the settings controls, the music player and the Updater, and runs the
    /// check and launch flows on the UI thread.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Reads an integer key from an INI file, returning the fallback when the key or file is
        /// missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string path);

        /// <summary>
        /// Used to confirm that the process on the other end of the launch pipe is the game this
        /// launcher started.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint process);

        /// <summary>
        /// Together with SendMessage this lets the user drag the borderless window by its
        /// background.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr parameter, IntPtr position);

        private readonly string root;
        private readonly bool helper;
        private readonly bool localTest;
        private readonly LauncherMusic music;
        /// <summary>
        /// Factor of at most 1 applied to every position, size and font so the 1120 x 630 layout
        /// fits the primary screen's work area.
        /// </summary>
        private readonly float uiScale;
        private readonly ComboBox resolution = new ComboBox();
        private readonly CheckBox fullscreen = new CheckBox();
        private readonly CheckBox unlimitedFps = new CheckBox();
        private readonly CheckBox disableVisualEffects = new CheckBox();
        private readonly Label status = new Label();
        private readonly Label version = new Label();
        private readonly ArtworkButton play = new ArtworkButton { Primary = true };
        private readonly ArtworkButton repair = new ArtworkButton();
        private readonly ArtworkProgress progress = new ArtworkProgress();
        private readonly ArtworkButton audio = new ArtworkButton();
        /// <summary>
        /// busy is true while Check or Launch runs and blocks closing; ready is true only after a
        /// successful check, and Play re-runs Check while it is false.
        /// </summary>
        private bool busy, ready;
        /// <summary>
        /// Stays null until Check reaches the update step, and is never created in local-test mode,
        /// which is why Launch skips it there.
        /// </summary>
        private Updater updater;

        public LauncherForm(string folder, bool updateHelper, bool privateTest)
        {
            root = Path.GetFullPath(folder);
            helper = updateHelper;
            localTest = privateTest;
            Text = localTest ? "Genesis Test" : helper ? "Genesis Conquer — Updating launcher" : "Genesis Conquer";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleMode = AutoScaleMode.None;
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Keeps a 16-pixel margin on each side. Example: a 1024 x 738 work area gives
            // min(992/1120, 706/630) ≈ 0.886, so the client is about 992 x 558; any area of at
            // least 1152 x 662 gives 1.
            uiScale = Math.Min(1f, Math.Min((work.Width - 32) / 1120f, (work.Height - 32) / 630f));
            ClientSize = new Size((int)(1120 * uiScale), (int)(630 * uiScale));
            FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true;
            BackColor = Color.FromArgb(10, 20, 30); ForeColor = Color.FromArgb(230, 237, 245); Font = new Font("Segoe UI", 10 * uiScale);
            using (Stream background = typeof(LauncherForm).Assembly.GetManifestResourceStream("Genesis.Background.png"))
            using (Image image = Image.FromStream(background)) BackgroundImage = (Image)image.Clone();
            BackgroundImageLayout = ImageLayout.Stretch;
            ArtworkPanel config = new ArtworkPanel { Bounds = Position(26, 242, 220, 246) };
            ArtworkPanel enter = new ArtworkPanel { Bounds = Position(874, 242, 220, 205) };
            ArtworkPanel notice = new ArtworkPanel { Bounds = Position(224, 546, 672, 70) };
            Label display = Caption("D I S P L A Y", 18, 15, 184, 23, Artwork.Gold, 9);
            Label resolutionLabel = Caption("Starting resolution", 18, 53, 184, 24, Artwork.Muted, 9);
            version.Bounds = Position(18, 202, 184, 26); version.BackColor = Color.Transparent; version.ForeColor = Artwork.Muted; version.Font = new Font("Segoe UI", 8.5f * uiScale); version.Text = "Verifying client version";
            resolution.DropDownStyle = ComboBoxStyle.DropDownList; resolution.Bounds = Position(18, 85, 184, 30);
            resolution.BackColor = Color.FromArgb(9, 26, 43); resolution.ForeColor = Color.FromArgb(238, 226, 203); resolution.FlatStyle = FlatStyle.Flat;
            // The item height never drops below 19 pixels, so list rows stay usable at small
            // scales.
            resolution.Font = new Font("Segoe UI", 10 * uiScale); resolution.DrawMode = DrawMode.OwnerDrawFixed; resolution.ItemHeight = Math.Max(19, (int)(24 * uiScale));
            // Owner drawing paints the list in the launcher's colors, with a lighter fill for the
            // selected row.
            resolution.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // Index is -1 when the box draws with no item, so there is nothing to paint.
                if (e.Index < 0) return;
                using (SolidBrush fill = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(29, 65, 94) : resolution.BackColor))
                    e.Graphics.FillRectangle(fill, e.Bounds);
                TextRenderer.DrawText(e.Graphics, resolution.Items[e.Index].ToString(), resolution.Font, e.Bounds,
                    resolution.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            // A saved resolution is restored only if it matches one of these strings exactly.
            resolution.Items.AddRange(new object[] { "800 x 600", "1024 x 768", "1280 x 720", "1280 x 800", "1366 x 768", "1600 x 900", "1920 x 1080" });
            string configPath = Path.Combine(root, "GenesisLauncher.ini");
            music = new LauncherMusic(root, GetPrivateProfileInt("Audio", "Muted", 0, configPath) != 0);
            audio.Bounds = Position(872, 16, 130, 28); audio.Font = new Font("Segoe UI", 8 * uiScale); UpdateAudioButton();
            audio.Click += delegate
            {
                bool muted = !music.Muted;
                // The preference is written first; if the INI write fails the music state and
                // button stay unchanged.
                if (!WritePrivateProfileString("Audio", "Muted", muted ? "1" : "0", configPath)) { Report("Cannot save the music preference.", 0); return; }
                music.Muted = muted;
                UpdateAudioButton();
            };
            uint savedWidth = GetPrivateProfileInt("Display", "Width", 1280, configPath);
            uint savedHeight = GetPrivateProfileInt("Display", "Height", 720, configPath);
            string savedResolution = savedWidth + " x " + savedHeight;
            // Example: Width 1920 and Height 1080 form "1920 x 1080" at index 6; a pair not in the
            // list, such as 1920 x 1200, falls back to index 2, "1280 x 720".
            int savedIndex = resolution.Items.IndexOf(savedResolution);
            resolution.SelectedIndex = savedIndex >= 0 ? savedIndex : 2;
            ConfigureDisplayToggle(unlimitedFps, "Unlimited FPS Option", "UnlimitedFPS", 118, configPath);
            ConfigureDisplayToggle(fullscreen, "Fullscreen Client", "Fullscreen", 144, configPath);
            ConfigureDisplayToggle(disableVisualEffects, "Disable Visual Effects", "DisableVisualEffects", 170, configPath);
            // Resolution is only editable in windowed mode.
            resolution.Enabled = !fullscreen.Checked;
            // The handler is attached after the saved index is set, so restoring settings does not
            // rewrite the INI; ConfigureDisplayToggle follows the same order.
            resolution.SelectedIndexChanged += DisplaySettingsChanged;
            Label enterTitle = Caption("E N T E R  T H E  W O R L D", 12, 15, 196, 23, Artwork.Gold, 8); enterTitle.TextAlign = ContentAlignment.MiddleCenter;
            ArtworkButton website = new ArtworkButton { Text = "Website / Account", Bounds = Position(18, 153, 184, 32), Font = new Font("Segoe UI", 8.5f * uiScale) };
            website.Click += delegate { Process.Start("https://game-portal.example/"); };
            status.Bounds = Position(18, 6, 636, 32); status.BackColor = Color.Transparent; status.ForeColor = Color.FromArgb(219, 234, 248); status.Font = new Font("Segoe UI", 9 * uiScale); status.TextAlign = ContentAlignment.MiddleCenter; status.AutoEllipsis = true;
            progress.Bounds = Position(18, 45, 636, 14);
            // Play stays disabled until the first Check finishes.
            play.Text = "CHECKING..."; play.Bounds = Position(18, 48, 184, 55); play.Font = new Font("Segoe UI", 13 * uiScale, FontStyle.Bold); play.Enabled = false;
            play.Click += async delegate { await Launch(); };
            repair.Text = "Verify / Repair"; repair.Bounds = Position(18, 112, 184, 32); repair.Font = new Font("Segoe UI", 8.5f * uiScale); repair.Enabled = false;
            repair.Click += async delegate { await Check(); };
            ArtworkButton minimize = new ArtworkButton { Text = "–", Bounds = Position(1020, 16, 32, 28), AccessibleName = "Minimize launcher" };
            ArtworkButton close = new ArtworkButton { Text = "×", Bounds = Position(1062, 16, 32, 28), AccessibleName = "Close launcher" };
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            close.Click += delegate { Close(); };
            config.Controls.AddRange(new Control[] { display, resolutionLabel, resolution, unlimitedFps, fullscreen, disableVisualEffects, version });
            enter.Controls.AddRange(new Control[] { enterTitle, play, repair, website });
            notice.Controls.AddRange(new Control[] { status, progress });
            Controls.AddRange(new Control[] { config, enter, notice, audio, minimize, close,
                Caption("G E N E S I S   L A U N C H E R", 26, 20, 280, 22, Artwork.Muted, 8),
                Caption(localTest ? "P R I V A T E   L O C A L   R E A L M" : "S I G N E D   U P D A T E S   ·   V E R I F I E D   F I L E S", 365, 617, 470, 12, Artwork.Muted, 6.5f) });
            // Check starts on Shown so the window is visible while it works; the helper instance
            // plays no music.
            Shown += async delegate { if (!helper) music.Start(); await Check(); };
            // Every code path that closes the form itself clears busy first, so only user attempts
            // during work are refused.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = "Please wait for this operation to finish."; } };
        }
        private void UpdateAudioButton()
        {
            audio.Text = music.Muted ? "MUSIC OFF" : "MUSIC ON";
            audio.AccessibleName = music.Muted ? "Enable music" : "Mute music";
            audio.Primary = !music.Muted;
        }
        /// <summary>
        /// Example: at scale 0.5, Position(26, 242, 220, 246) gives (13, 121, 110, 123); fractions
        /// are truncated.
        /// </summary>
        private Rectangle Position(int x, int y, int width, int height)
        {
            return new Rectangle((int)(x * uiScale), (int)(y * uiScale), (int)(width * uiScale), (int)(height * uiScale));
        }
        private Label Caption(string text, int x, int y, int width, int height, Color color, float size)
        {
            return new Label { Text = text, Bounds = Position(x, y, width, height), BackColor = Color.Transparent, ForeColor = color,
                Font = new Font("Segoe UI", size * uiScale), TextAlign = ContentAlignment.MiddleLeft };
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            // Sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows treats the press as one on a title
            // bar and starts a window drag.
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }
        /// <summary>
        /// Frees the music player and the cloned background image that the form created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && music != null) music.Dispose();
            if (disposing && BackgroundImage != null) { BackgroundImage.Dispose(); BackgroundImage = null; }
            base.Dispose(disposing);
        }
        private void ConfigureDisplayToggle(CheckBox toggle, string caption, string key, int y, string ini)
        {
            toggle.Text = caption; toggle.Bounds = Position(18, y, 184, 24); toggle.BackColor = Color.Transparent;
            toggle.ForeColor = Artwork.Gold; toggle.Font = new Font("Segoe UI", 8.5f * uiScale);
            // Checked is set before the handler is attached, so loading a toggle does not trigger
            // a save.
            toggle.Checked = GetPrivateProfileInt("Display", key, 0, ini) != 0;
            toggle.CheckedChanged += DisplaySettingsChanged;
        }
        /// <summary>
        /// Any change rewrites all display keys; a failed write is shown in the status line rather
        /// than thrown out of the event.
        /// </summary>
        private void DisplaySettingsChanged(object sender, EventArgs args)
        {
            resolution.Enabled = !fullscreen.Checked;
            try { SaveDisplaySettings(); }
            catch (Exception ex) { Report(ex.Message, 0); }
        }
        private void SaveDisplaySettings()
        {
            // "1280 x 720" splits into "1280 " and " 720", which are trimmed before writing.
            string[] dimensions = resolution.Text.Split('x');
            string ini = Path.Combine(root, "GenesisLauncher.ini");
            // Writes stop at the first failure, so keys written before it keep their new values.
            if (!WritePrivateProfileString("Display", "Width", dimensions[0].Trim(), ini)
                || !WritePrivateProfileString("Display", "Height", dimensions[1].Trim(), ini)
                || !WritePrivateProfileString("Display", "UnlimitedFPS", unlimitedFps.Checked ? "1" : "0", ini)
                || !WritePrivateProfileString("Display", "Fullscreen", fullscreen.Checked ? "1" : "0", ini)
                || !WritePrivateProfileString("Display", "DisableVisualEffects", disableVisualEffects.Checked ? "1" : "0", ini))
                throw new IOException("Cannot save display settings. Move the game to a folder you can write to.");
        }
        /// <summary>
        /// The percent is clamped, so 150 shows as 100 and -5 as 0.
        /// </summary>
        private void Report(string message, int percent)
        {
            status.Text = message; progress.Value = Math.Max(0, Math.Min(100, percent));
        }
        private async Task Check()
        {
            if (busy) return;
            // Local-test mode skips framework setup and updates, and leaves Verify / Repair
            // disabled.
            if (localTest)
            {
                ready = true; play.Enabled = true; repair.Enabled = false; play.Text = "PLAY"; version.Text = "Genesis Test";
                Report("Private client on this computer. Select Genesis Test in game.", 100);
                return;
            }
            busy = true; ready = false; play.Enabled = repair.Enabled = false;
            try
            {
                await FrameworkSetup.EnsureAsync(Report);
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // Updater reports can set controls directly.
                updater = new Updater(root, new Progress<UpdateProgress>(p => Report(p.Message, p.Percent)));
                await updater.Check(); version.Text = "Client version  " + updater.Version;
                // Music stops while files change.
                if (updater.HasChanges) music.Stop();
                if (updater.NeedsSelfUpdate && !helper)
                {
                    // A unique temp folder keeps the helper copy from clashing with earlier
                    // helpers, and lets the real executable in the game folder be replaced while
                    // the helper runs.
                    string helperFolder = Path.Combine(Path.GetTempPath(), "GenesisUpdater-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(helperFolder);
                    string helperPath = Path.Combine(helperFolder, "GenesisLauncher.exe"); File.Copy(Application.ExecutablePath, helperPath);
                    // The trailing backslash is trimmed because a backslash before the closing
                    // quote would escape the quote under Windows argument parsing; the current
                    // process id lets the helper wait for this launcher to exit.
                    Process.Start(new ProcessStartInfo(helperPath, "--update \"" + root.TrimEnd('\\') + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = helperFolder });
                    // busy is cleared first so FormClosing does not cancel this Close.
                    busy = false; Close(); return;
                }
                await updater.Apply();
                if (helper)
                {
                    // The helper starts the launcher from the game folder and exits; the new
                    // instance waits up to five seconds on the mutex while the helper releases it.
                    Process.Start(new ProcessStartInfo(Path.Combine(root, "GenesisLauncher.exe")) { WorkingDirectory = root, UseShellExecute = false });
                    busy = false; Close(); return;
                }
                // Writes the current display choices once files are up to date; a failure here
                // goes to the catch and shows RETRY.
                SaveDisplaySettings();
                ready = true; Report("Your client is up to date. Ready to play.", 100); play.Text = "PLAY";
            }
            catch (Exception ex) { Report(ex.Message, 0); play.Text = "RETRY"; }
            finally { busy = false; play.Enabled = repair.Enabled = true; if (!helper && !IsDisposed) music.Start(); }
        }
        private async Task Launch()
        {
            // Before a successful check, Play only runs Check and does not start the game.
            if (!ready) { await Check(); return; }
            busy = true; play.Enabled = repair.Enabled = false;
            try
            {
                if (!localTest)
                {
                    // Files are checked again just before launch; any difference clears ready so
                    // the next click re-runs Check.
                    await updater.Check();
                    if (updater.HasChanges) { ready = false; throw new InvalidOperationException("An update is available. Use Verify / Repair before playing."); }
                }
                SaveDisplaySettings();
                music.Stop();
                string pipeName = "GenesisLaunch-" + Guid.NewGuid().ToString("N");
                PipeSecurity security = new PipeSecurity();
                // Inherited access rules are dropped, so the rule below, which grants the current
                // user full control, is the only one on the pipe.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                // One instance at most, so only a single client can connect; asynchronous options
                // are needed for the awaited connect, read and write calls.
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
                {
                    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "Conquer.exe"), "--genesis")
                    { WorkingDirectory = root, UseShellExecute = false };
                    // The pipe name reaches the game only through its environment, and a new name
                    // is made for each launch.
                    info.EnvironmentVariables["GENESIS_LAUNCH_PIPE"] = pipeName;
                    using (Process game = Process.Start(info))
                    {
                        Task connection = pipe.WaitForConnectionAsync();
                        // WhenAny returns whichever task finishes first; if the 20-second delay
                        // wins, the launch fails. Awaiting the connection afterwards rethrows any
                        // error it had.
                        if (await Task.WhenAny(connection, Task.Delay(20000)) != connection) throw new IOException("The game did not connect to the launcher.");
                        await connection;
                        uint clientProcess;
                        // The connecting process must have the same id as the game started above;
                        // otherwise no secret is sent.
                        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out clientProcess) || clientProcess != game.Id)
                            throw new IOException("Unexpected process connected to the launcher.");
                        byte[] secret = Encoding.ASCII.GetBytes("LAUNCH-SECRET-PLACEHOLDER");
                        await pipe.WriteAsync(secret, 0, secret.Length);
                        // Flushing pushes the secret through before the launcher waits for the
                        // reply.
                        await pipe.FlushAsync();
                        byte[] acknowledgement = new byte[2];
                        int received = 0;
                        // ReadAsync may return fewer bytes than asked, so the loop continues until
                        // both reply bytes arrive, giving each read its own 20-second limit.
                        while (received < acknowledgement.Length)
                        {
                            Task<int> read = pipe.ReadAsync(acknowledgement, received, acknowledgement.Length - received);
                            if (await Task.WhenAny(read, Task.Delay(20000)) != read) throw new IOException("The game did not acknowledge launcher authorization.");
                            int count = await read;
                            // A zero-byte read means the game closed its end of the pipe.
                            if (count == 0) throw new IOException("The game closed before confirming launcher authorization.");
                            received += count;
                        }
                        // Only the exact two bytes "OK" count as an acknowledgement.
                        if (Encoding.ASCII.GetString(acknowledgement) != "OK") throw new IOException("Invalid game startup acknowledgement.");
                    }
                }
                // The launcher closes after the handshake; disposing the Process object does not
                // stop the game.
                busy = false; Close();
            }
            catch (Exception e) { Report(e.Message, 0); }
            finally { busy = false; if (!IsDisposed) { play.Enabled = true; repair.Enabled = !localTest; music.Start(); } }
        }
    }
    /// <summary>
    /// Progress report from Updater: status text and a percent that Report clamps to 0 to 100.
    /// </summary>
    sealed class UpdateProgress { public string Message; public int Percent; }
    /// <summary>
    /// Plain data records, with lower-case property names, for release files, releases, envelopes
    /// and journal entries.
    /// </summary>
    sealed class ReleaseFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
    sealed class Release { public string version { get; set; } public List<ReleaseFile> files { get; set; } public List<string> obsolete { get; set; } }
    sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    sealed class JournalEntry { public string path { get; set; } public bool existed { get; set; } }
}
