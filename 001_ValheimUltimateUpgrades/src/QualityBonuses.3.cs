/*
 * Gives equipment a flat bonus that grows with its quality while StationLimits.Active is set.
 * Amount turns quality into the bonus. Helmets, chests and legs add it to armor. Held weapons,
 * tools and shields add it to the skill they train, and also to ElementalMagic when they deal
 * elemental damage. Three Harmony postfixes raise the armor result, raise the skill level passed
 * through SEMan, and append Description to the tooltip. Private Humanoid and SEMan fields are read
 * by reflection to find the hand items and the effect owner.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValheimUltimateUpgrades
{
internal static class QualityBonuses
{
    /// <summary>
    /// Reflection handles for private fields, read on every skill level modification.
    /// </summary>
    private static readonly FieldInfo Left = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    private static readonly FieldInfo Right = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(SEMan), "m_character");

    internal static int Amount(int quality)
    {
        // Clamps to 0..100, then rounds down to a multiple of 5 by integer division: quality 23
        // gives 20, 150 gives 100, and a negative quality gives 0.
        return Math.Max(0, Math.Min(100, quality)) / 5 * 5;
    }

    private static bool Equipment(ItemDrop.ItemData item)
    {
        // Only unstackable items that are not destroyed when broken count as equipment; anything
        // else gets no bonus.
        return item != null && item.m_shared != null
            && item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_destroyBroken;
    }

    internal static int ArmorBonus(ItemDrop.ItemData item, int quality)
    {
        if (!StationLimits.Active || !Equipment(item))
            return 0;
        // Item type is compared by its enum name, so only these three slots get the armor bonus.
        var type = item.m_shared.m_itemType.ToString();
        if (type != "Helmet" && type != "Chest" && type != "Legs")
            return 0;
        return Amount(quality);
    }

    internal static Skills.SkillType ClassSkill(ItemDrop.ItemData item)
    {
        if (!Equipment(item))
            return (Skills.SkillType)0;
        var type = item.m_shared.m_itemType.ToString();
        if (type == "Shield")
            return Skills.SkillType.Blocking;
        if (type != "OneHandedWeapon" && type != "TwoHandedWeapon"
            && type != "TwoHandedWeaponLeft" && type != "Bow" && type != "Tool")
            return (Skills.SkillType)0;
        var skill = item.m_shared.m_skillType;
        // A skill value of 999 is treated as no skill, matching the checks in the skill bonus
        // methods.
        return (int)skill == 999 ? (Skills.SkillType)0 : skill;
    }

    private static bool Positive(float basic, float perLevel, int quality)
    {
        // Damage at a quality is the base plus per-level times (quality - 1), with quality below 1
        // treated as 1: base 0, per-level 5 and quality 3 give 10, which counts as positive.
        return basic + perLevel * Math.Max(0, quality - 1) > 0f;
    }

    internal static bool HasElementalDamage(ItemDrop.ItemData item, int quality)
    {
        if (!Equipment(item) || ClassSkill(item) == 0
            || item.m_shared.m_itemType.ToString() == "Shield")
            return false;
        var damage = item.m_shared.m_damages;
        var scaling = item.m_shared.m_damagesPerLevel;
        return Positive(damage.m_fire, scaling.m_fire, quality)
            || Positive(damage.m_frost, scaling.m_frost, quality)
            || Positive(damage.m_lightning, scaling.m_lightning, quality)
            || Positive(damage.m_poison, scaling.m_poison, quality)
            || Positive(damage.m_spirit, scaling.m_spirit, quality);
    }

    internal static int ItemSkillBonus(ItemDrop.ItemData item, Skills.SkillType type)
    {
        if (item == null || type == 0 || (int)type == 999)
            return 0;
        // An elemental weapon also boosts ElementalMagic, judged at the item's own quality.
        var matches = ClassSkill(item) == type
            || type == Skills.SkillType.ElementalMagic && HasElementalDamage(item, item.m_quality);
        return matches ? Amount(item.m_quality) : 0;
    }

    internal static int SkillBonus(Player player, Skills.SkillType type)
    {
        if (!StationLimits.Active || !player || type == 0 || (int)type == 999)
            return 0;
        var left = Left.GetValue(player) as ItemDrop.ItemData;
        var right = Right.GetValue(player) as ItemDrop.ItemData;
        var bonus = ItemSkillBonus(left, type);
        // If one item object fills both hand slots, it is counted once.
        if (!ReferenceEquals(left, right))
            bonus += ItemSkillBonus(right, type);
        return bonus;
    }

    private static string Local(string en, string ru, string uk)
    {
        return L10n.Ukrainian ? uk : L10n.Choose(en, ru);
    }

    internal static string Description(ItemDrop.ItemData item, int quality)
    {
        if (!StationLimits.Active)
            return "";
        var amount = Amount(quality);
        if (amount == 0)
            return "";
        var armor = ArmorBonus(item, quality);
        var skill = ClassSkill(item);
        if (armor == 0 && skill == 0)
            return "";
        var heading = Local("Quality bonus", "Бонус качества", "Бонус якості");
        var mainKey = armor > 0 ? "$item_armor" : "$skill_" + skill.ToString().ToLowerInvariant();
        var explanation = armor > 0
            ? Local("Included in armor above. Active while worn.",
                "Учтено в значении брони. Действует при ношении.",
                "Враховано у значенні броні. Діє під час носіння.")
            : Local("Skill bonus while held.",
                "Бонус к навыку, пока предмет в руках.",
                "Бонус до навички, поки предмет у руках.");
        var value = Localization.instance.Localize(mainKey)
            + ": <color=orange>+" + amount + "</color>";
        // Mirrors ItemSkillBonus: a weapon whose own skill is not ElementalMagic still gets a
        // second line when it deals elemental damage.
        if (armor == 0 && skill != Skills.SkillType.ElementalMagic
            && HasElementalDamage(item, quality))
            value += "\n" + Localization.instance.Localize("$skill_elementalmagic")
                + ": <color=orange>+" + amount + "</color>";
        // The leading blank line separates this block from the tooltip text it is appended to.
        return "\n\n<color=orange>" + heading + "</color>\n" + value + "\n" + explanation;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
    private static class Armor
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __instance, int __0, ref float __result)
        {
            // __0 is the quality argument, so the bonus follows the quality being queried rather
            // than the item's stored quality.
            __result += ArmorBonus(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    private static class Skill
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1)
        {
            // A non-player owner casts to null, and SkillBonus returns 0 for it, so other
            // characters gain nothing.
            __1 += SkillBonus(Owner.GetValue(__instance) as Player, __0);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class Tooltip
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
        {
            __result += Description(__0, __1);
        }
    }
}
}
