/*
 * Works out the damage reduction that is left for the local player on each damage type and shows
 * it in item tooltips. A last-priority postfix on ItemData.GetTooltip appends Describe's section:
 * a "Total Resistances" heading and one coloured percentage line per type. Current builds the
 * values by multiplying the native modifier, the stacking correction, the rune reduction and, when
 * asked, a shield's or weapon's blocking modifiers. GroupRows and MoveToDefense reach into another
 * tooltip's row objects by reflection, using fields such as Rows, Label, Value, Indent, Head,
 * Split and Card. They find that heading with its eight rows, indent and recolour the rows, and
 * move the block under a given defense heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class ResistanceTotals
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            // Running last means the section follows text added by other postfixes. __0 is the
            // item and __1 is the quality.
            [HarmonyPriority(Priority.Last), HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
            {
                __result += Describe(__0, __1, Player.m_localPlayer);
            }
        }

        /// <summary>
        /// The default case covers Blunt and any type not listed.
        /// </summary>
        internal static string TypeColor(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Fire: return "#FF9B38"; case HitData.DamageType.Frost: return "#70D8FF";
                case HitData.DamageType.Lightning: return "#FFE14A"; case HitData.DamageType.Poison: return "#73E560";
                case HitData.DamageType.Pierce: return "#FF8FCB"; case HitData.DamageType.Slash: return "#FF5555";
                case HitData.DamageType.Spirit: return "#FFFFFF"; default: return "#538FFF";
            }
        }
        /// <summary>
        /// Removes everything between angle brackets, so "&lt;color=#FFF&gt;Fire&lt;/color&gt;:" is
        /// compared as "Fire:". Null becomes empty.
        /// </summary>
        private static string Plain(string text) { return Regex.Replace(text ?? "", "<[^>]+>", ""); }
        private static void SetColor(object row, string field, string hex)
        {
            // A row type without this field is skipped quietly.
            var f = row.GetType().GetField(field);
            if (f == null) return;
            // The hex text must be in "#RRGGBB" form. "#FF0000" gives Color(1, 0, 0, 1), and alpha
            // is always 1.
            int v = int.Parse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            f.SetValue(row, new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f));
        }
        /// <summary>
        /// Returns the share of damage that remains. Immunity gives 0, weaknesses give more than 1,
        /// and resistances come from ResistanceStacking.Factor.
        /// </summary>
        internal static double NativeFactor(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return 0.0;
                case HitData.DamageModifier.SlightlyWeak: return 1.25;
                case HitData.DamageModifier.Weak: return 1.5;
                case HitData.DamageModifier.VeryWeak: return 2.0;
                default: return ResistanceStacking.Factor(modifier);
            }
        }
        internal static string Percent(double remaining)
        {
            // Example: remaining 0.375 becomes 62.5, which rounds to "63%". Remaining 1.5 becomes
            // "-50%".
            double mitigation = (1.0 - remaining) * 100.0;
            mitigation = Math.Round(mitigation, 0, MidpointRounding.AwayFromZero);
            // Any damage still taken caps the figure at 99, so 0.004 shows "99%" and only 0 shows
            // "100%".
            if (remaining > 0.0 && mitigation >= 100.0) mitigation = 99.0;
            return mitigation.ToString("0", CultureInfo.InvariantCulture) + "%";
        }
        internal static double[] Current(Player player, List<HitData.DamageModPair> shield)
        {
            // A compatibility handler can supply the whole array. Otherwise the array is built
            // here in the order of ResistanceStacking.Types.
            if (ResistanceCompatibility.Remaining(player, shield, out var compatRemaining)) return compatRemaining;
            var result = new double[ResistanceStacking.Types.Length];
            var runeRemaining = RuneResistance.Remaining(player);
            var stack = ResistanceStacking.Gather(player);
            var native = player.GetDamageModifiers();
            // shieldMods starts empty and takes the shield list only when one is passed.
            var shieldMods = new HitData.DamageModifiers(); if (shield != null) shieldMods.Apply(shield);
            for (int i = 0; i < result.Length; i++)
            {
                var type = ResistanceStacking.Types[i]; var modifier = native.GetModifier(type);
                // Example: native Resistant with a stack Product of 0.375 gives 0.5 × 0.75, then
                // times the rune share for that type.
                result[i] = NativeFactor(modifier) * stack.Correction(i, modifier) * runeRemaining[i];
                // The shield's modifier for the type, weaknesses included, multiplies in only when
                // a shield list was given.
                if (shield != null) result[i] *= NativeFactor(shieldMods.GetModifier(type));
            }
            return result;
        }
        internal static string Describe(ItemDrop.ItemData item, int quality, Player player)
        {
            if (!StationLimits.Active || item == null || item.m_shared == null) return "";
            // A belt's tooltip resistances are used when that feature is on. Otherwise the item's
            // blocking modifiers from ProtectionIdols are used.
            var direct = Megingjord.Enabled && Megingjord.IsBelt(item) ? Megingjord.TooltipResists(item, quality) : ProtectionIdols.BlockingModifiers(item);
            var effect = item.m_shared.m_equipStatusEffect as SE_Stats;
            var sources = direct.Concat(effect != null ? effect.m_mods : new List<HitData.DamageModPair>());
            // The section appears only when some source lowers or nullifies a damage type. Once it
            // appears, all eight types are listed.
            var totals = sources.Where(x => ResistanceStacking.Factor(x.m_modifier) < 1.0 || x.m_modifier == HitData.DamageModifier.Immune).Select(x => x.m_type).Distinct().ToList();
            if (totals.Count == 0) return "";
            // Weapons and shields that are neither armor nor belts pass their direct modifiers to
            // Current as the shield list.
            bool usesIdol = !ProtectionIdols.Armor(item) && !Megingjord.IsBelt(item) && (ProtectionIdols.Weapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            var final = player ? Current(player, usesIdol ? direct : null) : null;
            var builder = new StringBuilder("\n\n");
            builder.Append(BattleElement.Local("Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори"));
            // No section is returned when there is no local player.
            if (!player) return "";
            foreach (var type in ResistanceStacking.Types)
            {
                int index = Array.IndexOf(ResistanceStacking.Types, type);
                if (index < 0) continue;
                double remaining = final[index];
                // Type names come from the game's $inventory_ keys and fall back to the enum name.
                // GroupRows and MoveToDefense compare row labels against these same strings.
                string name = Localization.instance != null ? Localization.instance.Localize("$inventory_" + type.ToString().ToLowerInvariant()) : type.ToString();
                builder.Append("\n<color=").Append(TypeColor(type)).Append(">").Append(name)
                    .Append("</color>: <color=#73E560>").Append(Percent(remaining)).Append("</color>");
            }
            return builder.ToString();
        }
        internal static void GroupRows(object tip)
        {
            if (tip == null) return;
            var rowsField = tip.GetType().GetField("Rows");
            // Nothing happens unless Rows exists and holds an IList.
            if (rowsField == null || !(rowsField.GetValue(tip) is System.Collections.IList rows)) return;
            string expectedTitle = BattleElement.Local("Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори");
            // The bound i + 8 < Count makes sure the eight rows after a heading exist before they
            // are read.
            for (int i = 0; i + ResistanceStacking.Types.Length < rows.Count; i++)
            {
                var title = rows[i]; if (title == null) continue;
                var rowType = title.GetType();
                var label = rowType.GetField("Label"); var value = rowType.GetField("Value"); var indent = rowType.GetField("Indent");
                // The heading must match the localized title exactly. Its label is not stripped of
                // tags the way the child labels are.
                if (label == null || value == null || indent == null || (string)label.GetValue(title) != expectedTitle) continue;
                bool matches = true;
                for (int j = 0; j < ResistanceStacking.Types.Length; j++)
                {
                    var child = rows[i + 1 + j]; if (child == null || child.GetType() != rowType) { matches = false; break; }
                    string expected = ResistanceStacking.Types[j].ToString(); if (Localization.instance != null) expected = Localization.instance.Localize("$inventory_" + expected.ToLowerInvariant());
                    var childLabel = label.GetValue(child) as string; var childValue = value.GetValue(child) as string;
                    // Each child label, with tags and a trailing colon removed, must equal that
                    // type's localized name, and its value must contain "%". Otherwise the
                    // candidate block is skipped.
                    if (childLabel == null || Plain(childLabel).TrimEnd(':').Trim() != expected || string.IsNullOrEmpty(childValue) || !childValue.Contains("%")) { matches = false; break; }
                }
                if (!matches) continue;
                for (int j = 1; j <= ResistanceStacking.Types.Length; j++)
                {
                    // The row is written back because, when rows are structs, the IList indexer
                    // returns a boxed copy, and only writing it back makes the field changes
                    // stick.
                    var child = rows[i + j]; indent.SetValue(child, true); SetColor(child, "LabelColor", TypeColor(ResistanceStacking.Types[j - 1])); SetColor(child, "ValueColor", "#73E560"); rows[i + j] = child;
                }
                // Together with the loop's i++, this carries on after the heading and its eight
                // rows.
                i += ResistanceStacking.Types.Length;
            }
        }
        internal static void MoveToDefense(object tip, string defense)
        {
            if (tip == null || string.IsNullOrEmpty(defense)) return;
            var rowsField = tip.GetType().GetField("Rows");
            var splitField = tip.GetType().GetField("Split");
            if (!(rowsField?.GetValue(tip) is System.Collections.IList rows)) return;
            // total ends on the last matching heading. anchor ends on the last Head row whose
            // label matches defense, ignoring case.
            int total = -1; int anchor = -1;
            string expectedTitle = BattleElement.Local("Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори");
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i]; if (row == null) continue;
                var label = row.GetType().GetField("Label"); var head = row.GetType().GetField("Head");
                if (label == null) continue;
                string text = Plain(label.GetValue(row) as string).Trim();
                if (text == expectedTitle) total = i;
                if (head != null && (bool)head.GetValue(row) && string.Equals(text, defense, StringComparison.OrdinalIgnoreCase)) anchor = i;
            }
            // Needs the heading, the defense row, and eight rows after the heading.
            if (total < 0 || anchor < 0 || total + ResistanceStacking.Types.Length >= rows.Count) return;
            for (int j = 0; j < ResistanceStacking.Types.Length; j++)
            {
                var child = rows[total + 1 + j]; var label = child.GetType().GetField("Label"); var value = child.GetType().GetField("Value");
                string expected = Localization.instance.Localize("$inventory_" + ResistanceStacking.Types[j].ToString().ToLowerInvariant());
                if (label == null || value == null) return;
                string actualLabel = Plain(label.GetValue(child) as string).TrimEnd(':').Trim();
                if (actualLabel != expected || !(Plain(value.GetValue(child) as string).Contains("%"))) return;
            }
            // A missing Split field counts as 0, which the final step treats as no split.
            int split = splitField == null ? 0 : (int)splitField.GetValue(tip);
            int end = rows.Count;
            // end is the first row after anchor that is the totals heading, another Head row, or
            // the split point when it lies after anchor. If there is none, end is the end of the
            // list.
            for (int i = anchor + 1; i < rows.Count; i++)
            {
                if (i == total) { end = i; break; }
                var head = rows[i].GetType().GetField("Head");
                if (head != null && (bool)head.GetValue(rows[i]) || (split > anchor && i == split)) { end = i; break; }
            }
            // If end equals total, the block already follows the defense section directly.
            if (end == total) return;
            var block = new object[ResistanceStacking.Types.Length + 1];
            for (int i = 0; i < block.Length; i++) block[i] = rows[total + i];
            // Removing at total nine times takes the heading and its rows in order. split drops by
            // one for each removed row that lay before it.
            for (int i = 0; i < block.Length; i++) { if (total < split) split--; rows.RemoveAt(total); }
            // Example: with total 3 and end 20, removing nine rows moves the insertion point to
            // 11.
            if (end > total) end -= block.Length;
            for (int i = 0; i < block.Length; i++)
            {
                // Card is cleared on each moved row before the row is inserted.
                var card = block[i].GetType().GetField("Card"); if (card != null) card.SetValue(block[i], null);
                rows.Insert(end + i, block[i]);
            }
            // Inserting at or before the split point moves it along by the nine inserted rows.
            if (split > 0 && end <= split) split += block.Length;
            if (splitField != null) splitField.SetValue(tip, split);
        }
    }
}
