/*
 * Loads and saves four boolean launcher settings as a small JSON object, each defaulting to true.
 * Saving checks the target and temp paths with FileInspection.Resolve. It then writes the temp
 * file and swaps it over the existing one.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class LauncherPreferences
    {
        public static LauncherPreferences Load(string path)
        {
            // A missing file yields all settings true.
            if (!File.Exists(path)) return new LauncherPreferences();
            // Files larger than 16384 bytes are refused before parsing.
            if (new FileInfo(path).Length > 16384) throw new InvalidDataException("Слишком большой файл настроек.");
            var json = SignedJson.Parse(File.ReadAllText(path));
            return new LauncherPreferences {
                CloseToTray = Read(json, "closeToTray", true), MinimizeToTray = Read(json, "minimizeToTray", true),
                ClearCache = Read(json, "clearCache", true), CheckUpdates = Read(json, "checkUpdates", true) };
        }
        /// <summary>
        /// An absent key uses the fallback. A present key that is not a JSON boolean throws,
        /// including strings such as "true".
        /// </summary>
        static bool Read(JObject value, string name, bool fallback) { if (value[name] == null) return fallback; if (value[name].Type != JTokenType.Boolean) throw new InvalidDataException("Некорректная настройка: " + name); return (bool)value[name]; }
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The resolved paths are discarded. These calls exist for their checks on length,
            // escaping the folder and reparse points.
            FileInspection.Resolve(Path.GetDirectoryName(path), Path.GetFileName(path));
            var temp = path + ".tmp";
            FileInspection.Resolve(Path.GetDirectoryName(path), Path.GetFileName(temp));
            var payload = new JObject { ["closeToTray"]=CloseToTray, ["minimizeToTray"]=MinimizeToTray, ["clearCache"]=ClearCache, ["checkUpdates"]=CheckUpdates };
            File.WriteAllText(temp, payload.ToString());
            // File.Replace needs an existing destination, so a first save moves the temp file
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public bool CloseToTray { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
        public bool ClearCache { get; set; } = true;
        public bool CheckUpdates { get; set; } = true;
    }
}
