/*
 * Shows a one-time popup when the owner of a networked object that carries a spawner component
 * destroys it. Prefixes on Destructible.Destroy and WearNTear.Destroy call Begin before
 * destruction to capture the view and a point above the object. The postfixes call Complete with
 * whether destruction actually happened. A weak table of seen views limits each object to one
 * popup.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class SpawnerFeedback
    {
        private sealed class Mark { }
        private static readonly ConditionalWeakTable<ZNetView, Mark> Seen = new ConditionalWeakTable<ZNetView, Mark>();

        internal sealed class State
        {
            internal ZNetView View;
            internal Vector3 Point;
        }

        /// <summary>
        /// Searches inactive children too. A spawner counts only if its nearest ZNetView is this
        /// view, so spawners under nested networked children are left to those children.
        /// </summary>
        internal static bool HasSpawner(ZNetView view)
        {
            foreach (Component component in view.GetComponentsInChildren<Component>(true))
                if ((component is SpawnArea || component is CreatureSpawner || component is TriggerSpawner)
                    && component.GetComponentInParent<ZNetView>() == view) return true;
            return false;
        }

        internal static State Begin(Component target)
        {
            if (!StationLimits.Active || !target) return null;
            ZNetView view = target.GetComponent<ZNetView>();
            // Only the owner of a valid view reports.
            if (!view || !view.IsValid() || !view.IsOwner() || !HasSpawner(view)) return null;
            if (Seen.TryGetValue(view, out Mark ignored)) return null;
            return new State { View = view, Point = target.transform.position + Vector3.up };
        }

        internal static void Complete(State state, bool destroyed)
        {
            // The Seen check is repeated here, so a second Destroy of the same view cannot add a
            // duplicate key or a second popup.
            if (state == null || !destroyed || !StationLimits.Active || Seen.TryGetValue(state.View, out Mark ignored)) return;
            Seen.Add(state.View, new Mark());
            if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, state.Point,
                "<color=#FF4040><size=120%><b>" + BattleElement.Local("Spawner Ravaged!", "Спавнер Разорён!", "Спавнер розорено!") + "</b></size></color>", false);
        }

        [HarmonyPatch(typeof(Destructible), "Destroy")]
        private static class Destruction
        {
            [HarmonyPrefix]
            private static void Prefix(Destructible __instance, bool ___m_destroyed, out State __state)
            { __state = ___m_destroyed ? null : Begin(__instance); }

            [HarmonyPostfix]
            private static void Postfix(State __state, bool ___m_destroyed) { Complete(__state, ___m_destroyed); }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class Building
        {
            [HarmonyPrefix]
            private static void Prefix(WearNTear __instance, out State __state) { __state = Begin(__instance); }
            [HarmonyPostfix]
            private static void Postfix(State __state, float ___m_health) { Complete(__state, ___m_health <= 0f); }
        }
    }
}
