using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades;

internal static class DisposableKeys
{
  internal static ConfigEntry<bool> Enabled;
  internal static bool Active => StationLimits.Active && Enabled != null && Enabled.Value;

  internal static void Initialize(ConfigFile config) => Enabled = config.Bind("General", "Single-use keys", true,
    "Consume one key when unlocking a door. Covers vanilla and modded doors using the game's Door component. Custom lock systems may require compatibility. Disable to restore each door's original behavior; already consumed keys are not returned. Changes apply immediately.\n(Расходовать один ключ при отпирании двери. Работает с обычными и модовыми дверями на игровом компоненте Door. Собственные системы замков могут требовать совместимости. Отключение возвращает исходное поведение дверей; потраченные ключи не возвращаются. Изменения применяются сразу.)");

  /// <summary>
  /// Forces key consumption on doors that have a key item and returns the previous flag so it can
  /// be put back. Returns null when inactive or keyless, and Restore then does nothing.
  /// </summary>
  internal static State Begin(Door door)
  {
    if (!Active || !door || !door.m_keyItem) return null;
    var state = new State { Door = door, Original = door.m_consumeKey };
    door.m_consumeKey = true;
    return state;
  }

  internal static void Restore(State state)
  {
    if (state != null && state.Door) state.Door.m_consumeKey = state.Original;
  }

  internal static bool RemoveOne(Inventory inventory, ItemDrop.ItemData item)
  {
    // When inactive, the call is forwarded unchanged to the one-argument overload it replaced.
    if (!Active) return inventory.RemoveItem(item);
    // Removes a single key from the stack instead of calling the overload without a count.
    return inventory.RemoveItem(item, 1);
  }

  internal sealed class State
  {
    internal Door Door;
    internal bool Original;
  }

  [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
  private static class Interact
  {
    [HarmonyPrefix]
    private static void Prefix(Door __instance, out State __state) => __state = Begin(__instance);

    /// <summary>
    /// Finalizers run even when Interact throws, so the door's own consume flag is always restored.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(State __state) => Restore(__state);
  }

  [HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
  private static class UseItem
  {
    [HarmonyPrefix]
    private static void Prefix(Door __instance, out State __state) => __state = Begin(__instance);

    [HarmonyFinalizer]
    private static void Finalizer(State __state) => Restore(__state);

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      var source = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(ItemDrop.ItemData)]);
      var one = AccessTools.Method(typeof(DisposableKeys), nameof(RemoveOne));
      int count = 0;
      var result = new List<CodeInstruction>();
      foreach (var instruction in instructions)
      {
        if (instruction.Calls(source))
        {
          instruction.opcode = OpCodes.Call;
          instruction.operand = one;
          count++;
        }
        result.Add(instruction);
      }

      // Fails the patch unless exactly one call site is found, rather than leaving key consumption
      // half-rewritten.
      if (count != 1)
        throw new System.InvalidOperationException("Unexpected Door.UseItem key consumption API");
      return result;
    }
  }
}
