/*
 * Adds two kinds of weapon bonus through Harmony patches. A weapon can carry one stored elemental
 * stat, kept as a short string in its custom data, which a postfix adds to every GetDamage result
 * and a tooltip line reports. For the local player's bows and crossbows, the ammunition removal
 * inside UseAmmo is rerouted so that a quality-based roll can spend health instead of ammunition.
 * Attack.Start is post-patched to raise the projectile count by quality. Per-attack state lives in
 * weak tables keyed by the Attack object, and clones have the added projectiles subtracted again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimUltimateUpgrades
{
    // One separately awarded extra elemental-damage stat on a weapon, stored in the item's custom data.
    internal static class BattleElement
    {
        /// <summary>
        /// Custom-data key that holds the stamp. Award refuses to write when the key already
        /// exists, so each weapon gets at most one stat and it is never replaced.
        /// </summary>
        internal const string Key = "local.valheim.ultimateupgrades.element.v1";
        /// <summary>
        /// Percent chances indexed by tier 0–7. Chance returns 0 outside that range, e.g. tier 3
        /// gives 20 and tier 8 gives 0.
        /// </summary>
        internal static readonly int[] Chances = { 5, 10, 15, 20, 25, 30, 35, 40 };
        /// <summary>
        /// Index order matches Add's branches: 0 fire, 1 frost, 2 spirit, 3 poison, 4 lightning.
        /// The names become tooltip token suffixes.
        /// </summary>
        internal static readonly string[] Types = { "FireResistLevel", "FrostResistLevel", "SpiritResistLevel", "PoisonResistLevel", "LightningResistLevel" };

        internal static int Chance(int tier) { return tier >= 0 && tier < Chances.Length ? Chances[tier] : 0; }

        /// <summary>
        /// Accepts only "1|type|amount" with type 0–4 and amount 5–100, e.g. "1|2|40" yields spirit
        /// +40, while "1|5|40", "2|0|40" or "1|0|4" fail. On false the outputs may hold partly
        /// parsed values, so use them only on true.
        /// </summary>
        internal static bool Decode(string stamp, out int type, out int amount)
        {
            type = -1; amount = 0;
            if (string.IsNullOrEmpty(stamp) || stamp.Length > 32) return false;
            string[] parts = stamp.Split('|');
            if (parts.Length != 3 || parts[0] != "1" || !int.TryParse(parts[1], out type) || type < 0 || type >= 5 || !int.TryParse(parts[2], out amount)) return false;
            return amount >= 5 && amount <= 100;
        }

        /// <summary>
        /// The stat counts only while the idol feature is active, the item passes the weapon check
        /// and it is bound. If any of these fails, the stored stamp is ignored but stays in the
        /// custom data.
        /// </summary>
        internal static bool Read(ItemDrop.ItemData item, out int type, out int amount)
        {
            type = -1; amount = 0;
            string stamp;
            return ProtectionIdols.Active && ProtectionIdols.Weapon(item) && BattleIdols.Bound(item) && item.m_customData.TryGetValue(Key, out stamp) && Decode(stamp, out type, out amount);
        }

        internal static bool Has(ItemDrop.ItemData item) { int type, amount; return Read(item, out type, out amount); }

        // Deterministic seam: the caller supplies the random roll.
        internal static bool Award(ItemDrop.ItemData item, int tier, float roll, int type, int amount)
        {
            // The roll succeeds when it is below Chance(tier)/100, e.g. tier 0 needs a roll under
            // 0.05. The type and amount ranges mirror Decode, so any stamp written here decodes.
            if (!ProtectionIdols.Weapon(item) || !BattleIdols.Bound(item) || tier < 0 || tier >= 8 || item.m_customData.ContainsKey(Key) || roll < 0f || !(roll < Chance(tier) / 100f) || type < 0 || type >= 5 || amount < 5 || amount > 100) return false;
            item.m_customData.Add(Key, "1|" + type + "|" + amount);
            return true;
        }

        internal static void Roll(ItemDrop.ItemData item, int tier)
        {
            if (!ProtectionIdols.Weapon(item)) return; // weapon only.
            // Unity's integer Range excludes its upper bound, so type is 0–4 and amount 5–100,
            // each equally likely.
            Award(item, tier, UnityEngine.Random.value, UnityEngine.Random.Range(0, 5), UnityEngine.Random.Range(5, 101));
        }

        /// <summary>
        /// Adds to the damage struct passed by ref. Nothing is stored, so the bonus is applied
        /// again on every GetDamage call.
        /// </summary>
        internal static void Add(ItemDrop.ItemData item, ref HitData.DamageTypes damage)
        {
            int type, amount;
            if (!Read(item, out type, out amount)) return;
            if (type == 0) damage.m_fire += amount;
            else if (type == 1) damage.m_frost += amount;
            else if (type == 2) damage.m_spirit += amount;
            else if (type == 3) damage.m_poison += amount;
            else if (type == 4) damage.m_lightning += amount;
        }

        /// <summary>
        /// The postfix runs after GetDamage(int, float) has built its result, so the flat amount is
        /// added on top of that method's own calculation.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        private static class Damage { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) { Add(__instance, ref __result); } }

        /// <summary>
        /// Ukrainian takes precedence. Otherwise L10n.Choose picks between English and Russian.
        /// </summary>
        internal static string Local(string en, string ru, string uk) { return L10n.Ukrainian ? uk : L10n.Choose(en, ru); }
        internal static string Rule(int tier) { return Local("Weapon only: ", "Только оружие: ", "Лише зброя: ") + Chance(tier) + Local("% chance of +5–100 random elemental damage. One of five types, equally likely.", "% шанс на +5–100 случайного магического урона. Один из пяти равновероятных типов.", "% шанс на +5–100 випадкової магічної шкоди. Один із п'яти рівноймовірних типів."); }
        internal static string Slots(ItemDrop.ItemData item) { return ProtectionIdols.Weapon(item) ? Local("One battle idol and one protection idol. No replacement.", "Один идол сражения и один идол защиты. Без замены.", "Один ідол битви та один ідол захисту. Без заміни.") : Local("One idol total. No replacement.", "Всего один идол. Без замены.", "Лише один ідол. Без заміни."); }
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            int type, amount;
            // The "$inventory_" token plus a Types name is left for the game's localization to
            // resolve. Returns empty when Read fails, so the tooltip is unchanged.
            return Read(item, out type, out amount) ? "\n" + Local("Idol damage", "Урон идола", "Шкода ідола") + ": $inventory_" + Types[type] + " <color=orange>+" + amount + "</color>" : "";
        }
    }

    // Chance for the local player's bows and crossbows to keep ammunition, paid with 1 health per projectile in the volley.
    internal static class GhostArrow
    {
        private static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly FieldInfo Character = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo Projectiles = AccessTools.Field(typeof(Attack), "m_projectiles");
        private static readonly FieldInfo Bursts = AccessTools.Field(typeof(Attack), "m_projectileBursts");
        /// <summary>
        /// Marks attacks whose volley was paid for with health. The weak table lets finished Attack
        /// objects be collected without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, SavedVolley> Saved = new ConditionalWeakTable<Attack, SavedVolley>();
        private static bool compatibilityInstalled;
        /// <summary>
        /// Static bool field of the optional mod, set to true whenever a volley is saved. It stays
        /// null if that mod or field isn't found.
        /// </summary>
        private static FieldInfo PovAmmoSaved;

        /// <summary>
        /// Clears any mark left from an earlier shot of the same Attack object before a new removal
        /// is decided, and retries the compatibility setup.
        /// </summary>
        internal static void Begin(Attack attack)
        {
            Saved.Remove(attack);
            EnsureCompatibility();
        }

        internal static bool SavedAttack(Attack attack) { SavedVolley ignored; return attack != null && Saved.TryGetValue(attack, out ignored); }

        /// <summary>
        /// Prefix for the optional mod's Charge(Player, Attack, int). For a saved local-player
        /// attack it skips that method and reports true; otherwise the method runs normally.
        /// </summary>
        internal static bool ExtraAmmoPrefix(Player __0, Attack __1, int __2, ref bool __result)
        {
            if (!SavedAttack(__1) || __0 == null || __0 != Player.m_localPlayer) return true;
            __result = true; return false;
        }

        // One-time reflective registration avoids a hard dependency on the optional mod.
        private static void EnsureCompatibility()
        {
            // The flag is set only after a successful patch. When the mod or its members are
            // missing, the lookup repeats on each Begin call.
            if (compatibilityInstalled) return;
            Type attackType = OptionalTypes.Find("PathOfValheiman", "PassiveTree.ProjectileMods+Attack_FireProjectileBurst");
            MethodInfo extraMethod = attackType == null ? null : AccessTools.Method(attackType, "Charge", new Type[] { typeof(Player), typeof(Attack), typeof(int) });
            Type helper = OptionalTypes.Find("PathOfValheiman", "PassiveTree.ProjectileMods");
            // Return type and field type are checked before patching, so a member of a different
            // shape is never patched.
            if (extraMethod == null || extraMethod.ReturnType != typeof(bool) || helper == null) return;
            FieldInfo saved = AccessTools.Field(helper, "ammoSaved");
            if (saved == null || saved.FieldType != typeof(bool)) return;
            new Harmony("local.valheim.ultimateupgrades.ghostarrow.compat").Patch(extraMethod, prefix: new HarmonyMethod(AccessTools.Method(typeof(GhostArrow), "ExtraAmmoPrefix")));
            PovAmmoSaved = saved; compatibilityInstalled = true;
        }

        [HarmonyPatch(typeof(Attack), "UseAmmo")]
        private static class AmmoPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Attack __instance) { Begin(__instance); }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo original = AccessTools.Method(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });
                MethodInfo replacement = AccessTools.Method(typeof(GhostArrow), "Consume");
                int found = 0; List<CodeInstruction> output = new List<CodeInstruction>();
                foreach (CodeInstruction instruction in instructions) if (instruction.Calls(original))
                {
                    // Labels and exception blocks move to the new first instruction, so branches
                    // that targeted the original call still land at the start of the replacement
                    // sequence.
                    CodeInstruction attack = new CodeInstruction(OpCodes.Ldarg_0); attack.labels.AddRange(instruction.labels); attack.blocks.AddRange(instruction.blocks);
                    output.Add(attack); output.Add(new CodeInstruction(OpCodes.Call, replacement)); found++;
                }
                else output.Add(instruction);
                // Anything other than exactly one match throws, so the patch fails rather than
                // rewriting the wrong call or none.
                if (found != 1) throw new InvalidOperationException("Ghost Arrow: expected one ammunition removal, found " + found);
                return output;
            }
        }

        /// <summary>
        /// Zero below quality 10; otherwise 40 plus the quality rounded down to tens, capped at
        /// 100. Quality 10 gives 50, 25 gives 60, and 60 or more gives 100.
        /// </summary>
        internal static int Chance(int quality) { return quality >= 10 ? Math.Min(100, 40 + Math.Min(100, quality) / 10 * 10) : 0; }
        /// <summary>
        /// Qualifies only unstackable items that are not destroyed when broken and whose skill type
        /// name is Bows or Crossbows.
        /// </summary>
        internal static bool Ranged(ItemDrop.ItemData item) { if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize != 1 || item.m_shared.m_destroyBroken) return false; string t = item.m_shared.m_skillType.ToString(); return t == "Bows" || t == "Crossbows"; }
        /// <summary>
        /// The health cost is projectiles times bursts, computed in long and capped at
        /// int.MaxValue, e.g. 3 projectiles in 2 bursts cost 6. Non-positive inputs give 0.
        /// </summary>
        internal static int Cost(int projectiles, int bursts) { return projectiles <= 0 || bursts <= 0 ? 0 : (int)Math.Min((long)projectiles * bursts, int.MaxValue); }
        /// <summary>
        /// Health must exceed the cost strictly, so 6 health cannot pay a cost of 6. A cost of 0
        /// never procs.
        /// </summary>
        internal static bool Proc(int quality, float health, float roll, int cost = 1) { return cost > 0 && health > cost && Chance(quality) > 0 && roll < Chance(quality) / 100f; }
        /// <summary>
        /// Called in place of RemoveItem. Returning true without removing anything leaves the
        /// ammunition in the inventory while UseAmmo carries on as if it was spent.
        /// </summary>
        internal static bool Consume(Inventory inventory, ItemDrop.ItemData ammo, int count, Attack attack)
        {
            Begin(attack);
            Player player = Character.GetValue(attack) as Player; ItemDrop.ItemData bow = Weapon.GetValue(attack) as ItemDrop.ItemData;
            int cost = Cost((int)Projectiles.GetValue(attack), (int)Bursts.GetValue(attack));
            // Single ammo-resolution seam: both normal and projectile-burst shots enter vanilla UseAmmo.
            if (StationLimits.Active && player != null && player == Player.m_localPlayer && !player.IsStaggering() && Ranged(bow) && count == 1 && ammo != null && ammo.m_stack >= 1 && inventory.ContainsItem(ammo) && Chance(bow.m_quality) > 0 && Proc(bow.m_quality, player.GetHealth(), UnityEngine.Random.value, cost)) { player.UseHealth(cost); Saved.Add(attack, new SavedVolley()); if (PovAmmoSaved != null) PovAmmoSaved.SetValue(null, true); return true; }
            // Any failed condition falls through to the normal removal, so ammunition is consumed
            // as in the base game.
            return inventory.RemoveItem(ammo, count);
        }
        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            // Returns an empty string for an inactive feature, a non-ranged item or quality below
            // 10, leaving the tooltip unchanged.
            if (!StationLimits.Active || !Ranged(item) || Chance(quality) == 0) return "";
            string title = BattleElement.Local("Ghost Arrow", "Призрачная Стрела", "Примарна Стріла");
            string text = BattleElement.Local(" chance to preserve ammunition, spending 1 health per arrow or bolt in the entire volley (including bursts). One roll per attack. Requires ammunition and health greater than the volley cost; otherwise ammunition is consumed normally.", " шанс сохранить боеприпасы, потратив 1 здоровье за каждую стрелу или болт полного залпа (включая очереди). Одна проверка шанса на атаку. Нужны боеприпасы и здоровье больше стоимости залпа; иначе боеприпасы расходуются как обычно.", " шанс зберегти боєприпаси, витративши 1 здоров'я за кожну стрілу або болт повного залпу (включно з чергами). Одна перевірка шансу на атаку. Потрібні боєприпаси та здоров'я понад вартість залпу; інакше боєприпаси витрачаються як звичайно.");
            return "\n\n<color=orange>" + title + "</color>\n" + Chance(quality) + "%" + text;
        }

        private sealed class SavedVolley { }

        /// <summary>
        /// Postfix on the six-argument GetTooltip. __0 is the item and __1 the quality being shown,
        /// so the text follows the displayed quality.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { __result += Description(__0, __1); } }
    }

    // Extra projectiles per volley for the local player's bows and crossbows: +1 per 5 quality, up to +20.
    internal static class ElvenSniper
    {
        /// <summary>
        /// Returns true at most once per attack, and only when a positive bonus was recorded, by
        /// flipping Notified.
        /// </summary>
        internal static bool ClaimNotice(Attack attack) { Applied a; if (!StationLimits.Active || attack == null || !Bonuses.TryGetValue(attack, out a) || a.Bonus <= 0 || a.Notified) return false; a.Notified = true; return true; }
        private sealed class Applied { internal int Bonus; internal bool Notified; }
        /// <summary>
        /// Holds the bonus added to each Attack. The entry also stops Apply from running twice for
        /// one attack.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Applied> Bonuses = new ConditionalWeakTable<Attack, Applied>();
        private static readonly FieldInfo Projectiles = AccessTools.Field(typeof(Attack), "m_projectiles");
        /// <summary>
        /// Quality is clamped to 0–100 and then divided by 5: quality 4 gives 0, 12 gives 2, and
        /// 100 or more gives 20.
        /// </summary>
        internal static int Amount(int quality) { return Math.Max(0, Math.Min(100, quality)) / 5; }

        internal static void Apply(Attack attack, Humanoid owner, ItemDrop.ItemData weapon, bool started)
        {
            // started is Start's return value, so only an attack that actually began is modified.
            if (!started || !StationLimits.Active || attack == null || owner == null || owner != Player.m_localPlayer || !GhostArrow.Ranged(weapon)) return;
            Applied existing;
            if (Bonuses.TryGetValue(attack, out existing)) return; // never count the same attack twice.
            int bonus = Amount(weapon.m_quality), projectiles = (int)Projectiles.GetValue(attack);
            if (bonus <= 0 || projectiles <= 0) return;
            // The sum is computed in long and capped. The recorded Bonus is the actual increase,
            // e.g. 1 base projectile plus 4 gives 5 and records 4.
            int total = (int)Math.Min((long)projectiles + bonus, int.MaxValue);
            Projectiles.SetValue(attack, total);
            Bonuses.Add(attack, new Applied { Bonus = total - projectiles });
        }

        internal static void CleanClone(Attack source, Attack clone)
        {
            Applied saved;
            if (source == null || clone == null || ReferenceEquals(source, clone) || !Bonuses.TryGetValue(source, out saved)) return;
            // A clone copied from a boosted attack carries the raised count. Subtracting the
            // recorded bonus, floored at 0, returns it to the base, e.g. 5 back to 1.
            Projectiles.SetValue(clone, Math.Max(0, (int)Projectiles.GetValue(clone) - saved.Bonus));
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class StartPatch
        {
            /// <summary>
            /// Priority.First and HarmonyBefore place this postfix ahead of other Start postfixes,
            /// including the one under the named Harmony id. Those later postfixes read the raised
            /// projectile count.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            [HarmonyBefore("treextr.pathofvalheiman")]
            [HarmonyPostfix]
            private static void Postfix(Attack __instance, Humanoid __0, ItemDrop.ItemData __5, bool __result)
            {
                Apply(__instance, __0, __5, __result);
            }
        }

        [HarmonyPatch(typeof(Attack), "Clone")]
        private static class ClonePatch { [HarmonyPostfix] private static void Postfix(Attack __instance, Attack __result) { CleanClone(__instance, __result); } }

        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            // Uses the quality argument rather than the item's own quality, so the tooltip matches
            // the quality being displayed.
            return StationLimits.Active && GhostArrow.Ranged(item) && Amount(quality) > 0
                ? "\n\n<color=orange>" + BattleElement.Local("Hail of Arrows", "Град Стрел", "Град Стріл") + "</color>\n" + BattleElement.Local("Additional projectiles per volley: +", "Дополнительные снаряды в каждом залпе: +", "Додаткові снаряди в кожному залпі: +") + Amount(quality)
                : "";
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { __result += Description(__0, __1); } }
    }
}
