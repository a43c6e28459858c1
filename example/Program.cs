/*
 * Boots the host from the program's own folder, prints each plugin the chainloader kept, then
 * shows the iron sword's maximum quality and per-level slash damage.
 */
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
            var sword = World.Item("SwordIron").GetComponent<ItemDrop>().m_itemData;
            Console.WriteLine("SwordIron after the databases started: max quality " + sword.m_shared.m_maxQuality + ", slash per level " + sword.m_shared.m_damagesPerLevel.m_slash);
        }
    }
}
