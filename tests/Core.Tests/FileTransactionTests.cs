/*
 * Tests the transaction that replaces, deletes and adds files under a root folder while it keeps
 * its journal, backups and receipt in a separate store folder. Replace stages new text in a third
 * folder and pairs it with that text's SHA-256. Transaction's last callback throws IOException
 * when the transaction reports the named stage, so a run can be cut off midway. Interrupted leaves
 * a journal behind, and later tests call Recover to check that it rolls back before "committed"
 * and keeps the new files after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class FileTransactionTests
    {
        /// <summary>
        /// The three folders are made fresh whenever xUnit builds the class, which it does once per
        /// test, so tests never share files.
        /// </summary>
        readonly string root = Support.Temp(), store = Support.Temp(), staged = Support.Temp();

        /// <summary>
        /// Slashes become underscores, so "c/d.txt" is staged flat as "c_d.txt". The hash is taken
        /// over the same text that is written there.
        /// </summary>
        FileChange Replace(string path, string text) { var source = Support.Write(staged, path.Replace('/', '_'), text); return new FileChange { Path = path, Replacement = source, Sha256 = Support.Hash(text) }; }
        /// <summary>
        /// With crashAt null no stage name is equal to it, so the run completes.
        /// </summary>
        FileTransaction Transaction(string crashAt = null) { return new FileTransaction(root, store, () => { }, stage => { if (stage == crashAt) throw new IOException("crash at " + stage); }); }
        string Read(string path) { return File.ReadAllText(Path.Combine(root, path)); }

        /// <summary>
        /// a.txt is replaced, b.txt deleted and c/d.txt added by one transaction that stops at the given stage.
        /// </summary>
        void Interrupted(string stage)
        {
            Support.Write(root, "a.txt", "old a"); Support.Write(root, "b.txt", "old b");
            Assert.Throws<IOException>(() => Transaction(stage).Apply(new[] { Replace("a.txt", "new a"), new FileChange { Path = "b.txt" }, Replace("c/d.txt", "new d") }, CancellationToken.None));
            // A cut-off run must leave journal.json in the store for Recover to read.
            Assert.True(File.Exists(Path.Combine(store, "journal.json")));
        }

        [Fact]
        public void ApplyReplacesDeletesAddsAndWritesTheReceipt()
        {
            Support.Write(root, "a.txt", "old a"); Support.Write(root, "b.txt", "old b");
            // The JObject passed as the third argument is written as state.json once the run
            // succeeds.
            Transaction().Apply(new[] { Replace("a.txt", "new a"), new FileChange { Path = "b.txt" }, Replace("c/d.txt", "new d") }, CancellationToken.None, new Newtonsoft.Json.Linq.JObject { ["x"] = 1 });
            Assert.Equal("new a", Read("a.txt")); Assert.False(File.Exists(Path.Combine(root, "b.txt"))); Assert.Equal("new d", Read("c/d.txt"));
            Assert.Equal("{\"x\":1}", File.ReadAllText(Path.Combine(store, "state.json")));
            // Replaced contents are kept in the store as .old files.
            Assert.Contains("old a", Directory.GetFiles(store, "*.old", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.False(File.Exists(Path.Combine(store, "journal.json")));
        }

        [Fact]
        public void RecoveryBeforeCommitRestoresTheOldFiles()
        {
            Interrupted("applied:b.txt");
            // A leftover journal blocks any new Apply until Recover has run.
            Assert.Throws<InvalidDataException>(() => Transaction().Apply(new[] { Replace("a.txt", "x") }, CancellationToken.None));
            Transaction().Recover();
            Assert.Equal("old a", Read("a.txt")); Assert.Equal("old b", Read("b.txt")); Assert.False(File.Exists(Path.Combine(root, "c/d.txt")));
            Assert.False(File.Exists(Path.Combine(store, "journal.json")));
        }

        [Fact]
        public void RecoveryAfterCommitKeepsTheNewFiles()
        {
            // The crash comes after "committed", so Recover finishes the run forward instead of
            // undoing it.
            Interrupted("committed");
            Transaction().Recover();
            Assert.Equal("new a", Read("a.txt")); Assert.False(File.Exists(Path.Combine(root, "b.txt"))); Assert.Equal("new d", Read("c/d.txt"));
        }

        [Fact]
        public void ATargetChangedAfterTheInterruptionStopsRecovery()
        {
            Interrupted("applied:a.txt");
            // The user edit makes a.txt differ from both the old and the new content.
            File.WriteAllText(Path.Combine(root, "a.txt"), "edited by the user");
            Assert.Throws<InvalidDataException>(() => Transaction().Recover());
            // The refused recovery leaves the user's file and the journal untouched.
            Assert.Equal("edited by the user", Read("a.txt")); Assert.True(File.Exists(Path.Combine(store, "journal.json")));
        }

        [Fact]
        public void ProtectedTargetsAndAStoreInsideTheRootAreRefused()
        {
            Assert.Equal("Protected transaction target", Assert.Throws<InvalidDataException>(() => Transaction().Apply(new[] { Replace("WTF/Config.wtf", "x") }, CancellationToken.None)).Message);
            new FileTransaction(root, store, () => { }, null, true).Apply(new[] { Replace("Data/ruRU/realmlist.wtf", "set realmlist localhost") }, CancellationToken.None);
            Assert.Throws<InvalidDataException>(() => new FileTransaction(root, store, () => { }, null, true).Apply(new[] { new FileChange { Path = "Data/ruRU/realmlist.wtf" } }, CancellationToken.None));
            // A store inside the root is refused in the constructor, before any Apply.
            Assert.Throws<InvalidDataException>(() => new FileTransaction(root, Path.Combine(root, "store"), () => { }));
        }
    }
}
