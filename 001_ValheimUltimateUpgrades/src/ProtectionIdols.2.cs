using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimUltimateUpgrades
{
    internal static partial class ProtectionIdols
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<ProtectionInterface> Interface;
        internal static bool CombatReady;
        static bool committing;
        static readonly FieldInfo CraftTimer = typeof(InventoryGui).GetField("m_craftTimer", BindingFlags.Instance | BindingFlags.NonPublic);
        internal sealed class UpgradeState { internal Inventory Inventory; internal ItemDrop.ItemData Original; internal string Stamp, StampKey, GrowthStamp, Prefab; internal int X, Y, Variant; }

        internal static void Initialize(ConfigFile config)
        {
            Enabled = config.Bind("Protection idols (Идолы защиты)", "Enabled (Включено)", true, "Enable permanent protection and battle idol effects, and recipes for all eight protection and eight battle idols. All players must use this mod for consistent effects. Restart after changes.\n(Включает постоянные эффекты идолов защиты и сражения, а также рецепты восьми идолов защиты и восьми идолов сражения. Для одинакового действия эффектов мод нужен всем игрокам. После изменения перезапустите игру.)");
            Interface = config.Bind("Protection idols (Идолы защиты)", "Interface (Интерфейс)", ProtectionInterface.Seneal, "Choose the idol interface: 1 — Vanilla, 2 — SeneaL UI. Changes apply immediately and close the protection window. This setting does not enable or disable other UI mods.\n(Выберите интерфейс идолов: 1 — ванильная игра, 2 — SeneaL UI. Изменение действует сразу и закрывает окно защиты. Эта настройка не включает и не отключает другие моды интерфейса.)");
            L10n.Words();
            L10n.PatchSettings();
            EnsureUI();
        }

        internal static void EnsureUI()
        {
            // No UI host is created in batch mode, such as on a dedicated server. The host
            // survives scene loads and is created only once.
            if (!UnityEngine.Application.isBatchMode && !ProtectionIdolUI.Instance)
            {
                UnityEngine.GameObject host = new UnityEngine.GameObject("VUU Protection Idols");
                UnityEngine.Object.DontDestroyOnLoad(host); host.AddComponent<ProtectionIdolUI>();
            }
        }

        internal static bool SupportedStation(CraftingStation station)
        {
            // "(Clone)" is stripped because spawned station instances carry that suffix on the
            // prefab name.
            if (!station) return false; string n = (station.name ?? "").Replace("(Clone)", "").Trim(); return n == "piece_workbench" || n == "forge" || n == "blackforge" || IdolFusion.Station(station);
        }

        internal static string StationRequirement(int tier)
        {
            // Tier indexes the eight idols, 0 to 7; tier 0 is the workbench, 1 to 4 the forge, and
            // 5 to 7 the black forge.
            if (tier < 0 || tier >= 8) return "Invalid idol (Неизвестный идол)";
            string name = tier == 0 ? "Workbench (Верстак)" : tier < 5 ? "Forge (Кузница)" : "Black forge (Чёрная кузница)";
            return name + " · Level (Уровень) " + ProtectionRules.Levels[tier];
        }

        internal static bool CanUseIdol(CraftingStation station, int tier)
        {
            if (!station || tier < 0 || tier >= 8) return false; string n = (station.name ?? "").Replace("(Clone)", "").Trim();
            return n == ProtectionRules.Stations[tier] && station.GetLevel(true) >= ProtectionRules.Levels[tier];
        }

        internal static bool Active => Enabled != null && Enabled.Value;

        internal static bool Armor(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            string kind = item.m_shared.m_itemType.ToString();
            return kind == "Helmet" || kind == "Chest" || kind == "Legs" || kind == "Shoulder";
        }

        internal static bool Eligible(ItemDrop.ItemData item)
        {
            // Only single unstackable items that do not vanish when broken are accepted, because
            // the binding lives in the item's own custom data and must stay with one persistent
            // item.
            if (item == null || item.m_shared == null || item.m_stack != 1 || item.m_shared.m_maxStackSize != 1 || item.m_shared.m_destroyBroken) return false;
            if (Armor(item)) return true;
            string kind = item.m_shared.m_itemType.ToString();
            return kind == "OneHandedWeapon" || kind == "TwoHandedWeapon" || kind == "TwoHandedWeaponLeft" || kind == "Bow" || kind == "Shield";
        }

        internal static bool Bound(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey("local.valheim.ultimateupgrades.protection.v1"); }
        internal static bool AnyBound(ItemDrop.ItemData item) { return Bound(item) || BattleIdols.Bound(item); }
        internal static string Prefab(ItemDrop.ItemData item) { return item == null || !item.m_dropPrefab ? "" : item.m_dropPrefab.name; }

        internal static bool AtForge()
        {
            Player player = Player.m_localPlayer;
            if (!Active || !CombatReady || !player || player.IsDead() || player.IsTeleporting() || !InventoryGui.IsVisible()) return false;
            CraftingStation station = player.GetCurrentCraftingStation();
            // Allows one unit of slack beyond the station's use distance so the window does not
            // flicker shut at the edge of range.
            return SupportedStation(station) && UnityEngine.Vector3.Distance(player.transform.position, station.transform.position) <= station.m_useDistance + 1.0f;
        }
        /// <summary>
        /// The game's craft timer is negative when idle. Any value of zero or more means a craft is
        /// in progress, and a missing field counts as not busy.
        /// </summary>
        internal static bool Busy() { InventoryGui gui = InventoryGui.instance; return gui && CraftTimer != null && (float)CraftTimer.GetValue(gui) >= 0.0f; }

        internal static int Rank(HitData.DamageModifier value)
        {
            switch (value)
            {
                case HitData.DamageModifier.VeryWeak: return -3;
                case HitData.DamageModifier.Weak: return -2;
                case HitData.DamageModifier.SlightlyWeak: return -1;
                case HitData.DamageModifier.Normal: return 0;
                case HitData.DamageModifier.SlightlyResistant: return 1;
                case HitData.DamageModifier.Resistant: return 2;
                case HitData.DamageModifier.VeryResistant: return 3;
                case HitData.DamageModifier.Immune: return 4;
                case HitData.DamageModifier.Ignore: return 5;
                // Values outside the known modifiers rank above Ignore, so an unknown existing
                // modifier can never be improved on.
                default: return int.MaxValue;
            }
        }
        internal static bool Improves(ItemDrop.ItemData item, int tier, int[] choices)
        {
            if (!ProtectionRules.Valid(tier, choices)) return false;
            for (int i = 0; i < choices.Length; i++)
            {
                HitData.DamageType type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), ProtectionRules.Types[choices[i]]);
                // The idol must raise every chosen damage type strictly above what the item
                // already has. One equal or weaker slot rejects the whole binding; for example,
                // Resistant (2) over an existing Resistant (2) fails.
                if (Rank((HitData.DamageModifier)ProtectionRules.Slots[tier][i]) <= Rank(Existing(item, type))) return false;
            }
            return true;
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class PreserveUpgrade
        {
            /// <summary>
            /// Runs very early so the item state is captured before other DoCrafting prefixes
            /// change the inventory. The restore postfix runs last so it sees the final crafted
            /// item.
            /// </summary>
            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
            static void Prefix(InventoryGui __instance, Player __0, out UpgradeState __state)
            { __state = CaptureUpgrade(__instance, __0); }

            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            static void Postfix(UpgradeState __state) { RestoreUpgrade(__state); }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Show")]
        static class ShowUI
        {
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            static void Postfix()
            {
                EnsureUI();
                Player player = Player.m_localPlayer;
                CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
                if (SupportedStation(station)) UnityEngine.Debug.LogWarning("[Valheim Ultimate Upgrades] Protection UI: station=" + station.name + ", enabled=" + Active + ", combat=" + CombatReady + ", available=" + AtForge() + ", host=" + (bool)ProtectionIdolUI.Instance);
            }
        }

        /// <summary>
        /// Recipes are added after every database or scene initialisation, because each of these
        /// can rebuild the recipe list.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class SceneReady { [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] static void Postfix() { Recipes(); } }
        [HarmonyLib.HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DatabaseReady { [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] static void Postfix() { Recipes(); } }
        [HarmonyLib.HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DatabaseCopied { [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] static void Postfix() { Recipes(); } }

        [HarmonyLib.HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
        static class ArmorMods
        {
            [HarmonyLib.HarmonyPostfix]
            static void Postfix(Player __instance, ref HitData.DamageModifiers __0)
            {
                if (!Active) return;
                // Bound modifiers are added on top of the game's armour modifiers for worn armour
                // only; weapons and shields apply theirs through the block rewrite.
                foreach (ItemDrop.ItemData item in __instance.GetInventory().GetEquippedItems())
                    if (Armor(item)) __0.Apply(Added(item));
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class BlockMods
        {
            [HarmonyLib.HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();
                FieldInfo shared = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
                FieldInfo modifiers = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_damageModifiers");
                int changed = 0;
                // Each matched pair of instructions, the m_shared load followed by the
                // m_damageModifiers load, collapses into one call that takes the item already on
                // the stack and returns the modifiers to use, so the stack shape is unchanged.
                // Labels and exception blocks from both removed instructions move onto the call so
                // branches into either still land.
                for (int i = 0; i + 1 < code.Count; i++)
                    if (code[i].LoadsField(shared) && code[i + 1].LoadsField(modifiers))
                    {
                        CodeInstruction replacement = new CodeInstruction(OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(ProtectionIdols), "BlockingModifiers"));
                        replacement.labels.AddRange(code[i].labels); replacement.labels.AddRange(code[i + 1].labels);
                        replacement.blocks.AddRange(code[i].blocks); replacement.blocks.AddRange(code[i + 1].blocks);
                        code[i] = replacement; code.RemoveAt(i + 1); changed++;
                    }
                // Both transpiler passes must succeed before blocking effects are allowed;
                // CombatReady stays false unless exactly two reads were replaced, and AtForge
                // refuses to open the window while it is false.
                CombatReady = changed == 2;
                if (!CombatReady) throw new InvalidOperationException("Protection idol block integration: expected 2 field accesses, found " + changed);
                return code;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(System.Text.StringBuilder) })]
        static class BlockTooltip
        {
            // Reuses the GetTooltip rewrite, which requires exactly one modifier read in the block
            // tooltip as well.
            [HarmonyLib.HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return Tooltip.Transpiler(instructions); }
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class Tooltip
        {
            [HarmonyLib.HarmonyTranspiler]
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();
                FieldInfo shared = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
                FieldInfo modifiers = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_damageModifiers");
                int changed = 0;
                for (int i = 0; i + 1 < code.Count; i++)
                    if (code[i].LoadsField(shared) && code[i + 1].LoadsField(modifiers))
                    {
                        CodeInstruction replacement = new CodeInstruction(OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(ProtectionIdols), "BlockingModifiers"));
                        replacement.labels.AddRange(code[i].labels); replacement.labels.AddRange(code[i + 1].labels);
                        replacement.blocks.AddRange(code[i].blocks); replacement.blocks.AddRange(code[i + 1].blocks);
                        code[i] = replacement; code.RemoveAt(i + 1); changed++;
                    }
                // GetTooltip is expected to read the shared modifiers once. Any other count means
                // the game method changed shape, and patching fails loudly rather than showing
                // wrong numbers.
                if (changed != 1) throw new InvalidOperationException("Protection idol tooltip integration: expected 1 field access, found " + changed);
                return code;
            }

            [HarmonyLib.HarmonyPostfix]
            static void Postfix(ItemDrop.ItemData __0, ref string __result)
            {
                if (!Bound(__0)) return;
                int tier; int[] choices;
                // An unreadable mark is still treated as bound, so rebinding stays blocked instead
                // of overwriting it.
                if (!ProtectionRules.Decode(__0.m_customData["local.valheim.ultimateupgrades.protection.v1"], out tier, out choices))
                { __result += "\n<color=orange>Protection mark unreadable; rebinding blocked. (Метка защиты не прочитана; повторное наложение запрещено.)</color>"; return; }
                __result += "\n\n<color=orange>Permanent protection (Постоянная защита): " + ProtectionRules.Names[tier] + "</color>";
                __result += Armor(__0) ? "\nWhile worn (Пока надето)" : "\nOnly when this item blocks (Только при блокировании этим предметом)";
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
        static class InputGuard
        {
            [HarmonyLib.HarmonyPrefix]
            static bool Prefix(ref bool __result) { if (!ProtectionIdolUI.Open) return true; __result = false; return false; }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        static class CraftGuard { [HarmonyLib.HarmonyPrefix] static bool Prefix() { return !ProtectionIdolUI.Open; } }
    }
}
