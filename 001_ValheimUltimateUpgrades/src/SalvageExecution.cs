/*
 * Dismantles an item into materials at its crafting station and tracks the materials that have
 * been paid into items. Execute builds every material stack first, snapshots the inventory,
 * removes the target and adds the materials. Any failure after the snapshot destroys spawned drops
 * and rebuilds the inventory from the snapshot. While a crafting State is active, SalvageCrafting
 * snapshots each inventory's item counts just before its first removal, and a finalizer clears
 * that State when crafting ends. SalvageLedger stores paid materials by prefab name in a versioned
 * text form and splits each amount into guaranteed and recoverable halves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    // Dismantles an item at its station into materials, restoring the inventory if anything fails.
    static class SalvageExecution
    {
        /// <summary>
        /// Blocks re-entry while a dismantle is in progress.
        /// </summary>
        static bool running;
        /// <summary>
        /// One inventory entry's stack size and grid position at the time of the snapshot.
        /// </summary>
        sealed class Saved { internal ItemDrop.ItemData Item; internal int Stack; internal Vector2i Position; }

        internal static bool Execute(Player player, ItemDrop.ItemData target)
        {
            // Only the local, living, non-teleporting player can dismantle.
            if (running || !StationLimits.Active || !player || player != Player.m_localPlayer ||
                player.IsDead() || player.IsTeleporting()) return false;
            Inventory inventory = player.GetInventory();
            if (target == null || !inventory.ContainsItem(target) || SalvageSystem.InUse(player, target) ||
                !SalvageSystem.AtItemStation(player, target) || !SalvageSystem.Can(target)) return false;
            // Require the player to stand within reach of the current crafting station.
            CraftingStation station = player.GetCurrentCraftingStation();
            // The player may be up to one unit beyond the station's use distance; with a use
            // distance of 3, that is 4.
            if (!station || Vector3.Distance(player.transform.position, station.transform.position) > station.m_useDistance + 1f) return false;
            running = true;
            var originals = new List<Saved>();
            bool removed = false;
            bool committed = false;
            var overflow = new List<ItemDrop>();
            try
            {
                // Build the complete set of materials before mutating anything, including its prefab for a world-drop fallback.
                var items = new List<ItemDrop.ItemData>();
                foreach (SalvageSystem.Row row in SalvageSystem.Rows(target))
                {
                    // Extras are all granted when the chance is at least 1, none when it is 0 or
                    // less, and otherwise rolled one by one. For example, base 4 with 2 extras at
                    // 0.5 yields 4 to 6.
                    int amount = row.Base;
                    float chance = SalvageSystem.Chance(SalvageSystem.Id(row.Item.m_itemData));
                    if (chance >= 1f) amount += row.Extra;
                    else if (chance > 0f) for (int i = 0; i < row.Extra; i++) if (UnityEngine.Random.value < chance) amount++;
                    // Amounts are split into stacks of at most the item's stack size, treated as
                    // at least 1. For example, 130 with a cap of 50 gives 50, 50 and 30.
                    int cap = Math.Max(1, row.Item.m_itemData.m_shared.m_maxStackSize);
                    while (amount > 0)
                    {
                        ItemDrop.ItemData piece = row.Item.m_itemData.Clone();
                        piece.m_stack = Math.Min(cap, amount);
                        // Each piece keeps its source prefab so it can be spawned as a world drop
                        // if it does not fit.
                        piece.m_dropPrefab = row.Item.gameObject;
                        piece.m_equipped = false;
                        items.Add(piece);
                        amount -= piece.m_stack;
                    }
                }
                // Nothing has been changed yet, so an empty result exits without any restore.
                if (items.Count == 0) return false;
                // Marking removed right after the snapshot makes the finally block restore it on
                // any later failure, including a refused removal.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) originals.Add(new Saved { Item = item, Stack = item.m_stack, Position = item.m_gridPos });
                removed = true;
                if (!inventory.RemoveItem(target)) return false;
                foreach (ItemDrop.ItemData item in items)
                    // AddItem can refuse overflow; drop what does not fit instead of discarding it.
                    if (!inventory.AddItem(item) && item.m_stack > 0)
                    {
                        ItemDrop dropped = ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                        // A failed drop aborts the whole dismantle, and drops made earlier are
                        // cleaned up below.
                        if (!dropped) throw new InvalidOperationException("Could not drop overflow materials");
                        overflow.Add(dropped);
                    }
                committed = true;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[VUU] Dismantling cancelled: " + error.Message);
            }
            finally
            {
                if (removed && !committed)
                {
                    // Overflow drops from a failed attempt are destroyed through the network scene
                    // when there is one, so the materials are not duplicated.
                    foreach (ItemDrop drop in overflow)
                        if (drop)
                        {
                            if (ZNetScene.instance) ZNetScene.instance.Destroy(drop.gameObject);
                            else UnityEngine.Object.Destroy(drop.gameObject);
                        }
                    // The list returned by GetAllItems is cleared and refilled with the snapshot's
                    // items, stacks and positions. A changed notification is then sent through
                    // reflection.
                    List<ItemDrop.ItemData> list = inventory.GetAllItems();
                    list.Clear();
                    foreach (Saved saved in originals)
                    {
                        saved.Item.m_stack = saved.Stack;
                        saved.Item.m_gridPos = saved.Position;
                        list.Add(saved.Item);
                    }
                    AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory, new object[] { false, false });
                }
                running = false;
            }
            // Notification happens only after the running flag is cleared.
            if (committed) SalvageSystem.NotifySalvaged(player, target);
            return committed;
        }
    }

    static class SalvageCrafting
    {
        // Observe every inventory that a RemoveItem or RemoveItemByName call touches.
        [HarmonyPatch]
        static class Removals
        {
            /// <summary>
            /// Covers every overload of both removal methods, public or not.
            /// </summary>
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var list = new List<System.Reflection.MethodBase>();
                foreach (System.Reflection.MethodInfo method in typeof(Inventory).GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic))
                    if (method.Name == "RemoveItem" || method.Name == "RemoveItemByName") list.Add(method);
                return list;
            }
            static void Prefix(Inventory __instance) => Observe(__instance);
        }

        [ThreadStatic] static State active;

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class Craft
        {
            /// <summary>
            /// Opens the State of this craft: the recipe, the item being upgraded (none for a new
            /// item) with its ledger and quality, and the crafter's bag.
            /// </summary>
            static void Prefix(InventoryGui __instance, Player __0)
            {
                active = null;
                if (!StationLimits.Active || !__0) return;
                var old = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem").GetValue(__instance) as ItemDrop.ItemData;
                try { active = new State { Old = old, Recipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").GetValue(__instance) as Recipe, Bag = __0.GetInventory(), Before = old == null ? new SalvageLedger() : SalvageSystem.Investment(old), Quality = old == null ? 0 : old.m_quality }; }
                catch (Exception error) { Debug.LogWarning("[VUU] Crafting investment not tracked: " + error.Message); }
            }
            /// <summary>
            /// Adds what the craft took from each observed inventory, other than the item's own
            /// kind, to the ledger of the unstackable item it made or raised one quality.
            /// </summary>
            static void Postfix()
            {
                State state = active;
                if (state == null || !state.Recipe || !state.Recipe.m_item) return;
                ItemDrop.ItemData made = state.Old != null && state.Bag.ContainsItem(state.Old) ? (state.Old.m_quality > state.Quality ? state.Old : null)
                    : state.Bag.GetAllItems().LastOrDefault(x => x.m_shared.m_name == state.Recipe.m_item.m_itemData.m_shared.m_name && x.m_quality == state.Quality + 1);
                if (made == null || made.m_shared.m_maxStackSize != 1) return;
                var spent = new SalvageLedger();
                foreach (var counted in state.Inventories)
                {
                    var after = SalvageTracking.Counts(counted.Key);
                    foreach (var before in counted.Value) { after.TryGetValue(before.Key, out long now); if (before.Value > now && before.Key != SalvageSystem.Id(made)) spent.Add(before.Key, before.Value - now); }
                }
                if (spent.Paid.Count > 0) made.m_customData[SalvageLedger.Key] = SalvageLedger.Commit(state.Before, true, spent.Paid).Encode();
            }
            /// <summary>
            /// Runs even when crafting throws: it clears the active State and passes the original
            /// exception on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception)
                { active = null; return __exception; }
        }

        // Snapshot each inventory's counts once, before its first removal.
        static void Observe(Inventory inv)
        {
            // Only the first removal from an inventory is snapshotted, so the counts are from
            // before crafting touched it.
            if (active != null && inv != null && !active.Inventories.ContainsKey(inv))
                active.Inventories[inv] = SalvageTracking.Counts(inv);
        }

        internal sealed class State
        {
            internal ItemDrop.ItemData Old;
            internal Recipe Recipe;
            internal Inventory Bag;
            internal SalvageLedger Before;
            internal int Quality;
            /// <summary>
            /// Item counts by name for each inventory, taken before its first removal during the
            /// active craft.
            /// </summary>
            internal Dictionary<Inventory, Dictionary<string, long>> Inventories =
                new Dictionary<Inventory, Dictionary<string, long>>();
        }
    }

    // Materials paid into an item, by prefab name, with a compact text encoding.
    internal sealed class SalvageLedger
    {
        internal const string Key = "local.valheim.ultimateupgrades.investment.v1";
        /// <summary>
        /// Sorted with ordinal comparison, so Encode always writes the same text for the same
        /// contents.
        /// </summary>
        internal readonly SortedDictionary<string, long> Paid =
            new SortedDictionary<string, long>(StringComparer.Ordinal);
        internal void Add(string prefab, long amount)
        {
            // Empty names and non-positive amounts are ignored; the sum is checked and throws on
            // overflow.
            if (string.IsNullOrEmpty(prefab) || amount <= 0) return;
            Paid.TryGetValue(prefab, out long old); Paid[prefab] = checked(old + amount);
        }
        internal SalvageLedger Clone() { var l = new SalvageLedger(); foreach (var p in Paid) l.Add(p.Key, p.Value); return l; }
        internal string Encode()
        {
            // Format: the line "1", then one line per entry with the base64 of the UTF-8 name, a
            // colon and the amount.
            var sb = new System.Text.StringBuilder("1");
            foreach (var p in Paid) sb.Append('\n').Append(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p.Key))).Append(':').Append(p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        internal static bool TryDecode(string raw, out SalvageLedger result)
        {
            result = null; if (string.IsNullOrEmpty(raw)) return false;
            string[] lines = raw.Split(new[] { '\n' });
            // Rejects other versions and more than 4096 entries.
            if (lines[0] != "1" || lines.Length > 4097) return false;
            var l = new SalvageLedger();
            try
            {
                for (int i = 1; i < lines.Length; i++)
                {
                    // Base64 never contains a colon, so the last colon separates name and amount.
                    int split = lines[i].LastIndexOf(':'); if (split < 1) return false;
                    string name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[i].Substring(0, split)));
                    // Rejects empty names, names over 256 characters, duplicate names and amounts
                    // that are not positive. With NumberStyles.None, signs and whitespace also
                    // fail. Bad base64 ends in the FormatException catch.
                    if (name.Length == 0 || name.Length > 256 || l.Paid.ContainsKey(name) ||
                        !long.TryParse(lines[i].Substring(split + 1), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out long amount) || amount <= 0) return false;
                    l.Add(name, amount);
                }
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
            result = l; return true;
        }
        /// <summary>
        /// Guaranteed is the larger half. For example, paid 5 gives 3 guaranteed and 2 recoverable,
        /// and paid 0 or less gives 0 for both.
        /// </summary>
        internal static long Guaranteed(long paid) => paid <= 0 ? 0 : paid / 2 + paid % 2;
        internal static long Recoverable(long paid) => Math.Max(0, paid) - Guaranteed(paid);
        internal static SalvageLedger Commit(SalvageLedger original, bool committed,
            IDictionary<string, long> spent)
        {
            // Always returns a copy, so the original ledger is never changed; spent amounts are
            // only added when committed.
            SalvageLedger l = original.Clone();
            if (!committed) return l;
            // Every consumed contribution folds into the result.
            foreach (var p in spent) l.Add(p.Key, p.Value);
            return l;
        }
    }
}
