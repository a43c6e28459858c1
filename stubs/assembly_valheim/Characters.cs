// Stand-in for the game's assembly (assembly_valheim.dll): characters, the player, status effects,
// skills and attacks, with the game's plain rules (damage, resistances, blocking, reloads,
// ammunition). Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives characters, players, status effects and attacks enough of the game's rules to run. A hit
/// goes from RPC_Damage through the blocker, is doubled while the target staggers, then meets the
/// summed resistances of the character, its armour and its status effects before ApplyDamage lowers
/// health. A reload is a queued player action that Update counts down; when it finishes, the weapon
/// goes into m_loadedWeapons, and Attack.Start needs it there and takes it out. SkillType lacks
/// some of the game's skills, such as Sneak.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Run = 102, Swim = 103, All = 999
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100;
    /// <summary>Seconds of stagger left; a staggered character takes double damage.</summary>
    public float m_staggerTimer;
    public bool m_swimming;
    public HitData.DamageModifiers m_damageModifiers;
    public ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake() { m_seman = new SEMan(this); m_nview = GetComponent<ZNetView>(); }

    public float GetHealth() { return m_health; }
    public bool IsDead() { return m_health <= 0; }
    public virtual bool IsPlayer() { return false; }
    public bool IsStaggering() { return m_staggerTimer > 0; }
    public bool IsSwimming() { return m_swimming; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public SEMan GetSEMan() { return m_seman; }

    /// <summary>The character's own modifiers, then its armour's, then its status effects'.</summary>
    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers modifiers = m_damageModifiers;
        ApplyArmorDamageMods(ref modifiers);
        m_seman.ApplyDamageMods(ref modifiers);
        return modifiers;
    }
    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }
    public virtual bool BlockAttack(HitData hit, Character attacker) { return false; }

    /// <summary>A hit as it arrives over the network.</summary>
    public void Damage(HitData hit) { RPC_Damage(0, hit); }

    /// <summary>
    /// A hit lands: a block may take part of it, a staggered target takes double damage, then
    /// the target's resistances apply and the damage is dealt.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        // Damage passes hits straight here with sender 0, while the game sends them as a network
        // call to the character's owner.
        if (IsDead()) return;
        BlockAttack(hit, hit.GetAttacker());
        if (IsStaggering())
            hit.ApplyModifier(2f);
        HitData.DamageModifiers modifiers = GetDamageModifiers();
        hit.ApplyResistance(modifiers, out HitData.DamageModifier significant);
        ApplyDamage(hit, true, true, significant);
    }

    /// <summary>Hits of 0.1 or less do nothing; otherwise health falls and the number shows.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || hit.GetTotalDamage() <= 0.1f) return;
        if (showDamageText && DamageText.instance)
        {
            DamageText.TextType type = mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak || mod == HitData.DamageModifier.SlightlyWeak ? DamageText.TextType.Weak
                : mod == HitData.DamageModifier.Normal ? DamageText.TextType.Normal : DamageText.TextType.Resistant;
            DamageText.instance.ShowText(type, GetCenterPoint(), hit.GetTotalDamage(), IsPlayer());
        }
        m_health -= hit.GetTotalDamage();
    }

    public void UseHealth(float amount) { m_health -= amount; }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public bool m_blocking;
    public float m_stamina = 100, m_eitr = 100;

    public Inventory GetInventory() { return m_inventory; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }

    /// <summary>Puts the item into its slot (a one-handed weapon in the right hand, a shield in the left).</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: m_leftItem = item; m_rightItem = null; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            default: m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    /// <summary>A shield (or else the weapon) blocks while the character holds block.</summary>
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_rightItem;
    }

    /// <summary>
    /// While blocking, the blocker's damage modifiers apply to the hit and its block power soaks
    /// up that much of what remains.
    /// </summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        // This stub's block costs no stamina and has no parry, while blocking in the game drains
        // stamina and a timed block parries.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!m_blocking || blocker == null) return false;
        float blockPower = blocker.GetBlockPower(0f);
        HitData.DamageModifiers modifiers = default(HitData.DamageModifiers);
        if (blocker.m_shared.m_damageModifiers != null)
            modifiers.Apply(blocker.m_shared.m_damageModifiers);
        hit.ApplyResistance(modifiers, out HitData.DamageModifier _);
        float total = hit.GetTotalDamage();
        hit.ApplyModifier(total > 0 ? Math.Max(0, total - blockPower) / total : 0);
        return true;
    }

    public bool HaveStamina(float amount) { return m_stamina >= amount; }
    public virtual void UseStamina(float amount) { m_stamina -= amount; }
    public void UseEitr(float amount) { m_eitr -= amount; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxCarryWeight = 300;
    public float m_reloadDuration = 2.5f, m_reloadStaminaDrain = 10;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;
    public bool m_teleporting;
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    /// <summary>Weapons whose reload has completed.</summary>
    public readonly HashSet<ItemDrop.ItemData> m_loadedWeapons = new HashSet<ItemDrop.ItemData>();

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration, m_time, m_staminaDrain, m_eitrDrain;
    }

    protected override void Awake() { base.Awake(); }
    public void SetLocalPlayer() { m_localPlayer = this; }

    public override bool IsPlayer() { return true; }
    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData armour in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (armour != null) mods.Apply(armour.m_shared.m_damageModifiers);
    }
    public bool IsTeleporting() { return m_teleporting; }
    public bool TakeInput() { return !IsDead(); }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public GameObject GetHoverObject() { return m_hovering; }
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }

    public override void UseStamina(float amount) { m_stamina = Math.Max(0, m_stamina - amount); }

    /// <summary>Recipes whose item is known and whose station is the one in use.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available = ObjectDB.instance ? ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item && RequiredCraftingStation(r, 1, false)).ToList() : new List<Recipe>();
    }

    /// <summary>A recipe without a station can be made anywhere; otherwise that station must be in use
    /// (and, when asked, of the level the quality needs).</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (!required) return true;
        if (!m_currentStation || m_currentStation.m_name != required.m_name || !m_currentStation.InUseDistance(this)) return false;
        return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }

    /// <summary>Queues the reload of the held weapon: it takes its duration and drains stamina as it runs.</summary>
    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = m_leftItem ?? m_rightItem;
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_loadedWeapons.Contains(weapon)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = m_reloadDuration, m_staminaDrain = m_reloadStaminaDrain });
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon) { if (weapon != null) m_loadedWeapons.Add(weapon); }
    public bool IsWeaponLoaded(ItemDrop.ItemData weapon) { return m_loadedWeapons.Contains(weapon); }

    /// <summary>Runs the first queued action: it drains as it goes and completes once its time is up.</summary>
    void Update()
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        UseStamina(action.m_staminaDrain * Time.deltaTime);
        UseEitr(action.m_eitrDrain * Time.deltaTime);
        action.m_time += Time.deltaTime;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload) SetWeaponLoaded(action.m_item);
    }
}

public class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public void AddStatusEffect(StatusEffect effect) { m_statusEffects.Add(effect); }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (StatusEffect e in m_statusEffects) e.ModifyDamageMods(ref mods); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect e in m_statusEffects) e.ModifyAttack(skill, ref hitData); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (StatusEffect e in m_statusEffects) e.ModifySkillLevel(skill, ref level); }
    public void ApplyStatusEffectSpeedMods(ref float speed) { foreach (StatusEffect e in m_statusEffects) e.ModifySpeed(ref speed); }
    /// <summary>
    /// These four leave their values unchanged in this stub, while the game lets each active status
    /// effect adjust them.
    /// </summary>
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public virtual string GetTooltipString() { return ""; }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifySpeed(ref float speed) { }
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;

    public override string GetTooltipString() { return GetDamageModifiersTooltipString(m_mods); }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { modifiers.Apply(m_mods); }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All) hitData.m_damage.Modify(m_damageModifier);
        hitData.m_damage.Modify(m_percentigeDamageModifiers);
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_raiseSkill || m_raiseSkill == Skills.SkillType.All) level += m_raiseSkillModifier;
    }

    /// <summary>One line per modifier, e.g. "\n$inventory_dmgmod: &lt;color=orange&gt;$inventory_resistant VS $inventory_fire&lt;/color&gt;".</summary>
    public static string GetDamageModifiersTooltipString(List<HitData.DamageModPair> mods)
    {
        if (mods == null) return "";
        var text = new System.Text.StringBuilder();
        foreach (HitData.DamageModPair pair in mods)
            if (pair.m_modifier != HitData.DamageModifier.Normal && pair.m_modifier != HitData.DamageModifier.Ignore)
                text.Append("\n$inventory_dmgmod: <color=orange>$inventory_" + pair.m_modifier.ToString().ToLowerInvariant() + " VS $inventory_" + pair.m_type.ToString().ToLowerInvariant() + "</color>");
        return text.ToString();
    }
}

[Serializable]
public class Attack
{
    public bool m_requiresReload;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public float m_attackStamina = 10;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon, m_ammoItem;

    public Attack Clone() { return (Attack)MemberwiseClone(); }
    public float GetAttackStamina() { return m_attackStamina; }

    /// <summary>
    /// Starts the attack: pays its stamina, and for a weapon that fires ammunition takes one piece
    /// of it (a reloading weapon must be loaded first).
    /// </summary>
    public bool Start(Humanoid character, object body, object animator, object animEvent, object visuals, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        // Start here only checks and pays costs: unlike the game, it plays no animation and fires
        // no projectile.
        m_character = character; m_weapon = weapon;
        if (!character.HaveStamina(GetAttackStamina())) return false;
        if (m_requiresReload && !(character is Player p && p.IsWeaponLoaded(weapon))) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && !UseAmmo(out m_ammoItem)) return false;
        character.UseStamina(GetAttackStamina());
        if (m_requiresReload) ((Player)character).m_loadedWeapons.Remove(weapon);
        return true;
    }

    /// <summary>Takes one piece of the weapon's ammunition from the character's inventory.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        // This stub takes the first matching ammunition in the inventory, while the game first
        // uses the ammunition the character has equipped.
        Inventory inventory = m_character.GetInventory();
        ammoItem = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType);
        if (ammoItem == null) return false;
        return inventory.RemoveItem(ammoItem, 1);
    }
}
