using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using BrabeRex.Lite.Stubs;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// JOBS.md 12 through the stand-in CDN: the release is the launcher's own build output, as the
    /// tests' output folder holds it.
    /// </summary>
    [Collection("cdn")]
    public class SelfUpdateTests
    {
        readonly StandInCdn cdn;
        /// <summary>
        /// xUnit passes in the collection's single StandInCdn.
        /// </summary>
        public SelfUpdateTests(StandInCdn cdn) { this.cdn = cdn; }

        string Build(string note)
        {
            var build = Support.Temp(); var output = AppDomain.CurrentDomain.BaseDirectory;
            // Only these files are copied, so a missing build output fails here with an IO
            // exception.
            foreach (var file in new[] { "brabeRex-Lite.exe", "Core.dll", "Newtonsoft.Json.dll", "keys/manifest.xml", "keys/addons.xml", "assets/background.jpg", "assets/emblem.png" })
            { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(build, file))); File.Copy(Path.Combine(output, file), Path.Combine(build, file)); }
            Support.Write(build, "release-note.txt", note);
            return build;
        }
        /// <summary>
        /// The same folder that Prepare fills, so a test can inspect or damage the download.
        /// </summary>
        static string Work(string version) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeRex Launcher Lite", "updates", version); }
        /// <summary>
        /// The updater trusts the repository's manifest key; the result tells whether a newer
        /// release was made ready.
        /// </summary>
        static Task<bool> Prepare() { return new LiteUpdater(Support.Key("manifest")).Prepare(CancellationToken.None, s => { }); }

        [Fact]
        public async Task ANewerReleaseIsDownloadedAndInstallReplacesTheLauncherFiles()
        {
            Cdn.PublishLite(cdn.Content, Build("release 1.0.9"), "1.0.9");
            Assert.True(await Prepare());
            // The download includes a runner copy of the launcher next to the package.
            Assert.True(File.Exists(Path.Combine(Work("1.0.9"), "runner", "brabeRex-Lite.exe")));
            // The target holds a stale Core.dll, a file not in the release and the matching public
            // key.
            var target = Support.Temp(); Support.Write(target, "Core.dll", "old core"); Support.Write(target, "settings-kept.txt", "kept"); Support.Write(target, "keys/manifest.xml", Support.Key("manifest"));
            LiteUpdater.Install(target, Work("1.0.9"));
            Assert.Equal("release 1.0.9", File.ReadAllText(Path.Combine(target, "release-note.txt"))); Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "settings-kept.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Core.dll")), File.ReadAllBytes(Path.Combine(target, "Core.dll")));
        }

        [Fact]
        public async Task AReleaseNotSignedWithTheInstalledKeyADamagedPackageAndAReleaseNotNewerAreRefused()
        {
            Cdn.PublishLite(cdn.Content, Build("release 1.0.8"), "1.0.8");
            Assert.True(await Prepare());
            var other = Support.Temp(); Support.Write(other, "keys/manifest.xml", Support.Key("addons"));
            // The target's key comes from addons.xml, so the signature made with the manifest key
            // does not verify.
            Assert.Equal("RSA signature mismatch", Assert.Throws<InvalidDataException>(() => LiteUpdater.Install(other, Work("1.0.8"))).Message);
            // Deleting one entry leaves a readable zip whose contents no longer match the release.
            using (var zip = ZipFile.Open(Path.Combine(Work("1.0.8"), "package.zip"), ZipArchiveMode.Update)) zip.GetEntry("release-note.txt").Delete();
            var target = Support.Temp(); Support.Write(target, "keys/manifest.xml", Support.Key("manifest"));
            Assert.Equal("Update archive damaged", Assert.Throws<InvalidDataException>(() => LiteUpdater.Install(target, Work("1.0.8"))).Message);
            // Only the keys folder remains, so the refused install wrote nothing.
            Assert.Single(Directory.GetFileSystemEntries(target));
            // Publishing the current version makes Prepare report that nothing newer exists.
            Cdn.PublishLite(cdn.Content, Build("release 1.0.1"), LiteUpdater.CurrentVersion.ToString());
            Assert.False(await Prepare());
        }

        [Fact]
        public async Task WithNoReleasePublishedTheCheckReportsTheUnpublishedChannel()
        {
            // Removing latest.json makes the CDN answer 404, which Prepare reports in its message.
            var latest = Path.Combine(cdn.Content, "lite", "latest.json"); if (File.Exists(latest)) File.Delete(latest);
            Assert.Contains("404", (await Assert.ThrowsAsync<InvalidDataException>(Prepare)).Message);
        }
    }
}
