/*
 * Runs Updater directly against an UpdateServer.exe process on temporary folders. The tests check
 * what a wrong signature, a damaged download and a leftover journal leave in the game folder, and
 * when NeedsSelfUpdate is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using static Genesis.Harness;

namespace Genesis
{
    public class UpdaterTests
    {
        /// <summary>
        /// Progress reports are discarded.
        /// </summary>
        private static Updater Updater(string game) { return new Updater(game, new Progress<UpdateProgress>(p => { })); }
        [Fact]
        public async Task ReleaseSignedWithAnotherKeyIsRefusedBeforeAnyFileChanges()
        {
            // The server signs with a fresh random key from its own folder. The game's journal
            // "[]" surviving shows that Check threw before its rollback.
            string program = Folder(), release = Folder("Conquer.dat=client"), game = Folder("Conquer.dat=old", ".genesis-update/journal.json=[]");
            File.Copy(Path.Combine(Stubs, "UpdateServer.exe"), Path.Combine(program, "UpdateServer.exe"));
            using (RSA key = RSA.Create()) File.WriteAllText(Path.Combine(program, "release-key.xml"), key.ToXmlString(true));
            using (new Server(release, "1.0", program: program)) await Assert.ThrowsAsync<InvalidDataException>(() => Updater(game).Check());
            Assert.Equal("old", Read(game, "Conquer.dat")); Assert.Equal("[]", Read(game, ".genesis-update/journal.json"));
        }
        [Fact]
        public async Task DamagedDownloadLeavesTheGameFolderAsItWas()
        {
            string release = Folder("a.txt=new a", "b.txt=new b"), game = Folder("a.txt=old a", "old.txt=obsolete");
            using (new Server(release, "1.0", new[] { "old.txt" }))
            {
                Updater updater = Updater(game);
                await updater.Check();
                // Changing b.txt after Check makes its download differ from the hash that Check
                // recorded.
                Write(release, "b.txt", "bad b");
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.Apply());
            }
            // Only the original files remain: there is no staging or work folder, and the obsolete
            // file was kept.
            Assert.Equal(new[] { "a.txt", "old.txt" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("old a", Read(game, "a.txt"));
        }
        [Fact]
        public async Task NextCheckRollsBackAnInterruptedUpdate()
        {
            // This folder looks like an install stopped midway: a.txt already replaced with its
            // backup kept, b.txt newly added, and the journal still present.
            string release = Folder("a.txt=new a"), game = Folder("a.txt=new a", "b.txt=added", ".genesis-update/backup/a.txt=old a",
                ".genesis-update/journal.json=[{\"path\":\"a.txt\",\"existed\":true},{\"path\":\"b.txt\",\"existed\":false}]");
            using (new Server(release, "1.0"))
            {
                Updater updater = Updater(game);
                await updater.Check();
                // After the rollback a.txt is old again, so it counts as changed.
                Assert.True(updater.HasChanges);
            }
            Assert.Equal("old a", Read(game, "a.txt")); Assert.Null(Read(game, "b.txt")); Assert.False(Directory.Exists(Path.Combine(game, ".genesis-update")));
        }
        [Fact]
        public async Task NeedsSelfUpdateFollowsTheLauncherExecutable()
        {
            string release = Folder("GenesisLauncher.exe=new", "Conquer.dat=client"), game = Folder("GenesisLauncher.exe=old", "Conquer.dat=client");
            using (new Server(release, "1.0"))
            {
                Updater updater = Updater(game);
                await updater.Check();
                Assert.True(updater.NeedsSelfUpdate);
                // With the launcher now current but Conquer.dat altered, changes remain while
                // NeedsSelfUpdate clears.
                Write(game, "GenesisLauncher.exe", "new"); Write(game, "Conquer.dat", "changed");
                await updater.Check();
                Assert.True(updater.HasChanges); Assert.False(updater.NeedsSelfUpdate);
            }
        }
    }
}
