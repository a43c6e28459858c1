using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    /// <summary>
    /// A hit counts as critical when the game's stagger multiplier was applied to it, or when the
    /// optional PathOfValheiman probe says so.
    /// </summary>
    internal static class CriticalFeedback
    {
        /// <summary>
        /// A weak table, so marks disappear together with their HitData.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Mark> native = new ConditionalWeakTable<HitData, Mark>();
        private sealed class Mark { }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Native
        {
            /// <summary>
            /// Clears any mark left on a HitData instance from an earlier pass before this damage
            /// is processed.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(HitData __1) { if (__1 != null) native.Remove(__1); }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(source);
                MethodInfo apply = AccessTools.Method(typeof(HitData), "ApplyModifier", new[] { typeof(float) });
                MethodInfo stagger = AccessTools.Method(typeof(Character), "IsStaggering");
                MethodInfo mark = AccessTools.Method(typeof(CriticalFeedback), "ApplyNative");
                int count = 0;
                for (int i = 1; i < code.Count; i++)
                {
                    // Matches ApplyModifier(2f) with an IsStaggering call within the previous 12
                    // instructions. Anything other than exactly one match throws, so patching
                    // fails instead of tagging the wrong hits.
                    if (!code[i].Calls(apply) || code[i - 1].opcode != OpCodes.Ldc_R4
                        || Convert.ToSingle(code[i - 1].operand) != 2f) continue;
                    bool criticalGate = false;
                    for (int b = Math.Max(0, i - 12); b < i; b++) criticalGate |= code[b].Calls(stagger);
                    if (!criticalGate) continue;
                    // The instance call's stack (hit, 2f) lines up with the static
                    // ApplyNative(HitData, float), so only the target changes.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = mark;
                    count++;
                }
                if (count != 1) throw new InvalidOperationException("VUU critical detection: expected one native stagger damage multiplier, found " + count);
                return code;
            }
        }

        /// <summary>
        /// Does exactly what the replaced call did, then marks the hit.
        /// </summary>
        internal static void ApplyNative(HitData hit, float multiplier)
        {
            hit.ApplyModifier(multiplier);
            native.GetValue(hit, _ => new Mark());
        }

        private delegate bool Probe(HitData hit, out float multiplier);
        private static Probe pov;
        internal static bool IsCritical(HitData hit)
        {
            if (hit == null) return false;
            Mark native;
            if (CriticalFeedback.native.TryGetValue(hit, out native)) return true;
            // Looked up lazily. If the type or method is absent, pov stays null and the lookup
            // repeats on every call.
            if (pov == null)
            {
                Type type = OptionalTypes.Find("PathOfValheiman", "PassiveTree.CriticalHits");
                MethodInfo method = type == null ? null : AccessTools.Method(type, "CritOf", new[] { typeof(HitData), typeof(float).MakeByRefType() });
                if (method != null && method.IsStatic && method.ReturnType == typeof(bool))
                    pov = (Probe)Delegate.CreateDelegate(typeof(Probe), method);
            }
            float ignored;
            return pov != null && pov(hit, out ignored);
        }

        internal static string Append(string text, bool critical) =>
            critical ? text + " <color=#FFD45A><b>" + BattleElement.Local("Crit!", "Крит!", "Крит!") + "</b></color>" : text;
    }
}
