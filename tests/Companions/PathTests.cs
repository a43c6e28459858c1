/*
 * Checks how this program coexists with the passive-tree plugin, reading and setting that plugin's
 * state by reflection on its assembly. One test unloads the resistance-priority plugin by
 * destroying its component on the plugin manager object, and shows the tree plugin's resistance
 * hooks come back until the component is added again. The other tests cover how curses and
 * resistance totals agree, and how reload, crit, ore and salvage chances merge with tree stats.
 * They also cover the burst and trash-mode hand-offs, and how salvage and rune-crafting work is
 * recorded. Dispose clears status effects, tree stats and the queue of forced random values.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Job I1 and G4 with the PathOfValheiman stand-in loaded beside both plugins.</summary>
    public class PathTests : IDisposable
    {
        public PathTests() { Game.Boot(); Game.ClearPlayer(); Game.Player.m_health = 1000; Game.Player.m_stamina = 100; }
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); Game.Player.GetSEMan().GetStatusEffects().Clear(); Stats.Clear(); Game.Player.m_health = 1000; UnityEngine.Random.Next.Clear(); }

        /// <summary>
        /// Assembly of the loaded tree plugin. Every helper below resolves its types from it.
        /// </summary>
        static Assembly Path { get { return Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly; } }
        static Type Tree(string name) { return Path.GetType("PassiveTree." + name, true); }
        /// <summary>
        /// Invokes a static method on a tree type by name, passing null as the instance.
        /// </summary>
        static object Call(string type, string method, params object[] args) { return AccessTools.Method(Tree(type), method).Invoke(null, args); }
        /// <summary>
        /// Reaches the live stat dictionary: Progress.Current, then its Stats field, then that
        /// object's Values field. Writes to it change the tree's stats directly.
        /// </summary>
        static IDictionary Stats { get { object progress = Tree("Progress").GetProperty("Current").GetValue(null); object set = progress.GetType().GetField("Stats").GetValue(progress); return (IDictionary)set.GetType().GetField("Values").GetValue(set); } }
        /// <summary>
        /// Parses the stat name into the tree's own Stat enum, so a misspelt name throws.
        /// </summary>
        static void Stat(string name, float value) { Stats[Enum.Parse(Tree("Stat"), name)] = value; }

        [Fact]
        public void PluginTwoSwitchesOffPathsResistanceHooksAndPutsThemBackOnUnload()
        {
            // Booting must log both hooks as disabled, one on ApplyResistance and one on the
            // modifiers tooltip.
            Assert.Contains("Disabled Path resistance hook: PassiveTree.Penetration+ResistanceCall on HitData.ApplyResistance", Game.Boot().Log);
            Assert.Contains("Disabled Path resistance hook: PassiveTree.VanillaResists+TooltipRows on SE_Stats.GetDamageModifiersTooltipString", Game.Boot().Log);
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_fire = 100 } };
            var mods = new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Resistant };
            // With the hooks off, every VanillaResists entry point does nothing: Mark leaves the
            // hit unmarked, mods pass through unchanged, and the 100 fire is not reduced.
            Call("VanillaResists", "Mark", Game.Player, hit);
            Assert.False((bool)Call("VanillaResists", "Marks", hit));
            Assert.Equal(mods, Call("VanillaResists", "Suppress", mods));
            Assert.Equal(mods, Call("VanillaResists", "AtDamageStep", Game.Player, hit, mods));
            Call("VanillaResists", "Mitigate", Game.Player, hit, mods, 1f);
            Assert.Equal(100f, hit.m_damage.m_fire);
            MethodBase resistance = AccessTools.Method(typeof(HitData), "ApplyResistance");
            var two = Chainloader.ManagerObject.GetComponent(Chainloader.PluginInfos["local.vuu.resistancepriority"].Instance.GetType());
            // Destroying the resistance-priority component brings back the tree plugin's prefix,
            // and the hit marked earlier now reads as marked.
            UnityEngine.Object.DestroyImmediate(two);
            Assert.Contains(Harmony.GetPatchInfo(resistance).Prefixes, p => p.owner == "treextr.pathofvalheiman");
            Assert.True((bool)Call("VanillaResists", "Marks", hit));
            // Adding the component back takes the prefix off ApplyResistance again.
            Chainloader.ManagerObject.AddComponent(two.GetType());
            Assert.DoesNotContain(Harmony.GetPatchInfo(resistance).Prefixes, p => p.owner == "treextr.pathofvalheiman");
        }

        [Fact]
        public void ACurseCountsOnceOnHitsTheBridgeTakesOverAndTheTotalsAgree()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorIronChest", 4);
            chest.m_customData["local.valheim.ultimateupgrades.protection.v1"] = "3|1|Fire,Frost";
            chest.m_customData["local.valheim.ultimateupgrades.curse.protection.v1"] = "1";
            Game.Player.EquipItem(chest);
            // Plugin 002 unloaded (the live copy: other tests load it again), so the bridge is on.
            Type two = Chainloader.PluginInfos["local.vuu.resistancepriority"].Instance.GetType();
            UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject.GetComponent(two));
            try
            {
                Game.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 20 } });
                // The cursed Fire protection doubles the hit: 20 fire costs 40 health, from 1000
                // down to 960.
                Assert.Equal(960f, Game.Player.m_health, 3);
                Assert.Contains("Fire</color>: <color=#73E560>-100%</color>", ItemDrop.ItemData.GetTooltip(Game.Give("ArmorWolfChest", 4), 4, false, 0));
            }
            finally { Chainloader.ManagerObject.AddComponent(two); }
        }

        [Fact]
        public void ResistanceDisplaysShowPluginOnesTotals()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorWolfChest", 4);
            Game.Player.EquipItem(chest);
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.SlightlyResistant });
            Game.Player.GetSEMan().AddStatusEffect(effect);
            // The item's own resist line lists only its Frost +50%. The Slightly Resistant effect
            // added above is left out.
            Assert.Equal("\n$inventory_frost +50%", Call("UI.ItemTooltip", "OwnResists", chest));
            Assert.Equal("Resistant VS Fire\n$inventory_fire: +50%", Call("VanillaResists", "Row", HitData.DamageType.Fire, HitData.DamageModifier.Resistant, false));
            var sheet = (Component)new GameObject("Sheet").AddComponent(Tree("UI.CharacterSheet"));
            sheet.GetType().GetMethod("FillResists").Invoke(sheet, null);
            // Entry 4 of the character sheet's resist list is Frost. It shows the combined total
            // of 63% with the subtitle "Resistant".
            object frost = ((IList)sheet.GetType().GetField("resists").GetValue(sheet))[4];
            Assert.Equal("Frost", frost.GetType().GetField("Label").GetValue(frost));
            Assert.Equal("63%", frost.GetType().GetField("Value").GetValue(frost));
            Assert.Equal("Resistant", frost.GetType().GetField("Subtitle").GetValue(frost));
        }

        [Fact]
        public void ReloadCritAndHarvestChancesMergeWithPathsStats()
        {
            ItemDrop.ItemData crossbow = Game.Give("CrossbowArbalest", 3);
            Game.Player.EquipItem(crossbow);
            Stat("InstantActionChance", 0.25f);
            // The tooltip reports 31% instant reload once the tree's 0.25 chance is merged with
            // the crossbow's own.
            Assert.Contains("Instant Reload: 31%", ItemDrop.ItemData.GetTooltip(crossbow, 3, false, 0));
            // A draw of 0.3 falls under the merged chance, so the queued reload finishes at once
            // and raises the popup.
            UnityEngine.Random.Next.Enqueue(0.3f);
            Game.Player.QueueReloadAction();
            Assert.Contains(Game.NewPopups(() => Game.Frames()), p => p.Contains("Instant Reload!"));
            // A crit chance of 1 makes the next hit on the troll a crit, so the first popup ends
            // with the crit label.
            Stat("CritChance", 1);
            Character troll = Game.Spawn<Character>("Troll", new Vector3(600, 500, 0));
            troll.gameObject.SetActive(true);
            Assert.EndsWith("Crit!</b></color></link>", Game.NewPopups(() => troll.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10 }, m_attacker = Game.Player }))[0]);
            Stat("OreBlockOneHitChance", 0.15f);
            MineRock5 vein = Game.Vein(2, new Vector3(600, 500, 0));
            var strike = new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = 10 }, m_attacker = Game.Player, m_skill = Skills.SkillType.Pickaxes, m_itemLevel = 10, m_hitCollider = vein.m_hitAreas[0].m_collider };
            // Two values are queued, but only one is drawn. The vein's hit areas are all disabled
            // after the single strike, and one value is left in the queue.
            UnityEngine.Random.Next.Enqueue(0.3f); UnityEngine.Random.Next.Enqueue(0f);
            vein.Damage(strike);
            Assert.All(vein.m_hitAreas, a => Assert.False(a.m_collider.gameObject.activeSelf));
            Assert.Single(UnityEngine.Random.Next);
        }

        [Fact]
        public void GhostArrowFreesPathsExtraBurstAndTrashModeOpensDeleteMode()
        {
            ItemDrop.ItemData bow = Game.Give("Bow", 25);
            Game.Player.EquipItem(bow);
            Game.Player.GetInventory().AddItem(World.Item("ArrowWood"), 10);
            Attack attack = bow.m_shared.m_attack.Clone();
            // A draw of 0.1 lets the ghost arrow spare ammunition. Charging the two-shot burst
            // then succeeds with all 10 arrows kept, and the tree's ammoSaved flag is set.
            UnityEngine.Random.Next.Enqueue(0.1f);
            attack.Start(Game.Player, null, null, null, null, bow, null, 0, 1);
            Assert.True((bool)Call("ProjectileMods+Attack_FireProjectileBurst", "Charge", Game.Player, attack, 2));
            Assert.Equal(10, Game.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.True((bool)Tree("ProjectileMods").GetField("ammoSaved").GetValue(null));
            InventoryGui.instance.Show(null);
            Game.Frames();
            // Pressing the tree's trash button opens this program's delete mode instead of its
            // own. Its Active flag stays false and the delete button reads "Cancel". The second
            // Press at the end closes delete mode again.
            Call("UI.TrashMode", "Press");
            Game.Frames();
            Assert.False((bool)Tree("UI.TrashMode").GetField("Active").GetValue(null));
            Assert.Equal("Cancel", Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>().Single(b => b.name == "VUU_Delete").GetComponentInChildren<TMPro.TMP_Text>().text);
            Call("UI.TrashMode", "Press");
        }

        [Fact]
        public void PathsSalvagePageIsTakenOverAndItsWorkIsRecorded()
        {
            ItemDrop.ItemData sword = Game.Give("SwordIron", 2);
            sword.m_gridPos = new Vector2i(0, 1);
            // A quality-4 bronze helmet may not be salvaged, and the sword's returns include a
            // stack of 15.
            Assert.False((bool)Call("CraftSalvage", "Allowed", Game.Give("HelmetBronze", 4)));
            IList returns = (IList)Call("CraftSalvage", "Returns", sword);
            Assert.Contains(returns.Cast<object>(), r => (int)r.GetType().GetField("Amount").GetValue(r) == 15);
            Assert.False((bool)Call("CraftSalvage", "Runecarver"));
            Stat("SalvageReturnChance", 0.5f);
            Game.AtStation("forge");
            // At the forge the tree plugin's salvage tab is hidden, and this program's DISMANTLE
            // tab shows the talent chance for each of the 15 returns.
            Assert.False(((Component)Tree("CraftSalvage").GetField("tab").GetValue(null)).gameObject.activeSelf);
            Game.Click("DISMANTLE");
            Assert.Contains("$item_iron ×15\nTalent: 50% for each of 15", Game.Texts());
            // A draw of 0.9 is above the 0.5 talent chance. The dismantled sword must still appear
            // in the tree plugin's record of dismantled items.
            UnityEngine.Random.Next.Enqueue(0.9f);
            Game.Click("Dismantle");
            Assert.Contains(sword, ((IList)Path.GetType("PassiveTree.Gear.Dismantle").GetField("Items").GetValue(null)).Cast<ItemDrop.ItemData>());
            ItemDrop.ItemData axe = Game.Give("AxeBronze", 2);
            var dust = new GameObject("PT_AzuriteDust"); dust.SetActive(false);
            ItemDrop drop = dust.AddComponent<ItemDrop>(); drop.m_itemData.m_shared.m_name = "$item_pt_azuritedust"; drop.m_itemData.m_shared.m_maxStackSize = 50;
            Game.Player.GetInventory().AddItem(dust, 5);
            Assert.True((bool)Call("RunicCraft.Enchants", "Apply", Game.Player, axe, 0));
            // The investment record names the material by the Base64 of its prefab name followed
            // by ":3", the amount used.
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PT_AzuriteDust")) + ":3", axe.m_customData["local.valheim.ultimateupgrades.investment.v1"]);
            Container anvil = new GameObject("Anvil").AddComponent<Container>();
            ItemDrop.ItemData worked = anvil.GetInventory().AddItem(World.Item("AxeBronze"), 1);
            var store = (IDictionary)Tree("RunicCraft.Anvil+Store").GetField("Contents").GetValue(anvil.gameObject.AddComponent(Tree("RunicCraft.Anvil+Store")));
            store["PT_AzuriteDust"] = 5;
            Call("RunicCraft.Craft", "Commit", Game.Player, anvil);
            // Committing the anvil craft takes 3 dust from the store, leaving 2 of 5, and records
            // the same entry at the end of the worked axe's investment data.
            Assert.Equal(2, store["PT_AzuriteDust"]);
            Assert.EndsWith(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PT_AzuriteDust")) + ":3", worked.m_customData["local.valheim.ultimateupgrades.investment.v1"]);
        }
    }
}
