/*
 * Tests for how the plugin tunes item data and recipes. They cover quality caps, per-level growth,
 * per-item overrides, station level caps, migration of an old config section, and the torch,
 * antler pickaxe and block power cases. Each test changes settings through scoped Game.Set calls
 * and then runs the game's database pass. The shared item data is then checked. Settings return to
 * their old values when the scopes end, and most tests run one more pass afterwards so later tests
 * see untuned values.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>Jobs A2–A6: equipment tuning, station caps, torch, antler and block growth.</summary>
    public class EquipmentTests
    {
        /// <summary>
        /// There is no Dispose here, so settings are restored only by the Set scopes and by the
        /// closing database passes.
        /// </summary>
        public EquipmentTests() { Game.Boot(); }

        [Fact]
        public void TuningRaisesQualityAndScalesGrowthWithoutCompounding()
        {
            // This is the shared prefab data, so changes made to it are seen by every other test.
            var sword = Game.Shared("SwordIron").m_shared;
            Assert.Equal(50, sword.m_maxQuality);
            using (Game.Set("Growth", "WeaponDamagePerLevelMultiplier", 1.5f))
            using (Game.Set("Durability", "StartingDurabilityPercent", 200f))
            {
                Game.DatabasePass();
                // The base slash of 6 per level times 1.5 gives 9.
                Assert.Equal(9f, sword.m_damagesPerLevel.m_slash);
                Game.DatabasePass();
                // A second pass still gives 9, not 13.5, so the multiplier is applied to the
                // stored base and not to the value it already grew.
                Assert.Equal(9f, sword.m_damagesPerLevel.m_slash);
                Assert.Equal(200f, sword.m_maxDurability);
            }
            Game.DatabasePass();
            // Once the scope restores the multiplier, a pass returns the base value of 6.
            Assert.Equal(6f, sword.m_damagesPerLevel.m_slash);
        }

        [Fact]
        public void PerItemOverridesApplyOnlyWhenSwitchedOn()
        {
            var bow = Game.Shared("Bow").m_shared;
            using (Game.Set("Advanced", "CreatePerItemOverrides", true))
            {
                Game.DatabasePass();
                // Each override is read only when a pass runs, which is why a pass follows every
                // Set.
                using (Game.Set("Item.Bow", "MaxLevel", 12)) { Game.DatabasePass(); Assert.Equal(12, bow.m_maxQuality); }
                // With upgrades switched off, the bow keeps the game's own maximum of 4.
                using (Game.Set("Item.Bow", "EnableUpgrades", false)) { Game.DatabasePass(); Assert.Equal(4, bow.m_maxQuality); }
            }
            Game.DatabasePass();
            // Once overrides are off again, the bow gets the plugin's global cap of 50.
            Assert.Equal(50, bow.m_maxQuality);
        }

        [Fact]
        public void DisabledLeavesItemsAsTheyWere()
        {
            var sword = Game.Shared("SwordIron").m_shared;
            float slash = sword.m_damagesPerLevel.m_slash;
            using (Game.Set("General", "Enabled", false))
            using (Game.Set("Growth", "WeaponDamagePerLevelMultiplier", 3f))
            {
                Game.DatabasePass();
                Assert.Equal(slash, sword.m_damagesPerLevel.m_slash);
                // While the plugin is disabled, quality 9 requires station level 9, with no cap
                // applied.
                Assert.Equal(9, World.Database.m_recipes.First(r => r.name == "Recipe_SwordIron").GetRequiredStationLevel(9));
            }
        }

        [Fact]
        public void StationCapLimitsRequiredLevel()
        {
            var recipe = World.Database.m_recipes.First(r => r.name == "Recipe_SwordIron");
            // The forge's default cap gives 7 for quality 9.
            Assert.Equal(7, recipe.GetRequiredStationLevel(9));
            recipe.m_minStationLevel = 2;
            // A minimum of 2 and quality 8 give 9 uncapped, and the cap lowers this to 6.
            using (Game.Set("Station: Forge (Кузница)", "Maximum station level (Максимальный уровень станции)", 6)) Assert.Equal(6, recipe.GetRequiredStationLevel(8));
            // A cap of 0 leaves the uncapped 9.
            using (Game.Set("Station: Forge (Кузница)", "Maximum station level (Максимальный уровень станции)", 0)) Assert.Equal(9, recipe.GetRequiredStationLevel(8));
            recipe.m_minStationLevel = 1;
            Assert.Equal(3, recipe.GetRequiredStationLevel(3));
        }

        [Fact]
        public void OldRussianStationEntryMigratesAndIsRemoved()
        {
            // Writes an entry under an old section name straight into the file, and the reload
            // makes the plugin see it.
            File.AppendAllText(Game.Config.ConfigFilePath, "\n[Станция: Чёрная кузница]\n\nМаксимальный уровень станции = 3\n");
            Game.Config.Reload();
            // A fresh recipe tests the black forge without changing any recipe in the database.
            var recipe = UnityEngine.ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = World.Item("SwordIron").GetComponent<ItemDrop>();
            recipe.m_craftingStation = World.Station("blackforge");
            Assert.Equal(3, recipe.GetRequiredStationLevel(6));
            // The old value must now be found under the new section and key.
            Assert.True(Game.Config.TryGetEntry("Station: Black Forge (Чёрная кузница)", "Maximum station level (Максимальный уровень станции)", out BepInEx.Configuration.ConfigEntry<int> entry));
            Assert.Equal(3, entry.Value);
            Game.Config.Save();
            // Saving writes the file without the old section.
            Assert.DoesNotContain("Станция: Чёрная кузница", File.ReadAllText(Game.Config.ConfigFilePath));
        }

        [Fact]
        public void TorchKeepsItsOwnGrowthAndGainsWhatItLacks()
        {
            var torch = Game.Shared("Torch");
            using (Game.Set("Growth", "WeaponDamagePerLevelMultiplier", 1.5f))
            {
                Game.DatabasePass();
                var damage = torch.GetDamage(4, 0);
                // At quality 4, three levels above 1, blunt grows by the torch's own 3 per level
                // and is not scaled by the multiplier.
                Assert.Equal(4 + 3 * 3f, damage.m_blunt);
                // Fire gains the new growth: 3 levels times 1.5 added to 15.
                Assert.Equal(15 + 3 * 1.5f, damage.m_fire);
            }
            Game.DatabasePass();
        }

        [Fact]
        public void AntlerPickaxeGainsPierceAndUpgradesWithoutUpgraderResources()
        {
            using (Game.Set("Growth", "WeaponDamagePerLevelMultiplier", 1.5f))
                Assert.Equal(10 + 13.5f, Game.Shared("PickaxeAntler").GetDamage(4, 0).m_pierce);
            var recipe = World.Database.m_recipes.First(r => r.name == "Recipe_PickaxeAntler");
            // Upgrading this pickaxe must not call for any resource flagged as an upgrader
            // resource.
            Assert.DoesNotContain(recipe.m_resources, r => r.m_upgraderResource);
            Assert.Contains(recipe.m_resources, r => r.m_resItem.name == "Wood");
        }

        [Fact]
        public void BlockArmorGrowsCompoundPerLevel()
        {
            var sword = Game.Shared("SwordIron");
            using (Game.Set("Growth", "Block armor growth per upgrade % (Прирост сопротивления урону за улучшение, %)", 10f))
            {
                // Block power is compounded by 10% per upgrade, and the test expects 53 at quality
                // 4.
                Assert.Equal(53f, sword.GetBaseBlockPower(4));
                Game.DatabasePass();
                Assert.Equal(4f, sword.m_shared.m_blockPowerPerLevel);
            }
            // Runs a pass after the scope ends so the block setting does not leak into other
            // tests.
            Game.DatabasePass();
        }
    }
}
