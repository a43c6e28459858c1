// Stand-in for the game's assembly (assembly_valheim.dll): items, recipes, crafting stations, the
// item database and inventories, with the game's plain rules. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector2i v && v == this; }
    public override int GetHashCode() { return x * 1000 + y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Spawns the item's prefab in the world holding a copy of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared, as in the game.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() { return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null; }

        public HitData.DamageTypes GetDamage() { return GetDamage(m_quality, 0); }
        /// <summary>Base damage plus the per-level growth for each quality above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes perLevel = m_shared.m_damagesPerLevel;
            perLevel.Modify(Math.Max(0, quality - 1));
            return m_shared.m_damages + perLevel;
        }
        public float GetArmor(int quality, float worldLevel) { return m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel; }
        public float GetBaseBlockPower(int quality) { return m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel; }
        public float GetBaseBlockPower() { return GetBaseBlockPower(m_quality); }
        /// <summary>Block power grows with the blocking skill: up to half again at skill 100.</summary>
        public float GetBlockPower(float skillFactor) { return GetBaseBlockPower() * (1 + skillFactor * 0.5f); }
        public float GetBlockPowerTooltip(int quality) { return GetBaseBlockPower(quality); }
        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }

        public string GetStatusEffectTooltip(int quality, float skillLevel)
        {
            return m_shared.m_equipStatusEffect ? m_shared.m_equipStatusEffect.GetTooltipString() : "";
        }

        /// <summary>
        /// The item's tooltip: description, quality, and then its damage, armour (with the
        /// modifiers it gives while worn) or block figures, its equip effect and weight.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool ignoreMaxQuality = false)
        {
            var text = new StringBuilder(256);
            text.Append(item.m_shared.m_description);
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            switch (item.m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft: case ItemType.Bow: case ItemType.Torch: case ItemType.Tool:
                    HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
                    text.Append(damage.GetTooltipString(item.m_shared.m_skillType));
                    AddBlockTooltip(item, qualityLevel, text);
                    break;
                case ItemType.Shield:
                    AddBlockTooltip(item, qualityLevel, text);
                    break;
                case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder:
                    text.Append("\n$item_armor: <color=orange>" + item.GetArmor(qualityLevel, worldLevel).ToString("0.#", CultureInfo.InvariantCulture) + "</color>");
                    text.Append(SE_Stats.GetDamageModifiersTooltipString(item.m_shared.m_damageModifiers));
                    break;
                case ItemType.Ammo:
                    HitData.DamageTypes ammo = item.m_shared.m_damages;
                    text.Append(ammo.GetTooltipString(item.m_shared.m_skillType));
                    break;
            }
            text.Append(item.GetStatusEffectTooltip(qualityLevel, 0));
            text.Append("\n$item_weight: <color=orange>" + (item.m_shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack)).ToString("0.#", CultureInfo.InvariantCulture) + "</color>");
            return text.ToString();
        }

        /// <summary>Block armour and the damage modifiers that apply while the item blocks.</summary>
        public static void AddBlockTooltip(ItemData item, int qualityLevel, StringBuilder text)
        {
            if (item.m_shared.m_blockPower <= 0) return;
            text.Append("\n$item_blockarmor: <color=orange>" + item.GetBlockPowerTooltip(qualityLevel).ToString("0", CultureInfo.InvariantCulture) + "</color>");
            text.Append(SE_Stats.GetDamageModifiersTooltipString(item.m_shared.m_damageModifiers));
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, TwoHandedWeaponLeft = 22
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1;
            public bool m_destroyBroken;
            public float m_maxDurability = 100, m_durabilityPerLevel = 50;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel;
            public int m_minStationLevel = 1;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Skills.SkillType m_skillType;
            public StatusEffect m_equipStatusEffect;
            public Attack m_attack = new Attack();
            public string m_ammoType = "";
            public float m_upgradeChance = 1, m_breakChance;
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount for crafting at quality 1, the per-level amount for each upgrade.</summary>
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : m_amountPerLevel; }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) { return m_craftingStation ? m_craftingStation : m_repairStation; }
    /// <summary>The recipe's minimum, plus one station level for each quality above 1.</summary>
    public int GetRequiredStationLevel(int quality) { return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1); }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_useDistance = 2;
    /// <summary>The level the station's extensions give it.</summary>
    public int m_level = 1;
    public bool m_upgrader;
    public EffectList m_craftItemDoneEffects = new EffectList(), m_craftItemDoneFailEffects = new EffectList();

    /// <summary>
    /// checkExtensions is ignored in this stub, which returns the stored m_level. The game's
    /// station works its level out from the extensions built near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) { return m_level; }
    public bool InUseDistance(Humanoid human) { return human && Vector3.Distance(human.transform.position, transform.position) <= m_useDistance; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> itemByHash = new Dictionary<int, GameObject>();

    public void Awake() { instance = this; UpdateRegisters(); }

    /// <summary>Takes over the items and recipes of another database (a server's), as on joining.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    /// <summary>Indexes the items by name and points each item's data at its prefab.</summary>
    public void UpdateRegisters()
    {
        itemByHash.Clear();
        foreach (GameObject prefab in m_items)
        {
            if (!prefab) continue;
            itemByHash[prefab.name.GetStableHashCode()] = prefab;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    public GameObject GetItemPrefab(string name) { return itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null; }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.Where(i => i.m_equipped).ToList(); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

    /// <summary>Fills stacks of the same item first, then the first free slot, row by row.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_stack >= item.m_shared.m_maxStackSize) continue;
            int moved = Math.Min(item.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved; item.m_stack -= moved;
        }
        if (item.m_stack <= 0) { Changed(false, false); return true; }
        if (!FindEmptySlot(out Vector2i slot)) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    /// <summary>Adds amount of the prefab's item; returns the new stack, or null when it did not fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Math.Max(0, item.m_shared.m_maxStackSize - i.m_stack));
        room += (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    /// <summary>Takes amount of the named item from its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void Changed(bool itemsChanged, bool weightChanged) { m_onChanged?.Invoke(); }

    /// <summary>Writes every item: name, stack, quality, slot and custom data.</summary>
    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        // The game's inventory save starts with a format version before the count, and for each
        // item it also writes fields such as durability, equipped state and variant. This stub
        // writes only the count and the fields below, so its package does not follow the game's
        // layout.
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
            package.Write(item.m_stack); package.Write(item.m_quality); package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y);
            package.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
        }
    }
}
