using System.Collections.Generic;
using System.Linq;

namespace DreadRifts.Core
{
    /// <summary>
    /// The expedition's shared store and personal rewards. Items move in two phases: the server
    /// prepares a transfer, the client moves the item and saves the character, then commits. Every
    /// rule breach throws InvalidOperationException through Expedition.Require.
    /// </summary>
    public static class Warehouse
    {
        /// <summary>
        /// Grants once per Expedition.RewardId: a second grant for the same stage and attempt adds
        /// nothing and leaves the items unread.
        /// </summary>
        public static void GrantReward(RunState run, long playerId, IEnumerable<ItemPayload> items)
        {
            var id = Expedition.RewardId(run, playerId);
            if (run.Rewards.Any(x => x.Id == id)) return;
            var reward = new PersonalReward { Id = id, PlayerId = playerId };
            foreach (var item in items)
                reward.Items.Add(new BankEntry { Id = id + ":" + reward.Items.Count, Item = item });
            run.Rewards.Add(reward);
        }

        /// <summary>
        /// Deposits are allowed while the warehouse is locked. The client resends an active stack
        /// until its move is done, so a known id returns its transfer unchanged.
        /// </summary>
        public static Transfer PrepareDeposit(RunState run, long playerId, string id, ItemPayload item, long nowMs)
        {
            item.Validate();
            Expedition.RequireWarehouseAccess(run, playerId, false);
            var existing = Find(run, playerId, id);
            if (existing != null) return existing;
            var transfer = new Transfer
            {
                Id = id, PlayerId = playerId, Kind = TransferKind.Place, Phase = TransferPhase.Prepared,
                Item = item, PreparedAtMs = nowMs
            };
            run.Transfers.Add(transfer);
            return transfer;
        }

        /// <summary>
        /// An empty rewardId takes from the shared store, which a locked warehouse refuses;
        /// otherwise it takes from the player's own reward, which the lock never blocks. The entry
        /// stays in place, reserved, until the commit.
        /// </summary>
        public static Transfer PrepareWithdrawal(RunState run, long playerId, string id, string entryId, long nowMs, string rewardId)
        {
            Expedition.RequireWarehouseAccess(run, playerId, rewardId.Length == 0);
            var existing = Find(run, playerId, id);
            if (existing != null) return existing;
            var entry = Entries(run, playerId, rewardId).FirstOrDefault(x => x.Id == entryId);
            Expedition.Require(entry != null, "This item is no longer in the warehouse.");
            Expedition.Require(entry.ReservedBy.Length == 0, "This item is already being moved.");
            entry.ReservedBy = id;
            var transfer = new Transfer
            {
                Id = id, PlayerId = playerId, Kind = TransferKind.Take, Phase = TransferPhase.Prepared,
                Item = entry.Item, EntryId = entryId, RewardId = rewardId, PreparedAtMs = nowMs
            };
            run.Transfers.Add(transfer);
            return transfer;
        }

        /// <summary>
        /// Needs no warehouse access: the client commits only after the item has moved. A repeated
        /// commit changes nothing.
        /// </summary>
        public static Transfer Commit(RunState run, long playerId, string id)
        {
            var transfer = Find(run, playerId, id);
            Expedition.Require(transfer != null, "Unknown item transfer.");
            if (transfer.Phase == TransferPhase.Committed) return transfer;
            Expedition.Require(transfer.Phase == TransferPhase.Prepared, "This item transfer was cancelled.");
            if (transfer.Kind == TransferKind.Place)
                run.Warehouse.Add(new BankEntry { Id = transfer.Id, Item = transfer.Item });
            else
            {
                var entries = Entries(run, playerId, transfer.RewardId);
                var entry = entries.FirstOrDefault(x => x.Id == transfer.EntryId && x.ReservedBy == transfer.Id);
                Expedition.Require(entry != null, "The reserved item is missing.");
                entries.Remove(entry);
            }
            transfer.Phase = TransferPhase.Committed;
            return transfer;
        }

        /// <summary>
        /// An unknown id is left to the caller, and a cancelled transfer stays cancelled.
        /// </summary>
        public static void CancelUnapplied(RunState run, long playerId, string id)
        {
            var transfer = Find(run, playerId, id);
            if (transfer == null || transfer.Phase == TransferPhase.Cancelled) return;
            Expedition.Require(transfer.Phase == TransferPhase.Prepared, "The item has already moved.");
            if (transfer.Kind == TransferKind.Take)
                foreach (var entry in Entries(run, playerId, transfer.RewardId).Where(x => x.ReservedBy == transfer.Id))
                    entry.ReservedBy = "";
            transfer.Phase = TransferPhase.Cancelled;
        }

        /// <summary>
        /// The transfer with this id, or null. An id that belongs to another player is refused.
        /// </summary>
        private static Transfer Find(RunState run, long playerId, string id)
        {
            var transfer = run.Transfers.FirstOrDefault(x => x.Id == id);
            Expedition.Require(transfer == null || transfer.PlayerId == playerId, "This item transfer belongs to another character.");
            return transfer;
        }

        private static List<BankEntry> Entries(RunState run, long playerId, string rewardId)
        {
            if (rewardId.Length == 0) return run.Warehouse;
            var reward = run.Rewards.FirstOrDefault(x => x.Id == rewardId && x.PlayerId == playerId);
            Expedition.Require(reward != null, "Unknown reward.");
            return reward.Items;
        }
    }

    /// <summary>
    /// Drops captured in the arena during a level, stored once the level is won.
    /// </summary>
    public static class RoundLoot
    {
        /// <summary>
        /// Records each id once and says whether it was new.
        /// </summary>
        public static bool Record(RunState run, string id, string round, Position origin, ItemPayload payload)
        {
            if (run.ArenaLoot.Any(x => x.Id == id)) return false;
            run.ArenaLoot.Add(new ArenaLootEntry { Id = id, Round = round, Origin = origin.Copy(), Item = payload });
            return true;
        }

        /// <summary>
        /// Moves every entry not yet stored into the shared store and returns the units moved.
        /// </summary>
        public static int StoreAfterVictory(RunState run)
        {
            var units = 0;
            foreach (var entry in run.ArenaLoot.Where(x => !x.Stored))
            {
                run.Warehouse.Add(new BankEntry { Id = entry.Id, Item = entry.Item });
                entry.Stored = true;
                units += entry.Item.Quantity;
            }
            return units;
        }
    }
}
