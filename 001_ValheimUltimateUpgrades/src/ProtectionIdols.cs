/*
 * Lets players bind permanent damage resistances to single, unstackable gear items, store that
 * binding as a short text mark in the item's custom data, and apply it in combat and tooltips.
 * ProtectionRules holds per-tier tables and the mark format; ProtectionIdols reads marks through
 * Added, which feeds worn-armour damage mods, the block path and tooltips by way of Harmony
 * patches. Recipes registers idol recipes once both the object database and the scene prefabs
 * exist. A prefix and postfix pair around crafting carries the marks across an item upgrade. The
 * block transpiler sets CombatReady, which AtForge requires before the idol window is offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class ProtectionRules
    {
        /// <summary>
        /// Key under which the protection mark string is kept in an item's m_customData; its
        /// presence alone makes an item Bound.
        /// </summary>
        internal const string Key = "local.valheim.ultimateupgrades.protection.v1";
        /// <summary>
        /// Order gives the index used by choices; marks store these names, and Enum.Parse turns
        /// them into HitData.DamageType, so each must equal an enum member name.
        /// </summary>
        internal static readonly string[] Types = { "Blunt", "Pierce", "Slash", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
        /// <summary>
        /// Display labels, parallel to Types by index.
        /// </summary>
        internal static readonly string[] TypeLabels = { "Дробящее", "Колющее", "Рубящее", "Огонь", "Холод", "Молния", "Яд", "Дух" };
        /// <summary>
        /// Expected slot count and per-slot degree for marks that begin with version "1", indexed
        /// by tier; Decode returns the matching row as degrees.
        /// </summary>
        internal static readonly int[][] LegacySlots = { new[] { 3, 2 }, new[] { 2, 3 }, new[] { 0, 1 }, new[] { 5, 3, 2 }, new[] { 3, 5, 2 }, new[] { 0, 2, 5 }, new[] { 0, 3, 5 }, new[] { 0, 5, 1 } };
        /// <summary>
        /// Same role as LegacySlots for marks that begin with version "2".
        /// </summary>
        internal static readonly int[][] Version2Slots = { new[] { 3, 2 }, new[] { 2, 5 }, new[] { 5, 3, 2 }, new[] { 5, 3, 0 }, new[] { 3, 5, 2 }, new[] { 3, 5, 0 }, new[] { 0, 2, 5 }, new[] { 0, 3, 5 }, new[] { 0, 5, 1 } };
        /// <summary>
        /// Indexed by tier. The n-th chosen type receives the n-th modifier value, a
        /// HitData.DamageModifier as Rank, Added and the window read it: 5 VeryResistant (Strong),
        /// 1 Resistant, 7 SlightlyResistant, the three degrees Degree and IdolCurse.Weakness know.
        /// </summary>
        internal static readonly int[][] Slots = { new[] { 5, 5 }, new[] { 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 5 }, new[] { 5, 5, 1 } };
        /// <summary>
        /// Tier names shown in the tooltip, indexed by the decoded tier.
        /// </summary>
        internal static readonly string[] Names = { "Огневая", "Ледяная", "Громовая", "Кислотная", "Кровная", "Духовная", "Пыльная", "Проклятая" };
        /// <summary>
        /// Station prefab name per tier, matched exactly by CanUseIdol and Recipes; tier 0 uses the
        /// workbench, tiers 1–5 the forge, later tiers the black forge.
        /// </summary>
        internal static readonly string[] Stations = { "piece_workbench", "forge", "forge", "forge", "forge", "forge", "blackforge", "blackforge", "blackforge" };
        /// <summary>
        /// Minimum station level per tier, used for both idol use and the recipe; tier 4 needs a
        /// forge at level 3.
        /// </summary>
        internal static readonly int[] Levels = { 1, 1, 1, 2, 3, 4, 1, 2, 3 };
        /// <summary>
        /// Per tier, pairs of item prefab name and amount as text; Recipes reads entry 2i as the
        /// name and 2i+1 through int.Parse as the amount, so tier 0 costs Wood 10 and TrollHide 2.
        /// </summary>
        internal static readonly string[][] Materials = { new[] { "Wood", "10", "TrollHide", "2" }, new[] { "Copper", "20", "WolfHide", "3" }, new[] { "Tin", "20", "WolfHide", "1" }, new[] { "JuteRed", "2", "WolfHide", "3" }, new[] { "BronzeNails", "5", "FreezeGland", "3" }, new[] { "BlackSoup", "3", "TrollHide", "2" }, new[] { "FreezeGland", "3", "TrollHide", "2" }, new[] { "Resin", "6", "BlackSoup", "5" }, new[] { "SurtlingCore", "20", "ElderBark", "10" } };

        /// <summary>
        /// Idol prefab name for a tier, for example tier 3 gives "Upgrader3Armor".
        /// </summary>
        internal static string Idol(int tier) => "Upgrader" + tier + "Armor";
        /// <summary>
        /// Only 1 and 7 get their own labels; every other degree is labelled strong.
        /// </summary>
        internal static string Degree(int n) => n == 1 ? "Resistant (Обычное)" : n == 7 ? "Slight (Лёгкое)" : "Strong (Сильное)";
        /// <summary>
        /// A selection is valid when the tier is 0–7, the count matches Slots[tier], every index
        /// lies within Types and no type repeats.
        /// </summary>
        internal static bool Valid(int tier, int[] choices) => tier >= 0 && tier < 8 && choices != null && choices.Length == Slots[tier].Length && choices.All(x => x >= 0 && x < Types.Length) && choices.Distinct().Count() == choices.Length;
        /// <summary>
        /// Builds the current-version mark "3|tier|names"; tier 0 with choices {3, 4} gives
        /// "3|0|Fire,Frost".
        /// </summary>
        internal static string Encode(int tier, int[] choices)
        {
            // Throws instead of writing a mark that Decode would later refuse.
            if (!Valid(tier, choices)) { throw new ArgumentException("Invalid resistance selection"); }
            return "3|" + tier + "|" + string.Join(",", choices.Select(x => Types[x]).ToArray());
        }
        /// <summary>
        /// Overload for callers that need no degrees.
        /// </summary>
        internal static bool Decode(string text, out int tier, out int[] choices) => Decode(text, out tier, out choices, out int[] _);
        /// <summary>
        /// Parses a mark of any of the three versions and returns the degree row for that version
        /// and tier.
        /// </summary>
        internal static bool Decode(string text, out int tier, out int[] choices, out int[] degrees)
        {
            // Outputs are reset first so every false return leaves tier -1 and null arrays.
            tier = -1; choices = null; degrees = null;
            // Empty text or text longer than 160 characters is refused before splitting.
            if (string.IsNullOrEmpty(text) || text.Length > 160) { return false; }
            string[] parts = text.Split('|');
            // Needs exactly three parts, a version of "1", "2" or "3", and a tier of 0–7;
            // "3|8|Fire,Frost" fails here.
            if (parts.Length != 3 || (parts[0] != "1" && parts[0] != "2" && parts[0] != "3") || !int.TryParse(parts[1], out tier) || tier < 0 || tier >= 8) { return false; }
            // Unknown names become -1 through IndexOf and are refused by the range check below.
            choices = parts[2].Split(',').Select(x => Array.IndexOf(Types, x)).ToArray();
            // The version chooses which table sets the expected count and degrees, so "1|3|..."
            // needs three names while "3|0|..." needs two.
            int[] expected = parts[0] == "1" ? LegacySlots[tier] : parts[0] == "2" ? Version2Slots[tier] : Slots[tier];
            // Refuses a wrong count, an unknown name or a repeated name.
            if (choices.Length != expected.Length || choices.Any(x => x < 0 || x >= Types.Length) || choices.Distinct().Count() != choices.Length) { return false; }
            // Cloned so that callers holding degrees cannot change the shared table.
            degrees = (int[])expected.Clone();
            return true;
        }
    }

    internal static partial class ProtectionIdols
    {
        /// <summary>
        /// Master switch; Active reads it and treats an unbound entry as off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Chosen window style; read outside this class.
        /// </summary>
        internal static ConfigEntry<ProtectionInterface> Interface;
        /// <summary>
        /// Set by the block transpiler only when it replaced exactly two field reads; AtForge stays
        /// false otherwise.
        /// </summary>
        internal static bool CombatReady;
        private static bool committing;
        /// <summary>
        /// Reflected handle to the crafting countdown in InventoryGui, read by Busy.
        /// </summary>
        private static readonly FieldInfo CraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");

        /// <summary>
        /// Binds the two settings, then prepares localisation and the window host; must run before
        /// anything reads Active.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Protection idols (Идолы защиты)", "Enabled (Включено)", true, "Enable permanent protection and battle idol effects, and recipes for all eight protection and eight battle idols. All players must use this mod for consistent effects. Restart after changes.\n(Включает постоянные эффекты идолов защиты и сражения, а также рецепты восьми идолов защиты и восьми идолов сражения. Для одинакового действия эффектов мод нужен всем игрокам. После изменения перезапустите игру.)");
            Interface = config.Bind("Protection idols (Идолы защиты)", "Interface (Интерфейс)", ProtectionInterface.SeneaLUI, "Choose the idol interface: 1 — Vanilla, 2 — SeneaL UI. Changes apply immediately and close the protection window. This setting does not enable or disable other UI mods.\n(Выберите интерфейс идолов: 1 — ванильная игра, 2 — SeneaL UI. Изменение действует сразу и закрывает окно защиты. Эта настройка не включает и не отключает другие моды интерфейса.)");
            L10n.Words(); L10n.PatchSettings(); EnsureUI();
        }
        /// <summary>
        /// Skipped in batch mode; otherwise creates one persistent host carrying ProtectionIdolUI
        /// unless an instance already exists, so repeated calls from the Show postfix do not
        /// duplicate it.
        /// </summary>
        internal static void EnsureUI() { if (!Application.isBatchMode && !ProtectionIdolUI.Instance) { var host = new GameObject("VUU Protection Idols"); UnityEngine.Object.DontDestroyOnLoad(host); host.AddComponent<ProtectionIdolUI>(); } }
        /// <summary>
        /// Station names are compared with "(Clone)" stripped and a null name treated as empty, so
        /// placed copies match their prefab name; fusion stations also count.
        /// </summary>
        internal static bool SupportedStation(CraftingStation station) => station && ((station.name ?? "").Replace("(Clone)", "").Trim() == "piece_workbench" || (station.name ?? "").Replace("(Clone)", "").Trim() == "forge" || (station.name ?? "").Replace("(Clone)", "").Trim() == "blackforge" || IdolFusion.Station(station));

        /// <summary>
        /// Human-readable requirement for a tier; a tier outside 0–7 yields the invalid label
        /// instead of indexing the tables.
        /// </summary>
        internal static string StationRequirement(int tier) => tier < 0 || tier >= 8 ? "Invalid idol (Неизвестный идол)" : (ProtectionRules.Stations[tier] == "piece_workbench" ? "Workbench (Верстак)" : ProtectionRules.Stations[tier] == "forge" ? "Forge (Кузница)" : "Black forge (Чёрная кузница)") + " · Level (Уровень) " + ProtectionRules.Levels[tier];
        /// <summary>
        /// True only at the exact station prefab for the tier and with station level at least the
        /// tier's level; tier 6 needs a black forge at level 1.
        /// </summary>
        internal static bool CanUseIdol(CraftingStation station, int tier)
        {
            if (!station || tier < 0 || tier >= 8) { return false; }
            string expected = ProtectionRules.Stations[tier];
            bool matchingStation = (station.name ?? "").Replace("(Clone)", "").Trim() == expected;
            return matchingStation && station.GetLevel(true) >= ProtectionRules.Levels[tier];
        }

        internal static bool Active => Enabled != null && Enabled.Value;
        /// <summary>
        /// Item types are compared by enum name text, so helmet, chest, legs and shoulder count as
        /// armour.
        /// </summary>
        internal static bool Armor(ItemDrop.ItemData item) => item != null && item.m_shared != null && (item.m_shared.m_itemType.ToString() == "Helmet" || item.m_shared.m_itemType.ToString() == "Chest" || item.m_shared.m_itemType.ToString() == "Legs" || item.m_shared.m_itemType.ToString() == "Shoulder");
        /// <summary>
        /// Accepts only a single, unstackable item that is not destroyed when broken and is armour,
        /// a listed weapon type, a bow or a shield.
        /// </summary>
        internal static bool Eligible(ItemDrop.ItemData item) => item != null && item.m_shared != null && item.m_stack == 1 && item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_destroyBroken && (Armor(item) || item.m_shared.m_itemType.ToString() == "OneHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeapon" || item.m_shared.m_itemType.ToString() == "TwoHandedWeaponLeft" || item.m_shared.m_itemType.ToString() == "Bow" || item.m_shared.m_itemType.ToString() == "Shield");
        internal static bool Bound(ItemDrop.ItemData item) => item != null && item.m_customData != null && item.m_customData.ContainsKey(ProtectionRules.Key);
        /// <summary>
        /// Weapons are the eligible items that are neither armour nor shields.
        /// </summary>
        internal static bool Weapon(ItemDrop.ItemData item) => Eligible(item) && !Armor(item) && item.m_shared.m_itemType.ToString() != "Shield";
        /// <summary>
        /// Returns false only for one of the two idol keys, on a non-null item that lacks that key
        /// and that is either a weapon or carries no idol mark, so a weapon may hold both marks
        /// while other gear holds at most one.
        /// </summary>
        internal static bool Blocks(ItemDrop.ItemData item, string key)
        { if (key != ProtectionRules.Key && key != BattleIdols.Key) return true; if (item == null) return true; if (item.m_customData != null && item.m_customData.ContainsKey(key)) return true; return !Weapon(item) && AnyBound(item); }
        internal static bool AnyBound(ItemDrop.ItemData item) => Bound(item) || BattleIdols.Bound(item);
        /// <summary>
        /// Empty string when the item has no drop prefab, so comparisons by prefab never meet null.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item) => item == null || !item.m_dropPrefab ? "" : item.m_dropPrefab.name;
        /// <summary>
        /// The first carried stack of the prefab, or null. Example: Carried(inventory, "TrophyEikthyr").
        /// </summary>
        internal static ItemDrop.ItemData Carried(Inventory inventory, string prefab) => inventory.GetAllItems().FirstOrDefault(x => Prefab(x) == prefab && x.m_stack > 0);

        /// <summary>
        /// The idol window is offered only while enabled, with the block patch in place, for a live
        /// local player who is not teleporting and has the inventory open at a supported station
        /// within its use distance plus one metre.
        /// </summary>
        internal static bool AtForge()
        {
            Player player = Player.m_localPlayer;
            if (!Active || !CombatReady || !player || player.IsDead() || player.IsTeleporting() || !InventoryGui.IsVisible()) { return false; }
            CraftingStation station = player.GetCurrentCraftingStation();
            return SupportedStation(station) && Vector3.Distance(player.transform.position, station.transform.position) <= station.m_useDistance + 1f;
        }
        /// <summary>
        /// A non-negative craft timer is treated as a craft in progress.
        /// </summary>
        internal static bool Busy()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui && CraftTimer != null && (float)CraftTimer.GetValue(gui) >= 0f;
        }

        /// <summary>
        /// Orders modifiers by their underlying value: 7, 1 and 5 rank 1, 2 and 3, value 0 ranks 0;
        /// any value not listed ranks int.MaxValue, so Improves refuses it.
        /// </summary>
        internal static int Rank(HitData.DamageModifier value) { switch ((int)value) { case 6: return -3; case 2: return -2; case 8: return -1; case 0: return 0; case 7: return 1; case 1: return 2; case 5: return 3; case 3: return 4; case 4: return 5; default: return int.MaxValue; } }
        /// <summary>
        /// True only when every chosen slot would rank strictly above the item's current modifier
        /// for that type, its own mark included.
        /// </summary>
        internal static bool Improves(ItemDrop.ItemData item, int tier, int[] choices)
        {
            if (!ProtectionRules.Valid(tier, choices)) { return false; }
            for (int index = 0; index < choices.Length; index++)
            {
                // Turns the stored type name into the game's damage type.
                HitData.DamageType type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), ProtectionRules.Types[choices[index]]);
                // One slot that is no better fails the whole selection; an item already at
                // VeryResistant against Fire gives rank 3 against slot rank 3 and is refused.
                if (Rank((HitData.DamageModifier)ProtectionRules.Slots[tier][index]) <= Rank(Existing(item, type))) { return false; }
            }
            return true;
        }
        /// <summary>
        /// What the protection stamp adds: each chosen type at the modifier its slot's degree names
        /// (as Degree and IdolCurse.Weakness read it: 1 Resistant, 7 SlightlyResistant, any other
        /// VeryResistant), or the curse's weaknesses on a cursed item. Empty while inactive,
        /// unbound or unreadable. Example: "3|1|Fire,Frost" gives Fire and Frost VeryResistant, as
        /// does "2|0|Fire,Frost" (degrees 3 and 2).
        /// </summary>
        internal static List<HitData.DamageModPair> Added(ItemDrop.ItemData item)
        {
            // Inactive or unbound items add nothing.
            if (!Active || !Bound(item)) { return new List<HitData.DamageModPair>(); }
            // A curse on the protection mark replaces the normal resistances with the curse's own
            // modifiers.
            if (IdolCurse.Has(item, ProtectionRules.Key)) { return IdolCurse.Mods(item); }
            // An unreadable mark adds nothing rather than throwing.
            if (!ProtectionRules.Decode(item.m_customData[ProtectionRules.Key], out int tier, out int[] choices, out int[] degrees)) { return new List<HitData.DamageModPair>(); }
            // The slot index pairs each chosen type with the degree in the same position of the
            // version's row.
            return choices.Select((type, slot) => new HitData.DamageModPair { m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), ProtectionRules.Types[type]), m_modifier = degrees[slot] == 1 || degrees[slot] == 7 ? (HitData.DamageModifier)degrees[slot] : HitData.DamageModifier.VeryResistant }).ToList();
        }
        /// <summary>
        /// The item's own modifier for the type with its stamp applied, Normal when it gives none.
        /// </summary>
        internal static HitData.DamageModifier Existing(ItemDrop.ItemData item, HitData.DamageType type)
        {
            // Starts from empty modifiers, applies the item's shared modifiers and then what the
            // mark adds, and reads back the result for the one type.
            var mods = new HitData.DamageModifiers(); mods.Apply(item.m_shared.m_damageModifiers); mods.Apply(Added(item));
            return mods.GetModifier(type);
        }
        /// <summary>
        /// The item's own modifiers followed by what its stamp adds; the game reads these where it
        /// reads the item's modifiers, when the item blocks and in its tooltip.
        /// </summary>
        internal static List<HitData.DamageModPair> BlockingModifiers(ItemDrop.ItemData item) => (item.m_shared.m_damageModifiers ?? new List<HitData.DamageModPair>()).Concat(Added(item)).ToList();

        /// <summary>
        /// Before an upgrade, notes the item's stamps, place and variant, because the upgraded item
        /// the game makes starts without them. Null when nothing is being upgraded.
        /// </summary>
        internal static UpgradeState CaptureUpgrade(InventoryGui gui, Player player)
        {
            // The item being upgraded is read from InventoryGui by reflection each time.
            var item = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem").GetValue(gui) as ItemDrop.ItemData;
            if (item == null || !player) { return null; }
            var data = item.m_customData ?? new Dictionary<string, string>();
            // The protection key wins when present; otherwise the battle key, otherwise none, and
            // a battle mark beside a protection mark then travels in ExtraStamps.
            string key = data.ContainsKey(ProtectionRules.Key) ? ProtectionRules.Key : data.ContainsKey(BattleIdols.Key) ? BattleIdols.Key : null;
            // Records inventory, item, the chosen mark, the growth mark, all other custom data,
            // prefab, grid slot and variant.
            return new UpgradeState { Inventory = player.GetInventory(), Original = item, StampKey = key, Stamp = key == null ? null : data[key], GrowthStamp = data.TryGetValue(BlockGrowth.Key, out string growth) ? growth : null,
                ExtraStamps = data.Where(x => x.Key != key && x.Key != BlockGrowth.Key).ToDictionary(x => x.Key, x => x.Value), Prefab = Prefab(item), X = item.m_gridPos.x, Y = item.m_gridPos.y, Variant = item.m_variant };
        }
        /// <summary>
        /// After an upgrade, gives the new item of the next quality the noted stamps (keys it has
        /// already keep their values), the variant, and the old place when that slot is free. Does
        /// nothing when the old item is still there, because then no upgrade happened.
        /// </summary>
        internal static void RestoreUpgrade(UpgradeState state)
        {
            // If the original item is still in the inventory, nothing was consumed and nothing is
            // restored.
            if (state == null || state.Inventory.ContainsItem(state.Original)) { return; }
            // The newest stack of the same prefab one quality higher is taken as the result; from
            // quality 2 it looks for quality 3.
            ItemDrop.ItemData upgraded = state.Inventory.GetAllItems().LastOrDefault(x => Prefab(x) == state.Prefab && x.m_quality == state.Original.m_quality + 1);
            if (upgraded == null) { return; }
            // Items without custom data get an empty dictionary before marks are written.
            upgraded.m_customData ??= new Dictionary<string, string>();
            // Other data first, then the idol mark and growth mark, so those two override
            // same-named keys.
            var stamps = new Dictionary<string, string>(state.ExtraStamps);
            if (state.StampKey != null) { stamps[state.StampKey] = state.Stamp; }
            if (state.GrowthStamp != null) { stamps[BlockGrowth.Key] = state.GrowthStamp; }
            // Keys the new item already has are kept, never overwritten.
            foreach (var stamp in stamps) if (!upgraded.m_customData.ContainsKey(stamp.Key)) { upgraded.m_customData[stamp.Key] = stamp.Value; }
            upgraded.m_variant = state.Variant;
            ItemDrop.ItemData occupant = state.Inventory.GetItemAt(state.X, state.Y);
            // Moves the item back to its old cell only when that cell is empty or already holds
            // it; an item sitting at the old cell leaves the new item where the game placed it.
            if (occupant == null || occupant == upgraded) { upgraded.m_gridPos = new Vector2i(state.X, state.Y); }
        }
        /// <summary>
        /// Gives every idol prefab in the database its chances and its Blood of the Fallen variant,
        /// a protection idol its dispelling idol, and each of them a recipe at its tier's station
        /// and level from the tier's materials. A recipe waits until the station prefab is known.
        /// Repeatable: a second run finds everything in place.
        /// </summary>
        internal static void Recipes()
        {
            // Needs the object database; station prefabs come from ZNetScene and are looked for
            // separately.
            ObjectDB db = ObjectDB.instance;
            if (!Active || !db) { return; }
            // Protection idols first, then battle idols, for tiers 0–7.
            foreach (bool battle in new[] { false, true })
                for (int tier = 0; tier < 8; tier++)
                {
                    GameObject idol = db.GetItemPrefab(IdolFusion.BaseId(tier, battle));
                    // A missing idol prefab skips the whole tier for that kind.
                    if (!idol) { continue; }
                    IdolChance.Register(idol);
                    // Station prefab found by exact name among the scene prefabs; null until
                    // ZNetScene exists, which defers the recipe to a later call.
                    CraftingStation station = ZNetScene.instance ? ZNetScene.instance.m_prefabs.Where(x => x).Select(x => x.GetComponent<CraftingStation>()).FirstOrDefault(x => x && x.name == ProtectionRules.Stations[tier]) : null;
                    // A protection idol also gets the prefab IdolCurse.Register returns, which
                    // receives a recipe of its own.
                    foreach (GameObject prefab in battle ? new[] { idol } : new[] { idol, IdolCurse.Register(idol, tier) })
                    {
                        ItemDrop item = prefab.GetComponent<ItemDrop>();
                        // Skipping an item that already has a recipe keeps repeat calls from
                        // adding duplicates.
                        if (!station || db.m_recipes.Any(x => x && x.m_item == item)) { continue; }
                        var recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "VUU_Recipe_" + prefab.name; recipe.m_item = item; recipe.m_craftingStation = station; recipe.m_minStationLevel = ProtectionRules.Levels[tier];
                        string[] materials = ProtectionRules.Materials[tier];
                        // Pairs whose material prefab is absent from the database are dropped from
                        // the cost rather than failing.
                        recipe.m_resources = Enumerable.Range(0, materials.Length / 2).Where(i => db.GetItemPrefab(materials[i * 2])).Select(i => new Piece.Requirement { m_resItem = db.GetItemPrefab(materials[i * 2]).GetComponent<ItemDrop>(), m_amount = int.Parse(materials[i * 2 + 1]), m_amountPerLevel = 0 }).ToArray();
                        db.m_recipes.Add(recipe);
                    }
                }
        }
        /// <summary>
        /// Carries what CaptureUpgrade noted across the crafting call to RestoreUpgrade.
        /// </summary>
        internal sealed class UpgradeState
        {
            internal Inventory Inventory;
            internal ItemDrop.ItemData Original;
            internal Dictionary<string, string> ExtraStamps;
            internal string Stamp;
            internal string StampKey;
            internal string GrowthStamp;
            internal string Prefab;
            internal int X;
            internal int Y;
            internal int Variant;
        }

        /// <summary>
        /// Wraps crafting so that marks survive an upgrade.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class PreserveUpgrade
        {
            /// <summary>
            /// First priority captures the item before other prefixes can act; Harmony passes
            /// __state to the postfix.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(InventoryGui __instance, Player __0, out UpgradeState __state) => __state = CaptureUpgrade(__instance, __0);
            /// <summary>
            /// Last priority restores after other postfixes have run; a null state does nothing.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(UpgradeState __state) => RestoreUpgrade(__state);
        }

        /// <summary>
        /// After the inventory opens, makes sure the window host exists and logs the availability
        /// state at supported stations.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class ShowUI
        {
            [HarmonyPriority(Priority.Last), HarmonyPostfix]
            private static void Postfix()
            {
                EnsureUI();
                Player player = Player.m_localPlayer; CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
                if (SupportedStation(station)) { Debug.LogWarning("[Valheim Ultimate Upgrades] Protection UI: station=" + station.name + ", enabled=" + Active + ", combat=" + CombatReady + ", available=" + AtForge() + ", host=" + (bool)ProtectionIdolUI.Instance); }
            }
        }

        /// <summary>
        /// Recipes need both the database and the scene prefabs; each of these three hooks retries,
        /// and the first call that finds both adds them.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneReady { [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix() => Recipes(); }
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DatabaseReady { [HarmonyPriority(Priority.Last), HarmonyPostfix] private static void Postfix() => Recipes(); }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DatabaseCopied { [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix() => Recipes(); }

        /// <summary>
        /// Adds mark resistances onto the modifiers the game gathers for the player's armour.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
        private static class ArmorMods
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref HitData.DamageModifiers __0)
            {
                if (!Active) { return; }
                // Only worn armour adds here. Weapons and shields contribute only through the
                // block path. On the local player's hits that ResistanceCompatibility takes over, a
                // curse counts in its ApplyCurse instead, so it is left out here.
                bool bridged = StationLimits.Active && __instance == Player.m_localPlayer && ResistanceCompatibility.UsesPointSystem();
                // Only equipped armour adds here; each bound piece applies its modifiers in turn.
                foreach (ItemDrop.ItemData item in __instance.GetInventory().GetEquippedItems()) if (Armor(item) && !(bridged && IdolCurse.Has(item, ProtectionRules.Key))) { __0.Apply(Added(item)); }
            }
        }

        /// <summary>
        /// Makes blocking read BlockingModifiers in place of the item's shared modifiers.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockMods
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { var list = instructions.ToList(); var shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared"); var modifiers = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_damageModifiers"); int n = 0; for (int i = 0; i + 1 < list.Count; i++) if (list[i].LoadsField(shared) && list[i + 1].LoadsField(modifiers)) { var replacement = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProtectionIdols), "BlockingModifiers")); replacement.labels.AddRange(list[i].labels); replacement.labels.AddRange(list[i + 1].labels); replacement.blocks.AddRange(list[i].blocks); replacement.blocks.AddRange(list[i + 1].blocks); list[i] = replacement; list.RemoveAt(i + 1); n++; } CombatReady = n == 2; if (!CombatReady) { throw new InvalidOperationException("Protection idol block integration: expected 2 field accesses, found " + n); } return list; }
        }
        /// <summary>
        /// Block tooltip uses the same replacement as GetTooltip, and so also requires exactly one
        /// field pair.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(StringBuilder) })]
        private static class BlockTooltip
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => Tooltip.Transpiler(instructions);
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            [HarmonyTranspiler]
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { var list = instructions.ToList(); var shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared"); var modifiers = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_damageModifiers"); int n = 0; for (int i = 0; i + 1 < list.Count; i++) if (list[i].LoadsField(shared) && list[i + 1].LoadsField(modifiers)) { var replacement = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProtectionIdols), "BlockingModifiers")); replacement.labels.AddRange(list[i].labels); replacement.labels.AddRange(list[i + 1].labels); replacement.blocks.AddRange(list[i].blocks); replacement.blocks.AddRange(list[i + 1].blocks); list[i] = replacement; list.RemoveAt(i + 1); n++; } if (n != 1) { throw new InvalidOperationException("Protection idol tooltip integration: expected 1 field access, found " + n); } return list; }
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, ref string __result) { if (!Bound(__0)) { return; } if (IdolCurse.Has(__0, ProtectionRules.Key)) { __result += "\n\n" + IdolCurse.Description(__0, ProtectionRules.Key); return; } if (!ProtectionRules.Decode(__0.m_customData[ProtectionRules.Key], out int tier, out int[] choices)) { __result += "\n<color=orange>Protection mark unreadable; rebinding blocked. (Метка защиты не прочитана; повторное наложение запрещено.)</color>"; return; } __result += "\n\n<color=orange>Permanent protection (Постоянная защита): " + ProtectionRules.Names[tier] + "</color>"; __result += ProtectionIdols.Armor(__0) ? "\nWhile worn (Пока надето)" : "\nOnly when this item blocks (Только при блокировании этим предметом)"; }
        }

        /// <summary>
        /// While the protection window is open, player input is reported as not taken and the
        /// original method is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class InputGuard { [HarmonyPrefix] private static bool Prefix(ref bool __result) { if (!ProtectionIdolUI.Open) { return true; } __result = false; return false; } }
        /// <summary>
        /// Returning false skips the game's craft button handler while the window is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class CraftGuard { [HarmonyPrefix] private static bool Prefix() => !ProtectionIdolUI.Open; }
    }
}
