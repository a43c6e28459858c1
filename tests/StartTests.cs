/*
 * Boots the game and checks the startup log, the sections written to the config file, and the
 * Harmony prefix that plugin 002 places on plugin 001's Bind method. A second class checks that
 * with no other plugins present the crossbow, protection panel and skill tooltip features still
 * work and the log stays free of exceptions and mod messages.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void BothPluginsStartWithTheirConfigAndPatches()
        {
            Game game = Game.Boot();
            Assert.Contains("Valheim Ultimate Upgrades 1.0.10 started.", game.Log);
            Assert.Contains("VUU resistance calculation owns the compatibility path.", game.Log);
            string config = File.ReadAllText(Game.Config.ConfigFilePath);
            foreach (string section in new[] { "[General]", "[Growth]", "[Durability]", "[Stations]", "[Protection idols (Идолы защиты)]", "[Station: Forge (Кузница)]" })
                Assert.Contains(section, config);
            // Plugin 002 prefixes plugin 001's resistance binding so that 001's own stacking decides.
            Assembly vuu = Chainloader.PluginInfos["local.valheim.ultimateupgrades"].Instance.GetType().Assembly;
            MethodInfo bind = AccessTools.Method(vuu.GetType("ValheimUltimateUpgrades.ResistanceCompatibility"), "Bind");
            // Finding plugin 002 as the owner of a prefix on Bind is what the second startup log
            // line reports.
            Assert.Contains(Harmony.GetPatchInfo(bind).Prefixes, p => p.owner == "local.vuu.resistancepriority");
        }
    }
}

namespace Tests
{
    public class WithoutOtherPluginsTests : System.IDisposable
    {
        public WithoutOtherPluginsTests() { Game.Boot(); Game.ClearPlayer(); }
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); }

        [Fact]
        public void BridgesStayOffQuietlyAndTheVanillaLayoutAndNamesStay()
        {
            // The log length at this point is kept so that later only lines written during the
            // test are searched.
            int start = Game.Boot().Log.Length;
            ItemDrop.ItemData crossbow = Game.Give("CrossbowArbalest", 3);
            Game.Player.EquipItem(crossbow);
            Game.AtStation("forge");
            Game.Player.QueueReloadAction();
            // 200 frames give the queued reload time to run before the tooltip is read.
            Game.Frames(200);
            InventoryGui.instance.UpdateCraftingPanel();
            Assert.Contains("Instant Reload: 6%", ItemDrop.ItemData.GetTooltip(crossbow, 3, false, 0));
            Assert.Contains(UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.RectTransform>(), r => r.name == "VUU_VanillaProtection" && r.gameObject.activeInHierarchy);
            ItemDrop.ItemData scythe = Game.Shared("SwordIron").Clone();
            // Skill type 1001 has no localised name, so the tooltip is expected to show the raw
            // "$skill_1001" token.
            scythe.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon, m_skillType = (Skills.SkillType)1001 };
            Assert.Contains("$skill_1001: <color=orange>+10</color>", ItemDrop.ItemData.GetTooltip(scythe, 10, false, 0));
            string log = Game.Boot().Log.Substring(start);
            Assert.DoesNotContain("[Unity exception]", log);
            Assert.DoesNotContain("[VUU]", log);
        }
    }
}
