// Stand-in for the game's assembly (assembly_valheim.dll): the network scene and views with their
// saved values and calls (here local and immediate), the world's resources (trees, logs, rocks,
// destructibles, building pieces), doors, containers, effects, localization and small helpers.
// Not the game and not its network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381, other = hash;
            for (int i = 0; i < text.Length; i += 2)
            {
                hash = ((hash << 5) + hash) ^ text[i];
                if (i + 1 < text.Length) other = ((other << 5) + other) ^ text[i + 1];
            }
            return hash + other * 1566083941;
        }
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> words = new Dictionary<string, string>();
    string language = "English";

    public string GetSelectedLanguage() { return language; }
    public void SetupLanguage(string language) { this.language = language; }
    public void AddWord(string key, string value) { words[key] = value; }

    /// <summary>Replaces each "$word" that has a translation; other text stays as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 0.5f;
    void Awake() { instance = this; }
}

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position) { return camera.WorldToScreenPoint(position); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    /// <summary>
    /// This stub only destroys the local GameObject. The game's scene also removes the object's
    /// network data, so the object goes for every peer.
    /// </summary>
    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

/// <summary>The saved values of one networked object.</summary>
public class ZDO
{
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    public bool m_owner = true;

    /// <summary>
    /// Ownership here is a plain field that defaults to true. The game's ZDO compares its owner
    /// with the local peer's ID.
    /// </summary>
    public bool IsOwner() { return m_owner; }
    public float GetFloat(int hash, float defaultValue = 0) { return floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public float GetFloat(string name, float defaultValue = 0) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public void Set(int hash, float value) { floats[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, string value) { strings[hash] = value; }
    /// <summary>
    /// This stub drops the byte array, so reading it back is not possible. The game's ZDO stores it
    /// under the hash like its other values.
    /// </summary>
    public void Set(int hash, byte[] value) { }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { stream = new MemoryStream(); writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }

    public void Write(int value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public int ReadInt() { return reader.ReadInt32(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
}

/// <summary>A networked object: its saved values and its calls, which run at once here.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }
    public void Register<T, U>(string name, Action<long, T, U> handler) { rpcs[name] = handler; }
    public void Register<T>(string name, Action<long, T> handler) { rpcs[name] = handler; }
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (rpcs.TryGetValue(method, out Delegate handler)) handler.DynamicInvoke(new object[] { 0L }.Concat(parameters).ToArray());
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    /// <summary>
    /// baseParent, scale and variant are ignored in this stub, which spawns every non-null prefab
    /// at the given position and rotation. The game's effect list uses these arguments for its
    /// effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Where(p => p).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
    }
}

/// <summary>A standing tree: chopping damage wears its health down until it falls.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 100;
    public int m_minToolTier;
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public void Damage(HitData hit) { m_nview.InvokeRPC("RPC_Damage", hit); }
    public void RPC_Damage(long sender, HitData hit) { ResourceHits.Apply(this, m_nview, m_health, m_minToolTier, hit, hit.m_damage.m_chop); }
}

/// <summary>A fallen log, worn down like a tree.</summary>
public class TreeLog : MonoBehaviour
{
    public float m_health = 60;
    public int m_minToolTier;
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public void Damage(HitData hit) { m_nview.InvokeRPC("RPC_Damage", hit); }
    public void RPC_Damage(long sender, HitData hit) { ResourceHits.Apply(this, m_nview, m_health, m_minToolTier, hit, hit.m_damage.m_chop); }
}

/// <summary>The shared rule of the resources: too weak a tool does nothing, otherwise the damage
/// shows and is saved as the object's health, and at zero the object goes.</summary>
static class ResourceHits
{
    internal static float Apply(Component target, ZNetView view, float maximum, int minToolTier, HitData hit, float damage)
    {
        if (hit.m_toolTier < minToolTier || damage <= 0) return view.GetZDO().GetFloat(ZDOVars.s_health, maximum);
        float health = view.GetZDO().GetFloat(ZDOVars.s_health, maximum) - damage;
        view.GetZDO().Set(ZDOVars.s_health, health);
        if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, damage);
        if (health <= 0) UnityEngine.Object.Destroy(target.gameObject);
        return health;
    }
}

/// <summary>An ore deposit of several areas, each with its own collider and saved health.</summary>
public class MineRock : MonoBehaviour
{
    public float m_health = 50;
    public int m_minToolTier;
    public Collider[] m_hitAreas = new Collider[0];
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<HitData, int>("Hit", RPC_Hit); }
    public float GetHealth() { return m_health; }
    public void Damage(HitData hit)
    {
        int index = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("Hit", hit, index);
    }
    public void RPC_Hit(long sender, HitData hit, int index)
    {
        if (hit.m_toolTier < m_minToolTier || index < 0 || index >= m_hitAreas.Length || !m_hitAreas[index]) return;
        float health = m_nview.GetZDO().GetFloat("Health" + index, m_health) - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set("Health" + index, health);
        if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, hit.m_damage.m_pickaxe);
        if (health <= 0) m_hitAreas[index].gameObject.SetActive(false);
    }
}

/// <summary>A large deposit whose areas' health is saved together in one package.</summary>
public class MineRock5 : MonoBehaviour
{
    [Serializable]
    public class HitArea { public Collider m_collider; public float m_health; }

    public float m_health = 50;
    public int m_minToolTier;
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (HitArea area in m_hitAreas) area.m_health = m_health;
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }
    public void Damage(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("RPC_Damage", hit, index);
    }
    public void RPC_Damage(long sender, HitData hit, int index)
    {
        if (hit.m_toolTier < m_minToolTier || index < 0 || index >= m_hitAreas.Count || m_hitAreas[index].m_health <= 0) return;
        HitArea area = m_hitAreas[index];
        area.m_health -= hit.m_damage.m_pickaxe;
        if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, hit.m_damage.m_pickaxe);
        if (area.m_health <= 0 && area.m_collider) area.m_collider.gameObject.SetActive(false);
        var package = new ZPackage();
        package.Write(m_hitAreas.Count);
        foreach (HitArea a in m_hitAreas) package.Write(a.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, package.GetBase64());
    }
}

public enum DestructibleType { Default, Tree, Character }

public class Destructible : MonoBehaviour
{
    public float m_health = 10;
    public int m_minToolTier;
    public DestructibleType m_destructibleType;
    public ZNetView m_nview;
    public bool m_destroyed;

    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit.m_toolTier < m_minToolTier) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0) Destroy(hit);
    }
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A building piece.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100;
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Destroy()
    {
        m_health = 0;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class SpawnArea : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class TriggerSpawner : MonoBehaviour { }
public class DropOnDestroyed : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Chest", 5, 2);
    public Inventory GetInventory() { return m_inventory; }
}

/// <summary>A door; a locked one opens only for a character carrying its key, and may use the key up.</summary>
public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    public bool m_open;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!m_keyItem || m_open) { m_open = !m_open; return true; }
        ItemDrop.ItemData key = character.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == m_keyItem.m_itemData.m_shared.m_name);
        return key != null && UseItem(character, key);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_keyItem || item.m_shared.m_name != m_keyItem.m_itemData.m_shared.m_name) return false;
        if (m_consumeKey) user.GetInventory().RemoveItem(item);
        m_open = true;
        return true;
    }
}

/// <summary>Scales the lights and particles of an effect with the graphics quality.</summary>
public class ParticleIntensityScaler : MonoBehaviour
{
    public float m_quality = 1;
    readonly Dictionary<Light, float> baseIntensity = new Dictionary<Light, float>();

    void Awake() { foreach (Light light in GetComponentsInChildren<Light>(true)) baseIntensity[light] = light.intensity; }
    public void SetQuality(int quality) { m_quality = quality / 3f; ApplyIntensity(); }
    public void ApplyIntensity()
    {
        foreach (KeyValuePair<Light, float> light in baseIntensity) if (light.Key) light.Key.intensity = light.Value * m_quality;
    }
}
