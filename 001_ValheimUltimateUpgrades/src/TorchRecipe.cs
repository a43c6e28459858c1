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
        /// Records each torch's own blunt and fire growth per level the first time its shared data
        /// is seen, before the tuning pass scales it. A torch with no growth of its own keeps the
        /// assumed 1 per level. Example: per-level blunt 2 stays the baseline, so multiplier 1.5
        /// gives 3 per level on every pass.
        /// </summary>
        internal static void Prepare(ObjectDB db)
        {
            if (!db || db.m_items == null) return;
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab && prefab.name == "Torch" ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                HitData.DamageTypes own = drop.m_itemData.m_shared.m_damagesPerLevel;
                baselines.GetValue(drop.m_itemData.m_shared, shared => new Baseline
                    { Blunt = own.m_blunt > 0f ? own.m_blunt : 1f, Fire = own.m_fire > 0f ? own.m_fire : 1f });
            }
        }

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
