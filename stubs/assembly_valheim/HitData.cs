// Stand-in for the game's assembly (assembly_valheim.dll): a hit, its damage by type and the
// damage modifiers (resistances and weaknesses) with the game's plain rules. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
        Physical = 31, Elemental = 224
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Each type scaled by the matching percentage, e.g. fire 0.1 adds 10% fire.</summary>
        public void Modify(DamageTypes multipliers)
        {
            m_damage *= 1 + multipliers.m_damage; m_blunt *= 1 + multipliers.m_blunt; m_slash *= 1 + multipliers.m_slash; m_pierce *= 1 + multipliers.m_pierce;
            m_chop *= 1 + multipliers.m_chop; m_pickaxe *= 1 + multipliers.m_pickaxe; m_fire *= 1 + multipliers.m_fire; m_frost *= 1 + multipliers.m_frost;
            m_lightning *= 1 + multipliers.m_lightning; m_poison *= 1 + multipliers.m_poison; m_spirit *= 1 + multipliers.m_spirit;
        }

        public static DamageTypes operator +(DamageTypes a, DamageTypes b)
        {
            return new DamageTypes
            {
                m_damage = a.m_damage + b.m_damage, m_blunt = a.m_blunt + b.m_blunt, m_slash = a.m_slash + b.m_slash, m_pierce = a.m_pierce + b.m_pierce,
                m_chop = a.m_chop + b.m_chop, m_pickaxe = a.m_pickaxe + b.m_pickaxe, m_fire = a.m_fire + b.m_fire, m_frost = a.m_frost + b.m_frost,
                m_lightning = a.m_lightning + b.m_lightning, m_poison = a.m_poison + b.m_poison, m_spirit = a.m_spirit + b.m_spirit
            };
        }

        /// <summary>One tooltip line per damage type the item deals, e.g.
        /// "\n$inventory_slash: &lt;color=orange&gt;55&lt;/color&gt;". The skill only names the line set.</summary>
        public string GetTooltipString(Skills.SkillType skillType = Skills.SkillType.None)
        {
            var text = new System.Text.StringBuilder();
            void Line(string token, float value) { if (value != 0) text.Append("\n$inventory_" + token + ": <color=orange>" + value.ToString("0.##", CultureInfo.InvariantCulture) + "</color>"); }
            Line("damage", m_damage); Line("blunt", m_blunt); Line("slash", m_slash); Line("pierce", m_pierce); Line("chop", m_chop); Line("pickaxe", m_pickaxe);
            Line("fire", m_fire); Line("frost", m_frost); Line("lightning", m_lightning); Line("poison", m_poison); Line("spirit", m_spirit);
            return text.ToString();
        }
    }

    /// <summary>The modifier a character has for each damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt; case DamageType.Slash: return m_slash; case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop; case DamageType.Pickaxe: return m_pickaxe; case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost; case DamageType.Lightning: return m_lightning; case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit; default: return DamageModifier.Normal;
            }
        }

        void Set(DamageType type, DamageModifier value)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = value; break; case DamageType.Slash: m_slash = value; break; case DamageType.Pierce: m_pierce = value; break;
                case DamageType.Chop: m_chop = value; break; case DamageType.Pickaxe: m_pickaxe = value; break; case DamageType.Fire: m_fire = value; break;
                case DamageType.Frost: m_frost = value; break; case DamageType.Lightning: m_lightning = value; break; case DamageType.Poison: m_poison = value; break;
                case DamageType.Spirit: m_spirit = value; break;
            }
        }

        /// <summary>
        /// Each pair applies where it is stronger: a resistance replaces Normal, a weakness or a
        /// weaker resistance; a weakness replaces Normal or a milder weakness; Immune and Ignore stay.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                DamageModifier current = GetModifier(pair.m_type);
                if (pair.m_modifier == DamageModifier.Normal || current == DamageModifier.Ignore || current == DamageModifier.Immune) continue;
                int now = Strength(current), next = Strength(pair.m_modifier);
                if (next > 0 ? next > now : now <= 0 && next < now) Set(pair.m_type, pair.m_modifier);
            }
        }

        /// <summary>Protection strength: weaknesses below 0, resistances above.</summary>
        static int Strength(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.VeryWeak: return -3; case DamageModifier.Weak: return -2; case DamageModifier.SlightlyWeak: return -1;
                case DamageModifier.SlightlyResistant: return 1; case DamageModifier.Resistant: return 2; case DamageModifier.VeryResistant: return 3;
                case DamageModifier.Immune: return 4; case DamageModifier.Ignore: return 5; default: return 0;
            }
        }

        /// <summary>The share of damage a modifier lets through.</summary>
        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f; case DamageModifier.VeryResistant: return 0.25f; case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f; case DamageModifier.VeryWeak: return 2f; case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f; default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public int m_itemLevel;
    public float m_radius;
    public int m_statusEffectHash;
    public Collider m_hitCollider;
    public Vector3 m_point;
    public Character m_attacker;

    public HitData Clone() { return (HitData)MemberwiseClone(); }
    /// <summary>
    /// The attacker is held here as a Character reference. The game's hit stores the attacker's
    /// network ID instead, and its GetAttacker looks that ID up in the scene, so there it can give
    /// null once the attacker's object is gone.
    /// </summary>
    public Character GetAttacker() { return m_attacker; }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    /// <summary>
    /// Scales each damage type by the target's modifier for it. The significant modifier is the
    /// one on the type that carried the most damage.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0;
        float Resist(DamageType type, float value, ref DamageModifier significant)
        {
            DamageModifier m = modifiers.GetModifier(type);
            if (value > largest) { largest = value; significant = m; }
            return value * DamageModifiers.Factor(m);
        }
        m_damage.m_blunt = Resist(DamageType.Blunt, m_damage.m_blunt, ref significantModifier);
        m_damage.m_slash = Resist(DamageType.Slash, m_damage.m_slash, ref significantModifier);
        m_damage.m_pierce = Resist(DamageType.Pierce, m_damage.m_pierce, ref significantModifier);
        m_damage.m_chop = Resist(DamageType.Chop, m_damage.m_chop, ref significantModifier);
        m_damage.m_pickaxe = Resist(DamageType.Pickaxe, m_damage.m_pickaxe, ref significantModifier);
        m_damage.m_fire = Resist(DamageType.Fire, m_damage.m_fire, ref significantModifier);
        m_damage.m_frost = Resist(DamageType.Frost, m_damage.m_frost, ref significantModifier);
        m_damage.m_lightning = Resist(DamageType.Lightning, m_damage.m_lightning, ref significantModifier);
        m_damage.m_poison = Resist(DamageType.Poison, m_damage.m_poison, ref significantModifier);
        m_damage.m_spirit = Resist(DamageType.Spirit, m_damage.m_spirit, ref significantModifier);
    }
}
