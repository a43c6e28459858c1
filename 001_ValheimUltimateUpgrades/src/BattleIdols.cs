/*
 * Battle idols leave an "1|tier|effect" mark in an item's custom data, and Bonuses adds up the
 * marks on equipped items into six values: percent pierce, blunt, slash and block, plus flat
 * levels for elemental and blood magic. Harmony patches apply those values to outgoing hits, block
 * power and magic skill levels. Other patches rewrite item tooltips to show what equipping would
 * change. IdolChance names idols and their blood variants, registers the variant prefabs, and
 * consumes an idol to stamp a target with a blessing or a curse. ResistanceDegreeRows hooks a row
 * method of another assembly only when that type is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ValheimUltimateUpgrades;
static class BattleIdols
{
    /// <summary>
    /// Custom-data key whose presence marks a battle binding; it is also passed to IdolCurse to
    /// pick out this kind of curse.
    /// </summary>
    internal const string Key = "local.valheim.ultimateupgrades.battle.v1";
    /// <summary>
    /// Indexed by tier 0-7. For effects 0-3 the value is a percent; for effects 4-5 it is added as
    /// whole skill levels, so tier 4 pierce gives +10% and tier 4 ELEVATION gives +10 levels.
    /// </summary>
    internal static readonly int[] Amounts = { 2, 3, 4, 5, 10, 12, 15, 18 };
    /// <summary>
    /// Order matters: index 0-2 scale damage, 3 scales block, 4 goes to ElementalMagic and 5 to
    /// BloodMagic. The names themselves are what Encode writes into item data.
    /// </summary>
    internal static readonly string[] Effects = { "pierce", "blunt", "slash", "block", "ELEVATION", "SANGUIMANCY" };
    /// <summary>
    /// These run parallel to Effects. They serve both as tooltip labels and, for 0-2, as DamageRow
    /// search keys.
    /// </summary>
    internal static readonly string[] Tokens = {"$inventory_pierce","$inventory_blunt","$inventory_slash","$inventory_blockarmor","$skill_elementalmagic","$skill_bloodmagic"};
    /// <summary>
    /// True only after the BlockAttack transpiler has patched exactly one GetBlockPower call.
    /// </summary>
    internal static bool Ready;
    static bool committing;
    static readonly FieldInfo Left = typeof(Humanoid).GetField("m_leftItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo Right = typeof(Humanoid).GetField("m_rightItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Read by the SEMan postfixes to find which character a status manager belongs to.
    /// </summary>
    static readonly FieldInfo Owner = typeof(SEMan).GetField("m_character", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Prefab name of the battle idol of a tier, e.g. tier 3 gives "Upgrader3Weapon".
    /// </summary>
    internal static string Idol(int tier) => "Upgrader" + tier + "Weapon";
    /// <summary>
    /// Checks only that the key exists; the stored value may still fail Decode.
    /// </summary>
    internal static bool Bound(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey(Key);
    /// <summary>
    /// The tier range matches the eight entries of Amounts.
    /// </summary>
    internal static bool Valid(int tier, int effect) => tier >= 0 && tier < 8 && effect >= 0 && effect < Effects.Length;
    /// <summary>
    /// Example: tier 2, effect 1 encodes as "1|2|blunt"; the leading "1" is the format marker that
    /// Decode insists on.
    /// </summary>
    internal static string Encode(int tier, int effect) { if (!Valid(tier, effect)) throw new ArgumentException("Invalid battle choice"); return "1|" + tier + "|" + Effects[effect]; }
    /// <summary>
    /// Fails on empty input, more than 80 chars, a part count other than three, a wrong marker or
    /// an unknown effect name. Outputs may be partly set on failure, e.g. "1|9|pierce" leaves tier
    /// 9 but returns false.
    /// </summary>
    internal static bool Decode(string value, out int tier, out int effect) { tier = -1; effect = -1; if (string.IsNullOrEmpty(value) || value.Length > 80) return false; var p = value.Split('|'); if (p.Length != 3 || p[0] != "1" || !int.TryParse(p[1], out tier)) return false; effect = Array.IndexOf(Effects, p[2]); return Valid(tier, effect); }
    /// <summary>
    /// Returns all zeros when the system is off or there is no player. Each equipped item counts
    /// once (Distinct) if it is eligible, battle-bound, not bound as non-weapon protection, and is
    /// armor or sits in a hand slot; its amount is multiplied by IdolCurse.Sign.
    /// </summary>
    internal static float[] Bonuses(Player player)
    {
        var data = new float[Effects.Length]; if (!ProtectionIdols.Active || !player) return data;
        var left = Left.GetValue(player) as ItemDrop.ItemData; var right = Right.GetValue(player) as ItemDrop.ItemData;
        foreach (var item in player.GetInventory().GetEquippedItems().Distinct())
            if (ProtectionIdols.Eligible(item) && Bound(item) && (!ProtectionIdols.Bound(item) || ProtectionIdols.Weapon(item)) && (ProtectionIdols.Armor(item) || ReferenceEquals(item, left) || ReferenceEquals(item, right)) && Decode(item.m_customData[Key], out var tier, out var effect)) data[effect] += Amounts[tier] * IdolCurse.Sign(item, Key);
        return data;
    }
    /// <summary>
    /// Inside the static GetTooltip, each call to DamageTypes.GetTooltipString(skill) gets the item
    /// argument pushed and becomes a call to DamageTooltip(ref damage, skill, item). The call's
    /// labels move to the inserted load so branches still reach the full argument sequence. Any
    /// count other than two throws, so a partial rewrite is never returned.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class DamagePreview{[HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){var code=instructions.ToList(); var get=AccessTools.Method(typeof(HitData.DamageTypes),"GetTooltipString",new[]{typeof(Skills.SkillType)}); int calls=0; for(int i=0;i<code.Count;i++)if(code[i].opcode==OpCodes.Call||code[i].opcode==OpCodes.Callvirt)if(Equals(code[i].operand,get)){var arg=new CodeInstruction(OpCodes.Ldarg_0); arg.labels.AddRange(code[i].labels); code[i].labels.Clear(); code.Insert(i++,arg); code[i].opcode=OpCodes.Call; code[i].operand=AccessTools.Method(typeof(BattleIdols),"DamageTooltip"); calls++;} if(calls!=2)throw new InvalidOperationException("Battle damage preview: expected 2 calls, found "+calls); return code;}}
    /// <summary>
    /// Each physical type is multiplied by 1 + bonus/100, clamped at zero: +15 slash gives 1.15,
    /// and a cursed -120 gives 0 rather than negative damage.
    /// </summary>
    internal static void EnhanceAttack(Player player, HitData hit) { if (hit == null) return; var data = Bonuses(player); hit.m_damage.m_pierce *= Math.Max(0f, 1 + data[0] / 100f); hit.m_damage.m_blunt *= Math.Max(0f, 1 + data[1] / 100f); hit.m_damage.m_slash *= Math.Max(0f, 1 + data[2] / 100f); }
    /// <summary>
    /// A non-player owner casts to null, Bonuses then returns zeros, and the factor stays 1.
    /// </summary>
    internal static float EnhanceBlock(float power, Humanoid owner) => power * Math.Max(0f, 1 + Bonuses(owner as Player)[3] / 100f);
    /// <summary>
    /// __1 is the hit, ModifyAttack's second argument, changed after the game's own modifiers have
    /// run.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))] static class AttackBonus { [HarmonyPostfix] static void Postfix(SEMan __instance, ref HitData __1) => EnhanceAttack(Owner.GetValue(__instance) as Player, __1); }
    /// <summary>
    /// Right after the GetBlockPower(float) result is on the stack, this inserts "this" and a call
    /// to EnhanceBlock, which replaces the power with the scaled value before BlockAttack uses it.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")] static class BlockBonus{[HarmonyTranspiler] static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){var code=instructions.ToList();var power=AccessTools.Method(typeof(ItemDrop.ItemData),"GetBlockPower",new[]{typeof(float)});int n=0;for(int i=0;i<code.Count;i++)if((code[i].opcode==OpCodes.Call||code[i].opcode==OpCodes.Callvirt)&&Equals(code[i].operand,power)){code.Insert(++i,new CodeInstruction(OpCodes.Ldarg_0));code.Insert(++i,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(BattleIdols),nameof(EnhanceBlock))));n++;}Ready=n==1;if(!Ready)throw new InvalidOperationException("Battle block integration: expected 1 call, found "+n);return code;}}
    /// <summary>
    /// The shown block power is scaled by the local player's equipped bonuses, not by the item
    /// being viewed.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPowerTooltip")] static class BlockPreview{[HarmonyPostfix] static void Postfix(ref float __result){__result=EnhanceBlock(__result,Player.m_localPlayer);}}
    /// <summary>
    /// Compares the enum by name and adds flat levels, clamped so the result is never below zero;
    /// other skills are left unchanged.
    /// </summary>
    internal static void EnhanceSkill(Player player, Skills.SkillType type, ref float level)
    {
        string name = type.ToString(); if (name != "ElementalMagic" && name != "BloodMagic") return;
        level = Math.Max(0f, level + Bonuses(player)[name == "ElementalMagic" ? 4 : 5]);
    }
    /// <summary>
    /// __0 is the skill and __1 the level, raised by reference after SEMan's own changes.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))] static class SkillBonus { [HarmonyPostfix] static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1) => EnhanceSkill(Owner.GetValue(__instance) as Player, __0, ref __1); }
    /// <summary>
    /// Starts from the bonuses already worn and adds the viewed item's own mark only when it is not
    /// already counted as equipped, so the tooltip shows the result of wearing it. When the system
    /// is off or the item cannot carry the mark, the worn bonuses are returned unchanged.
    /// </summary>
    internal static float[] PreviewBonuses(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer; var data = Bonuses(player);
        if (!ProtectionIdols.Active || !ProtectionIdols.Eligible(item) || ProtectionIdols.Bound(item) && !ProtectionIdols.Weapon(item)) return data;
        bool equipped = player && player.GetInventory().GetEquippedItems().Contains(item) && (ProtectionIdols.Armor(item) || ReferenceEquals(Left.GetValue(player), item) || ReferenceEquals(Right.GetValue(player), item));
        if (!equipped && Bound(item) && Decode(item.m_customData[Key], out var tier, out var effect)) data[effect] += Amounts[tier] * IdolCurse.Sign(item, Key);
        return data;
    }
    /// <summary>
    /// Replaces the first "token: &lt;color=orange&gt;…&lt;/color&gt;" value with the total and a
    /// signed change; with total 24 and added 4 the value becomes "24 (+4)". A zero change or a
    /// missing row leaves the text as it is.
    /// </summary>
    internal static string DamageRow(string text, string token, float total, float added)
    {
        if (added == 0) return text;
        string needle = token + ": <color=orange>"; int start = text.IndexOf(needle, StringComparison.Ordinal); if (start < 0) return text;
        start += needle.Length; int after = text.IndexOf("</color>", start, StringComparison.Ordinal); if (after < 0) return text;
        return text.Substring(0, start) + total.ToString("0.##") + " (" + (added > 0 ? "+" : "") + added.ToString("0.##") + ")" + text.Substring(after);
    }
    /// <summary>
    /// Applies each SE_Stats effect's flat damage modifier when its attack skill matches or is All,
    /// and every SE_Stats effect's percentage modifiers whatever the skill.
    /// </summary>
    internal static HitData.DamageTypes StatusDamage(HitData.DamageTypes damage, Skills.SkillType skill, Player player)
    {
        if (!player) return damage;
        var manager = player.GetSEMan(); if (manager == null) return damage;
        foreach (var effect in manager.GetStatusEffects()) { var stats = effect as SE_Stats; if (stats == null) continue;
            if (stats.m_modifyAttackSkill == skill || stats.m_modifyAttackSkill == Skills.SkillType.All) damage.Modify(stats.m_damageModifier);
            damage.Modify(stats.m_percentigeDamageModifiers); }
        return damage;
    }
    /// <summary>
    /// Adds the battle mark text after the game's status-effect section of the tooltip.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetStatusEffectTooltip")] static class ItemTooltip { [HarmonyPostfix] static void Postfix(ItemDrop.ItemData __instance, ref string __result) { __result += Tooltip(__instance); } }
    /// <summary>
    /// Order: status effects, then the battle percentages, then Megingjord, then formatting. Each
    /// row then shows its total and its difference from the unmodified values. Elemental rows can
    /// change only through status effects or Megingjord.
    /// </summary>
    public static string DamageTooltip(ref HitData.DamageTypes original, Skills.SkillType skill, ItemDrop.ItemData item)
    {
        var bonus = PreviewBonuses(item); var damage = StatusDamage(original, skill, Player.m_localPlayer);
        damage.m_pierce *= Math.Max(0f, 1 + bonus[0] / 100f); damage.m_blunt *= Math.Max(0f, 1 + bonus[1] / 100f); damage.m_slash *= Math.Max(0f, 1 + bonus[2] / 100f);
        damage = Megingjord.Damage(damage, Megingjord.Equipped(Player.m_localPlayer), skill);
        var text = damage.GetTooltipString(skill);
        text = DamageRow(text, Tokens[0], damage.m_pierce, damage.m_pierce - original.m_pierce); text = DamageRow(text, Tokens[1], damage.m_blunt, damage.m_blunt - original.m_blunt); text = DamageRow(text, Tokens[2], damage.m_slash, damage.m_slash - original.m_slash);
        text = DamageRow(text,"$inventory_fire",damage.m_fire,damage.m_fire-original.m_fire);text=DamageRow(text,"$inventory_frost",damage.m_frost,damage.m_frost-original.m_frost);text=DamageRow(text,"$inventory_lightning",damage.m_lightning,damage.m_lightning-original.m_lightning);text=DamageRow(text,"$inventory_poison",damage.m_poison,damage.m_poison-original.m_poison);text=DamageRow(text,"$inventory_spirit",damage.m_spirit,damage.m_spirit-original.m_spirit); return text;
    }
    /// <summary>
    /// A curse takes precedence over the mark's description. A "%" is shown only for effects 0-3,
    /// so tier 7 ELEVATION reads "+18".
    /// </summary>
    internal static string Tooltip(ItemDrop.ItemData item)
    {
        if (!Bound(item)) return "";
        if (IdolCurse.Has(item,Key)) return "\n\n"+IdolCurse.Description(item,Key);
        if (!Decode(item.m_customData[Key], out var tier, out var effect)) return "\nBattle mark unreadable (Метка сражения не прочитана)";
        return "\n\n<color=orange>Battle idol (Идол сражения)</color>\n"+Tokens[effect]+" "+BattleElement.Local("(battle idol)","(идол сражения)","(ідол битви)")+": <color=orange>+"+Amounts[tier]+(effect<4?"%":"")+"</color>\nWhile equipped (Пока экипировано)"+BattleElement.Tooltip(item);
    }
}
static class IdolChance
{
    /// <summary>
    /// Appended to a prefab name to form the blood variant that always succeeds.
    /// </summary>
    internal const string Suffix = "_VUU_FallenBlood";
    /// <summary>
    /// Variant prefabs by name; an entry whose object has been destroyed fails Unity's bool check
    /// and is rebuilt.
    /// </summary>
    static readonly Dictionary<string, GameObject> crafted = new Dictionary<string, GameObject>();
    static GameObject root;
    internal static string Id(string original, bool blood) => blood ? original + Suffix : original;
    internal static bool IsBlood(ItemDrop.ItemData item) => ProtectionIdols.Prefab(item).EndsWith(Suffix, StringComparison.Ordinal);
    /// <summary>
    /// Matches protection and battle idol names and their blood variants for tiers 0-7.
    /// </summary>
    internal static bool IsIdol(ItemDrop.ItemData item)
    {
        var id = ProtectionIdols.Prefab(item);
        for (int i = 0; i < 8; i++)
            if (id == ProtectionRules.Idol(i) || id == BattleIdols.Idol(i) || id == Id(ProtectionRules.Idol(i),true) || id == Id(BattleIdols.Idol(i),true)) return true;
        return false;
    }
    /// <summary>
    /// Returns the tier of the first matching name, or -1 for anything else.
    /// </summary>
    internal static int Tier(string id) { for (int i = 0; i < 8; i++) if (id == ProtectionRules.Idol(i) || id == BattleIdols.Idol(i) || id == Id(ProtectionRules.Idol(i),true) || id == Id(BattleIdols.Idol(i),true)) return i; return -1; }
    /// <summary>
    /// Idols get their risk line, and battle idols also get BattleElement's rule for their tier.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class OriginTooltip { [HarmonyPostfix] static void Postfix(ItemDrop.ItemData __0, ref string __result) { if (IsIdol(__0)) { var tier = Tier(ProtectionIdols.Prefab(__0)); __result += "\n\n" + Risk(IsBlood(__0), tier); string id = ProtectionIdols.Prefab(__0); if (id == BattleIdols.Idol(tier) || id == Id(BattleIdols.Idol(tier),true)) __result += "\n" + BattleElement.Rule(tier); } } }
    /// <summary>
    /// Tier 0 gives 90% and each tier removes 10, so tier 7 gives 20%; out of range gives 0.
    /// </summary>
    internal static int Percent(int tier) => tier < 0 || tier >= 8 ? 0 : 90 - tier * 10;
    /// <summary>
    /// Blood skips the roll; otherwise tier 4 (50%) succeeds on a roll of 0.45 and fails on 0.5.
    /// </summary>
    internal static bool Succeeds(bool blood, int tier, float roll) => tier >= 0 && tier < 8 && (blood || roll < Percent(tier) / 100f);
    /// <summary>
    /// Example for tier 2: "70% blessing / 30% curse".
    /// </summary>
    internal static string Risk(bool blood, int tier) { string success="Found idol: "+Percent(tier)+"% blessing / "+(100-Percent(tier))+"% curse. Item is preserved."; string successRu="Найденный идол: благословение "+Percent(tier)+"%; проклятие "+(100-Percent(tier))+"%. Предмет сохраняется."; string successUk="Знайдений ідол: благословення "+Percent(tier)+"%; прокляття "+(100-Percent(tier))+"%. Предмет зберігається."; return blood?L10n.Choose("Blood of the Fallen: 100% success.","Кровь Падшего: успех 100%."):BattleElement.Local(success,successRu,successUk);}
    /// <summary>
    /// Sets the original's chances from its tier (an unknown name gives tier -1, so 0) and creates
    /// or reuses the blood variant. The variant gets a name suffix and chance 1, and the variant,
    /// not the original, is registered and returned.
    /// </summary>
    internal static GameObject Register(GameObject original)
    {
        if (!original) return null;
        original.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = Percent(Tier(original.name)) / 100f;
        original.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 0f;
        string id = Id(original.name, true);
        if (!crafted.TryGetValue(id, out var prefab) || !prefab)
        {
            prefab = Copy(original, ref root, "VUU crafted idol prefabs", id);
            var item = prefab.GetComponent<ItemDrop>(); item.m_itemData.m_shared.m_name += " — $vuu_fallenblood"; item.m_itemData.m_shared.m_upgradeChance = 1; item.m_itemData.m_shared.m_breakChance = 0; crafted[id] = prefab;
        }
        return Add(prefab);
    }
    /// <summary>
    /// A copy of the idol prefab named id, under root (made on first use), with its own item data,
    /// for a variant of that idol.
    /// </summary>
    internal static GameObject Copy(GameObject original, ref GameObject root, string rootName, string id)
    {
        // The inactive, persistent parent keeps the copies inactive in the hierarchy and keeps
        // them through scene loads.
        if (!root) { root = new GameObject(rootName); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); }
        var prefab = UnityEngine.Object.Instantiate(original, root.transform, false); prefab.name = id;
        var item = prefab.GetComponent<ItemDrop>(); var source = original.GetComponent<ItemDrop>(); item.m_itemData = source.m_itemData.Clone();
        // The shared data gets a shallow MemberwiseClone, so setting the variant's name or chances
        // does not touch the original's fields; nested references are still shared. The drop
        // prefab points at the copy.
        item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source.m_itemData.m_shared, null); item.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }
    /// <summary>
    /// Puts a made prefab into the database and the scene, where the game finds items by name.
    /// </summary>
    internal static GameObject Add(GameObject prefab)
    {
        var db = ObjectDB.instance;
        // UpdateRegisters is invoked only on first insertion, so the database's name lookup
        // includes the new prefab.
        if (!db.m_items.Contains(prefab)) { db.m_items.Add(prefab); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null); }
        var scene = ZNetScene.instance;
        if (scene)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // Keyed by the name's stable hash, which is how the scene resolves prefabs by name;
            // repeat calls overwrite the same entry.
            named[prefab.name.GetStableHashCode()] = prefab;
        }
        return prefab;
    }
    /// <summary>
    /// Blood idols pass roll 0, which Succeeds ignores anyway; others use Unity's random value.
    /// </summary>
    internal static bool Attempt(Player player, ItemDrop.ItemData target, ItemDrop.ItemData idol, string key, string stamp,out string message) => Commit(player,target,idol,key,stamp,IsBlood(idol)?0:UnityEngine.Random.value,out message);
    /// <summary>
    /// A check failure returns false with an empty message and consumes nothing. Once checks pass,
    /// the idol is removed first, and both outcomes stamp the key; Dictionary.Add throws if the key
    /// already exists. A failure also sets the curse key to "1" and returns a warning message.
    /// </summary>
    internal static bool Commit(Player player, ItemDrop.ItemData target, ItemDrop.ItemData idol, string key, string stamp,float roll,out string message)
    {
        message = "";
        var inventory = player.GetInventory();
        if (!IsIdol(idol) || !inventory.GetAllItems().Contains(target) || !inventory.GetAllItems().Contains(idol) || idol.m_stack < 1 || ProtectionIdols.Blocks(target, key)) return false;
        bool success = Succeeds(IsBlood(idol), Tier(ProtectionIdols.Prefab(idol)),roll);
        if (!inventory.RemoveItem(idol, 1)) { message = "Could not consume idol (Не удалось использовать идол)"; return false; }
        if (success)
        {
            target.m_customData ??= new Dictionary<string, string>(); target.m_customData.Add(key, stamp);
            // A successful battle binding also gets an element rolled for the idol's tier.
            if(key==BattleIdols.Key)BattleElement.Roll(target,Tier(ProtectionIdols.Prefab(idol)));
        }
        else { target.m_customData ??= new Dictionary<string, string>(); target.m_customData.Add(key, stamp); target.m_customData[IdolCurse.Key(key)] = "1"; message = BattleElement.Local("CURSED! Item preserved. Remove the curse with a matching dispelling idol.","ПРОКЛЯТИЕ! Предмет сохранён. Снимите проклятие идолом рассеивания того же материала.","ПРОКЛЯТТЯ! Предмет збережено. Зніміть прокляття ідолом розсіювання того самого матеріалу."); }
        Play(player, success);
        return success;
    }
    /// <summary>
    /// Takes the first scene prefab whose CraftingStation has m_upgrader set and plays its success
    /// or fail effect at the player. Errors are only logged, so the stamp already written stays.
    /// </summary>
    internal static void Play(Player player, bool success)
    {
        try
        {
            var scene = ZNetScene.instance; if (!scene) return;
            var forge = scene.m_prefabs.Where(x=>x).Select(x=>x.GetComponent<CraftingStation>()).FirstOrDefault(x=>x&&x.m_upgrader);
            if (!forge) { UnityEngine.Debug.LogWarning("[Valheim Ultimate Upgrades] Forge of Potential effects unavailable"); return; }
            var effect = success ? forge.m_craftItemDoneEffects : forge.m_craftItemDoneFailEffects;
            effect.Create(player.transform.position, Quaternion.identity);
        }
        catch (Exception exception) { UnityEngine.Debug.LogWarning("[Valheim Ultimate Upgrades] Idol effect: " + exception.Message); }
    }
}
/// <summary>
/// Optional integration: prefixes another assembly's resistance rows with a degree label and
/// regroups them in tooltips.
/// </summary>
static class ResistanceDegreeRows
{
    static bool installed;
    internal static void Install()
    {
        // installed is set once the type is found, even if the method is missing, so the lookup is
        // not repeated; a missing type allows a retry on the next call.
        if (installed) return;
        var target = OptionalTypes.Find("PathOfValheiman", "PassiveTree.VanillaResists");
        if (target == null) return;
        var getter = AccessTools.Method(target, "Row", new[] { typeof(HitData.DamageType), typeof(HitData.DamageModifier), typeof(bool) });
        installed = true;
        if (getter == null) return;
        new Harmony("local.valheim.ultimateupgrades.resistance.degree").Patch(getter, postfix: new HarmonyMethod(typeof(ResistanceDegreeRows), nameof(Postfix)));
    }
    /// <summary>
    /// Only the six resistant and weak degrees get a label; Weak with Fire gives "$inventory_weak
    /// VS $inventory_fire", localized when possible. The StartsWith check keeps repeat calls from
    /// adding a second label.
    /// </summary>
    internal static string Format(HitData.DamageType type, HitData.DamageModifier modifier, string original)
    {
        if (string.IsNullOrEmpty(original)) return original;
        string degree;
        switch (modifier)
        {
            case HitData.DamageModifier.Resistant: degree = "resistant"; break;
            case HitData.DamageModifier.Weak: degree = "weak"; break;
            case HitData.DamageModifier.VeryResistant: degree = "veryresistant"; break;
            case HitData.DamageModifier.VeryWeak: degree = "veryweak"; break;
            case HitData.DamageModifier.SlightlyResistant: degree = "slightlyresistant"; break;
            case HitData.DamageModifier.SlightlyWeak: degree = "slightlyweak"; break;
            default: return original;
        }
        string label = "$inventory_" + degree + " VS $inventory_" + type.ToString().ToLowerInvariant();
        if (Localization.instance != null) label = Localization.instance.Localize(label);
        if (original.StartsWith(label + "\n", StringComparison.Ordinal)) return original;
        return label + "\n" + original;
    }
    /// <summary>
    /// Rows keep their original text while StationLimits is inactive.
    /// </summary>
    static void Postfix(HitData.DamageType __0, HitData.DamageModifier __1, ref string __result) { if (StationLimits.Active) __result = Format(__0, __1, __result); }
    /// <summary>
    /// Walks the tip's Rows list by reflection. A header with a label and no value, followed by a
    /// row of the same type containing "%", is regrouped when its label equals one of the localized
    /// degree labels. The header then shows "$inventory_dmgmod" with the degree as its value, the
    /// claim is indented, and i skips the pair. Writing both rows back into the list keeps the
    /// changes even if the rows are value types boxed by the list.
    /// </summary>
    internal static void Group(object tip)
    {
        if (tip == null || Localization.instance == null) return;
        var rows = tip.GetType().GetField("Rows"); var list = rows == null ? null : rows.GetValue(tip) as System.Collections.IList; if (list == null) return;
        for (int i=0;i+1<list.Count;i++)
        {
            var header=list[i]; var claim=list[i+1]; if (header==null||claim==null||header.GetType()!=claim.GetType()) continue;
            var type=header.GetType(); var label=type.GetField("Label");var value=type.GetField("Value");var indent=type.GetField("Indent");var muted=type.GetField("Muted");
            if (label==null||value==null||indent==null) continue;
            string heading=label.GetValue(header) as string; if (string.IsNullOrEmpty(heading) || !string.IsNullOrEmpty(value.GetValue(header) as string)) continue;
            string claimText=(label.GetValue(claim) as string)+" "+(value.GetValue(claim) as string); if (!claimText.Contains("%")) continue;
            bool ours=false; foreach (var degree in new[]{"slightlyresistant","resistant","veryresistant","slightlyweak","weak","veryweak"}) { foreach (var element in new[]{"blunt","slash","pierce","fire","frost","lightning","poison","spirit"}) if (heading==Localization.instance.Localize("$inventory_"+degree+" VS $inventory_"+element)) { ours=true;break;} if (ours) break; } if (!ours) continue;
            label.SetValue(header,Localization.instance.Localize("$inventory_dmgmod")); value.SetValue(header,heading); indent.SetValue(header,false); if(muted!=null)muted.SetValue(header,false);
            indent.SetValue(claim,true); list[i]=header;list[i+1]=claim;i++;
        }
    }
}
