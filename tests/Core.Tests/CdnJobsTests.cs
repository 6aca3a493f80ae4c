/*
 * Runs the launcher's CDN jobs end to end against the CDN fixture shared through the "cdn"
 * collection. Each test publishes game files or add-ons into the fixture's content folder with
 * Cdn.Publish*, reads the signed manifest or catalogue back with CdnReader, verifies it with the
 * shipped public keys, and hands it to a ClientEngine working on a temporary game root. Engines
 * are rebuilt for each call but share the root and a separate store folder, so downloads, part
 * files and add-on state carry over between calls on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrabeRex.Lite.Stubs;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// JOBS.md 3, 4, 5, 8, 9 and 10, joined as LauncherForm joins them: CdnReader and the shipped
    /// keys, then ClientEngine on a temporary game folder, through the stand-in CDN.
    /// </summary>
    [Collection("cdn")]
    public class CdnJobsTests
    {
        readonly StandInCdn cdn;
        /// <summary>
        /// root is the game folder. store is a separate temporary folder, where the tests below
        /// find part files under downloads and add-on state under main-compatibility.
        /// </summary>
        readonly string root = Support.Temp(), store = Path.Combine(Support.Temp(), "store");
        readonly List<string> log = new List<string>();
        public CdnJobsTests(StandInCdn cdn) { this.cdn = cdn; }

        ClientEngine Engine() { return new ClientEngine(root, s => { lock (log) log.Add(s); }, store); }
        /// <summary>
        /// The version 1.0 manifest retires Data/old-patch.MPQ. It ships the sample game folder's
        /// files under their relative paths, plus Wow.exe, which as a single file goes at the top.
        /// Extra folders add their own files the same way.
        /// </summary>
        void PublishGame(params string[] extra) { Cdn.PublishGame(cdn.Content, "1.0", new[] { "Data/old-patch.MPQ" }, new[] { Support.Repo("stubs", "sample", "game"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe") }.Concat(extra).ToArray()); }
        /// <summary>
        /// The manifest and the catalogue are verified with the keys named manifest and addons, the
        /// same names the publish commands sign with.
        /// </summary>
        async Task<GameManifest> Manifest() { using (var reader = new CdnReader()) return GameManifest.Load(await reader.ReadAsync("https://launcher.example/manifest.json", 8 * 1024 * 1024, CancellationToken.None), Support.Key("manifest")); }
        async Task<IReadOnlyList<AddonPackage>> Catalog() { using (var reader = new CdnReader()) return AddonCatalog.Load(await reader.ReadAsync("https://launcher.example/addons/catalog.json", 2 * 1024 * 1024, CancellationToken.None), Support.Key("addons")); }
        string Game(string path) { return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// Counts the log lines that start with the download-preparation prefix; the tests read
        /// this count as the number of files an update fetched.
        /// </summary>
        int Downloads() { lock (log) return log.Count(s => s.StartsWith("Подготовка загрузки:")); }

        [Fact]
        public async Task UpdateInstallsTheGameRemovesRetiredFilesAndThenDownloadsNothing()
        {
            // The retired patch is planted so that its deletion can be seen. WTF/Config.wtf, which
            // the manifest does not ship, is planted so that it can be seen left alone.
            PublishGame(); Support.Write(root, "Data/old-patch.MPQ", "old"); Support.Write(root, "WTF/Config.wtf", "mine");
            await Engine().UpdateGameAsync(await Manifest(), false, CancellationToken.None);
            Assert.Equal(File.ReadAllText(Support.Repo("stubs", "sample", "game", "Data", "ruRU", "realmlist.wtf")), File.ReadAllText(Game("Data/ruRU/realmlist.wtf")));
            Assert.True(File.Exists(Game("Wow.exe"))); Assert.False(File.Exists(Game("Data/old-patch.MPQ"))); Assert.Equal("mine", File.ReadAllText(Game("WTF/Config.wtf")));
            Assert.Equal(4, Downloads());
            await Engine().UpdateGameAsync(await Manifest(), false, CancellationToken.None);
            Assert.Equal(4, Downloads());
        }

        [Fact]
        public async Task FullCheckRepairsAFileChangedInPlaceThatAQuickCheckTrusts()
        {
            PublishGame(); var manifest = await Manifest();
            await Engine().UpdateGameAsync(manifest, false, CancellationToken.None);
            // The file is given a fixed write time and one update runs, so the quick check meets
            // the file with this size and time before its content changes.
            var path = Game("Data/common.MPQ"); var original = File.ReadAllText(path); var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, time); await Engine().UpdateGameAsync(manifest, false, CancellationToken.None);
            // The content changes while the length and the write time stay the same. Only the full
            // check, requested by passing true, restores the original.
            File.WriteAllText(path, new string('X', original.Length)); File.SetLastWriteTimeUtc(path, time);
            await Engine().UpdateGameAsync(manifest, false, CancellationToken.None);
            Assert.NotEqual(original, File.ReadAllText(path));
            await Engine().UpdateGameAsync(manifest, true, CancellationToken.None);
            Assert.Equal(original, File.ReadAllText(path));
        }

        [Fact]
        public async Task PlayClearsTheCacheAndStartsTheGame()
        {
            PublishGame(); Support.Write(root, "Cache/WDB/creature.wdb", "cache");
            await Engine().PlayAsync(await Manifest(), CancellationToken.None, null, true);
            Assert.False(File.Exists(Game("Cache/WDB/creature.wdb")));
            var started = Game("game-started.txt");
            // The game program writes game-started.txt in its working folder and exits. The loop
            // polls up to 100 times at 100 ms, about 10 seconds, and the assertion shows that the
            // game ran in root.
            for (int i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(100);
            Assert.Contains(root, File.ReadAllText(started));
        }

        [Fact]
        public async Task ACancelledDownloadKeepsItsPartAndTheNextUpdateResumesIt()
        {
            // 200000 lines of eight hex digits and a newline give 1,800,000 bytes. The file sits
            // under Data in its own temporary folder, which PublishGame takes as a root, so its
            // path becomes Data/big.MPQ.
            var big = Support.Write(Support.Temp(), "Data/big.MPQ", string.Concat(Enumerable.Range(0, 200000).Select(i => i.ToString("x8") + "\n")));
            PublishGame(Path.GetDirectoryName(Path.GetDirectoryName(big))); var manifest = await Manifest();
            var file = manifest.Files.Single(f => f.Path == "Data/big.MPQ"); var part = Path.Combine(store, "downloads", file.Sha256 + ".part");
            var cancel = new CancellationTokenSource(); long first = -1;
            // Cancels at the first progress line for big.MPQ. The download has then started, and
            // its part file is kept in store/downloads under the file's SHA-256.
            var engine = new ClientEngine(root, s => { if (s.StartsWith("Скачивание: Data/big.MPQ")) cancel.Cancel(); }, store);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.UpdateGameAsync(manifest, false, cancel.Token));
            var kept = new FileInfo(part).Length;
            Assert.InRange(kept, 1, file.Size - 1);
            // Records the fourth space-separated word of the first progress line. After a resume
            // that number is already past the kept length, which the assertion below checks.
            engine = new ClientEngine(root, s => { if (first < 0 && s.StartsWith("Скачивание: Data/big.MPQ")) first = long.Parse(s.Split(' ')[3]); }, store);
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            Assert.True(first > kept, "resumed from " + kept + ", first progress " + first);
            Assert.Equal(File.ReadAllText(big), File.ReadAllText(Game("Data/big.MPQ")));
        }

        string[] QuestLog(string version = "1.0", string folder = null) { return new[] { "questlog", "Quest Log", version, folder ?? Support.Repo("stubs", "sample", "addons", "questlog"), "QuestLog=QuestLog" }; }
        string[] BagKit() { return new[] { "bagkit", "Bag Kit", "2.1", Support.Repo("stubs", "sample", "addons", "bagkit"), "BagKit=BagKit,BagKit_Options=BagKit_Options" }; }
        /// <summary>
        /// The id is looked up among the catalogue's packages and the packages the engine reports
        /// as retired, so a dropped package can be passed too. Single throws if no package, or more
        /// than one, has the id.
        /// </summary>
        async Task Change(string id, bool uninstall = false) { var engine = Engine(); await engine.ChangeAddonAsync((await Catalog()).Concat(engine.RetiredAddons(await Catalog())).Single(p => p.Id == id), uninstall, CancellationToken.None); }

        [Fact]
        public async Task TheCatalogueListsPackagesWithTheirStateAndAddonsItDropped()
        {
            Cdn.PublishAddons(cdn.Content, QuestLog().Concat(BagKit()).ToArray());
            // Hand-made folders for both BagKit targets give the manual-install status. Questlog,
            // with nothing on disk, shows as not installed. The statuses come in catalogue order.
            Support.Write(root, "Interface/AddOns/BagKit/BagKit.toc", "manual"); Support.Write(root, "Interface/AddOns/BagKit_Options/BagKit_Options.toc", "manual");
            var packages = await Catalog();
            Assert.Equal(new[] { "Не установлен", "Установлен вручную" }, packages.Select(Engine().AddonStatus));
            await Change("questlog");
            Assert.Equal("Установлен", Engine().AddonStatus((await Catalog())[0]));
            // Republishing with BagKit alone drops questlog from the catalogue. The engine still
            // reports questlog as retired, with the folders it installed, and refuses to install
            // it.
            Cdn.PublishAddons(cdn.Content, BagKit());
            var retired = Engine().RetiredAddons(await Catalog()).Single();
            Assert.Equal("questlog", retired.Id); Assert.True(retired.Retired); Assert.Equal(new[] { "QuestLog" }, retired.Folders);
            await Assert.ThrowsAsync<InvalidDataException>(() => Engine().ChangeAddonAsync(retired, false, CancellationToken.None));
        }

        [Fact]
        public async Task InstallWritesTheFoldersAndSharedStateAndAnUpdateReplacesChangedFiles()
        {
            Cdn.PublishAddons(cdn.Content, BagKit());
            await Change("bagkit");
            Assert.True(File.Exists(Game("Interface/AddOns/BagKit/BagKit.lua"))); Assert.True(File.Exists(Game("Interface/AddOns/BagKit_Options/BagKit_Options.toc")));
            // The shared state file records the package version under packageVersion, along with
            // the installed folder names. The engine's own AddonState reports the version under
            // version.
            var main = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(store, "main-compatibility", "addons-state.json")));
            Assert.Equal("2.1", (string)main["addons"]["bagkit"]["packageVersion"]);
            Assert.Equal(new[] { "BagKit", "BagKit_Options" }, main["addons"]["bagkit"]["folders"].Select(f => (string)f));
            // Questlog is republished from a writable copy of its sample, so its files can be
            // changed for version 1.1.
            var source = Support.Temp(); foreach (var file in new[] { "QuestLog/QuestLog.toc", "QuestLog/QuestLog.lua" }) Support.Write(source, file, File.ReadAllText(Support.Repo("stubs", "sample", "addons", "questlog", file)));
            Cdn.PublishAddons(cdn.Content, QuestLog("1.0", source)); await Change("questlog");
            File.WriteAllText(Path.Combine(source, "QuestLog", "QuestLog.lua"), "print(\"QuestLog 1.1\")"); File.Delete(Path.Combine(source, "QuestLog", "QuestLog.toc")); Support.Write(source, "QuestLog/QuestLog.toc", "## Title: QuestLog\n");
            Cdn.PublishAddons(cdn.Content, QuestLog("1.1", source));
            Assert.Equal("Есть обновление", Engine().AddonStatus((await Catalog())[0]));
            await Change("questlog");
            Assert.Equal("print(\"QuestLog 1.1\")", File.ReadAllText(Game("Interface/AddOns/QuestLog/QuestLog.lua")));
            Assert.Equal("Установлен", Engine().AddonStatus((await Catalog())[0]));
            Assert.Equal("1.1", (string)Engine().AddonState()["questlog"]["version"]);
        }

        [Fact]
        public async Task RemoveTakesOnlyThatAddonAndRefusesOneNotInstalledByTheLauncher()
        {
            Cdn.PublishAddons(cdn.Content, QuestLog().Concat(BagKit()).ToArray()); Support.Write(root, "WTF/Account/SavedVariables/BagKit.lua", "saved");
            await Change("questlog"); await Change("bagkit");
            await Change("bagkit", true);
            Assert.False(Directory.Exists(Game("Interface/AddOns/BagKit"))); Assert.False(Directory.Exists(Game("Interface/AddOns/BagKit_Options")));
            Assert.True(File.Exists(Game("Interface/AddOns/QuestLog/QuestLog.toc"))); Assert.Equal("saved", File.ReadAllText(Game("WTF/Account/SavedVariables/BagKit.lua")));
            Assert.Equal("Не установлен", Engine().AddonStatus((await Catalog())[1]));
            // A folder recreated by hand after the removal does not belong to the launcher.
            // Removing the add-on now throws IOException and leaves the folder in place.
            Support.Write(root, "Interface/AddOns/BagKit/BagKit.toc", "manual");
            await Assert.ThrowsAsync<IOException>(() => Change("bagkit", true));
            Assert.True(File.Exists(Game("Interface/AddOns/BagKit/BagKit.toc")));
        }
    }
}
