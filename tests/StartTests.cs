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
            Assert.Contains(Harmony.GetPatchInfo(bind).Prefixes, p => p.owner == "local.vuu.resistancepriority");
        }
    }
}
