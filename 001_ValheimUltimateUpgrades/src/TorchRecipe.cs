using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class TorchRecipe
    {
        private sealed class Baseline
        {
            internal float Blunt;
            internal float Fire;
        }

        /// <summary>
        /// Weak keys on SharedData, so an entry goes away with its item data and never keeps it
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData,
            Baseline> baselines = new ConditionalWeakTable<ItemDrop.ItemData.SharedData,
            Baseline>();

        /// <summary>
        /// Delta that turns growth of applied per level into baseline × multiplier per level.
        /// Example: baseline 1, multiplier 2, applied 0.5, quality 4 gives (2 − 0.5) × 3 = 4.5. The
        /// result is negative when applied exceeds the target, and 0 for quality 1 or below.
        /// </summary>
        internal static float Correction(float baseline, float applied, float multiplier,
            int quality)
        {
            return (baseline * multiplier - applied) * System.Math.Max(0, quality - 1);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        private static class DamageGrowth
        {
            /// <summary>
            /// Priority.First runs this before default-priority postfixes on GetDamage, including
            /// the antler one, so they see the corrected result.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ItemDrop.ItemData __instance, int __0,
                ref HitData.DamageTypes __result)
            {
                // Runs only while StationLimits.Active. The antler bonus has no such gate.
                if (!StationLimits.Active || __instance == null || __instance.m_shared == null ||
                    ProtectionIdols.Prefab(__instance) != "Torch") return;
                Baseline baseline;
                // Without a recorded baseline, growth of 1 per level is assumed for both blunt and
                // fire.
                if (!baselines.TryGetValue(__instance.m_shared, out baseline))
                    baseline = new Baseline { Blunt = 1f, Fire = 1f };
                var multiplier = StationLimits.TorchDamageMultiplier();
                __result.m_blunt += Correction(baseline.Blunt,
                    __instance.m_shared.m_damagesPerLevel.m_blunt, multiplier, __0);
                __result.m_fire += Correction(baseline.Fire,
                    __instance.m_shared.m_damagesPerLevel.m_fire, multiplier, __0);
            }
        }
    }
}
