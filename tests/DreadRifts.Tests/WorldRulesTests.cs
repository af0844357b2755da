/*
 * Exercises the rules for gates, guardians, keys, run recovery, the party circle and arena sites
 * directly on state objects, without a game. Every rule call takes the current time in
 * milliseconds as an argument, so timing is set exactly. Near and At build the position reports
 * that the rules read, and Refused asserts a rejection. PartyCircle holds state between calls:
 * Update is fed successive presence snapshots with rising times, and its countdown end is mirrored
 * into run.CircleEndsAtMs.
 */
using System.Linq;
using DreadRifts.Core;
using Xunit;
using static DreadRifts.Tests.Runs;

namespace DreadRifts.Tests
{
    public class WorldRulesTests
    {
        private static NearbyCharacter Near(long player, float x, float z, bool connected = true)
        {
            return new NearbyCharacter { PlayerId = player, Connected = connected, Position = new Position(x, 0, z) };
        }

        /// <summary>
        /// At places a player on the z axis at x 0. With the ready circle centred at z 10, z 10 and
        /// z 13 count as inside and z 20 as outside.
        /// </summary>
        private static CirclePresence At(long player, float z, bool eligible = true)
        {
            return new CirclePresence { PlayerId = player, Position = new Position(0, 0, z), Eligible = eligible };
        }

        [Fact]
        public void GuardianIsReservedOnlyWhenNoneLivesAndBoundToOneObject()
        {
            var world = new WorldState();
            // A blank id is refused. Registering an existing id again returns the same gate and
            // does not move it, so X stays 1.
            Refused(() => Gates.Register(world, " ", new Position()));
            var gate = Gates.Register(world, "g", new Position(1, 2, 3));
            Assert.Same(gate, Gates.Register(world, "g", new Position(9, 9, 9)));
            Assert.Equal(1, gate.Position.X);
            // Adding the delay to long.MaxValue overflows and throws instead of being refused, and
            // a delay above 60000 ms is refused.
            Assert.Throws<System.OverflowException>(() => Gates.ReserveGuardian(gate, long.MaxValue, 8000));
            Refused(() => Gates.ReserveGuardian(gate, 0, 60001));
            Assert.False(gate.GuardianAlive);
            // The reservation returns generation 1 and sets the spawn for 1000 + 8000 = 9000. A
            // second reservation is refused while the first guardian is pending.
            Assert.Equal(1, Gates.ReserveGuardian(gate, 1000, 8000));
            Assert.Equal(9000, gate.GuardianSpawnAtMs);
            Refused(() => Gates.ReserveGuardian(gate, 1000, 8000));
            // Binding needs the reserved generation and a non-blank network id. Rebinding the same
            // id is accepted, and binding a different one is refused.
            Refused(() => Gates.BindGuardian(gate, 0, "n1"));
            Refused(() => Gates.BindGuardian(gate, 1, " "));
            Gates.BindGuardian(gate, 1, "n1");
            Gates.BindGuardian(gate, 1, "n1");
            Refused(() => Gates.BindGuardian(gate, 1, "n2"));
        }

        [Fact]
        public void DefeatUnlocksTheGateAndGrantsOneKeyPerConnectedPlayerInRange()
        {
            var gate = Gates.Register(new WorldState(), "g", new Position());
            Gates.ReserveGuardian(gate, 0, 0);
            Gates.BindGuardian(gate, 1, "n1");
            var at = new Position(100, 0, 0);
            // Player 5 stands exactly 30 m away and counts, and player 3 is listed twice but
            // counts once. Player 0 is skipped, player 7 is disconnected, and player 9 at 30.01 m
            // is out of range.
            var nearby = new[]
            {
                Near(5, 130, 0), Near(3, 100, 1), Near(3, 101, 0), Near(0, 100, 0),
                Near(7, 100, 0, false), Near(9, 130.01f, 0)
            };
            // A NaN radius is refused, and so is a network id other than the bound one.
            Refused(() => Gates.DefeatGuardian(gate, 1, "n1", at, nearby, float.NaN, 0, 0));
            Refused(() => Gates.DefeatGuardian(gate, 1, "n2", at, nearby, 30, 0, 0));
            // Keys are ordered by player id, 3 then 5, and their ids take the form
            // gate:generation:index.
            var keys = Gates.DefeatGuardian(gate, 1, "n1", at, nearby, 30, 500, 60000);
            Assert.Equal(new long[] { 3, 5 }, keys.Select(x => x.CountedPlayerId));
            Assert.Equal(new[] { "g:1:0", "g:1:1" }, keys.Select(x => x.Id));
            Assert.True(gate.Unlocked && !gate.GuardianAlive);
            // A repeated report of the same death grants nothing more.
            Assert.Empty(Gates.DefeatGuardian(gate, 1, "n1", at, nearby, 30, 500, 60000));
            Assert.Equal(2, gate.KeyGrants.Count);

            // A key spawn is confirmed only for an existing grant and a non-empty object id. The
            // same object id may be confirmed again, but a different one is refused.
            Refused(() => Gates.ConfirmKeySpawn(gate, "g:1:9", "k1"));
            Refused(() => Gates.ConfirmKeySpawn(gate, "g:1:0", ""));
            Gates.ConfirmKeySpawn(gate, "g:1:0", "k1");
            Gates.ConfirmKeySpawn(gate, "g:1:0", "k1");
            Refused(() => Gates.ConfirmKeySpawn(gate, "g:1:0", "k2"));

            // The defeat was reported at 500 with a 60000 ms wait, so a new reservation is refused
            // at 60499 and accepted at 60500.
            Refused(() => Gates.ReserveGuardian(gate, 60499, 8000));
            Gates.ReserveGuardian(gate, 60500, 8000);
            Gates.BindGuardian(gate, 2, "n2");
            // Nobody in range: no keys, but the guardian is down.
            Assert.Empty(Gates.DefeatGuardian(gate, 2, "n2", at, new[] { Near(4, 0, 0) }, 30, 0, 0));
            Assert.False(gate.GuardianAlive);
        }

        [Fact]
        public void RunIsRecoveredThroughAnotherUnlockedFreeGateBetweenLevels()
        {
            var world = new WorldState();
            var old = Gates.Register(world, "gate", new Position());
            var spare = Gates.Register(world, "spare", new Position());
            var run = InArena(1, 4, 1);
            old.RunId = run.Id;
            world.Runs.Add(run);
            // Recovery is refused for an unknown run and for player 2. It is also refused while
            // the spare gate is locked, while the spare is bound to another run, and during
            // combat.
            Refused(() => Gates.RecoverExpedition(world, spare, "missing", 1));
            Refused(() => Gates.RecoverExpedition(world, spare, run.Id, 2));
            Refused(() => Gates.RecoverExpedition(world, spare, run.Id, 1));
            spare.Unlocked = true;
            spare.RunId = "other";
            Refused(() => Gates.RecoverExpedition(world, spare, run.Id, 1));
            spare.RunId = "";
            Fight(run);
            Refused(() => Gates.RecoverExpedition(world, spare, run.Id, 1));
            Expedition.RecordDeath(run, 1, 0);
            // Once player 1 has died, recovery goes through. The old gate is freed, the spare and
            // the run point at each other, and the warehouse is locked.
            Assert.Same(run, Gates.RecoverExpedition(world, spare, run.Id, 1));
            Assert.Equal("", old.RunId);
            Assert.Equal(run.Id, spare.RunId);
            Assert.Equal("spare", run.GateId);
            Assert.True(run.WarehouseLocked);
            Assert.Equal(1, run.Stage);
        }

        [Fact]
        public void PartyCircleStartsOnceAfterTheWholePartyStoodInItForThreeSeconds()
        {
            var run = InArena(0, 1, 1, 2);
            var circle = new PartyCircle();
            // Standing in the circle when it appears does not count: step out first.
            Assert.Equal(CircleAction.None, circle.Update(run, new[] { At(1, 10), At(2, 10) }, 0, true));
            Assert.False(run.Members[0].Ready);
            circle.Update(run, new[] { At(1, 20), At(2, 20) }, 100, true);
            circle.Update(run, new[] { At(1, 10), At(2, 20) }, 200, true);
            Assert.True(run.Members[0].Ready);
            Assert.Equal(0, circle.EndsAtMs);
            var inside = new[] { At(1, 10), At(2, 13) };
            circle.Update(run, inside, 300, true);
            // Both are ready at 300, so the countdown ends at 300 + 3000 = 3300.
            Assert.Equal(3300, run.CircleEndsAtMs);
            Assert.Equal(CircleAction.None, circle.Update(run, inside, 3299, true));
            // Start is returned exactly at 3300, never one millisecond earlier, and only once.
            // Later updates return None.
            Assert.Equal(CircleAction.Start, circle.Update(run, inside, 3300, true));
            Assert.Equal(CircleAction.None, circle.Update(run, inside, 9999, true));
        }

        [Fact]
        public void CountdownStopsForAnyoneNotReadyAndRestartsWhenThePartyChanges()
        {
            var run = InArena(0, 1, 1, 2);
            var circle = new PartyCircle();
            var inside = new[] { At(1, 10), At(2, 10) };
            circle.Update(run, new[] { At(1, 20), At(2, 20) }, 0, true);
            circle.Update(run, inside, 0, true);
            // Both step in at 0, so the countdown ends at 0 + 3000 = 3000.
            Assert.Equal(3000, circle.EndsAtMs);
            // An update with the last argument false cancels the countdown. The next update with
            // true restarts it from that moment: 1000 + 3000 = 4000.
            circle.Update(run, inside, 1000, false);
            Assert.Equal(0, circle.EndsAtMs);
            circle.Update(run, inside, 1000, true);
            Assert.Equal(4000, circle.EndsAtMs);
            // One member who is not eligible is enough to cancel it.
            circle.Update(run, new[] { At(1, 10), At(2, 10, false) }, 1100, true);
            Assert.Equal(0, circle.EndsAtMs);
            // An unseen member must step out again once seen.
            circle.Update(run, new[] { At(1, 10), new CirclePresence { PlayerId = 2 } }, 1200, true);
            circle.Update(run, inside, 1300, true);
            Assert.Equal(0, circle.EndsAtMs);
            circle.Update(run, new[] { At(1, 10), At(2, 20) }, 1400, true);
            circle.Update(run, inside, 1500, true);
            // Player 2 stepped out at 1400 and back in at 1500, so the countdown ends at 1500 +
            // 3000 = 4500.
            Assert.Equal(4500, circle.EndsAtMs);
            Expedition.Leave(run, 2);
            circle.Update(run, inside, 2000, true);
            // When player 2 leaves the run, the countdown restarts from 2000 and ends at 5000.
            Assert.Equal(5000, circle.EndsAtMs);
        }

        [Fact]
        public void CircleStartsAtTheReadyCircleAndAdvancesAtTheAltar()
        {
            var run = Expedition.Create("gate", Difficulty.Easy);
            Expedition.Join(run, 1, "p1", new Position());
            // Before an arena is prepared there is no circle action and the token is empty.
            Assert.Equal(CircleAction.None, PartyCircle.Action(run));
            Assert.Equal("", PartyCircle.Token(run));
            PrepareArena(run);
            Assert.Equal(CircleAction.Start, PartyCircle.Action(run));
            Assert.Equal(10, PartyCircle.Center(run).Z);
            // The circle's check also bounds height: y 3 is inside, while y 3.1 and y -0.6 are
            // outside.
            Assert.True(PartyCircle.Contains(run, new Position(0, 3, 10)));
            Assert.False(PartyCircle.Contains(run, new Position(0, 3.1f, 10)));
            Assert.False(PartyCircle.Contains(run, new Position(0, -.6f, 10)));
            var first = PartyCircle.Token(run);
            Fight(run);
            Assert.Equal(CircleAction.None, PartyCircle.Action(run));
            Expedition.RecordDeath(run, 1, 0);
            Respawn(run, 1);
            Assert.Equal(CircleAction.Start, PartyCircle.Action(run));
            // A death and respawn bring back Start with a new token, so each attempt gets its own
            // token.
            Assert.NotEqual(first, PartyCircle.Token(run));
            Clear(run);
            // A cleared level switches the circle to Advance, centred at z 0, and makes the
            // next-level circle available.
            Assert.Equal(CircleAction.Advance, PartyCircle.Action(run));
            Assert.Equal(0, PartyCircle.Center(run).Z);
            Assert.True(NextLevelCircle.Available(run));
        }

        [Fact]
        public void ArenaIsReservedOncePerStageAndReadyOnlyWithASafeLayout()
        {
            var run = Expedition.Create("gate", Difficulty.Easy);
            // Reserve refuses a site for stage 1, layout version 2, an empty site and an infinite
            // origin. A site built by Site(run) passes.
            Refused(() => ArenaSites.Reserve(run, new ArenaSite { Id = "a", Stage = 1 }));
            Refused(() => ArenaSites.Reserve(run, new ArenaSite { Id = "a", LayoutVersion = 2 }));
            Refused(() => ArenaSites.Reserve(run, new ArenaSite()));
            Refused(() => ArenaSites.Reserve(run, new ArenaSite { Id = "a", Origin = new Position(0, float.PositiveInfinity, 0) }));
            var site = Site(run);
            // Readiness and the prepared checkpoint both need a reserved site first. After one
            // site is reserved, a second one is refused.
            Refused(() => ArenaSites.SetReady(run, site));
            Refused(() => ArenaSites.ApplyPreparedCheckpoint(run));
            ArenaSites.Reserve(run, site);
            Refused(() => ArenaSites.Reserve(run, Site(run, "b")));
            Refused(() => ArenaSites.ApplyPreparedCheckpoint(run));
            // Each change below breaks one layout rule, and SetReady refuses until every value is
            // back in bounds. The rules tried are a missing floor, an extra service, an altar at
            // height 15 and a checkpoint at z 24.1; the final values pass.
            site.Floors.RemoveAt(0);
            Refused(() => ArenaSites.SetReady(run, site));
            site.Floors.Add(new Position(18, 0, 24));
            site.Services.Add(new Position());
            Refused(() => ArenaSites.SetReady(run, site));
            site.Services.RemoveAt(4);
            site.Altar = new Position(0, 15, 0);
            Refused(() => ArenaSites.SetReady(run, site));
            site.Altar = new Position(0, -14.9f, 0);
            site.Checkpoint = new Position(18, 0, 24.1f);
            Refused(() => ArenaSites.SetReady(run, site));
            site.Checkpoint = new Position(0, 0, -5);
            ArenaSites.SetReady(run, site);
            Assert.True(site.Ready);
        }

        [Fact]
        public void CheckpointIsCopiedBetweenLevelsAndOnlyFilledInDuringCombat()
        {
            var run = InArena(0, 1, 1);
            ArenaSites.Current(run).Checkpoint.X = 50;
            // The run holds its own copy of the checkpoint, so editing the site's copy leaves
            // run.Checkpoint.X at 0.
            Assert.Equal(0, run.Checkpoint.X);
            Fight(run);
            // During combat, a run that already has a checkpoint refuses a prepared one.
            Refused(() => ArenaSites.ApplyPreparedCheckpoint(run));
            // A save loaded without its arena drops the checkpoint; a new arena fills it in.
            run.ArenaSites.Clear();
            run.HasCheckpoint = false;
            Expedition.Disconnect(run, 1);
            var site = Site(run, "b");
            ArenaSites.Reserve(run, site);
            ArenaSites.SetReady(run, site);
            // With the checkpoint dropped and a new site "b" reserved and ready, applying fills it
            // in and switches the run to arena "b". The run stays in combat.
            ArenaSites.ApplyPreparedCheckpoint(run);
            Assert.True(run.HasCheckpoint);
            Assert.Equal(site.Id, run.ArenaId);
            Assert.True(Expedition.IsCombat(run));
        }
    }
}
