using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static partial class IdolFusion
    {
        /// <summary>
        /// Idols of the tier and family carried, found ones or Blood of the Fallen ones.
        /// </summary>
        internal static int Count(Inventory inv, int tier, bool battle, bool bloodUpgrade = false)
        {
            return inv.GetAllItems().Where(x => ProtectionIdols.Prefab(x) == InputId(tier, battle, bloodUpgrade)).Sum(x => Math.Max(0, x.m_stack));
        }

        /// <summary>
        /// Fuses Required idols of the tier, both families counted in inventory order, into one
        /// Blood of the Fallen idol: of the same tier from found idols, of the next tier from blood
        /// idols. roll() below BattlePercent/100 makes it a battle idol. Nothing is taken unless
        /// either result is loaded and fits; if adding it still fails, the idols are put back.
        /// Example: 2 battle + 1 protection tier-0 found idols, roll 0.5 → a battle blood idol (60%).
        /// </summary>
        internal static bool Combine(int tier, Func<float> roll, out string message, bool bloodUpgrade = false)
        {
            message = "";
            if (!Available()) { message = L10n.Text("Open the Forge of Potential (Откройте Кузницу возможностей)"); return false; }
            Inventory inv = Player.m_localPlayer.GetInventory();
            int required = Required(tier, bloodUpgrade);
            if (required == 0) { message = L10n.Text("Invalid idol (Неизвестный идол)"); return false; }
            if (Total(inv, tier, bloodUpgrade) < required) { message = L10n.Text(bloodUpgrade ? "Not enough idols (Недостаточно идолов)" : "Not enough matching found idols (Недостаточно одинаковых найденных идолов)"); return false; }
            int result = bloodUpgrade ? tier + 1 : tier;
            GameObject protection = ObjectDB.instance.GetItemPrefab(IdolChance.Id(BaseId(result, false), true));
            GameObject battle = ObjectDB.instance.GetItemPrefab(IdolChance.Id(BaseId(result, true), true));
            if (!protection || !battle) { message = L10n.Text("Crafted idol unavailable (Результат объединения ещё не загружен)"); return false; }
            if (!inv.CanAddItem(protection, 1) || !inv.CanAddItem(battle, 1)) { message = L10n.Text("Make room for either result (Освободите место для любого результата)"); return false; }
            var plan = Plan(inv, tier, bloodUpgrade);
            int battles = plan.Where(x => ProtectionIdols.Prefab(x.Key) == InputId(tier, true, bloodUpgrade)).Sum(x => x.Value);
            bool toBattle = roll() * 100f < BattlePercent(required - battles, battles);
            foreach (var part in plan) inv.RemoveItem(part.Key, part.Value);
            if (inv.AddItem(toBattle ? battle : protection, 1) == null)
            {
                foreach (var part in plan) { if (inv.ContainsItem(part.Key)) part.Key.m_stack += part.Value; else { part.Key.m_stack = part.Value; inv.AddItem(part.Key); } }
                message = L10n.Text("Fusion cancelled; idols restored (Объединение отменено, идолы сохранены)");
                return false;
            }
            message = L10n.Text((toBattle ? "Battle idol (Идол сражения)" : "Protection idol (Идол защиты)") + " — Blood of the Fallen (Кровь Падшего)") + ": " + L10n.Text(ProtectionRules.Names[result]);
            return true;
        }
    }
}
