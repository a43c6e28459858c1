/*
 * Gives the local player's melee axe and pickaxe hits a quality-based chance to destroy the whole
 * struck tree, log or ore vein in one strike, and appends that chance to item tooltips. Harmony
 * prefixes on the tree, log and both rock damage methods call into this class. Eligible screens
 * each hit, HarvestCompatibility.Roll decides the proc, and Lethal builds a copy carrying
 * overwhelming chop or pickaxe damage. Trees and logs receive the replaced hit in their original
 * method, while veins are broken by one damage RPC per active hit area, skipping the original.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class HarvestMaster
    {
        /// <summary>
        /// Builds the oversized coloured rich-text banner for a proc: red with the diamond headline
        /// for mining, green with the precision headline otherwise, each localized through
        /// BattleElement.Local.
        /// </summary>
        internal static string ProcText(bool mining)
        {
            string headline = mining ? BattleElement.Local("Diamond Strike!", "Алмазное Попадание!", "Діамантове Влучання!") : BattleElement.Local("Precision Strike!", "Ювелирный Удар!", "Ювелірний Удар!");
            return "<size=275%><color=" + (mining ? "#B83B50" : "#73E560") + "><b>" + headline + "</b></color></size>";
        }

        /// <summary>
        /// Quality is clamped to 0..50 and doubled into a percent: quality 3 gives 6, quality 60
        /// clamps to 50 and gives 100, and a negative quality gives 0.
        /// </summary>
        internal static int Chance(int quality) => Math.Min(50, Math.Max(0, quality)) * 2;

        internal static bool Roll(int quality, float roll)
        {
            int chance = Chance(quality);
            // A chance of 100 succeeds for any roll and 0 never succeeds; otherwise, for example,
            // chance 6 succeeds only when roll is below 0.06.
            return chance == 100 || chance > 0 && roll < chance / 100f;
        }

        internal static bool Eligible(HitData hit, int tier, bool mining)
        {
            // Requires active StationLimits, a non-ranged hit by the local player, a tool tier at
            // least the target's minimum, the matching skill (Pickaxes, or Axes/WoodCutting),
            // positive matching damage, and an item level of at least 1.
            if (StationLimits.Active && hit != null && hit.GetAttacker() != null && hit.GetAttacker() == Player.m_localPlayer && !hit.m_ranged && hit.m_toolTier >= tier && (mining ? hit.m_skill.ToString() == "Pickaxes" : hit.m_skill.ToString() == "Axes" || hit.m_skill.ToString() == "WoodCutting") && (mining ? hit.m_damage.m_pickaxe : hit.m_damage.m_chop) > 0f) return hit.m_itemLevel >= 1;
            return false;
        }

        internal static HitData Lethal(HitData hit, bool mining)
        {
            // Works on a clone so the incoming hit stays untouched. Zero radius keeps the effect
            // on the struck object, and the damage override comes after HarvestCompatibility.Copy
            // so it is the value kept.
            HitData lethal = hit.Clone();
            lethal.m_radius = 0f;
            lethal.m_statusEffectHash = mining ? HarvestFeedback.Mine : HarvestFeedback.Wood;
            HarvestCompatibility.Copy(hit, lethal);
            if (mining) lethal.m_damage.m_pickaxe = 1000000000f; else lethal.m_damage.m_chop = 1000000000f;
            return lethal;
        }

        private static int Tier(object obj) => (int)AccessTools.Field(obj.GetType(), "m_minToolTier").GetValue(obj);

        internal static void Tree(object obj, ref HitData hit)
        {
            // Failed checks leave the ref hit as it was, so the original damage runs normally. On
            // success, the tree or log receives the lethal chop instead.
            if (!Eligible(hit, Tier(obj), false)) return;
            if (!HarvestCompatibility.Roll(hit, false)) return;
            hit = Lethal(hit, false);
        }

        /// <summary>
        /// The result is the prefix's verdict: true lets the original Damage run, and false skips
        /// it because the vein was already broken through RPCs.
        /// </summary>
        internal static bool Vein(Component rock, HitData hit, bool modern)
        {
            if (!Eligible(hit, Tier(rock), true)) return true;
            ZNetView view = AccessTools.Field(rock.GetType(), "m_nview").GetValue(rock) as ZNetView;
            if (!view || !view.IsValid()) return true;
            System.Collections.IEnumerable source = AccessTools.Field(rock.GetType(), "m_hitAreas").GetValue(rock) as System.Collections.IEnumerable;
            if (source == null) return true;
            List<Collider> colliders = new List<Collider>();
            int hitIndex = -1;
            foreach (object area in source)
            {
                // MineRock5 areas are objects holding m_collider, while older MineRock areas are
                // colliders themselves. Null entries are still added so list positions match the
                // index sent in each RPC.
                Collider collider = modern ? area == null ? null : AccessTools.Field(area.GetType(), "m_collider").GetValue(area) as Collider : area as Collider;
                if (collider && collider == hit.m_hitCollider) hitIndex = colliders.Count;
                colliders.Add(collider);
            }
            // If the struck collider is not among the areas, or the roll fails, the normal damage
            // proceeds.
            if (hitIndex < 0 || !HarvestCompatibility.Roll(hit, true)) return true;
            bool first = false;
            for (int step = 0; step < colliders.Count; step++)
            {
                // The struck area is visited first, then the rest in their original order: with
                // hitIndex 2 and four areas, steps 0..3 map to indices 2, 0, 1, 3.
                int index = step == 0 ? hitIndex : step <= hitIndex ? step - 1 : step;
                Collider collider = colliders[index];
                if (!collider || !collider.gameObject.activeInHierarchy) continue;
                if (!view || !view.IsValid()) break;
                HitData impact = Lethal(hit, true);
                // Only the first impact uses mining feedback at the real hit point. Later impacts
                // are silent and aimed at their collider's center.
                impact.m_statusEffectHash = first ? HarvestFeedback.Silent : HarvestFeedback.Mine;
                impact.m_hitCollider = collider;
                impact.m_point = first ? collider.bounds.center : hit.m_point;
                view.InvokeRPC(modern ? "RPC_Damage" : "Hit", impact, index);
                first = true;
            }
            return false;
        }

        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            // Tooltip text appears only for non-stacking items that are not destroyed when broken.
            // The skill check accepts Pickaxes and Axes only, and a zero chance adds nothing.
            if (!StationLimits.Active || item == null || item.m_shared == null || item.m_shared.m_maxStackSize != 1 || item.m_shared.m_destroyBroken) return "";
            string skill = item.m_shared.m_skillType.ToString();
            bool mining = skill == "Pickaxes";
            if (!mining && skill != "Axes") return "";
            int chance = Chance(quality);
            if (chance == 0) return "";
            return "\n\n<color=orange>" + (mining ? BattleElement.Local("Master Miner", "Мастер Шахтёр", "Майстер Шахтар") : BattleElement.Local("Master Lumberjack", "Мастер Лесоруб", "Майстер Лісоруб")) + "</color>\n" + chance + "%" + (mining ? BattleElement.Local(" chance to break the entire struck vein.", " шанс разрушить всю поражённую жилу.", " шанс зруйнувати всю вражену жилу.") : BattleElement.Local(" chance to fell the struck tree or break the struck log.", " шанс срубить поражённое дерево или разрушить поражённое бревно.", " шанс зрубати вражене дерево або зруйнувати вражену колоду.")) + "\n" + BattleElement.Local("Adds to the matching PathOfValheiman one-hit chance, up to 100%.", "Складывается с соответствующим шансом мгновенной добычи PathOfValheiman, максимум 100%.", "Додається до відповідного шансу миттєвого добування PathOfValheiman, максимум 100%.") + "\n" + BattleElement.Local("Required tool tier still applies.", "Требуемый ранг инструмента сохраняется.", "Потрібний ранг інструмента зберігається.");
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of default-priority prefixes. Replacing the ref
        /// HitData means later prefixes and the original see the new hit.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class StandingTree { [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Prefix(TreeBase __instance, ref HitData __0) => Tree(__instance, ref __0); }
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class Log { [HarmonyPriority(Priority.First), HarmonyPrefix] private static void Prefix(TreeLog __instance, ref HitData __0) => Tree(__instance, ref __0); }
        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class OldVein { [HarmonyPrefix, HarmonyPriority(Priority.First)] private static bool Prefix(MineRock __instance, HitData __0) => Vein(__instance, __0, false); }
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static class NewVein { [HarmonyPriority(Priority.First), HarmonyPrefix] private static bool Prefix(MineRock5 __instance, HitData __0) => Vein(__instance, __0, true); }
        /// <summary>
        /// The second GetTooltip argument is the quality passed to Description, and its text is
        /// appended to the existing tooltip.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class Tooltip { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { __result = __result + Description(__0, __1); } }
    }
}
