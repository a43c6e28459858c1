/*
 * Adds combat feedback and crossbow reload behaviour to the game through Harmony patches, with
 * every feature gated on StationLimits.Active. CriticalFeedback rewrites the staggered-target
 * damage doubling in Character.RPC_Damage so each doubled HitData is remembered, and IsCritical
 * also asks the other add-on when it is loaded. InstantReload either folds its quality chance into
 * the other add-on's instant-action roll or, when that add-on is absent, rolls on its own when a
 * reload is queued, then announces a success when the weapon finishes loading. SpawnerFeedback
 * announces the first destruction of an owned object holding a spawner, and UpgradeGlow suppresses
 * lights and shrinks particles on registered scalers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace ValheimUltimateUpgrades {
    internal static class CriticalFeedback {
        /// <summary>
        /// Takes the place of the instance call HitData.ApplyModifier(float): after the transpiler
        /// swaps the call, the same stack values (the hit, then 2f) arrive here as arguments. After
        /// doubling, the hit gets a Mark so IsCritical can see it, and GetValue adds that mark only
        /// once per hit.
        /// </summary>
        internal static void ApplyNative(HitData hit, float multiplier) { hit.ApplyModifier(multiplier); native.GetValue(hit, delegate { return new Mark(); }); }
        internal static bool IsCritical(HitData hit) {
            // A marked hit is reported first. Otherwise the other add-on's CritOf(HitData, out
            // float) is bound lazily as a Probe. If the type or a static bool method with that
            // signature is missing, pov stays null and the lookup repeats on the next call; the
            // probe's multiplier output is discarded.
            if (hit == null) return false; Mark mark; if (native.TryGetValue(hit, out mark)) return true;
            if (pov == null) { var t = OptionalTypes.Find("PathOfValheiman", "PassiveTree.CriticalHits"); var m = t == null ? null : AccessTools.Method(t, "CritOf", new[] { typeof(HitData), typeof(float).MakeByRefType() }, null);
                if (m != null && m.IsStatic && m.ReturnType == typeof(bool)) pov = (Probe)Delegate.CreateDelegate(typeof(Probe), m); }
            return pov != null && pov(hit, out var _);
        }
        /// <summary>
        /// Adds a bold gold label after the damage text only when critical; otherwise the text
        /// comes back unchanged.
        /// </summary>
        internal static string Append(string text, bool critical) { return critical ? text + " <color=#FFD45A><b>" + BattleElement.Local("Crit!", "Крит!", "Крит!") + "</b></color>" : text; }
        [HarmonyPatch(typeof(Character), "RPC_Damage")] private static class Native {
            /// <summary>
            /// Clears any mark left on this HitData by an earlier pass, so only doubling done
            /// during the current call counts.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(HitData __1) { if (__1 != null) native.Remove(__1); }
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
                var code = new List<CodeInstruction>(source);
                MethodInfo multiplier = AccessTools.Method(typeof(HitData), "ApplyModifier", new[] { typeof(float) }), staggering = AccessTools.Method(typeof(Character), "IsStaggering");
                var apply = AccessTools.Method(typeof(CriticalFeedback), "ApplyNative");
                int target = -1;
                // A site qualifies only when ApplyModifier is called directly after loading the
                // constant 2f and an IsStaggering call appears within the twelve preceding
                // instructions.
                for (int i = 1; i < code.Count; i++) { if (!code[i].Calls(multiplier) || code[i - 1].opcode != OpCodes.Ldc_R4 || Convert.ToSingle(code[i - 1].operand) != 2f) continue;
                    bool staggered = false; for (int j = Math.Max(0, i - 12); j < i; j++) if (code[j].Calls(staggering)) staggered = true;
                    // A second qualifying site makes the match ambiguous, so the method is
                    // returned untouched; nothing has been changed yet because the rewrite happens
                    // after the loop.
                    if (!staggered) continue; if (target >= 0) return code; target = i; }
                // The static call keeps the stack balanced because the instance target and the
                // float argument become ApplyNative's two parameters.
                if (target >= 0) { code[target].opcode = OpCodes.Call; code[target].operand = apply; }
                return code;
            }
        }
        private delegate bool Probe(HitData hit, out float multiplier);
        private sealed class Mark { }
        /// <summary>
        /// Weak table: marks disappear with their HitData, so discarded hits need no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Mark> native = new ConditionalWeakTable<HitData, Mark>();
        private static Probe pov;
    }
    internal static class InstantReload {
        /// <summary>
        /// Returns a percentage for the tooltip. The other add-on's bonus is read by reflection
        /// only when a local player exists and the compatibility patch is installed; otherwise only
        /// the quality chance counts, so quality 3 gives 6. Binding is done once. Any failure,
        /// including a missing enum name in Enum.Parse, sets tooltipFailed, logs one warning and
        /// stops further attempts.
        /// </summary>
        internal static float DisplayChance(ItemDrop.ItemData item, int quality) {
            float other = 0f;
            if (Player.m_localPlayer == null) return Combined(quality, other) * 100f;
            Install();
            if (!installed) return Combined(quality, other) * 100f;
            try {
                if (!tooltipBound && !tooltipFailed) {
                    var gathering = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Gathering");
                    var stat = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Stat");
                    var trigger = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Trigger");
                    var subjects = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Subjects");
                    var profileType = OptionalTypes.Find("PathOfValheiman", "PassiveTree.WeaponProfile");
                    currentStats = AccessTools.Method(gathering, "get_S", Type.EmptyTypes);
                    weaponProfile = AccessTools.Method(OptionalTypes.Find("PathOfValheiman", "PassiveTree.WeaponAffixes"), "For", new[] { typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid) });
                    fighting = AccessTools.Method(subjects, "Fighting", new[] { profileType });
                    onReload = AccessTools.Method(subjects, "On", new[] { trigger });
                    statGet = AccessTools.Method(OptionalTypes.Find("PathOfValheiman", "PassiveTree.StatSet"), "Get", new[] { stat, subjects });
                    statClamp = AccessTools.Method(OptionalTypes.Find("PathOfValheiman", "PassiveTree.StatText"), "Clamp", new[] { stat, typeof(float) });
                    instantStat = Enum.Parse(stat, "InstantActionChance"); reloadTrigger = Enum.Parse(trigger, "ReloadStart");
                    if (currentStats == null || weaponProfile == null || fighting == null || onReload == null || statGet == null || statClamp == null) throw new InvalidOperationException("Reload tooltip API changed");
                    tooltipBound = true;
                }
                // The chain is: current stat set, a weapon profile for this item and the local
                // player, fighting subjects narrowed to the reload-start trigger, then the raw
                // InstantActionChance, which is clamped. A null stat set leaves the bonus at 0.
                if (tooltipBound) { var s = currentStats.Invoke(null, null);
                    if (s != null) { var profile = weaponProfile.Invoke(null, new object[] { item, true, false, Player.m_localPlayer });
                        var fightingSubjects = fighting.Invoke(null, new[] { profile });
                        fightingSubjects = onReload.Invoke(fightingSubjects, new[] { reloadTrigger });
                        float raw = (float)statGet.Invoke(s, new[] { instantStat, fightingSubjects }); other = (float)statClamp.Invoke(null, new object[] { instantStat, raw }); } }
            } catch (Exception ex) {
                if (!tooltipFailed) UnityEngine.Debug.LogWarning("[VUU] Reload tooltip chance unavailable: " + ex.Message);
                tooltipFailed = true; tooltipBound = false; }
            // A non-finite bonus counts as 0. For example, quality 10 with a bonus of 0.15 yields
            // (0.2 + 0.15) * 100 = 35.
            if (float.IsNaN(other) || float.IsInfinity(other)) other = 0f;
            return Combined(quality, other) * 100f;
        }
        /// <summary>
        /// Two percent per quality level, with quality clamped to 0..50: quality 4 gives 8, quality
        /// 60 gives 100 and negative quality gives 0.
        /// </summary>
        internal static int Chance(int quality) { return Math.Max(0, Math.Min(50, quality)) * 2; }
        /// <summary>
        /// The result is a probability in 0..1. A negative bonus is ignored rather than subtracted,
        /// and quality 40 (0.8) plus 0.5 is capped at 1.
        /// </summary>
        internal static float Combined(int quality, float other) { return Math.Max(0f, Math.Min(1f, Chance(quality) / 100f + Math.Max(0f, other))); }
        internal static bool Eligible(ItemDrop.ItemData item) { return item != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows && item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload; }
        /// <summary>
        /// Scans the player's private action queue for the first reload of an eligible crossbow.
        /// Returns null when the queue value is missing or no such entry exists.
        /// </summary>
        internal static Player.MinorActionData Queued(Player player) { var queue = QueueField.GetValue(player) as List<Player.MinorActionData>; if (queue == null) return null; foreach (var entry in queue) if (entry.m_type == Player.MinorActionData.ActionType.Reload && Eligible(entry.m_item)) return entry; return null; }
        private static Cycle State(ItemDrop.ItemData item) { return cycles.GetValue(item, delegate { return new Cycle(); }); }
        /// <summary>
        /// Runs inside the other add-on's reload postfix, taking its clamped probability and
        /// returning the merged one. Marking the cycle as rolled stops Process from rolling a
        /// second time for the same reload. A total of 1 or more is returned as 1.000001, just
        /// above 1.
        /// </summary>
        internal static float AddChance(float chance, Player player) {
            if (!StationLimits.Active || player != Player.m_localPlayer) return chance;
            var queued = Queued(player); if (queued == null) return chance;
            State(queued.m_item).Rolled = true;
            float total = Combined(queued.m_item.m_quality, chance);
            return total >= 1f ? 1.000001f : total;
        }
        /// <summary>
        /// Patches the other add-on's reload postfix once its type can be found; until then it
        /// returns quietly and tries again on the next call. Any error, including MergeChance
        /// rejecting the method body, sets failed permanently, which also disables Process.
        /// </summary>
        internal static void Install() {
            if (installed || failed) return;
            var queueType = OptionalTypes.Find("PathOfValheiman", "PassiveTree.InstantReload+Queue");
            if (queueType == null) return;
            try {
                var method = AccessTools.Method(queueType, "Postfix", new[] { typeof(Player), typeof(bool) });
                if (method == null) throw new InvalidOperationException("PoV instant reload hook missing");
                new Harmony("local.valheim.ultimateupgrades.reload.compat").Patch(method, null, null,
                    new HarmonyMethod(AccessTools.Method(typeof(InstantReload), "MergeChance")));
                installed = true;
            } catch (Exception ex) {
                failed = true; UnityEngine.Debug.LogWarning("[VUU] Instant reload compatibility unavailable: " + ex.Message);
            }
        }
        /// <summary>
        /// After the StatText.Clamp call the clamped float is on the stack. Loading argument 0 (the
        /// Player) and calling AddChance(float, Player) leaves the merged float in its place.
        /// </summary>
        private static IEnumerable<CodeInstruction> MergeChance(IEnumerable<CodeInstruction> source) {
            var code = new List<CodeInstruction>(); int matches = 0;
            foreach (var instruction in source) {
                code.Add(instruction);
                var method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType.FullName == "PassiveTree.StatText" && method.Name == "Clamp" && method.ReturnType == typeof(float)) {
                    // Add the VUU term to that single returned probability;
                    // do no second roll.
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InstantReload), "AddChance")));
                    matches++;
                }
            }
            // Zero matches or several matches mean the body does not have the expected shape, so
            // the patch is refused by throwing.
            if (matches != 1) throw new InvalidOperationException("Expected one PoV reload probability clamp; found " + matches);
            return code;
        }
        /// <summary>
        /// Called after a reload is queued. A duration already at or below 0 means the reload was
        /// made instant before this postfix ran, so the method only records success. Otherwise it
        /// rolls once per cycle with the quality chance alone: at quality 10 the chance is 20, so
        /// any Random.value of 0.2 or more ends the attempt.
        /// </summary>
        internal static void Process(Player player) {
            if (!StationLimits.Active || player != Player.m_localPlayer || failed) return;
            var queued = Queued(player); if (queued == null) return;
            var cycle = State(queued.m_item);
            if (queued.m_duration <= 0f) {
                cycle.Rolled = true;
                cycle.Success = true;
                return;
            }
            if (cycle.Rolled) return;
            cycle.Rolled = true;
            int chance = Chance(queued.m_item.m_quality);
            if (chance < 100 && UnityEngine.Random.value >= chance / 100f) return;
            // On success the whole cost (rate times duration) is paid up front, so a drain of 10
            // over 2.5 uses 25 stamina. Drains and duration are then zeroed so the reload finishes
            // at once.
            if (queued.m_staminaDrain > 0f) player.UseStamina(queued.m_staminaDrain * queued.m_duration);
            if (queued.m_eitrDrain > 0f) player.UseEitr(queued.m_eitrDrain * queued.m_duration);
            queued.m_staminaDrain = 0f; queued.m_eitrDrain = 0f; queued.m_duration = 0f; cycle.Success = true; }
        internal static void Loaded(Player player, ItemDrop.ItemData item) {
            if (player != Player.m_localPlayer || item == null) return;
            // The cycle entry is removed whether or not it succeeded, so the next reload of this
            // item starts with Rolled and Success cleared.
            Cycle cycle; bool success = cycles.TryGetValue(item, out cycle) && cycle.Success; cycles.Remove(item);
            if (!StationLimits.Active || !success || !DamageText.instance) return;
            string label = BattleElement.Local("Instant Reload!", "Моментальная Перезарядка!", "Миттєве Перезаряджання!");
            DamageText.instance.ShowText(DamageText.TextType.Normal, player.transform.position + Vector3.up * 2f, "<size=180%><color=#39FF14><b>" + label + "</b></color></size>", false); }
        internal static string Description(ItemDrop.ItemData item, int quality) {
            if (!StationLimits.Active || !Eligible(item)) return "";
            // Returns an empty string when inactive or for anything but a crossbow that requires
            // reloading. The percentage is shown with up to two decimals.
            return "\n<color=orange>" + BattleElement.Local("Instant Reload", "Моментальная Перезарядка", "Миттєве Перезаряджання") + ": " + DisplayChance(item, quality).ToString("0.##") + "%</color>\n" +
                BattleElement.Local("Total includes current PathOfValheiman bonuses, up to 100%. One roll per reload cycle.", "Итог включает текущие бонусы PathOfValheiman, максимум 100%. Одна проверка за цикл перезарядки.", "Підсумок включає поточні бонуси PathOfValheiman, максимум 100%. Одна перевірка за цикл перезаряджання."); }
        [HarmonyPatch(typeof(Player), "Awake")] private static class Ready { [HarmonyPostfix] private static void Postfix() { Install(); } }
        [HarmonyPatch(typeof(Player), "QueueReloadAction")] private static class Queue {
            /// <summary>
            /// Installing at the first priority lets the compatibility patch be in place before the
            /// reload is handled.
            /// </summary>
            [HarmonyPriority(Priority.First), HarmonyPrefix] private static void Prefix() { Install(); }
            /// <summary>
            /// Last priority and ordering after the other add-on let Process see the queue entry
            /// after that add-on's postfix, and therefore AddChance, has run.
            /// </summary>
            [HarmonyPriority(Priority.Last), HarmonyPostfix, HarmonyAfter("treextr.pathofvalheiman")] private static void Postfix(Player __instance) { Process(__instance); }
        }
        [HarmonyPatch(typeof(Player), "SetWeaponLoaded")] private static class Complete { [HarmonyAfter("treextr.pathofvalheiman"), HarmonyPostfix] private static void Postfix(Player __instance, ItemDrop.ItemData __0) { Loaded(__instance, __0); } }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { __result += Description(__0, __1); } }
        private sealed class Cycle { internal bool Rolled; internal bool Success; }
        /// <summary>
        /// Holds per-item reload state that is released with the item. Rolled means this cycle's
        /// roll is spent, and Success means the reload was made instant.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cycle> cycles = new ConditionalWeakTable<ItemDrop.ItemData, Cycle>();
        private static readonly FieldInfo QueueField = AccessTools.Field(typeof(Player), "m_actionQueue");
        private static bool installed; private static bool failed;
        private static MethodInfo currentStats, weaponProfile, fighting, onReload, statGet, statClamp;
        private static object instantStat, reloadTrigger;
        private static bool tooltipBound; private static bool tooltipFailed;
    }
}
