/*
 * Checks for, stages and installs a newer Lite build. Prepare, in the running app, reads the
 * signed manifest, downloads the archive into a per-version work folder and copies the current
 * executables and libraries to work/runner. Start must follow Prepare, as it uses the work folder
 * Prepare set, and launches that runner copy. Apply, running from that copy, waits for the old
 * process to exit, calls Install and starts the updated program. Install re-verifies the manifest
 * and archive, unpacks to a fresh folder and passes the file list to FileTransaction.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Built only by Load after the signature and limits pass; the private setters keep other code
    /// from making one unchecked.
    /// </summary>
    public sealed class LiteRelease
    {
        public Version Version { get; private set; }
        public Uri Url { get; private set; }
        public string Sha256 { get; private set; }
        public long Size { get; private set; }
        public static LiteRelease Load(string text, string key)
        {
            // The signature covers only the release object in the canonical form SignedJson
            // builds; fields outside it are not read.
            var document = SignedJson.Parse(text); var release = document["release"] as Newtonsoft.Json.Linq.JObject; if (release == null) throw new InvalidDataException("Missing Lite release"); SignedJson.Verify(release, Rules.Text(document["signature_rsa"]), key);
            if (Rules.Integer(release["schema"], 1) != 1 || Rules.Text(release["product"]) != "braberex-lite-win7-x86" || Rules.Text(release["framework"]) != "net48") throw new InvalidDataException("Incompatible Lite release");
            var version = Rules.Text(release["version"]); Version parsed; if (!System.Text.RegularExpressions.Regex.IsMatch(version, @"^[0-9]+\.[0-9]+\.[0-9]+$") || !Version.TryParse(version, out parsed)) throw new InvalidDataException("Invalid Lite version");
            var url = Rules.Cdn(Rules.Text(release["url"]), false); if (!url.AbsolutePath.StartsWith("/lite/", StringComparison.Ordinal) || !url.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)) throw new InvalidDataException("Not a Lite archive");
            // 64L * 1024 * 1024 is 64 MiB; this size and the hash are passed to the download.
            var size = Rules.Integer(release["size"], 1); if (size > 64L * 1024 * 1024) throw new InvalidDataException("Lite release too large");
            return new LiteRelease { Version = parsed, Url = url, Size = size, Sha256 = Rules.Hash(release["sha256"]) };
        }
    }
    public sealed class LiteUpdater
    {
        /// <summary>
        /// Prepare and Install both act only on a release strictly newer than this.
        /// </summary>
        public static readonly Version CurrentVersion = new Version(1, 0, 1); readonly string key; string work;
        public LiteUpdater(string key) { this.key = key; }
        public async Task<bool> Prepare(CancellationToken token, Action<string> progress)
        {
            string manifest; using (var reader = new CdnReader()) manifest = await reader.ReadAsync("https://launcher.example/lite/latest.json", 64 * 1024, token);
            // Returning false leaves work unset, so Start must not be called then.
            var release = LiteRelease.Load(manifest, key); if (release.Version <= CurrentVersion) return false;
            work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeRex Launcher Lite", "updates", release.Version.ToString());
            // The manifest text is kept beside the archive; Install, in another process, verifies
            // the same signed release with the key installed in the target folder.
            Directory.CreateDirectory(work); File.WriteAllText(FileInspection.Resolve(work, "release.json"), manifest);
            using (var download = new DownloadClient()) await download.FetchAsync(release.Url, FileInspection.Resolve(work, "package.zip"), release.Size, release.Sha256, token, n => progress("Обновление Lite — " + n + " / " + release.Size));
            var runner = FileInspection.Resolve(work, "runner"); if (!Directory.Exists(runner)) Directory.CreateDirectory(runner);
            // Only .exe, .dll and .config files are copied; running from this copy means the
            // updater does not execute files in the folder it replaces.
            foreach (var source in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) { var name = Path.GetFileName(source); FileInspection.Resolve(AppDomain.CurrentDomain.BaseDirectory, name); if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".config", StringComparison.OrdinalIgnoreCase)) File.Copy(source, FileInspection.Resolve(runner, name), true); }
            return true;
        }
        public void Start()
        {
            var current = Convert.ToBase64String(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory));
            // Both folders are Base64 of UTF-8, so paths with spaces pass as single arguments;
            // with the flag and process id that makes the four arguments Apply checks.
            Process.Start(new ProcessStartInfo(FileInspection.Resolve(work, "runner/brabeRex-Lite.exe"), "--apply-update " + Process.GetCurrentProcess().Id + " " + current + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(work))) { UseShellExecute = false });
        }
        public static void Apply(string[] args)
        {
            if (args.Length != 4) throw new InvalidDataException("Invalid updater arguments");
            var target = Path.GetFullPath(Encoding.UTF8.GetString(Convert.FromBase64String(args[2]))); var work = Path.GetFullPath(Encoding.UTF8.GetString(Convert.FromBase64String(args[3])));
            // A plain prefix test that refuses a work folder inside the target or the reverse.
            if (target.StartsWith(work, StringComparison.OrdinalIgnoreCase) || work.StartsWith(target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid updater locations");
            // Waits up to 120000 ms, two minutes. GetProcessById throws ArgumentException when no
            // process has that id, which is taken as already exited.
            try { using (var process = Process.GetProcessById(int.Parse(args[1]))) if (!SpinWait.SpinUntil(() => process.HasExited, 120000)) throw new IOException("Старый Lite ещё работает."); } catch (ArgumentException) { }
            Install(target, work);
            Process.Start(new ProcessStartInfo(Path.Combine(target, "brabeRex-Lite.exe")) { WorkingDirectory = target, UseShellExecute = false });
        }
        public static void Install(string target, string work)
        {
            // The key is read from the installed keys/manifest.xml, not from anything under work.
            var release = LiteRelease.Load(File.ReadAllText(FileInspection.Resolve(work, "release.json")), File.ReadAllText(FileInspection.Resolve(target, "keys/manifest.xml")));
            // The runner is a copy of the installed build, so CurrentVersion here is the installed
            // version; size and SHA-256 are rechecked because the archive sat on disk between
            // processes.
            if (release.Version <= CurrentVersion) throw new InvalidDataException("Обновление не новее установленной версии Lite."); var archive = FileInspection.Resolve(work, "package.zip"); if (new FileInfo(archive).Length != release.Size || FileInspection.HashAsync(archive, CancellationToken.None).GetAwaiter().GetResult() != release.Sha256) throw new InvalidDataException("Update archive damaged");
            // A new unpack folder per attempt keeps files from an earlier try out of this one.
            var unpack = FileInspection.Resolve(work, "unpack-" + Guid.NewGuid().ToString("N")); var changes = new System.Collections.Generic.List<FileChange>();
            using (var stream = File.OpenRead(archive))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            { if (zip.Entries.Count == 0 || zip.Entries.Count > 1000) throw new InvalidDataException("Invalid Lite archive"); Rules.NoConflicts(zip.Entries.Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal)).Select(e => Rules.Relative(e.FullName)));
              // The top 16 bits of ExternalAttributes carry a Unix mode when present; only none,
              // regular file (0x8000) or directory (0x4000) pass, and the Windows reparse-point
              // attribute 0x400 is refused. Every entry's path is resolved against target before
              // any file is written.
              long total = 0; foreach (var entry in zip.Entries) { var rel = Rules.Relative(entry.FullName.TrimEnd('/')); var mode = (entry.ExternalAttributes >> 16) & 0xF000; if (mode != 0 && mode != 0x8000 && mode != 0x4000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Unsafe Lite entry"); FileInspection.Resolve(target, rel); if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                // Limits are 64 MiB per file and 128 MiB in all; checked makes an overflowing sum
                // throw.
                total = checked(total + entry.Length); if (entry.Length > 64L * 1024 * 1024 || total > 128L * 1024 * 1024) throw new InvalidDataException("Lite extraction limit"); var output = FileInspection.Resolve(unpack, rel); Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Bytes read are counted against the declared Length: an entry declaring 100 bytes
                // that yields 120 fails once past 100, and one yielding 80 fails after the loop.
                using (var input = entry.Open()) using (var file = File.Create(output)) { var buffer = new byte[65536]; long written = 0; int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { written += count; if (written > entry.Length) throw new InvalidDataException("ZIP size overrun"); file.Write(buffer, 0, count); } if (written != entry.Length) throw new InvalidDataException("ZIP truncated"); file.Flush(true); }
                changes.Add(new FileChange { Path = rel, Replacement = output, Sha256 = FileInspection.HashAsync(output, CancellationToken.None).GetAwaiter().GetResult() }); } }
            // The package must contain the program, its libraries, both public keys and the two
            // images.
            foreach (var required in new[] { "brabeRex-Lite.exe", "Core.dll", "Newtonsoft.Json.dll", "keys/manifest.xml", "keys/addons.xml", "assets/background.jpg", "assets/emblem.png" })
                if (!changes.Any(c => c.Path == required)) throw new InvalidDataException("Incomplete Lite update: " + required);
            // Only file entries become changes; Recover runs on work/transaction before Apply.
            var transaction = new FileTransaction(target, Path.Combine(work, "transaction"), () => { }); transaction.Recover(); transaction.Apply(changes, CancellationToken.None);
        }
    }
}
