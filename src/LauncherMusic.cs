using System;
using System.IO;
using System.Media;

namespace Genesis
{
    /// <summary>
    /// Loops LauncherMusic.wav from the game folder while started and not muted; silent when the file is missing.
    /// </summary>
    internal sealed class LauncherMusic : IDisposable
    {
        private readonly SoundPlayer player;
        private bool muted, started, playing;
        public LauncherMusic(string root, bool muted)
        {
            string path = Path.Combine(root, "LauncherMusic.wav");
            if (File.Exists(path)) player = new SoundPlayer(path);
            this.muted = muted;
        }
        public bool Muted { get { return muted; } set { muted = value; Update(); } }
        public void Start() { started = true; Update(); }
        public void Stop() { started = false; Update(); }
        private void Update()
        {
            // Start is called again after every check, and a playing loop must not restart then.
            bool play = player != null && started && !muted;
            if (play == playing) return;
            playing = play;
            if (play) player.PlayLooping(); else player.Stop();
        }
        public void Dispose() { if (player != null) player.Dispose(); }
    }
}
