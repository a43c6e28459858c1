/*
 * Fixed tables for eight protection tiers, indexed in parallel by tier 0 to 7. They hold slot
 * layouts, display names, idol item names, station ids, station levels and material labels, plus
 * the six damage type names that choices index into. Valid and Encode turn a tier and a list of
 * type indices into a version 2 string of the form version|tier|names. Decode reads both version 1
 * and version 2 strings back, and picks the slot layout by that version.
 */
using System;
using System.Linq;

namespace ValheimUltimateUpgrades
{
    internal static class ProtectionRules
    {
        internal const string Key = "local.valheim.ultimateupgrades.protection.v1";
        internal static readonly string[] Types = { "Slashing", "Piercing", "Blunt", "Fire", "Frost", "Lightning" };
        internal static readonly string[] TypeLabels = { "Slashing / Рубящее", "Piercing / Колющее", "Blunt / Дробящее", "Fire / Огонь", "Frost / Холод", "Lightning / Молния" };
        /// <summary>
        /// Version 1 layouts; the length of a layout is the number of names that a version 1 string
        /// must carry for that tier.
        /// </summary>
        internal static readonly int[][] LegacySlots = {
            new[] { 0,1,2,3,4,5 },
            new[] { 0,1,2,3,4,5 },
            new[] { 0,2 },
            new[] { 0,1,2,3,4,5,0,3 },
            new[] { 0,1,2,3,4,5,0,4 },
            new[] { 0,1,2,3,4,5,0,5 },
            new[] { 0,1,2,3,4,5,1,3 },
            new[] { 0,1,2,3,4,5,1,4 } };
        /// <summary>
        /// Version 2 layouts; Valid requires choices of exactly this length, so tier 0 takes two
        /// distinct types and tier 3 takes five.
        /// </summary>
        internal static readonly int[][] Slots = {
            new[] { 0,4 },
            new[] { 1,5 },
            new[] { 0,1,2 },
            new[] { 0,1,2,0,3 },
            new[] { 0,1,2,0,4 },
            new[] { 0,1,2,0,5 },
            new[] { 0,1,2,1,3 },
            new[] { 0,1,2,1,4 } };
        internal static readonly string[] Names = {
            "Tin/Copper (Олово/Медь)", "Bronze/Iron (Бронза/Железо)", "Leather/Iron (Кожа/Железо)",
            "Coal/Silver (Уголь/Серебро)", "Coal/Silver (Уголь/Серебро)",
            "Coal/Silver (Уголь/Серебро)", "Wolf/Flametal (Волк/Пламенный металл)",
            "Wolf/Flametal (Волк/Пламенный металл)" };
        /// <summary>
        /// Builds the idol item name for a tier; for example, tier 3 gives Upgrader3Armor.
        /// </summary>
        internal static string Idol(int tier) { return "Upgrader" + tier + "Armor"; }
        /// <summary>
        /// 1 and 7 have their own labels; every other value is labelled Strong.
        /// </summary>
        internal static string Degree(int n) { return n == 1 ? "Resistant (Обычное)" : n == 7 ? "Slight (Лёгкое)" : "Strong (Сильное)"; }
        internal static readonly string[] Stations = {
            "piece_magetable", "piece_magetable", "piece_magetable",
            "forge", "blackforge", "blackforge", "forge", "blackforge" };
        internal static readonly int[] Levels = { 3, 3, 3, 6, 6, 6, 6, 6 };
        internal static readonly string[][] Materials = {
            new[] { "Tin (Олово)", "Copper (Медь)" },
            new[] { "Bronze (Бронза)", "Iron (Железо)" },
            new[] { "Leather Scraps (Кожаные лоскуты)", "Iron (Железо)" },
            new[] { "Coal (Уголь)", "Silver (Серебро)" },
            new[] { "Coal (Уголь)", "Silver (Серебро)" },
            new[] { "Coal (Уголь)", "Silver (Серебро)" },
            new[] { "Wolf Fang (Волчий клык)", "Flametal (Пламенный металл)" },
            new[] { "Wolf Fang (Волчий клык)", "Flametal (Пламенный металл)" } };
        /// <summary>
        /// True only when the tier is 0 to 7, the list is as long as that tier's version 2 layout,
        /// every index names one of the six types, and no index repeats; for tier 0, {0,4} passes
        /// and {0,0} fails.
        /// </summary>
        internal static bool Valid(int tier, int[] choices) {
            if (tier < 0 || tier >= 8 || choices == null || choices.Length != Slots[tier].Length) return false;
            if (!choices.All(x => x >= 0 && x < Types.Length)) return false;
            return choices.Distinct().Count() == choices.Length;
        }
        internal static string Encode(int tier, int[] choices) {
            if (!Valid(tier, choices)) throw new ArgumentException("Invalid resistance selection");
            // Writes type names, not indices; tier 3 with {0,1,2,3,4} becomes
            // 2|3|Slashing,Piercing,Blunt,Fire,Frost.
            return "2|" + tier + "|" + string.Join(",", choices.Select(x => Types[x]).ToArray());
        }
        /// <summary>
        /// Overload for callers that do not need the degrees.
        /// </summary>
        internal static bool Decode(string text, out int tier, out int[] choices) { int[] d; return Decode(text, out tier, out choices, out d); }
        internal static bool Decode(string text, out int tier, out int[] choices, out int[] degrees) {
            tier = -1; choices = null; degrees = null;
            if (string.IsNullOrEmpty(text) || text.Length > 160) return false;
            string[] p = text.Split('|');
            // Only exactly three parts, a version of 1 or 2, and a tier of 0 to 7 pass. On any
            // false return, tier and choices may already hold partly parsed values, so only the
            // return value marks success.
            if (p.Length != 3 || (p[0] != "1" && p[0] != "2") || !int.TryParse(p[1], out tier) || tier < 0 || tier >= 8) return false;
            // An unknown type name maps to -1 and is rejected below.
            choices = p[2].Split(',').Select(x => Array.IndexOf(Types, x)).ToArray();
            // The leading version number picks the layout, so both "1" and "2" strings decode. An
            // eight-slot version 1 layout names all six types, so its last two slots repeat types.
            int[] expected = p[0] == "1" ? LegacySlots[tier] : Slots[tier];
            // For layouts of up to six slots, the distinct check forbids any repeated type.
            if (choices.Length != expected.Length || choices.Any(x => x < 0) || choices.Distinct().Count() != Math.Min(choices.Length, Types.Length)) return false;
            // The degrees array is a copy of the chosen layout, so callers cannot change the
            // shared table through it.
            degrees = (int[])expected.Clone(); return true;
        }
    }
}
