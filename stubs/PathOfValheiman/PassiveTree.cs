// Stand-in for another plugin, a passive-tree plugin (assembly PathOfValheiman, GUID
// treextr.pathofvalheiman), not that plugin: only the members plugins 001 and 002 call, patch or
// look up, each doing its plain work from the values it is given (its stat set returns what its
// stats hold). Its Awake installs its own Harmony hooks on the game, as 002 expects to find them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            Progress.Current = new Progress();
            var h = new Harmony("treextr.pathofvalheiman");
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), new HarmonyMethod(typeof(CriticalHits), nameof(CriticalHits.Roll)));
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), new HarmonyMethod(typeof(VanillaResists), nameof(VanillaResists.Mark)));
            h.Patch(AccessTools.Method(typeof(HitData), "ApplyResistance"), new HarmonyMethod(typeof(Penetration.ResistanceCall), "Prefix"));
            h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), new HarmonyMethod(typeof(VanillaResists), nameof(VanillaResists.Hit)));
            h.Patch(AccessTools.Method(typeof(SE_Stats), "GetDamageModifiersTooltipString"), new HarmonyMethod(typeof(VanillaResists.TooltipRows), "Prefix"));
            h.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip"), postfix: new HarmonyMethod(typeof(UI.ItemTooltip), nameof(UI.ItemTooltip.Postfix)));
            h.Patch(AccessTools.Method(typeof(Player), "QueueReloadAction"), postfix: new HarmonyMethod(typeof(InstantReload.Queue), "Postfix"));
            h.Patch(AccessTools.Method(typeof(MineRock5), "Damage"), new HarmonyMethod(typeof(Gathering), nameof(Gathering.Vein)));
            h.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), postfix: new HarmonyMethod(typeof(CraftSalvage.Gui_Recipe), "Postfix"));
            h.Patch(AccessTools.Method(typeof(InventoryGui), "Show"), postfix: new HarmonyMethod(typeof(CraftSalvage.Gui_Panel), "Postfix"));
        }
    }

    public enum Stat { ElementalResistPct, FireResistPct, FrostResistPct, LightningResistPct, PoisonResistPct, TreeOneHitChance, OreBlockOneHitChance, InstantActionChance, CritChance, SalvageReturnChance }
    public enum Subject { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }
    public enum Trigger { ReloadStart }

    /// <summary>A character's stats; fractions, e.g. FireResistPct 0.2 for 20%.</summary>
    public sealed class StatSet
    {
        public readonly Dictionary<Stat, float> Values = new Dictionary<Stat, float>();
        public float Get(Stat stat) { return Values.TryGetValue(stat, out float value) ? value : 0; }
        public float Get(Stat stat, Subjects when) { return Get(stat); }
    }

    public sealed class Progress
    {
        public static Progress Current { get; set; }
        public StatSet Stats = new StatSet();
    }

    public sealed class WeaponProfile { public ItemDrop.ItemData Weapon; }
    public static class WeaponAffixes { public static WeaponProfile For(ItemDrop.ItemData item, bool held, bool secondary, Humanoid owner) { return new WeaponProfile { Weapon = item }; } }

    /// <summary>What a stat applies to: fighting with a weapon, on a trigger.</summary>
    public sealed class Subjects
    {
        public WeaponProfile Profile; public Trigger? On_;
        public static Subjects Fighting(WeaponProfile profile) { return new Subjects { Profile = profile }; }
        public Subjects On(Trigger trigger) { On_ = trigger; return this; }
    }

    public static class StatText { public static float Clamp(Stat stat, float value) { return Mathf.Clamp01(value); } }

    /// <summary>Resistance points add up to a reduction, capped at 90%.</summary>
    public static class Resistances { public static float Of(StatSet stats, Subject subject, float points) { return Mathf.Clamp(points, 0, 0.9f); } }

    /// <summary>The game's resistances read as points: native modifiers count as modest points that
    /// add up with rune stats (Of caps the sum), weaknesses multiply.</summary>
    public static class VanillaResists
    {
        public sealed class Ledger { public float[] points = new float[8]; public HitData.DamageModifiers Final; }
        static readonly HitData.DamageType[] Order = { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit };
        static readonly ConditionalWeakTable<HitData, object> Marked = new ConditionalWeakTable<HitData, object>();

        public static int IndexOf(HitData.DamageType type) { return Array.IndexOf(Order, type); }
        public static Subject SubjectOf(HitData.DamageType type) { return (Subject)Enum.Parse(typeof(Subject), type.ToString()); }
        public static float Points(HitData.DamageModifier modifier)
        {
            switch (modifier) { case HitData.DamageModifier.SlightlyResistant: return 0.1f; case HitData.DamageModifier.Resistant: return 0.2f; case HitData.DamageModifier.VeryResistant: return 0.3f; case HitData.DamageModifier.Immune: return 1f; default: return 0f; }
        }
        public static float Weakness(HitData.DamageModifier modifier)
        {
            switch (modifier) { case HitData.DamageModifier.SlightlyWeak: return 1.25f; case HitData.DamageModifier.Weak: return 1.5f; case HitData.DamageModifier.VeryWeak: return 2f; default: return 1f; }
        }
        public static Ledger Read(Player player)
        {
            var ledger = new Ledger { Final = player.GetDamageModifiers() };
            for (int i = 0; i < Order.Length; i++) ledger.points[i] = Points(ledger.Final.GetModifier(Order[i]));
            return ledger;
        }
        /// <summary>One tooltip row, e.g. "$inventory_fire: +20%".</summary>
        public static string Row(HitData.DamageType type, HitData.DamageModifier modifier, bool shield)
        {
            float weakness = Weakness(modifier);
            return "$inventory_" + type.ToString().ToLowerInvariant() + ": " + (weakness > 1 ? "-" + Math.Round((weakness - 1) * 100) : "+" + Math.Round(Points(modifier) * 100)) + "%";
        }
        /// <summary>Hits aimed at the local player are this plugin's to resist.</summary>
        public static void Mark(Character __instance, HitData __1) { if (__instance == Player.m_localPlayer && __1 != null) Marked.GetValue(__1, _ => new object()); }
        public static bool Marks(HitData hit) { return hit != null && Marked.TryGetValue(hit, out object _); }
        /// <summary>Native resistances give way to points: they read as Normal (Immune stays).</summary>
        public static HitData.DamageModifiers Suppress(HitData.DamageModifiers modifiers)
        {
            object boxed = modifiers;
            foreach (HitData.DamageType type in Order)
                if (Points(modifiers.GetModifier(type)) > 0 && modifiers.GetModifier(type) != HitData.DamageModifier.Immune) typeof(HitData.DamageModifiers).GetField("m_" + type.ToString().ToLowerInvariant()).SetValue(boxed, HitData.DamageModifier.Normal);
            return (HitData.DamageModifiers)boxed;
        }
        public static HitData.DamageModifiers AtDamageStep(Player player, HitData hit, HitData.DamageModifiers modifiers) { return Marks(hit) ? Suppress(modifiers) : modifiers; }
        /// <summary>Scales each damage type by what its points (native plus rune stats) leave.</summary>
        public static void Mitigate(Player player, HitData hit, HitData.DamageModifiers modifiers, float scale)
        {
            StatSet stats = Progress.Current.Stats;
            HitData.DamageTypes d = hit.m_damage;
            float Left(HitData.DamageType type, float value) => value * (1 - Resistances.Of(stats, SubjectOf(type), Points(modifiers.GetModifier(type)) * scale));
            d.m_blunt = Left(HitData.DamageType.Blunt, d.m_blunt); d.m_slash = Left(HitData.DamageType.Slash, d.m_slash); d.m_pierce = Left(HitData.DamageType.Pierce, d.m_pierce);
            d.m_fire = Left(HitData.DamageType.Fire, d.m_fire); d.m_frost = Left(HitData.DamageType.Frost, d.m_frost); d.m_lightning = Left(HitData.DamageType.Lightning, d.m_lightning);
            d.m_poison = Left(HitData.DamageType.Poison, d.m_poison); d.m_spirit = Left(HitData.DamageType.Spirit, d.m_spirit);
            hit.m_damage = d;
        }
        /// <summary>What a block would leave of the hit through the blocker's points.</summary>
        public static void ForecastShield(HitData hit, List<HitData.DamageModPair> shield)
        {
            var modifiers = new HitData.DamageModifiers(); modifiers.Apply(shield);
            Mitigate(Player.m_localPlayer, hit, modifiers, 1);
        }
        /// <summary>A marked hit takes the points mitigation before it lands.</summary>
        public static void Hit(Character __instance, HitData __0) { if (Marks(__0)) Mitigate(Player.m_localPlayer, __0, ((Player)__instance).GetDamageModifiers(), 1); }

        public static class TooltipRows
        {
            /// <summary>Shows the modifiers as rows of points.</summary>
            public static bool Prefix(List<HitData.DamageModPair> __0, ref string __result)
            {
                __result = __0 == null ? "" : string.Concat(__0.Where(p => p.m_modifier != HitData.DamageModifier.Normal).Select(p => "\n" + Row(p.m_type, p.m_modifier, false)));
                return false;
            }
        }
    }

    public static class Penetration
    {
        public static class ResistanceCall
        {
            /// <summary>The game's resistances give way to points on a marked hit.</summary>
            public static bool Prefix(HitData __instance, ref HitData.DamageModifiers __0, ref HitData.DamageModifier __1)
            {
                __0 = VanillaResists.AtDamageStep(Player.m_localPlayer, __instance, __0);
                return true;
            }
        }
    }

    public static class CriticalHits
    {
        static readonly ConditionalWeakTable<HitData, object> Crits = new ConditionalWeakTable<HitData, object>();
        /// <summary>The local player's hits may crit: half again as much damage.</summary>
        public static void Roll(Character __instance, HitData __1)
        {
            float chance = Progress.Current.Stats.Get(Stat.CritChance);
            if (__1 == null || __1.GetAttacker() != Player.m_localPlayer || chance <= 0 || UnityEngine.Random.value >= chance) return;
            __1.ApplyModifier(1.5f);
            Crits.GetValue(__1, _ => new object());
        }
        public static bool CritOf(HitData hit, out float multiplier)
        {
            bool crit = hit != null && Crits.TryGetValue(hit, out object _);
            multiplier = crit ? 1.5f : 1f;
            return crit;
        }
    }

    public static class InstantReload
    {
        public static class Queue
        {
            /// <summary>A queued reload may finish at once, with the instant-action chance.</summary>
            public static void Postfix(Player __instance, bool __runOriginal)
            {
                Player.MinorActionData reload = __instance.m_actionQueue.LastOrDefault(a => a.m_type == Player.MinorActionData.ActionType.Reload);
                if (reload == null || Gathering.S == null) return;
                float chance = StatText.Clamp(Stat.InstantActionChance, Gathering.S.Get(Stat.InstantActionChance, Subjects.Fighting(WeaponAffixes.For(reload.m_item, true, false, __instance)).On(Trigger.ReloadStart)));
                if (chance <= 0 || UnityEngine.Random.value >= chance) return;
                __instance.UseStamina(reload.m_staminaDrain * reload.m_duration);
                reload.m_staminaDrain = 0; reload.m_duration = 0;
            }
        }
    }

    public static class ResourceMasteries { public static float OneHitChance(float stat) { return Mathf.Clamp01(stat); } }

    public static class Gathering
    {
        public static StatSet S { get { return Progress.Current?.Stats; } }
        /// <summary>Rolls a one-hit for a gathering hit; a success makes it break what it struck.</summary>
        public static bool TryOneHit(HitData hit, Stat stat, bool tree, float chance)
        {
            if (chance <= 0 || UnityEngine.Random.value >= chance) return false;
            if (tree) hit.m_damage.m_chop = 1e9f; else hit.m_damage.m_pickaxe = 1e9f;
            return true;
        }
        public static void Vein(MineRock5 __instance, HitData __0)
        {
            if (__0 != null && __0.GetAttacker() == Player.m_localPlayer && __0.m_damage.m_pickaxe > 0 && S != null)
                TryOneHit(__0, Stat.OreBlockOneHitChance, false, ResourceMasteries.OneHitChance(S.Get(Stat.OreBlockOneHitChance)));
        }
    }

    public static class ProjectileMods
    {
        public static bool ammoSaved;
        public static class Attack_FireProjectileBurst
        {
            /// <summary>Takes the ammunition an extra burst fires; false when there is not enough.</summary>
            public static bool Charge(Player player, Attack attack, int count)
            {
                Inventory inventory = player.GetInventory();
                ItemDrop.ItemData ammo = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == attack.m_weapon.m_shared.m_ammoType);
                return ammo != null && ammo.m_stack >= count && inventory.RemoveItem(ammo, count);
            }
        }
    }

    /// <summary>The plugin's own salvage page: a tab in the crafting panel that takes an item apart
    /// for its recipe.</summary>
    public static class CraftSalvage
    {
        public static bool salvaging;
        public static Button tab;
        public static readonly List<ItemDrop.ItemData> Salvaged = new List<ItemDrop.ItemData>();
        public sealed class Return
        {
            public ItemDrop Item; public int Amount, Extra;
            public Return(ItemDrop item, int amount, int extra) { Item = item; Amount = amount; Extra = extra; }
        }
        public static Recipe RecipeOf(ItemDrop.ItemData item) { return ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name); }
        public static bool Allowed(ItemDrop.ItemData item) { return RecipeOf(item); }
        public static List<Return> Returns(ItemDrop.ItemData item)
        {
            Recipe recipe = RecipeOf(item);
            return recipe ? recipe.m_resources.Select(r => new Return(r.m_resItem, r.m_amount, 0)).ToList() : new List<Return>();
        }
        public static bool AtStation(Player player, Recipe recipe) { return recipe && player.GetCurrentCraftingStation() && player.GetCurrentCraftingStation().m_name == (recipe.m_craftingStation ? recipe.m_craftingStation.m_name : ""); }
        public static bool Salvage(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!inventory.RemoveItem(item)) return false;
            foreach (Return r in Returns(item)) inventory.AddItem(r.Item.gameObject, r.Amount);
            Salvaged.Add(item);
            return true;
        }
        public static void Place() { if (tab) tab.gameObject.SetActive(true); }
        public static void Make() { salvaging = true; }
        public static bool Runecarver() { return true; }
        public static float ReturnChance(string id) { return Progress.Current.Stats.Get(Stat.SalvageReturnChance); }
        public static bool InUse(Player player, ItemDrop.ItemData item) { return item.m_equipped; }

        public static class Gui_Recipe
        {
            public static void Postfix(InventoryGui __instance) { if (salvaging) __instance.m_recipeDecription.text = "$salvage_returns"; }
        }
        public static class Gui_Panel
        {
            public static void Postfix(InventoryGui __instance)
            {
                if (!tab)
                {
                    var go = new GameObject("PT_SalvageTab", typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(__instance.m_crafting, false);
                    tab = go.AddComponent<Button>();
                    tab.onClick.AddListener(Make);
                }
                Place();
            }
        }
    }

    public static class CraftWorkHooks { public static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(); public static void Salvaged(Recipe recipe, ItemDrop.ItemData item) { Items.Add(item); } }

    /// <summary>Sockets and the gems in them, kept in the item's custom data ("pt.sockets" = kinds,
    /// "pt.gems" = gem ids, comma-separated).</summary>
    namespace Loot
    {
        public static class ItemSockets
        {
            public static string Kinds(ItemDrop.ItemData item) { return item.m_customData.TryGetValue("pt.sockets", out string kinds) ? kinds : ""; }
            public static char KindOfPunch(string id) { return id == "PT_CorruptedPunch" ? 'c' : id == "PT_DivinePunch" ? 'd' : id == "PT_RunicPunch" ? 'r' : '\0'; }
            public static string[] Contents(ItemDrop.ItemData item) { return item.m_customData.TryGetValue("pt.gems", out string gems) ? gems.Split(',') : new string[0]; }
        }
    }

    namespace Gear { public static class Dismantle { public static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(); public static void Done(Player player, ItemDrop.ItemData item) { Items.Add(item); } } }

    public static class Identify
    {
        public static void Saved(Inventory inventory) { inventory.Changed(true, false); }
        public static class RuneTarget { public static bool Prefix(Player player, ItemDrop.ItemData item) { return true; } }
    }

    public static class RuneChest
    {
        /// <summary>Sets a rune into the item, taking one of that rune from the player.</summary>
        public static bool Craft(Player player, ItemDrop.ItemData item, string rune)
        {
            ItemDrop.ItemData stone = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == rune);
            if (stone == null || !player.GetInventory().RemoveItem(stone, 1)) return false;
            item.m_customData["pt.rune"] = rune;
            return true;
        }
    }

    namespace RunicCraft
    {
        /// <summary>Enchantments, paid at the anvil in azurite dust from the player's bag and kept in
        /// the item's custom data ("pt.enchant" = index).</summary>
        public static class Enchants
        {
            public static string[] Labels = { "Keen", "Savage" };
            public static void CostOf(int index, out int dust, out int divine) { dust = 3 * (index + 1); divine = index; }
            public static (int Index, string Label)? Of(ItemDrop.ItemData item) { return item.m_customData.TryGetValue("pt.enchant", out string value) ? (int.Parse(value), Labels[int.Parse(value)]) : ((int, string)?)null; }
            public static bool Apply(Player player, ItemDrop.ItemData item, int index)
            {
                CostOf(index, out int dust, out int divine);
                Inventory bag = player.GetInventory();
                if (bag.CountItems("$item_pt_azuritedust") < dust || bag.CountItems("$item_pt_divineazuritedust") < divine) return false;
                Anvil.Pay(player, null, item, "PT_AzuriteDust", dust);
                if (divine > 0) Anvil.Pay(player, null, item, "PT_DivineAzuriteDust", divine);
                item.m_customData["pt.enchant"] = index.ToString();
                return true;
            }
            public static bool Remove(Player player, ItemDrop.ItemData item) { return item.m_customData.Remove("pt.enchant"); }
        }

        /// <summary>The runic anvil: a chest whose first item is worked on, paid from the player or
        /// from the chest's store.</summary>
        public static class Anvil
        {
            public sealed class Store : MonoBehaviour
            {
                public readonly Dictionary<string, int> Contents = new Dictionary<string, int>();
                public System.Collections.IDictionary Copy() { return new Dictionary<string, int>(Contents); }
            }
            public static ItemDrop.ItemData Target(Container chest) { return chest.GetInventory().GetAllItems().FirstOrDefault(); }
            public static bool Pay(Player player, Container chest, ItemDrop.ItemData item, string id, int amount)
            {
                if (player.GetInventory().CountItems("$item_" + id.ToLowerInvariant()) < amount) return false;
                player.GetInventory().RemoveItem("$item_" + id.ToLowerInvariant(), amount);
                return true;
            }
            public static bool PayDust(Player player, Container chest, IEnumerable<(string Id, int Amount)> costs)
            {
                Store store = chest.GetComponent<Store>();
                if (costs.Any(c => !store.Contents.TryGetValue(c.Id, out int have) || have < c.Amount)) return false;
                foreach (var c in costs) store.Contents[c.Id] -= c.Amount;
                return true;
            }
        }

        public static class Craft
        {
            public sealed class Outcome { public bool Done; }
            /// <summary>Works the anvil's item with the store's dust: one enchantment step.</summary>
            public static Outcome Commit(Player player, Container chest)
            {
                ItemDrop.ItemData item = Anvil.Target(chest);
                bool done = item != null && Anvil.PayDust(player, chest, new[] { ("PT_AzuriteDust", 3) });
                if (done) item.m_customData["pt.enchant"] = "0";
                return new Outcome { Done = done };
            }
        }
    }

    namespace UI
    {
        /// <summary>The item tooltip's own rows for the item's resistances.</summary>
        public static class ItemTooltip
        {
            public static string OwnResists(ItemDrop.ItemData item)
            {
                static string One(HitData.DamageModifier modifier)
                {
                    float weakness = VanillaResists.Weakness(modifier);
                    return weakness > 1 ? "-" + Math.Round((weakness - 1) * 100) + "%" : "+" + Math.Round(VanillaResists.Points(modifier) * 100) + "%";
                }
                return string.Concat(item.m_shared.m_damageModifiers.Select(p => "\n$inventory_" + p.m_type.ToString().ToLowerInvariant() + " " + One(p.m_modifier)));
            }
            public static void Postfix(ItemDrop.ItemData __0, ref string __result) { __result += OwnResists(__0); }
        }

        /// <summary>The character sheet's resistance tiles.</summary>
        public sealed class CharacterSheet : MonoBehaviour
        {
            public sealed class ResistDef { public HitData.DamageType Vanilla; public string Token, Term; }
            public sealed class Tile
            {
                public string Label, Value, Detail, Subtitle; public Color Color; public bool Warn;
                public void Set(string label, string value, Color color, string detail, bool warn) { Label = label; Value = value; Color = color; Detail = detail; Warn = warn; }
                public void Sub(string subtitle) { Subtitle = subtitle; }
            }
            public static ResistDef[] ResistDefs = new[] { "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit" }
                .Select(t => new ResistDef { Vanilla = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), t), Token = "$inventory_" + t.ToLowerInvariant(), Term = t + " resistance" }).ToArray();
            public List<Tile> resists = ResistDefs.Select(d => new Tile()).ToList();

            /// <summary>Each tile shows what the points leave of that damage type.</summary>
            public void FillResists()
            {
                Player player = Player.m_localPlayer;
                VanillaResists.Ledger ledger = VanillaResists.Read(player);
                for (int i = 0; i < ResistDefs.Length; i++)
                {
                    float value = Resistances.Of(Progress.Current.Stats, VanillaResists.SubjectOf(ResistDefs[i].Vanilla), ledger.points[VanillaResists.IndexOf(ResistDefs[i].Vanilla)]);
                    resists[i].Set(Localization.instance.Localize(ResistDefs[i].Token), Math.Round(value * 100) + "%", Color.white, ResistDefs[i].Term, false);
                }
            }
        }

        /// <summary>A mode in which a click throws the item away.</summary>
        public static class TrashMode
        {
            public static bool Active, Asking;
            public static void Enter() { Active = true; }
            public static void Exit() { Active = Asking = false; }
            public static void Press() { if (Active) Ask(); else Enter(); }
            public static void Ask() { Asking = true; }
            public static void Accept()
            {
                ItemDrop.ItemData item = InventoryGui.instance.m_dragItem;
                if (item != null) Player.m_localPlayer.GetInventory().RemoveItem(item);
                Exit();
            }
        }
    }
}
