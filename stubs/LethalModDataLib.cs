// Stand-in for LethalModDataLib: the save events that the game raises, and mod data kept as key=value lines in one
// plain file per save, ModData/<save file name>.txt under the working folder, for a person to read and edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LethalModDataLib.Enums
{
    public enum SaveLocation { CurrentSave }
}

namespace LethalModDataLib.Events
{
    public static class SaveLoadEvents
    {
        public static Action<bool, string> PostLoadGameEvent;
        public static Action<bool, string> PostSaveGameEvent;
        public static Action<bool, string> PostAutoSaveEvent;
        public static Action PostResetSavedGameValuesEvent;
    }
}

namespace LethalModDataLib.Features
{
    using LethalModDataLib.Enums;

    public static class SaveLoadHandler
    {
        // A stored value that can't be read as T throws.
        public static T LoadData<T>(string key, SaveLocation saveLocation = SaveLocation.CurrentSave, T defaultValue = default)
        {
            return Read().TryGetValue(key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }

        public static bool SaveData<T>(T data, string key, SaveLocation saveLocation = SaveLocation.CurrentSave)
        {
            string path = SavePath();
            if (path == null) return false;
            var lines = Read();
            lines[key] = Convert.ToString(data, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines.Select(pair => pair.Key + "=" + pair.Value));
            return true;
        }

        private static string SavePath()
        {
            string save = GameNetworkManager.Instance?.currentSaveFileName;
            return save == null ? null : Path.Combine("ModData", save + ".txt");
        }

        private static Dictionary<string, string> Read()
        {
            var lines = new Dictionary<string, string>();
            string path = SavePath();
            if (path == null || !File.Exists(path)) return lines;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) lines[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return lines;
        }
    }
}
