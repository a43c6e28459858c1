/*
 * Grants bonuses scaled by an item's quality, rounded down to steps of five and capped at 100.
 * Body armour adds that amount to its armour value. A held shield, weapon, bow or tool adds it to
 * its own skill, and also to elemental magic when it deals elemental damage. Harmony postfixes add
 * the armour bonus to GetArmor, add the sum from both hands to the value passing through
 * SEMan.ModifySkillLevel, and append a localised explanation to item tooltips. All bonuses are
 * zero while StationLimits.Active is false.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class QualityBonuses
    {
        internal static int Amount(int quality)
        {
            // Clamps to 0..100 and then floors to a multiple of 5: quality 3 gives 0, 12 gives 10,
            // 250 gives 100 and -4 gives 0.
            return Math.Max(0, Math.Min(100, quality)) / 5 * 5;
        }

        /// <summary>
        /// Only unstackable items that are not destroyed when broken count as equipment, so
        /// stackable items never get a bonus.
        /// </summary>
        private static bool Equipment(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_destroyBroken;
        }

        internal static int ArmorBonus(ItemDrop.ItemData item, int quality)
        {
            if (!StationLimits.Active || !Equipment(item)) return 0;
            string type = item.m_shared.m_itemType.ToString();
            return type == "Helmet" || type == "Chest" || type == "Legs" ?
                Amount(quality) : 0;
        }

        /// <summary>
        /// Maps a shield to Blocking and a weapon, bow or tool to its own skill type; every other
        /// item, and a skill of All, maps to None.
        /// </summary>
        internal static Skills.SkillType ClassSkill(ItemDrop.ItemData item)
        {
            if (!Equipment(item)) return Skills.SkillType.None;
            string type = item.m_shared.m_itemType.ToString();
            if (type == "Shield") return Skills.SkillType.Blocking;
            if (type != "OneHandedWeapon" && type != "TwoHandedWeapon" &&
                type != "TwoHandedWeaponLeft" && type != "Bow" && type != "Tool")
                return Skills.SkillType.None;
            Skills.SkillType skill = item.m_shared.m_skillType;
            return skill == Skills.SkillType.All ? Skills.SkillType.None : skill;
        }

        private static bool Positive(float basic, float perLevel, int quality)
        {
            // Adds perLevel once for each quality above 1, so quality 0 or 1 uses the base alone.
            // Example: base 0, perLevel 2 and quality 3 give 4, which counts as positive.
            return basic + perLevel * Math.Max(0, quality - 1) > 0f;
        }

        internal static bool HasElementalDamage(ItemDrop.ItemData item, int quality)
        {
            if (!Equipment(item) || ClassSkill(item) == Skills.SkillType.None ||
                item.m_shared.m_itemType.ToString() == "Shield") return false;
            HitData.DamageTypes basic = item.m_shared.m_damages;
            HitData.DamageTypes per = item.m_shared.m_damagesPerLevel;
            return BattleElement.Has(item) ||
                Positive(basic.m_fire, per.m_fire, quality) ||
                Positive(basic.m_frost, per.m_frost, quality) ||
                Positive(basic.m_lightning, per.m_lightning, quality) ||
                Positive(basic.m_poison, per.m_poison, quality) ||
                Positive(basic.m_spirit, per.m_spirit, quality);
        }

        internal static int ItemSkillBonus(ItemDrop.ItemData item, Skills.SkillType type)
        {
            if (item == null || type == Skills.SkillType.None ||
                type == Skills.SkillType.All) return 0;
            // An item matches its own class skill, and also ElementalMagic when it deals elemental
            // damage at its current quality; the amount always comes from the item's own quality.
            bool match = ClassSkill(item) == type ||
                (type == Skills.SkillType.ElementalMagic && HasElementalDamage(item, item.m_quality));
            return match ? Amount(item.m_quality) : 0;
        }

        private static readonly FieldInfo Left =
            AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo Right =
            AccessTools.Field(typeof(Humanoid), "m_rightItem");

        internal static int SkillBonus(Player player, Skills.SkillType type)
        {
            if (!StationLimits.Active || !player ||
                type == Skills.SkillType.None || type == Skills.SkillType.All) return 0;
            ItemDrop.ItemData left = Left.GetValue(player) as ItemDrop.ItemData;
            ItemDrop.ItemData right = Right.GetValue(player) as ItemDrop.ItemData;
            int bonus = ItemSkillBonus(left, type);
            // When both hand slots hold the same item it is counted once, so quality 15 gives 15
            // and not 30.
            if (!ReferenceEquals(left, right)) bonus += ItemSkillBonus(right, type);
            return bonus;
        }

        private static readonly FieldInfo Owner =
            AccessTools.Field(typeof(SEMan), "m_character");

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor),
            new Type[] { typeof(int), typeof(float) })]
        private static class Armor
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, int __0, ref float __result)
            {
                // __0 is the quality passed to GetArmor, so the bonus follows the queried quality
                // rather than the item's stored one.
                __result += QualityBonuses.ArmorBonus(__instance, __0);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
        private static class Skill
        {
            [HarmonyPostfix]
            private static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1)
            {
                // __1 is the skill value modified by reference. The cast yields null for a
                // non-player character, and SkillBonus then returns 0.
                __1 += QualityBonuses.SkillBonus(Owner.GetValue(__instance) as Player, __0);
            }
        }

        private static string Local(string en, string ru, string uk)
        {
            if (L10n.Ukrainian) return uk;
            return L10n.Choose(en, ru);
        }

        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            // Returns an empty string, leaving the tooltip unchanged, unless the mod is active,
            // the quality yields at least 5, and the item has an armour slot or a class skill.
            if (!StationLimits.Active) return "";
            int amount = Amount(quality);
            if (amount == 0) return "";
            int armor = ArmorBonus(item, quality);
            Skills.SkillType skill = ClassSkill(item);
            if (armor == 0 && skill == Skills.SkillType.None) return "";
            string label = Local("Quality bonus", "Бонус качества", "Бонус якості");
            // Armour wins, so a qualifying armour piece never shows a skill line. The skill name
            // comes from WarriorGloryCompatibility when it has one, and otherwise from the game
            // key "$skill_" plus the lower-case skill name.
            string effectKey = armor > 0 ? "$item_armor" : "$skill_" + skill.ToString().ToLowerInvariant();
            string note = armor > 0 ?
                Local("Included in armor above. Active while worn.",
                    "Учтено в значении брони. Действует при ношении.",
                    "Враховано у значенні броні. Діє під час носіння.") :
                Local("Skill bonus while held.", "Бонус к навыку, пока предмет в руках.", "Бонус до навички, поки предмет у руках.");
            string effect = (armor > 0 ? Localization.instance.Localize(effectKey) : WarriorGloryCompatibility.SkillName(skill) ?? Localization.instance.Localize(effectKey)) + ": <color=orange>+" + amount + "</color>";
            // This extra line shows the elemental magic bonus that ItemSkillBonus grants. It is
            // left out when the class skill already is elemental magic, which would repeat it.
            if (armor == 0 && skill != Skills.SkillType.ElementalMagic &&
                HasElementalDamage(item, quality))
                effect += "\n" + Localization.instance.Localize("$skill_elementalmagic") +
                    ": <color=orange>+" + amount + "</color>";
            return "\n\n<color=orange>" + label + "</color>\n" + effect + "\n" + note;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] {
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
                typeof(float), typeof(int), typeof(bool)
            })]
        private static class Tooltip
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
            {
                __result += QualityBonuses.Description(__0, __1);
            }
        }
    }
}
