/*
 * Makes an optional skill-tree mod's item tooltip show this mod's resistance totals. It does this
 * by rewriting the calls that format resistances. Discover calls Install every inventory-screen
 * update until both of that mod's types are found. Install then applies a transpiler to the
 * tooltip's per-resistance formatter and to the optional Row method. The transpiler swaps calls to
 * the mod's Points and Weakness for Reduction and Weakness here. These hand back to the mod's own
 * methods when StationLimits is inactive or the point system is in use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    // Make Path of Valheiman's item tooltip read this mod's resistance totals.
    static class PathItemResistances
    {
        /// <summary>
        /// Set once both types are found, before patching, so a failed install is never retried.
        /// </summary>
        static bool done;
        /// <summary>
        /// Filled during Install; the replacement methods below call back through it.
        /// </summary>
        static MethodInfo points;
        static MethodInfo weakness;

        /// <summary>
        /// Turns the native damage factor into a reduction. For example, a factor of 0.75 gives
        /// 0.25.
        /// </summary>
        internal static float Reduction(HitData.DamageModifier modifier)
        {
            if (!StationLimits.Active || ResistanceCompatibility.UsesPointSystem())
                return (float)points.Invoke(null, new object[] { modifier });
            return (float)(1.0 - ResistanceTotals.NativeFactor(modifier));
        }

        internal static float Weakness(HitData.DamageModifier modifier)
        {
            if (!StationLimits.Active || ResistanceCompatibility.UsesPointSystem())
                return (float)weakness.Invoke(null, new object[] { modifier });
            // Weakness returns the native factor directly, not a reduction.
            return (float)ResistanceTotals.NativeFactor(modifier);
        }

        /// <summary>
        /// Every call to Points or Weakness in the patched method is redirected to the static
        /// replacements with the same argument. The opcode is forced to Call because the targets
        /// are static. All other instructions pass through unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in source)
            {
                if (instruction.Calls(points))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PathItemResistances), nameof(Reduction));
                }
                else if (instruction.Calls(weakness))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PathItemResistances), nameof(Weakness));
                }
                output.Add(instruction);
            }
            return output;
        }

        static void Install()
        {
            if (done) return;
            // Both types must be present; until they are, this returns quietly on every call.
            Type tooltip = OptionalTypes.Find("PathOfValheiman", "PassiveTree.UI.ItemTooltip");
            Type tables = OptionalTypes.Find("PathOfValheiman", "PassiveTree.VanillaResists");
            if (tooltip == null || tables == null) return;
            done = true;
            Harmony harmony = new Harmony("local.valheim.ultimateupgrades.itemresistance");
            try
            {
                points = AccessTools.Method(tables, "Points");
                weakness = AccessTools.Method(tables, "Weakness");
                if (points == null || weakness == null) throw new NotSupportedException("Resistance API changed");
                MethodInfo one = null;
                // Takes the static method whose name starts with the formatter prefix; if several
                // match, the last one found is kept.
                foreach (MethodInfo method in tooltip.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.Name.StartsWith("<OwnResists>g__One|", StringComparison.Ordinal)) one = method;
                if (one == null) throw new NotSupportedException("Item resistance formatter changed");
                HarmonyMethod transpiler = new HarmonyMethod(typeof(PathItemResistances), nameof(Rewrite));
                harmony.Patch(one, transpiler: transpiler);
                // Row is patched only if it exists, so its absence does not stop the install.
                MethodInfo row = AccessTools.Method(tables, "Row");
                if (row != null) harmony.Patch(row, transpiler: transpiler);
            }
            catch (Exception error)
            {
                // Any failure removes every patch made under this Harmony ID, so the tooltip is
                // never left half rewritten, and logs a warning.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[VUU] Item resistance display compatibility unavailable: " + error.Message);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Discover
        {
            /// <summary>
            /// Install returns at once after it has run, so calling it every frame costs one flag
            /// check.
            /// </summary>
            [HarmonyPostfix] static void Postfix() => Install();
        }
    }
}
