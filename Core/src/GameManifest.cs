/*
 * Parses a signed game manifest into the files to install and a sorted list of paths to delete.
 * Load verifies the signature over the nested "manifest" object and requires every listed CDN
 * server to equal Rules.Origin. It then validates each file's path, size, hash and optional chunk
 * layout. Deletion paths from two keys are merged, and a final check ensures no deleted path
 * equals or nests with a file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class GameFile
    {
        public string Path { get; internal set; }
        public long Size { get; internal set; }
        public string Sha256 { get; internal set; }
    }

    public sealed class GameManifest
    {
        public string Version { get; private set; }
        public IReadOnlyList<GameFile> Files { get; private set; }
        public IReadOnlyList<string> Retired { get; private set; }

        public static GameManifest Load(string text, string publicXml)
        {
            var document = SignedJson.Parse(text);
            var manifest = document["manifest"] as JObject;
            if (manifest == null)
                throw new InvalidDataException("Missing manifest");
            // Only the inner manifest object is passed for verification, so signature_rsa and
            // other top-level keys are outside it.
            SignedJson.Verify(manifest, Rules.Text(document["signature_rsa"]), publicXml);
            var version = Rules.Text(manifest["version"]);
            Rules.Timestamp(manifest["timestamp"]);
            var entries = manifest["files"] as JArray;
            if (entries == null || entries.Count == 0 || entries.Count > 100000)
                throw new InvalidDataException("Invalid files");

            if (manifest["cdn_servers"] != null)
            {
                var servers = manifest["cdn_servers"] as JArray;
                if (servers == null)
                    throw new InvalidDataException("Invalid CDN list");
                foreach (var server in servers)
                {
                    if (Rules.Text(server) != Rules.Origin)
                        throw new InvalidDataException("Untrusted CDN");
                }
            }

            var files = new List<GameFile>();
            foreach (var entry in entries)
            {
                if (!(entry is JObject))
                    throw new InvalidDataException("Invalid file");
                var path = Rules.Relative(Rules.Text(entry["path"]));
                // Protected paths are refused except this one realmlist path, matched
                // case-insensitively as a whole.
                if (Rules.Protected(path) && !path.Equals("Data/ruRU/realmlist.wtf", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Protected file");
                var file = new GameFile { Path = path, Size = Rules.Integer(entry["size"], 1), Sha256 = Rules.Hash(entry["sha256"]) };
                if (entry["chunks"] != null)
                {
                    var chunks = entry["chunks"] as JArray;
                    if (chunks == null || chunks.Count == 0 || chunks.Count > 100000)
                        throw new InvalidDataException("Invalid chunks");
                    // Chunks must be in order with index 0, 1, 2... and each offset equal to the
                    // sum of earlier sizes; for a 300-byte file, chunks at 0 (size 100) and 100
                    // (size 200) end at 300 and pass. Chunk hashes are format-checked but not
                    // kept.
                    long offset = 0;
                    for (int index = 0; index < chunks.Count; index++)
                    {
                        var chunk = chunks[index] as JObject;
                        if (chunk == null || Rules.Integer(chunk["index"], 0) != index || Rules.Integer(chunk["offset"], 0) != offset)
                            throw new InvalidDataException("Chunk gap or overlap");
                        // checked turns an overflowing sum into an OverflowException instead of a
                        // wrapped value.
                        offset = checked(offset + Rules.Integer(chunk["size"], 1));
                        Rules.Hash(chunk["sha256"]);
                    }
                    if (offset != file.Size)
                        throw new InvalidDataException("Chunk size mismatch");
                }
                files.Add(file);
            }
            Rules.NoConflicts(files.Select(f => f.Path));

            var retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each list is checked for duplicates on its own, but a path in both lists is allowed
            // and kept once by the set.
            foreach (var key in new[] { "delete", "required_delete" })
            {
                if (manifest[key] == null)
                    continue;
                var list = manifest[key] as JArray;
                if (list == null || list.Count > 100000)
                    throw new InvalidDataException("Invalid retirement list");
                var paths = new List<string>();
                foreach (var item in list)
                {
                    var path = Rules.Relative(Rules.Text(item));
                    if (Rules.Protected(path))
                        throw new InvalidDataException("Protected deletion");
                    paths.Add(path);
                    retired.Add(path);
                }
                Rules.NoConflicts(paths);
            }
            Rules.NoConflicts(files.Select(f => f.Path).Concat(retired));

            // Retired is returned in ordinal order, independent of the order of the input lists.
            return new GameManifest
            {
                Version = version,
                Files = files.AsReadOnly(),
                Retired = retired.OrderBy(x => x, StringComparer.Ordinal).ToList().AsReadOnly()
            };
        }
    }
}
