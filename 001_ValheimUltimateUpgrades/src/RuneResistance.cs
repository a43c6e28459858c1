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
}
