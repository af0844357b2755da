/*
 * Defines the shared Runs helpers, which drive a run into a state through the same Core calls the
 * server makes, then checks the expedition rules on top of them. Those rules cover objectives by
 * level, who may join and when, pausing and resuming, starting a level, failure when the whole
 * roster dies, respawn timing, the warehouse lock, level completion and advancing through levels
 * and stages. InArena creates a run and joins players. PrepareArena reserves and readies an arena
 * site and applies its checkpoint. Fight marks everyone ready and begins combat. Clear plans and
 * kills every wave and then completes the level. A test has to call them in that order, because
 * Begin is refused without a prepared checkpoint and CompleteLevel is refused before every wave is
 * dead.
 */
using System;
using System.Linq;
using DreadRifts.Core;
using Xunit;
using static DreadRifts.Tests.Runs;

namespace DreadRifts.Tests
{
    // Runs brought into a state through the Core calls RiftServer makes.
    internal static class Runs
    {
        public static void Refused(Action action)
        {
            // Every rule violation in Core surfaces as InvalidOperationException, so this is the
            // one way a refusal is asserted.
            Assert.Throws<InvalidOperationException>(action);
        }

        // A valid layout: 20 floors and 4 services, the altar at the origin, the ready circle 10 m off.
        public static ArenaSite Site(RunState run, string name = "a")
        {
            // The id joins run id, name and stage, so each stage gets a new site id.
            var site = new ArenaSite
            {
                Id = run.Id + ":" + name + ":" + run.Stage, Stage = run.Stage,
                Checkpoint = new Position(0, 0, -5), ReadyCircle = new Position(0, 0, 10)
            };
            for (var i = 0; i < 20; i++) site.Floors.Add(new Position(i, 0, 0));
            for (var i = 0; i < 4; i++) site.Services.Add(new Position(0, 1, i));
            return site;
        }

        /// <summary>
        /// All runs made here are Veteran; tests that need another difficulty set it afterwards.
        /// </summary>
        public static RunState InArena(int stage, int level, params long[] players)
        {
            var run = Expedition.Create("gate", Difficulty.Veteran);
            run.Stage = stage;
            run.Level = level;
            foreach (var player in players) Expedition.Join(run, player, "p" + player, new Position());
            PrepareArena(run);
            return run;
        }

        public static void PrepareArena(RunState run)
        {
            // An existing site is kept, so calling this again after a failure or an Advance only
            // reapplies the checkpoint.
            if (ArenaSites.Current(run) == null)
            {
                var site = Site(run);
                ArenaSites.Reserve(run, site);
                ArenaSites.SetReady(run, site);
            }
            // Begin is refused without this checkpoint, and so is respawning after a failure.
            ArenaSites.ApplyPreparedCheckpoint(run);
        }

        public static void Fight(RunState run)
        {
            foreach (var member in run.Members) member.Ready = true;
            // Begins at 1000 ms with the world boss flag set, the level's wave count and the
            // party's altar health.
            Expedition.Begin(run, true, 1000, StageCatalog.Waves(run.Level), Encounters.AltarHealthForParty(run));
        }

        // Spawns and kills the enemy, phase after phase, as the server approves actor deaths.
        public static void Kill(RunState run, EnemyRecord enemy)
        {
            // Up to five bind-and-die rounds cover every phase of a multi-phase boss; the loop
            // stops as soon as the enemy is dead.
            for (var n = 0; !enemy.Dead && n < 5; n++)
            {
                // A new network id for each round, because a phase rejects death reports from an
                // earlier phase's id.
                var id = enemy.Id + "#" + n;
                ActorLifecycle.Bind(run, enemy.Id, enemy.PhaseIndex, ActorLifecycle.ExpectedPrefab(run, enemy), id);
                ActorLifecycle.Died(run, enemy.Id, enemy.PhaseIndex, id);
            }
        }

        // Fights every wave of the level and completes it.
        public static void Clear(RunState run)
        {
            if (run.Phase != RunPhase.Combat) Fight(run);
            // Each Plan raises CurrentWave, and the loop ends once the last wave has been planned
            // and killed.
            while (run.CurrentWave < run.TotalWaves)
            {
                PortalWaves.Plan(run, run.CurrentWave + 1);
                foreach (var enemy in run.Enemies.ToArray()) Kill(run, enemy);
            }
            Expedition.CompleteLevel(run);
        }

        public static void Respawn(RunState run, long player)
        {
            PrepareArena(run);
            // long.MaxValue gets past any respawn delay; PrepareArena first restores the
            // checkpoint, which a failed level requires.
            Expedition.ConfirmRespawn(run, player, long.MaxValue);
        }
    }

    public class ExpeditionRulesTests
    {
        [Fact]
        public void ObjectiveFollowsTheLevel()
        {
            // Levels 1 to 3 are Clear, 4 to 6 Defend, 7 to 9 Clear and 10 Boss; anything outside 1
            // to 10 is refused.
            Assert.Equal(ObjectiveKind.Clear, Expedition.Objective(3));
            Assert.Equal(ObjectiveKind.Defend, Expedition.Objective(4));
            Assert.Equal(ObjectiveKind.Defend, Expedition.Objective(6));
            Assert.Equal(ObjectiveKind.Clear, Expedition.Objective(7));
            Assert.Equal(ObjectiveKind.Boss, Expedition.Objective(10));
            Refused(() => Expedition.Objective(0));
            Refused(() => Expedition.Objective(11));
        }

        [Fact]
        public void NewMembersJoinBetweenLevelsAndReturningOnesAtAnyTime()
        {
            // Difficulty has three values, 0 to 2, so 3 is refused.
            Refused(() => Expedition.Create("gate", (Difficulty)3));
            var run = InArena(0, 1, 1, 2);
            Refused(() => Expedition.Join(run, 0, "nobody", new Position()));
            Expedition.Disconnect(run, 2);
            Fight(run);
            // Member 2 was disconnected at Begin, so only member 1 is in the roster.
            Assert.Equal(new long[] { 1 }, run.BattleRoster);
            // A newcomer cannot join mid-level, while a known member can come back at any time.
            Refused(() => Expedition.Join(run, 3, "new", new Position()));
            var back = Expedition.Join(run, 2, "p2", new Position());
            Assert.True(back.Connected && back.Present);
        }

        [Fact]
        public void RunPausesWhenNobodyIsLeftAndResumesItsPhaseOnRejoin()
        {
            var run = InArena(0, 1, 1, 2);
            Fight(run);
            Expedition.Disconnect(run, 1);
            Assert.Equal(RunPhase.Combat, run.Phase);
            Expedition.Disconnect(run, 2);
            // A second disconnect of the same member changes nothing.
            Expedition.Disconnect(run, 2);
            Assert.Equal(RunPhase.Paused, run.Phase);
            // The run is paused yet still counts as combat, so Leave and new joins stay refused.
            Assert.True(Expedition.IsCombat(run));
            Refused(() => Expedition.Leave(run, 1));
            Refused(() => Expedition.Join(run, 3, "new", new Position()));
            Expedition.Join(run, 2, "p2", new Position());
            // Rejoining restores the phase the run had before the pause.
            Assert.Equal(RunPhase.Combat, run.Phase);

            var between = InArena(0, 1, 1);
            Expedition.Leave(between, 1);
            Assert.Equal(RunPhase.Paused, between.Phase);
            Assert.False(Expedition.IsCombat(between));
            Expedition.Join(between, 1, "p1", new Position());
            Assert.Equal(RunPhase.Ready, between.Phase);
        }

        [Fact]
        public void LevelStartsOnlyWithWorldBossCheckpointAndAReadyParty()
        {
            var run = Expedition.Create("gate", Difficulty.Easy);
            Expedition.Join(run, 1, "a", new Position());
            Expedition.Join(run, 2, "b", new Position());
            foreach (var member in run.Members) member.Ready = true;
            // Begin is refused before an arena checkpoint exists, and a NaN checkpoint position is
            // refused.
            Refused(() => Expedition.Begin(run, true, 0, 2, 900));
            Refused(() => Expedition.SetCheckpoint(run, "a", new Position(float.NaN, 0, 0)));
            PrepareArena(run);
            // Begin also needs the world boss flag, at least one wave and every present member
            // ready.
            Refused(() => Expedition.Begin(run, false, 0, 2, 900));
            Refused(() => Expedition.Begin(run, true, 0, 0, 900));
            run.Members[1].Ready = false;
            Refused(() => Expedition.Begin(run, true, 0, 2, 900));
            // Members who left are not waited for and are not in the battle roster.
            Expedition.Leave(run, 2);
            Expedition.Begin(run, true, 5, 2, 900);
            Assert.Equal(new long[] { 1 }, run.BattleRoster);
            // The first wave is due at the start time passed in, here 5 ms.
            Assert.Equal(5, run.NextWaveAtMs);
            // Ready flags reset at Begin, so the next level needs a new ready check.
            Assert.False(run.Members[0].Ready);
            Refused(() => Expedition.Begin(run, true, 5, 2, 900));
            // The checkpoint cannot change once combat has begun.
            Refused(() => Expedition.SetCheckpoint(run, "a", new Position()));
        }

        [Fact]
        public void DeathOfTheWholeBattleRosterFailsTheLevel()
        {
            // Level 5, with member 3 disconnected at Begin, so the roster is {1, 2}.
            var run = InArena(0, 5, 1, 2, 3);
            Expedition.Disconnect(run, 3);
            Fight(run);
            Expedition.Join(run, 3, "p3", new Position());
            // A disconnected member still in the arena counts as alive.
            Expedition.Disconnect(run, 2);
            Assert.True(Expedition.RecordDeath(run, 1, 100));
            // Only the first death is counted; a second report for a dead member returns false.
            Assert.False(Expedition.RecordDeath(run, 1, 200));
            // Death at 100 ms plus the 60000 ms delay gives 60100.
            Assert.Equal(60100, run.Members[0].RespawnAtMs);
            Assert.Equal(RunPhase.Combat, run.Phase);
            Expedition.Join(run, 2, "p2", new Position());
            // Member 3 lives but joined after the roster was fixed.
            Expedition.RecordDeath(run, 2, 300);
            Assert.Equal(RunPhase.Failed, run.Phase);
            // Failing drops the run to level 1, counts another attempt and locks the warehouse at
            // the failed level 5.
            Assert.Equal(1, run.Level);
            Assert.Equal(2, run.Attempt);
            Assert.True(run.WarehouseLocked);
            Assert.Equal(5, run.LockLevel);
            // Without a prepared arena no respawn is possible, however late.
            Assert.False(Expedition.CanRespawn(run, 1, long.MaxValue));
            PrepareArena(run);
            Assert.True(Expedition.CanRespawn(run, 1, 60100));
            Expedition.Leave(run, 3);
            // A member who has left cannot die.
            Refused(() => Expedition.RecordDeath(run, 3, 400));
        }

        [Fact]
        public void RespawnWaitsForTheDelayOrAClearedWave()
        {
            var run = InArena(0, 1, 1, 2);
            Fight(run);
            PortalWaves.Plan(run, 1);
            Expedition.RecordDeath(run, 1, 0);
            // Death at 0 ms: 59999 is one millisecond short of the delay.
            Assert.False(Expedition.CanRespawn(run, 1, 59999));
            Refused(() => Expedition.ConfirmRespawn(run, 1, 59999));
            Assert.True(Expedition.CanRespawn(run, 1, 60000));
            // Releasing respawns early is refused while the wave still has living enemies.
            Refused(() => Expedition.ReleaseRespawnsAfterWave(run));
            foreach (var enemy in run.Enemies.ToArray()) Kill(run, enemy);
            // With no living roster member connected the delay stays.
            Expedition.Disconnect(run, 2);
            Expedition.ReleaseRespawnsAfterWave(run);
            // Release happened, but with member 2 gone the dead member still waits out the full
            // delay.
            Assert.False(Expedition.CanRespawn(run, 1, 1));
            Expedition.Join(run, 2, "p2", new Position());
            Expedition.ReleaseRespawnsAfterWave(run);
            // Once a living roster member is connected, release lets member 1 respawn at 1 ms.
            Expedition.ConfirmRespawn(run, 1, 1);
            Assert.False(run.Members[0].Dead);
        }

        [Fact]
        public void WarehouseLockKeepsTheFurthestFailedLevelUntilItIsReachedAgain()
        {
            // Failing level 7 below locks the warehouse with LockLevel 7 and returns the run to
            // level 1.
            var run = InArena(0, 7, 1);
            Fight(run);
            Expedition.RecordDeath(run, 1, 0);
            Respawn(run, 1);
            Expedition.RequireWarehouseAccess(run, 1, false);
            // Access that needs the warehouse open is refused while locked; access that does not
            // need it passes.
            Refused(() => Expedition.RequireWarehouseAccess(run, 1, true));
            for (var level = 1; level < 3; level++)
            {
                Clear(run);
                Expedition.Advance(run, 8, true);
                PrepareArena(run);
            }
            Fight(run);
            // A second failure at level 3 keeps LockLevel at 7, the furthest level that failed.
            Expedition.RecordDeath(run, 1, 0);
            Respawn(run, 1);
            Assert.Equal(7, run.LockLevel);
            // Six clears from level 1 reach level 7; the lock holds until then and lifts on
            // arrival.
            for (var level = 1; level < 7; level++)
            {
                Assert.True(run.WarehouseLocked);
                Clear(run);
                Expedition.Advance(run, 8, true);
                PrepareArena(run);
            }
            Assert.False(run.WarehouseLocked);
            Expedition.RequireWarehouseAccess(run, 1, true);
        }

        [Fact]
        public void LevelCompletesOnlyWhenEveryWaveIsDeadAndTheAltarStands()
        {
            var run = InArena(0, 4, 1);
            // Level 4 is a Defend level with three waves.
            Refused(() => Expedition.CompleteLevel(run));
            Fight(run);
            PortalWaves.Plan(run, 1);
            foreach (var enemy in run.Enemies.ToArray()) Kill(run, enemy);
            Refused(() => Expedition.CompleteLevel(run));
            PortalWaves.Plan(run, 2);
            PortalWaves.Plan(run, 3);
            // Every enemy but the last is killed, and completion is still refused.
            foreach (var enemy in run.Enemies.SkipLast(1).ToArray()) Kill(run, enemy);
            Refused(() => Expedition.CompleteLevel(run));
            Kill(run, run.Enemies.Last());
            run.AltarHealth = 0;
            // A destroyed altar, at health 0, blocks completion even with all waves dead.
            Refused(() => Expedition.CompleteLevel(run));
            run.AltarHealth = 1;
            Expedition.CompleteLevel(run);
            Assert.Equal(RunPhase.Intermission, run.Phase);
            // Level 4 is not the stage's last, so no stage counts as completed.
            Assert.Equal(-1, run.HighestCompletedStage);
        }

        [Fact]
        public void AdvanceGoesToTheNextLevelThenStageAndCompletesAfterTheLast()
        {
            var run = InArena(0, 9, 1);
            // Attempt is set to 3 to show it is kept within a stage and reset on a new one.
            run.Attempt = 3;
            Refused(() => Expedition.Advance(run, 8, true));
            Clear(run);
            // Advancing within the stage works without the flag; crossing into a new stage needs
            // it to be true.
            Assert.True(Expedition.Advance(run, 8, false));
            Assert.Equal(10, run.Level);
            Assert.Equal(3, run.Attempt);
            // Advance clears the checkpoint and the enemies, so PrepareArena must run before the
            // next Fight.
            Assert.False(run.HasCheckpoint);
            Assert.Empty(run.Enemies);
            PrepareArena(run);
            Clear(run);
            Assert.Equal(0, run.HighestCompletedStage);
            Refused(() => Expedition.Advance(run, 8, false));
            Assert.True(Expedition.Advance(run, 8, true));
            // Stage 1, level 1, attempt 1 after the stage change.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { run.Stage, run.Level, run.Attempt });

            // Stage 7, level 10 is the last level of the last stage.
            var last = InArena(7, 10, 1);
            Clear(last);
            // No next circle after the last level of the last stage.
            Assert.False(NextLevelCircle.Available(last));
            Assert.Equal(CircleAction.None, PartyCircle.Action(last));
            Assert.False(Expedition.Advance(last, 8, false));
            Assert.Equal(RunPhase.Complete, last.Phase);
            // A completed run never pauses.
            Expedition.Leave(last, 1);
            Assert.Equal(RunPhase.Complete, last.Phase);
        }
    }
}
