/*
 * Bridges to an optional add-on. It maps one station id to "forge", and it reads the add-on's
 * per-skill records by reflection to give a display name for a skill. It returns null when any
 * piece is missing, so callers fall back to the game's own name.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;

namespace ValheimUltimateUpgrades
{
    internal static class WarriorGloryCompatibility
    {
        internal static string IdolStation(string id)
        {
            return id == "WarriorForge_DO" ? "forge" : id;
        }

        // Read the loaded mod's own name data.
        internal static string SkillName(Skills.SkillType skill)
        {
            System.Type type = OptionalTypes.Find("Warrior_Glory", "Warrior_Glory.CustomSkills");
            if (type == null) return null;
            FieldInfo field = AccessTools.Field(type, "SkillsByType");
            IDictionary skills = field == null ? null : field.GetValue(null) as IDictionary;
            if (skills == null || !skills.Contains(skill)) return null;
            object info = skills[skill];
            if (info == null) return null;

            FieldInfo key = AccessTools.Field(info.GetType(), "NameLocalizationKey");
            string localization = key == null ? null : key.GetValue(info) as string;
            if (!string.IsNullOrEmpty(localization) && Localization.instance != null)
            {
                // The key is normalised to exactly one leading $ before lookup.
                string token = "$" + localization.TrimStart('$');
                string text = Localization.instance.Localize(token);
                // A result equal to the token, the bare key or the bracketed key is treated as
                // untranslated, and the raw skill name is used instead.
                if (!string.IsNullOrEmpty(text) && text != token && text != localization &&
                    text != "[" + localization + "]") return text;
            }
            FieldInfo name = AccessTools.Field(info.GetType(), "SkillName");
            string raw = name == null ? null : name.GetValue(info) as string;
            // Three raw names get translations here; any other raw name is returned unchanged,
            // which may be null.
            switch (raw)
            {
                case "Chakrams": return BattleElement.Local("Chakrams", "Чакрамы", "Чакрами");
                case "Throwing": return BattleElement.Local("Throwing", "Метание", "Метання");
                case "Scythes": return BattleElement.Local("Scythes", "Косы", "Коси");
            }
            return raw;
        }
    }
}
