/*
 * Reads plugin settings as the config drawer plugin shows them, reaching its Plugin.Settings list
 * and SettingEntry type by reflection. The first test checks that this program's settings show the
 * display name, category and description for the game language, and shows the English text alone
 * by default. The second checks that another plugin's bilingual setting is shown exactly as
 * written.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace Tests
{
    /// <summary>Job B1: plugin 001's settings as the config manager shows them.</summary>
    public class SettingsTests
    {
        public SettingsTests() { Game.Boot(); }

        static Assembly Drawers { get { return Chainloader.PluginInfos["BepInEx.ConfigDrawers"].Instance.GetType().Assembly; } }
        static string Shown(object setting, string property) { return (string)setting.GetType().GetProperty(property).GetValue(setting); }
        /// <summary>
        /// Each displayed setting exposes the BepInEx entry it wraps; that entry is used to match
        /// config file, section and key.
        /// </summary>
        static ConfigEntryBase Entry(object setting) { return (ConfigEntryBase)setting.GetType().GetProperty("ConfigEntry").GetValue(setting); }

        static object Setting(string section, string key)
        {
            var settings = (IEnumerable)Drawers.GetType("BepInEx.ConfigDrawers.Plugin").GetField("Settings").GetValue(null);
            // Single throws when no setting matches, or more than one does. It only matches
            // entries from this program's config file, so another plugin with the same key is
            // ignored.
            return settings.Cast<object>().Single(s => Entry(s).ConfigFile == Game.Config && Entry(s).Definition.Section == section && Entry(s).Definition.Key == key);
        }

        [Fact]
        public void SettingsShowInTheGamesLanguage()
        {
            // Sections and keys are written in both languages; the lookups use those stored
            // strings, not the shown ones.
            object level = Setting("General", "MaximumItemLevel"), forge = Setting("Station: Forge (Кузница)", "Maximum station level (Максимальный уровень станции)");
            object keys = Setting("General", "Single-use keys"), special = Setting("Growth", "Special weapon block armor growth per upgrade %");
            Assert.StartsWith("Maximum equipment quality, from 1 to 50.", Shown(level, "Description"));
            Assert.DoesNotContain("Максимальное качество", Shown(level, "Description"));
            using (Game.Language("Russian"))
            {
                Assert.Equal("Максимальный уровень предмета", Shown(level, "DispName"));
                Assert.Equal("Станция: Кузница", Shown(forge, "Category"));
                Assert.StartsWith("Максимальное качество снаряжения: от 1 до 50.", Shown(level, "Description"));
                Assert.Equal("Одноразовые ключи", Shown(keys, "DispName"));
                Assert.Equal("Прирост сопротивления урону — луки, арбалеты, кирки, посохи и без оружия, %", Shown(special, "DispName"));
            }
            using (Game.Language("Ukrainian"))
            {
                Assert.Equal("Станція: Кузня", Shown(forge, "Section"));
                Assert.Equal("Одноразові ключі", Shown(keys, "DispName"));
                Assert.Equal("Приріст опору шкоді — луки, арбалети, кайла, посохи та без зброї, %", Shown(special, "DispName"));
            }
        }

        [Fact]
        public void OtherPluginsSettingsStayAsWritten()
        {
            // A separate config file whose description holds both languages. It is built by hand
            // and not taken from the drawer's list.
            var other = new ConfigFile(Path.Combine(Path.GetTempPath(), "other.plugin.cfg"), false).Bind("General", "MaximumItemLevel", 1, "English\n(Русский)");
            object setting = Activator.CreateInstance(Drawers.GetType("BepInEx.ConfigDrawers.Models.SettingEntry"), other);
            using (Game.Language("Russian"))
            {
                // Under Russian this setting keeps its raw key as the name and its full
                // two-language description.
                Assert.Equal("MaximumItemLevel", Shown(setting, "DispName"));
                Assert.Equal("English\n(Русский)", Shown(setting, "Description"));
            }
        }
    }
}
