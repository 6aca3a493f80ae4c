/*
 * Tests add-on archive extraction against a catalogue package. The package is signed with a
 * per-test key and loaded through AddonCatalog, then AddonArchive.Extract receives the zip, an
 * expected SHA-256 and that package. The good case shows a catalogue folder resolving to its
 * source folder inside the archive's single top-level root. The bad cases show that a wrong hash,
 * a second root, or a source folder whose .toc sits only in a subfolder each throw
 * InvalidDataException and leave the target folder uncreated.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class AddonArchiveTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own temporary folder and
        /// its own signing key.
        /// </summary>
        readonly string folder = Support.Temp();
        readonly TestKey key = new TestKey();

        /// <summary>
        /// Each entry's text is "-- " plus the entry's own name, so a file read back shows which
        /// entry it came from. The zip always lands at addon.zip, and ZipFile.Open in Create mode
        /// throws if that file exists, hence the deletes before each rebuild.
        /// </summary>
        string Zip(params string[] entries)
        {
            var path = Path.Combine(folder, "addon.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries) using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("-- " + entry);
            return path;
        }
        static string Hash(string path) { return FileInspection.HashAsync(path, CancellationToken.None).Result; }

        /// <summary>
        /// A catalogue package BagKit=BagKit, BagKit_Options=Options for the given archive hash, loaded as the launcher loads it.
        /// </summary>
        AddonPackage Package(string hash)
        {
            // The second folder's target name, BagKit_Options, differs from its source path,
            // Options, so the result shows that targets are resolved through their source paths.
            var catalog = new JObject { ["schema"] = 1, ["updated_at"] = "2026-12-01T10:00:00Z", ["packages"] = new JArray(new JObject { ["id"] = "bagkit", ["title"] = "Bag Kit", ["version"] = "1.0", ["archive_url"] = "https://launcher.example/addons/bagkit.zip", ["archive_sha256"] = hash,
                ["folders"] = new JArray(new JObject { ["target_name"] = "BagKit", ["source_path"] = "BagKit" }, new JObject { ["target_name"] = "BagKit_Options", ["source_path"] = "Options" }) }) };
            catalog["signature"] = key.Sign(catalog); catalog["signed_at"] = "2026-12-01T10:00:00Z";
            return AddonCatalog.Load(catalog.ToString(), key.Public)[0];
        }

        [Fact]
        public void AGoodArchiveExtractsEachSourceFolder()
        {
            var zip = Zip("bagkit-1.0/BagKit/BagKit.toc", "bagkit-1.0/BagKit/BagKit.lua", "bagkit-1.0/Options/Options.toc", "bagkit-1.0/Options/Locale/ruRU.lua");
            var target = Path.Combine(folder, "x");
            var extracted = AddonArchive.Extract(zip, Hash(zip), Package(Hash(zip)), target, CancellationToken.None);
            Assert.Equal(Path.Combine(target, "bagkit-1.0", "Options"), extracted["BagKit_Options"]);
            Assert.Equal("-- bagkit-1.0/Options/Locale/ruRU.lua", File.ReadAllText(Path.Combine(extracted["BagKit_Options"], "Locale", "ruRU.lua")));
        }

        [Fact]
        public void ABadArchiveLeavesNothingOnDisk()
        {
            var target = Path.Combine(folder, "x");
            var zip = Zip("bagkit-1.0/BagKit/BagKit.toc", "bagkit-1.0/Options/Options.toc");
            var other = Package(new string('0', 64));
            Assert.Equal("Addon archive hash mismatch", Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(zip, other.Sha256, other, target, CancellationToken.None)).Message);
            File.Delete(zip); zip = Zip("bagkit-1.0/BagKit/BagKit.toc", "other/Options/Options.toc");
            Assert.Equal("Multiple archive roots", Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(zip, Hash(zip), Package(Hash(zip)), target, CancellationToken.None)).Message);
            File.Delete(zip); zip = Zip("bagkit-1.0/BagKit/BagKit.toc", "bagkit-1.0/Options/Sub/Options.toc");
            Assert.Equal("Missing addon TOC: Options", Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(zip, Hash(zip), Package(Hash(zip)), target, CancellationToken.None)).Message);
            Assert.False(Directory.Exists(target));
        }
    }
}
