using System;
using System.Reflection;
using UnityEngine;

namespace ValheimUltimateUpgrades;

/// <summary>
/// Holds the same kind of reflected bindings as ResistanceCompatibility.
/// </summary>
internal static class RuneResistance
{
        private static Type bound;
        private static PropertyInfo current;
        private static FieldInfo stats;
        private static MethodInfo get;
        private static MethodInfo of;
        private static Type statType;
        private static Type subjectType;
        private static bool valid;

        private static float Stat(object values, string name)
        {
                // Throws ArgumentException when the name is not a member of the stat enum.
                return (float)get.Invoke(values, new object[] { Enum.Parse(statType, name) });
        }

        /// <summary>
        /// Binds once per resolved Resistances type, as ResistanceCompatibility does; the subject
        /// type is Of's second parameter.
        /// </summary>
        private static bool Bind()
        {
                Type resistances = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Resistances");
                if (resistances == null) return false;
                if (bound == resistances) return valid;
                bound = resistances;
                valid = false;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                Type progress = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Progress");
                statType = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Stat");
                if (progress == null || statType == null) return false;
                current = progress.GetProperty("Current", flags);
                stats = progress.GetField("Stats", flags);
                if (current == null || stats == null) return false;
                get = stats.FieldType.GetMethod("Get", flags, null, new[] { statType }, null);
                of = resistances.GetMethod("Of", flags);
                subjectType = of == null || of.GetParameters().Length != 3 ? null : of.GetParameters()[1].ParameterType;
                valid = get != null && subjectType != null && subjectType.IsEnum;
                return valid;
        }

        /// <summary>
        /// Share of damage left after the companion's rune resistance stats, per type in the order
        /// of ResistanceStacking.Types. Fire, frost and lightning take their own stat plus the
        /// elemental one, poison its own; the other types, and every type without the companion or
        /// a current character, keep 1. Example: Of gives 0.2 for fire, so fire keeps 0.8.
        /// </summary>
        internal static double[] Remaining(Player player)
        {
                double[] result = { 1, 1, 1, 1, 1, 1, 1, 1 };
                if (!player || !Bind()) return result;
                try
                {
                        object values = current.GetValue(null, null);
                        object raw = values == null ? null : stats.GetValue(values);
                        if (raw == null) return result;
                        float elemental = Stat(raw, "ElementalResistPct");
                        for (int i = 3; i <= 6; i++)
                        {
                                HitData.DamageType type = ResistanceStacking.Types[i];
                                float points = i == 6 ? Stat(raw, "PoisonResistPct") : Stat(raw, type + "ResistPct") + elemental;
                                float value = (float)of.Invoke(null, new object[] { raw, Enum.Parse(subjectType, type.ToString()), points });
                                if (!float.IsNaN(value) && !float.IsInfinity(value)) result[i] = 1.0 - value;
                        }
                }
                catch (ArgumentException) { }
                catch (TargetInvocationException) { }
                return result;
        }
}
