/*
 * Makes doors that need a key item take a single key from the player when they are opened, while
 * the feature is active. Prefixes on Door.Interact and Door.UseItem switch the door's m_consumeKey
 * flag on and keep its previous value in a State object. Finalizers put that value back even if
 * the method throws, so the door's own setting is never left changed. The UseItem transpiler sends
 * the key removal through RemoveOne, which takes one key instead of the whole stack.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class DisposableKeys
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// True only when the shared StationLimits switch is on and the config entry exists and is
        /// set. A property is evaluated on every read, so toggling the setting takes effect at the
        /// next door use.
        /// </summary>
        internal static bool Active { get { return StationLimits.Active && Enabled != null && Enabled.Value; } }
        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("General", "Single-use keys", true,
                "Consume one key when unlocking a door. Covers vanilla and modded doors using the game's Door component. Custom lock systems may require compatibility. Disable to restore each door's original behavior; already consumed keys are not returned. Changes apply immediately.\n" +
                "(Расходовать один ключ при отпирании двери. Работает с обычными и модовыми дверями на игровом компоненте Door. Собственные системы замков могут требовать совместимости. Отключение возвращает исходное поведение дверей; потраченные ключи не возвращаются. Изменения применяются сразу.)");
        }

        internal static State Begin(Door door)
        {
            // Returns null for doors without a key item, or when the feature is inactive. Restore
            // treats null as nothing to put back, so those doors keep their own flag.
            if (!Active || !door || !door.m_keyItem) return null;
            var state = new State { Door = door, Original = door.m_consumeKey };
            door.m_consumeKey = true;
            return state;
        }
        internal static void Restore(State state) { if (state != null && state.Door) state.Door.m_consumeKey = state.Original; }
        internal static bool RemoveOne(Inventory inventory, ItemDrop.ItemData item)
        {
            // When inactive it makes the same RemoveItem(item) call the transpiler replaced, so
            // turning the setting off restores the removal UseItem would otherwise make.
            return Active ? inventory.RemoveItem(item, 1) : inventory.RemoveItem(item);
        }
        internal sealed class State
        {
            internal Door Door;
            internal bool Original;
        }
        [HarmonyPatch(typeof(Door), "Interact")]
        private static class Interact
        {
            [HarmonyPrefix] private static void Prefix(Door __instance, out State __state) { __state = Begin(__instance); }
            [HarmonyFinalizer] private static void Finalizer(State __state) { Restore(__state); }
        }
        [HarmonyPatch(typeof(Door), "UseItem")]
        private static class UseItem
        {
            [HarmonyPrefix] private static void Prefix(Door __instance, out State __state) { __state = Begin(__instance); }
            [HarmonyFinalizer] private static void Finalizer(State __state) { Restore(__state); }
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var original = AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData) });
                var replacement = AccessTools.Method(typeof(DisposableKeys), "RemoveOne");
                int replaced = 0; var list = new List<CodeInstruction>();
                foreach (var instruction in instructions)
                {
                    // The instance call already has the inventory and then the item on the stack,
                    // matching RemoveOne's two static parameters. Only the opcode and the target
                    // method change.
                    if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; replaced++; }
                    list.Add(instruction);
                }
                // Exactly one matching call must be found. Any other count makes the patch fail
                // rather than change key removal in unexpected places.
                if (replaced != 1) throw new InvalidOperationException("Unexpected Door.UseItem key consumption API");
                return list;
            }
        }
    }
}
