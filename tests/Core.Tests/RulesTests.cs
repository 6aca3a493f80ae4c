/*
 * Tests the path and URL checks in Rules: relative-path validation, protected targets, conflicts
 * between paths, and the CDN origin check.
 */
using System.IO;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The cases cover an empty path, a backslash, a parent segment, an empty segment, a
        /// reserved device name and a trailing dot.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Data\\common.MPQ")]
        [InlineData("../common.MPQ")]
        [InlineData("Data//common.MPQ")]
        [InlineData("Data/com1.txt")]
        [InlineData("Data/patch.")]
        public void UnsafeRelativePathsAreRefused(string path)
        {
            Assert.Throws<InvalidDataException>(() => Rules.Relative(path));
        }

        [Fact]
        public void ProtectedPathsCoverUserFoldersHiddenFilesAndRealmlist()
        {
            foreach (var path in new[] { "WTF", "wtf/Config.wtf", "Interface/AddOns/QuestLog/QuestLog.toc", "Cache/x.wdb", ".braberex/state.json", "Data/ruRU/realmlist.wtf" })
                Assert.True(Rules.Protected(path), path);
            // "WTFx/a" passes, so protection matches whole path segments, not text prefixes.
            foreach (var path in new[] { "Data/common.MPQ", "WTFx/a", "Wow.exe" })
                Assert.False(Rules.Protected(path), path);
        }

        [Fact]
        public void ConflictsAreDuplicatesIgnoringCaseOrAPathInsideAnother()
        {
            // "Datab" is only a sibling of "Data", not a path inside it, so there is no conflict.
            Rules.NoConflicts(new[] { "Data/a", "Data/b", "Datab" });
            Assert.Equal("Duplicate path", Assert.Throws<InvalidDataException>(() => Rules.NoConflicts(new[] { "Data/A", "data/a" })).Message);
            // "x/y/z" lies inside "x/y", so the nested check fires even though neither path is a
            // duplicate.
            Assert.Equal("Nested path conflict", Assert.Throws<InvalidDataException>(() => Rules.NoConflicts(new[] { "x/y/z", "x/y" })).Message);
        }

        [Fact]
        public void OnlyThePlainCdnOriginPassesAndAddonsOnlyUnderAddons()
        {
            // Cdn returns a Uri, and the path is kept as given.
            Assert.Equal("/manifest.json", Rules.Cdn("https://launcher.example/manifest.json").AbsolutePath);
            Rules.Cdn("https://launcher.example/addons/questlog-1.0.zip", true);
            // Refused: plain http, a lookalike host, an explicit port, a query, a fragment and
            // user info.
            foreach (var url in new[] { "http://launcher.example/manifest.json", "https://launcher.example.evil/manifest.json", "https://launcher.example:8443/manifest.json",
                "https://launcher.example/manifest.json?x=1", "https://launcher.example/manifest.json#x", "https://user@launcher.example/manifest.json" })
                Assert.Throws<InvalidDataException>(() => Rules.Cdn(url));
            // With the second argument true the URL must be under /addons/; /lite/ is refused.
            Assert.Throws<InvalidDataException>(() => Rules.Cdn("https://launcher.example/lite/questlog.zip", true));
            // An encoded space in the add-on file name is refused too.
            Assert.Throws<InvalidDataException>(() => Rules.Cdn("https://launcher.example/addons/quest%20log.zip", true));
        }
    }
}
