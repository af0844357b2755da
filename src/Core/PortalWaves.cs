using System;
using System.Linq;

namespace DreadRifts.Core
{
    /// <summary>
    /// Brings each wave through the arena's 12 arches on the run's portal clock, which only runs
    /// during the fight. A wave comes in groups of up to three (slots 0 to 2, the arch's lanes);
    /// each group gets the next arch, and the groups open one after another so that at most one
    /// arch is lit at a time.
    /// </summary>
    public static class PortalWaves
    {
        private const int Portals = 12;
        private const int SlotsPerGroup = 3;
        /// <summary>
        /// The opening ramp of ArenaPortals.
        /// </summary>
        private const int RampMs = 2000;
        /// <summary>
        /// Time between two slots of a group, so a group's arch stays lit 2 s + 3 * 1 s = 5 s.
        /// </summary>
        private const int GapMs = 1000;

        /// <summary>
        /// Queues the wave after CurrentWave, one record for each of its spawn plans, and makes it
        /// the current wave. Its first group opens once the arches already scheduled are done.
        /// </summary>
        public static void Plan(RunState run, int wave)
        {
            Expedition.Require(wave == run.CurrentWave + 1, "Waves come in order.");
            var plans = Encounters.Wave(run, wave);
            var opensAt = QueueEnd(run);
            var portal = 0;
            for (var index = 0; index < plans.Length; index++)
            {
                var slot = index % SlotsPerGroup;
                if (slot == 0)
                {
                    if (index > 0) opensAt += RampMs + SlotsPerGroup * GapMs;
                    portal = TakePortal(run);
                }
                var record = new EnemyRecord { Id = plans[index].Id, Prefab = plans[index].Prefab, Boss = plans[index].Boss, Wave = wave };
                Schedule(record, portal, slot, opensAt);
                run.Enemies.Add(record);
            }
            run.CurrentWave = wave;
        }

        /// <summary>
        /// How long the record's arch stays lit: the ramp, then one gap for each of its group's
        /// slots.
        /// </summary>
        public static long Duration(EnemyRecord record)
        {
            return RampMs + (long)SlotsPerGroup * record.PortalGapMs;
        }

        /// <summary>
        /// A record of the group whose arch is lit at this clock, or null.
        /// </summary>
        public static EnemyRecord ActiveGroup(RunState run, long clock)
        {
            return run.Enemies.FirstOrDefault(x => x.PortalIndex >= 0 && x.PortalOpensAtMs <= clock && clock < x.PortalOpensAtMs + Duration(x));
        }

        /// <summary>
        /// The queued record due first: its slot comes 2 s after its arch opens plus one gap for
        /// each earlier slot, and the earlier slots of its group are out. Null when none is due.
        /// </summary>
        public static EnemyRecord Due(RunState run)
        {
            return run.Enemies
                .Where(x => Pending(x) && DueAt(x) <= run.PortalClockMs && !run.Enemies.Any(o => Pending(o) &&
                    o.PortalIndex == x.PortalIndex && o.PortalOpensAtMs == x.PortalOpensAtMs && o.PortalSlot < x.PortalSlot))
                .OrderBy(DueAt).FirstOrDefault();
        }

        /// <summary>
        /// Still waiting in an arch: it has one, has not come out and is not dead.
        /// </summary>
        public static bool Pending(EnemyRecord record)
        {
            return record.PortalIndex >= 0 && !record.PortalReleased && !record.Dead;
        }

        public static void Advance(RunState run, long elapsedMs)
        {
            run.PortalClockMs = checked(run.PortalClockMs + elapsedMs);
        }

        /// <summary>
        /// A released enemy whose object is gone queues again alone, on the next arch, opening
        /// after every arch already scheduled.
        /// </summary>
        public static void RequeueMissing(RunState run, EnemyRecord record)
        {
            Expedition.Require(record.PortalIndex >= 0 && record.PortalReleased && !record.Dead, "This enemy is not missing from an arch.");
            var opensAt = QueueEnd(run);
            record.NetworkId = "";
            Schedule(record, TakePortal(run), 0, opensAt);
        }

        /// <summary>
        /// A client's estimate: the stored clock plus the time since the server stamped it, while
        /// the run is in combat.
        /// </summary>
        public static long PredictClock(RunState run, long serverNow)
        {
            if (run.Phase != RunPhase.Combat || run.PortalClockAtMs <= 0) return run.PortalClockMs;
            return run.PortalClockMs + Math.Max(0, serverNow - run.PortalClockAtMs);
        }

        private static long DueAt(EnemyRecord record)
        {
            return record.PortalOpensAtMs + RampMs + (long)record.PortalSlot * record.PortalGapMs;
        }

        /// <summary>
        /// The clock, or the end of the last arch already scheduled if that is later.
        /// </summary>
        private static long QueueEnd(RunState run)
        {
            var end = run.PortalClockMs;
            foreach (var record in run.Enemies.Where(x => x.PortalIndex >= 0))
                end = Math.Max(end, record.PortalOpensAtMs + Duration(record));
            return end;
        }

        /// <summary>
        /// The arch RunState.NextPortal names; NextPortal moves on to the one after it.
        /// </summary>
        private static int TakePortal(RunState run)
        {
            var portal = run.NextPortal;
            run.NextPortal = (portal + 1) % Portals;
            return portal;
        }

        private static void Schedule(EnemyRecord record, int portal, int slot, long opensAt)
        {
            record.PortalIndex = portal;
            record.PortalSlot = slot;
            record.PortalOpensAtMs = opensAt;
            record.PortalGapMs = GapMs;
            record.PortalReleased = false;
        }
    }
}
