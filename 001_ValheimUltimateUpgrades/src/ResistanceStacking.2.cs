using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades;

internal static partial class ResistanceStacking
{
  /// <summary>
  /// This order defines the slot indices used by Stack, the hard-coded 0 to 7 in Apply, and the
  /// tooltip rows. Eight entries are assumed everywhere.
  /// </summary>
  internal static readonly HitData.DamageType[] Types =
  [
    HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
    HitData.DamageType.Poison, HitData.DamageType.Spirit
  ];

  /// <summary>
  /// Only resistances reduce damage here. Weaknesses, immunity and normal all count as 1.
  /// </summary>
  internal static double Factor(HitData.DamageModifier m) => m switch
  {
    HitData.DamageModifier.SlightlyResistant => 0.75, HitData.DamageModifier.Resistant => 0.5,
    HitData.DamageModifier.VeryResistant => 0.25, _ => 1
  };

  /// <summary>
  /// Product multiplies every source's strongest factor per type. Best keeps the single strongest
  /// factor across sources.
  /// </summary>
  internal sealed class Stack
  {
    internal readonly double[] Product = Enumerable.Repeat(1.0, 8).ToArray();
    internal readonly double[] Best = Enumerable.Repeat(1.0, 8).ToArray();

    internal void Add(IEnumerable<HitData.DamageModPair> source)
    {
      if (source == null) return;
      var factor = Enumerable.Repeat(1.0, 8).ToArray();
      foreach (var pair in source)
      {
        int slot = Array.IndexOf(Types, pair.m_type);
        if (slot >= 0) factor[slot] = Math.Min(factor[slot], Factor(pair.m_modifier));
      }

      for (int i = 0; i < 8; i++)
      {
        // The floor keeps Product above zero, so stacked resistance never becomes immunity.
        Product[i] = Math.Max(0.000001, Product[i] * factor[i]);
        Best[i] = Math.Min(Best[i], factor[i]);
      }
    }

    /// <summary>
    /// The game has already applied the native modifier. When that modifier equals Best, it is
    /// divided out so that the net total equals Product. Example: Product 0.25 and Best 0.5 give
    /// 0.5, and 0.5 × 0.5 = 0.25.
    /// </summary>
    internal float Correction(int i, HitData.DamageModifier native)
    {
      if (native == HitData.DamageModifier.Immune || native == HitData.DamageModifier.Ignore) return 1;
      double owned = Factor(native);
      return (float)(Product[i] / (owned == Best[i] ? owned : 1));
    }
  }

  /// <summary>
  /// This replaces ApplyResistance in RPC_Damage. The transpiler pushes the damaged character as
  /// the extra argument.
  /// </summary>
  internal static void Apply(HitData hit, HitData.DamageModifiers mods, ref HitData.DamageModifier significant,
    Character target)
  {
    hit.ApplyResistance(mods, out significant);
    var player = target as Player;
    if (!StationLimits.Active || !player) return;
    // The compatibility layer takes over entirely, and no stacking correction is added.
    if (ResistanceCompatibility.Handles(hit, player))
    {
      ResistanceCompatibility.ApplyCurse(hit, player);
      return;
    }
    var stack = Gather(player);
    var damage = hit.m_damage;
    damage.m_blunt *= stack.Correction(0, mods.GetModifier(Types[0]));
    damage.m_slash *= stack.Correction(1, mods.GetModifier(Types[1]));
    damage.m_pierce *= stack.Correction(2, mods.GetModifier(Types[2]));
    damage.m_fire *= stack.Correction(3, mods.GetModifier(Types[3]));
    damage.m_frost *= stack.Correction(4, mods.GetModifier(Types[4]));
    damage.m_lightning *= stack.Correction(5, mods.GetModifier(Types[5]));
    damage.m_poison *= stack.Correction(6, mods.GetModifier(Types[6]));
    damage.m_spirit *= stack.Correction(7, mods.GetModifier(Types[7]));
    hit.m_damage = damage;
  }

  /// <summary>
  /// Stacked resistance can push a hit to 0.1 or less. Only when stacking went beyond the best
  /// single source is such a total scaled to 0.101. For example, 0.05 is multiplied by 2.02.
  /// </summary>
  internal static float PositiveDamage(HitData hit, Character target)
  {
    float total = hit.GetTotalDamage();
    var player = target as Player;
    if (!StationLimits.Active || !player || total <= 0f || total > 0.1f) return total;
    var stack = Gather(player);
    bool preserve = false;
    foreach (var type in Types)
    {
      int i = Array.IndexOf(Types, type);
      if (i >= 0 && stack.Product[i] < stack.Best[i]) preserve = true;
    }
    if (preserve)
    {
      hit.ApplyModifier(0.101f / total);
      return hit.GetTotalDamage();
    }
    return total;
  }

  [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
  private static class TinyDamage
  {
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
      var total = AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage));
      var replacement = AccessTools.Method(typeof(ResistanceStacking), nameof(PositiveDamage));
      var result = new List<CodeInstruction>();
      int sites = 0;
      foreach (var instruction in source)
      {
        if (instruction.Calls(total))
        {
          // The label and exception blocks move to the inserted load, so jumps into this call
          // still pass its target argument.
          var load = new CodeInstruction(OpCodes.Ldarg_0);
          load.labels.AddRange(instruction.labels);
          instruction.labels.Clear();
          load.blocks.AddRange(instruction.blocks);
          instruction.blocks.Clear();
          result.Add(load);
          instruction.opcode = OpCodes.Call;
          instruction.operand = replacement;
          sites++;
        }
        result.Add(instruction);
      }
      // At least two GetTotalDamage call sites are required, or the patch fails.
      if (sites < 2) throw new InvalidOperationException("Expected damage threshold checks");
      return result;
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
  private static class Incoming
  {
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
      var method = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance));
      var replacement = AccessTools.Method(typeof(ResistanceStacking), nameof(Apply));
      int sites = 0;
      var result = new List<CodeInstruction>();
      foreach (var instruction in source)
      {
        if (instruction.Calls(method))
        {
          var load = new CodeInstruction(OpCodes.Ldarg_0);
          load.labels.AddRange(instruction.labels);
          instruction.labels.Clear();
          load.blocks.AddRange(instruction.blocks);
          instruction.blocks.Clear();
          result.Add(load);
          instruction.opcode = OpCodes.Call;
          instruction.operand = replacement;
          sites++;
        }
        result.Add(instruction);
      }
      if (sites != 1) throw new InvalidOperationException("Expected exactly one character resistance application");
      return result;
    }
  }
}
