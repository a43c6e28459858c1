using BepInEx.Bootstrap;
using Xunit;

namespace Tests
{
    public class LoaderTests
    {
        [Fact]
        public void PluginWithoutItsHardDependencyIsRefusedAndLogged()
        {
            Game game = Game.Boot();
            Assert.False(Chainloader.PluginInfos.ContainsKey("local.vuu.resistancepriority"));
            Assert.Contains("Could not load [VUU Resistance Priority 1.0.0] because it has missing dependencies: local.valheim.ultimateupgrades", game.Log);
        }
    }
}
