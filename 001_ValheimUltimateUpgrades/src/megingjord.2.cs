/*
 * Turns the BeltStrength item into a belt that is upgraded from quality 1 to 8 at an upgrader
 * crafting station, spending one boss trophy per level, and grants its bonuses while it is worn.
 * Register runs before every Player.GetAvailableRecipes call and builds the recipe whenever the
 * current ObjectDB lacks it. It also fills costs, which the GetAmount, HaveRequirements and
 * DoCrafting patches use so that only the trophy for the target level is charged. The remaining
 * patches read the highest equipped belt quality through Equipped. They turn it into carry weight,
 * skill, speed, swim stamina and resistance bonuses, and extend the belt tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using HarmonyLib;
using UnityEngine.UI;
namespace ValheimUltimateUpgrades
{
    internal static partial class Megingjord
    {
        internal const string Prefab = "BeltStrength";
        /// <summary>
        /// Ordered by upgrade level: index i pays for reaching quality i + 2, so the seven trophies
        /// cover qualities 2 through 8.
        /// </summary>
        internal static readonly string[] Trophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass",
            "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen",
            "TrophyFader"
        };
        private static Recipe recipe;
        /// <summary>
        /// Maps each trophy requirement of the recipe to the one target quality it is charged at.
        /// The Cost patch looks requirements up here by instance and leaves all others to the game.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> costs =
            new Dictionary<Piece.Requirement, int>();
        private static bool committing;
        /// <summary>
        /// Reflection handles for private fields: the owner character of a status effect manager,
        /// and the item and recipe selected in the crafting panel.
        /// </summary>
        private static readonly FieldInfo Owner =
            AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly FieldInfo CraftItem =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo CraftRecipe =
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        /// <summary>
        /// Reads as off while the config entry is not yet bound, so patches that run before setup
        /// see a disabled feature.
        /// </summary>
        internal static bool Enabled => BlockGrowth.Enabled != null && BlockGrowth.Enabled.Value;
        internal static bool IsBelt(ItemDrop.ItemData item) => item != null &&
            ProtectionIdols.Prefab(item) == Prefab;
        /// <summary>
        /// Keeps any quality in 1..8; for example 0 becomes 1 and 12 becomes 8.
        /// </summary>
        internal static int Clamp(int q) => Math.Max(1, Math.Min(8, q));
        /// <summary>
        /// Adds 100 carry weight per level above 1: quality 1 gives 0, quality 5 gives 400 and
        /// quality 8 gives 700.
        /// </summary>
        internal static int Carry(int q) => (Clamp(q) - 1) * 100;
        internal static float Skill(int q, Skills.SkillType type)
        {
            q = Clamp(q);
            // Returns no bonus for None or for the value 999.
            if (type == Skills.SkillType.None || (int)type == 999) return 0f;
            // Quality 8 adds 15 to every other skill, and the level checks below stack 20 on top
            // for their own skill. A quality 8 belt gives Swords 35, while a quality 6 belt gives
            // Elemental magic 20 and Swords 0.
            float result = q >= 8 ? 15f : 0f;
            if ((q >= 4 && type == Skills.SkillType.Clubs) ||
                (q >= 5 && type == Skills.SkillType.Jump) ||
                (q >= 6 && type == Skills.SkillType.ElementalMagic) ||
                (q >= 7 && type == Skills.SkillType.Swords)) result += 20f;
            return result;
        }
        internal static int Equipped(Player player)
        {
            // Quality 1 means no bonus, so it is returned for a disabled feature, a missing player
            // or no equipped belt. With several belts equipped, the highest clamped quality wins.
            if (!Enabled || !player) return 1;
            return player.GetInventory().GetEquippedItems()
                .Where(IsBelt).Select(x => Clamp(x.m_quality)).DefaultIfEmpty(1).Max();
        }
        internal static bool Station(Player p)
        {
            var station = p ? p.GetCurrentCraftingStation() : null;
            // Qualifies only an upgrader station that the player is currently using and is within
            // its use distance of.
            return station && station.m_upgrader && station.InUseDistance(p);
        }
        internal static void Register()
        {
            // Runs on every call, so toggling the config enables or disables a recipe that was
            // already built.
            if (recipe) recipe.m_enabled = Enabled;
            if (!Enabled || !ObjectDB.instance || !ZNetScene.instance) return;
            var db = ObjectDB.instance;
            var prefab = db.GetItemPrefab(Prefab);
            if (!prefab) return;
            // Uses the first registered prefab whose CraftingStation is an upgrader; without one,
            // no recipe is built.
            var station = ZNetScene.instance.m_prefabs.Where(x => x)
                .Select(x => x.GetComponent<CraftingStation>()).FirstOrDefault(x => x && x.m_upgrader);
            if (!station) return;
            var item = prefab.GetComponent<ItemDrop>();
            // Raised on each call, before the reuse check below, so the prefab keeps max quality 8
            // even when the recipe already exists.
            item.m_itemData.m_shared.m_maxQuality = 8;
            // Reuses a recipe still listed in the current ObjectDB; if the database no longer
            // holds it, a new one is built below.
            if (recipe && db.m_recipes.Contains(recipe)) return;
            var resources = new List<Piece.Requirement>();
            var itemCosts = new Dictionary<Piece.Requirement, int>();
            for (int i = 0; i < Trophies.Length; i++)
            {
                var head = db.GetItemPrefab(Trophies[i]);
                // Any missing trophy prefab aborts before recipe or costs change, so a partial
                // recipe is never registered.
                if (!head) return;
                var req = new Piece.Requirement
                {
                    m_resItem = head.GetComponent<ItemDrop>(), m_amount = 1,
                    m_amountPerLevel = 0, m_upgraderResource = true, m_recover = false
                };
                resources.Add(req);
                // i + 2 is the quality this trophy pays for: Eikthyr's trophy at index 0 pays for
                // quality 2 and Fader's at index 6 pays for quality 8.
                itemCosts.Add(req, i + 2);
            }
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "VUU_Megingjord_BossUpgrade";
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // Upgrade only, never a fresh craft; the station level is pinned to 1 here and again
            // by the Level patch.
            recipe.m_noCraftOnlyUpgrade = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = resources.ToArray();
            // costs is replaced only once every trophy has been found, keyed by this recipe's new
            // requirement instances.
            costs.Clear();
            foreach (var entry in itemCosts) costs.Add(entry.Key, entry.Value);
            db.m_recipes.Add(recipe);
        }
        internal static string Trophy(int quality) =>
            quality >= 2 && quality <= 8 ? Trophies[quality - 2] : null;
        internal static List<HitData.DamageModPair> Resists(int q)
        {
            var result = new List<HitData.DamageModPair>();
            string[] damages = { "Poison", "Frost", "Fire", "Slash" };
            for (int i = 0; i < damages.Length; i++)
                if (q >= i + 4) result.Add(new HitData.DamageModPair
                {
                    m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), damages[i]),
                    m_modifier = HitData.DamageModifier.SlightlyResistant
                });
            return result;
        }
        internal static string Description(int quality)
        {
            int q = Clamp(quality);
            var result = new StringBuilder();
            result.Append("\n\n<color=orange>").Append(L10n.Choose(
                "Boss blessings", "Благословения боссов")).Append("</color>\n");
            result.Append(L10n.Choose("Additional carry weight: +", "Дополнительный переносимый вес: +")).Append(Carry(q));
            string[] en =
            {
                "Eikthyr's Agility: movement speed +10%",
                "Density of the Tree: swim speed +15%, swimming stamina use -15%",
                "Earthshaker: Clubs +20", "Dragon Flight: Jump +20",
                "Fire Mage: Elemental magic +20", "Lord of Blades: Swords +20",
                "Might of Hell: all skills +15"
            };
            string[] ru =
            {
                "Прыткость Эйктюра: скорость передвижения +10%",
                "Плотность Древа: скорость плавания +15%, расход выносливости при плавании -15%",
                "Сотрясающий: Дубины +20", "Полет Дракона: Прыжок +20",
                "Маг Огня: Магия стихий +20", "Повелитель Клинков: Мечи +20",
                "Мощь Ада: все навыки +15"
            };
            // Lists one blessing per level above 1, in array order: quality 1 lists none, quality
            // 3 lists the first two and quality 8 lists all seven.
            for (int i = 0; i < q - 1; i++) result.Append("\n").Append(L10n.Choose(en[i], ru[i]));
            result.Append("\n").Append(L10n.Choose(
                "Active while worn. Previous bonuses are retained.",
                "Действует, пока пояс надет. Предыдущие бонусы сохраняются."));
            // Below 8 the text points to the next upgrade; at 8 it states the cap.
            result.Append("\n").Append(q < 8 ? L10n.Choose(
                "Upgrade at the Forge of Potential: one boss trophy per level. Guaranteed success.",
                "Улучшение в Кузнице возможностей: одна голова босса за уровень. Успех гарантирован.")
                : L10n.Choose("Maximum level: 8", "Максимальный уровень: 8"));
            return result.ToString();
        }

        /// <summary>
        /// Makes sure the recipe exists, and that its enabled flag matches the config, before the
        /// game collects recipes.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        private static class Recipes
        {
            [HarmonyPrefix]
            static void Prefix() => Register();
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class Cost
        {
            [HarmonyPrefix]
            static bool Prefix(Piece.Requirement __instance, int __0, ref int __result)
            {
                int total;
                if (!costs.TryGetValue(__instance, out total)) return true;
                // __0 is the quality being crafted. A trophy costs 1 only at its own level and 0
                // at every other, so a quality 4 upgrade asks only for the trophy mapped to 4.
                __result = __0 == total ? 1 : 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        private static class Level
        {
            [HarmonyPostfix]
            static void Postfix(Recipe __instance, ref int __result)
            {
                // Overrides the station's level so the upgrade works at station level 1.
                if (__instance == recipe && recipe) __result = 1;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RequiredCraftingStation))]
        private static class RequiredStation
        {
            [HarmonyPrefix]
            static bool Prefix(Player __instance, Recipe __0, ref bool __result)
            {
                if (__0 != recipe || !recipe) return true;
                // Replaces the game's station check: the feature must be on and the player must be
                // at an upgrader station in range.
                __result = Enabled && Station(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe),
            typeof(bool), typeof(int), typeof(int))]
        private static class Requirements
        {
            [HarmonyPrefix]
            static bool Prefix(Player __instance, Recipe __0, ref bool __result, int __2)
            {
                if (__0 != recipe || !recipe) return true;
                // __2 is the target quality; outside 2..8 there is no trophy, so the upgrade is
                // refused.
                if (Trophy(__2) == null)
                { __result = false; return false; }
                var inventory = __instance.GetInventory();
                foreach (var requirement in __0.m_resources)
                {
                    if (!requirement.m_upgraderResource || requirement.m_resItem == null) continue;
                    // needed is 1 for the requirement mapped to __2 and 0 for the rest. have
                    // counts stacks of that level's trophy across the whole inventory, so every
                    // requirement with needed 0 passes.
                    int needed = requirement.GetAmount(__2);
                    int have = inventory.GetAllItems().Where(x =>
                        ProtectionIdols.Prefab(x) == Trophy(__2) && x.m_stack > 0)
                            .Select(x => x.m_stack).DefaultIfEmpty(0).Sum();
                    if (have < needed) { __result = false; return false; }
                }
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            /// <summary>
            /// Takes first priority and, for this recipe, returns false so the game's own
            /// DoCrafting is skipped; any other recipe continues normally.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Prefix(InventoryGui __instance, Player __0)
            {
                var current = CraftRecipe.GetValue(__instance) as Recipe;
                var item = CraftItem.GetValue(__instance) as ItemDrop.ItemData;
                if (!recipe || current != recipe) return true;
                // The game's crafting panel is refreshed through its private UpdateCraftingPanel
                // only when Upgrade reports success.
                bool result = Upgrade(__0, item);
                if (result) AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel",
                    null, null).Invoke(__instance, new object[] { false });
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class Weight
        {
            [HarmonyPostfix]
            static void Postfix(Player __instance, ref float __result) =>
                __result += Carry(Equipped(__instance));
        }
        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class SkillsBonus
        {
            [HarmonyPostfix]
            static void Postfix(SEMan __instance, Skills.SkillType __0, ref float __1) =>
                __1 += Skill(Equipped(Owner.GetValue(__instance) as Player), __0);
        }
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static class Speed
        {
            [HarmonyPostfix]
            static void Postfix(SEMan __instance, ref float __0)
            {
                var player = Owner.GetValue(__instance) as Player;
                int q = Equipped(player);
                // Quality 1 also covers a null owner, so player is non-null past this return.
                if (q < 2) return;
                // On land, quality 2 and up gives ×1.1. In water there is no change until quality
                // 3, which gives ×1.15.
                __0 *= player.IsSwimming() ? (q >= 3 ? 1.15f : 1f) : 1.1f;
            }
        }
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
        private static class Swim
        {
            [HarmonyPostfix]
            static void Postfix(SEMan __instance, ref float __1)
            {
                // From quality 3, swimming stamina use is cut by 15%.
                if (Equipped(Owner.GetValue(__instance) as Player) >= 3) __1 *= 0.85f;
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.ApplyArmorDamageMods))]
        private static class Resistance
        {
            [HarmonyPostfix]
            static void Postfix(Player __instance, ref HitData.DamageModifiers __0) =>
                __0.Apply(Resists(Equipped(__instance)));
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData),
            typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class Tooltip
        {
            [HarmonyPostfix]
            static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
            {
                // __1 is the quality the tooltip shows, so the text follows the item being viewed
                // rather than the belt being worn.
                if (Enabled && IsBelt(__0))
                    __result += SE_Stats.GetDamageModifiersTooltipString(
                        TooltipResists(__0, __1)) + Description(__1);
            }
        }
    }
}
