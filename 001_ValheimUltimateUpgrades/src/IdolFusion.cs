using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static partial class IdolFusion
    {
        private static bool committing;
        /// <summary>
        /// This is one more than the failure percent divided by ten. For example, tier 0 (90%
        /// success) needs 2, and tier 7 (20%) needs 9.
        /// </summary>
        internal static int Required(int tier) { return tier < 0 || tier >= 8 ? 0 : 1 + (100 - IdolChance.Percent(tier)) / 10; }
        internal static bool Station(CraftingStation station) { return station && station.m_upgrader; }
        internal static string BaseId(int tier, bool battle) { return battle ? BattleIdols.Idol(tier) : ProtectionRules.Idol(tier); }
        internal static bool Available() { return ProtectionIdols.AtForge() && Station(Player.m_localPlayer.GetCurrentCraftingStation()) && !ProtectionIdols.Busy(); }
        internal static int Total(Inventory inv, int tier) { return Count(inv, tier, false) + Count(inv, tier, true); }
        internal static List<KeyValuePair<ItemDrop.ItemData, int>> Plan(Inventory inv, int tier)
        {
            var parts = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            var need = Required(tier);
            foreach (var item in inv.GetAllItems())
            {
                // Need starts at zero for an invalid tier, so nothing is planned. The list may add
                // up to less than Required when stock runs short.
                if (need == 0) break;
                var prefab = ProtectionIdols.Prefab(item);
                // Found idols of the tier from either family count toward the fusion; crafted
                // variants do not.
                if (item.m_stack <= 0 || (prefab != BaseId(tier, false) && prefab != BaseId(tier, true))) continue;
                var taken = Math.Min(need, item.m_stack);
                parts.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, taken));
                need -= taken;
            }
            return parts;
        }
        internal static bool Combine(int tier, out string message) { return Combine(tier, () => UnityEngine.Random.value, out message); }
        internal static int BattlePercent(int protection, int battle)
        {
            if (battle <= 0) return 0;
            if (protection <= 0) return 100;
            // The result is clamped to 10 to 90. Equal counts give 50%, and each extra battle idol
            // shifts it by 10. For example, 3 battle against 1 protection gives 70%.
            return Math.Max(10, Math.Min(90, 50 + 10 * (battle - protection)));
        }
    }
}
