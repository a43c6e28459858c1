/*
 * Reaches the optional PathOfValheiman companion's passive-tree resistance code through reflection
 * and applies it to the local player. Bind resolves the types and members once per resolved
 * VanillaResists type and caches whether all of them were found; Handles, Remaining and
 * UsesPointSystem call it before using the companion. Handles asks the companion's Marks whether
 * it takes a hit. Remaining turns the companion's ledger, rune stats and an optional shield into
 * per-type remaining damage fractions. ApplyCurse scales a hit by the IdolCurse factors, with or
 * without the companion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades;

internal static class ResistanceCompatibility
{
        /// <summary>
        /// bound and valid cache Bind's outcome for the last resolved type; the other fields stay
        /// unset until Bind has run.
        /// </summary>
        private static Type bound;
        private static bool valid;
        private static MethodInfo read;
        private static MethodInfo points;
        private static MethodInfo index;
        private static MethodInfo subject;
        private static MethodInfo of;
        private static MethodInfo marks;
        private static MethodInfo get;
        private static FieldInfo ledgerPoints;
        private static FieldInfo final;
        private static FieldInfo stats;
        private static PropertyInfo current;
        private static Type statType;

        private static bool Bind()
        {
                Type vanilla = OptionalTypes.Find("PathOfValheiman", "PassiveTree.VanillaResists");
                if (vanilla == null) return false;
                // A repeat call for the same type returns the cached result, including a failure,
                // so missing members are not looked up again. valid is reset before rebinding, so
                // any early return leaves it false.
                if (bound == vanilla) return valid;
                bound = vanilla;
                valid = false;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                Type progress = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Progress");
                Type resistances = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Resistances");
                statType = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Stat");
                if (progress == null || resistances == null || statType == null) return false;
                read = vanilla.GetMethod("Read", flags);
                points = vanilla.GetMethod("Points", flags);
                index = vanilla.GetMethod("IndexOf", flags);
                subject = vanilla.GetMethod("SubjectOf", flags);
                marks = vanilla.GetMethod("Marks", flags);
                current = progress.GetProperty("Current", flags);
                stats = progress.GetField("Stats", flags);
                if (read == null || points == null || index == null || subject == null
                    || marks == null || current == null || stats == null) return false;
                ledgerPoints = read.ReturnType.GetField("points", flags);
                final = read.ReturnType.GetField("Final", flags);
                // Get and Of are matched by exact parameter types. Of must take the stats value,
                // the subject type that SubjectOf returns, and a float of points.
                get = stats.FieldType.GetMethod("Get", flags, null, new[] { statType }, null);
                of = resistances.GetMethod("Of", flags, null,
                        new[] { stats.FieldType, subject.ReturnType, typeof(float) }, null);
                valid = ledgerPoints != null && final != null && get != null && of != null;
                return valid;
        }

        /// <summary>
        /// True while the companion's point system computes resistances, that is whenever its
        /// binding holds.
        /// </summary>
        internal static bool UsesPointSystem() { return Bind(); }

        internal static bool Handles(HitData hit, Player player)
        {
                // Only the local player is handled, and an exception thrown inside Marks counts as
                // not handled.
                if (!player || player != Player.m_localPlayer || !Bind()) return false;
                try { return (bool)marks.Invoke(null, new object[] { hit }); }
                catch (TargetInvocationException) { return false; }
        }

        private static float Stat(object values, string name)
        {
                // An unknown stat name makes Enum.Parse throw ArgumentException, which Remaining
                // catches.
                return (float)get.Invoke(values, new object[] { Enum.Parse(statType, name) });
        }

        private static double NativeWeakness(HitData.DamageModifier modifier)
        {
                // Only the weakness side of a native modifier scales damage here. Normal,
                // resistant and immune values give 1, and Ignore gives 0, which removes that type
                // entirely.
                switch (modifier)
                {
                        case HitData.DamageModifier.SlightlyWeak: return 1.25;
                        case HitData.DamageModifier.Weak: return 1.5;
                        case HitData.DamageModifier.VeryWeak: return 2.0;
                        case HitData.DamageModifier.Ignore: return 0.0;
                        default: return 1.0;
                }
        }

        /// <summary>Remaining attack fractions using Valheim's weakness ladder and
        /// enemy resistance stacking.</summary>
        internal static bool Remaining(Player player, List<HitData.DamageModPair> shield,
                out double[] result)
        {
                result = null;
                if (!player || player != Player.m_localPlayer || !Bind()) return false;
                try
                {
                        // With no current character or no stats value, this returns false and
                        // result stays null.
                        object values = current.GetValue(null, null);
                        object raw = values == null ? null : stats.GetValue(values);
                        if (raw == null) return false;
                        object ledger = read.Invoke(null, new object[] { player });
                        float[] ledgerValues = (float[])ledgerPoints.GetValue(ledger);
                        HitData.DamageModifiers native = (HitData.DamageModifiers)final.GetValue(ledger);
                        HitData.DamageModifiers nativeShield = default(HitData.DamageModifiers);
                        // The shield's pairs are folded into one DamageModifiers value, so each
                        // type's shield modifier can be read and turned into points.
                        if (shield != null) nativeShield.Apply(shield);
                        double[] vanilla = new double[ResistanceStacking.Types.Length];
                        double[] factors = IdolCurse.Factors(player);
                        float genericResistance = Stat(raw, "ElementalResistPct");
                        for (int i = 0; i < ResistanceStacking.Types.Length; i++)
                        {
                                HitData.DamageType type = ResistanceStacking.Types[i];
                                int subjectIndex = (int)index.Invoke(null, new object[] { type });
                                // A type the ledger does not index aborts the whole result rather
                                // than leaving one entry unset.
                                if (subjectIndex < 0 || subjectIndex >= ledgerValues.Length) return false;
                                float bonus = 0f;
                                string typeName = type.ToString();
                                // Entries 3 to 5 add their own ResistPct stat, named after the
                                // type, plus ElementalResistPct. Entry 6 adds PoisonResistPct, and
                                // the other entries add nothing.
                                if (i >= 3 && i <= 5) bonus = Stat(raw, typeName + "ResistPct") + genericResistance;
                                else if (i == 6) bonus = Stat(raw, "PoisonResistPct");
                                float subjectPoints = ledgerValues[subjectIndex] + bonus;
                                if (shield != null)
                                        subjectPoints += (float)points.Invoke(null,
                                                new object[] { nativeShield.GetModifier(type) });
                                float value = (float)of.Invoke(null,
                                        new object[] { raw, subject.Invoke(null, new object[] { type }), subjectPoints });
                                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
                                // Of returns the resisted share. For example, an Of of 0.25 with a
                                // native Weak modifier (1.5) and a factor of 1 gives 0.75 × 1.5 =
                                // 1.125; the shield's own weakness multiplies in after that.
                                vanilla[i] = (1.0 - value) * NativeWeakness(native.GetModifier(type))
                                        * factors[i];
                                if (shield != null)
                                        vanilla[i] *= NativeWeakness(nativeShield.GetModifier(type));
                        }
                        result = vanilla;
                        return true;
                }
                catch (ArgumentException) { return false; }
                catch (TargetInvocationException) { return false; }
                catch (MemberAccessException) { return false; }
        }

        /// <summary>Idol damage works regardless of whether a Path of Valheiman
        /// character currently happens to be active.</summary>
        internal static void ApplyCurse(HitData hit, Player player)
        {
                double[] factor = IdolCurse.Factors(player);
                HitData.DamageTypes damage = hit.m_damage;
                // Factor entries map in order to blunt, slash, pierce, fire, frost, lightning,
                // poison and spirit, and the scaled copy is written back into hit.m_damage at the
                // end. This method neither calls Bind nor checks the player.
                damage.m_blunt = damage.m_blunt * (float)factor[0];
                damage.m_slash = damage.m_slash * (float)factor[1];
                damage.m_pierce = damage.m_pierce * (float)factor[2];
                damage.m_fire = damage.m_fire * (float)factor[3];
                damage.m_frost = damage.m_frost * (float)factor[4];
                damage.m_lightning = damage.m_lightning * (float)factor[5];
                damage.m_poison = damage.m_poison * (float)factor[6];
                damage.m_spirit = damage.m_spirit * (float)factor[7];
                hit.m_damage = damage;
        }
}
