/*
 * For players, this turns resistances from several sources into a multiplicative stack of all of
 * them, applied on top of the game's own resistance result. A transpiler on Character.RPC_Damage
 * replaces the resistance call with Apply. Apply runs the normal calculation and then scales each
 * damage type by a correction taken from the Stack returned by Gather. A second transpiler on
 * Character.ApplyDamage routes its total-damage reads through PositiveDamage, so hits that
 * stacking shrank to a tiny amount are lifted just above 0.1. Both steps do nothing unless
 * StationLimits.Active is on and the target is a Player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static partial class ResistanceStacking
    {
        /// <summary>
        /// This order fixes each damage type's index in the Stack arrays, in Apply's hard-coded
        /// indices 0 to 7, and in the totals that ResistanceTotals shows.
        /// </summary>
        internal static readonly HitData.DamageType[] Types = new[]
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire,
            HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit
        };

        internal sealed class Stack
        {
            /// <summary>
            /// Holds, per type, the product of every source's strongest factor. It is floored at
            /// 1e-6 so it always stays above zero.
            /// </summary>
            internal readonly double[] Product;
            /// <summary>
            /// Holds, per type, the smallest factor given by any single source. It starts at 1.0,
            /// meaning no reduction.
            /// </summary>
            internal readonly double[] Best;
            internal void Add(IEnumerable<HitData.DamageModPair> source)
            {
                if (source == null) return;
                // Only the strongest modifier of a type counts within one source, so repeats
                // inside one list don't compound. For example, Resistant and SlightlyResistant for
                // Fire in the same list give 0.5, not 0.375.
                var factors = Enumerable.Repeat(1.0, Types.Length).ToArray();
                foreach (var pair in source)
                {
                    int i = Array.IndexOf(Types, pair.m_type);
                    if (i >= 0) factors[i] = Math.Min(factors[i], Factor(pair.m_modifier));
                }
                // Example: one source with Fire Resistant and another with Fire SlightlyResistant
                // give a Product of 0.5 and then 0.375, with Best staying at 0.5.
                for (int i = 0; i < Types.Length; i++) { Product[i] = Math.Max(1e-6, Product[i] * factors[i]); Best[i] = Math.Min(Best[i], factors[i]); }
            }
            internal float Correction(int i, HitData.DamageModifier native)
            {
                // A native immune or ignored result is left as it is, because a correction of 1
                // keeps zero damage at zero.
                if (native == HitData.DamageModifier.Immune || native == HitData.DamageModifier.Ignore) return 1f;
                // The correction divides out the native factor only when it equals the best single
                // source, then applies the full product. With Product 0.375, Best 0.5 and native
                // Resistant, the correction is 0.375 / 0.5 = 0.75, and 0.5 × 0.75 = 0.375. If the
                // native factor is 1.0, as for a weakness, the whole 0.375 is applied.
                double f = Factor(native); return (float)(Product[i] / (f == Best[i] ? f : 1.0));
            }
            internal Stack() { Product = Enumerable.Repeat(1.0, Types.Length).ToArray(); Best = Enumerable.Repeat(1.0, Types.Length).ToArray(); }
        }
        /// <summary>
        /// Only the three resistant levels reduce damage. Every other modifier, including
        /// weaknesses and immunity, maps to 1.0 here.
        /// </summary>
        internal static double Factor(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return 0.75; case HitData.DamageModifier.Resistant: return 0.5;
                case HitData.DamageModifier.VeryResistant: return 0.25;
                default: return 1.0;
            }
        }
        /// <summary>
        /// One source per worn armour piece (its own modifiers and what its idol stamp adds, curse
        /// included), per status effect, and the belt's blessings. Example: a chest with Fire
        /// Resistant and a status effect with Fire SlightlyResistant give Product 0.375, Best 0.5.
        /// </summary>
        internal static Stack Gather(Player player)
        {
            var stack = new Stack();
            foreach (var item in player.GetInventory().GetEquippedItems().Distinct())
                if (ProtectionIdols.Armor(item)) stack.Add(item.m_shared.m_damageModifiers.Concat(ProtectionIdols.Added(item)));
            foreach (var effect in player.GetSEMan().GetStatusEffects()) if (effect is SE_Stats stats) stack.Add(stats.m_mods);
            stack.Add(Megingjord.Resists(Megingjord.Equipped(player)));
            return stack;
        }
        internal static void Apply(HitData hit, HitData.DamageModifiers mods, ref HitData.DamageModifier significant, Character target)
        {
            // The normal calculation runs first, so damage and the significant modifier come out
            // as they would without this mod. The correction only scales the result afterwards.
            hit.ApplyResistance(mods, out significant);
            var player = target as Player; if (!StationLimits.Active || !player) return;
            // Hits that ResistanceCompatibility takes over get its curse handling instead, and no
            // stacking is applied to them.
            if (ResistanceCompatibility.Handles(hit, player)) { ResistanceCompatibility.ApplyCurse(hit, player); return; }
            var stack = Gather(player);
            var d = hit.m_damage;
            d.m_blunt *= stack.Correction(0, mods.GetModifier(HitData.DamageType.Blunt));
            d.m_slash *= stack.Correction(1, mods.GetModifier(HitData.DamageType.Slash));
            d.m_pierce *= stack.Correction(2, mods.GetModifier(HitData.DamageType.Pierce));
            d.m_fire *= stack.Correction(3, mods.GetModifier(HitData.DamageType.Fire));
            d.m_frost *= stack.Correction(4, mods.GetModifier(HitData.DamageType.Frost));
            d.m_lightning *= stack.Correction(5, mods.GetModifier(HitData.DamageType.Lightning));
            d.m_poison *= stack.Correction(6, mods.GetModifier(HitData.DamageType.Poison));
            d.m_spirit *= stack.Correction(7, mods.GetModifier(HitData.DamageType.Spirit));
            // The scaled values are assigned back to hit.m_damage so that they reach the hit.
            hit.m_damage = d;
        }
        internal static float PositiveDamage(HitData hit, Character target)
        {
            float damage = hit.GetTotalDamage();
            var player = target as Player;
            // Only totals above 0 and up to 0.1 on an active player are changed. Larger, zero and
            // negative totals are returned as they are.
            if (!StationLimits.Active || !player || damage <= 0f || damage > 0.1f) return damage;
            var stack = Gather(player);
            bool changed = false;
            // A Product below Best means stacking pushed some type below the best single source.
            // Without that, a tiny hit came from the normal calculation and is left alone.
            for (int i = 0; i < Types.Length; i++) if (stack.Product[i] < stack.Best[i]) { changed = true; break; }
            if (!changed) return damage;
            // Every type is scaled by 0.101 / damage. A total of 0.05, for example, becomes 0.101,
            // just above the 0.1 cutoff tested above.
            hit.ApplyModifier(0.101f / damage);
            return hit.GetTotalDamage();
        }
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class TinyDamage
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                var totalMethod = AccessTools.Method(typeof(HitData), "GetTotalDamage");
                var replacement = AccessTools.Method(typeof(ResistanceStacking), "PositiveDamage");
                var output = new List<CodeInstruction>(); int count = 0;
                foreach (var instruction in source)
                {
                    if (instruction.Calls(totalMethod))
                    {
                        // Ldarg_0 pushes the Character after the hit, so PositiveDamage gets (hit,
                        // target). Labels and exception blocks move onto this instruction, so any
                        // branch to the old call still pushes the extra argument.
                        var target = new CodeInstruction(OpCodes.Ldarg_0);
                        target.labels.AddRange(instruction.labels); instruction.labels.Clear();
                        target.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                        output.Add(target);
                        instruction.opcode = OpCodes.Call; instruction.operand = replacement; count++;
                    }
                    output.Add(instruction);
                }
                // The patch fails unless at least two total-damage reads are found and rerouted.
                if (count < 2) throw new InvalidOperationException("Expected damage threshold checks");
                return output;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Incoming
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                var original = AccessTools.Method(typeof(HitData), "ApplyResistance");
                var replacement = AccessTools.Method(typeof(ResistanceStacking), "Apply");
                int count = 0; var list = new List<CodeInstruction>();
                foreach (var instruction in source)
                {
                    if (instruction.Calls(original))
                    {
                        // The stack already holds the hit, the modifiers and the address of
                        // significant. Pushing this adds the target, so Apply takes the place of
                        // the instance call. The out argument's address serves Apply's ref
                        // parameter.
                        var target = new CodeInstruction(OpCodes.Ldarg_0);
                        target.labels.AddRange(instruction.labels); instruction.labels.Clear();
                        target.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                        list.Add(target);
                        instruction.opcode = OpCodes.Call; instruction.operand = replacement; count++;
                    }
                    list.Add(instruction);
                }
                // The patch fails unless exactly one resistance call is found.
                if (count != 1) throw new InvalidOperationException("Expected exactly one character resistance application");
                return list;
            }
        }
    }
}
