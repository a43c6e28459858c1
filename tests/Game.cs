using System;
using System.IO;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Boots the plugins once per test run, exactly as the example does, with a fresh config folder;
    /// from then on the console (where the loader, the engine and the plugins log) is kept for the
    /// tests to read.
    /// </summary>
    public sealed class Game
    {
        static readonly Lazy<Game> Instance = new Lazy<Game>(() => new Game());
        readonly StringWriter log = new StringWriter();

        Game()
        {
            string root = AppContext.BaseDirectory;
            string config = Path.Combine(root, "BepInEx", "config");
            if (Directory.Exists(config)) Directory.Delete(config, true);
            Console.SetOut(TextWriter.Synchronized(log));
            Example.Host.Boot(root);
        }

        public static Game Boot() { return Instance.Value; }
        public string Log { get { return log.ToString(); } }
    }
}
