/*
 * Checks the shared warehouse, personal rewards and arena loot directly on RunState, without a
 * running game. Deposits and withdrawals are two-step: Prepare records an operation under a
 * caller-chosen id, and Commit applies it. CancelUnapplied drops a prepared operation that has not
 * been applied. Refused, from Runs, asserts that a rule turned a call down. Wiped builds the
 * locked-warehouse case by letting both members die on level 2 and respawn.
 */
using System;
using System.IO;
using System.Linq;
using DreadRifts.Core;
using Xunit;
using static DreadRifts.Tests.Runs;

namespace DreadRifts.Tests
{
    public class WarehouseTests
    {
        /// <summary>
        /// The payload passes every deposit check: base64 data, a fingerprint of 64 lowercase hex
        /// characters, a non-empty prefab and a positive quantity. The deposit test breaks one of
        /// these fields at a time.
        /// </summary>
        private static ItemPayload Item(int quantity = 1)
        {
            return new ItemPayload
            {
                Data = Convert.ToBase64String(new byte[] { 1, 2, 3 }), Fingerprint = new string('a', 64),
                Prefab = "Wood", DisplayName = "Wood", Quantity = quantity
            };
        }

        // A two-member run wiped on level 2, so its warehouse stays locked until level 2 is back.
        private static RunState Wiped(Action<RunState> before)
        {
            var run = InArena(0, 2, 1, 2);
            before(run);
            Fight(run);
            // Both members die and then respawn, and this is what leaves WarehouseLocked set.
            Expedition.RecordDeath(run, 1, 0);
            Expedition.RecordDeath(run, 2, 0);
            Respawn(run, 1);
            Respawn(run, 2);
            Assert.True(run.WarehouseLocked);
            return run;
        }

        [Fact]
        public void DepositIsCheckedPreparedOnceAndStoredOnlyOnCommit()
        {
            var run = InArena(0, 1, 1, 2);
            // Each lambda breaks one field: an empty prefab, an uppercase fingerprint, a zero
            // quantity or data that is not base64. Malformed input throws InvalidDataException
            // instead of being refused as a rule breach.
            var broken = new Action<ItemPayload>[]
            {
                x => x.Prefab = "", x => x.Fingerprint = new string('A', 64), x => x.Quantity = 0, x => x.Data = "%%"
            };
            foreach (var breakIt in broken)
            {
                var item = Item();
                breakIt(item);
                Assert.Throws<InvalidDataException>(() => Warehouse.PrepareDeposit(run, 1, "d", item, 0));
            }
            Refused(() => Warehouse.PrepareDeposit(run, 3, "d", Item(), 0));
            var deposit = Warehouse.PrepareDeposit(run, 1, "d", Item(5), 0);
            // Preparing again under the same id and by the same player returns the first deposit
            // unchanged. The new quantity 7 is ignored, and the 5 from the first call is what gets
            // stored.
            Assert.Same(deposit, Warehouse.PrepareDeposit(run, 1, "d", Item(7), 9));
            Refused(() => Warehouse.PrepareDeposit(run, 2, "d", Item(), 0));
            // Only the player who prepared "d" may commit it, and an unknown id is refused.
            // Nothing reaches the warehouse before a commit.
            Refused(() => Warehouse.Commit(run, 2, "d"));
            Refused(() => Warehouse.Commit(run, 1, "x"));
            Assert.Empty(run.Warehouse);
            Warehouse.Commit(run, 1, "d");
            // A repeated commit does nothing more, so only one entry exists and its quantity is
            // still 5.
            Warehouse.Commit(run, 1, "d");
            Assert.Equal(5, run.Warehouse.Single().Item.Quantity);
            // A committed operation can no longer be cancelled.
            Refused(() => Warehouse.CancelUnapplied(run, 1, "d"));
            // Deposits are refused during combat, and they stay refused after both members
            // disconnect.
            Fight(run);
            Refused(() => Warehouse.PrepareDeposit(run, 1, "e", Item(), 0));
            Expedition.Disconnect(run, 1);
            Expedition.Disconnect(run, 2);
            Refused(() => Warehouse.PrepareDeposit(run, 1, "e", Item(), 0));
        }

        [Fact]
        public void WithdrawalReservesItsEntryUntilCommittedOrCancelled()
        {
            var run = InArena(0, 1, 1, 2);
            Warehouse.PrepareDeposit(run, 1, "d", Item(), 0);
            Warehouse.Commit(run, 1, "d");
            Refused(() => Warehouse.PrepareWithdrawal(run, 1, "w", "missing", 0, ""));
            // The prepared withdrawal reserves entry "d", so player 2 cannot claim it while "w1"
            // is pending.
            Warehouse.PrepareWithdrawal(run, 1, "w1", "d", 0, "");
            Refused(() => Warehouse.PrepareWithdrawal(run, 2, "w2", "d", 0, ""));
            // Cancelling twice, and cancelling an id that was never prepared, both pass without
            // error. After the cancel, "w1" can no longer be committed.
            Warehouse.CancelUnapplied(run, 1, "w1");
            Warehouse.CancelUnapplied(run, 1, "w1");
            Warehouse.CancelUnapplied(run, 1, "unknown");
            Refused(() => Warehouse.Commit(run, 1, "w1"));
            // The cancel freed the entry for player 2. The entry stays in the warehouse until this
            // withdrawal is committed.
            Warehouse.PrepareWithdrawal(run, 2, "w2", "d", 0, "");
            Assert.Single(run.Warehouse);
            Warehouse.Commit(run, 2, "w2");
            Assert.Empty(run.Warehouse);
        }

        [Fact]
        public void LockedWarehouseTakesDepositsButRefusesWithdrawals()
        {
            var run = Wiped(x =>
            {
                Warehouse.PrepareDeposit(x, 1, "d", Item(), 0);
                Warehouse.Commit(x, 1, "d");
            });
            // A locked warehouse refuses every withdrawal but still stores new deposits, which
            // leaves 2 entries.
            Refused(() => Warehouse.PrepareWithdrawal(run, 1, "w", "d", 0, ""));
            Warehouse.PrepareDeposit(run, 1, "d2", Item(), 0);
            Warehouse.Commit(run, 1, "d2");
            Assert.Equal(2, run.Warehouse.Count);
        }

        [Fact]
        public void RewardIsGrantedOncePerStageAttemptAndTakenOnlyByItsOwner()
        {
            PersonalReward reward = null;
            var run = Wiped(x =>
            {
                // The second grant falls in the same stage attempt and is ignored, so the reward
                // keeps the two items of quantities 3 and 6.
                Warehouse.GrantReward(x, 1, new[] { Item(3), Item(6) });
                Warehouse.GrantReward(x, 1, new[] { Item(9) });
                reward = x.Rewards.Single();
            });
            Assert.Equal(2, reward.Items.Count);
            // Player 2 is refused the item of player 1's reward.
            Refused(() => Warehouse.PrepareWithdrawal(run, 2, "w", reward.Items[0].Id, 0, reward.Id));
            // The lock does not hold back personal rewards.
            Warehouse.PrepareWithdrawal(run, 1, "w", reward.Items[0].Id, 0, reward.Id);
            Warehouse.Commit(run, 1, "w");
            // The withdrawal removed the item of quantity 3, and only the item of quantity 6 is
            // left.
            Assert.Equal(6, reward.Items.Single().Item.Quantity);
            // The retry is a new attempt, so its reward is new.
            Warehouse.GrantReward(run, 1, new[] { Item() });
            Assert.Equal(2, run.Rewards.Count);
        }

        [Fact]
        public void ArenaLootIsRecordedOnceAndStoredOnceAfterVictory()
        {
            var run = InArena(0, 1, 1);
            var origin = new Position(1, 2, 3);
            // Recording is keyed by loot id. A second record under "l1" returns false and its
            // quantity 9 is dropped.
            Assert.True(RoundLoot.Record(run, "l1", "r", origin, Item(2)));
            Assert.False(RoundLoot.Record(run, "l1", "r", origin, Item(9)));
            RoundLoot.Record(run, "l2", "r", origin, Item(3));
            // Moving origin after recording leaves the stored loot at X 1, as the last assertion
            // shows.
            origin.X = 50;
            // StoreAfterVictory returns the total quantity it stored: 2 + 3 = 5. The next call
            // stores only the newly recorded 4, and a third call finds nothing and returns 0.
            Assert.Equal(5, RoundLoot.StoreAfterVictory(run));
            RoundLoot.Record(run, "l3", "r", origin, Item(4));
            Assert.Equal(4, RoundLoot.StoreAfterVictory(run));
            Assert.Equal(0, RoundLoot.StoreAfterVictory(run));
            // Warehouse entries keep the loot ids, in the order they were recorded.
            Assert.Equal(new[] { "l1", "l2", "l3" }, run.Warehouse.Select(x => x.Id));
            Assert.Equal(1, run.ArenaLoot[0].Origin.X);
        }
    }
}
