// The host's part, as the game does it: the loader runs over BepInEx/plugins (each plugin is created
// and its Awake runs), then the game's world starts (its databases wake) and the first frame runs.
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>Loads the plugins found under gameRoot/BepInEx/plugins, starts the world and runs one frame.</summary>
        public static void Boot(string gameRoot)
        {
            Chainloader.Start(gameRoot);
            World.Create();
            Engine.RunFrame();
        }
    }
}
