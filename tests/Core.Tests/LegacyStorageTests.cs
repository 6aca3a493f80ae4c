/*
 * Checks that LegacyStorage.Move takes the launcher's old service files (the .braberex folder,
 * .braberex-addon-* folders and the add-on list) out of the game folder into the store's
 * legacy-backups, whether copyOnly is false or true.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class LegacyStorageTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OldServiceFilesLeaveTheGameFolderForTheStore(bool copyOnly)
        {
            string root = Support.Temp(), store = Support.Temp();
            Support.Write(root, ".braberex/transaction/old.json", "{}"); Support.Write(root, ".braberex-addon-abc1/x.txt", "x"); Support.Write(root, "Interface/AddOns/.braberex-addons.json", "{}");
            // Game data and an unrecognised .braberex-unknown folder are not touched.
            Support.Write(root, "Data/common.MPQ", "game"); Support.Write(root, ".braberex-unknown/y.txt", "y");
            LegacyStorage.Move(root, store, CancellationToken.None, s => { }, copyOnly);
            Assert.False(Directory.Exists(Path.Combine(root, ".braberex"))); Assert.False(Directory.Exists(Path.Combine(root, ".braberex-addon-abc1"))); Assert.False(File.Exists(Path.Combine(root, "Interface/AddOns/.braberex-addons.json")));
            Assert.True(File.Exists(Path.Combine(root, "Data/common.MPQ"))); Assert.True(File.Exists(Path.Combine(root, ".braberex-unknown/y.txt")));
            var moved = Directory.GetFiles(Path.Combine(store, "legacy-backups"), "*", SearchOption.AllDirectories);
            // Three files are expected, one per service entry, with relative paths kept under
            // legacy-backups.
            Assert.Equal(3, moved.Length); Assert.Contains(moved, f => f.EndsWith(Path.Combine(".braberex", "transaction", "old.json")));
            // legacy-move.json must be gone once the move has finished.
            Assert.False(File.Exists(Path.Combine(store, "legacy-move.json")));
        }
    }
}
