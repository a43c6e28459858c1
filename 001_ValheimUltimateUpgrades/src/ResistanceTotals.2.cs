using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades;

internal static class ResistanceTotals
{
  /// <summary>
  /// Blunt has no case and takes the default color.
  /// </summary>
  internal static string TypeColor(HitData.DamageType type) => type switch
  {
    HitData.DamageType.Slash => "#FF5555", HitData.DamageType.Pierce => "#FF8FCB",
    HitData.DamageType.Fire => "#FF9B38", HitData.DamageType.Frost => "#70D8FF",
    HitData.DamageType.Lightning => "#FFE14A", HitData.DamageType.Poison => "#73E560",
    HitData.DamageType.Spirit => "#FFFFFF", _ => "#538FFF"
  };

  /// <summary>
  /// Strips rich-text tags and treats null as empty, so labels compare by visible text.
  /// </summary>
  private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "");

  /// <summary>
  /// Expects "#RRGGBB". For example, "#FF8FCB" becomes roughly (1, 0.56, 0.80, 1). Rows without the
  /// field are left alone.
  /// </summary>
  private static void SetColor(object row, string field, string hex)
  {
    var info = row.GetType().GetField(field);
    if (info == null) return;
    int value = int.Parse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber,
      System.Globalization.CultureInfo.InvariantCulture);
    info.SetValue(row, new Color(((value >> 16) & 255) / 255f, ((value >> 8) & 255) / 255f,
      (value & 255) / 255f, 1f));
  }

  /// <summary>
  /// This is the share of damage that gets through. Immune gives 0, weaknesses give more than 1,
  /// and resistances use the stacking factors.
  /// </summary>
  internal static double NativeFactor(HitData.DamageModifier modifier) => modifier switch
  {
    HitData.DamageModifier.Immune => 0, HitData.DamageModifier.Ignore => 0,
    HitData.DamageModifier.SlightlyWeak => 1.25, HitData.DamageModifier.Weak => 1.5,
    HitData.DamageModifier.VeryWeak => 2, _ => ResistanceStacking.Factor(modifier)
  };

  /// <summary>
  /// A remaining share of 0.25 prints "75%", and 1.5 prints "-50%". Any nonzero share that rounds
  /// to 100 is shown as 99, so "100%" means full immunity only.
  /// </summary>
  internal static string Percent(double remaining)
  {
    double value = (1 - remaining) * 100.0;
    value = Math.Round(value, 0, MidpointRounding.AwayFromZero);
    if (remaining > 0 && value >= 100) value = 99;
    return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
  }

  /// <summary>
  /// Returns an empty string unless the item grants at least one resistance or immunity. Items that
  /// carry only weaknesses add no block.
  /// </summary>
  internal static string Describe(ItemDrop.ItemData item, int quality, Player player)
  {
    if (!StationLimits.Active || item == null || item.m_shared == null) return "";
    var beltModifiers = Megingjord.Enabled && Megingjord.IsBelt(item)
      ? Megingjord.TooltipResists(item, quality) : ProtectionIdols.BlockingModifiers(item);
    var effect = item.m_shared.m_equipStatusEffect as SE_Stats;
    var pool = beltModifiers.Concat(effect != null ? effect.m_mods : []);
    var present = pool.Where(x => ResistanceStacking.Factor(x.m_modifier) < 1 ||
      x.m_modifier == HitData.DamageModifier.Immune).Select(x => x.m_type).Distinct().ToList();
    double[] remainingRunes = RuneResistance.Remaining(player);
    if (present.Count == 0) return "";
    // Blocking modifiers from weapons and shields are folded in only for these items. Armor and
    // belts are excluded.
    bool shield = !ProtectionIdols.Armor(item) && !Megingjord.IsBelt(item) &&
      (ProtectionIdols.Weapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
    double[] compatible;
    bool ownsExchange = ResistanceCompatibility.Remaining(player,
      shield ? beltModifiers : null, out compatible);
    var stack = player != null ? ResistanceStacking.Gather(player) : new ResistanceStacking.Stack();
    var native = player != null ? player.GetDamageModifiers() : new HitData.DamageModifiers();
    var incoming = new HitData.DamageModifiers();
    if (shield) incoming.Apply(beltModifiers);
    var text = new StringBuilder("\n\n").Append(BattleElement.Local(
      "Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори"));
    if (player == null) return "";
    foreach (var type in ResistanceStacking.Types)
    {
      int index = Array.IndexOf(ResistanceStacking.Types, type);
      if (index < 0) continue;
      // Example: native Resistant (0.5) from two Resistant sources gives a correction of 0.5, so
      // 0.25 remains and "75%" is shown.
      double remaining = NativeFactor(native.GetModifier(type)) *
        stack.Correction(index, native.GetModifier(type)) * remainingRunes[index];
      if (shield) remaining *= NativeFactor(incoming.GetModifier(type));
      // When the compatibility layer owns the exchange, its value replaces the computed one
      // outright.
      if (ownsExchange) remaining = compatible[index];
      string typeName = Localization.instance != null ?
        Localization.instance.Localize("$inventory_" + type.ToString().ToLowerInvariant()) :
        type.ToString();
      text.Append("\n<color=").Append(TypeColor(type)).Append(">").Append(typeName)
        .Append("</color>: <color=#73E560>").Append(Percent(remaining)).Append("</color>");
    }
    return text.ToString();
  }

  /// <summary>
  /// Finds the header row followed by eight rows named after the damage types in Types order, each
  /// with a "%" value. It then indents and recolors those eight rows.
  /// </summary>
  internal static void GroupRows(object tip)
  {
    if (tip == null) return;
    var rowsField = tip.GetType().GetField("Rows");
    if (rowsField == null) return;
    if (rowsField.GetValue(tip) is not IList rows) return;
    string header = BattleElement.Local("Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори");
    // The bound guarantees eight rows follow the candidate header.
    for (int start = 0; start + ResistanceStacking.Types.Length < rows.Count; start++)
    {
      var marker = rows[start];
      if (marker == null) continue;
      var type = marker.GetType();
      var label = type.GetField("Label");
      var value = type.GetField("Value");
      var indent = type.GetField("Indent");
      if (label == null || value == null || indent == null) continue;
      if ((string)label.GetValue(marker) != header) continue;
      bool matched = true;
      for (int i = 0; i < 8; i++)
      {
        var row = rows[start + 1 + i];
        if (row == null || row.GetType() != type)
        {
          matched = false;
          break;
        }
        string typeName = ResistanceStacking.Types[i].ToString();
        if (Localization.instance != null) typeName = Localization.instance.Localize("$inventory_" + typeName.ToLowerInvariant());
        var labelText = label.GetValue(row) as string;
        var valueText = value.GetValue(row) as string;
        if (labelText == null || Plain(labelText).TrimEnd(':').Trim() != typeName ||
          string.IsNullOrEmpty(valueText) || !valueText.Contains("%"))
        {
          matched = false;
          break;
        }
      }
      if (!matched) continue;
      for (int i = 1; i <= 8; i++)
      {
        var row = rows[start + i];
        indent.SetValue(row, true);
        SetColor(row, "LabelColor", TypeColor(ResistanceStacking.Types[i - 1]));
        SetColor(row, "ValueColor", "#73E560");
        // Writes the row back so the changes persist if rows are stored as value types.
        rows[start + i] = row;
      }
      // Together with the loop increment, this skips the whole nine-row block.
      start += 8;
    }
  }

  /// <summary>
  /// Moves the header and its eight rows to the end of the section headed by `defense`. It keeps
  /// the Split index pointing at the same row.
  /// </summary>
  internal static void MoveToDefense(object tip, string defense)
  {
    if (tip == null || string.IsNullOrEmpty(defense)) return;
    var rowsField = tip.GetType().GetField("Rows");
    var splitField = tip.GetType().GetField("Split");
    var rows = rowsField == null ? null : rowsField.GetValue(tip) as IList;
    if (rows == null) return;
    int totals = -1, defenseIndex = -1;
    string header = BattleElement.Local("Total Resistances", "Итоговые Сопротивления", "Підсумкові Опори");
    for (int i = 0; i < rows.Count; i++)
    {
      var row = rows[i];
      if (row == null) continue;
      var label = row.GetType().GetField("Label");
      var head = row.GetType().GetField("Head");
      if (label == null) continue;
      string value = Plain(label.GetValue(row) as string).Trim();
      if (value == header) totals = i;
      if (head != null && (bool)head.GetValue(row) && string.Equals(value, defense,
        StringComparison.OrdinalIgnoreCase)) defenseIndex = i;
    }
    // Needs the header plus eight following rows in range.
    if (totals < 0 || defenseIndex < 0 || totals + 8 >= rows.Count) return;
    for (int i = 0; i < 8; i++)
    {
      var row = rows[totals + 1 + i];
      var labelField = row.GetType().GetField("Label");
      var valueField = row.GetType().GetField("Value");
      string expectedName = Localization.instance.Localize("$inventory_" +
        ResistanceStacking.Types[i].ToString().ToLowerInvariant());
      if (labelField == null || valueField == null ||
        Plain(labelField.GetValue(row) as string).TrimEnd(':').Trim() != expectedName ||
        !Plain(valueField.GetValue(row) as string).Contains("%"))
        return;
    }
    int boundary = splitField == null ? 0 : (int)splitField.GetValue(tip);
    int destination = rows.Count;
    for (int i = defenseIndex + 1; i < rows.Count; i++)
    {
      if (i == totals)
      {
        destination = i;
        break;
      }
      var head = rows[i].GetType().GetField("Head");
      // The section ends at the next head row, or at Split when Split lies after the defense
      // header.
      if (head != null && (bool)head.GetValue(rows[i]) || boundary > defenseIndex && i == boundary)
      {
        destination = i;
        break;
      }
    }
    // The block already closes the defense section.
    if (destination == totals) return;
    var block = new object[9];
    for (int i = 0; i < 9; i++) block[i] = rows[totals + i];
    for (int i = 0; i < 9; i++)
    {
      // Split drops by one for each removed row that sat before it.
      if (totals < boundary) boundary--;
      rows.RemoveAt(totals);
    }
    // Removing nine rows shifts a later destination down by nine.
    if (destination > totals) destination -= 9;
    for (int i = 0; i < 9; i++)
    {
      var card = block[i].GetType().GetField("Card");
      if (card != null) card.SetValue(block[i], null);
      rows.Insert(destination + i, block[i]);
    }
    // A Split of 0 is treated as no split. Otherwise an insertion at or before it pushes it up by
    // nine.
    if (boundary > 0 && destination <= boundary) boundary += 9;
    if (splitField != null) splitField.SetValue(tip, boundary);
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
  private static class Tooltip
  {
    /// <summary>
    /// Runs last so the totals are appended after other postfixes' text.
    /// </summary>
    [HarmonyPriority(Priority.Last), HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
    {
      __result += Describe(__0, __1, Player.m_localPlayer);
    }
  }
}
