/*
 * Moves old service files and folders from root into store/legacy-backups, one new 32-hex folder
 * per source item. A whole-item move is tried first. Otherwise each file is copied and
 * hash-checked, and a journal (legacy-move.json) of paths and hashes is saved. Finish then
 * re-verifies both copies, deletes the originals, prunes empty folders and removes the journal.
 * Each source is finished before the next starts, so at most one journal exists, and a journal
 * left behind is completed at the next Move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace BrabeRex.Lite
{
    public static class LegacyStorage
    {
        /// <summary>
        /// Exact names handled on every run. The two under Interface/AddOns are reached only
        /// through this list, because the scan in Move looks only at direct children of root.
        /// </summary>
        static readonly string[] Known = {
            ".braberex", ".braberex-history", ".braberex-transaction", ".braberex-temp", ".braberex-update-stage",
            ".braberex-addons-state.json", ".braberex-manifest.json", ".braberex-verified.json",
            ".braberex-installed.json", "Interface/AddOns/.braberex-addons.json", "Interface/AddOns/.braberex-addon-backups"
        };
        /// <summary>
        /// Accepts an exact known name or a root name like ".braberex-addon-abc1". Finish applies
        /// the same check to the journal's source.
        /// </summary>
        static bool Allowed(string path) { return Known.Contains(path, StringComparer.Ordinal) || Regex.IsMatch(path, @"^\.braberex-(addon|wtf)-[A-Za-z0-9]+$"); }
        /// <summary>
        /// Writes compact JSON to a sibling .tmp file, flushes it to disk, then swaps it in with
        /// File.Replace or File.Move, so path holds either the old journal or a complete new one.
        /// </summary>
        static void Save(string path, JObject value)
        {
            var temp = path + ".tmp"; FileInspection.Resolve(Path.GetDirectoryName(temp), Path.GetFileName(temp));
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { var bytes = Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None)); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        /// <summary>
        /// Yields root-relative paths joined with '/', a folder's own files before its subfolders'
        /// files. A plain file yields itself and a missing path yields nothing. Move journals these
        /// strings and Finish compares against the same listing.
        /// </summary>
        static IEnumerable<string> Files(string root, string relative)
        {
            var path = FileInspection.Resolve(root, relative);
            if (File.Exists(path)) { yield return relative; yield break; }
            if (!Directory.Exists(path)) yield break;
            foreach (var name in Directory.GetFiles(path))
            {
                var child = relative + "/" + Path.GetFileName(name);
                FileInspection.Resolve(root, child);
                yield return child;
            }
            foreach (var directory in Directory.GetDirectories(path))
                foreach (var child in Files(root, relative + "/" + Path.GetFileName(directory))) yield return child;
        }
        /// <summary>
        /// Deletes folders bottom-up, so a parent emptied by removing its children goes too,
        /// including relative itself; any folder still holding a file stays.
        /// </summary>
        static void EmptyDirectories(string root, string relative)
        {
            var path = FileInspection.Resolve(root, relative);
            if (!Directory.Exists(path)) return;
            foreach (var directory in Directory.GetDirectories(path)) EmptyDirectories(root, relative + "/" + Path.GetFileName(directory));
            if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        public static void Move(string root, string store, CancellationToken token, Action<string> progress, bool copyOnly = false)
        {
            Directory.CreateDirectory(store);
            var journalPath = FileInspection.Resolve(store, "legacy-move.json");
            // A journal left by an interrupted run is finished before any new source is touched;
            // if Finish throws, the whole move stops.
            if (File.Exists(journalPath)) Finish(root, store, journalPath, token);
            // Distinct keeps a name found both in Known and by the top-level scan from being
            // handled twice.
            var sources = Known.Concat(Directory.Exists(root) ? Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Where(Allowed) : Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
            foreach (var relativeText in sources)
            {
                token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
                var source = FileInspection.Resolve(root, relativeText);
                if (!Directory.Exists(source) && !File.Exists(source)) continue;
                progress("Перенос старых служебных данных: " + relativeText);
                // Files are listed before any move so the copy path below still has them.
                var children = Files(root, relativeText).ToList(); var id = Guid.NewGuid().ToString("N"); var backupRoot = FileInspection.Resolve(store, "legacy-backups/" + id);
                Directory.CreateDirectory(backupRoot); var backup = FileInspection.Resolve(backupRoot, relativeText); Directory.CreateDirectory(Path.GetDirectoryName(backup));
                // On success the source is gone and needs no journal. An IOException while the
                // source still exists falls through to copying; if the source vanished meanwhile,
                // it is rethrown.
                if (!copyOnly) try { if (Directory.Exists(source)) Directory.Move(source, backup); else File.Move(source, backup); continue; } catch (IOException) { if (!Directory.Exists(source) && !File.Exists(source)) throw; }
                var entries = new JArray();
                foreach (var child in children)
                {
                    token.ThrowIfCancellationRequested();
                    var from = FileInspection.Resolve(root, child); var to = FileInspection.Resolve(backupRoot, child); Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // Hashed before and after copying. CreateNew refuses an existing target, and a
                    // mismatch throws before the journal is written, leaving the source untouched.
                    var expected = FileInspection.HashAsync(from, token).GetAwaiter().GetResult();
                    using (var input = File.OpenRead(from)) using (var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { var buffer = new byte[65536]; int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); } output.Flush(true); }
                    if (FileInspection.HashAsync(to, token).GetAwaiter().GetResult() != expected) throw new IOException("Legacy copy verification failed");
                    entries.Add(new JObject { ["path"] = child, ["hash"] = expected });
                }
                Save(journalPath, new JObject { ["source"] = relativeText, ["id"] = id, ["entries"] = entries });
                Finish(root, store, journalPath, token);
            }
        }
        static void Finish(string root, string store, string journalPath, CancellationToken token)
        {
            if (new FileInfo(journalPath).Length > 33554432) throw new InvalidDataException("Legacy journal limit");
            var journal = SignedJson.Parse(File.ReadAllText(journalPath)); var source = Rules.Text(journal["source"]); var id = Rules.Text(journal["id"]);
            // The id must have the Guid "N" form Move writes, so it names a single folder directly
            // under legacy-backups.
            if (!Allowed(source) || !Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new InvalidDataException("Invalid legacy move identity");
            var entries = journal["entries"] as JArray; if (entries == null || entries.Count > 100000) throw new InvalidDataException("Invalid legacy entries");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                // Each path must be the source or lie under it; duplicates are refused
                // case-insensitively.
                var path = Rules.Relative(Rules.Text(entry["path"])); if ((path != source && !path.StartsWith(source + "/", StringComparison.Ordinal)) || !names.Add(path)) throw new InvalidDataException("Invalid legacy source");
                var expected = Rules.Hash(entry["hash"]); var backupPath = FileInspection.Resolve(store, "legacy-backups/" + id + "/" + path); var originalPath = FileInspection.Resolve(root, path);
                // Passes when the backup holds the recorded hash and the original is either
                // already deleted or unchanged; otherwise the journal and both copies stay.
                if (File.Exists(backupPath) && FileInspection.HashAsync(backupPath, token).GetAwaiter().GetResult() == expected && (!File.Exists(originalPath) || FileInspection.HashAsync(originalPath, token).GetAwaiter().GetResult() == expected)) continue;
                throw new IOException("Legacy data changed; both copies retained");
            }
            // A file added under the source after journalling would be lost by the deletion below,
            // so it aborts.
            if (Files(root, source).Any(f => !names.Contains(f))) throw new IOException("New legacy files detected; source retained");
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
                var path = FileInspection.Resolve(root, Rules.Text(entry["path"]));
                if (File.Exists(path))
                {
                    if (FileInspection.HashAsync(path, token).GetAwaiter().GetResult() != Rules.Text(entry["hash"])) throw new IOException("Legacy source changed before deletion");
                    File.Delete(path);
                }
            }
            // The journal goes last, so a crash earlier leaves it for the next Move; files already
            // deleted then pass the check above as absent originals.
            EmptyDirectories(root, source); File.Delete(journalPath);
        }
    }
}
