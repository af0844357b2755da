/*
 * Holds the world-side rules for gates and the arena circle. Gates registers gates once per id and
 * runs each guardian through reserve, bind and defeat steps keyed by a generation counter. Each
 * guardian death issues one key grant per nearby connected player, and Gates can also move an
 * expedition onto a replacement gate. NextLevelCircle and PartyCircle decide when the arena circle
 * can start or advance a run and whether a position lies inside it, both keyed on Expedition's
 * encounter string. CircleEntry and PartyCircle keep per-instance state that turns stepping into
 * the circle into a single trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DreadRifts.Core
{
    [Serializable]
    public sealed class NearbyCharacter
    {
        public long PlayerId;
        public bool Connected;
        public Position Position = new Position();
    }

    /// <summary>
    /// One key owed to one player for one guardian death; DropNetworkId and SpawnConfirmed are
    /// filled in once the dropped key is confirmed.
    /// </summary>
    [Serializable]
    public sealed class KeyGrant
    {
        public string Id = "";
        public string GateId = "";
        public long CountedPlayerId;
        public int GuardianGeneration;
        public string DropNetworkId = "";
        public bool SpawnConfirmed;
    }

    public static class Gates
    {
        /// <summary>
        /// Registering an existing id returns the stored gate unchanged and ignores the new
        /// position.
        /// </summary>
        public static GateState Register(WorldState world, string id, Position position)
        {
            Expedition.Require(!string.IsNullOrWhiteSpace(id), "Missing gate identity.");
            var existing = world.Gates.FirstOrDefault(x => x.Id == id);
            if (existing != null) return existing;
            var gate = new GateState { Id = id, Position = position.Copy() };
            world.Gates.Add(gate);
            return gate;
        }

        /// <summary>
        /// Returns a new generation number that callers pass to BindGuardian and DefeatGuardian, so
        /// reports about an older guardian are rejected. The warning delay is limited to 0 to 60000
        /// ms, and the network id stays empty until binding.
        /// </summary>
        public static int ReserveGuardian(GateState gate, long nowMs, long warningDelayMs = 8000)
        {
            Expedition.Require(!gate.GuardianAlive, "This gate already has a guardian.");
            Expedition.Require(nowMs >= gate.RecallAvailableAtMs, "The guardian is not ready to return.");
            Expedition.Require(warningDelayMs >= 0 && warningDelayMs <= Expedition.RespawnDelayMs, "Invalid guardian warning delay.");
            var spawnAt = checked(nowMs + warningDelayMs);
            gate.GuardianGeneration = checked(gate.GuardianGeneration + 1);
            gate.GuardianAlive = true;
            gate.GuardianNetworkId = "";
            gate.GuardianSpawnAtMs = spawnAt;
            return gate.GuardianGeneration;
        }

        /// <summary>
        /// Binding the same network id again is accepted, but any different id after the first bind
        /// throws.
        /// </summary>
        public static void BindGuardian(GateState gate, int generation, string networkId)
        {
            Expedition.Require(gate.GuardianAlive && gate.GuardianGeneration == generation, "Obsolete guardian generation.");
            Expedition.Require(!string.IsNullOrWhiteSpace(networkId), "Missing guardian network identity.");
            Expedition.Require(gate.GuardianNetworkId.Length == 0 || gate.GuardianNetworkId == networkId,
                "A second guardian cannot claim this gate.");
            gate.GuardianNetworkId = networkId;
        }

        /// <summary>
        /// A death is identified by gate id and generation, and a repeated report returns an empty
        /// array instead of throwing, so keys are issued once. Players qualify when connected,
        /// nonzero and within the radius in 3D, compared as squared distances in double. Ids are
        /// deduplicated and sorted, so for gate "g", generation 3 and players 9 and 4, player 4
        /// gets "g:3:0" and player 9 gets "g:3:1".
        /// </summary>
        public static KeyGrant[] DefeatGuardian(GateState gate, int generation, string networkId, Position deathPosition,
            IEnumerable<NearbyCharacter> nearby, float radius, long nowMs, long recallDelayMs)
        {
            Expedition.Require(radius > 0 && !float.IsNaN(radius) && !float.IsInfinity(radius), "Invalid key radius.");
            Expedition.Require(recallDelayMs >= 0, "Invalid guardian recall delay.");
            var deathId = gate.Id + ":" + generation;
            if (gate.IssuedGuardianDeaths.Contains(deathId)) return new KeyGrant[0];
            Expedition.Require(gate.GuardianAlive && gate.GuardianGeneration == generation &&
                gate.GuardianNetworkId.Length != 0 && gate.GuardianNetworkId == networkId,
                "This is not the gate's active guardian.");
            var availableAt = checked(nowMs + recallDelayMs);
            var grants = nearby.Where(x => x.Connected && x.PlayerId != 0 &&
                    DistanceSquared(x.Position, deathPosition) <= (double)radius * radius)
                .Select(x => x.PlayerId).Distinct().OrderBy(x => x).ToArray()
                .Select((id, index) => new KeyGrant
                {
                    Id = deathId + ":" + index,
                    GateId = gate.Id,
                    CountedPlayerId = id,
                    GuardianGeneration = generation
                }).ToArray();
            gate.IssuedGuardianDeaths.Add(deathId);
            gate.KeyGrants.AddRange(grants);
            gate.GuardianAlive = false;
            gate.Unlocked = true;
            gate.RecallAvailableAtMs = availableAt;
            return grants;
        }

        /// <summary>
        /// Confirming again with the same network id is accepted, but a different id after
        /// confirmation throws.
        /// </summary>
        public static void ConfirmKeySpawn(GateState gate, string grantId, string networkId)
        {
            var grant = gate.KeyGrants.FirstOrDefault(x => x.Id == grantId);
            Expedition.Require(grant != null && !String.IsNullOrEmpty(networkId), "Unknown key grant.");
            Expedition.Require(!grant.SpawnConfirmed || grant.DropNetworkId == networkId, "Key drop was already confirmed.");
            grant.DropNetworkId = networkId;
            grant.SpawnConfirmed = true;
        }

        /// <summary>
        /// The replacement must be unlocked and either free or already bound to this run. The old
        /// gate's binding is cleared only when it is a different gate.
        /// </summary>
        public static RunState RecoverExpedition(WorldState world, GateState replacement, string runId, long playerId)
        {
            var run = world.Runs.FirstOrDefault(x => x.Id == runId);
            Expedition.Require(run != null, "Expedition not found.");
            Expedition.RequireMember(run, playerId);
            Expedition.Require(!Expedition.IsCombat(run), "Restore access between levels.");
            Expedition.Require(replacement.Unlocked && (replacement.RunId.Length == 0 || replacement.RunId == runId),
                "The replacement gate is not available.");
            var damaged = world.Gates.FirstOrDefault(x => x.Id == run.GateId);
            if (damaged != null && damaged != replacement) damaged.RunId = "";
            replacement.RunId = run.Id;
            run.GateId = replacement.Id;
            return run;
        }

        private static double DistanceSquared(Position a, Position b)
        {
            var dx = a.X - (double)b.X;
            var dy = a.Y - (double)b.Y;
            var dz = a.Z - (double)b.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public static class NextLevelCircle
    {
        public const float Radius = 3;
        public const float ServerPositionTolerance = .75f;

        /// <summary>
        /// False only on the last level of the final stage in StageCatalog, or for a null run.
        /// </summary>
        public static bool HasNext(RunState run)
        {
            return run != null && (run.Level < Expedition.LevelsPerStage || run.Stage + 1 < StageCatalog.Stages.Length);
        }

        /// <summary>
        /// The current arena site must be ready and must match the arena recorded with the
        /// checkpoint.
        /// </summary>
        public static bool Available(RunState run)
        {
            return HasNext(run) && run.Phase == RunPhase.Intermission && run.HasCheckpoint &&
                (ArenaSites.Current(run)?.Ready ?? false) && ArenaSites.Current(run).Id == run.ArenaId;
        }

        public static string Encounter(RunState run)
        {
            return run.Id + ":" + run.Stage + ":" + run.Level + ":" + run.Attempt;
        }

        public static bool Contains(RunState run, Position position)
        {
            return Contains(run, position, Radius);
        }

        /// <summary>
        /// The circle is a vertical cylinder around the altar: horizontal distance within the
        /// radius, and height from half a unit below to two units above.
        /// </summary>
        private static bool Contains(RunState run, Position position, float radius)
        {
            var center = ArenaSites.Current(run)?.Altar;
            if (center == null || position == null) return false;
            var dx = position.X - center.X;
            var dy = position.Y - center.Y;
            var dz = position.Z - center.Z;
            return dx * dx + dz * dz <= radius * radius && dy >= -.5f && dy <= 2;
        }

        /// <summary>
        /// Matching the encounter string rejects requests sent during an earlier level or attempt.
        /// The position is checked with radius 3.75 to absorb drift between client and server.
        /// Leaving level 10 also needs the next world boss defeated.
        /// </summary>
        public static void RequireEntry(RunState run, Member member, Position position, string encounter, bool nextWorldBossDefeated)
        {
            Expedition.Require(Available(run) && Encounter(run) == encounter, "Круг перехода этого уровня уже недоступен.");
            Expedition.Require(member != null && member.Present && member.Connected && !member.Dead,
                "Дождитесь возвращения в испытание.");
            var serverRadius = Radius + ServerPositionTolerance;
            Expedition.Require(Contains(run, position, serverRadius), "Войдите в круг в центре арены.");
            Expedition.Require(run.Level < Expedition.LevelsPerStage || nextWorldBossDefeated,
                "Для следующего этапа сначала победите его босса в обычном мире.");
        }
    }

    /// <summary>
    /// Per-caller edge detector that returns true once per entry into the circle.
    /// </summary>
    public sealed class CircleEntry
    {
        private string encounter = "";
        private bool armed;

        /// <summary>
        /// When the encounter changes, a player already inside starts disarmed and must step out
        /// first. Example: after a new encounter seen outside, the next inside step returns true;
        /// further inside steps return false until the player leaves. An empty encounter resets
        /// everything.
        /// </summary>
        public bool Step(string current, bool inside)
        {
            if (current.Length == 0)
            {
                encounter = "";
                armed = false;
                return false;
            }
            if (encounter != current)
            {
                encounter = current;
                armed = !inside;
                return false;
            }
            if (!inside) { armed = true; return false; }
            if (!armed) return false;
            armed = false;
            return true;
        }
    }

    public sealed class CirclePresence
    {
        public long PlayerId;
        public Position Position;
        public bool Eligible;
    }

    /// <summary>
    /// Turns the whole party's presence in the circle into a three second countdown that fires once
    /// for each circle token.
    /// </summary>
    public sealed class PartyCircle
    {
        public const long CountdownMs = 3000;
        public const float Radius = NextLevelCircle.Radius;
        private string token = "";
        private string roster = "";
        private readonly HashSet<long> armed = new HashSet<long>();
        private bool fired;
        public long EndsAtMs { get; private set; }

        /// <summary>
        /// Start uses the ready circle in Ready or Failed; Advance uses the altar in Intermission
        /// when a next level exists. Otherwise there is no action.
        /// </summary>
        public static CircleAction Action(RunState run)
        {
            if (run == null || !run.HasCheckpoint || ArenaSites.Current(run)?.Ready != true) return CircleAction.None;
            if (run.Phase == RunPhase.Ready || run.Phase == RunPhase.Failed) return CircleAction.Start;
            return run.Phase == RunPhase.Intermission && NextLevelCircle.HasNext(run)
                ? CircleAction.Advance : CircleAction.None;
        }

        /// <summary>
        /// Including the phase number gives different tokens to Failed and Intermission in the same
        /// encounter, so Update resets its state between them.
        /// </summary>
        public static string Token(RunState run)
        {
            return Action(run) == CircleAction.None ? "" : NextLevelCircle.Encounter(run) + ":" + (int)run.Phase;
        }

        public static Position Center(RunState run)
        {
            if (Action(run) == CircleAction.None) return null;
            return Action(run) == CircleAction.Start ? ArenaSites.Current(run)?.ReadyCircle : ArenaSites.Current(run)?.Altar;
        }

        public static bool Contains(RunState run, Position position)
        {
            var center = Center(run);
            if (center == null || position == null) return false;
            var dx = position.X - center.X;
            var dy = position.Y - center.Y;
            var dz = position.Z - center.Z;
            // The height limit here is Radius (3), not the two units used by NextLevelCircle.
            return dx * dx + dz * dz <= Radius * Radius && dy >= -.5f && dy <= Radius;
        }

        /// <summary>
        /// Every call clears each member's Ready and recomputes it, so Ready here means standing in
        /// the circle. A member must be observed outside before standing inside counts, and must
        /// also be eligible. A roster change, including a death flag, restarts the countdown.
        /// ToDictionary throws on duplicate player ids in observations.
        /// </summary>
        public CircleAction Update(RunState run, IEnumerable<CirclePresence> observations, long now, bool enabled)
        {
            var circle = Token(run);
            if (token != circle)
            {
                token = circle;
                roster = "";
                armed.Clear();
                EndsAtMs = 0;
                fired = false;
            }
            var party = run.Members.Where(m => m.Present && m.Connected).OrderBy(m => m.PlayerId).ToArray();
            var currentRoster = string.Join(",", party.Select(m => m.PlayerId + ":" + m.Dead));
            if (currentRoster != roster)
            {
                roster = currentRoster;
                EndsAtMs = 0;
            }
            var seen = observations.ToDictionary(p => p.PlayerId);
            foreach (var member in run.Members)
            {
                member.Ready = false;
                if (circle.Length == 0 || !member.Present || !member.Connected || member.Dead ||
                    !seen.TryGetValue(member.PlayerId, out var presence) || presence.Position == null)
                {
                    armed.Remove(member.PlayerId);
                    continue;
                }
                var inside = Contains(run, presence.Position);
                if (!inside) armed.Add(member.PlayerId);
                member.Ready = inside && armed.Contains(member.PlayerId) && presence.Eligible;
            }
            // Dead members stay in the party with Ready false, so the countdown cannot run while
            // any present member is dead.
            if (!enabled || circle.Length == 0 || party.Length == 0 ||
                party.Any(m => !m.Ready)) EndsAtMs = 0;
            else if (!fired && EndsAtMs == 0) EndsAtMs = checked(now + CountdownMs);
            // A value of 0 in the run means no countdown is running.
            run.CircleEndsAtMs = EndsAtMs;
            // After firing, Update returns None until the token changes.
            if (fired || EndsAtMs == 0 || now < EndsAtMs) return CircleAction.None;
            fired = true;
            return Action(run);
        }
    }
}
