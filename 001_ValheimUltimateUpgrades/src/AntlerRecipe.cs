using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static partial class AntlerRecipe
    {
        /// <summary>
        /// Keeps the antler pickaxe's upgrades at the workbench where it is made: when its recipe
        /// asks for the workbench, requirements that only an upgrader station takes are dropped, so
        /// every quality level can be reached there.
        /// </summary>
        internal static void Apply(ObjectDB db)
        {
            if (!db || db.m_recipes == null) return;
            foreach (Recipe recipe in db.m_recipes.Where(Workbench))
                if (recipe.m_item && recipe.m_item.name == "PickaxeAntler" && RequestedWorkbench(Station(recipe)) && recipe.m_resources.Any(UpgraderResource))
                    recipe.m_resources = recipe.m_resources.Where(x => !UpgraderResource(x)).ToArray();
        }

        /// <summary>
        /// Extra pierce growth for "PickaxeAntler", added only while its own per-level pierce is
        /// not positive. Example: quality 4 with multiplier 1.5 gives 3 × 3 × 1.5 = 13.5.
        /// </summary>
        internal static float DamageBonus(ItemDrop.ItemData item, int quality, float multiplier)
        {
            if (item == null || item.m_shared == null ||
                ProtectionIdols.Prefab(item) != "PickaxeAntler" ||
                item.m_shared.m_damagesPerLevel.m_pierce > 0f) return 0f;
            // NaN, infinite, zero or negative multipliers add nothing.
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) ||
                multiplier <= 0f) return 0f;
            // Quality is capped at 100, and quality below 2 adds nothing.
            return 3f * System.Math.Max(0, System.Math.Min(100, quality) - 1) * multiplier;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        private static class DamageGrowth
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, int __0,
                ref HitData.DamageTypes __result)
            {
                // __0 is the quality argument of GetDamage. A zero bonus leaves the result
                // unchanged.
                __result.m_pierce += DamageBonus(__instance, __0,
                    StationLimits.AntlerDamageMultiplier());
            }
        }
    }
}
