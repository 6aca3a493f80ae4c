/*
 * Unpacks a downloaded addon ZIP into a new folder after checking it in three passes: the file's
 * SHA-256 against the package, every entry's type, size, name and single top-level root, and a
 * .toc file in each source folder. Only then does it create the destination and stream entries out
 * with byte counts checked against the declared sizes. The result maps each package folder name to
 * its extracted source directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
namespace BrabeRex.Lite {
    public static class AddonArchive {
        /// <summary>
        /// The caller's archiveHash is compared first, and the file is then hashed again, so both
        /// must equal package.Sha256 in lowercase hex.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Extract(string archivePath, string archiveHash, AddonPackage package, string emptyDestination, System.Threading.CancellationToken token) {
            if(archiveHash != package.Sha256)throw new InvalidDataException("Addon archive hash mismatch");
            // The returned path is not used; the call is made only for whatever checks it performs
            // on the destination.
            FileInspection.Resolve(Path.GetDirectoryName(emptyDestination), Path.GetFileName(emptyDestination));
            if(Directory.Exists(emptyDestination) || File.Exists(emptyDestination))throw new InvalidDataException("Extraction destination must be new");
            FileInspection.Resolve(Path.GetDirectoryName(archivePath), Path.GetFileName(archivePath));
            using(var archiveStream=new FileStream(archivePath,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // Archives over 512 MiB are rejected before any hashing or parsing.
                if(archiveStream.Length>(512L*1024*1024))throw new InvalidDataException("Addon archive exceeds limits");
                using(var sha=SHA256.Create()) {
                    var hashBuffer=new byte[65536];
                    int read;
                    while((read=archiveStream.Read(hashBuffer,0,hashBuffer.Length))!=0) {
                        token.ThrowIfCancellationRequested();
                        sha.TransformBlock(hashBuffer,0,read,hashBuffer,0);
                    }
                    sha.TransformFinalBlock(hashBuffer,0,0);
                    if(BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()!=package.Sha256)throw new InvalidDataException("Addon archive hash mismatch");
                    // Rewinds the stream after hashing so ZipArchive reads from the start of the
                    // file.
                    archiveStream.Position=0;
                }
                using(var zip=new ZipArchive(archiveStream,ZipArchiveMode.Read)) {
                    if(zip.Entries.Count==0 || zip.Entries.Count>50000)throw new InvalidDataException("Addon archive exceeds limits");
                    long total=0;
                    var filePaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var dirPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var fileOnly=new List<string>();
                    string root=null;
                    foreach(var entry in zip.Entries) {
                        token.ThrowIfCancellationRequested();
                        bool directory=entry.FullName.EndsWith("/",StringComparison.Ordinal);
                        string logical=Rules.Relative(directory?entry.FullName.Substring(0,entry.FullName.Length-1):entry.FullName);
                        // The upper 16 bits hold a Unix mode, masked to its file-type bits: 0 (no
                        // Unix mode), 0x8000 (regular file) and 0x4000 (directory) pass, while a
                        // symlink mode such as 0xA1FF gives 0xA000 and is rejected. Bit 0x400 is
                        // the Windows reparse-point attribute.
                        int type=(entry.ExternalAttributes>>16)&0xF000;
                        if((type != 0 && type != 0x8000 && type != 0x4000) || ((entry.ExternalAttributes & 0x400) != 0 || (directory && entry.Length!=0)))throw new InvalidDataException("Unsafe ZIP entry");
                        // A repeated path is accepted only when it is a directory already recorded
                        // in dirPaths; a second file, or a file and directory with the same name,
                        // throws.
                        if(!filePaths.Add(logical) && (!directory || !dirPaths.Contains(logical)))throw new InvalidDataException("Duplicate ZIP file or file/directory collision");
                        if(directory) dirPaths.Add(logical);
                        // checked makes an overflowing running total throw instead of wrapping
                        // past the limit.
                        total=checked(total+entry.Length);
                        if(entry.Length>256L*1024*1024 || total>1024L*1024*1024)throw new InvalidDataException("Expanded addon exceeds limits");
                        // Every entry must share one first segment; for "Pack/A/A.toc" the root is
                        // "Pack", so a later "Other/x" throws.
                        string first=logical.Split('/')[0];
                        if(root==null) root=first;
                        if(root!=first)throw new InvalidDataException("Multiple archive roots");
                        FileInspection.Resolve(emptyDestination, logical);
                        if(!directory) fileOnly.Add(logical);
                    }
                    Rules.NoConflicts(fileOnly);
                    // Rejects any path nested under a file path, for example "Pack/A" as a file
                    // beside "Pack/A/x".
                    foreach(var dir in filePaths.Where(p=>fileOnly.Any(f=>p.StartsWith(f+"/",StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("File/directory ZIP collision");
                    foreach(var name in package.Sources) {
                        var prefix=root+"/"+name+"/";
                        // With root "Pack" and source "A", a file such as "Pack/A/A.toc" passes,
                        // but "Pack/A/sub/x.toc" does not, because the remainder after the prefix
                        // may not contain a slash.
                        if(!fileOnly.Any(p=>p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) && p.Substring(prefix.Length).IndexOf('/')<0 && p.EndsWith(".toc",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Missing addon TOC: "+name);
                    }
                    Directory.CreateDirectory(emptyDestination);
                    foreach(var entry in zip.Entries) {
                        token.ThrowIfCancellationRequested();
                        if(entry.FullName.EndsWith("/",StringComparison.Ordinal))continue;
                        string output=FileInspection.Resolve(emptyDestination, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // CreateNew throws if the file already exists, so nothing is overwritten.
                        using(Stream source=entry.Open(), destination=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                            var buffer=new byte[65536];
                            long expanded=0;
                            int read;
                            while((read=source.Read(buffer,0,buffer.Length))!=0) {
                                token.ThrowIfCancellationRequested();
                                expanded+=read;
                                // Counts the decompressed bytes themselves, so an entry that
                                // produces more or fewer than its declared Length fails.
                                if(expanded>entry.Length)throw new InvalidDataException("ZIP entry size overrun");
                                destination.Write(buffer,0,read);
                            }
                            if(expanded!=entry.Length)throw new InvalidDataException("Truncated ZIP entry");
                            ((FileStream)destination).Flush(true);
                        }
                    }
                    var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    // Pairs Folders[i] with Sources[i] by index; Add throws if two folder names
                    // differ only in case.
                    for(int i=0;i<package.Folders.Count;i++)result.Add(package.Folders[i],FileInspection.Resolve(emptyDestination,root+"/"+package.Sources[i]));
                    return result;
                }
            }
        }
    }
}
