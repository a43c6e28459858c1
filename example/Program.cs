using System;
using BepInEx.Bootstrap;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Boot(AppContext.BaseDirectory);
            foreach (var plugin in Chainloader.PluginInfos.Values) Console.WriteLine("Loaded: " + plugin);
        }
    }
}
