/*
 * Checks that damage modifiers from several sources multiply together for the player alone, that
 * very small stacked hits are lifted, that armour tooltips end with a total-resistances block, and
 * that the second plugin hooks the first plugin's Bind method. Effect adds a status effect with
 * one damage modifier, and Taken measures a hit as lost health. Dispose clears those status
 * effects, since they would otherwise carry over into the next test.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs G1–G4: multiplicative stacking, the tiny-damage lift, the totals tooltip, plugin 002.</summary>
    public class ResistanceTests : System.IDisposable
    {
        public ResistanceTests() { Game.Boot(); Game.ClearPlayer(); Game.Player.m_health = 1000; }
        public void Dispose() { Game.ClearPlayer(); Game.Player.GetSEMan().GetStatusEffects().Clear(); Game.Player.m_health = 1000; }

        static void Effect(HitData.DamageType type, HitData.DamageModifier modifier)
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier });
            Game.Player.GetSEMan().AddStatusEffect(effect);
        }

        static float Taken(Character target, HitData.DamageTypes damage)
        {
            float before = target.m_health;
            target.Damage(new HitData { m_damage = damage });
            return before - target.m_health;
        }

        [Fact]
        public void SourcesStackMultiplicativelyForPlayersOnly()
        {
            Game.Player.EquipItem(Game.Give("ArmorWolfChest", 4));
            Effect(HitData.DamageType.Frost, HitData.DamageModifier.SlightlyResistant);
            // 37.5 is 100 × 0.5 × 0.75, the chest and the effect multiplied. With General/Enabled
            // off the result is 50, a single halving.
            Assert.Equal(37.5f, Taken(Game.Player, new HitData.DamageTypes { m_frost = 100 }), 3);
            using (Game.Set("General", "Enabled", false)) Assert.Equal(50f, Taken(Game.Player, new HitData.DamageTypes { m_frost = 100 }), 3);
            Effect(HitData.DamageType.Frost, HitData.DamageModifier.Immune);
            // An Immune effect brings the product down to zero, whatever else is stacked.
            Assert.Equal(0f, Taken(Game.Player, new HitData.DamageTypes { m_frost = 100 }));
            Character troll = Game.Spawn<Character>("Troll", Vector3.zero);
            troll.gameObject.SetActive(true);
            troll.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
            // The troll is not a player, so its single Resistant modifier gives 50 and no stacking
            // applies.
            Assert.Equal(50f, Taken(troll, new HitData.DamageTypes { m_frost = 100 }), 3);
        }

        [Fact]
        public void TinyStackedHitIsLiftedAboveTheCutoff()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorIronChest", 4);
            chest.m_customData["local.valheim.ultimateupgrades.protection.v1"] = "3|1|Frost,Fire";
            Game.Player.EquipItem(chest);
            Effect(HitData.DamageType.Frost, HitData.DamageModifier.Resistant);
            // The stamp and the Resistant effect together shrink 0.5 frost far below this, and the
            // test expects it lifted to 0.101.
            Assert.Equal(0.101f, Taken(Game.Player, new HitData.DamageTypes { m_frost = 0.5f }), 4);
        }

        [Fact]
        public void TooltipEndsWithTotalResistances()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorWolfChest", 4);
            Game.Player.EquipItem(chest);
            Effect(HitData.DamageType.Frost, HitData.DamageModifier.SlightlyResistant);
            Effect(HitData.DamageType.Fire, HitData.DamageModifier.Weak);
            string tooltip = ItemDrop.ItemData.GetTooltip(chest, 4, false, 0);
            string totals = tooltip.Substring(tooltip.IndexOf("\n\nTotal Resistances", System.StringComparison.Ordinal));
            // The totals block from the blank line onward trims to 9 lines, heading included.
            Assert.Equal(9, totals.Trim().Split('\n').Length);
            // Frost 63% is 1 − 0.375 from the stacked 37.5 taken, rounded, and fire −50% comes
            // from Weak letting 150% through.
            Assert.Contains("<color=#70D8FF>Frost</color>: <color=#73E560>63%</color>", totals);
            Assert.Contains("<color=#FF9B38>Fire</color>: <color=#73E560>-50%</color>", totals);
            ItemDrop.ItemData belt = Game.Give("BeltStrength", 5);
            Assert.Contains("Total Resistances", ItemDrop.ItemData.GetTooltip(belt, 5, false, 0));
            // Armour and the belt show the totals block, but a sword does not.
            Assert.DoesNotContain("Total Resistances", ItemDrop.ItemData.GetTooltip(Game.Give("SwordIron", 4), 4, false, 0));
        }

        [Fact]
        public void PluginTwoHandsTheMathsToPluginOneAndUnpatchesOnUnload()
        {
            var plugin = Chainloader.PluginInfos["local.vuu.resistancepriority"].Instance;
            var bind = AccessTools.Method(Chainloader.PluginInfos["local.valheim.ultimateupgrades"].Instance.GetType().Assembly.GetType("ValheimUltimateUpgrades.ResistanceCompatibility"), "Bind");
            // While plugin 002 is loaded its prefix stands in for Bind, and the call returns
            // false.
            Assert.False((bool)bind.Invoke(null, null));
            // Destroying the plugin component must remove every prefix it owns on Bind.
            Object.DestroyImmediate(plugin);
            Assert.DoesNotContain(Harmony.GetPatchInfo(bind)?.Prefixes ?? Enumerable.Empty<Patch>(), p => p.owner == "local.vuu.resistancepriority");
            // Loaded again, as the other tests expect it.
            Chainloader.ManagerObject.AddComponent(plugin.GetType());
            Assert.Contains(Harmony.GetPatchInfo(bind).Prefixes, p => p.owner == "local.vuu.resistancepriority");
        }
    }
}
