/*
 * Replaces, creates or deletes a set of files under a client root as one recoverable transaction.
 * All recovery data lives in a separate store folder. Apply backs up each existing target and
 * stages each replacement in the store, verifying both by hash. It then saves an uncommitted
 * journal, writes the targets and finally marks the journal committed before deleting it. Recover
 * reads a leftover journal: uncommitted runs are rolled back from the backups, and committed runs
 * only have their receipt saved. The guard callback runs before each risky step, and checkpoint
 * receives progress labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class FileTransaction
    {
        readonly string root; readonly string store; readonly Action guard; readonly Action<string> checkpoint;
        readonly bool gameRealmlist;
        public FileTransaction(string root, string store, Action guard, Action<string> checkpoint = null, bool gameRealmlist = false)
        {
            this.root = Path.GetFullPath(root); this.store = Path.GetFullPath(store); this.guard = guard ?? throw new ArgumentNullException(nameof(guard)); this.checkpoint = checkpoint; this.gameRealmlist = gameRealmlist;
            // The store must not equal or sit inside the root, so the backups and journal are
            // never among the files being changed.
            if (this.store.StartsWith(this.root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || this.store.Equals(this.root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Transaction storage must be outside client");
        }
        string Journal { get { return FileInspection.Resolve(store, "journal.json"); } }
        /// <summary>
        /// Synchronous wrapper used by Matches, with no cancellation.
        /// </summary>
        static string Hash(string path) { return FileInspection.HashAsync(path, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
        static void Copy(string source, string target, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The final Flush(true) pushes the copy to disk before callers rely on it.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) { var buffer = new byte[65536]; int count; while ((count = input.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); } token.ThrowIfCancellationRequested(); output.Flush(true); }
        }
        /// <summary>
        /// Writes journal.tmp, flushes it to disk, then swaps it into place, so the journal file is
        /// only ever replaced by a fully written one.
        /// </summary>
        void Save(JObject journal)
        {
            var temp = FileInspection.Resolve(store, "journal.tmp");
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var bytes = new System.Text.UTF8Encoding(false).GetBytes(journal.ToString(Formatting.None));
                output.Write(bytes, 0, bytes.Length); output.Flush(true);
            }
            if (File.Exists(Journal)) File.Replace(temp, Journal, null); else File.Move(temp, Journal);
        }
        public void Apply(IEnumerable<FileChange> changes, System.Threading.CancellationToken token, JObject receipt = null)
        {
            guard(); Directory.CreateDirectory(store);
            // An existing journal means an earlier run was interrupted, and Recover must run
            // before any new update.
            if (File.Exists(Journal)) throw new InvalidDataException("Recovery required before update");
            // Empty lists and lists of more than 100000 changes are refused.
            var list = changes.ToList(); if (list.Count == 0 || list.Count > 100000) throw new InvalidDataException("Invalid transaction size");
            Rules.NoConflicts(list.Select(x=>Rules.Relative(x.Path)));
            var entries = new JArray();
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(FileInspection.Resolve(store, id));
            var index = 0;
            foreach (var change in list) {
                token.ThrowIfCancellationRequested();
                // Protected paths are refused unless gameRealmlist is set and the change replaces
                // Data/ruRU/realmlist.wtf. A deletion of that file is still refused.
                if (Rules.Protected(change.Path) && (!gameRealmlist || change.Replacement == null ||
                    !change.Path.Equals("Data/ruRU/realmlist.wtf", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Protected transaction target");
                var target = FileInspection.Resolve(root, change.Path);
                if (Directory.Exists(target)) throw new InvalidDataException("File target is directory");
                var e = new JObject { ["path"] = change.Path, ["old"] = JValue.CreateNull(), ["new"] = JValue.CreateNull() };
                // Entry 0 of transaction id gets store paths id/0.old and id/0.new. Recover
                // recomputes these to validate the journal.
                var prefix = id + "/" + (index++); e["backup"] = prefix + ".old"; e["prepared"] = prefix + ".new";
                // The original is hashed before and after copying, and the backup is hashed too.
                // If any of the three differ, the file changed during the copy.
                if (File.Exists(target)) { var oldHash = FileInspection.HashAsync(target, token).GetAwaiter().GetResult(); Copy(target, FileInspection.Resolve(store, (string)e["backup"]), token); if (FileInspection.HashAsync(FileInspection.Resolve(store,(string)e["backup"]),token).GetAwaiter().GetResult()!=oldHash || FileInspection.HashAsync(target,token).GetAwaiter().GetResult()!=oldHash) throw new IOException("Original changed during backup"); e["old"]=oldHash; }
                // The replacement is hashed after it lands in the store, so later writes copy from
                // a verified file. A null Replacement leaves new as null, which means delete.
                if (change.Replacement != null) { Rules.Hash(new JValue(change.Sha256)); var preparedPath=FileInspection.Resolve(store,(string)e["prepared"]); Copy(change.Replacement,preparedPath,token); if(FileInspection.HashAsync(preparedPath,token).GetAwaiter().GetResult()!=change.Sha256)throw new InvalidDataException("Replacement hash mismatch"); e["new"] = change.Sha256; }
                entries.Add(e);
            }
            // The journal is saved with committed false before any target is touched. A crash from
            // here on is rolled back by Recover.
            var journal = new JObject { ["schema"]=1,["root"]=root,["id"]=id,["committed"]=false,["entries"]=entries,["receipt"]=receipt }; token.ThrowIfCancellationRequested(); guard(); Save(journal); checkpoint?.Invoke("journal");
            foreach (JObject e in entries) {
                token.ThrowIfCancellationRequested(); guard();
                // Before each write, the target must still match its recorded old hash. A null old
                // hash means the target must still be absent.
                if (!Matches(FileInspection.Resolve(root,(string)e["path"]),(string)e["old"]))throw new IOException("Target changed before commit");
                WriteTarget(e,"new","prepared",id); checkpoint?.Invoke("applied:"+(string)e["path"]);
            }
            guard();
            // The commit flag is saved before the receipt and the journal deletion, so after a
            // crash here Recover only finishes the receipt.
            journal["committed"]=true; Save(journal); checkpoint?.Invoke("committed"); SaveReceipt(journal); File.Delete(Journal);
        }
        void SaveReceipt(JObject journal)
        {
            // No receipt, or a JSON null receipt, writes nothing. state.json is replaced only
            // through a flushed state.tmp.
            if (journal["receipt"]==null || journal["receipt"].Type==JTokenType.Null) return;
            if(!(journal["receipt"] is JObject))throw new InvalidDataException("Invalid transaction receipt");
            var target=FileInspection.Resolve(store,"state.json");var temp=FileInspection.Resolve(store,"state.tmp");
            using(var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){var bytes=new System.Text.UTF8Encoding(false).GetBytes(journal["receipt"].ToString(Formatting.None));output.Write(bytes,0,bytes.Length);output.Flush(true);}
            if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);
        }
        /// <summary>
        /// A directory never matches. A null hash matches only an absent file. Otherwise the file
        /// must exist with that SHA-256.
        /// </summary>
        static bool Matches(string path,string hash) { if(Directory.Exists(path))return false;if(hash!=null)return File.Exists(path)&&Hash(path)==hash;return !File.Exists(path); }
        void WriteTarget(JObject entry,string hashField,string sourceField,string id)
        {
            var target=FileInspection.Resolve(root,(string)entry["path"]);
            var temp=(string)entry["path"]+".braberex-lite-"+id; var tempPath=FileInspection.Resolve(root,temp);
            var expected=(string)entry[hashField];
            // The source is verified and copied to a sibling temp file in the client, then
            // re-verified before replacing the target. A null expected hash deletes the target
            // instead.
            if(expected!=null){ var source=FileInspection.Resolve(store,(string)entry[sourceField]);if(!Matches(source,expected))throw new InvalidDataException("Recovery copy is damaged");Copy(source,tempPath);if(!Matches(tempPath,expected))throw new IOException("Target copy failed verification");guard();if(File.Exists(target))File.Replace(tempPath,target,null);else File.Move(tempPath,target);}else{guard();if(File.Exists(target))File.Delete(target);}
            if(File.Exists(tempPath))File.Delete(tempPath);
        }
        /// <summary>
        /// Checks every entry before writing anything, so a failed check leaves both the client and
        /// the store untouched.
        /// </summary>
        public void Recover()
        {
            guard(); if(!File.Exists(Journal))return;
            if(new FileInfo(Journal).Length>32*1024*1024)throw new InvalidDataException("Journal too large");
            var journal=SignedJson.Parse(File.ReadAllText(Journal));
            // The journal must be schema 1, name this exact root and carry a boolean committed
            // flag.
            if(Rules.Integer(journal["schema"],1)!=1||Rules.Text(journal["root"])!=root||journal["committed"]==null||journal["committed"].Type!=JTokenType.Boolean)throw new InvalidDataException("Invalid journal identity");
            var id=Rules.Text(journal["id"]);
            // The id must be exactly 32 lowercase hex characters, matching Guid "N" format, before
            // it is used to build store paths.
            if(!System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidDataException("Invalid journal id");
            var entries=journal["entries"] as JArray; if(entries==null||entries.Count==0||entries.Count>100000)throw new InvalidDataException("Invalid entries");
            Rules.NoConflicts(entries.Select(x=>Rules.Relative(Rules.Text(x["path"]))));
            int index=0;
            foreach(var item in entries){
                var e=item as JObject;
                if(e==null || (Rules.Protected(Rules.Text(e["path"])) &&
                    !(gameRealmlist && e["new"] != null && e["new"].Type == JTokenType.String &&
                     Rules.Text(e["path"]).Equals("Data/ruRU/realmlist.wtf", StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Invalid journal path");
                foreach(var field in new[]{"old","new"}){if(e[field]==null)throw new InvalidDataException("Missing journal hash");if(e[field].Type!=JTokenType.Null)Rules.Hash(e[field]);}
                // Backup and prepared paths must equal the ones Apply derives from id and
                // position, so a journal cannot point at other store files.
                if(Rules.Text(e["backup"])!=id+"/"+index+".old"||Rules.Text(e["prepared"])!=id+"/"+index+".new")throw new InvalidDataException("Invalid recovery location");index++;
                string p=FileInspection.Resolve(root,(string)e["path"]);
                // A committed target must still hold its new content. An uncommitted target may
                // hold either the old or the new content, since writing may have stopped partway.
                if((bool)journal["committed"] && !Matches(p,(string)e["new"]))throw new InvalidDataException("Committed target changed; recovery stopped");
                if(!Matches(p,(string)e["old"]) && !Matches(p,(string)e["new"]))throw new InvalidDataException("Target changed after interruption; originals retained");
                // Backups are checked only when a rollback will read them.
                if(!(bool)journal["committed"] && (string)e["old"]!=null && !Matches(FileInspection.Resolve(store,(string)e["backup"]),(string)e["old"]))throw new InvalidDataException("Backup damaged; recovery stopped");
            }
            // Entries are restored in reverse order, so the last change written is the first one
            // undone.
            if(!(bool)journal["committed"]) foreach(JObject e in entries.Reverse()) { WriteTarget(e,"old","backup",id); checkpoint?.Invoke("restored:"+(string)e["path"]); }
            if((bool)journal["committed"]) SaveReceipt(journal);
            File.Delete(Journal);
        }
    }
}
