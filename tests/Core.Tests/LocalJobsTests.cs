/*
 * Tests WTF backup and restore and the saved preferences without any CDN. Each engine gets the
 * shared root and its own store. Backups go through the window's private BackupWtf method, called
 * by reflection on a form whose constructor is never run. RestoreWtf must make WTF match the
 * snapshot exactly and must refuse snapshots that are empty or outside WTF_backups.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// JOBS.md 6, 7 and 11, which need no CDN.
    /// </summary>
    public class LocalJobsTests
    {
        readonly string root = Support.Temp();
        ClientEngine Engine() { return new ClientEngine(root, s => { }, Path.Combine(Support.Temp(), "store")); }

        /// <summary>
        /// Runs the window's own BackupWtf on a form that is not shown (no display is needed).
        /// </summary>
        static void BackupWtf(ClientEngine engine)
        {
            var type = Assembly.Load("brabeRex-Lite").GetType("BrabeRex.Lite.LauncherForm");
            // GetUninitializedObject skips the constructor, so no window is built;
            // SuppressFinalize keeps the finalizer from running on the half-built form.
            var form = FormatterServices.GetUninitializedObject(type); System.GC.SuppressFinalize(form);
            // The reflection wrapper is unwrapped so that Assert.Throws sees the method's own
            // exception type.
            try { type.GetMethod("BackupWtf", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { engine, CancellationToken.None }); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        [Fact]
        public void BackupCopiesWtfIntoItsOwnSnapshotFolder()
        {
            var engine = Engine();
            // There is no WTF folder yet, so the backup fails with IOException.
            Assert.Throws<IOException>(() => BackupWtf(engine));
            Support.Write(root, "WTF/Config.wtf", "SET a \"1\""); Support.Write(root, "WTF/Account/X/SavedVariables.lua", "x = 1");
            // Both backups can run within the same second; the 32-hex suffix in the name checked
            // below keeps the two snapshots apart.
            BackupWtf(engine); BackupWtf(engine);
            var snapshots = Directory.GetDirectories(Path.Combine(root, "WTF_backups"));
            Assert.Equal(2, snapshots.Length);
            // Either snapshot will do here, since both hold the same files.
            Assert.Matches("^[0-9]{8}-[0-9]{6}-[a-f0-9]{32}$", Path.GetFileName(snapshots[0]));
            Assert.Equal("x = 1", File.ReadAllText(Path.Combine(snapshots[0], "Account", "X", "SavedVariables.lua")));
        }

        [Fact]
        public void RestoreMakesWtfAnExactCopyOfTheSnapshot()
        {
            var engine = Engine();
            Support.Write(root, "WTF_backups/s1/Config.wtf", "saved"); Support.Write(root, "WTF_backups/s1/Account/a.lua", "a");
            Support.Write(root, "WTF/Config.wtf", "current"); Support.Write(root, "WTF/extra.lua", "extra");
            engine.RestoreWtf(Path.Combine(root, "WTF_backups", "s1"), CancellationToken.None);
            // Substring removes the root plus the five characters of the separator, "WTF" and the
            // separator, which leaves paths such as "Account/a.lua". extra.lua must be gone.
            Assert.Equal(new[] { "Account/a.lua", "Config.wtf" }, Directory.GetFiles(Path.Combine(root, "WTF"), "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 5).Replace('\\', '/')).OrderBy(f => f));
            Assert.Equal("saved", File.ReadAllText(Path.Combine(root, "WTF", "Config.wtf")));
        }

        [Fact]
        public void RestoreRefusesAnEmptySnapshotOrOneOutsideTheBackups()
        {
            var engine = Engine();
            Directory.CreateDirectory(Path.Combine(root, "WTF_backups", "empty")); Support.Write(root, "WTF/Config.wtf", "current");
            // An empty snapshot is refused with a fixed message before WTF is changed.
            Assert.Equal("Снимок пуст; восстановление остановлено.", Assert.Throws<InvalidDataException>(() => engine.RestoreWtf(Path.Combine(root, "WTF_backups", "empty"), CancellationToken.None)).Message);
            Support.Write(root, "Other/Config.wtf", "x");
            // A folder outside WTF_backups is refused even though it holds a Config.wtf.
            Assert.Throws<InvalidDataException>(() => engine.RestoreWtf(Path.Combine(root, "Other"), CancellationToken.None));
            Assert.Equal("current", File.ReadAllText(Path.Combine(root, "WTF", "Config.wtf")));
        }

        [Fact]
        public void PreferencesAreSavedAndReadBack()
        {
            var path = Path.Combine(root, "settings", "preferences.json");
            // A missing file loads the defaults, where CloseToTray is true.
            Assert.True(LauncherPreferences.Load(path).CloseToTray);
            new LauncherPreferences { CloseToTray = false, MinimizeToTray = true, ClearCache = false, CheckUpdates = false }.Save(path);
            // The second save must overwrite the first entirely, MinimizeToTray included.
            new LauncherPreferences { CloseToTray = false, MinimizeToTray = false, ClearCache = false, CheckUpdates = false }.Save(path);
            var loaded = LauncherPreferences.Load(path);
            Assert.Equal(new[] { false, false, false, false }, new[] { loaded.CloseToTray, loaded.MinimizeToTray, loaded.ClearCache, loaded.CheckUpdates });
            // A setting holding a string instead of a boolean is refused by name.
            File.WriteAllText(path, "{\"clearCache\":\"yes\"}");
            Assert.Equal("Некорректная настройка: clearCache", Assert.Throws<InvalidDataException>(() => LauncherPreferences.Load(path)).Message);
        }
    }
}
