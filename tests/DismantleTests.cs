/*
 * Tests for the dismantle page opened at a crafting station, the button that dismantles the
 * selected item, and the ledger that records what upgrades and idols put into an item. Each test
 * drives the shared Game helpers. It places items in the bag, opens the inventory at a station,
 * clicks labelled buttons and then reads every shown text or the inventory counts. The constructor
 * and Dispose reset the player, the station and the queued random values, so tests start alike and
 * in any order.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs E1–E3: the dismantle page, the dismantle button and the investment ledger.</summary>
    public class DismantleTests : System.IDisposable
    {
        /// <summary>
        /// Boot starts the plugins only once per run, so the test clears the player here and starts
        /// each test with an empty inventory.
        /// </summary>
        public DismantleTests() { Game.Boot(); Game.ClearPlayer(); }
        /// <summary>
        /// Clearing the random queue drops any value a test queued but never used, so it cannot
        /// decide a roll in a later test.
        /// </summary>
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); UnityEngine.Random.Next.Clear(); }

        static ItemDrop.ItemData InBag(string prefab, int quality, int x = 0)
        {
            ItemDrop.ItemData item = Game.Give(prefab, quality);
            item.m_gridPos = new Vector2i(x, 1);
            return item;
        }

        /// <summary>
        /// Counts by localisation token, so "Iron" is counted as "$item_iron".
        /// </summary>
        static int Count(string prefab) { return Game.Player.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant()); }

        [Fact]
        public void DismantlePageReturnsHalfTheRecipeAndRefusesWhatIsInUse()
        {
            // The sword is made at the forge, so it is the only one of the three bag items the
            // forge page may list.
            ItemDrop.ItemData sword = InBag("SwordIron", 2);
            InBag("HelmetBronze", 4, 1); InBag("Torch", 1, 2);
            Game.AtStation("forge");
            Game.Click("DISMANTLE");
            string[] shown = Game.Texts();
            Assert.Contains("$item_swordiron\nQuality 2", shown);
            // The forge page must not list the helmet or the torch.
            Assert.DoesNotContain(shown, t => t.StartsWith("$item_helmetbronze") || t.StartsWith("$item_torch"));
            // Half of the sword's quality-2 recipe is 15 iron.
            Assert.Contains("$item_iron ×15", shown);
            Game.Player.EquipItem(sword);
            Game.Frames();
            Assert.Contains(Game.Texts(), t => t.StartsWith("Unequip this item"));
            // Single fails unless exactly one active button reads "Dismantle", and the equipped
            // sword must leave that button disabled.
            Assert.False(Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>().Single(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<TMPro.TMP_Text>().text == "Dismantle").interactable);
            Game.Player.UnequipItem(sword);
            Game.Frames();
            // Click only considers interactable buttons, so it throws if unequipping did not
            // enable the button again.
            Game.Click("Dismantle");
            Assert.Contains("Item dismantled.", Game.Texts());
            Assert.False(Game.Player.GetInventory().ContainsItem(sword));
            // The 15 iron and 2 wood land in the bag the sword has just left.
            Assert.Equal(15, Count("Iron"));
            Assert.Equal(2, Count("Wood"));
            // Leaving hides the inventory and clears the current station before the workbench is
            // opened, otherwise the forge page would still be active.
            Game.LeaveStation();
            Game.AtStation("piece_workbench");
            Game.Click("DISMANTLE");
            // The torch is listed at the workbench, so the page lists items by the station where
            // they are made.
            Assert.Contains("$item_torch\nQuality 1", Game.Texts());
        }

        [Fact]
        public void MaterialsThatDoNotFitAreDroppedNearThePlayer()
        {
            ItemDrop.ItemData sword = InBag("SwordIron", 2);
            // Stacks of 50 resin are added until AddItem returns null, which leaves the bag full.
            while (Game.Player.GetInventory().AddItem(World.Item("Resin"), 50) != null) { }
            Game.AtStation("forge");
            Game.Click("DISMANTLE");
            Game.Click("Dismantle");
            Assert.False(Game.Player.GetInventory().ContainsItem(sword));
            Assert.Equal(15, Count("Iron"));
            // The assertions expect the iron to take the slot the sword frees, while the 2 wood
            // find no room and lie in the world as ItemDrop objects whose names start with "Wood".
            Assert.Equal(2, Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Wood")).Sum(d => d.m_itemData.m_stack));
        }

        [Fact]
        public void LedgerRecordsUpgradesAndIdolsAndDismantlingReturnsThem()
        {
            ItemDrop.ItemData sword = InBag("SwordIron", 3);
            // Pays for the upgrade below, so the counts after dismantling hold only what the
            // ledger returns.
            Game.Player.GetInventory().AddItem(World.Item("Iron"), 10);
            Game.Player.GetInventory().AddItem(World.Item("Wood"), 1);
            Game.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Upgrader1Armor_VUU_FallenBlood"), 1);
            Game.AtStation("forge", 7);
            // Sets the recipe and the item to upgrade directly, then runs the game's crafting
            // step, so quality goes from 3 to 4.
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SwordIron");
            InventoryGui.instance.m_craftUpgradeItem = sword;
            InventoryGui.instance.DoCrafting(Game.Player);
            // Looks the sword up again by prefab name and requires exactly one.
            sword = Game.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "SwordIron");
            Assert.Equal(4, sword.m_quality);
            Assert.True(sword.m_customData.ContainsKey("local.valheim.ultimateupgrades.investment.v1"));
            Game.Press(KeyCode.F8);
            // The button names the current source, so this click leaves found idols and uses the
            // blood idol, which is the only idol held.
            if (Game.Texts().Any(t => t.StartsWith("Found idol —"))) Game.Click("Found idol —");
            Game.Click("Ледяная ×1");
            Game.Click("Apply protection"); Game.Click("Confirm — 100%");
            Assert.True(sword.m_customData.ContainsKey("local.valheim.ultimateupgrades.protection.v1"));
            Game.Press(KeyCode.F8);
            Game.Click("DISMANTLE");
            Game.Click("Dismantle");
            // Integer halves: 50 iron ledgered gives 25.
            Assert.Equal((20 + 10 + 10 + 10) / 2, Count("Iron"));
            // 6 wood ledgered gives 3, since integer division rounds down.
            Assert.Equal((2 + 1 + 1 + 1 + 1) / 2, Count("Wood"));
            // The blood idol spent on protection comes back whole.
            Assert.Equal(1, Game.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Upgrader1Armor_VUU_FallenBlood").Sum(i => i.m_stack));
        }
    }
}
