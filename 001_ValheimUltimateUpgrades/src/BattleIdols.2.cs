/*
 * Battle idols mark an item by storing an encoded tier and effect choice in its custom data under
 * Key. Bonuses totals those marks over the local player's equipped items. Harmony hooks then feed
 * the totals into attacks, skill levels, block power and tooltips. Pierce, blunt, slash and block
 * bonuses scale by a percent, while the two magic effects add flat skill levels. Ready becomes
 * true only once the block transpiler has found its single call site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimUltimateUpgrades
{
    internal static class BattleIdols
    {
        /// <summary>
        /// The presence of this custom-data key is what marks an item as battle-bound, and its
        /// value is the Encode string.
        /// </summary>
        internal const string Key = "local.valheim.ultimateupgrades.battle.v1";
        /// <summary>
        /// Amounts run parallel to Effects and are indexed by effect, e.g. 200 for blunt.
        /// </summary>
        internal static readonly int[] Amounts = { 20, 200, 500, 20, 30, 30 };
        /// <summary>
        /// Index order matters: 0–2 are damage percents, 3 is a block percent, and 4–5 are flat
        /// skill levels, which is why Tooltip adds "%" only when effect &lt; 4.
        /// </summary>
        internal static readonly string[] Effects = { "Pierce", "Blunt", "Slash", "Block", "Elemental", "Blood" };
        /// <summary>
        /// These localization tokens run parallel to Effects; DamageRow uses them to locate rows in
        /// the game's tooltip, and Tooltip uses them as labels.
        /// </summary>
        internal static readonly string[] Tokens = { "$item_pierce", "$item_blunt", "$item_slash", "$se_block", "$skill_elementalmagic", "$skill_bloodmagic" };
        internal static bool Ready;
        private static bool committing;
        private static readonly FieldInfo Left = AccessTools.Field(typeof(Player), "m_leftItem");
        private static readonly FieldInfo Right = AccessTools.Field(typeof(Player), "m_rightItem");
        private static readonly FieldInfo Owner = AccessTools.Field(typeof(SEMan), "m_character");

        /// <summary>
        /// For example, tier 3 gives "Upgrader3Weapon"; IdolChance appends its suffix to this name
        /// for the blood variant.
        /// </summary>
        internal static string Idol(int tier) { return "Upgrader" + tier + "Weapon"; }
        internal static bool Bound(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey(Key); }
        /// <summary>
        /// Tiers 0–7 and effects 0–5 keep the index inside the six-entry parallel arrays.
        /// </summary>
        internal static bool Valid(int tier, int effect) { return tier >= 0 && tier < 8 && effect >= 0 && effect < 6; }
        internal static string Encode(int tier, int effect)
        {
            if (!Valid(tier, effect)) throw new ArgumentException("Invalid battle choice");
            // Example: Encode(2, 1) gives "1|2|Blunt"; Decode rejects any value whose first field
            // is not "1".
            return "1|" + tier + "|" + Effects[effect];
        }
        internal static bool Decode(string value, out int tier, out int effect)
        {
            tier = -1;
            effect = -1;
            // Both outs stay -1 on every failure path; values over 80 characters are rejected
            // before splitting.
            if (string.IsNullOrEmpty(value) || value.Length > 80) return false;
            var parts = value.Split('|');
            if (parts.Length != 3 || parts[0] != "1" || !int.TryParse(parts[1], out tier)) return false;
            // IndexOf is case-sensitive and returns -1 for an unknown name, which Valid then
            // rejects.
            effect = Array.IndexOf(Effects, parts[2]);
            return Valid(tier, effect);
        }
        internal static float[] Bonuses(Player player)
        {
            var values = new float[6];
            // Returns all six zeros when protection idols are inactive or the player is missing,
            // so callers can always index the array.
            if (!ProtectionIdols.Active || !player) return values;
            var left = Left.GetValue(player) as ItemDrop.ItemData;
            var right = Right.GetValue(player) as ItemDrop.ItemData;
            int tier;
            int effect;
            foreach (var item in player.GetInventory().GetEquippedItems().Distinct())
            {
                if (!ProtectionIdols.Eligible(item) || !Bound(item)) continue;
                if (ProtectionIdols.Bound(item)) continue;
                // Armor counts whenever it is worn; any other item counts only while it sits in
                // the left or right hand.
                if (!ProtectionIdols.Armor(item) && !ReferenceEquals(item, left) && !ReferenceEquals(item, right)) continue;
                if (!Decode(item.m_customData[Key], out tier, out effect)) continue;
                // The decoded tier does not affect the amount, and matching marks stack: two blunt
                // items give 400.
                values[effect] += Amounts[effect];
            }
            return values;
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class DamagePreview
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = instructions.ToList();
                var get = AccessTools.Method(typeof(HitData.DamageTypes), "GetTooltipString", new Type[] { typeof(Skills.SkillType) });
                var count = 0;
                for (var i = 0; i < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt) continue;
                    // Each call to DamageTypes.GetTooltipString(skill) is redirected to
                    // DamageTooltip. The inserted Ldarg_0 pushes GetTooltip's item argument as the
                    // extra third parameter. The labels move to it so that branches still land
                    // before the pushed argument, and i++ leaves i on the call being rewritten.
                    if (!object.Equals(code[i].operand, get)) continue;
                    var argument = new CodeInstruction(OpCodes.Ldarg_0);
                    argument.labels.AddRange(code[i].labels);
                    code[i].labels.Clear();
                    code.Insert(i++, argument);
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(BattleIdols), "DamageTooltip");
                    count++;
                }
                // Throwing here aborts the patch if the game's method no longer has exactly two
                // such calls.
                if (count != 2) throw new InvalidOperationException("Battle damage preview: expected 2 calls, found " + count);
                return code;
            }
        }
        internal static void EnhanceAttack(Player player, HitData hit)
        {
            if (hit == null) return;
            var values = Bonuses(player);
            // Worked example: blunt bonus 200 turns 100 blunt into 100 × (1 + 2) = 300.
            hit.m_damage.m_pierce *= 1f + values[0] / 100f;
            hit.m_damage.m_blunt *= 1f + values[1] / 100f;
            hit.m_damage.m_slash *= 1f + values[2] / 100f;
        }
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        private static class AttackBonus
        {
            [HarmonyPostfix]
            private static void Postfix(SEMan __instance, ref HitData __1) { EnhanceAttack(Owner.GetValue(__instance) as Player, __1); }
        }
        internal static void EnhanceSkill(Player player, Skills.SkillType type, ref float level)
        {
            var name = type.ToString();
            if (name != "ElementalMagic" && name != "BloodMagic") return;
            // Adds flat levels: one elemental idol raises ElementalMagic by 30; index 4 is
            // elemental and 5 is blood.
            level += Bonuses(player)[name == "ElementalMagic" ? 4 : 5];
        }
        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class SkillBonus
        {
            [HarmonyPostfix]
            private static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1) { EnhanceSkill(Owner.GetValue(__instance) as Player, __0, ref __1); }
        }
        /// <summary>
        /// Example: one block idol (20) turns power 50 into 50 × 1.2 = 60.
        /// </summary>
        internal static float EnhanceBlock(float power, Humanoid owner) { return power * (1f + Bonuses(owner as Player)[3] / 100f); }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockBonus
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = instructions.ToList();
                var get = AccessTools.Method(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(float) });
                var count = 0;
                for (var i = 0; i < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt) continue;
                    if (!object.Equals(code[i].operand, get)) continue;
                    // The GetBlockPower result is already on the stack, so pushing this (the
                    // Humanoid) and calling EnhanceBlock(power, owner) replaces it with the
                    // boosted value.
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BattleIdols), "EnhanceBlock")));
                    count++;
                }
                // Ready is set before the throw so it reflects the outcome even when patching
                // fails.
                Ready = count == 1;
                if (!Ready) throw new InvalidOperationException("Battle block integration: expected 1 call, found " + count);
                return code;
            }
        }
        /// <summary>
        /// Returns the worn totals plus the hovered item's own mark when that item is not already
        /// counted. The tooltip therefore shows the bonus as if the item were equipped, without
        /// counting it twice.
        /// </summary>
        internal static float[] PreviewBonuses(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            var values = Bonuses(player);
            if (!ProtectionIdols.Active || !ProtectionIdols.Eligible(item) || ProtectionIdols.Bound(item)) return values;
            // This mirrors Bonuses' hand and armor filter, so "equipped" means "already included
            // in values".
            var equipped = player && player.GetInventory().GetEquippedItems().Contains(item)
                && (ProtectionIdols.Armor(item) || ReferenceEquals(Left.GetValue(player), item) || ReferenceEquals(Right.GetValue(player), item));
            int tier;
            int effect;
            if (!equipped && Bound(item) && Decode(item.m_customData[Key], out tier, out effect)) values[effect] += Amounts[effect];
            return values;
        }
        /// <summary>
        /// Example: "$item_blunt: &lt;color=orange&gt;10&lt;/color&gt;" with total 30 and added 20
        /// becomes "$item_blunt: &lt;color=orange&gt;30 (+20)&lt;/color&gt;". The text comes back
        /// unchanged when nothing was added or either marker is missing.
        /// </summary>
        internal static string DamageRow(string text, string token, float total, float added)
        {
            if (added <= 0) return text;
            var marker = token + ": <color=orange>";
            var start = text.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return text;
            start += marker.Length;
            var end = text.IndexOf("</color>", start, StringComparison.Ordinal);
            if (end < 0) return text;
            return text.Substring(0, start) + total.ToString("0.##") + " (+" + added.ToString("0.##") + ")" + text.Substring(end);
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPowerTooltip")]
        private static class BlockPreview
        {
            [HarmonyPostfix]
            private static void Postfix(ref float __result) { __result = EnhanceBlock(__result, Player.m_localPlayer); }
        }
        /// <summary>
        /// Scales pierce, blunt and slash by the preview bonuses and builds the game's tooltip from
        /// the scaled values. It then annotates each damage row with the difference from the
        /// unscaled damage.
        /// </summary>
        public static string DamageTooltip(ref HitData.DamageTypes original, Skills.SkillType skill, ItemDrop.ItemData item)
        {
            var values = PreviewBonuses(item);
            var modified = original;
            modified.m_pierce *= 1f + values[0] / 100f;
            modified.m_blunt *= 1f + values[1] / 100f;
            modified.m_slash *= 1f + values[2] / 100f;
            var text = modified.GetTooltipString(skill);
            text = DamageRow(text, Tokens[0], modified.m_pierce, modified.m_pierce - original.m_pierce);
            text = DamageRow(text, Tokens[1], modified.m_blunt, modified.m_blunt - original.m_blunt);
            return DamageRow(text, Tokens[2], modified.m_slash, modified.m_slash - original.m_slash);
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetStatusEffectTooltip")]
        private static class ItemTooltip
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result) { __result += Tooltip(__instance); }
        }
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            if (!Bound(item)) return "";
            int tier;
            int effect;
            // A bound item whose value fails Decode gets a warning line rather than nothing.
            if (!Decode(item.m_customData[Key], out tier, out effect)) return "\nBattle mark unreadable (Метка сражения не прочитана)";
            // Example: a Blood mark shows "+30" without "%", since skill effects add levels.
            return "\n\n<color=orange>Battle idol (Идол сражения)</color>\n" + Tokens[effect] + ": <color=orange>+" + Amounts[effect] + (effect < 4 ? "%" : "") + "</color>" + "\nWhile equipped (Пока экипировано)";
        }
    }
}
