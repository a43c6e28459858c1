/*
 * Drives the battle features through the shared Game harness. The steps are equipping stamped or
 * high-quality items, sending hits and skill levels through the player's status-effect manager,
 * and reading totals and tooltip text back. The constructor and Dispose both reset the player, so
 * each test starts with 1000 health and nothing equipped. Dispose also leaves any station, lowers
 * the shield and empties the queue of forced random values, so later tests are not affected.
 * Random outcomes are set by queuing values before the call that draws them.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs D1–D6: battle idols, quality bonuses, weapon elements, ghost arrow, extra projectiles, the belt.</summary>
    public class BattleTests : System.IDisposable
    {
        /// <summary>
        /// Custom-data key that holds an item's battle record, written as three fields separated by
        /// '|', for example "1|4|slash".
        /// </summary>
        const string Battle = "local.valheim.ultimateupgrades.battle.v1";
        public BattleTests() { Game.Boot(); Game.ClearPlayer(); Game.Player.m_health = 1000; Game.Player.m_stamina = 100; }
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); Game.Player.m_blocking = false; Game.Player.m_health = 1000; UnityEngine.Random.Next.Clear(); }

        /// <summary>
        /// Gives the item at the given quality and then equips it. When a stamp is passed, it is
        /// written to the battle key before equipping, so the equip step already sees the record.
        /// </summary>
        static ItemDrop.ItemData Held(string prefab, int quality, string stamp = null)
        {
            ItemDrop.ItemData item = Game.Give(prefab, quality);
            if (stamp != null) item.m_customData[Battle] = stamp;
            Game.Player.EquipItem(item);
            return item;
        }

        /// <summary>
        /// Runs a bare hit of the given damage through the status-effect attack modifiers for one
        /// skill and returns the total, so any bonus is the difference from the input.
        /// </summary>
        static float Attack(Skills.SkillType skill, HitData.DamageTypes damage)
        {
            var hit = new HitData { m_damage = damage };
            Game.Player.GetSEMan().ModifyAttack(skill, ref hit);
            return hit.GetTotalDamage();
        }

        /// <summary>
        /// Returns the skill level after the status-effect manager has adjusted it; for example, 20
        /// in, 32 out shows a +12 bonus.
        /// </summary>
        static float Skill(Skills.SkillType skill, float level)
        {
            Game.Player.GetSEMan().ModifySkillLevel(skill, ref level);
            return level;
        }

        [Fact]
        public void BattleIdolsRaiseAttackBlockAndMagic()
        {
            ItemDrop.ItemData sword = Held("SwordIron", 1, "1|4|slash");
            // The slash stamp turns 50 slash into 55, and the tooltip shows the same +5.
            Assert.Equal(55f, Attack(Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 50 }), 3);
            Assert.Contains("$inventory_slash: <color=orange>55 (+5)</color>", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0));
            Assert.Contains("Battle idol", sword.GetStatusEffectTooltip(1, 0));
            // With the curse key set on the same sword, the bonus is subtracted instead of added,
            // so 50 becomes 45.
            sword.m_customData["local.valheim.ultimateupgrades.curse.battle.v1"] = "1";
            Assert.Equal(45f, Attack(Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 50 }), 3);
            Game.ClearPlayer();
            Held("ShieldWood", 9, "1|7|block");
            Game.Player.m_blocking = true;
            float before = Game.Player.m_health;
            Game.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 100 } });
            // A blocked 100 blunt hit with the block stamp on a quality-9 shield costs 100 - 70.8
            // = 29.2 health.
            Assert.Equal(100 - 70.8f, before - Game.Player.m_health, 3);
            ItemDrop.ItemData chest = Held("ArmorIronChest", 4, "1|5|ELEVATION");
            // The chest's stamp lifts elemental magic from 20 to 32, and the tooltip reports +12
            // under the idol label.
            Assert.Equal(32f, Skill(Skills.SkillType.ElementalMagic, 20));
            Assert.Contains("$skill_elementalmagic (battle idol): <color=orange>+12</color>", chest.GetStatusEffectTooltip(4, 0));
        }

        [Fact]
        public void UnreadableBattleMarkGivesNothing()
        {
            // This stamp gives no bonus: the 50 slash comes back unchanged and the tooltip marks
            // the record as unreadable.
            ItemDrop.ItemData sword = Held("SwordIron", 1, "1|9|slash");
            Assert.Equal(50f, Attack(Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 50 }));
            Assert.Contains("Battle mark unreadable", sword.GetStatusEffectTooltip(1, 0));
        }

        [Fact]
        public void QualityAddsArmorAndHeldSkills()
        {
            // Expected armor at quality 23 is 20 + 44 + 20 = 84.
            Assert.Equal(20 + 22 * 2 + 20f, Game.Shared("ArmorIronChest").GetArmor(23, 0));
            ItemDrop.ItemData sword = Held("SwordFire", 12);
            // A quality-12 weapon adds 10 to its own skill (5 to 15) and also raises elemental
            // magic from 0 to 10.
            Assert.Equal(15f, Skill(Skills.SkillType.Swords, 5));
            Assert.Equal(10f, Skill(Skills.SkillType.ElementalMagic, 0));
            Assert.Contains("Quality bonus", ItemDrop.ItemData.GetTooltip(sword, 12, false, 0));
        }

        [Fact]
        public void BattleIdolFromTheWindowMayRollAnElement()
        {
            ItemDrop.ItemData sword = Game.Give("SwordIron", 4);
            // Damage is taken before the idol is applied, so the assertion at the end can isolate
            // the element's added amount.
            float plain = sword.GetDamage().GetTotalDamage();
            Game.Player.GetInventory().AddItem(World.Item("Upgrader1Weapon"), 1);
            Game.AtStation("forge");
            Game.Press(KeyCode.F8);
            Game.Click("Protection ⇄");
            // This row is clicked only when the window shows it, so the test passes whether or not
            // the row is present.
            if (Game.Texts().Any(t => t.StartsWith("Blood of the Fallen — 100%"))) Game.Click("Blood of the Fallen — 100%");
            Game.Click("Ледяная ×1");
            Game.Click("Pierce: +3%"); Game.Click("Blunt: +3%");
            Game.Click("Apply battle idol");
            // Two random values are queued here because the confirm step draws them for the
            // element roll.
            UnityEngine.Random.Next.Enqueue(0.1f); UnityEngine.Random.Next.Enqueue(0.01f);
            Game.Click("Confirm permanent choice");
            Game.Click("Battle ⇄");
            Assert.Equal("1|1|slash", sword.m_customData[Battle]);
            string[] element = sword.m_customData["local.valheim.ultimateupgrades.element.v1"].Split('|');
            // The third '|' field of the element record is exactly the damage it adds on top of
            // the plain total.
            Assert.Equal(plain + int.Parse(element[2]), sword.GetDamage().GetTotalDamage());
            Assert.Contains("Idol damage: $inventory_", ItemDrop.ItemData.GetTooltip(sword, 4, false, 0));
        }

        [Fact]
        public void BowKeepsAmmunitionForHealthAndFiresExtraProjectiles()
        {
            ItemDrop.ItemData bow = Held("Bow", 25);
            Game.Player.GetInventory().AddItem(World.Item("ArrowWood"), 10);
            Game.Player.m_health = 50;
            Attack attack = bow.m_shared.m_attack.Clone();
            // A draw of 0.3 spares the arrow: the count stays at 10 and health drops from 50 to 49
            // instead.
            UnityEngine.Random.Next.Enqueue(0.3f);
            Assert.True(attack.Start(Game.Player, null, null, null, null, bow, null, 0, 1));
            Assert.Equal(10, Game.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.Equal(49f, Game.Player.m_health);
            // At quality 25 the shot fires one projectile plus five extra.
            Assert.Equal(1 + 5, attack.m_projectiles);
            // A draw of 0.9 consumes an arrow this time, while the projectile count stays at 6.
            UnityEngine.Random.Next.Enqueue(0.9f);
            Assert.True(attack.Start(Game.Player, null, null, null, null, bow, null, 0, 1));
            Assert.Equal(9, Game.Player.GetInventory().CountItems("$item_arrowwood"));
            Assert.Equal(6, attack.m_projectiles);
            // A fresh clone carries only the single base projectile, so the extra five were set on
            // this attack instance.
            Assert.Equal(1, attack.Clone().m_projectiles);
        }

        [Fact]
        public void BeltUpgradesWithATrophyAndBlessesItsWearer()
        {
            ItemDrop.ItemData belt = Game.Give("BeltStrength", 3);
            Game.Player.EquipItem(belt);
            Game.Player.GetInventory().AddItem(World.Item("TrophyBonemass"), 1);
            Game.AtStation("upgrader_forge");
            InventoryGui gui = InventoryGui.instance;
            Recipe recipe = gui.m_availableRecipes.Single(r => r.name == "VUU_Megingjord_BossUpgrade");
            // Sets the recipe and the target item directly, so DoCrafting upgrades this belt
            // without a click through the window.
            gui.m_craftRecipe = recipe; gui.m_craftUpgradeItem = belt;
            gui.DoCrafting(Game.Player);
            // The boss upgrade raises the belt from quality 3 to 4 and uses up the one trophy.
            Assert.Equal(4, belt.m_quality);
            Assert.Equal(0, Game.Player.GetInventory().CountItems("$item_trophybonemass"));
            // The expected carry weight is the 300 base plus 300 from the belt.
            Assert.Equal(300f + 300f, Game.Player.GetMaxCarryWeight());
            // The belt also gives +15% club damage (100 becomes 115), slight poison resistance and
            // 1.15 movement speed.
            Assert.Equal(115f, Attack(Skills.SkillType.Clubs, new HitData.DamageTypes { m_blunt = 100 }), 3);
            Assert.Equal(HitData.DamageModifier.SlightlyResistant, Game.Player.GetDamageModifiers().GetModifier(HitData.DamageType.Poison));
            float speed = 1; Game.Player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
            Assert.Equal(1.15f, speed, 3);
            Assert.Contains("Boss blessings", ItemDrop.ItemData.GetTooltip(belt, 4, false, 0));
        }
    }
}
