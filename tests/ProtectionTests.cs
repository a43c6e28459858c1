/*
 * Checks how a protection stamp in an item's custom data changes damage taken, how it appears in
 * tooltips, how a curse flag inverts it, and that it survives upgrading. FireHit measures damage
 * as the drop in the player's health. Stamped gives an item and writes the stamp into it. The
 * constructor and Dispose clear the player and set health to 1000 so each hit is measured from the
 * same state. Blocking is switched off in Dispose because one test turns it on.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>Jobs C2, C3, C6: protection in combat and tooltips, and upgrades that keep the stamp.</summary>
    public class ProtectionTests : System.IDisposable
    {
        /// <summary>
        /// These keys name the custom-data entries for the stamp and for the curse flag.
        /// </summary>
        const string Protection = "local.valheim.ultimateupgrades.protection.v1", Curse = "local.valheim.ultimateupgrades.curse.protection.v1";
        public ProtectionTests() { Game.Boot(); Game.ClearPlayer(); Game.Player.m_health = 1000; }
        public void Dispose() { Game.ClearPlayer(); Game.Player.m_blocking = false; Game.Player.m_health = 1000; }

        static float FireHit(float fire)
        {
            float before = Game.Player.m_health;
            Game.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = fire } });
            return before - Game.Player.m_health;
        }

        static ItemDrop.ItemData Stamped(string prefab, string stamp)
        {
            ItemDrop.ItemData item = Game.Give(prefab, 4);
            item.m_customData[Protection] = stamp;
            return item;
        }

        [Fact]
        public void WornStampResistsAndBlockingItemUsesItsStamp()
        {
            Game.Player.EquipItem(Stamped("ArmorIronChest", "3|1|Fire,Frost"));
            Assert.Equal(HitData.DamageModifier.VeryResistant, Game.Player.GetDamageModifiers().GetModifier(HitData.DamageType.Fire));
            // A VeryResistant modifier on fire turns 100 fire damage into 25.
            Assert.Equal(25f, FireHit(100));
            Game.ClearPlayer();
            Game.Player.EquipItem(Stamped("HelmetBronze", "2|0|Fire,Frost"));
            // The helmet's stamp also leaves a quarter, so 20 fire gives 5.
            Assert.Equal(5f, FireHit(20));
            Assert.Equal(HitData.DamageModifier.VeryResistant, Game.Player.GetDamageModifiers().GetModifier(HitData.DamageType.Frost));
            Game.ClearPlayer();
            ItemDrop.ItemData shield = Stamped("ShieldWood", "3|1|Fire,Frost");
            shield.m_quality = 1;
            Game.Player.EquipItem(shield);
            Game.Player.m_blocking = true;
            // A stamped shield changes nothing while merely held, so fire stays Normal.
            Assert.Equal(HitData.DamageModifier.Normal, Game.Player.GetDamageModifiers().GetModifier(HitData.DamageType.Fire));
            // Once the player is blocking, 100 fire costs only 5 health.
            Assert.Equal(5f, FireHit(100));
        }

        [Fact]
        public void CursedStampWeakensInsteadAndDisabledLeavesTheGame()
        {
            ItemDrop.ItemData chest = Stamped("ArmorIronChest", "3|1|Fire,Frost");
            chest.m_customData[Curse] = "1";
            Game.Player.EquipItem(chest);
            // With the curse flag the same stamp doubles damage, so 10 fire costs 20.
            Assert.Equal(20f, FireHit(10));
            Assert.Contains("$inventory_veryweak VS $inventory_fire", ItemDrop.ItemData.GetTooltip(chest, 4, false, 0));
            // While the protection idols section is disabled, the stamp and curse no longer apply:
            // 10 fire costs 10 and the tooltip loses the fire line.
            using (Game.Set("Protection idols (Идолы защиты)", "Enabled (Включено)", false))
            {
                Assert.Equal(10f, FireHit(10));
                Assert.DoesNotContain("VS $inventory_fire", ItemDrop.ItemData.GetTooltip(chest, 4, false, 0));
            }
        }

        [Fact]
        public void TooltipsTellTheProtectionAndFilterWhatItCovers()
        {
            ItemDrop.ItemData chest = Stamped("ArmorIronChest", "3|1|Fire,Frost");
            var effect = UnityEngine.ScriptableObject.CreateInstance<SE_Stats>();
            effect.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Weak });
            effect.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Weak });
            // MemberwiseClone makes a shallow copy of the shared data, so giving this chest a
            // status effect does not alter the data that other items of the same prefab point to.
            chest.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(chest.m_shared, null);
            chest.m_shared.m_equipStatusEffect = effect;
            string tooltip = ItemDrop.ItemData.GetTooltip(chest, 4, false, 0);
            Assert.Contains("Permanent protection: Ледяная", tooltip);
            Assert.Contains("While worn", tooltip);
            // The stamp's VeryResistant fire takes the place of the effect's Weak fire in the
            // tooltip, while the uncovered poison line stays Weak.
            Assert.Contains("$inventory_veryresistant VS $inventory_fire", tooltip);
            Assert.DoesNotContain("$inventory_weak VS $inventory_fire", tooltip);
            Assert.Contains("$inventory_weak VS $inventory_poison", tooltip);
            Assert.Contains("Only when this item blocks", ItemDrop.ItemData.GetTooltip(Stamped("ShieldWood", "3|1|Fire,Frost"), 4, false, 0));
            // A stamp that cannot be parsed is reported in the tooltip instead of being applied.
            Assert.Contains("Protection mark unreadable; rebinding blocked.", ItemDrop.ItemData.GetTooltip(Stamped("HelmetBronze", "3|9|Fire"), 4, false, 0));
            chest.m_customData[Curse] = "1";
            Assert.Contains("Curse — Ледяная", ItemDrop.ItemData.GetTooltip(chest, 4, false, 0));
        }

        [Fact]
        public void UpgradeKeepsStampsAndPlace()
        {
            ItemDrop.ItemData sword = Stamped("SwordIron", "3|2|Fire,Frost,Spirit");
            sword.m_customData["local.valheim.ultimateupgrades.blockgrowth.v1"] = "4|40|10|40";
            Game.Player.GetInventory().AddItem(World.Item("Iron"), 20);
            Game.Player.GetInventory().AddItem(World.Item("Wood"), 5);
            // Grid position (7,3) is set so the test can check that the upgraded item stays in the
            // same place.
            sword.m_gridPos = new Vector2i(7, 3);
            Game.AtStation("forge", 7);
            InventoryGui gui = InventoryGui.instance;
            gui.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SwordIron");
            gui.m_craftUpgradeItem = sword;
            // DoCrafting upgrades the quality-4 sword at a level-7 forge, spending the iron and
            // wood added above.
            gui.DoCrafting(Game.Player);
            ItemDrop.ItemData upgraded = Game.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "SwordIron");
            Assert.Equal(5, upgraded.m_quality);
            Assert.Equal("3|2|Fire,Frost,Spirit", upgraded.m_customData[Protection]);
            Assert.Equal("4|40|10|40", upgraded.m_customData["local.valheim.ultimateupgrades.blockgrowth.v1"]);
            Assert.Equal(new Vector2i(7, 3), upgraded.m_gridPos);
            Game.LeaveStation();
        }

        [Fact]
        public void IdolRecipesComeBackOnEveryDatabasePass()
        {
            bool Has(string idol) => ObjectDB.instance.m_recipes.Any(r => r.m_item && r.m_item.name == idol && r.m_craftingStation.name == "forge");
            Assert.True(Has("Upgrader1Armor") && Has("Upgrader1Weapon"));
            var server = new UnityEngine.GameObject("Server");
            // The object is made inactive before AddComponent, so Unity does not run the new
            // ObjectDB's Awake.
            server.SetActive(false);
            var fresh = server.AddComponent<ObjectDB>();
            fresh.m_items = ObjectDB.instance.m_items.ToList();
            fresh.m_recipes = ObjectDB.instance.m_recipes.Where(r => !r.name.StartsWith("VUU_")).ToList();
            ObjectDB.instance.CopyOtherDB(fresh);
            Assert.True(Has("Upgrader1Armor") && Has("Upgrader1Weapon"));
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == "Upgrader1Armor");
            Assert.Equal(new[] { "Copper", "WolfHide" }, recipe.m_resources.Select(r => r.m_resItem.name));
        }
    }
}
