/*
 * Provides item primitives: a registry where other code adds extra inventories, exact-slot
 * insertion, conversion of one item stack to a checksummed Base64 payload and back, empty-slot
 * search and durability repair. During AddItem, InsertExact sets a thread-static marker so the
 * FindFreeStackItem patch reports no stack to merge with, which keeps the item in the requested
 * slot. Encode and Decode both pass through a temporary 1x1 inventory's native save format. A
 * SHA-256 hex digest guards the bytes, and the prefab and quantity are checked again after
 * loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime
{
    /// <summary>Compatibility boundary for inventory additions by other mods.</summary>
    public static class InventoryCompatibility
    {
        /// <summary>
        /// Providers are kept in registration order and queried afresh on each GetInventories call.
        /// </summary>
        private static readonly List<Func<Player, IEnumerable<Inventory>>> providers = new();

        /// <summary>Register extended backpacks, auxiliary inventories, or storage UI.</summary>
        public static void Register(Func<Player, IEnumerable<Inventory>> provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            // Registering the same delegate again is ignored.
            if (!providers.Contains(provider)) providers.Add(provider);
        }

        public static Inventory[] GetInventories(Player player)
        {
            if (!player) throw new ArgumentNullException(nameof(player));
            // The player's own inventory is always the first entry.
            var result = new List<Inventory> { player.GetInventory() };
            foreach (var provider in providers)
            {
                var inventories = provider(player);
                // A provider may return null or include null entries; both are skipped.
                if (inventories != null) result.AddRange(inventories.Where(x => x != null));
            }
            // Distinct drops repeated entries, so an inventory returned by several providers is
            // handled once.
            return result.Distinct().ToArray();
        }
    }

    /// <summary>UI-free, compatibility-safe native item primitives.</summary>
    internal static class NativeItems
    {
        /// <summary>
        /// Non-null only while InsertExact is inside AddItem; the FindFreeStackItem patch compares
        /// against it.
        /// </summary>
        [ThreadStatic] private static Inventory exactInsert;

        public static bool InsertExact(Inventory inventory, ItemDrop.ItemData item, Vector2i position)
        {
            // Rejects nested use, positions outside the grid and occupied slots before touching
            // the inventory.
            if (exactInsert != null || position.x < 0 || position.y < 0 ||
                position.x >= inventory.GetWidth() || position.y >= inventory.GetHeight() ||
                inventory.GetItemAt(position.x, position.y) != null) return false;
            // The finally block clears the marker even if AddItem throws, so later inserts merge
            // stacks normally again.
            try { exactInsert = inventory; return inventory.AddItem(item, position); }
            finally { exactInsert = null; }
        }
        public static ItemPayload Encode(ItemDrop.ItemData original)
        {
            if (original == null || !original.m_dropPrefab || original.m_stack <= 0)
                throw new InvalidOperationException("Item prefab is unavailable.");
            var single = original.Clone();
            // Slot and equipped state are cleared on the clone so the payload carries neither.
            single.m_gridPos = new Vector2i(0, 0);
            single.m_equipped = false;
            // A 1x1 inventory holds exactly one stack, so the saved package describes only this
            // item.
            var temporary = new Inventory("DreadRifts item transfer", null, 1, 1);
            if (!temporary.AddItem(single)) throw new InvalidOperationException("Item cannot be serialized as a native stack.");
            var package = new ZPackage();
            temporary.Save(package);
            var bytes = package.GetArray();
            return new ItemPayload
            {
                Data = Convert.ToBase64String(bytes),
                Fingerprint = Digest(bytes),
                Prefab = original.m_dropPrefab.name,
                DisplayName = original.m_shared.m_name,
                Quantity = original.m_stack
            };
        }

        public static ItemDrop.ItemData Decode(ItemPayload payload)
        {
            // Bytes are decoded and their digest compared before any native parsing happens.
            payload.Validate();
            var bytes = Convert.FromBase64String(payload.Data);
            if (Digest(bytes) != payload.Fingerprint) throw new InvalidDataException("Item transfer checksum mismatch.");
            var prefab = ObjectDB.instance.GetItemPrefab(payload.Prefab);
            // The prefab must exist locally and carry ItemDrop; otherwise the data could not be
            // restored as an item.
            if (!prefab || !prefab.GetComponent<ItemDrop>()) throw new InvalidOperationException("The mod providing this item is not currently loaded.");
            var temporary = new Inventory("DreadRifts item restore", null, 1, 1);
            temporary.Load(new ZPackage(bytes));
            // Loaded data must hold exactly one stack, matching what Encode writes.
            if (temporary.NrOfItems() != 1) throw new InvalidDataException("A transfer must contain one item stack.");
            var item = temporary.GetAllItems()[0];
            // The restored stack must match the payload's prefab name and quantity, and its size
            // must be between 1 and the item's maximum stack size.
            if (!item.m_dropPrefab || item.m_dropPrefab.name != payload.Prefab || item.m_stack != payload.Quantity ||
                item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize)
                throw new InvalidDataException("Item transfer metadata does not match its contents.");
            return item;
        }

        public static bool FindEmptySlot(Inventory inventory, out Vector2i position)
        {
            // Scans row by row and returns the first empty cell: in a 2-wide inventory with (0,0)
            // and (1,0) filled, it returns (0,1). A full inventory yields (-1,-1) and false.
            for (var y = 0; y < inventory.GetHeight(); y++)
                for (var x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        position = new Vector2i(x, y);
                        return true;
                    }
            position = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>Restores durability through native inventory APIs without UI animation.</summary>
        public static int RepairDurability(Player player)
        {
            var count = 0;
            foreach (var inventory in InventoryCompatibility.GetInventories(player))
            {
                var changed = false;
                // Iterates over a copied array rather than the live item list.
                foreach (var item in inventory.GetAllItems().ToArray())
                {
                    if (!item.m_shared.m_useDurability) continue;
                    var max = item.GetMaxDurability();
                    // Skips items whose maximum is NaN or infinite, and items already at or above
                    // it; the count totals repaired items across all inventories.
                    if (float.IsNaN(max) || float.IsInfinity(max) || max <= item.m_durability) continue;
                    item.m_durability = max;
                    count++;
                    changed = true;
                }
                // Changed is called once per inventory that had at least one repair, not once per
                // item.
                if (changed)
                    // Inventory.Changed is the native, slot-preserving save/network notification.
                    // Use it directly; Player.IncreaseEquipedItemDurability also runs movement/HUD.
                    AccessTools.Method(typeof(Inventory), "Changed")
                        .Invoke(inventory, new object[] { false, false });
            }
            return count;
        }

        private static string Digest(byte[] bytes)
        {
            using var sha = SHA256.Create();
            // Produces 64 lowercase hex characters with no separators; Decode compares payload
            // fingerprints against this exact form.
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Keeps native equality and slot placement independent of UI sort order.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
        private static class PreserveStackProperties
        {
            /// <summary>
            /// Runs first and skips the original during an exact insert, so AddItem finds no stack
            /// to merge into.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData __result)
            {
                if (!ReferenceEquals(__instance, exactInsert)) return true;
                __result = null;
                return false;
            }
            /// <summary>
            /// Runs last and clears the result again in case another patch's postfix supplied one.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref ItemDrop.ItemData __result)
            {
                if (ReferenceEquals(__instance, exactInsert)) __result = null;
            }
        }
    }
}
