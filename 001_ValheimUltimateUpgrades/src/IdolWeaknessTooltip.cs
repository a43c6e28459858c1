/*
 * Hides damage-modifier lines in an item's status-effect tooltip for the damage types that the
 * item's protection stamp covers. A Harmony prefix and finalizer on
 * ItemData.GetStatusEffectTooltip record, in a thread-static slot, the item whose tooltip is being
 * built. A prefix on SE_Stats.GetDamageModifiersTooltipString then passes its modifier list
 * through Filter with that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ValheimUltimateUpgrades
{
        internal static partial class IdolWeaknessTooltip
        {
                /// <summary>
                /// Null outside a tooltip build, and Filter then returns the list unchanged;
                /// ThreadStatic keeps builds on different threads apart.
                /// </summary>
                [ThreadStatic] private static ItemDrop.ItemData current;

                /// <summary>
                /// Leaves out the modifiers of every type the item's protection stamp covers, since
                /// the stamp decides those types while the item is worn. Other items pass through.
                /// </summary>
                internal static List<HitData.DamageModPair> Filter(ItemDrop.ItemData item, List<HitData.DamageModPair> list)
                {
                        if (item == null || list == null) return list;
                        var covered = ProtectionIdols.Added(item).Select(x => x.m_type).ToList();
                        // When nothing is covered, the caller's own list comes back. Otherwise a
                        // new list is returned without the covered pairs, so a Fire pair is
                        // dropped when Fire is covered.
                        return covered.Count == 0 ? list : list.Where(x => !covered.Contains(x.m_type)).ToList();
                }

                [HarmonyPatch(typeof(ItemDrop.ItemData), "GetStatusEffectTooltip",
                        new[] { typeof(int), typeof(float) })]
                private static class ItemEffect
                {
                        [HarmonyPrefix]
                        private static void Prefix(ItemDrop.ItemData __instance,
                                out ItemDrop.ItemData __state)
                        {
                                // The previous item is saved here and restored in the finalizer,
                                // so nested tooltip builds unwind correctly; the finalizer runs
                                // even when the original method throws.
                                __state = current;
                                current = __instance;
                        }

                        [HarmonyFinalizer]
                        private static void Finalizer(ItemDrop.ItemData __state) => current = __state;
                }

                [HarmonyPatch(typeof(SE_Stats), "GetDamageModifiersTooltipString")]
                private static class EffectModifiers
                {
                        [HarmonyPrefix]
                        private static void Prefix(ref List<HitData.DamageModPair> __0)
                        {
                                __0 = Filter(current, __0);
                        }
                }
        }
}
