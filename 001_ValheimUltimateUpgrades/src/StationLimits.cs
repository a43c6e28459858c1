/*
 * Caps the crafting station level that equipment upgrade recipes require, with one config entry
 * per station id. A Harmony postfix on Recipe.GetRequiredStationLevel clamps the game's result
 * through ClampRequirement. Discover first runs AntlerRecipe.Apply, then walks every eligible
 * recipe so that each station has its entry before it is first needed. Entries are created lazily
 * and cached by id, and nothing acts while config or enabled is null.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimUltimateUpgrades
{
    internal static class StationLimits
    {
        /// <summary>
        /// Maps each station id to its cap entry; Entry(string) creates each one once.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> entries = new Dictionary<string, ConfigEntry<int>>(StringComparer.Ordinal);
        private static ConfigFile config;
        private static ConfigEntry<bool> enabled;
        private sealed class HiddenSetting { public bool Browsable; }
        /// <summary>
        /// False until the enabled entry exists and is turned on.
        /// </summary>
        internal static bool Active { get { return enabled != null && enabled.Value; } }
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel", new Type[] { typeof(int) })]
        private static class RecipeStationPatch
        {
            // Runs last and after patches under the ItemManager id, so it clamps the final
            // requirement. __0 is the target quality, and a quality of 1 or below is left
            // unchanged.
            [HarmonyPriority(Priority.Last), HarmonyAfter("org.bepinex.helpers.ItemManager"), HarmonyPostfix]
            private static void Postfix(Recipe __instance, int __0, ref int __result)
            {
                if (config == null || enabled == null || !enabled.Value || __0 <= 1 || !Eligible(__instance)) return;
                CraftingStation station = __instance.GetRequiredStation(__0);
                if (station == null) return;
                ConfigEntry<int> cap = Entry(station);
                if (cap != null) __result = ClampRequirement(__result, __instance.m_minStationLevel, cap.Value);
            }
        }
        private static bool Eligible(Recipe recipe)
        {
            // Same rule as Plugin.IsEligibleEquipment, read from the typed fields instead of
            // through reflection.
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null) return false;
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared == null || shared.m_maxStackSize != 1 || shared.m_destroyBroken) return false;
            string type = shared.m_itemType.ToString();
            return type == "OneHandedWeapon" || type == "TwoHandedWeapon" || type == "TwoHandedWeaponLeft" ||
                type == "Bow" || type == "Shield" || type == "Helmet" || type == "Chest" || type == "Legs" ||
                type == "Shoulder" || type == "Tool" || type == "Torch";
        }
        private static ConfigEntry<int> Entry(CraftingStation station)
        {
            if (station == null || config == null) return null;
            // Station instances are named after their prefab plus "(Clone)", so forge(Clone) maps
            // to the forge entry.
            return Entry(station.gameObject.name.Replace("(Clone)", "").Trim());
        }
        private static int DefaultCap(string id)
        {
            // 0 means no cap for any station not listed.
            switch (id) { case "piece_workbench": return 4; case "forge": return 7; case "blackforge": return 2; case "piece_magetable": return 3; case "piece_artisanstation": return 2; default: return 0; }
        }
        private static string LegacyLabel(string id)
        {
            switch (id) {
                case "piece_workbench": return "Верстак";
                case "forge": return "Кузница";
                case "blackforge": return "Чёрная кузница";
                case "piece_magetable": return "Стол гальдра";
                case "piece_artisanstation": return "Стол ремесленника";
                default: return id;
            }
        }
        /// <summary>
        /// Known stations get an English name with the Russian label in parentheses; any other id
        /// is used as it is.
        /// </summary>
        private static string Label(string id)
        {
            string english;
            switch (id) {
                case "piece_workbench": english = "Workbench"; break;
                case "forge": english = "Forge"; break;
                case "blackforge": english = "Black Forge"; break;
                case "piece_magetable": english = "Galdr Table"; break;
                case "piece_artisanstation": english = "Artisan Table"; break;
                default: return id;
            }
            return english + " (" + LegacyLabel(id) + ")";
        }
        private static ConfigEntry<int> Entry(string id)
        {
            // Exclude utility/non-equipment stations from the upgrade tuning.
            if (id == "piece_cauldron" || id == "piece_stonecutter" || id == "piece_preptable" ||
                id == "piece_MeadCauldron") return null;
            // A cached entry is returned directly, so the binding and migration below happen only
            // once per id.
            ConfigEntry<int> found;
            if (entries.TryGetValue(id, out found)) return found;
            // Brackets, equals signs and line breaks are replaced because they would break the
            // section header or key syntax of the config file.
            string label = Label(id).Replace("[","_").Replace("]","_").Replace("=","_").Replace("\n","_").Replace("\r","_");
            int defaultCap = DefaultCap(id);
            string section = "Станция: " + LegacyLabel(id).Replace("[","_").Replace("]","_").Replace("=","_").Replace("\n","_").Replace("\r","_");
            // The older Russian-named entry is bound with the default cap only to read any stored
            // value, and is then removed.
            ConfigEntry<int> oldEntry = config.Bind(section, "Максимальный уровень станции", defaultCap, "");
            defaultCap = oldEntry.Value;
            // A stored 5 for the workbench, 6 for the black forge or 5 for the galdr table is
            // mapped to the current default.
            if (id == "piece_workbench" && defaultCap == 5) defaultCap = 4;
            if (id == "blackforge" && defaultCap == 6) defaultCap = 2;
            if (id == "piece_magetable" && defaultCap == 5) defaultCap = 3;
            config.Remove(oldEntry.Definition);
            // The migrated value becomes the default for the new entry; a value already stored
            // under the new key still wins.
            found = config.Bind("Station: " + label, "Maximum station level (Максимальный уровень станции)", defaultCap,
                new ConfigDescription("Maximum required station level for equipment upgrades. 0 disables the cap. For example, 6 allows quality 100 equipment upgrades at station level 6. The recipe's base station requirement is preserved. Changes apply immediately.\n(Максимальный требуемый уровень станции для улучшения снаряжения. 0 отключает ограничение. Например, 6 позволяет улучшать предмет до качества 100 на станции уровня 6. Базовое требование рецепта сохраняется. Изменения действуют сразу.)", new AcceptableValueRange<int>(0, 100)));
            entries.Add(id, found);
            return found;
        }
        internal static void Discover(ObjectDB db)
        {
            // AntlerRecipe.Apply runs even when the checks below stop discovery.
            AntlerRecipe.Apply(db);
            if (config == null || db == null || db.m_recipes == null) return;
            // Quality 2 is the first upgrade, so the station it requires is the one whose entry
            // gets created.
            foreach (Recipe recipe in db.m_recipes) if (Eligible(recipe)) Entry(recipe.GetRequiredStation(2));
        }
        /// <summary>
        /// A cap of 0 or less leaves the requirement as it is. Otherwise the cap is raised to at
        /// least the recipe's base minimum, and at least 1, and the requirement can only be
        /// lowered. Required 10, minimum 3 and cap 6 give 6; with a minimum of 8 the result is 8; a
        /// requirement of 4 stays 4.
        /// </summary>
        internal static int ClampRequirement(int required, int minimum, int cap)
        {
            if (cap <= 0)return required;
            return Math.Min(required, Math.Max(Math.Max(1, minimum), cap));
        }
    }
}
