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
                new HarmonyLib.Harmony("local.valheim.ultimateupgrades.resistancepanel").Patch(AccessTools.Method(type, "FillResists"), postfix: new HarmonyLib.HarmonyMethod(typeof(PathResistancePanel), "Refresh"));
                installed = true;
            }
            catch (Exception error) { failed = true; UnityEngine.Debug.LogWarning("[VUU] Resistance panel compatibility unavailable: " + error.Message); }
        }
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Discover
        {
            [HarmonyLib.HarmonyPostfix] private static void Postfix() { Install(); }
        }
    }
}
