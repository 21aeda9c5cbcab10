/*
 * Keeps the game folder in step with a signed release. Check downloads release.json and verifies
 * its signature over the payload text before parsing it. It then undoes any earlier interrupted
 * install and lists each file whose existence, size or SHA-256 differs, plus obsolete paths still
 * present. Apply acts on those lists: it downloads and checks each changed file in a staging
 * folder, writes a journal, moves old files to a backup folder and moves the staged ones in. Any
 * failure in Apply rolls back from the journal before the exception goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Genesis
{
    /// <summary>
    /// Checks the signed release against the game folder and installs what changed, with a journal
    /// that lets an interrupted install be rolled back.
    /// </summary>
    internal sealed class Updater
    {
        /// <summary>
        /// The key holds only a modulus and an exponent, so it can verify a release signature but
        /// cannot make one.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>pcqWe5r2f75iOMtwdtXJQenSdMJw1pEgNTWEflYQZUpJSTFGJzcbv7u78/d59VUrT+rIl5B24ZHn4pGVDZ9E6mT748M50dW8X0zvXNcaQNzYHbRQcDKgln4yPbk54gCvCXMNYwW/h9r7j4rGXl6oGTLU0+A2deLlzWhA1oKrf5dCN9x+o6zmCyrLYqdqGw20W8So/3axKYI8hpspeGBOubtQZZZ3NmggojcsS9mBXN+a6y9s6idD80dlCMM2qs3OQ0SsVD6dHt8vVObXuY6dHIKwQLIIpblMha/Rz4p72WKQTlVOeUrbmzvJC0AKRi+zzmQJh+2Pzi4ZO9Wvjayvow==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// work sits inside the game folder and holds the journal, the backups and the staging
        /// folder, so deleting it removes all of them.
        /// </summary>
        private readonly string root, server, work, journal;
        private readonly IProgress<UpdateProgress> progress;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Check fills these lists and Apply reads them, so Apply acts on the result of the latest
        /// Check.
        /// </summary>
        private readonly List<ReleaseFile> changed = new List<ReleaseFile>();
        private readonly List<string> obsolete = new List<string>();
        public string Version { get; private set; }
        public bool HasChanges { get { return changed.Count > 0 || obsolete.Count > 0; } }
        public bool NeedsSelfUpdate { get; private set; }

        public Updater(string root, IProgress<UpdateProgress> progress)
        {
            this.root = root; this.progress = progress;
            // Paths are appended directly to this value, so an override must end with a slash.
            server = Environment.GetEnvironmentVariable("GENESIS_UPDATE_SERVER") ?? "https://game-portal.example/updates/";
            work = Path.Combine(root, ".genesis-update"); journal = Path.Combine(work, "journal.json");
        }
        public static string HashText(string text) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        private static string HashFile(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return Hex(sha.ComputeHash(file)); }
        private static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
        private void Report(string message, int percent) { progress.Report(new UpdateProgress { Message = message, Percent = percent }); }
        public async Task Check()
        {
            Report("Checking for updates", 0);
            Envelope envelope;
            using (WebClient web = new WebClient()) envelope = serializer.Deserialize<Envelope>(await web.DownloadStringTaskAsync(server + "release.json"));
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(PublicKey);
                // The signature covers the exact UTF-8 bytes of payload, so the text is parsed
                // only after it is verified. A bad signature throws before RollBack, which leaves
                // the folder and any journal untouched.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.payload), Convert.FromBase64String(envelope.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("The release signature is invalid. Nothing was changed.");
            }
            Release release = serializer.Deserialize<Release>(envelope.payload);
            Version = release.version;
            // Undoing a leftover install first means the comparison below sees the folder as it
            // was before that install.
            RollBack();
            // Clearing the lists lets a second Check on the same object start fresh.
            changed.Clear(); obsolete.Clear();
            await Task.Run(() =>
            {
                for (int i = 0; i < release.files.Count; i++)
                {
                    ReleaseFile file = release.files[i]; string path = Path.Combine(root, file.path);
                    // The hash is computed only when the file exists and its size matches.
                    if (!File.Exists(path) || new FileInfo(path).Length != file.size || HashFile(path) != file.sha256) changed.Add(file);
                    // With three files this reports 33, 66 and 100. An empty list never enters the
                    // loop, so there is no division by zero.
                    Report("Verifying " + file.path, (i + 1) * 100 / release.files.Count);
                }
            });
            // Reports are posted to the caller's context, and the work above can finish before it is awaited;
            // yielding there shows them before the caller's next one.
            await Task.Yield();
            // A release without an obsolete list counts as empty, and only paths still present are
            // kept.
            obsolete.AddRange((release.obsolete ?? new List<string>()).Where(path => File.Exists(Path.Combine(root, path))));
            NeedsSelfUpdate = changed.Any(file => string.Equals(file.path, "GenesisLauncher.exe", StringComparison.OrdinalIgnoreCase));
        }
        public async Task Apply()
        {
            if (!HasChanges) return;
            string staging = Path.Combine(work, "staging");
            try
            {
                // Max keeps total at least 1 when every file is empty. With sizes 300 and 700,
                // total is 1000, and 200 bytes into the second file the report is (300 + 200) *
                // 100 / 1000 = 50.
                long total = Math.Max(1, changed.Sum(file => file.size)), done = 0;
                foreach (ReleaseFile file in changed)
                {
                    string target = Path.Combine(staging, file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (WebClient web = new WebClient())
                    {
                        web.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) { Report("Downloading " + file.path, (int)((done + e.BytesReceived) * 100 / total)); };
                        await web.DownloadFileTaskAsync(new Uri(server + "files/" + Uri.EscapeUriString(file.path)), target);
                    }
                    // A damaged file throws before the journal exists, so the rollback only
                    // deletes the work folder and the game folder stays as it was.
                    if (new FileInfo(target).Length != file.size || HashFile(target) != file.sha256) throw new InvalidDataException("The download of " + file.path + " is damaged. Nothing was changed.");
                    done += file.size;
                }
                Report("Installing update", 100);
                // Installing runs off the UI thread, so the report above is shown while it runs.
                await Task.Run(() =>
                {
                    // The journal is written before anything is replaced, so an interrupted install can be undone.
                    List<JournalEntry> entries = changed.Select(file => file.path).Concat(obsolete)
                        .Select(path => new JournalEntry { path = path, existed = File.Exists(Path.Combine(root, path)) }).ToList();
                    File.WriteAllText(journal, serializer.Serialize(entries));
                    // Obsolete files are moved to backup as well but are never moved back, so they
                    // leave the folder along with the work folder.
                    foreach (JournalEntry entry in entries.Where(entry => entry.existed))
                    {
                        string backup = Path.Combine(work, "backup", entry.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Move(Path.Combine(root, entry.path), backup);
                    }
                    foreach (ReleaseFile file in changed)
                    {
                        string target = Path.Combine(root, file.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(Path.Combine(staging, file.path), target);
                    }
                    // Deleting the work folder removes the journal, so from here a later RollBack
                    // does nothing and the install is kept.
                    Directory.Delete(work, true);
                });
                await Task.Yield();
            }
            catch { RollBack(); throw; }
        }
        /// <summary>
        /// Copies each backed-up file back over its target and deletes files the journal says did
        /// not exist before, then removes the work folder. With no journal it only removes that
        /// folder.
        /// </summary>
        private void RollBack()
        {
            if (File.Exists(journal))
                foreach (JournalEntry entry in serializer.Deserialize<List<JournalEntry>>(File.ReadAllText(journal)))
                {
                    string target = Path.Combine(root, entry.path), backup = Path.Combine(work, "backup", entry.path);
                    if (entry.existed && File.Exists(backup)) File.Copy(backup, target, true);
                    else if (!entry.existed && File.Exists(target)) File.Delete(target);
                }
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }
}
