/*
 * Maps a relative client path onto a root folder and refuses results that leave the root, exceed
 * the path limit or cross a link or junction. It also computes SHA-256 digests of files as
 * lowercase hex while reporting progress.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    public static class FileInspection
    {
        public static string Resolve(string root, string relative)
        {
            Rules.Relative(relative);
            var fullRoot = Path.GetFullPath(root);
            // Forward slashes are converted so manifest-style paths combine correctly on Windows.
            var target = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended before comparing, so a root of C:\Game does not accept
            // C:\Game2\x. A path that resolves to the root itself also fails this check.
            if (!target.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path outside client");
            if (target.Length >= 248) throw new InvalidDataException("Слишком длинный путь для Windows 7 (" + target.Length + " символов): " + relative);
            // Each existing component from the target up to the volume root is checked for a
            // reparse point. Components that do not exist yet are skipped, so files about to be
            // created still resolve.
            for (string item = target; item != null; item = Path.GetDirectoryName(item)) {
                try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Links/junctions are not allowed"); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                if (item == Path.GetPathRoot(item)) break;
            }
            return target;
        }
        /// <summary>
        /// Reports the running byte total after each chunk. Returns 64 lowercase hex characters. A
        /// cancellation that arrives after the last read still throws instead of returning a
        /// digest.
        /// </summary>
        public static async Task<string> HashAsync(string path, CancellationToken token, Action<long> progress = null)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            using (var hash = SHA256.Create()) { var buffer = new byte[65536]; long total = 0; int read; while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) { hash.TransformBlock(buffer, 0, read, buffer, 0); total += read; if (progress != null) progress(total); } token.ThrowIfCancellationRequested(); hash.TransformFinalBlock(buffer, 0, 0); return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant(); }
        }
    }
}
