/*
 * Gives the local player's crossbow reloads a chance, scaled by item quality, to finish instantly.
 * The QueueReloadAction prefix calls Install, which finds another plugin's reload patch if it is
 * loaded and transpiles it so that its clamped probability passes through AddChance. The postfix
 * calls Process, which rolls this file's own chance once per cycle and zeroes the queued action's
 * duration on success. Per-item Cycle state records whether a roll happened and succeeded.
 * SetWeaponLoaded reads and removes that state and shows a popup on success, and tooltips gain a
 * line showing the chance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class InstantReload
    {
        /// <summary>
        /// Weakly keyed by item, so the state goes away with the item. Rolled blocks a second roll
        /// in one cycle, and Success drives the popup.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cycle> cycles = new ConditionalWeakTable<ItemDrop.ItemData, Cycle>();
        private sealed class Cycle { internal bool Rolled, Success; }
        /// <summary>
        /// After either flag is set, Install returns at once; failed also turns Process off.
        /// </summary>
        private static bool installed, failed;
        private static readonly FieldInfo QueueField = AccessTools.Field(typeof(Player), "m_actionQueue");

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Ready { [HarmonyPostfix] private static void Postfix() => InstantReload.Install(); }

        [HarmonyPatch(typeof(Player), "QueueReloadAction")]
        private static class Queue
        {
            /// <summary>
            /// Priority 800 equals Priority.First, so Install runs before other prefixes on this
            /// method.
            /// </summary>
            [HarmonyPriority(800)]
            [HarmonyPrefix]
            private static void Prefix() => InstantReload.Install();

            /// <summary>
            /// Runs last, after the other plugin's postfix. If that plugin already made the reload
            /// instant, Process sees a zero duration and counts it as a success without rolling.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyAfter("treextr.pathofvalheiman")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance) => InstantReload.Process(__instance);
        }

        [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
        private static class Complete
        {
            [HarmonyAfter("treextr.pathofvalheiman")]
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ItemDrop.ItemData __0)
            { InstantReload.Loaded(__instance, __0); }
        }

        /// <summary>
        /// Gives 2% per quality level, with quality clamped to 0..50. Quality 3 gives 6, quality 60
        /// gives 100, and a negative quality gives 0.
        /// </summary>
        internal static int Chance(int quality) => Math.Max(0, Math.Min(50, quality)) * 2;
        /// <summary>
        /// Adds this chance as a fraction to the other chance, treating a negative other chance as
        /// 0, and clamps the sum to 0..1. Quality 3 with 0.25 gives 0.31.
        /// </summary>
        internal static float Combined(int quality, float other) => Math.Max(0f, Math.Min(1f, Chance(quality) / 100f + Math.Max(0f, other)));
        internal static bool Eligible(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows && item.m_shared.m_attack != null
            && item.m_shared.m_attack.m_requiresReload;

        /// <summary>
        /// Returns the first queued Reload action whose item is an eligible crossbow. It returns
        /// null when the field value is not such a list or holds no such action.
        /// </summary>
        internal static Player.MinorActionData Queued(Player player)
        {
            List<Player.MinorActionData> queue = QueueField.GetValue(player) as List<Player.MinorActionData>;
            if (queue != null) foreach (Player.MinorActionData action in queue)
                if (action.m_type == Player.MinorActionData.ActionType.Reload && Eligible(action.m_item)) return action;
            return null;
        }

        private static Cycle State(ItemDrop.ItemData item) => cycles.GetValue(item, _ => new Cycle());

        /// <summary>
        /// Called from the transpiled code with the clamped chance and the Player argument. It
        /// marks the cycle as rolled so Process will not roll again, then returns the combined
        /// chance. A combined value of 1 is returned as 1.000001f.
        /// </summary>
        internal static float AddChance(float chance, Player player)
        {
            if (!StationLimits.Active || player != Player.m_localPlayer) return chance;
            Player.MinorActionData action = Queued(player);
            if (action == null) return chance;
            Cycle cycle = State(action.m_item);
            cycle.Rolled = true;
            float combined = Combined(action.m_item.m_quality, chance);
            return combined >= 1f ? 1.000001f : combined;
        }

        /// <summary>
        /// If the other plugin's type is not found, nothing is flagged, so the lookup is retried on
        /// every later call. A missing method or a failing patch sets failed and logs a warning.
        /// </summary>
        internal static void Install()
        {
            if (installed || failed) return;
            Type actions = OptionalTypes.Find("PathOfValheiman", "PassiveTree.InstantReload+Queue");
            if (actions == null) return;
            try
            {
                MethodInfo original = AccessTools.Method(actions, "Postfix", new[] { typeof(Player), typeof(bool) });
                if (original == null) throw new InvalidOperationException("PoV instant reload hook missing");
                var harmony = new HarmonyLib.Harmony("local.valheim.ultimateupgrades.reload.compat");
                harmony.Patch(original,
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(InstantReload), "MergeChance")));
                installed = true;
            }
            catch (Exception error)
            {
                failed = true;
                Debug.LogWarning("[VUU] Instant reload compatibility unavailable: " + error.Message);
            }
        }

        /// <summary>
        /// Appends ldarg.0 and a call to AddChance right after the float-returning StatText.Clamp
        /// call. The clamped value and the Player become AddChance's arguments, and its result
        /// replaces that value. Exactly one match is required; zero or several throw, which Install
        /// turns into failed.
        /// </summary>
        private static IEnumerable<CodeInstruction> MergeChance(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> output = new List<CodeInstruction>();
            int inserted = 0;
            foreach (CodeInstruction instruction in source)
            {
                output.Add(instruction);
                MethodInfo call = instruction.operand as MethodInfo;
                if (call == null || call.DeclaringType.FullName != "PassiveTree.StatText" || call.Name != "Clamp"
                    || call.ReturnType != typeof(float)) continue;
                output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                output.Add(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(InstantReload), "AddChance")));
                inserted++;
            }
            if (inserted != 1) throw new InvalidOperationException("Expected one PoV reload probability clamp; found " + inserted);
            return output;
        }

        /// <summary>
        /// A zero duration counts as an instant success without a roll. Otherwise this rolls once
        /// per cycle. On success, the stamina and eitr the reload would drain over its duration are
        /// charged at once, and then the drains and the duration are zeroed. Example: a drain of 10
        /// with duration 2 charges 20 stamina.
        /// </summary>
        internal static void Process(Player player)
        {
            if (!StationLimits.Active || player != Player.m_localPlayer || failed) return;
            Player.MinorActionData action = Queued(player);
            if (action == null) return;
            Cycle cycle = State(action.m_item);
            if (action.m_duration <= 0f) { cycle.Rolled = true; cycle.Success = true; return; }
            // Rolled may already be set by AddChance, which means the combined chance was rolled
            // elsewhere this cycle.
            if (cycle.Rolled) return;
            cycle.Rolled = true;
            int chance = Chance(action.m_item.m_quality);
            // A chance of 100 skips the random draw.
            if (chance < 100 && UnityEngine.Random.value >= chance / 100f) return;
            if (action.m_staminaDrain > 0f) player.UseStamina(action.m_staminaDrain * action.m_duration);
            if (action.m_eitrDrain > 0f) player.UseEitr(action.m_eitrDrain * action.m_duration);
            action.m_staminaDrain = 0f;
            action.m_eitrDrain = 0f;
            action.m_duration = 0f;
            cycle.Success = true;
        }

        /// <summary>
        /// Ends the cycle. State is read and removed on every load by the local player, even when
        /// the feature is inactive, so the next reload starts fresh.
        /// </summary>
        internal static void Loaded(Player player, ItemDrop.ItemData item)
        {
            if (player != Player.m_localPlayer || item == null) return;
            Cycle state; bool success = cycles.TryGetValue(item, out state) && state.Success;
            cycles.Remove(item);
            if (!StationLimits.Active || !success || !DamageText.instance) return;
            string label = BattleElement.Local("Instant Reload!", "Моментальная Перезарядка!", "Миттєве Перезаряджання!");
            DamageText.instance.ShowText(DamageText.TextType.Normal, player.transform.position + Vector3.up * 2f,
                "<size=180%><color=#39FF14><b>" + label + "</b></color></size>", false);
        }

        /// <summary>
        /// Returns an empty string when the feature is inactive or the item is ineligible, leaving
        /// the tooltip unchanged. The shown percentage uses the quality passed to the tooltip call.
        /// </summary>
        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            if (!StationLimits.Active || !Eligible(item)) return "";
            return "\n<color=orange>" + BattleElement.Local("Instant Reload", "Моментальная Перезарядка", "Миттєве Перезаряджання")
                + ": " + Chance(quality) + "%</color>\n"
                + BattleElement.Local("Added to PathOfValheiman chance, up to 100%. One roll per reload cycle.",
                    "Складывается с шансом PathOfValheiman, максимум 100%. Одна проверка за цикл перезарядки.",
                    "Додається до шансу PathOfValheiman, максимум 100%. Одна перевірка за цикл перезаряджання.");
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]
            { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
            { __result += Description(__0, __1); }
        }
    }
}
