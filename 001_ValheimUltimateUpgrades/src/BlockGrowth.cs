/*
 * Replaces the block power the game computes for an item with one that grows by a configured
 * percentage per quality level, rounded to whole numbers. A Harmony postfix on GetBaseBlockPower
 * passes the game's result into Value, which returns it unchanged when the feature is off or the
 * item is not eligible. Value stores the base quality, base power and percent in the item's custom
 * data, so later calls compound from that stored base even after the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
namespace ValheimUltimateUpgrades;
internal static class BlockGrowth
{
    internal const string Key = "local.valheim.ultimateupgrades.blockgrowth.v1";
    internal static ConfigEntry<float> Percent;
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Rounds halves away from zero, so 2.5 becomes 3 rather than 2.
    /// </summary>
    internal static float Whole(float value) => (float)Math.Round(value, 0, MidpointRounding.AwayFromZero);
    private static float LegacyScale(float value, int levels, float percent)
    {
        var scaled = value * Math.Pow(1D + Math.Max(0F, percent) / 100D, Math.Max(0, levels));
        // A NaN or negative result falls back to the input; an overflow is capped at
        // float.MaxValue.
        return !double.IsNaN(scaled) && scaled >= 0D ? (float)Math.Min(float.MaxValue, scaled) : value;
    }
    internal static float Scale(float value, int levels, float percent)
    {
        value = Whole(value);
        // Rounding after every level gives a different result than rounding once: 10 at 15% for
        // two levels becomes 11.5→12, then 13.8→14.
        for (var index = 0; index < Math.Max(0, levels); index++) value = Whole(LegacyScale(value, 1, percent));
        return value;
    }
    internal static float Native(ItemDrop.ItemData item, int quality) =>
        item.m_shared.m_blockPower + Math.Max(0, quality - 1) * item.m_shared.m_blockPowerPerLevel;
    internal static float Value(ItemDrop.ItemData item, int quality, float native)
    {
        if (item == null || item.m_shared == null || Percent == null || Enabled == null ||
            !Enabled.Value || !ProtectionIdols.Eligible(item) ||
            item.m_shared.m_blockPower <= 0F || item.m_shared.m_deflectionForce <= 0F) return native;
        var culture = CultureInfo.InvariantCulture;
        var configured = Percent.Value;
        if (float.IsNaN(configured) || float.IsInfinity(configured)) return native;
        item.m_customData ??= new Dictionary<string, string>();
        var baseQuality = Math.Max(1, item.m_quality);
        var baseValue = Native(item, baseQuality);
        var basePercent = configured;
        var valid = false;
        var whole = false;
        if (item.m_customData.TryGetValue(Key, out var stored))
        {
            var parts = stored.Split('|');
            // Three parts form an unrounded record; a fourth part "whole1" marks one scaled with
            // per-level rounding. A malformed record is ignored, and the item's current quality
            // becomes the base.
            if ((parts.Length == 3 || (parts.Length == 4 && parts[3] == "whole1")) &&
                int.TryParse(parts[0], out var parsedQuality) && parsedQuality >= 1 && parsedQuality <= 100 &&
                float.TryParse(parts[1], NumberStyles.Float, culture, out var parsedBase) && parsedBase >= 0F && !float.IsInfinity(parsedBase) &&
                float.TryParse(parts[2], NumberStyles.Float, culture, out var parsedPercent) && parsedPercent >= 0F && parsedPercent <= 100F)
            {
                baseQuality = parsedQuality; baseValue = parsedBase; basePercent = parsedPercent; valid = true; whole = parts.Length == 4;
            }
        }
        // Brings the stored base up to the current quality using the old percent, or linear
        // per-level steps if that percent was zero, then saves it with the current percent.
        if (!valid || !whole || basePercent != configured)
        {
            var levels = item.m_quality - baseQuality;
            baseValue = valid
                ? basePercent > 0F ? whole ? Scale(baseValue, levels, basePercent) : LegacyScale(baseValue, levels, basePercent)
                    : baseValue + Math.Max(0, levels) * item.m_shared.m_blockPowerPerLevel
                : baseValue;
            baseValue = Whole(baseValue);
            baseQuality = Math.Max(1, item.m_quality);
            item.m_customData[Key] = baseQuality + "|" + baseValue.ToString("R", culture) + "|" + configured.ToString("R", culture) + "|whole1";
        }
        // Qualities below the stored base fall back to the rounded native value.
        if (quality < baseQuality) return Whole(native);
        // A percent of zero or less adds the game's per-level block power linearly.
        return !(configured > 0F) ? Whole(baseValue + Math.Max(0, quality - baseQuality) * item.m_shared.m_blockPowerPerLevel) : Scale(baseValue, quality - baseQuality, configured);
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
    private static class BaseBlockPatch
    {
        /// <summary>
        /// The __0 parameter receives the quality argument of GetBaseBlockPower.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop.ItemData __instance, int __0, ref float __result) =>
            __result = Value(__instance, __0, __result);
    }
}
