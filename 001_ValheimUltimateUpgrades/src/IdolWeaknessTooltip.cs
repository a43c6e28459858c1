using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimUltimateUpgrades
{
        internal static partial class IdolWeaknessTooltip
        {
                /// <summary>
                /// The item whose tooltip is being built on this thread. It is null outside that
                /// call.
                /// </summary>
                [ThreadStatic] private static ItemDrop.ItemData current;

                [HarmonyPatch(typeof(ItemDrop.ItemData), "GetStatusEffectTooltip",
                        new[] { typeof(int), typeof(float) })]
                private static class ItemEffect
                {
                        [HarmonyPrefix]
                        private static void Prefix(ItemDrop.ItemData __instance,
                                out ItemDrop.ItemData __state)
                        {
                                // The outer item is saved so that a nested tooltip call restores
                                // it afterwards.
                                __state = current;
                                current = __instance;
                        }

                        // A finalizer runs even if the original method throws, so current never
                        // stays pointing at a finished item.
                        [HarmonyFinalizer]
                        private static void Finalizer(ItemDrop.ItemData __state) => current = __state;
                }

                [HarmonyPatch(typeof(SE_Stats), "GetDamageModifiersTooltipString")]
                private static class EffectModifiers
                {
                        [HarmonyPrefix]
                        private static void Prefix(ref List<HitData.DamageModPair> __0)
                        {
                                // Swaps the list the game formats for one filtered against the
                                // item being described.
                                __0 = Filter(current, __0);
                        }
                }
        }
}
