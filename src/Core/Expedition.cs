/*
 * Drives one expedition run as a state machine over RunState. Create starts it in Ready, Begin
 * moves it into Combat, CompleteLevel moves it to Intermission, Advance returns it to Ready on the
 * next level or stage, and Fail moves it to Failed with the level reset to 1. Join, Disconnect and
 * Leave toggle member flags, and the run pauses when no connected, present member remains. A
 * warehouse lock records the furthest point reached at failure and lifts once the run gets back
 * there. Each precondition goes through Require, which throws InvalidOperationException with a
 * player-facing message.
 */
using System;
using System.Linq;

namespace DreadRifts.Core
{
    public static class Expedition
    {
        public const int LevelsPerStage = 10;
        public const long RespawnDelayMs = 60000;

        /// <summary>
        /// Paused combat counts as combat, so joins, leaves, checkpoint changes and gate recovery
        /// stay blocked while the whole party is away mid-fight.
        /// </summary>
        public static bool IsCombat(RunState run)
        {
            return run.Phase == RunPhase.Combat || 
                (run.Phase == RunPhase.Paused && run.PhaseBeforePause == RunPhase.Combat);
        }

        /// <summary>
        /// Level 10 is the boss, levels 4 to 6 defend the altar, and every other level is a clear.
        /// For example, level 5 gives Defend and level 7 gives Clear.
        /// </summary>
        public static ObjectiveKind Objective(int level)
        {
            Require(level >= 1 && level <= LevelsPerStage, "Invalid level.");
            if (level == LevelsPerStage) return ObjectiveKind.Boss;
            if (level >= 4 && level <= 6) return ObjectiveKind.Defend;
            return ObjectiveKind.Clear;
        }

        /// <summary>
        /// The seed is read from the first four bytes of the same Guid that forms the run id, so
        /// each run's seed is tied to its id. Difficulty must be a defined enum value.
        /// </summary>
        public static RunState Create(string gateId, Difficulty difficulty)
        {
            Require(Enum.IsDefined(typeof(Difficulty), difficulty), "Invalid difficulty.");
            Guid id = Guid.NewGuid();
            return new RunState
            {
                Id = id.ToString("N"),
                GateId = gateId,
                Difficulty = difficulty,
                Seed = BitConverter.ToInt32(id.ToByteArray(), 0),
                Phase = RunPhase.Ready,
                CombatRules = 2
            };
        }

        /// <summary>
        /// A returning member keeps their original name and return position; only unknown players
        /// are added, and only outside combat. Any successful join into a paused run restores the
        /// phase saved at pause time.
        /// </summary>
        public static Member Join(RunState run, long playerId, string name, Position returnPosition)
        {
            Require(playerId != 0, "Missing character identity.");
            var member = run.Members.FirstOrDefault(x => x.PlayerId == playerId);
            if (member == null)
            {
                Require(!IsCombat(run), "New participants join between levels.");
                member = new Member { PlayerId = playerId, Name = name, ReturnPosition = returnPosition.Copy() };
                run.Members.Add(member);
            }
            member.Connected = true;
            member.Present = true;
            if (run.Phase == RunPhase.Paused) run.Phase = run.PhaseBeforePause;
            return member;
        }

        public static Member RequireMember(RunState run, long id)
        {
            var member = run.Members.FirstOrDefault(x => x.PlayerId == id);
            Require(member != null, "This character is not a member of this expedition.");
            return member;
        }

        /// <summary>
        /// Once no member is both connected and present, the current phase is saved in
        /// PhaseBeforePause and the run pauses. This is skipped when the run is already paused or
        /// complete, so the saved phase is never overwritten with Paused.
        /// </summary>
        public static void Disconnect(RunState run, long playerId)
        {
            var member = RequireMember(run, playerId);
            member.Connected = false;
            member.Ready = false;
            if (!run.Members.Any(x => x.Connected && x.Present) && run.Phase != RunPhase.Paused && run.Phase != RunPhase.Complete)
            {
                run.PhaseBeforePause = run.Phase;
                run.Phase = RunPhase.Paused;
            }
        }

        /// <summary>
        /// Leaving clears Present instead of removing the member, so RequireMember still finds them
        /// and Join can bring them back.
        /// </summary>
        public static void Leave(RunState run, long playerId)
        {
            Require(!IsCombat(run), "Use the exit between levels.");
            var member = RequireMember(run, playerId);
            member.Present = false;
            member.Ready = false;
            if (!run.Members.Any(x => x.Connected && x.Present) && run.Phase != RunPhase.Paused && run.Phase != RunPhase.Complete)
            {
                run.PhaseBeforePause = run.Phase;
                run.Phase = RunPhase.Paused;
            }
        }

        /// <summary>
        /// Coordinates must be finite. Setting a checkpoint in Ready or Failed can unlock the
        /// warehouse, because the run now stands at the level it will start.
        /// </summary>
        public static void SetCheckpoint(RunState run, string arenaId, Position checkpoint)
        {
            Require(!IsCombat(run), "Checkpoint cannot change during combat.");
            Require(Finite(checkpoint.X) && Finite(checkpoint.Y) && Finite(checkpoint.Z), "Invalid checkpoint.");
            run.ArenaId = arenaId;
            run.Checkpoint = checkpoint.Copy();
            run.HasCheckpoint = true;
            if (run.Phase == RunPhase.Ready || run.Phase == RunPhase.Failed) TryUnlockWarehouse(run);
        }

        /// <summary>
        /// The roster is the present, connected members; there must be at least one, and all of
        /// them must be ready and alive. It is frozen in BattleRoster, so later deaths and respawn
        /// releases are judged against the party that started. Ready flags are reset, so the next
        /// start needs a fresh confirmation.
        /// </summary>
        public static void Begin(RunState run, bool worldBossDefeated, long nowMs, int totalWaves, float altarHealth)
        {
            Require(run.Phase == RunPhase.Ready || run.Phase == RunPhase.Failed, "This level cannot start now.");
            Require(worldBossDefeated, "Defeat this stage's boss in the ordinary world first.");
            Require(run.HasCheckpoint, "The arena is not ready.");
            var roster = run.Members.Where(x => x.Present && x.Connected).ToArray();
            Require(roster.Length > 0 && roster.All(x => x.Ready && !x.Dead), "Waiting for the party to be ready.");
            Require(totalWaves > 0, "Missing encounter waves.");
            run.BattleRoster = roster.Select(x => x.PlayerId).ToList();
            run.CombatRules = 2;
            run.Enemies.Clear();
            run.PortalClockMs = 0;
            run.PortalClockAtMs = 0;
            run.CurrentWave = 0;
            run.TotalWaves = totalWaves;
            run.AltarHealth = run.AltarMaxHealth = altarHealth;
            run.NextWaveAtMs = nowMs;
            run.StartedAtMs = nowMs;
            run.Phase = RunPhase.Combat;
            foreach (var member in roster) member.Ready = false;
            TryUnlockWarehouse(run);
        }

        /// <summary>
        /// Returns false for a member who is already dead, so repeated death reports are ignored.
        /// The checked addition throws OverflowException instead of wrapping. The level fails only
        /// in active combat, once every present roster member is dead; a paused run never fails
        /// here.
        /// </summary>
        public static bool RecordDeath(RunState run, long playerId, long nowMs)
        {
            var member = RequireMember(run, playerId);
            if (member.Dead) return false;
            Require(member.Present, "The character is outside this expedition.");
            member.Dead = true;
            member.Ready = false;
            member.RespawnAtMs = checked(nowMs + RespawnDelayMs);
            if (run.Phase == RunPhase.Combat)
            {
                var battle = run.Members.Where(x => run.BattleRoster.Contains(x.PlayerId) && x.Present).ToArray();
                if (battle.Length > 0 && battle.All(x => x.Dead)) Fail(run);
            }
            return true;
        }

        /// <summary>
        /// After a fully defeated wave, dead roster members may respawn at once, but only while a
        /// roster member is still present, connected and alive. Otherwise the 60 second timer
        /// stands.
        /// </summary>
        public static void ReleaseRespawnsAfterWave(RunState run)
        {
            Require(run.Phase == RunPhase.Combat && run.CurrentWave > 0 && run.Enemies.Count > 0 && run.Enemies.All(x => x.Dead), "The wave is not complete.");
            if (!run.Members.Any(x => run.BattleRoster.Contains(x.PlayerId) && x.Present && x.Connected && !x.Dead)) return;
            foreach (var member in run.Members.Where(x => x.Present && x.Dead && run.BattleRoster.Contains(x.PlayerId)))
                member.RespawnAtMs = 0;
        }

        /// <summary>
        /// Fail and Advance both clear the checkpoint, so respawns also wait until a new checkpoint
        /// is set.
        /// </summary>
        public static bool CanRespawn(RunState run, long playerId, long nowMs)
        {
            var member = RequireMember(run, playerId);
            return member.Dead && member.Connected && member.Present && nowMs >= member.RespawnAtMs && run.HasCheckpoint;
        }

        public static void ConfirmRespawn(RunState run, long playerId, long nowMs)
        {
            Require(CanRespawn(run, playerId, nowMs), "Respawn is not available yet.");
            var member = RequireMember(run, playerId);
            member.Dead = false;
            member.RespawnAtMs = 0;
        }

        /// <summary>
        /// The lock point only moves forward, on the first lock or when this failure is further
        /// along. Example: locked at stage 1 level 7 (progress 17), a failure at stage 2 level 3
        /// (23) moves it, but a failure at stage 1 level 2 (12) keeps 17. Incrementing Attempt
        /// changes the Encounter and RewardId strings.
        /// </summary>
        public static void Fail(RunState run)
        {
            Require(run.Phase == RunPhase.Combat, "No active encounter to fail.");
            var progress = Progress(run.Stage, run.Level);
            if (!run.WarehouseLocked || progress > Progress(run.LockStage, run.LockLevel))
            {
                run.LockStage = run.Stage;
                run.LockLevel = run.Level;
            }
            run.WarehouseLocked = true;
            run.Level = 1;
            run.Attempt++;
            run.CurrentWave = 0;
            run.Enemies.Clear();
            run.Phase = RunPhase.Failed;
            run.HasCheckpoint = false;
            foreach (var member in run.Members) member.Ready = false;
        }

        /// <summary>
        /// Kills count during combat, including paused combat. A boss counts only in its last phase
        /// listed in StageCatalog; earlier phases, and enemies awaiting their next phase, return
        /// false. Each kill adds one deduplicated loot source keyed by encounter and enemy id.
        /// </summary>
        public static bool RecordEnemyDeath(RunState run, string enemyId)
        {
            var enemy = run.Enemies.FirstOrDefault(x => x.Id == enemyId);
            if (enemy == null || enemy.Dead || run.Phase != RunPhase.Combat &&
                (run.Phase != RunPhase.Paused || run.PhaseBeforePause != RunPhase.Combat)) return false;
            if (enemy.AwaitingNextPhase || enemy.Boss && enemy.PhaseIndex + 1 < StageCatalog.Stages[run.Stage].BossPhases.Length) return false;
            enemy.Dead = true;
            var source = NextLevelCircle.Encounter(run) + "|" + enemy.Id;
            if (!run.LootSources.Contains(source)) run.LootSources.Add(source);
            return true;
        }

        /// <summary>
        /// Completing level 10 raises HighestCompletedStage, which never decreases.
        /// </summary>
        public static void CompleteLevel(RunState run)
        {
            Require(run.Phase == RunPhase.Combat, "No active encounter.");
            Require(run.CurrentWave >= run.TotalWaves && run.Enemies.Count > 0 && run.Enemies.All(x => x.Dead), "Enemies remain.");
            Require(Objective(run.Level) != ObjectiveKind.Defend || run.AltarHealth > 0, "The altar was destroyed.");
            run.Phase = RunPhase.Intermission;
            if (run.Level == LevelsPerStage) run.HighestCompletedStage = Math.Max(run.HighestCompletedStage, run.Stage);
            foreach (var member in run.Members) member.Ready = false;
        }

        /// <summary>
        /// After the last level of the final stage, the run is marked Complete and false is
        /// returned. Otherwise the run moves to the next level, or to level 1 of the next stage
        /// with Attempt reset once the next world boss is down. Clearing the checkpoint means a new
        /// one must be set before Begin or the circle will work.
        /// </summary>
        public static bool Advance(RunState run, int stageCount, bool nextWorldBossDefeated)
        {
            Require(run.Phase == RunPhase.Intermission, "Complete the current level first.");
            if (run.Level == LevelsPerStage && run.Stage + 1 == stageCount) { run.Phase = RunPhase.Complete; return false; }
            if (run.Level == LevelsPerStage)
            {
                Require(nextWorldBossDefeated, "The next world boss has not been defeated.");
                run.Stage++;
                run.Level = 1;
                run.Attempt = 1;
            }
            else run.Level++;
            run.Phase = RunPhase.Ready;
            run.HasCheckpoint = false;
            run.Enemies.Clear();
            run.CurrentWave = 0;
            return true;
        }

        /// <summary>
        /// Deposits are allowed between levels even while the warehouse is locked; only withdrawals
        /// need the lock lifted.
        /// </summary>
        public static void RequireWarehouseAccess(RunState run, long playerId, bool withdraw)
        {
            RequireMember(run, playerId);
            Require(run.Phase != RunPhase.Combat && (run.Phase != RunPhase.Paused || run.PhaseBeforePause != RunPhase.Combat),
                "The warehouse is available between levels.");
            Require(!withdraw || !run.WarehouseLocked, "The warehouse is locked until the recorded checkpoint is reached again.");
        }

        /// <summary>
        /// Linear progress index, e.g. stage 2 level 3 gives 23; all lock comparisons rely on it.
        /// </summary>
        public static int Progress(int stage, int level) { return checked(stage * LevelsPerStage + level); }

        /// <summary>
        /// Unlike the encounter key, it omits the level, so there is one id per player per attempt
        /// at a stage.
        /// </summary>
        public static string RewardId(RunState run, long playerId)
        {
            return run.Id + ":" + run.Stage + ":" + run.Attempt + ":" + playerId;
        }

        public static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        private static bool Finite(float value) { return !(float.IsNaN(value) || float.IsInfinity(value)); }
        /// <summary>
        /// Reaching the recorded lock point is enough; equality unlocks.
        /// </summary>
        private static void TryUnlockWarehouse(RunState run)
        {
            if (run.WarehouseLocked && Progress(run.Stage, run.Level) >= Progress(run.LockStage, run.LockLevel))
                run.WarehouseLocked = false;
        }
    }
}
