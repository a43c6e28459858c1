// Stand-in for another plugin, a configuration manager (assembly BepInEx.ConfigDrawers): it lists
// every loaded plugin's settings as SettingEntry rows whose shown texts come from the config entry
// each wraps. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace BepInEx.ConfigDrawers
{
    [BepInPlugin("BepInEx.ConfigDrawers", "Config Drawers", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>Every setting of every loaded plugin, listed once all plugins have started.</summary>
        public static readonly List<Models.SettingEntry> Settings = new List<Models.SettingEntry>();

        void Start()
        {
            Settings.Clear();
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance))
                foreach (ConfigDefinition key in plugin.Instance.Config.Keys.ToList())
                    Settings.Add(new Models.SettingEntry(plugin.Instance.Config[key]));
        }
    }
}

namespace BepInEx.ConfigDrawers.Models
{
    /// <summary>One setting row: its name, its group and its description, as the entry defines them.</summary>
    public sealed class SettingEntry
    {
        public SettingEntry(ConfigEntryBase entry) { ConfigEntry = entry; }
        public ConfigEntryBase ConfigEntry { get; }
        public string DispName { get { return ConfigEntry.Definition.Key; } }
        public string Category { get { return ConfigEntry.Definition.Section; } }
        public string Section { get { return ConfigEntry.Definition.Section; } }
        public string Description { get { return ConfigEntry.Description.Description; } }
    }
}
