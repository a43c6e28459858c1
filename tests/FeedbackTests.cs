/*
 * Tests for combat and harvest feedback. Hits on spawned targets are checked for their floating
 * numbers, their tint, crits, kill notices, stacking and fading. The file also covers master-tool
 * strikes on trees and veins, resource health in hover text, the spawner notice, crossbow instant
 * reload, muted equipment glow and shrinking of oversized tooltips. Most checks wrap one action in
 * Game.NewPopups and compare the texts it added under DamageText. Rolls are fixed by queuing
 * values on UnityEngine.Random.Next before the action.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs F1–F9: combat and harvest feedback, instant reload, glow and tooltip fit.</summary>
    public class FeedbackTests : System.IDisposable
    {
        /// <summary>
        /// Every hit and every spawn uses this one screen point, so popups land near each other.
        /// </summary>
        static readonly Vector3 Point = new Vector3(600, 500, 0);
        /// <summary>
        /// The high health and the 100 stamina let the health-cost and reload tests run, and they
        /// fix the expected 75 stamina.
        /// </summary>
        public FeedbackTests() { Game.Boot(); Game.ClearPlayer(); Game.Player.m_health = 1000; Game.Player.m_stamina = 100; }
        public void Dispose() { Game.ClearPlayer(); Game.Player.m_health = 1000; Game.Player.m_hovering = null; UnityEngine.Random.Next.Clear(); }

        /// <summary>
        /// Spawn returns the object inactive, and the health is set only after activation.
        /// </summary>
        static Character Target(float health)
        {
            Character target = Game.Spawn<Character>("Troll", Point);
            target.gameObject.SetActive(true);
            target.m_health = health;
            return target;
        }

        /// <summary>
        /// The player is set as attacker so the hit counts as the player's for feedback.
        /// </summary>
        static HitData Hit(HitData.DamageTypes damage) { return new HitData { m_damage = damage, m_point = Point, m_attacker = Game.Player }; }

        [Fact]
        public void StaggeredHitDoublesAndIsTaggedCritical()
        {
            Character troll = Target(100);
            // A running stagger timer marks the target as staggered.
            troll.m_staggerTimer = 1;
            string[] popups = Game.NewPopups(() => troll.Damage(Hit(new HitData.DamageTypes { m_slash = 40 })));
            // 40 slash doubled to 80 leaves 100 − 80 = 20.
            Assert.Equal(20f, troll.m_health);
            Assert.Single(popups);
            // One popup carries both the number and the "Crit!" tag.
            Assert.EndsWith("Crit!</b></color></link>", popups[0]);
        }

        [Fact]
        public void OnePopupPerHitTintedTaggedAndRounded()
        {
            string[] fire = Game.NewPopups(() => Target(100).Damage(Hit(new HitData.DamageTypes { m_slash = 2, m_fire = 10.34f })));
            // 2 slash plus 10.34 fire is 12.34, shown as a single popup of 12 and tinted for fire.
            Assert.Equal(new[] { "<link=\"vuu-kind:Fire\"><color=#FF963F>12</color></link>" }, fire);
            // 50 slash on 30 health kills, and the one popup becomes a larger bold kill notice.
            Assert.Equal(new[] { "<link=\"vuu-kind:Slash\"><color=#FF4040><size=120%><b>Killed — 50</b></size></color></link>" }, Game.NewPopups(() => Target(30).Damage(Hit(new HitData.DamageTypes { m_slash = 50 }))));
            Character weak = Target(100);
            weak.m_damageModifiers.m_slash = HitData.DamageModifier.Weak;
            // A slash hit on a target weak to slash takes a different tint.
            Assert.Contains("#C56CFF", Game.NewPopups(() => weak.Damage(Hit(new HitData.DamageTypes { m_slash = 10 })))[0]);
            // Spending the player's own health also raises a tinted popup.
            Assert.Equal(new[] { "<link=\"vuu-kind:HealthCost\"><color=#FF4040>10</color></link>" }, Game.NewPopups(() => Game.Player.UseHealth(10)));
        }

        [Fact]
        public void NoticesStackByKindLargestOnTopThenFade()
        {
            // Searches inactive labels too, and takes the newest label whose text contains the
            // kind.
            TMPro.TMP_Text Label(string kind) => DamageText.instance.GetComponentsInChildren<TMPro.TMP_Text>(true).Last(t => t.text.Contains(kind));
            Target(100).Damage(Hit(new HitData.DamageTypes { m_slash = 30 }));
            Target(100).Damage(Hit(new HitData.DamageTypes { m_slash = 50 }));
            Target(100).Damage(Hit(new HitData.DamageTypes { m_fire = 20 }));
            Game.Frames();
            TMPro.TMP_Text small = Label(">30<"), large = Label(">50<"), fire = Label("vuu-kind:Fire");
            // The larger of two slash numbers stacks higher.
            Assert.True(large.transform.position.y > small.transform.position.y);
            // The fire notice sits in its own column to the left of the slash column.
            Assert.True(fire.transform.position.x < large.transform.position.x);
            Game.Frames(124);
            // After 124 more frames the alpha is 0.5, checked to 2 decimals.
            Assert.Equal(0.5f, large.color.a, 2);
            Game.Frames(30);
            // Unity's bool check on an object is false once it is destroyed, so the label is gone
            // after 30 more frames.
            Assert.False(large);
        }

        [Fact]
        public void MasterToolsFellTreesAndBreakVeins()
        {
            MineRock5 vein = Game.Vein(3, Point);
            HitData strike = Hit(new HitData.DamageTypes { m_pickaxe = 10 });
            strike.m_skill = Skills.SkillType.Pickaxes; strike.m_itemLevel = 10; strike.m_hitCollider = vein.m_hitAreas[1].m_collider;
            UnityEngine.Random.Next.Enqueue(0.1f);
            string[] popups = Game.NewPopups(() => vein.Damage(strike));
            // Striking one area must disable the collider of every area in the vein.
            Assert.All(vein.m_hitAreas, a => Assert.False(a.m_collider.gameObject.activeSelf));
            Assert.Equal(new[] { "<size=275%><color=#B83B50><b>Diamond Strike!</b></color></size>" }, popups);
            TreeBase tree = Game.Spawn<TreeBase>("Beech", Point);
            tree.gameObject.SetActive(true);
            HitData chop = Hit(new HitData.DamageTypes { m_chop = 10 });
            chop.m_skill = Skills.SkillType.Axes; chop.m_itemLevel = 10;
            UnityEngine.Random.Next.Enqueue(0.1f);
            // The same 0.1 roll fells the tree with a precision strike.
            Assert.Contains("Precision Strike!", Game.NewPopups(() => tree.Damage(chop))[0]);
            Game.Frames();
            // The felled tree is destroyed after one frame.
            Assert.False(tree);
            Assert.Contains("Master Miner</color>\n20% chance to break the entire struck vein.", ItemDrop.ItemData.GetTooltip(Game.Shared("PickaxeAntler"), 10, false, 0));
        }

        [Fact]
        public void HoverTextShowsResourceHealth()
        {
            TreeBase tree = Game.Spawn<TreeBase>("Beech", Point);
            tree.m_health = 40;
            tree.gameObject.AddComponent<HoverText>().m_text = "$tree_beech";
            tree.gameObject.SetActive(true);
            // Health is read from the networked data, not from m_health.
            tree.m_nview.GetZDO().Set(ZDOVars.s_health, 12.2f);
            // 12.2 is shown as 13, so hover health is rounded up. 40 is the maximum.
            Assert.Equal("$tree_beech\nHP: 13 / 40", tree.GetComponent<HoverText>().GetHoverText());
            MineRock5 vein = Game.Vein(3, Point);
            HitData hit = Hit(new HitData.DamageTypes { m_pickaxe = 20 });
            hit.m_hitCollider = vein.m_hitAreas[0].m_collider;
            // A 20 pickaxe hit on area 0 takes the deposit from 150 to 130.
            vein.Damage(hit);
            Game.Player.m_hovering = vein.m_hitAreas[0].m_collider.gameObject;
            // One frame lets the HUD read the hovered area and name it by its object, "Area0".
            Game.Frames();
            Assert.Equal("Area0\nDeposit HP: 130 / 150", Hud.instance.m_hoverName.text);
        }

        [Fact]
        public void DestroyingASpawnerShowsTheMessageOnce()
        {
            Destructible nest = Game.Spawn<Destructible>("Nest", Point);
            // A SpawnArea child makes the destructible count as a spawner.
            new GameObject("Spawner").AddComponent<SpawnArea>().transform.SetParent(nest.transform, false);
            nest.gameObject.SetActive(true);
            string[] popups = Game.NewPopups(() => nest.Destroy());
            Assert.Equal(new[] { "<color=#FF4040><size=120%><b>Spawner Ravaged!</b></size></color>" }, popups);
            // A second destroy adds no popup.
            Assert.Empty(Game.NewPopups(() => nest.Destroy()));
        }

        [Fact]
        public void CrossbowReloadMayFinishAtOnce()
        {
            ItemDrop.ItemData crossbow = Game.Give("CrossbowArbalest", 25);
            Game.Player.EquipItem(crossbow);
            // At quality 25 the tooltip shows a 50% instant reload chance.
            Assert.Contains("Instant Reload: 50%", ItemDrop.ItemData.GetTooltip(crossbow, 25, false, 0));
            // 0.1 is below 50%, so this reload finishes at once.
            UnityEngine.Random.Next.Enqueue(0.1f);
            Game.Player.QueueReloadAction();
            // The reload still costs 25 stamina, taken from the 100 set in the constructor.
            Assert.Equal(100 - 25f, Game.Player.m_stamina);
            string[] popups = Game.NewPopups(() => Game.Frames());
            Assert.True(Game.Player.IsWeaponLoaded(crossbow));
            Assert.Contains(popups, p => p.Contains("Instant Reload!"));
        }

        [Fact]
        public void GlowOfEquipmentEffectsIsSwitchedOff()
        {
            GameObject sword = Object.Instantiate(World.Item("SwordIron"), Point, Quaternion.identity);
            // The effect stays inactive while its light and particles are added, and it is
            // switched on only afterwards.
            var effect = new GameObject("Glow");
            effect.SetActive(false);
            effect.transform.SetParent(sword.transform, false);
            Light light = new GameObject("Light").AddComponent<Light>(); light.transform.SetParent(effect.transform, false);
            ParticleSystem particles = new GameObject("Sparks").AddComponent<ParticleSystem>(); particles.transform.SetParent(effect.transform, false);
            ParticleIntensityScaler scaler = effect.AddComponent<ParticleIntensityScaler>();
            effect.SetActive(true);
            // After SetQuality(3) the light is off, the particles are capped at 32 and their light
            // module is disabled.
            scaler.SetQuality(3);
            Assert.Equal(0f, light.intensity);
            Assert.Equal(32, particles.main.maxParticles);
            Assert.False(particles.lights.enabled);
        }

        [Fact]
        public void OversizedTooltipShrinksToFit()
        {
            var prefab = new GameObject("TooltipPrefab", typeof(RectTransform));
            prefab.SetActive(false);
            var visual = new GameObject("Visual", typeof(RectTransform));
            visual.transform.SetParent(prefab.transform, false);
            ((RectTransform)visual.transform).sizeDelta = new Vector2(2000, 800);
            prefab.SetActive(true);
            var element = new GameObject("Element", typeof(RectTransform));
            UITooltip tooltip = element.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = prefab;
            tooltip.OnHoverStart();
            Game.Frames();
            // After one frame the visual is scaled to 0.948, checked to 3 decimals.
            Assert.Equal(0.948f, UITooltip.m_tooltip.transform.GetChild(0).localScale.x, 3);
            // Destroys both objects and runs a frame so the shown tooltip is cleared for later
            // tests.
            Object.Destroy(element); Object.Destroy(prefab);
            Game.Frames();
        }

        [Fact]
        public void DisabledLeavesTheGamesNumbersAndHits()
        {
            using (Game.Set("General", "Enabled", false))
            {
                Character troll = Target(100);
                troll.m_staggerTimer = 1;
                // With the plugin disabled, the game's own doubling still makes 80, shown as a
                // bare number with no tag or tint.
                Assert.Equal(new[] { "80" }, Game.NewPopups(() => troll.Damage(Hit(new HitData.DamageTypes { m_slash = 40 }))));
                TreeBase tree = Game.Spawn<TreeBase>("Beech", Point);
                tree.gameObject.SetActive(true);
                HitData chop = Hit(new HitData.DamageTypes { m_chop = 10 });
                // Item level 50 with no roll queued.
                chop.m_skill = Skills.SkillType.Axes; chop.m_itemLevel = 50;
                tree.Damage(chop);
                // The chop takes the tree only from 100 to 90, so no master strike happens.
                Assert.Equal(90f, tree.m_nview.GetZDO().GetFloat(ZDOVars.s_health, 0));
            }
        }
    }
}
