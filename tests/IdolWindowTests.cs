/*
 * Tests for the idol window. It is opened from the IDOLS button or with F8 at a station and blocks
 * player input while open. The window lists items and idol kinds, switches between found idols and
 * blood idols, rolls a blessing or curse and writes protection or curse entries into an item's
 * custom data. It consumes idols only when they apply, lifts curses with crafted dispelling idols
 * and fuses idols. Rolls are fixed with queued random values, and results are read from custom
 * data and idol stock.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs C1, C4, C5: the idol window applies an idol, with its chance and curse, and fuses idols.</summary>
    public class IdolWindowTests : System.IDisposable
    {
        /// <summary>
        /// The custom-data key under which applied protection is stored.
        /// </summary>
        const string Protection = "local.valheim.ultimateupgrades.protection.v1";
        public IdolWindowTests() { Game.Boot(); Game.ClearPlayer(); }
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); UnityEngine.Random.Next.Clear(); }

        /// <summary>Switches the window's idol source to found idols or to Blood of the Fallen.</summary>
        static void Source(bool found)
        {
            // The button shows the current source, so it is clicked only when it shows the other
            // one. A second call with the same argument does nothing.
            if (Game.Texts().Any(t => t.StartsWith(found ? "Blood of the Fallen — 100%" : "Found idol —"))) Game.Click(found ? "Blood of the Fallen — 100%" : "Found idol —");
        }

        /// <summary>
        /// Sums stacks by prefab name, which keeps found and blood idols apart even where
        /// CountItems would match both by display name.
        /// </summary>
        static int Stock(string prefab) { return Game.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack); }
        /// <summary>
        /// Unlike Game.Give, this leaves the quality unchanged.
        /// </summary>
        static void Give(string prefab, int stack) { Game.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), stack); }

        [Fact]
        public void WindowAtAForgeAppliesAFoundIdolAndCloses()
        {
            ItemDrop.ItemData sword = Game.Give("SwordIron", 4);
            Give("Upgrader1Armor", 2);
            Game.AtStation("forge");
            Game.Click("IDOLS");
            // The open window must block the player's own input.
            Assert.False(Game.Player.TakeInput());
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes[0];
            InventoryGui.instance.OnCraftPressed();
            // A craft press while the window is open is cancelled, and the craft timer is left at
            // -1.
            Assert.Equal(-1, InventoryGui.instance.m_craftTimer);
            Assert.Contains(Game.Texts(), t => t.StartsWith("$item_swordiron"));
            Source(true);
            Game.Click("Ледяная ×2");
            // Holding two of this found idol gives an 80% chance.
            Assert.Contains(Game.Texts(), t => t.StartsWith("Found idol — 80%"));
            Game.Click("Apply protection");
            // 0.1 is below 0.8, so the roll blesses.
            UnityEngine.Random.Next.Enqueue(0.1f);
            Game.Click("Confirm permanent choice");
            Assert.Equal("3|1|Blunt,Pierce", sword.m_customData[Protection]);
            // One of the two idols is spent.
            Assert.Equal(1, Stock("Upgrader1Armor"));
            Game.Press(KeyCode.Escape);
            // Escape closes the window and gives input back to the player.
            Assert.True(Game.Player.TakeInput());
            Game.Press(KeyCode.F8);
            Assert.False(Game.Player.TakeInput());
            Game.Give("AxeBronze", 4);
            // Typing into the window's single search field narrows the list to matching items.
            Resources.FindObjectsOfTypeAll<TMPro.TMP_InputField>().Single(f => f.gameObject.activeInHierarchy).text = "axe";
            Assert.Contains(Game.Texts(), t => t.StartsWith("$item_axebronze"));
            Assert.DoesNotContain(Game.Texts(), t => t.StartsWith("$item_swordiron\nQuality 4"));
            // Moving 20 units from the station closes the window after a frame.
            Game.Player.transform.position = new Vector3(20, 0, 0);
            Game.Frames();
            Assert.True(Game.Player.TakeInput());
        }

        [Fact]
        public void FoundIdolAboveItsChanceCursesWhileBloodAlwaysBlesses()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorIronChest", 4), helmet = Game.Give("HelmetBronze", 5);
            Give("Upgrader3Armor", 1); Give("Upgrader3Armor_VUU_FallenBlood", 1);
            // The found idol's tooltip gives its odds.
            Assert.Contains("Found idol: 60% blessing / 40% curse.", ItemDrop.ItemData.GetTooltip(Game.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Upgrader3Armor"), 1, false, 0));
            Game.AtStation("forge", 2);
            Game.Press(KeyCode.F8);
            Source(false);
            Game.Click("Кислотная ×1");
            // Blood idols always bless, so the chest gets protection and no curse entry.
            Game.Click("Apply protection"); Game.Click("Confirm — 100%");
            Assert.True(chest.m_customData.ContainsKey(Protection));
            Assert.False(chest.m_customData.ContainsKey("local.valheim.ultimateupgrades.curse.protection.v1"));
            Game.Click("$item_helmetbronze");
            Source(true);
            Game.Click("Кислотная ×1");
            Game.Click("Apply protection");
            // 0.6 is not below the 60% chance, so the found idol curses.
            UnityEngine.Random.Next.Enqueue(0.6f);
            Game.Click("Confirm permanent choice");
            Assert.Equal("1", helmet.m_customData["local.valheim.ultimateupgrades.curse.protection.v1"]);
            // A cursed helmet stays in the bag, and the found idol is spent all the same.
            Assert.True(Game.Player.GetInventory().ContainsItem(helmet));
            Assert.Equal(0, Stock("Upgrader3Armor"));
        }

        [Fact]
        public void DispellingIdolCraftedAtTheTiersStationLiftsACurse()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorIronChest", 4);
            // Starts the chest with both protection and a curse.
            chest.m_customData[Protection] = "3|1|Fire,Frost"; chest.m_customData["local.valheim.ultimateupgrades.curse.protection.v1"] = "1";
            Give("Copper", 20); Give("WolfHide", 3);
            Game.AtStation("forge");
            InventoryGui gui = InventoryGui.instance;
            // Chosen on the craft tab, as a new item: no item to upgrade is left selected.
            gui.m_craftRecipe = gui.m_availableRecipes.Single(r => r.m_item.name == "VUU_DispellingIdol_1"); gui.m_craftUpgradeItem = null;
            gui.OnCraftPressed();
            // 101 frames let the craft finish, and all 20 copper go into the idol.
            Game.Frames(101);
            Assert.Equal(1, Stock("VUU_DispellingIdol_1"));
            Assert.Equal(0, Game.Player.GetInventory().CountItems("$item_copper"));
            Game.Press(KeyCode.F8);
            Game.Click("$item_armorironchest");
            // Using the crafted idol on the chest removes both entries and the idol.
            Game.Click("Dispelling Idol — Ледяная");
            Assert.False(chest.m_customData.ContainsKey(Protection) || chest.m_customData.ContainsKey("local.valheim.ultimateupgrades.curse.protection.v1"));
            Assert.Equal(0, Stock("VUU_DispellingIdol_1"));
        }

        [Fact]
        public void TierFiveAsksForTheForgeItsCheckWants()
        {
            Game.Give("SwordIron", 4);
            Game.AtStation("forge", 4);
            Game.Press(KeyCode.F8);
            Game.Click("$item_swordiron");
            // A kind with zero idols can still be selected, which shows its station requirement.
            Game.Click("Духовная ×0");
            Assert.Contains("Requires: Forge · Level 4 · Духовная", Game.Texts());
        }

        [Fact]
        public void BoundOrLowQualityItemsAreRefusedWithoutConsumingTheIdol()
        {
            ItemDrop.ItemData sword = Game.Give("SwordIron", 4);
            sword.m_customData[Protection] = "3|1|Fire,Frost";
            ItemDrop.ItemData chest = Game.Give("ArmorIronChest", 3);
            Give("Upgrader1Armor_VUU_FallenBlood", 1);
            Game.AtStation("forge");
            Game.Press(KeyCode.F8);
            Game.Click("$item_swordiron");
            // An item that is already protected offers no apply button.
            Assert.Contains(Game.Texts(), t => t == "Permanent protection already applied");
            Assert.DoesNotContain(Game.Texts(), t => t == "Apply protection");
            // The chest is listed with the reason its quality 3 is too low.
            Game.Click("$item_armorironchest\nRequires quality 4 or higher");
            Source(false);
            Game.Click("Ледяная ×1");
            Game.Click("Apply protection"); Game.Click("Confirm — 100%");
            // Applying is refused with this message.
            Assert.Contains(Game.Texts(), t => t == "Requires quality 4");
            Assert.False(chest.m_customData.ContainsKey(Protection));
            // The refused blood idol is not consumed.
            Assert.Equal(1, Stock("Upgrader1Armor_VUU_FallenBlood"));
        }

        [Fact]
        public void FusionMakesABloodIdolOfTheSameTierFromFoundIdols()
        {
            Give("Upgrader0Weapon", 1); Give("Upgrader0Armor", 1);
            Give("Upgrader2Armor_VUU_FallenBlood", 6);
            Game.AtStation("upgrader_forge");
            Game.Press(KeyCode.F8);
            Game.Click("Fuse idols");
            // With 0.4 queued, one found weapon idol and one found armor idol of tier 0 fuse into
            // a blood weapon idol of tier 0.
            UnityEngine.Random.Next.Enqueue(0.4f);
            Game.Click("Confirm fusion");
            Assert.Equal(1, Stock("Upgrader0Weapon_VUU_FallenBlood"));
            Assert.Equal(0, Stock("Upgrader0Weapon") + Stock("Upgrader0Armor"));
            // Switches the fusion to blood idols.
            Game.Click("Found idol");
            Game.Click("Громовая ×6");
            Game.Click("Confirm fusion");
            // Six tier-2 blood idols fuse into one tier-3 blood idol, and all six are spent.
            Assert.Equal(1, Stock("Upgrader3Armor_VUU_FallenBlood"));
            Assert.Equal(0, Stock("Upgrader2Armor_VUU_FallenBlood"));
        }
    }
}
