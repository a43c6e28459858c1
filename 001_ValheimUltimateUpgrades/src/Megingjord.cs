/*
 * Lets the BeltStrength belt be raised from level 1 to 8 by paying one boss trophy per level, and
 * applies bonuses by level while it is worn. Register builds one upgrade-only recipe at an
 * upgrader crafting station. Harmony patches on recipe amounts, station level, station checks and
 * requirement checks bend the game's crafting panel so each level asks for exactly one trophy. The
 * DoCrafting patch then runs Upgrade in place of the normal craft. Equipped reads the highest worn
 * belt level, and the stat patches for carry weight, damage, speed, stamina, jump and resistances
 * turn it into bonuses. The recipe field and the costs dictionary are shared static state that
 * only Register fills.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace ValheimUltimateUpgrades;

internal static partial class Megingjord
{
    internal const string Prefab = "BeltStrength";

    /// <summary>
    /// Index i pays for level i+2, so Trophy maps level 2 to TrophyEikthyr and level 8 to
    /// TrophyFader.
    /// </summary>
    internal static readonly string[] Trophies =
        { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };

    /// <summary>
    /// False while the entry is unset; when off, Equipped reports level 1, so worn belts give no
    /// bonuses.
    /// </summary>
    internal static bool Enabled => BlockGrowth.Enabled != null && BlockGrowth.Enabled.Value;
    internal static bool IsBelt(ItemDrop.ItemData item) => item != null && ProtectionIdols.Prefab(item) == Prefab;
    /// <summary>
    /// Any stored quality, however far out of range, maps to a level from 1 to 8.
    /// </summary>
    internal static int Clamp(int q) => Math.Max(1, Math.Min(8, q));
    /// <summary>
    /// Level 1 adds 0 and each further level adds 100, so level 5 gives 400 and level 8 gives 700.
    /// </summary>
    internal static int Carry(int q) => (Clamp(q) - 1) * 100;

    internal static float Skill(int q, Skills.SkillType type) => 0f;

    /// <summary>
    /// Thresholds are cumulative and multiply. At level 8 a blunt or slash value is scaled by 1.15
    /// twice (about 1.32), and an elemental-magic attack gets the all-type 1.15 twice as well.
    /// </summary>
    internal static HitData.DamageTypes Damage(HitData.DamageTypes damage, int quality, Skills.SkillType skill)
    {
        int q = Clamp(quality);
        if (q >= 4) damage.m_blunt *= 1.15f;
        if (q >= 6 && skill == Skills.SkillType.ElementalMagic) damage.Modify(1.15f);
        if (q >= 7) damage.m_slash *= 1.15f;
        if (q >= 8) damage.Modify(1.15f);
        return damage;
    }

    /// <summary>
    /// Takes the highest clamped quality among equipped belts. It returns 1 when none is worn, when
    /// the feature is off, or when the player is null, which also covers SEMan owners that are not
    /// players.
    /// </summary>
    internal static int Equipped(Player player) =>
        Enabled && player ?
            player.GetInventory().GetEquippedItems().Where(IsBelt).Select(x => Clamp(x.m_quality)).DefaultIfEmpty(1).Max() :
            1;

    /// <summary>
    /// True only when the player's current station is an upgrader and within its use distance; this
    /// gates the recipe, the requirement check and Upgrade alike.
    /// </summary>
    internal static bool Station(Player p)
    {
        CraftingStation s = p ? p.GetCurrentCraftingStation() : null;
        return s && s.m_upgrader && s.InUseDistance(p);
    }

    /// <summary>
    /// Maps each trophy requirement instance to the level it pays for; the Cost patch finds
    /// requirements by reference.
    /// </summary>
    private static readonly Dictionary<Piece.Requirement, int> costs = new();
    /// <summary>
    /// The single belt recipe made by Register; the patches below recognise it by reference, never
    /// by name.
    /// </summary>
    private static Recipe recipe;
    private static bool committing;
    /// <summary>
    /// Private fields read by reflection: the owner of an SEMan, and InventoryGui's selected recipe
    /// and upgrade item.
    /// </summary>
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(SEMan), "m_character");
    private static readonly FieldInfo CraftItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    private static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

    /// <summary>
    /// Runs before every recipe query, so it must be repeatable; once the recipe is in the current
    /// ObjectDB it does no more than refresh flags.
    /// </summary>
    internal static void Register()
    {
        // Syncs the enabled flag before any early return, so switching the feature off hides a
        // recipe that already exists.
        if (recipe) recipe.m_enabled = Enabled;
        if (!Enabled || !ObjectDB.instance || !ZNetScene.instance) return;
        ObjectDB db = ObjectDB.instance;
        GameObject prefab = db.GetItemPrefab(Prefab);
        if (!prefab) return;
        // The first scene prefab with an upgrader station serves as both the crafting and the
        // repair station.
        CraftingStation forge = ZNetScene.instance.m_prefabs.Where(x => x)
            .Select(x => x.GetComponent<CraftingStation>()).FirstOrDefault(x => x && x.m_upgrader);
        if (!forge) return;
        ItemDrop it = prefab.GetComponent<ItemDrop>();
        // Set on every call, before the duplicate check, so the belt's data always allows level 8
        // once the databases exist.
        it.m_itemData.m_shared.m_maxQuality = 8;
        // If the ObjectDB is replaced by one without the recipe, this check fails and a fresh
        // recipe is built and added.
        if (recipe && db.m_recipes.Contains(recipe)) return;
        var req = new List<Piece.Requirement>();
        var cost = new Dictionary<Piece.Requirement, int>();
        for (int i = 0; i < Trophies.Length; i++)
        {
            GameObject trophy = db.GetItemPrefab(Trophies[i]);
            // A missing trophy prefab aborts before any recipe or cost is created, so no partial
            // recipe is registered.
            if (!trophy) return;
            // Each trophy is listed once with no per-level amount; the Cost patch decides which
            // one counts at a given level.
            Piece.Requirement r = new() { m_resItem = trophy.GetComponent<ItemDrop>(), m_amount = 1,
                m_amountPerLevel = 0, m_upgraderResource = true, m_recover = false };
            req.Add(r); cost.Add(r, i + 2);
        }
        recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "VUU_Megingjord_BossUpgrade"; recipe.m_item = it; recipe.m_amount = 1;
        recipe.m_enabled = true; recipe.m_noCraftOnlyUpgrade = true; recipe.m_craftingStation = forge;
        recipe.m_repairStation = forge; recipe.m_minStationLevel = 1;
        recipe.m_resources = req.ToArray();
        // Costs are replaced only once the new recipe is ready, and they are keyed by its new
        // requirement instances, so entries from an earlier recipe do not linger.
        costs.Clear();
        foreach (KeyValuePair<Piece.Requirement, int> kvp in cost) costs.Add(kvp.Key, kvp.Value);
        db.m_recipes.Add(recipe);
    }

    /// <summary>
    /// Outside 2..8 this returns null, e.g. Trophy(9) when a level 8 belt is asked for its next
    /// trophy.
    /// </summary>
    internal static string Trophy(int quality) =>
        quality >= 2 && quality <= 8 ? Trophies[quality - 2] : null;

    /// <summary>
    /// Blunt and Poison start at level 4, Frost at 5, Fire at 6 and Slash at 7, all
    /// SlightlyResistant. Level 8 adds nothing more, and levels 1 to 3 return an empty list.
    /// </summary>
    internal static List<HitData.DamageModPair> Resists(int q)
    {
        var r = new List<HitData.DamageModPair>();
        string[] names = { "Poison", "Frost", "Fire", "Slash" };
        if (q >= 4) r.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.SlightlyResistant });
        for (int i = 0; i < names.Length; i++)
            if (q >= i + 4) r.Add(new HitData.DamageModPair { m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), names[i]),
                m_modifier = HitData.DamageModifier.SlightlyResistant });
        return r;
    }

    /// <summary>
    /// The resistances the belt grants at the shown quality; nothing for another item.
    /// </summary>
    internal static List<HitData.DamageModPair> TooltipResists(ItemDrop.ItemData item, int quality) =>
        IsBelt(item) ? Resists(quality) : new List<HitData.DamageModPair>();

    /// <summary>
    /// Raises the belt one level at an upgrader station, paying the trophy of the new level.
    /// Fails, changing nothing, at level 8, elsewhere, or without that trophy. Example: a level 3
    /// belt takes one TrophyBonemass and becomes level 4.
    /// </summary>
    internal static bool Upgrade(Player player, ItemDrop.ItemData item)
    {
        // The belt must be in this player's own inventory, not merely selected in the panel.
        if (!Enabled || !IsBelt(item) || !Station(player) || !player.GetInventory().ContainsItem(item)) return false;
        string trophy = Trophy(item.m_quality + 1);
        ItemDrop.ItemData paid = ProtectionIdols.Carried(player.GetInventory(), trophy);
        // The trophy is removed before the level rises, so a failed removal leaves the belt
        // unchanged.
        if (paid == null || !player.GetInventory().RemoveItem(paid, 1)) return false;
        item.m_quality++;
        return true;
    }

    /// <summary>
    /// Level q lists the first q-1 bonuses: level 1 shows only a carry bonus of 0, and level 4
    /// shows three bonuses.
    /// </summary>
    internal static string Description(int quality)
    {
        int q = Clamp(quality);
        var sb = new System.Text.StringBuilder();
        sb.Append("\n\n<color=orange>").Append(L10n.Choose("Boss blessings", "Благословения боссов")).Append("</color>\n");
        sb.Append(L10n.Choose("Additional carry weight: +", "Дополнительный переносимый вес: +")).Append(Carry(q));
        // The three arrays must stay parallel with seven entries, one for each level from 2 to 8.
        string[] english = { "Eikthyr's Agility: movement speed +15%, running stamina use -15%",
            "Density of the Tree: swim speed +15%, swimming stamina use -15%",
            "Earthshaker: blunt damage +15%, club attack stamina use -15%",
            "Dragon Flight: jump height +15%, jumping stamina use -15%",
            "Yagluth's Core: elemental magic weapon damage +15%",
            "Lord of Blades: slash damage +15%, sword and knife attack stamina use -15%",
            "Might of Hell: all damage +15%" };
        string[] russian = { "Прыткость Эйктюра: скорость передвижения +15%, расход выносливости при беге -15%",
            "Плотность Древа: скорость плавания +15%, расход выносливости при плавании -15%",
            "Сотрясающий: дробящий урон +15%, расход выносливости на атаки дубинами -15%",
            "Полет Дракона: высота прыжка +15%, расход выносливости при прыжках -15%",
            "Ядро Яглута: урон оружия магии стихий +15%",
            "Повелитель Клинков: рассекающий урон +15%, расход выносливости на атаки мечами и ножами -15%",
            "Мощь АДА: все виды урона +15%" };
        string[] ukrainian = { "Спритність Ейктюра: швидкість пересування +15%, витрати витривалості під час бігу -15%",
            "Щільність Дерева: швидкість плавання +15%, витрати витривалості під час плавання -15%",
            "Струс: дробильна шкода +15%, витрати витривалості на атаки кийками -15%",
            "Політ Дракона: висота стрибка +15%, витрати витривалості під час стрибків -15%",
            "Ядро Яґлута: шкода зброї магії стихій +15%",
            "Володар Клинків: рубальна шкода +15%, витрати витривалості на атаки мечами та ножами -15%",
            "Міць ПЕКЛА: усі види шкоди +15%" };
        // L10n.Choose takes two languages; BattleElement.Local takes three, so the bonus lines
        // carry a Ukrainian text as well.
        for (int i = 0; i < q - 1; i++) sb.Append("\n").Append(BattleElement.Local(english[i], russian[i], ukrainian[i]));
        sb.Append("\n").Append(L10n.Choose("Active while worn. Previous bonuses are retained.", "Действует, пока пояс надет. Предыдущие бонусы сохраняются."));
        if (q < 8) sb.Append("\n").Append(L10n.Choose("Upgrade at the Forge of Potential: one boss trophy per level. Guaranteed success.", "Улучшение в Кузнице возможностей: одна голова босса за уровень. Успех гарантирован."));
        else sb.Append("\n").Append(L10n.Choose("Maximum level: 8", "Максимальный уровень: 8"));
        return sb.ToString();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    private static class Recipes
    {
        /// <summary>
        /// Register runs whenever available recipes are gathered, so the recipe appears once the
        /// databases and trophy prefabs exist.
        /// </summary>
        [HarmonyPrefix] private static void Prefix() => Register();
    }

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    private static class Cost
    {
        [HarmonyPrefix]
        private static bool Prefix(Piece.Requirement __instance, int __0, ref int __result)
        {
            // Requirements that are not in costs keep the game's own amount.
            if (!costs.TryGetValue(__instance, out int c)) return true;
            // Only the trophy matching the requested level costs 1; asking for level 4 gives
            // TrophyBonemass 1 and every other trophy 0.
            __result = __0 == c ? 1 : 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    private static class Level
    {
        [HarmonyPostfix]
        private static void Postfix(Recipe __instance, ref int __result)
        {
            // The belt recipe needs station level 1, so an upgrader station of any level will do.
            if (ReferenceEquals(__instance, recipe) && recipe) __result = 1;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RequiredCraftingStation))]
    private static class RequiredStation
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Recipe __0, ref bool __result)
        {
            if (!ReferenceEquals(__0, recipe) || !recipe) return true;
            // Replaces the game's station check with Station, so the player must be in range of an
            // upgrader.
            __result = Enabled && Station(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[]
    { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    private static class Requirements
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, Recipe __0, bool __1, int __2, ref bool __result)
        {
            if (!ReferenceEquals(__0, recipe) || !recipe || !Enabled) return;
            // Away from an upgrader the recipe always reports unmet requirements.
            if (!Station(__instance)) { __result = false; return; }
            string trophy = Trophy(__2);
            // For a level outside 2..8 the game's own result stands.
            if (trophy == null) return;
            // Adds a check for a non-empty stack of that level's trophy on top of what the game
            // already checked.
            __result = __result && __instance.GetInventory().GetAllItems()
                .Any(x => ProtectionIdols.Prefab(x) == trophy && x.m_stack > 0);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class Craft
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance, Player __0)
        {
            Recipe r = CraftRecipe.GetValue(__instance) as Recipe;
            ItemDrop.ItemData item = CraftItem.GetValue(__instance) as ItemDrop.ItemData;
            // Other recipes fall through to the normal DoCrafting; First priority lets this run
            // ahead of other prefixes.
            if (!recipe || !ReferenceEquals(r, recipe)) return true;
            // The normal craft is skipped whether or not Upgrade succeeds, and the panel is
            // refreshed only after a real level change.
            if (Upgrade(__0, item))
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(__instance, new object[] { false });
            return false;
        }
    }

    // Carry weight
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    private static class Weight
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref float __result)
        {
            // Adds 0 at level 1, rising to 700 at level 8.
            __result += Carry(Equipped(__instance));
        }
    }

    // Skills
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
    private static class DamageBonus
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, Skills.SkillType __0, ref HitData __1)
        {
            // A non-player owner casts to null, so Equipped gives 1 and Damage leaves the hit
            // unchanged.
            if (__1 != null)
                __1.m_damage = Damage(__1.m_damage, Equipped(Owner.GetValue(__instance) as Player), __0);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    private static class SkillsBonus
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1)
        {
            __1 += Skill(Equipped(Owner.GetValue(__instance) as Player), __0);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    private static class Speed
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref float __0)
        {
            Player player = Owner.GetValue(__instance) as Player;
            int level = Equipped(player);
            // Below level 2 speed is left untouched.
            if (level < 2) return;
            // On land speed gets 1.15 from level 2, in water only from level 3; a swimming level 2
            // wearer keeps a factor of 1.
            __0 *= player.IsSwimming() ? (level >= 3 ? 1.15f : 1f) : 1.15f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
    private static class Swim
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref float __1)
        {
            // Swim stamina drops 15% from level 3.
            if (Equipped(Owner.GetValue(__instance) as Player) >= 3) __1 *= 0.85f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
    private static class RunCost
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref float __1)
        {
            // Run stamina drops 15% from level 2.
            if (Equipped(Owner.GetValue(__instance) as Player) >= 2) __1 *= 0.85f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyJumpStaminaUsage))]
    private static class JumpCost
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref float __1)
        {
            // Jump stamina drops 15% from level 5.
            if (Equipped(Owner.GetValue(__instance) as Player) >= 5) __1 *= 0.85f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
    private static class JumpHeight
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref Vector3 __0)
        {
            // Jump height grows with the square of upward speed, so multiplying speed by
            // sqrt(1.15) (about 1.072) raises height by about 15%. Only a positive upward
            // component is scaled.
            if (Equipped(Owner.GetValue(__instance) as Player) >= 5 && __0.y > 0f)
                __0.y *= (float)Math.Sqrt(1.15);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    private static class ClubCost
    {
        [HarmonyPostfix]
        private static void Postfix(Attack __instance, ref float __result)
        {
            // Both private Attack fields are looked up by reflection on every call.
            Player player = AccessTools.Field(typeof(Attack), "m_character").GetValue(__instance) as Player;
            ItemDrop.ItemData weapon = AccessTools.Field(typeof(Attack), "m_weapon").GetValue(__instance) as ItemDrop.ItemData;
            // Attacks with no weapon, or with a cost of zero or less, are left alone.
            if (weapon == null || __result <= 0f) return;
            int level = Equipped(player);
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // && binds tighter than ||, so clubs save 15% from level 4, and swords and knives from
            // level 7.
            if (level >= 4 && skill == Skills.SkillType.Clubs || level >= 7 && (skill == Skills.SkillType.Swords || skill == Skills.SkillType.Knives)) __result *= 0.85f;
        }
    }

    // Resistance
    [HarmonyPatch(typeof(Player), nameof(Player.ApplyArmorDamageMods))]
    private static class Resistance
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref HitData.DamageModifiers __0)
        {
            // Levels below 4 give an empty list.
            __0.Apply(Resists(Equipped(__instance)));
        }
    }

    // Tooltip
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class Tooltip
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
        {
            // __1 is the quality the tooltip is built for, so a preview of another level shows
            // that level's resistances and bonuses.
            if (Enabled && IsBelt(__0))
                __result += SE_Stats.GetDamageModifiersTooltipString(TooltipResists(__0, __1)) + Description(__1);
        }
    }
}
