/*
 * Hooks this mod's resistance figures into another mod's character-sheet resistance panel, which
 * is found by type name at runtime. A postfix on InventoryGui.Update calls Install every frame.
 * Install does nothing until the CharacterSheet type is loaded. Then it looks up that type's
 * members by reflection and patches FillResists with this class's Refresh postfix through a
 * separate Harmony instance.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ValheimUltimateUpgrades
{
    internal static class PathResistancePanel
    {
        /// <summary>
        /// After one success or one failure these flags stop all further attempts. A type that
        /// hasn't loaded yet sets neither flag, so the lookup repeats each frame.
        /// </summary>
        private static bool installed, failed;
        private static FieldInfo definitions, tiles, damageType, token, term;
        private static MethodInfo set, sub;
        private static void Install()
        {
            if (installed || failed) return;
            var type = OptionalTypes.Find("PathOfValheiman", "PassiveTree.UI.CharacterSheet");
            if (type == null) return;
            try
            {
                definitions = AccessTools.Field(type, "ResistDefs"); tiles = AccessTools.Field(type, "resists");
                var definitionType = definitions.FieldType.GetElementType();
                damageType = AccessTools.Field(definitionType, "Vanilla"); token = AccessTools.Field(definitionType, "Token"); term = AccessTools.Field(definitionType, "Term");
                var tileType = tiles.FieldType.GetGenericArguments()[0];
                set = AccessTools.Method(tileType, "Set"); sub = AccessTools.Method(tileType, "Sub");
                // Any missing member, or a Set method without exactly five parameters, stops the
                // install. The catch below records the failure and logs one warning.
                if (damageType == null || token == null || term == null || set == null || sub == null || set.GetParameters().Length != 5) throw new NotSupportedException("CharacterSheet API changed");
                new Harmony("local.valheim.ultimateupgrades.resistancepanel").Patch(AccessTools.Method(type, "FillResists"), postfix: new HarmonyMethod(typeof(PathResistancePanel), "Refresh"));
                installed = true;
            }
            catch (Exception error) { failed = true; UnityEngine.Debug.LogWarning("[VUU] Resistance panel compatibility unavailable: " + error.Message); }
        }
        /// <summary>
        /// While this mod owns the resistance maths, each resistance tile shows its totals: the
        /// type's name, the share of damage taken off (as in the Total Resistances tooltip), the
        /// type colour, the term, a weakness flag, and beneath it the player's native degree.
        /// </summary>
        private static void Refresh(object __instance)
        {
            Player player = Player.m_localPlayer;
            if (!StationLimits.Active || ResistanceCompatibility.UsesPointSystem() || !player) return;
            double[] remaining = ResistanceTotals.Current(player, null);
            HitData.DamageModifiers native = player.GetDamageModifiers();
            var defs = (Array)definitions.GetValue(__instance); var list = (System.Collections.IList)tiles.GetValue(__instance);
            for (int i = 0; i < defs.Length && i < list.Count; i++)
            {
                object def = defs.GetValue(i); var type = (HitData.DamageType)damageType.GetValue(def);
                int index = Array.IndexOf(ResistanceStacking.Types, type);
                if (index < 0) continue;
                UnityEngine.ColorUtility.TryParseHtmlString(ResistanceTotals.TypeColor(type), out UnityEngine.Color color);
                set.Invoke(list[i], new object[] { Localization.instance.Localize((string)token.GetValue(def)), ResistanceTotals.Percent(remaining[index]), color, term.GetValue(def), remaining[index] > 1 });
                sub.Invoke(list[i], new object[] { Localization.instance.Localize("$inventory_" + native.GetModifier(type).ToString().ToLowerInvariant()) });
            }
        }
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Discover
        {
            [HarmonyPostfix] private static void Postfix() { Install(); }
        }
    }
}
