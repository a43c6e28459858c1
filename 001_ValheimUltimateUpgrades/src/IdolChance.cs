/*
 * Idols come in tiers 0–7, in protection and battle families, each with a found prefab and a
 * suffixed blood variant. Register sets the found idol's success odds and builds a hidden, cached
 * blood clone that always succeeds. It adds that clone to ObjectDB and ZNetScene so lookups by
 * name find it. Commit consumes one idol, then either stores the key/stamp on the target or
 * destroys the target, and finally plays the upgrader station's effects.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class IdolChance
    {
        internal const string Suffix = "_VUU_FallenBlood";
        /// <summary>
        /// Clones are cached by id across Register calls; an entry whose object was destroyed is
        /// rebuilt.
        /// </summary>
        private static readonly Dictionary<string, GameObject> crafted = new Dictionary<string, GameObject>();
        /// <summary>
        /// An inactive, persistent parent keeps the clones inactive and alive across scene loads.
        /// </summary>
        private static GameObject root;

        internal static string Id(string original, bool blood) { return blood ? original + Suffix : original; }
        internal static bool IsBlood(ItemDrop.ItemData item) { return ProtectionIdols.Prefab(item).EndsWith(Suffix, System.StringComparison.Ordinal); }
        /// <summary>
        /// Checks 32 names: 8 tiers × 2 families × found or blood.
        /// </summary>
        internal static bool IsIdol(ItemDrop.ItemData item)
        {
            var prefab = ProtectionIdols.Prefab(item);
            for (var i = 0; i < 8; i++)
                if (prefab == ProtectionRules.Idol(i) || prefab == BattleIdols.Idol(i) || prefab == Id(ProtectionRules.Idol(i), true) || prefab == Id(BattleIdols.Idol(i), true)) return true;
            return false;
        }
        /// <summary>
        /// Example: "Upgrader3Weapon" plus the suffix gives 3; an unknown id gives -1.
        /// </summary>
        internal static int Tier(string id)
        {
            for (var i = 0; i < 8; i++)
                if (id == ProtectionRules.Idol(i) || id == BattleIdols.Idol(i) || id == Id(ProtectionRules.Idol(i), true) || id == Id(BattleIdols.Idol(i), true)) return i;
            return -1;
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class OriginTooltip
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, ref string __result)
            {
                if (IsIdol(__0)) __result += "\n\n" + Risk(IsBlood(__0), Tier(ProtectionIdols.Prefab(__0)));
            }
        }
        /// <summary>
        /// Tier 0 gives 90 and tier 7 gives 20; out-of-range tiers give 0.
        /// </summary>
        internal static int Percent(int tier) { return tier < 0 || tier >= 8 ? 0 : 90 - tier * 10; }
        /// <summary>
        /// Blood idols succeed for any valid tier. For found idols, tier 2 (70%) succeeds on roll
        /// 0.69 and fails on roll 0.70.
        /// </summary>
        internal static bool Succeeds(bool blood, int tier, float roll) { return tier >= 0 && tier < 8 && (blood || roll < Percent(tier) / 100f); }
        internal static string Risk(bool blood, int tier)
        {
            if (blood) return L10n.Choose("Blood of the Fallen: 100% success.", "Кровь Падшего: успех 100%.");
            return L10n.Choose("Found idol: " + Percent(tier) + "% success / " + (100 - Percent(tier)) + "% destruction.", "Найденный идол: успех " + Percent(tier) + "%; уничтожение предмета и идола " + (100 - Percent(tier)) + "%.");
        }
        /// <summary>
        /// Expects ObjectDB.instance to exist, since its item list is used without a check.
        /// </summary>
        internal static GameObject Register(GameObject original)
        {
            if (!original) return null;
            // The original found idol gets its tier's chance, for example tier 1 → 0.8.
            original.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = Percent(Tier(original.name)) / 100f;
            original.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 1f;
            var id = Id(original.name, true);
            GameObject prefab;
            if (!crafted.TryGetValue(id, out prefab) || !prefab)
            {
                if (!root)
                {
                    root = new GameObject("VUU crafted idol prefabs");
                    root.SetActive(false);
                    Object.DontDestroyOnLoad(root);
                }
                prefab = Object.Instantiate(original, root.transform, false);
                prefab.name = id;
                var drop = prefab.GetComponent<ItemDrop>();
                var source = original.GetComponent<ItemDrop>();
                drop.m_itemData = source.m_itemData.Clone();
                // MemberwiseClone makes a shallow copy of the shared data, so the renaming and
                // chance changes below do not touch the found idol's shared data.
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(source.m_itemData.m_shared, null);
                drop.m_itemData.m_shared.m_name = drop.m_itemData.m_shared.m_name + " — $vuu_fallenblood";
                drop.m_itemData.m_shared.m_upgradeChance = 1f;
                drop.m_itemData.m_shared.m_breakChance = 0f;
                // Points the drop prefab at the clone, so items dropped from it spawn the blood
                // variant.
                drop.m_itemData.m_dropPrefab = prefab;
                crafted[id] = prefab;
            }
            var db = ObjectDB.instance;
            // Registered only once; UpdateRegisters rebuilds ObjectDB's lookups so that
            // GetItemPrefab can find the new id.
            if (!db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            var scene = ZNetScene.instance;
            if (scene)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                var names = (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                // ZNetScene's named lookup is keyed by the stable hash of the prefab name.
                names[id.GetStableHashCode()] = prefab;
            }
            return prefab;
        }
        internal static bool Attempt(Player player, ItemDrop.ItemData target, ItemDrop.ItemData idol, string key, string stamp, out string message)
        {
            // Blood idols pass roll 0, which Succeeds ignores; found idols roll Random.value.
            return Commit(player, target, idol, key, stamp, IsBlood(idol) ? 0f : UnityEngine.Random.value, out message);
        }
        internal static bool Commit(Player player, ItemDrop.ItemData target, ItemDrop.ItemData idol, string key, string stamp, float roll, out string message)
        {
            message = "";
            var inventory = player.GetInventory();
            // Fails with an empty message if the idol is not an idol, either item is not carried,
            // or the target already carries a mark.
            if (!IsIdol(idol) || !inventory.GetAllItems().Contains(target) || !inventory.GetAllItems().Contains(idol) || idol.m_stack < 1 || ProtectionIdols.AnyBound(target)) return false;
            var success = Succeeds(IsBlood(idol), Tier(ProtectionIdols.Prefab(idol)), roll);
            // The idol is consumed before the outcome is applied, whether the roll succeeds or
            // fails.
            if (!inventory.RemoveItem(idol, 1)) { message = "Could not consume idol (Не удалось использовать идол)"; return false; }
            if (success)
            {
                if (target.m_customData == null) target.m_customData = new Dictionary<string, string>();
                // Dictionary.Add throws if the key is already present.
                target.m_customData.Add(key, stamp);
            }
            else
            {
                // Unequips first so the target is not removed while still worn.
                player.UnequipItem(target, false);
                if (!inventory.RemoveItem(target, 1)) { message = "Could not remove item (Не удалось удалить предмет)"; return false; }
                message = "FAILED: item and idol destroyed. No refund.\n(НЕУДАЧА: предмет и идол уничтожены без возврата.)";
            }
            // Reached only after the outcome is applied; the early returns play no effects.
            Play(player, success);
            return success;
        }
        internal static void Play(Player player, bool success)
        {
            try
            {
                var scene = ZNetScene.instance;
                if (!scene) return;
                // Borrows the done and fail effects of the first prefab whose CraftingStation is
                // an upgrader.
                var station = scene.m_prefabs.Where(x => x).Select(x => x.GetComponent<CraftingStation>()).FirstOrDefault(x => x && x.m_upgrader);
                if (!station)
                {
                    Debug.LogWarning("[Valheim Ultimate Upgrades] Forge of Potential effects unavailable");
                    return;
                }
                var effects = success ? station.m_craftItemDoneEffects : station.m_craftItemDoneFailEffects;
                effects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            catch (System.Exception error) { Debug.LogWarning("[Valheim Ultimate Upgrades] Idol effect: " + error.Message); }
        }
    }
}
