// Stand-in for CSync, which syncs config from the host to the other players. With nobody to sync from, the host's
// own values apply: a synced entry reads its entry in the local config file.
using System;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncedEntryFieldAttribute : Attribute { }

    public sealed class SyncedEntry<T>
    {
        private readonly ConfigEntry<T> _entry;

        internal SyncedEntry(ConfigEntry<T> entry) { _entry = entry; }

        public T Value => _entry.Value;
    }

    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid) { }
    }

    public static class ConfigManager
    {
        // There are no clients to send the values to.
        public static void Register<T>(T config) where T : SyncedConfig2<T> { }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            ConfigDescription description)
        {
            return new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, description));
        }
    }
}
