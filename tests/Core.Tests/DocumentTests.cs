/*
 * Tests the loaders of three signed documents. A game manifest or a Lite release carries its
 * payload beside a signature_rsa field, while an add-on catalogue holds its signature inside
 * itself, with signed_at set only after signing. Each test builds the JSON, signs it with a key
 * made for the test, and checks that Load either returns the parsed values or throws
 * InvalidDataException, mostly with a specific message.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// The three signed documents, signed with a key the test makes.
    /// </summary>
    public class DocumentTests
    {
        readonly TestKey key = new TestKey();

        static JObject File(string path) { return new JObject { ["path"] = path, ["size"] = 4, ["sha256"] = new string('a', 64) }; }
        string Manifest(JObject manifest, Action<JObject> tamper = null)
        {
            // tamper runs after the signature is computed, so the document carries a signature
            // made over the untampered manifest.
            var document = new JObject { ["manifest"] = manifest, ["signature_rsa"] = key.Sign(manifest) }; tamper?.Invoke(manifest);
            return document.ToString();
        }
        static JObject Game(params string[] paths) { return new JObject { ["version"] = "1.0", ["timestamp"] = "2026-12-01T10:00:00Z", ["files"] = new JArray(paths.Select(File)) }; }

        [Fact]
        public void ASignedGameManifestLoadsWithItsRetiredPaths()
        {
            // delete and required_delete list three paths, yet Retired.Count is 2. Data/z.MPQ and
            // data/z.mpq count as one path, so retired paths are merged ignoring case.
            var game = Game("Wow.exe", "Data/ruRU/realmlist.wtf"); game["delete"] = new JArray("Data/z.MPQ"); game["required_delete"] = new JArray("Data/a.MPQ", "data/z.mpq"); game["cdn_servers"] = new JArray(Rules.Origin);
            var manifest = GameManifest.Load(Manifest(game), key.Public);
            Assert.Equal("1.0", manifest.Version);
            Assert.Equal(new[] { "Wow.exe", "Data/ruRU/realmlist.wtf" }, manifest.Files.Select(f => f.Path));
            Assert.Equal(2, manifest.Retired.Count);
        }

        [Fact]
        public void GameManifestRefusals()
        {
            Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(Game("Wow.exe"), m => m["version"] = "2.0"), key.Public));
            Assert.Equal("Protected file", Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(Game("WTF/Config.wtf")), key.Public)).Message);
            // A file named Data cannot sit beside files below a Data folder.
            Assert.Equal("Nested path conflict", Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(Game("Data", "Data/common.MPQ")), key.Public)).Message);
            var retiredAndShipped = Game("Data/common.MPQ"); retiredAndShipped["delete"] = new JArray("data/common.mpq");
            // The retired data/common.mpq matches the shipped Data/common.MPQ only when case is
            // ignored, and that match is enough to count as a duplicate.
            Assert.Equal("Duplicate path", Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(retiredAndShipped), key.Public)).Message);
            var protectedDelete = Game("Wow.exe"); protectedDelete["delete"] = new JArray("Interface/AddOns");
            // A protected path can be neither shipped, as with WTF/Config.wtf above, nor deleted,
            // as with Interface/AddOns.
            Assert.Equal("Protected deletion", Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(protectedDelete), key.Public)).Message);
            var untrusted = Game("Wow.exe"); untrusted["cdn_servers"] = new JArray("https://mirror.example");
            // A CDN server other than Rules.Origin, which the first test accepted, is refused.
            Assert.Equal("Untrusted CDN", Assert.Throws<InvalidDataException>(() => GameManifest.Load(Manifest(untrusted), key.Public)).Message);
        }

        static JObject Package(string id, string url, params string[] folders)
        {
            return new JObject { ["id"] = id, ["title"] = id, ["version"] = "1.0", ["archive_url"] = url, ["archive_sha256"] = new string('b', 64), ["folders"] = new JArray(folders.Select(f => new JObject { ["target_name"] = f, ["source_path"] = f })) };
        }
        string Catalog(params JObject[] packages)
        {
            var catalog = new JObject { ["schema"] = 1, ["updated_at"] = "2026-12-01T10:00:00Z", ["packages"] = new JArray(packages) };
            // Adding signed_at after signing does not stop the catalogue from loading, as the next
            // test shows. Its time also differs from updated_at.
            catalog["signature"] = key.Sign(catalog); catalog["signed_at"] = "2026-12-02T10:00:00Z";
            return catalog.ToString();
        }

        [Fact]
        public void ASignedCatalogLoadsItsPackages()
        {
            var packages = AddonCatalog.Load(Catalog(Package("questlog", "https://launcher.example/addons/q.zip", "QuestLog"), Package("bagkit", "https://launcher.example/addons/b.zip", "BagKit", "BagKit_Options")), key.Public);
            Assert.Equal(new[] { "questlog", "bagkit" }, packages.Select(p => p.Id));
            Assert.Equal(new[] { "BagKit", "BagKit_Options" }, packages[1].Folders);
        }

        [Fact]
        public void CatalogRefusals()
        {
            // Changing a package's version after signing breaks the signature.
            var tampered = JObject.Parse(Catalog(Package("questlog", "https://launcher.example/addons/q.zip", "QuestLog"))); tampered["packages"][0]["version"] = "9.9";
            Assert.Equal("RSA signature mismatch", Assert.Throws<InvalidDataException>(() => AddonCatalog.Load(tampered.ToString(), key.Public)).Message);
            // Two packages claim the folders Shared and shared, and they clash, so folder
            // ownership is compared ignoring case.
            Assert.Equal("Addon ownership conflict", Assert.Throws<InvalidDataException>(() => AddonCatalog.Load(Catalog(Package("a", "https://launcher.example/addons/a.zip", "Shared"), Package("b", "https://launcher.example/addons/b.zip", "shared")), key.Public)).Message);
            Assert.Equal("Untrusted CDN URL", Assert.Throws<InvalidDataException>(() => AddonCatalog.Load(Catalog(Package("a", "https://launcher.example/lite/a.zip", "A")), key.Public)).Message);
        }

        string Release(string version, string url, string product = "braberex-lite-win7-x86")
        {
            var release = new JObject { ["schema"] = 1, ["product"] = product, ["framework"] = "net48", ["version"] = version, ["url"] = url, ["size"] = 10, ["sha256"] = new string('c', 64) };
            return new JObject { ["release"] = release, ["signature_rsa"] = key.Sign(release) }.ToString();
        }

        [Fact]
        public void ALiteReleaseLoadsOnlyForThisProductFromTheCdnLiteFolder()
        {
            Assert.Equal(new Version(1, 2, 3), LiteRelease.Load(Release("1.2.3", "https://launcher.example/lite/brabeRex-Lite-1.2.3.zip"), key.Public).Version);
            Assert.Equal("Incompatible Lite release", Assert.Throws<InvalidDataException>(() => LiteRelease.Load(Release("1.2.3", "https://launcher.example/lite/a.zip", "other"), key.Public)).Message);
            // The host and the folder are checked separately. Another host gives Untrusted CDN
            // URL, while the right host with an addons/ path gives Not a Lite archive.
            Assert.Equal("Untrusted CDN URL", Assert.Throws<InvalidDataException>(() => LiteRelease.Load(Release("1.2.3", "https://cdn.example/lite/a.zip"), key.Public)).Message);
            Assert.Equal("Not a Lite archive", Assert.Throws<InvalidDataException>(() => LiteRelease.Load(Release("1.2.3", "https://launcher.example/addons/a.zip"), key.Public)).Message);
            // A two-part version is refused, even though System.Version would parse "1.2".
            Assert.Equal("Invalid Lite version", Assert.Throws<InvalidDataException>(() => LiteRelease.Load(Release("1.2", "https://launcher.example/lite/a.zip"), key.Public)).Message);
        }
    }
}
