/*
 * Builds the list of manifest paths to install and the retired paths that actually exist locally.
 * ReplacementsVerified reports whether every install path appears in a verified set, with all
 * comparisons ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeRex.Lite
{
    public sealed class PatchPlan
    {
        public IReadOnlyList<string> Install { get; private set; }
        public IReadOnlyList<string> Retire { get; private set; }
        public static PatchPlan Create(GameManifest manifest, IEnumerable<string> presentFiles)
        {
            var present = new HashSet<string>(presentFiles, StringComparer.OrdinalIgnoreCase);
            // Retired paths not found in presentFiles are dropped. For example, retired a.mpq and
            // b.mpq with only A.MPQ present yields a.mpq.
            return new PatchPlan { Install = manifest.Files.Select(f=>f.Path).ToList().AsReadOnly(), Retire = manifest.Retired.Where(present.Contains).ToList().AsReadOnly() };
        }
        /// <summary>
        /// An empty Install list returns true.
        /// </summary>
        public bool ReplacementsVerified(ISet<string> verified) { return Install.All(path=>verified.Any(v=>string.Equals(v,path,StringComparison.OrdinalIgnoreCase))); }
    }
}
