// The small game world the host lays out in the game stand-in, as the game's scene and prefabs
// would hold it: item prefabs and recipes in an ObjectDB, stations in a ZNetScene, the inventory
// window, the damage numbers, the crosshair and a local player standing at a forge.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Example
{
    /// <summary>
    /// Create lays out prefabs, recipes, scene objects and the player in one pass. Item and Station
    /// then look prefabs up by the exact name used there and throw KeyNotFoundException for any
    /// other name, or for every name before Create has run.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Inactive parent of every station and item prefab, so the prefabs themselves stay
        /// inactive in the hierarchy; the forge copy made further down has no parent and is active.
        /// </summary>
        static GameObject prefabs;
        /// <summary>
        /// Keyed by prefab name; laying out a second prefab under the same name replaces the first
        /// here.
        /// </summary>
        static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, CraftingStation> Stations = new Dictionary<string, CraftingStation>();
        public static Player Player { get; private set; }
        public static ObjectDB Database { get; private set; }

        public static GameObject Item(string name) { return Items[name]; }
        public static CraftingStation Station(string name) { return Stations[name]; }

        /// <summary>Lays out the prefabs, then starts the game's objects so their Awake runs.</summary>
        public static void Create()
        {
            // Must exist before any StationPrefab or Prefab call, since both parent their object
            // under this transform.
            prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            foreach (string station in new[] { "piece_workbench", "forge", "blackforge", "piece_stonecutter" }) StationPrefab(station, false);
            // upgrader_forge is the one station laid out with its upgrader flag set.
            StationPrefab("upgrader_forge", true);

            foreach (string material in new[] { "Wood", "Iron", "Copper", "Tin", "Resin", "TrollHide", "WolfHide", "JuteRed", "BronzeNails", "FreezeGland", "BlackSoup", "SurtlingCore", "ElderBark" })
                Prefab(material, ItemType.Material, s => s.m_maxStackSize = 50);
            foreach (string trophy in new[] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" })
                Prefab(trophy, ItemType.Trophy, s => s.m_maxStackSize = 20);
            // Tiers 0 to 7 give sixteen prefabs, Upgrader0Armor through Upgrader7Weapon; the extra
            // pickaxe requirement below refers to Upgrader0Weapon by that name.
            for (int tier = 0; tier < 8; tier++)
            {
                Prefab("Upgrader" + tier + "Armor", ItemType.Material, s => s.m_maxStackSize = 50);
                Prefab("Upgrader" + tier + "Weapon", ItemType.Material, s => s.m_maxStackSize = 50);
            }
            // Program prints this prefab's m_maxQuality and m_damagesPerLevel.m_slash. As laid out
            // here they are 4 and 6, so other numbers there mean something changed this shared
            // data after this line.
            Prefab("SwordIron", ItemType.OneHandedWeapon, s => { s.m_skillType = SkillType.Swords; s.m_maxQuality = 4; s.m_damages.m_slash = 50; s.m_damagesPerLevel.m_slash = 6; s.m_blockPower = 40; s.m_blockPowerPerLevel = 2; s.m_deflectionForce = 20; });
            Prefab("SwordFire", ItemType.OneHandedWeapon, s => { s.m_skillType = SkillType.Swords; s.m_maxQuality = 4; s.m_damages.m_slash = 40; s.m_damages.m_fire = 20; });
            Prefab("ShieldWood", ItemType.Shield, s => { s.m_skillType = SkillType.Blocking; s.m_maxQuality = 3; s.m_blockPower = 20; s.m_blockPowerPerLevel = 5; s.m_deflectionForce = 40; s.m_deflectionForcePerLevel = 10; });
            Prefab("ArmorIronChest", ItemType.Chest, s => { s.m_maxQuality = 4; s.m_armor = 20; s.m_armorPerLevel = 2; });
            Prefab("HelmetBronze", ItemType.Helmet, s => { s.m_maxQuality = 4; s.m_armor = 10; s.m_armorPerLevel = 2; });
            // The only prefab given a damage modifier: frost, marked resistant.
            Prefab("ArmorWolfChest", ItemType.Chest, s => { s.m_maxQuality = 4; s.m_armor = 26; s.m_armorPerLevel = 2; s.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }); });
            Prefab("Torch", ItemType.Torch, s => { s.m_skillType = SkillType.Clubs; s.m_damages.m_blunt = 4; s.m_damages.m_fire = 15; s.m_damagesPerLevel.m_blunt = 2; });
            Prefab("PickaxeAntler", ItemType.Tool, s => { s.m_skillType = SkillType.Pickaxes; s.m_maxQuality = 3; s.m_damages.m_pierce = 10; s.m_damages.m_pickaxe = 20; });
            Prefab("AxeBronze", ItemType.OneHandedWeapon, s => { s.m_skillType = SkillType.Axes; s.m_maxQuality = 4; s.m_damages.m_slash = 30; s.m_damages.m_chop = 30; });
            // The ammo strings pair Bow with ArrowWood and CrossbowArbalest with BoltBone.
            Prefab("Bow", ItemType.Bow, s => { s.m_skillType = SkillType.Bows; s.m_maxQuality = 4; s.m_damages.m_pierce = 22; s.m_ammoType = "$ammo_arrows"; });
            Prefab("CrossbowArbalest", ItemType.Bow, s => { s.m_skillType = SkillType.Crossbows; s.m_maxQuality = 4; s.m_damages.m_pierce = 100; s.m_ammoType = "$ammo_bolts"; s.m_attack.m_requiresReload = true; });
            Prefab("ArrowWood", ItemType.Ammo, s => { s.m_maxStackSize = 100; s.m_ammoType = "$ammo_arrows"; s.m_damages.m_pierce = 22; });
            Prefab("BoltBone", ItemType.Ammo, s => { s.m_maxStackSize = 100; s.m_ammoType = "$ammo_bolts"; s.m_damages.m_pierce = 32; });
            Prefab("BeltStrength", ItemType.Utility, s => { s.m_maxQuality = 1; });
            Prefab("CryptKey", ItemType.Material, s => s.m_maxStackSize = 10);

            // Each tuple is material, base amount and amount per level. SwordIron needs 2 Wood and
            // 20 Iron, with 1 Wood and 10 Iron listed per level; Torch names no station and no
            // per-level amounts.
            var recipes = new List<Recipe>
            {
                Recipe("SwordIron", "forge", 1, ("Wood", 2, 1), ("Iron", 20, 10)),
                Recipe("ArmorIronChest", "forge", 1, ("Iron", 20, 5)),
                Recipe("ShieldWood", "piece_workbench", 1, ("Wood", 10, 5)),
                Recipe("PickaxeAntler", "piece_workbench", 1, ("Wood", 10, 2)),
                Recipe("Torch", null, 1, ("Wood", 1, 0), ("Resin", 1, 0)),
                Recipe("Bow", "piece_workbench", 1, ("Wood", 10, 5)),
            };
            // recipes[3] is picked by list position and is PickaxeAntler's recipe, so reordering
            // the list moves this requirement to another item. Append with ToArray builds a new
            // array: Wood, then Upgrader0Weapon with 0 up front and 1 per level, flagged as an
            // upgrader resource.
            recipes[3].m_resources = recipes[3].m_resources.Append(new Piece.Requirement { m_resItem = Items["Upgrader0Weapon"].GetComponent<ItemDrop>(), m_amount = 0, m_amountPerLevel = 1, m_upgraderResource = true }).ToArray();

            // Stays inactive while ObjectDB, ZNetScene and Game are added, so their Awake runs
            // only at SetActive(true), after m_items, m_recipes and m_prefabs are set; activating
            // earlier would wake them before these fields are filled.
            var main = new GameObject("_GameMain");
            main.SetActive(false);
            Database = main.AddComponent<ObjectDB>();
            Database.m_items = Items.Values.ToList();
            Database.m_recipes = recipes;
            ZNetScene scene = main.AddComponent<ZNetScene>();
            // Station objects followed by every item prefab.
            scene.m_prefabs = Stations.Values.Select(s => s.gameObject).Concat(Items.Values).ToList();
            main.AddComponent<Game>();
            main.SetActive(true);

            // Display text for the damage-type and damage-modifier keys, added after Game and the
            // databases have woken.
            foreach (var word in new Dictionary<string, string> { { "inventory_blunt", "Blunt" }, { "inventory_slash", "Slash" }, { "inventory_pierce", "Pierce" }, { "inventory_fire", "Fire" }, { "inventory_frost", "Frost" }, { "inventory_lightning", "Lightning" }, { "inventory_poison", "Poison" }, { "inventory_spirit", "Spirit" }, { "inventory_resistant", "Resistant" }, { "inventory_veryresistant", "Very resistant" }, { "inventory_slightlyresistant", "Slightly resistant" }, { "inventory_weak", "Weak" }, { "inventory_dmgmod", "Damage modifier" } })
                Localization.instance.AddWord(word.Key, word.Value);

            // Places the camera at z = -10, then points Camera.main at a camera found with
            // FindObjectOfType.
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 0, -10);
            Camera.main = UnityEngine.Object.FindObjectOfType<Camera>();
            new GameObject("DamageText").AddComponent<DamageText>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();

            // A live copy of the forge prefab at (1, 0, 0). The player object is made at the
            // origin, 1 unit away, which is within the station's m_useDistance of 3.
            CraftingStation forge = UnityEngine.Object.Instantiate(Stations["forge"].gameObject, new Vector3(1, 0, 0), Quaternion.identity).GetComponent<CraftingStation>();
            var playerObject = new GameObject("Player");
            // ZNetView goes on first so it is already present when Player is added; the object is
            // active, so Player's Awake runs during AddComponent.
            playerObject.AddComponent<ZNetView>();
            Player = playerObject.AddComponent<Player>();
            Player.m_name = "Player";
            Player.SetLocalPlayer();
            Player.m_currentStation = forge;
        }

        /// <summary>
        /// The name becomes the object name and dictionary key, and m_name gets the $piece_ prefix,
        /// so "forge" gives "$piece_forge". Every station gets use distance 3.
        /// </summary>
        static void StationPrefab(string name, bool upgrader)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = "$piece_" + name; station.m_useDistance = 3; station.m_upgrader = upgrader;
            Stations[name] = station;
        }

        /// <summary>
        /// Sets the name and type before calling setup, so setup may still override them;
        /// "SwordIron" gives "$item_swordiron".
        /// </summary>
        static void Prefab(string name, ItemType type, Action<ItemDrop.ItemData.SharedData> setup)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_itemType = type;
            setup(shared);
            Items[name] = go;
        }

        /// <summary>
        /// Looks every name up in Items and Stations, so an unknown item, material or station name
        /// throws KeyNotFoundException. A null station leaves m_craftingStation null, as for Torch,
        /// and requirements keep the order of the tuples.
        /// </summary>
        static Recipe Recipe(string item, string station, int minStationLevel, params (string material, int amount, int perLevel)[] resources)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = Items[item].GetComponent<ItemDrop>();
            recipe.m_craftingStation = station == null ? null : Stations[station];
            recipe.m_minStationLevel = minStationLevel;
            recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Items[r.material].GetComponent<ItemDrop>(), m_amount = r.amount, m_amountPerLevel = r.perLevel }).ToArray();
            return recipe;
        }
    }
}
