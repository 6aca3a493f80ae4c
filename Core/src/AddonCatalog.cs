/*
 * Parses a signed addon catalog into read-only AddonPackage records and rejects the whole catalog
 * on the first malformed or conflicting entry. Load checks the schema and timestamps and verifies
 * the signature over a copy of the document. It then validates each package with the Rules
 * helpers: id format and uniqueness, folder mappings, optional retirement folders and the archive
 * URL. An owner map shared by all packages stops two different addons from claiming the same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class AddonPackage
    {
        public bool Retired { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public string Version { get; internal set; }
        public Uri Archive { get; internal set; }
        public string Sha256 { get; internal set; }
        public long? Revision { get; internal set; }
        /// <summary>
        /// Folders and Sources are parallel lists filled in the same loop, so Sources[i] is the
        /// source path for target folder Folders[i].
        /// </summary>
        public IReadOnlyList<string> Folders { get; internal set; }
        public IReadOnlyList<string> Sources { get; internal set; }
        public IReadOnlyList<string> RemoveFolders { get; internal set; }
    }

    public static class AddonCatalog
    {
        public static IReadOnlyList<AddonPackage> Load(string text, string publicXml)
        {
            var document = SignedJson.Parse(text);
            // Integer with min 1 already rejects zero and negatives, so only a schema of exactly 1
            // passes.
            if (Rules.Integer(document["schema"], 1) != 1)
                throw new InvalidDataException("Unknown catalog schema");
            Rules.Timestamp(document["signed_at"]);
            Rules.Timestamp(document["updated_at"]);
            // The signature is checked against a clone with signature and signed_at removed, so
            // signed_at is outside the signed content while every other field, packages included,
            // is inside it.
            var payload = (JObject)document.DeepClone();
            payload.Remove("signature");
            payload.Remove("signed_at");
            SignedJson.Verify(payload, Rules.Text(document["signature"]), publicXml);

            var packages = document["packages"] as JArray;
            if (packages == null || packages.Count > 10000)
                throw new InvalidDataException("Invalid packages");

            var result = new List<AddonPackage>();
            // Maps each claimed folder, whether target or retired, to the id that claimed it,
            // compared case-insensitively across the whole catalog.
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var package in packages)
            {
                if (!(package is JObject))
                    throw new InvalidDataException("Invalid package");
                var id = Rules.Text(package["id"]);
                // Allows 1 to 64 lowercase letters, digits and hyphens, not starting with a
                // hyphen; ordinal comparison is enough because uppercase never passes.
                if (!Regex.IsMatch(id, "^[a-z0-9][a-z0-9-]{0,63}$") || !ids.Add(id))
                    throw new InvalidDataException("Invalid addon id");

                var mappings = package["folders"] as JArray;
                if (mappings == null || mappings.Count == 0 || mappings.Count > 1000)
                    throw new InvalidDataException("Invalid folders");
                var folders = new List<string>();
                var sources = new List<string>();
                foreach (var mapping in mappings)
                {
                    if (!(mapping is JObject))
                        throw new InvalidDataException("Invalid folder mapping");
                    folders.Add(Rules.Folder(mapping["target_name"]));
                    sources.Add(Rules.Folder(mapping["source_path"]));
                }
                Rules.NoConflicts(folders);
                Rules.NoConflicts(sources);

                var removed = new List<string>();
                // A missing key leaves RemoveFolders empty, but a present key that is not an array
                // fails.
                if (package["remove_folders"] != null)
                {
                    var list = package["remove_folders"] as JArray;
                    if (list == null || list.Count > 1000)
                        throw new InvalidDataException("Invalid addon retirements");
                    removed.AddRange(list.Select(Rules.Folder));
                    Rules.NoConflicts(removed);
                }

                // One package may list a folder as both target and retirement, because only a
                // different owner id fails; if addon "a" retires "Foo" and addon "b" later targets
                // "foo", Load throws.
                foreach (var folder in folders.Concat(removed))
                {
                    string owner;
                    if (owners.TryGetValue(folder, out owner) && owner != id)
                        throw new InvalidDataException("Addon ownership conflict");
                    owners[folder] = id;
                }

                result.Add(new AddonPackage
                {
                    Id = id,
                    Title = Rules.Text(package["title"]),
                    Version = Rules.Text(package["version"]),
                    Archive = Rules.Cdn(Rules.Text(package["archive_url"]), true),
                    Sha256 = Rules.Hash(package["archive_sha256"]),
                    Folders = folders.AsReadOnly(),
                    Sources = sources.AsReadOnly(),
                    RemoveFolders = removed.AsReadOnly(),
                    Revision = package["revision"] != null ? Rules.Integer(package["revision"], 1) : (long?)null
                });
            }
            return result.AsReadOnly();
        }
    }
}
