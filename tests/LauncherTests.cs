/*
 * Drives the launcher from outside. Each test starts the program's entry point or a LauncherForm
 * on a temporary game folder. Harness.Run pumps messages while a predicate inspects private
 * controls on each tick. The tests then check the form's text, the saved settings and the files
 * left in the folder. Most tests run UpdateServer.exe on a release folder, or a listener that
 * never answers, so each check goes through real network calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Genesis.Harness;

namespace Genesis
{
    public class LauncherTests
    {
        /// <summary>
        /// Calls the launcher assembly's entry point with these arguments, as starting the program
        /// would.
        /// </summary>
        private static void Main(params string[] args) { typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
        [Fact]
        public void LocalTestStartsTheBorderlessPrivateRealmWithoutAnUpdateCheck()
        {
            // The .genesis-local-test file beside the program goes with --local-test, and finally
            // deletes it so later tests start without it.
            string marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".genesis-local-test"), title = null, message = null;
            FormBorderStyle border = FormBorderStyle.Sizable;
            File.WriteAllText(marker, "");
            // On each tick the predicate copies the form's title, border and status, and it ends
            // the run once the play button is enabled.
            try { Assert.True(Run(() => Main("--local-test"), form => { title = form.Text; border = form.FormBorderStyle; message = Field<Label>(form, "status").Text; return Field<ArtworkButton>(form, "play").Enabled; })); }
            finally { File.Delete(marker); }
            Assert.Equal("Genesis Test", title); Assert.Equal(FormBorderStyle.None, border);
            Assert.StartsWith("Private client", message);
        }
        [Fact]
        public void DisplaySettingsLoadFromAndSaveToTheIni()
        {
            string game = Folder("GenesisLauncher.ini=[Display]\nWidth=1600\nHeight=900\nFullscreen=1\n");
            using (LauncherForm form = new LauncherForm(game, false, false))
            {
                ComboBox resolution = Field<ComboBox>(form, "resolution");
                // With Fullscreen=1 in the ini, the resolution list stays disabled until
                // fullscreen is unchecked.
                Assert.Equal("1600 x 900", resolution.Text); Assert.False(resolution.Enabled);
                Find<CheckBox>(form, "Fullscreen Client").Checked = false;
                Assert.True(resolution.Enabled);
                // No save call is made. The second form sees these choices, so they are written by
                // the time the first form is disposed.
                resolution.SelectedItem = "1920 x 1080"; Find<CheckBox>(form, "Unlimited FPS Option").Checked = true;
            }
            using (LauncherForm form = new LauncherForm(game, false, false))
            {
                Assert.Equal("1920 x 1080", Field<ComboBox>(form, "resolution").Text);
                Assert.False(Find<CheckBox>(form, "Fullscreen Client").Checked); Assert.True(Find<CheckBox>(form, "Unlimited FPS Option").Checked);
            }
        }
        [Fact]
        public void MusicButtonTogglesAndSavesTheMutedPreference()
        {
            string game = Folder();
            using (LauncherForm form = new LauncherForm(game, false, false))
            {
                ArtworkButton audio = Find<ArtworkButton>(form, "MUSIC ON");
                Click(audio);
                Assert.Equal("MUSIC OFF", audio.Text); Assert.True(Field<LauncherMusic>(form, "music").Muted);
            }
            // The second form reads the mute back, so the preference outlives the form.
            using (LauncherForm form = new LauncherForm(game, false, false)) Assert.Equal("MUSIC OFF", Field<ArtworkButton>(form, "audio").Text);
        }
        [Fact]
        public void CheckInstallsTheReleaseAndRepairRestoresAChangedFile()
        {
            // The release has Conquer.dat and a new map. The game folder holds an old map and
            // old.txt, which the server lists as obsolete.
            string release = Folder("Conquer.dat=client", "data/map.txt=map"), game = Folder("data/map.txt=old", "old.txt=obsolete");
            int checks = 0;
            using (new Server(release, "2.0", new[] { "old.txt" }))
            using (LauncherForm form = new LauncherForm(game, false, false))
            {
                Assert.True(Run(() => Application.Run(form), f =>
                {
                    ArtworkButton play = Field<ArtworkButton>(f, "play");
                    if (!play.Enabled || play.Text != "PLAY") return false;
                    // The first ready state damages the map and starts a repair, and the second
                    // ready state ends the run.
                    if (checks++ > 0) return true;
                    Write(game, "data/map.txt", "bad"); Find<ArtworkButton>(f, "Verify / Repair").PerformClick();
                    return false;
                }));
                Assert.Equal("Client version  2.0", Field<Label>(form, "version").Text);
                Assert.Equal("Your client is up to date. Ready to play.", Field<Label>(form, "status").Text);
            }
            // After install and repair, the map and client match the release and the obsolete file
            // is gone.
            Assert.Equal("client", Read(game, "Conquer.dat")); Assert.Equal("map", Read(game, "data/map.txt")); Assert.Null(Read(game, "old.txt"));
        }
        [Fact]
        public void UpdateHelperInstallsTheNewLauncherAndStartsItFromTheGameFolder()
        {
            string release = Folder("Conquer.dat=client"), game = Folder();
            // The test build's launcher assembly is published as GenesisLauncher.exe, so the check
            // sees a new launcher.
            File.Copy(typeof(LauncherForm).Assembly.Location, Path.Combine(release, "GenesisLauncher.exe"));
            using (new Server(release, "3.0"))
            {
                // A process id that no process has stands for a launcher that has already closed.
                Assert.True(Run(() => Main("--update", game, int.MaxValue.ToString()), form => false));
                // The restarted launcher writes its settings once its own check finds the folder up to date.
                for (int i = 0; i < 300 && Read(game, "GenesisLauncher.ini") == null; i++) Thread.Sleep(100);
                // pkill -f matches command lines that contain the game folder path, which ends the
                // restarted launcher.
                Process.Start("pkill", "-f " + game).WaitForExit();
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(release, "GenesisLauncher.exe")), File.ReadAllBytes(Path.Combine(game, "GenesisLauncher.exe")));
            Assert.Equal("client", Read(game, "Conquer.dat")); Assert.NotNull(Read(game, "GenesisLauncher.ini"));
        }
        [Fact]
        public void WindowMinimizesAndRefusesToCloseUntilAFailedCheckEnds()
        {
            // The listener accepts connections but never answers, so the update check stays busy
            // until the listener is stopped.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
            Environment.SetEnvironmentVariable("GENESIS_UPDATE_SERVER", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            string refused = null, error = null;
            using (LauncherForm form = new LauncherForm(Folder(), false, false))
            {
                Assert.True(Run(() => Application.Run(form), f =>
                {
                    // On the first busy tick the window is minimized and a close is tried. The
                    // refusal is recorded, and stopping the listener makes the check fail.
                    if (refused == null && Field<bool>(f, "busy"))
                    {
                        Find<ArtworkButton>(f, "Minimize launcher").PerformClick(); Find<ArtworkButton>(f, "Close launcher").PerformClick();
                        refused = Field<Label>(f, "status").Text; silent.Stop();
                    }
                    else if (refused != null && Field<ArtworkButton>(f, "play").Text == "RETRY") { error = Field<Label>(f, "status").Text; Find<ArtworkButton>(f, "Close launcher").PerformClick(); }
                    return false;
                }));
                Assert.Equal(FormWindowState.Minimized, form.WindowState); Assert.True(form.IsDisposed);
            }
            Assert.Equal("Please wait for this operation to finish.", refused); Assert.NotEmpty(error);
        }
    }
}
