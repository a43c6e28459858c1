// Stand-in for another plugin that adds weapon skills (assembly Warrior_Glory), not that plugin:
// its table of custom skills by skill type, each with a name and a localization key.
using System.Collections.Generic;
using BepInEx;

namespace Warrior_Glory
{
    [BepInPlugin("Warrior_Glory", "Warrior Glory", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            CustomSkills.Add((Skills.SkillType)1001, "Scythes");
            CustomSkills.Add((Skills.SkillType)1002, "Chakrams");
        }
    }

    public static class CustomSkills
    {
        public sealed class SkillInfo { public string SkillName, NameLocalizationKey; }
        public static readonly Dictionary<Skills.SkillType, SkillInfo> SkillsByType = new Dictionary<Skills.SkillType, SkillInfo>();
        /// <summary>A skill named by its raw name, with the localization key "skill_" + name.</summary>
        public static void Add(Skills.SkillType type, string name) { SkillsByType[type] = new SkillInfo { SkillName = name, NameLocalizationKey = "skill_" + name.ToLowerInvariant() }; }
    }
}
