/*
 * Manages a game installation in a chosen folder: it validates the folder, derives a per-folder
 * storage directory, and updates game files, installs or removes addons, clears the cache,
 * launches the game and restores settings snapshots, routing file changes through rollback-capable
 * FileTransaction objects via ApplySafely. UpdateGameAsync, ChangeAddonAsync, ClearGameCache,
 * Launch and RestoreWtf each hold a ClientLease on Store while working, and all of them except
 * ClearGameCache call Recover first. Addon ownership lives in a local state.json that is mirrored
 * into a second store's addons-state.json. addon-sync.json records the hash of the last mirrored
 * local file, so an unchanged state is not copied again. Game checks use hash-cache.json to skip
 * rehashing files whose size and write time are unchanged.
 */
using System; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Collections.Generic; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using Newtonsoft.Json.Linq;
namespace BrabeRex.Lite {
 public sealed class ClientEngine {
  /// <summary>
  /// progress falls back to a no-op and downloader to a plain DownloadClient factory; mainOverride
  /// is set only when a storage override is passed.
  /// </summary>
  readonly Action<string> progress; readonly Func<DownloadClient> downloader; readonly string mainOverride;
  public string Root { get; private set; }
  public string Store { get; private set; }
  /// <summary>
  /// Store of the other launcher for this folder, keyed by SHA-256 hex of the lowercased Root,
  /// whereas Store below hashes the uppercased Root, so the two directory names differ for the same
  /// folder. With a storage override it is Store/main-compatibility instead.
  /// </summary>
  string MainStore { get { if (mainOverride != null) return mainOverride; using(var sha=System.Security.Cryptography.SHA256.Create()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"brabeRex Launcher","clients",BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))).Replace("-","").ToLowerInvariant()); } }
  public ClientEngine(string root, Action<string> progress, string storageOverride = null, Func<DownloadClient> downloader = null) {
   var full=Path.GetFullPath(root);
   // Rejects a drive root: for "D:\" both the full path and its root trim to "D:" and match, while
   // "D:\Games" passes.
   if(full.TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("Выберите отдельную папку игры.");
   // Trailing separator removed so comparisons and the store hash do not depend on how the folder
   // was typed.
   Root=full.TrimEnd(Path.DirectorySeparatorChar);
   var windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
   // Blocks the Windows folder and anything below it; appending the separator keeps a sibling such
   // as "C:\WindowsApps" from matching the prefix.
   if(!string.IsNullOrEmpty(windows) && (Root.Equals(windows,StringComparison.OrdinalIgnoreCase)||Root.StartsWith(windows.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
    throw new InvalidDataException("Системная папка Windows не подходит для игры.");
   string key;
   // Uppercasing before hashing maps case variants of the same folder to one store directory.
   using(var sha=System.Security.Cryptography.SHA256.Create()) key=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-","").ToLowerInvariant();
   Store=storageOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"brabeRex Launcher Lite","clients",key);
   this.progress=progress ?? (s=>{}); this.downloader=downloader ?? (()=>new DownloadClient()); mainOverride=storageOverride==null?null:Path.Combine(Store,"main-compatibility");
  }
  /// <summary>
  /// A new transaction object on every access; game backups live under Store/game.
  /// </summary>
  FileTransaction GameTransaction { get { return new FileTransaction(Root, Path.Combine(Store,"game"), ClientLease.CheckProcesses, null, true); } }
  FileTransaction AddonTransaction { get { return new FileTransaction(FileInspection.Resolve(Root,"Interface/AddOns"), Path.Combine(Store,"addons"), ClientLease.CheckProcesses, null, false); } }
  public void Recover() {
   // Process check first, then each of the three local transaction kinds is rolled back before the
   // other store is inspected.
   ClientLease.CheckProcesses(); GameTransaction.Recover(); AddonTransaction.Recover();
   new FileTransaction(FileInspection.Resolve(Root,"WTF"), Path.Combine(Store,"wtf-restore"), ClientLease.CheckProcesses, null, false).Recover();
   // Pending journals of the other launcher inside the game folder stop all work here, before the
   // addon state is synchronized.
   foreach(var p in new[]{".braberex-transaction/journal.json",".braberex/transaction/journal.json"})
    if(File.Exists(FileInspection.Resolve(Root,p)))throw new IOException("Обнаружено незавершённое обновление основного лаунчера. Сначала завершите восстановление в нём.");
   var main=MainStore;
   // Also stops while the other store has a journal or any pending transfer *.json file.
   if(File.Exists(FileInspection.Resolve(main,"transaction/journal.json")) || (Directory.Exists(FileInspection.Resolve(main,"transfers")) && Directory.EnumerateFiles(Path.Combine(main,"transfers"),"*.json").Any()))
    throw new IOException("Основной лаунчер должен сначала завершить восстановление или перенос файлов.");
   SynchronizeAddonState();
  }
  /// <summary>
  /// A missing file reads as an empty object; files over 16 MiB are refused before parsing.
  /// </summary>
  static JObject ReadObject(string path) { if(!File.Exists(path)) return new JObject(); if(new FileInfo(path).Length>16*1024*1024) throw new InvalidDataException("State exceeds limit"); return SignedJson.Parse(File.ReadAllText(path)); }
  static void SaveObject(string path, JObject value) {
   // The Resolve results are discarded; the calls are made only for their effect.
   Directory.CreateDirectory(Path.GetDirectoryName(path)); FileInspection.Resolve(Path.GetDirectoryName(path),Path.GetFileName(path));
   var temp=path+".tmp"; FileInspection.Resolve(Path.GetDirectoryName(temp),Path.GetFileName(temp));
   // Written to a .tmp sibling and flushed to disk first, so the target is swapped in only after
   // the full content is stored.
   using(var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)) { var bytes=Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None)); output.Write(bytes,0,bytes.Length); output.Flush(true); }
   // Replace for an existing target, Move for a new one; either way readers see the old or the new
   // file.
   if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
  }
  /// <summary>
  /// Demands a 64 MiB margin: a 100 MiB file needs 164 MiB free. A drive that is not ready skips
  /// the check.
  /// </summary>
  static void CheckSpace(string path, long bytes) { var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))); if(drive.IsReady && drive.AvailableFreeSpace<bytes+64L*1024*1024) throw new IOException("Недостаточно свободного места для загрузки и безопасной установки."); }
  /// <summary>
  /// Any failure, including cancellation, rolls back the partial transaction before the exception
  /// propagates.
  /// </summary>
  static void ApplySafely(FileTransaction transaction, IEnumerable<FileChange> changes, CancellationToken token, JObject receipt=null) { try { transaction.Apply(changes,token,receipt); } catch { transaction.Recover(); throw; } }
  public async Task UpdateGameAsync(GameManifest manifest, bool full, CancellationToken token) {
   // An unreadable or malformed hash cache only forces rehashing; a fresh cache is built each run,
   // so entries for files no longer listed drop out. The size-limit InvalidDataException is not
   // caught.
   using(new ClientLease(Store)){ progress("Восстановление незавершённых операций…"); Recover(); LegacyStorage.Move(Root, Store, token, progress, false); var changes=new List<FileChange>(); var cachePath=FileInspection.Resolve(Store,"hash-cache.json"); JObject oldCache; try { oldCache=ReadObject(cachePath); } catch(Exception ex) when(ex is IOException || ex is Newtonsoft.Json.JsonException) { oldCache=new JObject(); } var cache=new JObject(); int inspected=0;
    using(var download=downloader())
    foreach(var file in manifest.Files){ token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses(); var path=FileInspection.Resolve(Root,file.Path); var stage="Проверка "+(++inspected)+"/"+manifest.Files.Count+": "+file.Path; progress(stage); var info=new FileInfo(path); JObject old=oldCache[file.Path] as JObject; bool same=info.Exists && info.Length==file.Size && !full && old!=null && (string)old["hash"]==file.Sha256 && (long?)old["size"]==info.Length && (string)old["ticks"]==info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
      // Only a size match earns a full hash; a file of the wrong size goes straight to download.
      if(!same && info.Exists && info.Length==file.Size) same=await FileInspection.HashAsync(path,token,n=>progress(stage+" — "+n+" / "+file.Size)).ConfigureAwait(false)==file.Sha256;
      // Downloads are staged by content hash, so an already staged file skips the space check.
      // Each path segment is escaped separately to keep the "/" separators.
      if(!same){ progress("Подготовка загрузки: " + file.Path); var staged=FileInspection.Resolve(Store,"downloads/"+file.Sha256); if(!File.Exists(staged)) CheckSpace(Store,file.Size); var url=Rules.Cdn("https://launcher.example/" + string.Join("/",file.Path.Split('/').Select(Uri.EscapeDataString)),false); await download.FetchAsync(url,staged,file.Size,file.Sha256,token,n=>progress("Скачивание: "+file.Path+" — "+n+" / "+file.Size)).ConfigureAwait(false); changes.Add(new FileChange{Path=file.Path,Replacement=staged,Sha256=file.Sha256}); }
      else { info.Refresh(); cache[file.Path]=new JObject{["hash"]=file.Sha256,["size"]=info.Length,["ticks"]=info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)}; }
     }
    // Retired files that still exist become deletions, that is, changes without a replacement.
    foreach(var r in manifest.Retired) if(File.Exists(FileInspection.Resolve(Root,r))) changes.Add(new FileChange{Path=r});
    // Space estimate: the backup of each existing target plus each replacement. When Store and
    // Root share a drive, the largest replacement is added again; otherwise Root must fit it
    // alone. Replacing a 10 MiB file with a 12 MiB download needs 22 + 12 = 34 MiB plus the
    // margin. checked arithmetic throws on overflow.
    if(changes.Count>0){ long need=0,largest=0; foreach(var c in changes){ var old=FileInspection.Resolve(Root,c.Path); if(File.Exists(old))need=checked(need+new FileInfo(old).Length); if(c.Replacement!=null){ var size=new FileInfo(c.Replacement).Length; need=checked(need+size); largest=Math.Max(largest,size); } } var shared=Path.GetPathRoot(Store).Equals(Path.GetPathRoot(Root),StringComparison.OrdinalIgnoreCase); CheckSpace(Store,checked(need+(shared?largest:0))); if(!shared) CheckSpace(Root,largest); progress("Сохранение резервных копий и применение обновления…"); ApplySafely(GameTransaction,changes,token); }
    // Replaced files get cache entries only after the apply, from their new size and write time,
    // recorded against the manifest hash.
    foreach(var file in manifest.Files) if(cache[file.Path]==null){ var info=new FileInfo(FileInspection.Resolve(Root,file.Path)); cache[file.Path]=new JObject{["hash"]=file.Sha256,["size"]=info.Length,["ticks"]=info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)}; }
    // The cache is written only after every step succeeded, so a failed run leaves the previous
    // cache in place.
    SaveObject(cachePath,cache); progress("Игра обновлена. Версия " + manifest.Version);
   }
  }
  public JObject AddonState() {
   var path=FileInspection.Resolve(Store,"addons/state.json");
   // The local file is returned only while it still has unsynced changes; once synced, the other
   // store's rows are authoritative.
   if(File.Exists(path) && !AddonStateSynced(path)) return ReadObject(path);
   var main=ReadObject(FileInspection.Resolve(MainStore,"addons-state.json"));
   // An empty main state yields an empty result; otherwise version must be 1 and "addons" an
   // object.
   var result=new JObject(); var rows=main["addons"] as JObject; if(main.Count!=0 && ((long?)main["version"]!=1 || rows==null)) throw new InvalidDataException("Invalid main addon state");
   // Maps the other store's field names back to local ones (archiveSha256 to hash, packageVersion
   // to version); rows without a folders array are skipped.
   if(rows!=null) foreach(var property in rows.Properties()) { var folders=property.Value["folders"] as JArray; if(folders==null) continue; foreach(var folder in folders) Rules.Folder(folder); result[property.Name]=new JObject{["hash"]=property.Value["archiveSha256"],["version"]=property.Value["packageVersion"],["revision"]=property.Value["revision"],["folders"]=folders.DeepClone(),["installedAt"]=property.Value["installedAt"],["sourceUrl"]=property.Value["sourceUrl"]}; }
   return result;
  }
  /// <summary>
  /// Blocks on the asynchronous hash; the result is true when the local file is byte-identical to
  /// the one last mirrored.
  /// </summary>
  bool AddonStateSynced(string own) { return (string)ReadObject(FileInspection.Resolve(Store,"addon-sync.json"))["hash"]==FileInspection.HashAsync(own,CancellationToken.None).GetAwaiter().GetResult(); }
  void SynchronizeAddonState() {
   var ownPath=FileInspection.Resolve(Store,"addons/state.json"); if(!File.Exists(ownPath)) return; if(AddonStateSynced(ownPath)) return;
   var own=ReadObject(ownPath); var mainPath=FileInspection.Resolve(MainStore,"addons-state.json"); var main=ReadObject(mainPath);
   // A missing main state starts as an empty version-1 document.
   if(main.Count==0) main=new JObject{["version"]=1,["addons"]=new JObject()};
   var rows=main["addons"] as JObject; if((long?)main["version"]!=1 || rows==null) throw new InvalidDataException("Invalid main addon state; synchronization stopped");
   foreach(var property in own.Properties()) {
    // Removal tombstones delete the row; rows the other store has that are absent locally are
    // kept.
    if((bool?)property.Value["removed"]==true) { rows.Remove(property.Name); continue; }
    var folders=property.Value["folders"] as JArray; if(folders==null) throw new InvalidDataException("Invalid Lite addon folders"); foreach(var folder in folders) Rules.Folder(folder);
    rows[property.Name]=new JObject{["installedAt"]=property.Value["installedAt"],["sourceUrl"]=property.Value["sourceUrl"],["packageVersion"]=property.Value["version"],["archiveSha256"]=property.Value["hash"],["revision"]=property.Value["revision"],["folders"]=folders.DeepClone()};
   }
   // The sync marker is written after the main state, so a failure between the two leaves the
   // state unsynced and it is mirrored again on the next Recover.
   SaveObject(mainPath,main); SaveObject(FileInspection.Resolve(Store,"addon-sync.json"),new JObject{["hash"]=FileInspection.HashAsync(ownPath,CancellationToken.None).GetAwaiter().GetResult()});
  }
  public string AddonStatus(AddonPackage package) {
   // A removal tombstone counts as not installed.
   var state=AddonState()[package.Id] as JObject; if((bool?)state?["removed"]==true) state=null;
   var exists=package.Folders.All(f=>Directory.Exists(FileInspection.Resolve(Root,"Interface/AddOns/"+f)));
   // Owned addons show as installed only if every folder exists and the recorded hash equals the
   // catalogue hash.
   if(state!=null) return exists && (string)state["hash"]==package.Sha256 ? "Установлен" : "Есть обновление";
   return exists ? "Установлен вручную" : "Не установлен";
  }
  public IReadOnlyList<AddonPackage> RetiredAddons(IEnumerable<AddonPackage> current) {
   // Lists owned addons that are missing from the catalogue, not removed and holding at least one
   // folder, so they can still be uninstalled.
   var known=new HashSet<string>(current.Select(p=>p.Id),StringComparer.Ordinal); var rows=new List<AddonPackage>();
   foreach(var property in AddonState().Properties()) {
    if(known.Contains(property.Name) || (bool?)property.Value["removed"]==true) continue;
    var folders=property.Value["folders"] as JArray; if(folders==null || folders.Count==0) continue;
    // Retired entries carry no extra RemoveFolders; their folders go through Rules.Folder.
    rows.Add(new AddonPackage{Id=property.Name,Title=property.Name+" (убран из каталога)",Retired=true,Version=(string)property.Value["version"]??"—",Folders=folders.Select(Rules.Folder).ToArray(),RemoveFolders=new string[0]});
   }
   return rows.AsReadOnly();
  }
  /// <summary>
  /// Lazily yields forward-slash paths relative to root, each directory's files before its
  /// subdirectories, depth first; for example, "Cache/a/b.wdb".
  /// </summary>
  static IEnumerable<string> SafeFiles(string root, string relative, CancellationToken token) {
   var directory=FileInspection.Resolve(root,relative); if(!Directory.Exists(directory)) yield break;
   foreach(var file in Directory.GetFiles(directory)) { token.ThrowIfCancellationRequested(); var entry=relative+"/"+Path.GetFileName(file); FileInspection.Resolve(root,entry); yield return entry; }
   foreach(var child in Directory.GetDirectories(directory)) foreach(var entry in SafeFiles(root,relative+"/"+Path.GetFileName(child),token)) yield return entry;
  }
  public async Task ChangeAddonAsync(AddonPackage package, bool uninstall, CancellationToken token) {
   // A retired package may only be uninstalled.
   if(package.Retired && !uninstall) throw new InvalidDataException("Этот аддон убран из каталога; доступно только удаление.");
   using(new ClientLease(Store)) {
   Recover(); LegacyStorage.Move(Root,Store,token,progress,false);
   var addonRoot=FileInspection.Resolve(Root,"Interface/AddOns"); Directory.CreateDirectory(addonRoot);
   var state=AddonState(); var owned=state[package.Id] as JObject; if((bool?)owned?["removed"]==true) owned=null;
   // Uninstall requires Lite ownership, so manually installed addons are never removed.
   if(uninstall && owned==null) throw new IOException("Удалять можно только аддон, установленный через Lite. Настройки WTF не затрагиваются.");
   // Folders to clear: the package's folders, its RemoveFolders and, below, everything it
   // previously owned; compared case-insensitively.
   var folders=new HashSet<string>(package.Folders.Concat(package.RemoveFolders),StringComparer.OrdinalIgnoreCase);
   if(owned!=null) { var ownedFolders=owned["folders"] as JArray; if(ownedFolders==null) throw new InvalidDataException("Invalid addon ownership state"); foreach(var folder in ownedFolders) folders.Add(Rules.Folder(folder)); }
   // Any other state entry claiming one of these folders aborts the change; tombstones have an
   // empty folder list and never conflict.
   foreach(var other in state.Properties().Where(p=>p.Name!=package.Id)) { var otherFolders=other.Value["folders"] as JArray; if(otherFolders==null) throw new InvalidDataException("Invalid addon ownership state"); if(otherFolders.Select(Rules.Folder).Any(folders.Contains)) throw new InvalidDataException("Addon ownership conflict"); }
   var changes=new Dictionary<string,FileChange>(StringComparer.OrdinalIgnoreCase);
   // Every existing file in those folders starts as a deletion; an install then overrides entries
   // with replacements.
   foreach(var folder in folders) foreach(var relative in SafeFiles(addonRoot,folder,token)) changes.Add(relative,new FileChange{Path=relative});
   if(!uninstall) {
    progress("Скачивание аддона: "+package.Title); var archive=FileInspection.Resolve(Store,"downloads/"+package.Sha256+".zip");
    // SizeAsync gets a 512 MiB cap; the returned size then bounds the fetch.
    using(var download=downloader()){ var size=await download.SizeAsync(package.Archive,512L*1024*1024,token).ConfigureAwait(false); await download.FetchAsync(package.Archive,archive,size,package.Sha256,token,n=>progress(package.Title+" — "+n+" / "+size)).ConfigureAwait(false); }
    // Extracts into a fresh GUID-named directory beside Store; each mapping pairs a destination
    // folder name (Key) with an extracted directory path (Value).
    var extracted=AddonArchive.Extract(archive,package.Sha256,package,FileInspection.Resolve(Path.GetDirectoryName(Store),"x/"+Guid.NewGuid().ToString("N")),token);
    foreach(var mapping in extracted) foreach(var item in SafeFiles(Path.GetDirectoryName(mapping.Value),Path.GetFileName(mapping.Value),token)) {
     // Swaps the first path segment for the destination name: Value ".../Foo_v2" yields item
     // "Foo_v2/core.lua", and Key "Foo" gives "Foo/core.lua".
     var source=FileInspection.Resolve(Path.GetDirectoryName(mapping.Value),item); var relative=mapping.Key+item.Substring(item.IndexOf('/')); var sourceHash=await FileInspection.HashAsync(source,token).ConfigureAwait(false); var destination=FileInspection.Resolve(addonRoot,relative);
     // Byte-identical files drop out completely, so they are neither deleted nor rewritten.
     if(File.Exists(destination) && await FileInspection.HashAsync(destination,token).ConfigureAwait(false)==sourceHash) changes.Remove(relative); else changes[relative]=new FileChange{Path=relative,Replacement=source,Sha256=sourceHash};
    }
    // The new ownership record lists the package's own folders only; installedAt uses the
    // round-trip "O" format.
    state[package.Id]=new JObject{["hash"]=package.Sha256,["version"]=package.Version,["sourceUrl"]=package.Archive.AbsoluteUri,["revision"]=package.Revision,["folders"]=new JArray(package.Folders),["installedAt"]=DateTime.UtcNow.ToString("O")};
   } else state[package.Id]=new JObject{["removed"]=true,["folders"]=new JArray()};
   progress("Применение аддона с резервной копией…");
   token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
   // With changes, the state goes to the transaction as its receipt; without any, it is saved
   // directly. The state is then mirrored, and emptied folders are removed.
   if(changes.Count>0)ApplySafely(AddonTransaction,changes.Values,token,state); else SaveObject(FileInspection.Resolve(Store,"addons/state.json"),state); SynchronizeAddonState(); foreach(var folder in folders) PruneEmpty(addonRoot,folder);
   progress(uninstall?"Аддон удалён. Настройки WTF сохранены.":"Аддон установлен: "+package.Title);
   }
  }
  static void PruneEmpty(string root, string relative) {
   // Children are pruned first, so nested empty directories collapse bottom-up before the folder
   // itself is checked.
   var path=FileInspection.Resolve(root,relative); if(!Directory.Exists(path)) return; foreach(var child in Directory.GetDirectories(path)) PruneEmpty(root,relative+"/"+Path.GetFileName(child));
   if(!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
  }
  /// <summary>
  /// The file list is materialized before deleting; files are removed directly without a
  /// transaction, and directories are kept.
  /// </summary>
  public void ClearGameCache(CancellationToken token) { using(new ClientLease(Store)){ if(!Directory.Exists(FileInspection.Resolve(Root,"Cache"))) return; progress("Очистка Cache перед запуском…"); foreach(var file in SafeFiles(Root,"Cache",token).ToList()){ token.ThrowIfCancellationRequested(); File.Delete(FileInspection.Resolve(Root,file)); } progress("Cache очищен."); } }
  /// <summary>
  /// Order: update without the full flag, recheck cancellation and processes, optionally clear the
  /// cache, then run the supplied or default launcher.
  /// </summary>
  public async Task PlayAsync(GameManifest manifest, CancellationToken token, Action launch=null, bool clearCache=true) {
   await UpdateGameAsync(manifest,false,token).ConfigureAwait(false);
   token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
   if(clearCache) ClearGameCache(token);
   token.ThrowIfCancellationRequested(); (launch ?? Launch)();
  }
  /// <summary>
  /// Recovers before launching, so interrupted updates are rolled back; the working directory is
  /// the game folder.
  /// </summary>
  public void Launch() { using(new ClientLease(Store)){ Recover(); var exe=FileInspection.Resolve(Root,"Wow.exe"); if(!File.Exists(exe)) throw new IOException("Сначала установите или обновите игру."); Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Root,UseShellExecute=false}); } }
  public void RestoreWtf(string snapshot, CancellationToken token) {
   // The snapshot must be a direct child of WTF_backups. WTF files become deletions keyed without
   // the "WTF/" prefix, and snapshot files override them: "WTF_backups/snap1/Account/a.lua" maps
   // to "Account/a.lua". A snapshot with no files is refused, because otherwise every WTF file
   // would only be deleted.
   using(new ClientLease(Store)){ Recover(); var root=FileInspection.Resolve(Root,"WTF_backups"); var fullSnapshot=Path.GetFullPath(snapshot); if(!fullSnapshot.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Выберите снимок внутри WTF_backups."); var id=fullSnapshot.Substring(root.Length+1).Replace(Path.DirectorySeparatorChar,'/'); Rules.Relative(id); if(id.IndexOf('/')>=0) throw new InvalidDataException("Выберите целую папку снимка."); var changes=new Dictionary<string,FileChange>(StringComparer.OrdinalIgnoreCase); var wtf=FileInspection.Resolve(Root,"WTF"); foreach(var file in SafeFiles(Root,"WTF",token)) changes.Add(file.Substring(4),new FileChange{Path=file.Substring(4)}); var prefix="WTF_backups/"+id+"/"; foreach(var file in SafeFiles(Root,prefix.TrimEnd('/'),token)) { var source=FileInspection.Resolve(Root,file); changes[file.Substring(prefix.Length)]=new FileChange{Path=file.Substring(prefix.Length),Replacement=source,Sha256=FileInspection.HashAsync(source,token).GetAwaiter().GetResult()}; } if(!changes.Values.Any(c=>c.Replacement!=null)) throw new InvalidDataException("Снимок пуст; восстановление остановлено.");
    // Uses the same wtf-restore backup directory that Recover rolls back.
    ApplySafely(new FileTransaction(wtf,Path.Combine(Store,"wtf-restore"),ClientLease.CheckProcesses,null,false),changes.Values,token); progress("Настройки WTF восстановлены.");
   }
  }
 }
}
