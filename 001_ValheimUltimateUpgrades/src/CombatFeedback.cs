/*
 * Replaces the game's damage popups from Character.ApplyDamage with formatted, tinted text. The
 * ApplyDamage prefix links a per-thread Context in front of the current one. While that context is
 * current, the ShowText(float) prefix suppresses the game's own popup and records its type, point,
 * amount and self flag. The postfix builds the text from that capture, or from the health drop
 * when nothing was captured. The finalizer then restores the previous context, and it does so even
 * when ApplyDamage throws. Health spent through UseHealth gets its own popup unless it happens
 * inside an ApplyDamage on the same character.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    internal static class CombatFeedback
    {
        /// <summary>
        /// Innermost ApplyDamage context on this thread. Capture only intercepts popups while this
        /// is non-null, so it stays null when the feature is inactive.
        /// </summary>
        [ThreadStatic] private static Context current;

        /// <summary>
        /// Per-call record passed as Harmony __state. Previous links to the enclosing call's
        /// context, so nested ApplyDamage calls unwind correctly.
        /// </summary>
        internal sealed class Context
        {
            internal Context Previous;
            internal Character Target;
            internal HitData Hit;
            /// <summary>
            /// Target health before ApplyDamage ran; used for the drop estimate and for kill
            /// detection.
            /// </summary>
            internal float Health;
            /// <summary>
            /// Set by Capture when the game tried to show a positive popup. The postfix then uses
            /// Type, Point, Amount and Self from that popup instead of estimating them.
            /// </summary>
            internal bool Captured;
            internal bool Self;
            internal bool Vulnerable;
            internal DamageText.TextType Type;
            internal Vector3 Point;
            internal float Amount;
        }

        /// <summary>
        /// Picks the damage type with the largest value. Only a strictly greater value replaces the
        /// winner, so ties go to the earlier entry and all-zero damage yields Physical. Example:
        /// blunt 10 and fire 12 give Fire. Both arrays must stay in the same order.
        /// </summary>
        internal static string Channel(HitData.DamageTypes d)
        {
            float[] values = { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop,
                d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            string[] labels = { "Physical", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe",
                "Fire", "Frost", "Lightning", "Poison", "Spirit" };
            int winner = 0;
            for (int i = 1; i < values.Length; i++) if (values[i] > values[winner]) winner = i;
            return labels[winner];
        }

        /// <summary>
        /// Starts from the largest physical value. Poison, fire, frost and spirit each take the
        /// tint only by beating the running highest, so poison 5 with fire 8 gives fire's tint.
        /// Physical-dominant or all-zero damage returns null.
        /// </summary>
        internal static string Tint(HitData.DamageTypes d)
        {
            float highest = Math.Max(d.m_damage, Math.Max(d.m_blunt, Math.Max(d.m_slash,
                Math.Max(d.m_pierce, Math.Max(d.m_chop, d.m_pickaxe)))));
            string color = null;
            if (d.m_poison > highest) { highest = d.m_poison; color = "#73E560"; }
            if (d.m_fire > highest) { highest = d.m_fire; color = "#FF963F"; }
            if (d.m_frost > highest) { highest = d.m_frost; color = "#80D8FF"; }
            if (d.m_spirit > highest) { highest = d.m_spirit; color = "#4EE4CC"; }

            // If lightning exceeds every other value, no tint is used at all.
            return d.m_lightning <= highest ? color : null;
        }

        internal static bool Vulnerable(HitData.DamageModifier modifier) =>
            modifier == HitData.DamageModifier.VeryWeak || modifier == HitData.DamageModifier.Weak
            || modifier == HitData.DamageModifier.SlightlyWeak;

        /// <summary>
        /// True only when health crosses from above zero to zero or below, so hitting an already
        /// dead target is not a kill.
        /// </summary>
        internal static bool Killed(float before, float after) => before > 0f && after <= 0f;

        /// <summary>
        /// Formats with at most one decimal in invariant culture: 12.34 becomes 12.3 and 5 stays 5.
        /// A kill adds a larger, bold label and replaces any tint with the kill color; a null tint
        /// leaves the text uncolored.
        /// </summary>
        internal static string Format(float value, string tint, bool killed)
        {
            string text = value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            if (killed) text = "<size=120%><b>" + BattleElement.Local("Killed", "Убит", "Убито") + " — " + text + "</b></size>";
            if (killed) tint = "#FF4040";
            return tint == null ? text : "<color=" + tint + ">" + text + "</color>";
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Applied
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData __0,
                HitData.DamageModifier __3, out Context __state)
            {
                // Always created so the finalizer can restore Previous, but only made current when
                // the feature is active.
                __state = new Context { Previous = current, Target = __instance,
                    Hit = __0, Health = __instance.GetHealth(), Vulnerable = Vulnerable(__3) };
                current = StationLimits.Active ? __state : null;
            }

            [HarmonyPostfix]
            private static void Postfix(Context __state)
            {
                if (!StationLimits.Active || !DamageText.instance) return;
                // No captured popup, so the amount is estimated from the health drop. No drop, or
                // a target that was already at zero, shows nothing.
                if (!__state.Captured)
                {
                    float vanillaEstimate = __state.Health - __state.Target.GetHealth();
                    if (vanillaEstimate <= 0f || __state.Health <= 0f) return;
                    __state.Amount = vanillaEstimate;
                    __state.Point = __state.Target.GetCenterPoint();
                    __state.Type = DamageText.TextType.Normal;
                    __state.Self = __state.Target.IsPlayer();
                }

                bool killed = Killed(__state.Health, __state.Target.GetHealth());
                // A kill shows the hit's full total damage instead of the recorded amount.
                float displayed = killed ? __state.Hit.GetTotalDamage() : __state.Amount;
                // Vulnerable modifiers or a Weak popup type override the damage-type tint.
                string text = Format(displayed, __state.Vulnerable || __state.Type == DamageText.TextType.Weak
                    ? "#C56CFF" : Tint(__state.Hit.m_damage), killed);

                // Critical marking also requires that health actually dropped.
                bool critical = __state.Target.GetHealth() < __state.Health && CriticalFeedback.IsCritical(__state.Hit);
                text = CriticalFeedback.Append(text, critical);
                text = PopupColumn.Tagged(text, Channel(__state.Hit.m_damage));
                DamageText.instance.ShowText(__state.Type, __state.Point, text, __state.Self);
            }

            [HarmonyFinalizer]
            private static void Finalizer(Context __state)
            {
                // Runs after the postfix, even on exceptions. __state is null only if the prefix
                // did not run.
                if (__state != null) current = __state.Previous;
            }
        }

        /// <summary>
        /// Reports health spent through UseHealth. It is skipped while an ApplyDamage on the same
        /// character is current, so the loss is not shown twice.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UseHealth")]
        private static class HealthCost
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, out float __state) =>
                __state = __instance.GetHealth();

            [HarmonyPostfix]
            private static void Postfix(Character __instance, float __state)
            {
                // A character already at zero health shows nothing.
                if (!StationLimits.Active || !DamageText.instance || __state <= 0f) return;
                if (current != null && ReferenceEquals(current.Target, __instance)) return;
                float spent = __state - __instance.GetHealth();
                if (spent <= 0f) return;
                DamageText.instance.ShowText(DamageText.TextType.Normal, __instance.GetCenterPoint(),
                    PopupColumn.Tagged(Format(spent, "#FF4040", Killed(__state, __instance.GetHealth())),
                        "HealthCost"), __instance.IsPlayer());
            }
        }

        /// <summary>
        /// Prefix on the float overload. Returning false suppresses the game's popup while a
        /// context is active; zero or negative amounts are left to the game.
        /// </summary>
        [HarmonyPatch(typeof(DamageText), "ShowText", new Type[]
            { typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool) })]
        private static class Capture
        {
            [HarmonyPrefix]
            private static bool Prefix(DamageText.TextType __0, Vector3 __1, float __2, bool __3)
            {
                if (current == null || __2 <= 0f) return true;
                current.Captured = true;
                current.Type = __0;
                current.Point = __1;
                current.Amount = __2;
                current.Self = __3;
                return false;
            }
        }
    }
}
