using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Boots the plugins once per test run, exactly as the example does, with a fresh config folder;
    /// from then on the console (where the loader, the engine and the plugins log) is kept for the
    /// tests to read. Helpers set settings for one test and drive the game as it drives itself.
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
            Host.Boot(root);
        }

        public static Game Boot() { return Instance.Value; }
        public string Log { get { return log.ToString(); } }
        public static Player Player { get { return World.Player; } }
        public static ConfigFile Config { get { return Chainloader.PluginInfos["local.valheim.ultimateupgrades"].Instance.Config; } }

        /// <summary>Sets a plugin 001 setting until the returned scope ends.</summary>
        public static IDisposable Set<T>(string section, string key, T value)
        {
            Assert.True(Config.TryGetEntry(section, key, out ConfigEntry<T> entry), section + "/" + key);
            T old = entry.Value;
            entry.Value = value;
            return new Scope(() => entry.Value = old);
        }

        /// <summary>The game's database pass on joining a world: it takes over a database again.</summary>
        public static void DatabasePass() { ObjectDB.instance.CopyOtherDB(ObjectDB.instance); }

        public static ItemDrop.ItemData Shared(string prefab) { return World.Item(prefab).GetComponent<ItemDrop>().m_itemData; }

        /// <summary>Adds a fresh item of the prefab to the player's inventory.</summary>
        public static ItemDrop.ItemData Give(string prefab, int quality = 1, int stack = 1)
        {
            ItemDrop.ItemData item = Player.GetInventory().AddItem(World.Item(prefab), stack);
            item.m_quality = quality;
            return item;
        }

        /// <summary>Empties the player's hands, armour and inventory.</summary>
        public static void ClearPlayer()
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().ToList()) Player.UnequipItem(item);
            Player.GetInventory().GetAllItems().Clear();
        }

        /// <summary>Switches the game's language until the returned scope ends.</summary>
        public static IDisposable Language(string language)
        {
            Localization.instance.SetupLanguage(language);
            return new Scope(() => Localization.instance.SetupLanguage("English"));
        }

        public static void Frames(int count = 1) { for (int i = 0; i < count; i++) Engine.RunFrame(); }

        /// <summary>Presses a key for one frame.</summary>
        public static void Press(KeyCode key)
        {
            Input.SetKey(key, true); Frames(); Input.SetKey(key, false); Frames();
        }

        /// <summary>Every text shown on screen now.</summary>
        public static string[] Texts()
        {
            return Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
        }

        /// <summary>Clicks the shown button whose label starts with the text, then runs a frame.</summary>
        public static void Click(string label)
        {
            UnityEngine.UI.Button button = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>().Last(b => b.gameObject.activeInHierarchy && b.interactable && b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text.StartsWith(label)));
            button.onClick.Invoke();
            Frames();
        }

        /// <summary>The floating texts (damage numbers, notices) that the action brought up.</summary>
        public static string[] NewPopups(Action action)
        {
            var before = new System.Collections.Generic.HashSet<TMPro.TMP_Text>(DamageText.instance.GetComponentsInChildren<TMPro.TMP_Text>(true));
            action();
            return DamageText.instance.GetComponentsInChildren<TMPro.TMP_Text>(true).Where(t => !before.Contains(t)).Select(t => t.text).ToArray();
        }

        /// <summary>A networked object of the world with the component, at a point on screen.</summary>
        public static T Spawn<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            T component = go.AddComponent<T>();
            return component;
        }

        /// <summary>An ore deposit of the given number of areas, each with its own collider.</summary>
        public static MineRock5 Vein(int areas, Vector3 position)
        {
            MineRock5 vein = Spawn<MineRock5>("Vein", position);
            for (int i = 0; i < areas; i++)
            {
                var area = new GameObject("Area" + i); area.transform.SetParent(vein.transform, false);
                vein.m_hitAreas.Add(new MineRock5.HitArea { m_collider = area.AddComponent<Collider>() });
            }
            vein.gameObject.SetActive(true);
            return vein;
        }

        /// <summary>Opens the inventory at a station of the kind, standing beside it at the given level.</summary>
        public static CraftingStation AtStation(string name, int level = 1)
        {
            CraftingStation station = UnityEngine.Object.Instantiate(World.Station(name).gameObject, new Vector3(1, 0, 0), Quaternion.identity).GetComponent<CraftingStation>();
            station.m_level = level;
            Player.transform.position = Vector3.zero;
            Player.m_currentStation = station;
            InventoryGui.instance.Show(null);
            // Long enough for the idol window to look at the interface again (once a second).
            Frames(60);
            return station;
        }

        /// <summary>Closes the inventory and leaves the station.</summary>
        public static void LeaveStation()
        {
            InventoryGui.instance.Hide();
            Player.m_currentStation = null;
            Frames(2);
        }

        sealed class Scope : IDisposable
        {
            readonly Action end;
            public Scope(Action end) { this.end = end; }
            public void Dispose() { end(); }
        }
    }
}
