/*
 * Stamps items with blessings and curses from protection and battle idols, and handles the
 * dispelling idols that remove them. It also holds idol-fusion helpers, block-power growth and a
 * localization layer. A blessing is the encoded value stored in an item's m_customData under its
 * family key. A curse is the same stamp plus a marker entry under Protection or Battle. Mods turns
 * a cursed protection stamp into damage-modifier pairs, and Factors multiplies those into one
 * factor per resistance type for worn armor and held items. Dispel clears both entries by
 * consuming a dispelling idol of the stamp's tier, and Register and Words create and name those
 * idols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class IdolCurse
    {
        /// <summary>
        /// Marker keys for a curse; only their presence in m_customData is checked, never their
        /// value.
        /// </summary>
        internal const string Protection = "local.valheim.ultimateupgrades.curse.protection.v1";
        internal const string Battle = "local.valheim.ultimateupgrades.curse.battle.v1";
        /// <summary>
        /// Parent object passed by ref to IdolChance.Copy when dispelling idol prefabs are made.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// One dispelling idol prefab per tier, reused by Register.
        /// </summary>
        private static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
        /// <summary>
        /// Reflected hand slots, read in Factors so that a cursed item held in either hand counts
        /// alongside armor.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Left = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly System.Reflection.FieldInfo Right = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        /// <summary>
        /// Any family other than BattleIdols.Key maps to the protection marker.
        /// </summary>
        internal static string Key(string family) { return family == BattleIdols.Key ? Battle : Protection; }
        internal static bool Has(ItemDrop.ItemData item, string family) { return item != null && item.m_customData != null && item.m_customData.ContainsKey(Key(family)); }
        /// <summary>
        /// Multiplier of -1 for a cursed item and +1 otherwise.
        /// </summary>
        internal static int Sign(ItemDrop.ItemData item, string family) { return Has(item, family) ? -1 : 1; }
        internal static string Id(int tier) { return "VUU_DispellingIdol_" + tier; }
        internal static string Name() { return BattleElement.Local("Dispelling Idol", "Идол Рассеивания", "Ідол Розсіювання"); }
        internal static string Title() { return BattleElement.Local("Curse", "Проклятие", "Прокляття"); }
        /// <summary>
        /// Succeeds only for a cursed item whose stamp also decodes; on failure the tier stays -1.
        /// </summary>
        internal static bool Read(ItemDrop.ItemData item, string family, out int tier)
        {
            tier = -1;
            return Has(item, family) && ReadApplied(item, family, out tier);
        }
        /// <summary>
        /// Reads the stamp whether or not it is cursed. Only the two known families are accepted,
        /// and each is decoded with its own family's decoder.
        /// </summary>
        internal static bool ReadApplied(ItemDrop.ItemData item, string family, out int tier)
        {
            tier = -1;
            string value;
            if (item == null || item.m_customData == null || (family != BattleIdols.Key && family != ProtectionRules.Key) || !item.m_customData.TryGetValue(family, out value)) return false;
            int percent;
            return family == BattleIdols.Key ? BattleIdols.Decode(value, out tier, out percent) : ProtectionRules.Decode(value, out tier, out int[] types);
        }
        /// <summary>
        /// Maps resistance index 1 to 2, 7 to 8 and any other to 6; Mods casts the result to a
        /// DamageModifier.
        /// </summary>
        internal static int Weakness(int resistance)
        {
            switch (resistance) { case 1: return 2; case 7: return 8; default: return 6; }
        }
        /// <summary>
        /// Returns an empty list unless idols are active, the item carries the protection curse,
        /// and its stamp decodes. Entry i pairs the damage type named by
        /// ProtectionRules.Types[first[i]] with Weakness(second[i]), so second must be at least as
        /// long as first. Enum.Parse throws if a name is not a DamageType.
        /// </summary>
        internal static List<HitData.DamageModPair> Mods(ItemDrop.ItemData item)
        {
            var result = new List<HitData.DamageModPair>();
            string value;
            if (!ProtectionIdols.Active || !Has(item, ProtectionRules.Key) || !item.m_customData.TryGetValue(ProtectionRules.Key, out value) || !ProtectionRules.Decode(value, out int tier, out int[] first, out int[] second)) return result;
            for (int i = 0; i < first.Length; i++) result.Add(new HitData.DamageModPair { m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), ProtectionRules.Types[first[i]]), m_modifier = (HitData.DamageModifier)Weakness(second[i]) });
            return result;
        }
        /// <summary>
        /// Starts with one factor of 1 per ResistanceStacking.Types entry. These stay at 1 when
        /// idols are inactive or there is no player.
        /// </summary>
        internal static double[] Factors(Player player)
        {
            var result = Enumerable.Repeat(1D, ResistanceStacking.Types.Length).ToArray();
            if (!ProtectionIdols.Active || !player) return result;
            // Distinct keeps an item listed twice from being counted twice. Each mod multiplies
            // its type's factor by 1.25 for SlightlyWeak, 1.5 for Weak and 2 otherwise, and types
            // outside the table are skipped. For example, a Weak and a SlightlyWeak curse on the
            // same type give 1.5 × 1.25 = 1.875.
            foreach (var item in player.GetInventory().GetEquippedItems().Distinct().Where(item => ProtectionIdols.Armor(item) || ReferenceEquals(Left.GetValue(player), item) || ReferenceEquals(Right.GetValue(player), item)))
                foreach (var mod in Mods(item)) { int kind = Array.IndexOf(ResistanceStacking.Types, mod.m_type); if (kind >= 0) result[kind] *= mod.m_modifier == HitData.DamageModifier.SlightlyWeak ? 1.25 : (mod.m_modifier == HitData.DamageModifier.Weak ? 1.5 : 2); }
            return result;
        }
        /// <summary>
        /// Builds the curse tooltip text and returns an empty string for an uncursed item. kind
        /// first holds the tier from Read, and the battle branch then overwrites it with the
        /// decoded amount index.
        /// </summary>
        internal static string Description(ItemDrop.ItemData item, string family)
        {
            int kind;
            if (!Read(item, family, out kind)) return "";
            string body = Title() + " — " + L10n.Text(ProtectionRules.Names[kind]);
            // Tokens[percent] is the label; a percent sign is appended only for indexes below 4,
            // and the amount is shown with a minus sign.
            if (family == BattleIdols.Key) { int percent; BattleIdols.Decode(item.m_customData[family], out kind, out percent); body += "\n" + BattleIdols.Tokens[percent] + ": -" + BattleIdols.Amounts[kind] + (percent < 4 ? "%" : ""); }
            else body += SE_Stats.GetDamageModifiersTooltipString(Mods(item));
            return body + "\n" + BattleElement.Local("Active while worn or held. Dispel with an idol of the same material.", "Действует, пока предмет надет или в руках. Снимается идолом рассеивания того же материала.", "Діє, поки предмет вдягнений або в руках. Знімається ідолом розсіювання того самого матеріалу.");
        }
        /// <summary>
        /// A curse takes precedence and shows the curse text. Otherwise the blessing is described
        /// with plus signs, plus the element bonus when BattleElement.Read finds one, or with
        /// ProtectionIdols.Added for protection. The result is empty when no stamp decodes.
        /// </summary>
        internal static string AppliedDescription(ItemDrop.ItemData item, string family)
        {
            if (Has(item, family)) return Description(item, family);
            int kind;
            if (!ReadApplied(item, family, out kind)) return "";
            string body = BattleElement.Local("Blessing", "Благословение", "Благословення") + " — " + L10n.Text(ProtectionRules.Names[kind]);
            if (family == BattleIdols.Key) { int percent; BattleIdols.Decode(item.m_customData[family], out kind, out percent); body += "\n" + BattleIdols.Tokens[percent] + ": +" + BattleIdols.Amounts[kind] + (percent < 4 ? "%" : ""); int element, amount; if (BattleElement.Read(item, out element, out amount)) body += "\n$inventory_" + BattleElement.Types[element] + ": +" + amount; }
            else body += SE_Stats.GetDamageModifiersTooltipString(ProtectionIdols.Added(item));
            return body;
        }
        /// <summary>
        /// Removes the family's blessing or curse from a carried item with a dispelling idol of the
        /// same material (tier), consuming one, which frees that idol slot. Without such an idol or
        /// a readable stamp nothing changes.
        /// </summary>
        internal static bool Dispel(Player player, ItemDrop.ItemData target, string family, out string message)
        {
            message = "";
            // The target must be in the player's own inventory. The stamp's tier picks which idol
            // id, Id(tier), must be carried.
            if (!player || !ReadApplied(target, family, out int tier) || !player.GetInventory().ContainsItem(target)) return false;
            ItemDrop.ItemData idol = ProtectionIdols.Carried(player.GetInventory(), Id(tier));
            // A missing idol and a failed removal give the same message, and the target is left
            // untouched.
            if (idol == null || !player.GetInventory().RemoveItem(idol, 1)) { message = L10n.Text("Not enough idols (Недостаточно идолов)"); return false; }
            // Both the stamp and the curse marker are removed, so a curse and its blessing go
            // together.
            target.m_customData.Remove(family); target.m_customData.Remove(Key(family));
            message = Name() + " — " + L10n.Text(ProtectionRules.Names[tier]);
            return true;
        }
        /// <summary>
        /// The tier's dispelling idol: a copy of its protection idol named Id(tier) ("$vuu_dispel_"
        /// + tier), kept in prefabs and put into the database and the scene as the blood variants
        /// are. Repeatable: a second call finds it in place.
        /// </summary>
        internal static GameObject Register(GameObject idol, int tier)
        {
            // The !prefab check also catches a Unity object that has been destroyed, in which case
            // a fresh copy replaces it.
            if (!prefabs.TryGetValue(tier, out GameObject prefab) || !prefab)
            {
                prefab = IdolChance.Copy(idol, ref root, "VUU dispelling idol prefabs", Id(tier));
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; shared.m_name = "$vuu_dispel_" + tier; shared.m_description = "$vuu_dispel_desc"; prefabs[tier] = prefab;
            }
            // IdolChance.Add runs on every call, including when the prefab came from the cache.
            return IdolChance.Add(prefab);
        }
        /// <summary>
        /// Registers display names for tiers 0–7 and the shared description through the reflected
        /// AddWord. It does nothing before Localization exists and is rerun through L10n.Words when
        /// the language changes.
        /// </summary>
        internal static void Words()
        {
            if (Localization.instance == null) return;
            for (int tier = 0; tier < 8; tier++) AccessTools.Method(typeof(Localization), "AddWord", null, null).Invoke(Localization.instance, new object[] { "vuu_dispel_" + tier, Name() + " — " + L10n.Text(ProtectionRules.Names[tier]) });
            AccessTools.Method(typeof(Localization), "AddWord", null, null).Invoke(Localization.instance, new object[] { "vuu_dispel_desc", BattleElement.Local("Crafted only. Removes one blessing or curse of the same material with 100% success and frees its idol slot. Use in the Idols tab at the matching crafting station.", "Только крафт. Гарантированно снимает одно благословение или проклятие того же материала и освобождает его слот идола. Используйте во вкладке «Идолы» на соответствующей станции крафта.", "Лише крафт. Гарантовано знімає одне благословення або прокляття того самого матеріалу та звільняє його слот ідола. Використовуйте у вкладці «Ідоли» на відповідній станції крафту.") });
        }
    }
    internal static partial class IdolFusion
    {
        private static bool committing;
        /// <summary>
        /// The normal cost uses integer division; for example, IdolChance.Percent 75 gives 1 +
        /// 25/10 = 3. The blood cost comes from BloodCosts. Out-of-range tiers cost 0, which makes
        /// Plan return nothing.
        /// </summary>
        internal static int Required(int tier, bool bloodUpgrade = false)
        {
            if (!bloodUpgrade) { if (tier < 0 || tier >= 8) return 0; return 1 + (100 - IdolChance.Percent(tier)) / 10; }
            if (tier < 0 || tier >= BloodCosts.Length) return 0; return BloodCosts[tier];
        }
        internal static readonly int[] BloodCosts = { 3, 5, 6, 8, 9, 10, 10 };
        /// <summary>
        /// Both families share the same tier input, and bloodUpgrade selects the blood variant id
        /// through IdolChance.Id.
        /// </summary>
        internal static string InputId(int tier, bool battle, bool bloodUpgrade) { return IdolChance.Id(BaseId(tier, battle), bloodUpgrade); }
        internal static bool Station(CraftingStation station) { return station && station.m_upgrader; }
        internal static string BaseId(int tier, bool battle) { return battle ? BattleIdols.Idol(tier) : ProtectionRules.Idol(tier); }
        /// <summary>
        /// Requires the forge view, a current station with m_upgrader set, and no idol operation
        /// already in progress.
        /// </summary>
        internal static bool Available() { return ProtectionIdols.AtForge() && Station(Player.m_localPlayer.GetCurrentCraftingStation()) && !ProtectionIdols.Busy(); }
        internal static int Total(Inventory inv, int tier, bool bloodUpgrade = false) { return Count(inv, tier, false, bloodUpgrade) + Count(inv, tier, true, bloodUpgrade); }
        /// <summary>
        /// Walks the inventory in order and takes from any stack of either family's input id until
        /// the cost is covered. For example, a cost of 3 against stacks of 2 and 5 yields (first,
        /// 2) and (second, 1). If too few idols are carried, the plan covers less than Required.
        /// </summary>
        internal static List<KeyValuePair<ItemDrop.ItemData,int>> Plan(Inventory inv, int tier, bool bloodUpgrade = false)
        {
            var plan = new List<KeyValuePair<ItemDrop.ItemData,int>>();
            int required = Required(tier, bloodUpgrade);
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) { if (required == 0) { break; } string prefab = ProtectionIdols.Prefab(item); if (item.m_stack <= 0 || (prefab != InputId(tier, false, bloodUpgrade) && prefab != InputId(tier, true, bloodUpgrade))) { continue; } int take = Math.Min(required, item.m_stack); plan.Add(new KeyValuePair<ItemDrop.ItemData,int>(item, take)); required -= take; }
            return plan;
        }
        /// <summary>
        /// With no battle idols the result is 0, and with battle idols only it is 100. Otherwise it
        /// is 50 plus 10 per extra battle idol, clamped to 10–90; for example, 2 protection and 5
        /// battle give 80.
        /// </summary>
        internal static int BattlePercent(int protection, int battle) { if (battle <= 0) return 0; if (protection <= 0) return 100; return Math.Max(10, Math.Min(90, 50 + 10 * (battle - protection))); }
        /// <summary>
        /// Supplies UnityEngine.Random.value as the roll to the overload that takes a roll
        /// function.
        /// </summary>
        internal static bool Combine(int tier, out string message, bool bloodUpgrade = false) { return Combine(tier, () => UnityEngine.Random.value, out message, bloodUpgrade); }
    }
    internal static class BlockGrowth
    {
        internal const string Key = "local.valheim.ultimateupgrades.blockgrowth.v1";
        internal static BepInEx.Configuration.ConfigEntry<float> Percent;
        internal static BepInEx.Configuration.ConfigEntry<float> SpecialPercent;
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        /// <summary>
        /// Group 0 means no growth, 1 uses Percent and 2 uses SpecialPercent. Only unstackable
        /// items that are not destroyed when broken qualify. Torches are 1. Bows and the listed
        /// ranged, magic, pickaxe and unarmed skills are 2, other tools are 0, and other weapons
        /// are 1.
        /// </summary>
        internal static int Group(ItemDrop.ItemData.SharedData shared) { if (shared == null || shared.m_maxStackSize != 1 || shared.m_destroyBroken) return 0; string type = shared.m_itemType.ToString(), skill = shared.m_skillType.ToString(); if (type == "Torch") return 1; if (type != "OneHandedWeapon" && type != "TwoHandedWeapon" && type != "TwoHandedWeaponLeft" && type != "Bow" && type != "Tool") return 0; return type == "Bow" || skill == "Bows" || skill == "Crossbows" || skill == "Pickaxes" || skill == "ElementalMagic" || skill == "BloodMagic" || skill == "Unarmed" ? 2 : (type == "Tool" ? 0 : 1); }
        internal static BepInEx.Configuration.ConfigEntry<float> Setting(ItemDrop.ItemData.SharedData shared) { switch (Group(shared)) { case 2: return SpecialPercent; case 1: return Percent; default: return null; } }
        /// <summary>
        /// Rounds halves away from zero, so 2.5 becomes 3.
        /// </summary>
        internal static float Whole(float value) => (float)Math.Round(value, 0, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Compound growth value × (1 + percent/100)^levels, with negative percent or levels
        /// treated as 0. A NaN or negative result returns the input unchanged, and the result is
        /// capped at float.MaxValue.
        /// </summary>
        private static float LegacyScale(float value, int levels, float percent) { double result = value * Math.Pow(1D + Math.Max(0f, percent) / 100D, Math.Max(0, levels)); return double.IsNaN(result) || result < 0D ? value : (float)Math.Min(float.MaxValue, result); }
        internal static float Scale(float value, int levels, float percent) => Whole(LegacyScale(value, levels, percent));
        internal static float Native(ItemDrop.ItemData item, int quality) { return item.m_shared.m_blockPower + Math.Max(0, quality - 1) * item.m_shared.m_blockPowerPerLevel; }
        /// <summary>
        /// Growth replaces the native per-level formula and starts from the base m_blockPower.
        /// Quality is clamped to 100 and quality 1 means 0 levels. For example, block power 10 at
        /// 10% and quality 3 gives 10 × 1.21 = 12.1, which rounds to 12. A percent of 0 or below
        /// only rounds the native value.
        /// </summary>
        internal static float Value(ItemDrop.ItemData item, int quality, float native)
        {
            if (item == null || item.m_shared == null || Enabled == null || !Enabled.Value || item.m_shared.m_blockPower <= 0f) return native;
            var entry = Setting(item.m_shared); if (entry == null) return native; float percent = entry.Value; if (float.IsNaN(percent) || float.IsInfinity(percent)) return native;
            return percent <= 0f ? Whole(native) : Scale(item.m_shared.m_blockPower, Math.Max(0, Math.Min(100, quality) - 1), percent);
        }
        /// <summary>
        /// __0 is the quality argument. Priority.Last runs this postfix after the others, so it
        /// sees and replaces the value they leave.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new Type[] { typeof(int) })]
        private static class BaseBlockPatch { [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix(ItemDrop.ItemData __instance, int __0, ref float __result) { __result = BlockGrowth.Value(__instance, __0, __result); } }
    }
    internal static class L10n
    {
        private static bool settingsPatched;
        /// <summary>
        /// Falls back to "English" when Localization is missing or the call throws.
        /// </summary>
        internal static string Language { get { try { return Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage(); } catch { return "English"; } } }
        internal static bool Ukrainian { get => Language == "Ukrainian"; }
        internal static bool Russian { get { try { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian"; } catch { return false; } } }
        /// <summary>
        /// Ukrainian text is derived from the Russian string through UkrainianCatalog.
        /// </summary>
        internal static string Choose(string en, string ru) { return Ukrainian ? UkrainianCatalog.Text(ru) : (Russian ? ru : en); }
        internal static string Text(string value) { return Ukrainian ? UkrainianCatalog.Text(Translate(value, true)) : Translate(value, Russian); }
        /// <summary>
        /// Replaces substrings pair by pair in catalog order, using pair[1] for English and pair[2]
        /// for Russian, so an earlier replacement can change what later pairs match. Null or empty
        /// input is returned as is.
        /// </summary>
        internal static string Translate(string value, bool ru)
        {
            if (string.IsNullOrEmpty(value)) return value;
            foreach (string[] pair in LanguageCatalog.Pairs) value = value.Replace(pair[0], ru ? pair[2] : pair[1]);
            return value;
        }
        internal static void Words()
        {
            IdolCurse.Words();
            if (Localization.instance != null) AccessTools.Method(typeof(Localization), "AddWord", null, null).Invoke(Localization.instance, new object[] { "vuu_fallenblood", Choose("Blood of the Fallen", "Кровь Падшего") });
        }
        /// <summary>
        /// The two Install calls run on every call. The settings-drawer patch is applied only once,
        /// and only when that optional drawer type is found; getters it cannot find are skipped.
        /// </summary>
        internal static void PatchSettings()
        {
            ResistanceDegreeRows.Install(); ComparisonLayout.Install();
            if (settingsPatched) return; Type entry = OptionalTypes.Find("BepInEx.ConfigDrawers", "BepInEx.ConfigDrawers.Models.SettingEntry"); if (entry == null) return; settingsPatched = true;
            var harmony = new Harmony("local.valheim.ultimateupgrades.language");
            foreach (string method in new[] { "get_DispName", "get_Category", "get_Description", "get_Section" }) { var target = AccessTools.Method(entry, method); if (target != null) harmony.Patch(target, postfix: new HarmonyMethod(typeof(L10n), "SettingText")); }
        }
        /// <summary>
        /// Acts only on entries from this mod's cfg file and leaves empty text alone.
        /// </summary>
        private static void SettingText(object __instance, System.Reflection.MethodBase __originalMethod, ref string __result)
        {
            var config = AccessTools.Property(__instance.GetType(), "ConfigEntry").GetValue(__instance, null) as BepInEx.Configuration.ConfigEntryBase;
            if (config == null || !config.ConfigFile.ConfigFilePath.EndsWith("local.valheim.ultimateupgrades.cfg", StringComparison.OrdinalIgnoreCase)) return;
            if (string.IsNullOrEmpty(__result)) return;
            // A description shaped as "English\n(Russian)" is split at "\n(" and loses the final
            // ")". For example, "Speed\n(Скорость)" gives Choose("Speed", "Скорость").
            if (__originalMethod.Name == "get_Description") { int cut = __result.IndexOf("\n(", StringComparison.Ordinal); if (cut >= 0 && __result.EndsWith(")", StringComparison.Ordinal)) { __result = Choose(__result.Substring(0, cut), __result.Substring(cut + 2, __result.Length - cut - 3)); return; } }
            __result = Text(__result);
            // Nine is the length of "Station: ", so only the prefix is replaced.
            if ((Russian || Ukrainian) && __result.StartsWith("Station: ")) __result = Choose("Station: ", "Станция: ") + __result.Substring(9);
            // A whole-string match in LanguageCatalog.Settings overrides the piecewise result for
            // Russian and Ukrainian.
            if ((Russian || Ukrainian) && LanguageCatalog.Settings.TryGetValue(__result, out string translated)) __result = Ukrainian ? UkrainianCatalog.Text(translated) : translated;
        }
        /// <summary>
        /// Re-registers the mod's words after each language setup, so item names follow the
        /// selected language.
        /// </summary>
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class LanguageChanged { [HarmonyPostfix] private static void Postfix() { L10n.Words(); } }
        /// <summary>
        /// Runs last among tooltip postfixes and passes the finished tooltip through Text.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipLanguage { [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix(ref string __result) { __result = L10n.Text(__result); } }
    }
}
