/*
 * Runs the server side of the expeditions. It loads a per-world save, reconnects saved gates,
 * guardians, keys and enemies to live network objects, answers client requests, and drives timed
 * work. Tick calls Load lazily and then runs arena search, portal spawning, loot collection, party
 * circles and a once-per-second pass over sessions and waves. Receive validates the sender and
 * dispatches each command to a handler that changes the loaded WorldState. Almost every change is
 * followed by Save, which raises the world revision. A non-empty fault stops Tick, and Receive
 * then answers every request with that message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DreadRifts.Core;
using Jotunn.Managers;
using UnityEngine;
namespace DreadRifts.Runtime;
/// <summary>
/// Only world and the objects inside it are written by Save. Every dictionary and timer field here
/// is runtime bookkeeping that Reset clears and later ticks rebuild.
/// </summary>
internal sealed class RiftServer
{
    /// <summary>
    /// Latest circle presence report from one member: the encounter token it was sent for, its
    /// arrival time on RiftWire.Now, and the client's eligibility flag.
    /// </summary>
    private sealed class CirclePulse { public string Token; public long At; public bool Eligible; }
    private readonly Plugin plugin;
    /// <summary>
    /// Keyed by PulseKey, for example "run42:1001". Entries are overwritten, never removed one by
    /// one, and only count while they are fresh.
    /// </summary>
    private readonly Dictionary<string, CirclePulse> circlePulses = new();
    /// <summary>
    /// One PartyCircle per run id, created on first use in TickPartyCircles and never saved.
    /// </summary>
    private readonly Dictionary<string, PartyCircle> partyCircles = new();
    /// <summary>
    /// Null until Load succeeds. While null, Tick does nothing and Receive rejects requests.
    /// </summary>
    private WorldState? world;
    private AtomicStore<WorldState>? store;
    /// <summary>
    /// Set by a failed Load or Save. Once non-empty, Load is not retried until Reset clears it.
    /// </summary>
    private string fault = "";
    /// <summary>
    /// Maps network peer uid to player id. Receive fills it for authenticated commands, and Tick
    /// drops peers that have left.
    /// </summary>
    private readonly Dictionary<long,long> sessions = new();
    /// <summary>
    /// Last position seen per peer. PlayerPosition falls back to it when the character object can't
    /// be found.
    /// </summary>
    private readonly Dictionary<long,Vector3> observedPositions = new();
    /// <summary>
    /// Altar hit ids mapped to their arrival time, so a repeated altar_hit subtracts damage only
    /// once. Tick prunes entries older than 180000 ms.
    /// </summary>
    private readonly Dictionary<string,long> altarHits = new();
    /// <summary>
    /// Searches still in progress, keyed "runId:stage". A search is removed once its site is
    /// reserved.
    /// </summary>
    private readonly Dictionary<string,BiomeArenaSearch> arenaSearches = new();
    /// <summary>
    /// Run ids whose checkpoint Load cleared because they had no current arena site. PrepareArena
    /// moves their surviving enemies once a new checkpoint exists.
    /// </summary>
    private readonly HashSet<string> arenaMigrations = new();
    /// <summary>
    /// Thresholds on Time.unscaledTime that each sub-tick checks before running. Zero means run on
    /// the next call.
    /// </summary>
    private float nextTick, nextCircleTick, nextLootTick, lastPortalTick;
    /// <summary>
    /// Round-robin index into the runs that still need an arena site.
    /// </summary>
    private int arenaSearchTurn;

    public RiftServer(Plugin plugin) => this.plugin = plugin;
    /// <summary>
    /// Returns null when nothing is loaded or no run has the id.
    /// </summary>
    public RunState? FindRun(string id)
    {
        WorldState? state = world;
        return state == null ? null : state.Runs.FirstOrDefault(x => x.Id == id);
    }
    /// <summary>
    /// Out-of-range stages return false instead of indexing past the key table. For example, asking
    /// about stage + 1 from the last stage always gives false.
    /// </summary>
    private bool WorldBoss(int stage) => stage >= 0 && stage < StageCatalog.Stages.Length && ZoneSystem.instance.GetGlobalKey(StageCatalog.WorldDefeatKeys[stage]);

    /// <summary>
    /// Called at the start of every Tick and Receive. It returns at once when already loaded or
    /// faulted, and waits until ZoneSystem and ZDOMan exist.
    /// </summary>
    private void Load()
    {
        if (world != null || fault.Length > 0 || !ZoneSystem.instance || ZDOMan.instance == null) return;
        try
        {
            string worldId = ZNet.instance.GetWorldUID().ToString();
            // One save file per world uid, kept in a DreadRifts folder under the BepInEx config
            // path.
            store = new AtomicStore<WorldState>(Path.Combine(Paths.ConfigPath, "DreadRifts", "world-" + worldId + ".dat"));
            world = store.Load();
            // Only schema version 1 is accepted. Any other version throws and is recorded as the
            // fault.
            Expedition.Require(world.SchemaVersion == 1, "Unsupported expedition save version.");
            // A save with an empty WorldId is claimed by this world on the next line. A different
            // id throws.
            Expedition.Require(world.WorldId.Length == 0 || world.WorldId == worldId, "Expedition save belongs to another world.");
            world.WorldId = worldId;
            // Live objects are matched to saved records before the runs are paused below.
            RebindLoadedObjects();
            foreach (RunState run in world.Runs)
            {
                // These fields are wall-clock timers, so they are cleared rather than carried
                // across a restart.
                run.PortalClockAtMs = 0;
                run.CircleEndsAtMs = 0;
                run.CircleMessage = "";
                foreach (ArenaSite site in run.ArenaSites) BiomeArenaPlacement.Register(site);
                // A run with a checkpoint but no current site loses the checkpoint. PrepareArena
                // relocates its enemies later through arenaMigrations.
                if (ArenaSites.Current(run) == null && run.HasCheckpoint) { run.HasCheckpoint = false; arenaMigrations.Add(run.Id); }
                // Nobody counts as connected after a load until they send hello or enter again.
                foreach (Member member in run.Members) { member.Connected = false; member.Ready = false; }
                // Every active run is paused and remembers its previous phase. Runs already Paused
                // or Complete keep their phase.
                if (run.Phase is not RunPhase.Paused and not RunPhase.Complete) { run.PhaseBeforePause = run.Phase; run.Phase = RunPhase.Paused; }
            }
            Save();
        }
        catch (Exception exception) { fault = exception.Message; plugin.Fail(exception); }
    }
    /// <summary>
    /// Matches saved gate, guardian, key and actor records to existing network objects by their
    /// custom string and int fields. Objects that match nothing or are surplus are destroyed.
    /// </summary>
    private void RebindLoadedObjects()
    {
        ZDO[] objects = [.. RiftWire.NetworkObjects()];
        foreach (GateState gate in world!.Gates)
        {
            // When no gate object carries this gate's id, an untagged gate object is adopted only
            // if exactly one lies within 0.1 units of the saved position. With zero or several
            // candidates it stays unbound.
            if (objects.FirstOrDefault(x => x.GetPrefab() == RiftAssets.Gate.GetStableHashCode() && x.GetString("dr_gate_id") == gate.Id) == null)
            {
                ZDO[] candidates = [.. objects.Where(x => x.GetPrefab() == RiftAssets.Gate.GetStableHashCode() && x.GetString("dr_gate_id").Length == 0 && Vector3.Distance(x.GetPosition(), RiftWire.Vec(gate.Position)) < 0.1f)];
                if (candidates.Length == 1) candidates[0].Set("dr_gate_id", gate.Id);
            }
            // Only guardians of the current generation are considered. Copies from older
            // generations are not touched here.
            ZDO[] guardians = [.. objects.Where(x => x.GetString("dr_gate") == gate.Id && x.GetInt("dr_generation") == gate.GuardianGeneration)];
            // Prefers the object with the recorded identity, otherwise the first match. If the
            // gate records no living guardian, nothing is kept and every match is destroyed below.
            ZDO? guardian = !gate.GuardianAlive ? null : guardians.FirstOrDefault(x => RiftWire.Identity(x) == gate.GuardianNetworkId) ?? guardians.FirstOrDefault();
            gate.GuardianNetworkId = guardian == null ? "" : RiftWire.Identity(guardian);
            foreach (ZDO duplicate in guardians.Where(x => x != guardian)) RemoveNetworkObject(duplicate);
            foreach (KeyGrant grant in gate.KeyGrants)
            {
                ZDO? key = objects.FirstOrDefault(x => x.GetString("dr_key_grant") == grant.Id);
                // A key object that already exists marks its grant as confirmed, so GuardianDeath
                // will not spawn a second key for it.
                if (key != null) { grant.DropNetworkId = RiftWire.Identity(key); grant.SpawnConfirmed = true; }
            }
        }
        foreach (RunState run in world.Runs)
        {
            // All objects tagged with this run. Anything not kept by the loop below is treated as
            // an orphan.
            ZDO[] actors = [.. objects.Where(x => x.GetString("dr_run") == run.Id)];
            HashSet<ZDO> keep = new();
            foreach (EnemyRecord actor in run.Enemies.Where(x => !x.Dead))
            {
                // A live object must match the actor id, phase, stage, floor, attempt and expected
                // prefab. An object left over from an earlier attempt or floor fails this check
                // and is removed.
                ZDO[] candidates = [.. actors.Where(x => x.GetString("dr_actor") == actor.Id && x.GetInt("dr_phase") == actor.PhaseIndex && x.GetInt("dr_stage") == run.Stage && x.GetInt("dr_floor") == run.Level && x.GetInt("dr_attempt") == run.Attempt && x.GetPrefab() == ActorLifecycle.ExpectedPrefab(run, actor).GetStableHashCode())];
                ZDO? bound = candidates.FirstOrDefault(x => RiftWire.Identity(x) == actor.NetworkId) ?? candidates.FirstOrDefault();
                actor.NetworkId = bound == null ? "" : RiftWire.Identity(bound);
                // A bound actor no longer waits for its next phase. A portal actor is marked
                // released so that, if its object later vanishes, ReconcileActors requeues it.
                if (bound != null) { keep.Add(bound); actor.AwaitingNextPhase = false; if (actor.PortalIndex >= 0) actor.PortalReleased = true; }
            }
            // Objects of dead actors and objects no record claims are destroyed here.
            foreach (ZDO orphan in actors.Where(x => !keep.Contains(x))) RemoveNetworkObject(orphan);
        }
    }
    /// <summary>
    /// Raises Revision before writing, so the Revision in View replies changes with every
    /// successful save. On failure the fault is set, which halts Tick, and the exception goes back
    /// to the caller.
    /// </summary>
    private void Save()
    {
        try
        {
            world!.Revision++;
            store!.Save(world);
        }
        catch (Exception exception)
        {
            fault = "Сохранение экспедиции недоступно: " + exception.Message;
            throw;
        }
    }
    /// <summary>
    /// Marks the current encounter as cleared once, then holds the loot table closed for 1500 ms.
    /// For example, with Now at 20000, TickArenaLoot waits until 21500 before storing anything.
    /// </summary>
    private void BeginLootCollection(RunState run)
    {
        string encounter = NextLevelCircle.Encounter(run);
        if (!run.ClearedLootRounds.Contains(encounter)) run.ClearedLootRounds.Add(encounter);
        run.LootSettled = false;
        run.LootCollectAfterMs = RiftWire.Now + 1500;
        run.CircleEndsAtMs = 0;
    }
    /// <summary>
    /// Runs at most every 0.25 s. For each run it records loot objects on the ground, then stores
    /// pending loot in the warehouse once the table is open.
    /// </summary>
    private void TickArenaLoot()
    {
        if (Time.unscaledTime < nextLootTick) return;
        nextLootTick = Time.unscaledTime + 0.25f;
        // Only objects carrying a loot id are loot. The list is built once and shared by every
        // run.
        ZDO[] networkObjects = [.. RiftWire.NetworkObjects().Where(z => z.GetString("dr_loot_id").Length > 0)];
        foreach (RunState run in world!.Runs)
        {
            bool dirty = false, keepForRetry = false;
            List<ZDO> expired = [];
            foreach (ZDO zdo in networkObjects.Where(x => x.GetString("dr_loot_run") == run.Id))
            {
                string id = zdo.GetString("dr_loot_id"), round = zdo.GetString("dr_loot_round");
                ArenaLootEntry? record = run.ArenaLoot.FirstOrDefault(x => x.Id == id);
                string payloadText = zdo.GetString("dr_loot_payload");
                // The payload isn't written yet, so this object is skipped and collection is
                // blocked for this pass.
                if (payloadText.Length == 0) { keepForRetry = true; continue; }
                bool knownSource = run.LootSources.Contains(round + "|" + zdo.GetString("dr_loot_actor"));
                // Loot with no record and no registered round|actor source is also left for a
                // later pass, and it also blocks collection.
                if (record == null && !knownSource) { keepForRetry = true; continue; }
                ItemPayload payload = DataCodec.Decode<ItemPayload>(payloadText);
                // The decoded prefab must hash to the object's prefab. A mismatch throws out of
                // Tick.
                Expedition.Require(payload.Prefab.GetStableHashCode() == zdo.GetPrefab(), "Arena loot prefab changed.");
                dirty |= RoundLoot.Record(run, id, round, RiftWire.Pos(zdo.GetPosition()), payload);
                // RoundLoot.Record is expected to create the entry, and First throws if it didn't.
                record = run.ArenaLoot.First(x => x.Id == id);
                if (record.Stored) expired.Add(zdo);
            }
            // The table opens in Intermission or Complete, or while paused from Intermission. It
            // also needs the collect delay to have passed and no object deferred in this pass.
            bool tableAvailable = (run.Phase is RunPhase.Intermission or RunPhase.Complete || (run.Phase == RunPhase.Paused && run.PhaseBeforePause == RunPhase.Intermission)) && RiftWire.Now >= run.LootCollectAfterMs && !keepForRetry;
            if (tableAvailable)
            {
                ArenaLootEntry[] pending = [.. run.ArenaLoot.Where(x => !x.Stored)];
                if (pending.Length > 0)
                {
                    // Origins of at most 24 pending entries are kept for the client view.
                    run.LootOrigins = pending.Take(24).Select(x => x.Origin.Copy()).ToList();
                    run.LootCollectedUnits = RoundLoot.StoreAfterVictory(run);
                    run.LootCollectedAtMs = RiftWire.Now;
                    dirty = true;
                }
                if (!run.LootSettled) { run.LootSettled = true; dirty = true; }
                // On the final level of the last stage, a run in Intermission becomes Complete
                // once its loot is settled.
                if (run.Level == Expedition.LevelsPerStage && run.Stage + 1 == StageCatalog.Stages.Length && run.Phase == RunPhase.Intermission)
                {
                    run.Phase = RunPhase.Complete;
                    dirty = true;
                }
                // Adds ground objects whose entry is now stored so they are removed too, without
                // listing any object twice.
                foreach (ZDO zdo in networkObjects.Where(x => x.GetString("dr_loot_run") == run.Id && run.ArenaLoot.Any(e => e.Id == x.GetString("dr_loot_id") && e.Stored)))
                    if (!expired.Contains(zdo)) expired.Add(zdo);
            }
            // Saves and broadcasts before the objects are destroyed.
            if (dirty) { Save(); SendRunState(run); }
            foreach (ZDO zdo in expired) RemoveNetworkObject(zdo);
        }
    }
    private static string PulseKey(RunState run, long player) => run.Id + ":" + player;
    /// <summary>
    /// Reports are accepted only from present, connected members and only for the current token. A
    /// stale token is ignored silently.
    /// </summary>
    private void ReceiveCirclePresence(RunState run, Member member, RiftRequest request)
    {
        if (!member.Present || !member.Connected || request.Encounter != PartyCircle.Token(run)) return;
        circlePulses[PulseKey(run, member.PlayerId)] = new CirclePulse { Token = request.Encounter, At = RiftWire.Now, Eligible = request.Flag };
    }
    /// <summary>
    /// Every 0.1 s, builds a presence list per run and lets that run's PartyCircle choose to start
    /// or advance the run. It broadcasts only when the circle stamp changes.
    /// </summary>
    private void TickPartyCircles()
    {
        if (Time.unscaledTime < nextCircleTick) return;
        nextCircleTick = Time.unscaledTime + .1f;
        long now = RiftWire.Now;
        foreach (RunState run in world!.Runs)
        {
            if (!partyCircles.TryGetValue(run.Id, out PartyCircle? circle)) partyCircles[run.Id] = circle = new();
            // Snapshot taken before any change. It is compared at the end to decide whether to
            // broadcast.
            string previous = CircleStamp(run);
            string token = PartyCircle.Token(run);
            CircleAction wanted = PartyCircle.Action(run);
            List<CirclePresence> observations = [];
            foreach (Member member in run.Members.Where(x => x.Present && x.Connected))
            {
                long peer = PeerFor(member.PlayerId);
                // The host's own player is checked directly. A remote member needs a peer whose
                // character object exists.
                bool exists = peer == ZNet.GetUID()
                    ? Player.m_localPlayer && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting()
                    : ZNet.instance.GetPeer(peer) is ZNetPeer peerObject && ZDOMan.instance.GetZDO(peerObject.m_characterID) != null;
                // A member is counted only if its pulse is for this token, is flagged eligible,
                // and is at most 1000 ms old. A pulse at 10000 seen at 11200 is 1200 ms old and
                // does not count.
                bool pulse = circlePulses.TryGetValue(PulseKey(run, member.PlayerId), out CirclePulse? observed) && observed.Token == token && observed.Eligible && now - observed.At <= 1000;
                // Position is null when the member has no session (peer 0) or no live character.
                observations.Add(new CirclePresence { PlayerId = member.PlayerId, Position = peer != 0 && exists ? RiftWire.Pos(PlayerPosition(peer)) : null, Eligible = exists && pulse && !member.Dead });
            }
            bool pending = HasPending(run);
            // Starting needs the world boss of the current stage. Advancing needs either a
            // non-final level or the next stage's boss, and WorldBoss returns false for the stage
            // after the last one.
            bool worldGateMet = wanted == CircleAction.Start ? WorldBoss(run.Stage) : run.Level < Expedition.LevelsPerStage || WorldBoss(run.Stage + 1);
            bool available = run.LootSettled && !pending && worldGateMet;
            // The message shows the first blocking reason in order: loot not settled, then pending
            // transfers, then the missing world boss.
            run.CircleMessage = !run.LootSettled ? "Добыча собирается на склад…" : pending ? "Завершается перенос предметов…" : !worldGateMet ? "Сначала победите босса этого этапа в обычном мире" : "";
            CircleAction action = circle.Update(run, observations, now, available);
            if (action == CircleAction.Start)
            {
                // The altar health passed in is computed from the party at the moment the circle
                // fires.
                Expedition.Begin(run, WorldBoss(run.Stage), now, StageCatalog.Waves(run.Level), Encounters.AltarHealthForParty(run));
                run.CircleEndsAtMs = 0;
                Save();
            }
            else if (action == CircleAction.Advance)
            {
                // A true result from Advance means a new arena is needed, so it is prepared right
                // away. Readiness is then cleared for everyone.
                if (Expedition.Advance(run, StageCatalog.Stages.Length, WorldBoss(run.Stage + 1))) PrepareArena(run);
                foreach (Member member in run.Members) member.Ready = false;
                run.CircleEndsAtMs = 0;
                Save();
            }
            if (previous != CircleStamp(run)) SendRunState(run);
        }
    }

    /// <summary>
    /// Joins the fields whose change must reach clients, including the ready player ids, into one
    /// comparable string.
    /// </summary>
    private static string CircleStamp(RunState run) => run.Phase + ":" + run.Stage + ":" + run.Level + ":" + run.CircleEndsAtMs + ":" + run.CircleMessage + ":" + string.Join(",", run.Members.Where(m => m.Ready).Select(m => m.PlayerId));
    /// <summary>
    /// Members with no session resolve to peer 0 and are skipped.
    /// </summary>
    private void SendRunState(RunState run)
    {
        foreach (Member member in run.Members.Where(x => x.Present && x.Connected))
        {
            long peer = PeerFor(member.PlayerId);
            if (peer != 0) plugin.Wire.Reply(peer, View(run, member.PlayerId, "state"));
        }
    }
    /// <summary>
    /// Advances portal waves by the real time between ticks, at most once per 0.1 s. Ticks at 5.00
    /// s and 5.15 s give 150 ms. The first tick after Reset counts 0.
    /// </summary>
    private void TickPortals()
    {
        float now = Time.unscaledTime;
        if (now - lastPortalTick < .1f) return;
        long elapsedMs = lastPortalTick == 0 ? 0 : (long)((now - lastPortalTick) * 1000);
        lastPortalTick = now;
        // When timeScale is 0, the tick time still moves forward, so the paused interval is never
        // credited to the waves.
        if (Time.timeScale <= 0f) return;
        foreach (RunState run in world!.Runs.Where(Expedition.IsCombat))
        {
            // The portal clock stamp is refreshed for every combat-type run, even ones skipped
            // below.
            run.PortalClockAtMs = RiftWire.Now;
            if (run.Phase != RunPhase.Combat || !run.HasCheckpoint || !run.Members.Any(m => m.Connected && m.Present)) continue;
            // If the arena isn't loaded yet, the run's waves don't advance this tick.
            ArenaRuntime? arena = ArenaRuntime.Find(run.Id, RiftWire.Vec(run.Checkpoint));
            if (arena == null) continue;
            PortalWaves.Advance(run, elapsedMs);
            EnemyRecord? scheduled = PortalWaves.Due(run);
            if (scheduled == null) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(ActorLifecycle.ExpectedPrefab(run, scheduled));
            // A missing enemy prefab throws out of Tick instead of skipping the spawn.
            if (!prefab) throw new InvalidOperationException("Противник для арки недоступен: " + scheduled.Prefab);
            // If the portal can't take the actor now, nothing is recorded here.
            if (arena.TryPortalSpawn(scheduled.PortalIndex, scheduled.PortalSlot, prefab, out Vector3 arrival))
                SpawnActor(run, scheduled, arrival, Quaternion.LookRotation(-ArenaPortals.Direction(scheduled.PortalIndex), Vector3.up));
        }
    }
    /// <summary>
    /// Creates a persistent object tagged with run, actor, phase, stage, floor and attempt. These
    /// are the same fields RebindLoadedObjects and RequireActorOwner check. The binding is saved
    /// before ownership is released with SetOwner(0).
    /// </summary>
    private void SpawnActor(RunState run, EnemyRecord actor, Vector3 position, Quaternion rotation)
    {
        // Without a matching wave plan, a minimal plan with the record's id and prefab is used, so
        // spawn.Level keeps its default.
        SpawnPlan spawn = Encounters.Wave(run, actor.Wave).FirstOrDefault(x => x.Id == actor.Id) ?? new SpawnPlan { Id = actor.Id, Prefab = actor.Prefab };
        string prefab = ActorLifecycle.ExpectedPrefab(run, actor);
        ZDO zdo = CreateNetworkObject(prefab, position);
        zdo.SetRotation(rotation);
        zdo.Set("dr_run", run.Id); zdo.Set("dr_actor", actor.Id); zdo.Set("dr_phase", actor.PhaseIndex);
        zdo.Set("dr_stage", run.Stage); zdo.Set("dr_floor", run.Level); zdo.Set("dr_attempt", run.Attempt);
        // The FrozenKing_p2 prefab always gets a health factor of 1. All others use the difficulty
        // factor.
        zdo.Set("dr_health", prefab == "FrozenKing_p2" ? 1f : StageCatalog.HealthFactor(run.Difficulty));
        zdo.Set("dr_damage", StageCatalog.DamageFactor(run.Difficulty));
        // In Defend levels, actors at even positions in Enemies are flagged dr_altar.
        zdo.Set("dr_altar", Expedition.Objective(run.Level) == ObjectiveKind.Defend && run.Enemies.IndexOf(actor) % 2 == 0);
        zdo.Set("dr_portal", actor.PortalIndex);
        zdo.Set(ZDOVars.s_level, spawn.Level);
        // The old network id is cleared before Bind records the new one.
        actor.NetworkId = "";
        ActorLifecycle.Bind(run, actor.Id, actor.PhaseIndex, prefab, RiftWire.Identity(zdo));
        Save();
        zdo.SetOwner(0);
    }
    /// <summary>
    /// Does nothing when nothing was loaded and there is no fault. Otherwise it drops all state so
    /// the next Tick loads again from disk.
    /// </summary>
    public void Reset()
    {
        if (world == null && store == null && fault.Length == 0) return;
        world = null; store = null; fault = "";
        sessions.Clear(); observedPositions.Clear(); altarHits.Clear();
        nextTick = 0f; lastPortalTick = 0f;
        partyCircles.Clear(); circlePulses.Clear(); nextCircleTick = 0f;
        nextLootTick = 0f;
        arenaSearches.Clear(); arenaSearchTurn = 0; arenaMigrations.Clear();
        BiomeArenaPlacement.Reset();
        ArenaRuntime.Reset();
    }
    /// <summary>
    /// Sub-ticks run every call on their own timers. Session cleanup, wave progression and state
    /// broadcasts run once per second.
    /// </summary>
    public void Tick()
    {
        Load();
        if (world == null || fault.Length > 0) return;
        SearchArenaSites();
        TickPortals();
        TickArenaLoot();
        TickPartyCircles();
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 1f;
        // The host's own uid counts as a peer only when a game is running and the process isn't
        // headless.
        long[] peers = [.. ZNet.instance.GetPeers().Select(x => x.m_uid).Concat(Game.instance && !GUIManager.IsHeadless() ? [ZNet.GetUID()] : [])];
        // Sessions whose peer is gone are disconnected from every run they were connected to, with
        // one save per departed peer.
        foreach (long peer in sessions.Keys.Where(x => !peers.Contains(x)).ToArray())
        {
            long player = sessions[peer];
            sessions.Remove(peer);
            observedPositions.Remove(peer);
            foreach (RunState run in world.Runs.Where(x => x.Members.Any(m => m.PlayerId == player && m.Connected)))
                Expedition.Disconnect(run, player);
            Save();
        }
        // Called only to refresh the cached positions in observedPositions.
        foreach (long peer in sessions.Keys)
            PlayerPosition(peer);
        // Snapshot of runs that have a connected, present member. Runs without one get no wave
        // progress or broadcast.
        foreach (RunState run in world.Runs.Where(x => x.Members.Any(m => m.Connected && m.Present)).ToArray())
        {
            // Combat work waits until the arena is ready, so waves never spawn into an unprepared
            // arena.
            if (PrepareArena(run) && run.Phase == RunPhase.Combat)
            {
                ReconcileActors(run);
                // The next wave or level end waits until every enemy is dead and the delay set by
                // ActorDeath has passed.
                if (run.Enemies.All(x => x.Dead) && RiftWire.Now >= run.NextWaveAtMs)
                {
                    // Respawns are released only after a real wave. At wave 0 there is nothing to
                    // release.
                    if (run.CurrentWave > 0) Expedition.ReleaseRespawnsAfterWave(run);
                    if (run.CurrentWave < run.TotalWaves)
                    {
                        SpawnWave(run);
                    }
                    else
                    {
                        Expedition.CompleteLevel(run);
                        BeginLootCollection(run);
                        // On the last level of a stage, each player in the battle roster gets the
                        // stage's material rewards.
                        if (run.Level == Expedition.LevelsPerStage) foreach (long player in run.BattleRoster) Warehouse.GrantReward(run, player, RewardItems(run));
                        Save();
                    }
                }
            }
            // Full state goes to every present, connected member each second, not only when
            // something changed.
            foreach (Member member in run.Members.Where(x => x.Present && x.Connected))
            {
                long peer = PeerFor(member.PlayerId);
                if (peer != 0) plugin.Wire.Reply(peer, View(run, member.PlayerId, "state"));
            }
        }
        // Altar hit ids older than 180000 ms are forgotten, so the dedup map stays bounded.
        foreach (string key in altarHits.Where(x => RiftWire.Now - x.Value > 180000).Select(x => x.Key).ToArray()) altarHits.Remove(key);
    }
    /// <summary>
    /// Handles one client command. Any exception becomes an error reply carrying the request's
    /// command and id, and exceptions that aren't InvalidOperationException are also passed to
    /// plugin.Fail.
    /// </summary>
    public void Receive(long sender, RiftRequest request)
    {
        Load();
        try
        {
            Expedition.Require(fault.Length == 0 && world != null, fault.Length > 0 ? fault : "Мир ещё загружается.");
            // Commands from an actor's owner are not tied to a player identity. The sender only
            // has to be the host or a ready peer.
            bool fromActorOwner = request.Command is "actor_dead" or "adopt" or "altar_hit";
            long player = fromActorOwner ? 0 : Authenticate(sender);
            if (fromActorOwner) Expedition.Require(sender == ZNet.GetUID() || ZNet.instance.GetPeer(sender)?.IsReady() == true, "Владелец противника не подключён.");
            else { sessions[sender] = player; PlayerPosition(sender); }
            if (request.Command == "hello")
            {
                // The latest run in which the player is still present is resumed. A reconnect goes
                // through Join with the stored return position.
                RunState? rejoined = world.Runs.LastOrDefault(x => x.Members.Any(m => m.PlayerId == player && m.Present));
                if (rejoined != null)
                {
                    Member returning = Expedition.RequireMember(rejoined, player);
                    if (!returning.Connected)
                    {
                        Expedition.Join(rejoined, player, returning.Name, returning.ReturnPosition);
                        if (!rejoined.HasCheckpoint) PrepareArena(rejoined);
                        Save();
                    }
                }
                // If there is no run to resume, the reply has no Run.
                plugin.Wire.Reply(sender, View(rejoined, player, "hello")); return;
            }
            if (request.Command is "gate_seen" or "gate_view" or "guardian" or "enter" or "open_gate" or "recover_gate" or "restart_gate")
            {
                GateRequest(sender, player, request); return;
            }
            // An actor death that names a gate is a guardian death, not a run enemy.
            if (request.Command == "actor_dead" && request.GateId.Length > 0) { GuardianDeath(sender, request); return; }
            RunState? run = FindRun(request.RunId);
            Expedition.Require(run != null, "Экспедиция не найдена.");
            // Actor-owner commands have no member, so memberObject is used only on player command
            // paths.
            Member? memberObject = fromActorOwner ? null : Expedition.RequireMember(run!, player);
            if (request.Command == "adopt")
            {
                Expedition.Require(run!.Phase == RunPhase.Combat, "Призыв вне боя.");
                ZDO? summon = RiftWire.Find(request.NetworkId);
                // A summon is accepted only if the sender owns it, it is tagged for this run's
                // current stage, floor and attempt, its actor id is "summon:" plus its network id,
                // and it stands inside the arena with 5 units of margin.
                Expedition.Require(summon != null && summon.GetOwner() == sender && summon.GetString("dr_run") == run.Id && summon.GetInt("dr_stage") == run.Stage && summon.GetInt("dr_floor") == run.Level && summon.GetInt("dr_attempt") == run.Attempt && request.ActorId == "summon:" + request.NetworkId && ArenaRuntime.Ensure(run).Geometry.Contains(summon.GetPosition(), 5), "Неверный призванный противник.");
                GameObject? prefab = ZNetScene.instance.GetPrefab(summon!.GetPrefab());
                Expedition.Require(prefab && prefab.GetComponent<Character>() && !prefab.GetComponent<Player>(), "Неизвестный призыв.");
                // A repeated adopt for the same actor id is ignored.
                if (!run.Enemies.Any(x => x.Id == request.ActorId)) { run.Enemies.Add(new EnemyRecord { Id = request.ActorId, NetworkId = request.NetworkId, Prefab = prefab!.name, Wave = run.CurrentWave }); Save(); }
                return;
            }
            if (request.Command == "view") { plugin.Wire.Reply(sender, View(run, player, "view")); return; }
            if (request.Command == "circle_presence") { ReceiveCirclePresence(run!, memberObject!, request); return; }
            // These commands are always refused. Readiness comes only from circle presence.
            if (request.Command is "ready" or "advance" or "circle") throw new InvalidOperationException("Для готовности оставайтесь всем отрядом в круге.");
            if (request.Command is "leave_gate" or "leave")
            {
                // leave_gate also requires a live character standing inside the arena's return
                // gate.
                if (request.Command == "leave_gate") Expedition.Require(memberObject!.Present && run!.HasCheckpoint && ArenaReturnGate.Contains(ArenaSites.Current(run), RequireLiveGatePosition(sender)), "Для выхода зайдите внутрь врат за точкой появления.");
                // With a checkpoint, the player must be inside the arena. Without one, the player
                // must be present and the run must not be in combat.
                if (run!.HasCheckpoint) RequirePresent(run, memberObject!, sender);
                else Expedition.Require(memberObject!.Present && !Expedition.IsCombat(run), "Дождитесь загрузки текущего боя.");
                Expedition.Require(!memberObject!.Dead && !HasPending(run, player), "Дождитесь возрождения и завершения переноса предметов.");
                Expedition.Leave(run, player);
                Save();
                RiftReply left = View(run, player, "leave");
                // The reply carries the member's stored return position so the client knows where
                // to go.
                left.Destination = memberObject.ReturnPosition.Copy();
                plugin.Wire.Reply(sender, left);
                return;
            }
            // When RecordDeath reports a change, it is saved. If the death failed the run, its
            // actors are cleared and the arena is prepared again.
            if (request.Command == "death") { Expedition.Require(memberObject!.Present, "Персонаж не в экспедиции."); if (Expedition.RecordDeath(run!, player, RiftWire.Now)) { Save(); if (run!.Phase == RunPhase.Failed) { RemoveActors(run); PrepareArena(run); Save(); } } plugin.Wire.Reply(sender, View(run!, player, request.Command)); return; }
            if (request.Command == "respawn") { RequirePresent(run!, memberObject!, sender); if (memberObject!.Dead) { Expedition.ConfirmRespawn(run!, player, RiftWire.Now); Save(); } plugin.Wire.Reply(sender, View(run!, player, request.Command)); return; }
            if (request.Command == "actor_dead") { ActorDeath(sender, run!, request); return; }
            // Each hit id counts once, and the amount must be above 0, below 100000 and not NaN.
            // With altar health 50 and a hit of 80, health clamps to 0 and the run fails.
            if (request.Command == "altar_hit") { RequireActorOwner(sender, run!, request); Expedition.Require(run!.Phase == RunPhase.Combat && Expedition.Objective(run.Level) == ObjectiveKind.Defend, "Алтарь сейчас не является целью."); Expedition.Require(request.Amount > 0f && request.Amount < 100000f && !float.IsNaN(request.Amount), "Некорректный урон."); if (!altarHits.ContainsKey(request.Id)) { altarHits[request.Id] = RiftWire.Now; run.AltarHealth = Math.Max(0, run.AltarHealth - request.Amount); if (run.AltarHealth <= 0) { Expedition.Fail(run); Save(); RemoveActors(run); PrepareArena(run); } Save(); } return; }
            // Only checks access and replies with the view. Nothing changes here.
            if (request.Command == "repair") { RequirePresent(run!, memberObject!, sender); Expedition.RequireWarehouseAccess(run!, player, false); Expedition.Require(!memberObject.Dead, "Дождитесь возрождения."); plugin.Wire.Reply(sender, View(run, player, "repair")); return; }
            if (request.Command == "bank") { SendBank(sender, run!, player, request.Page, request.Flag, request.Id); return; }
            if (request.Command == "deposit")
            {
                RequireServiceAccess(run!, memberObject!, sender);
                // Gate keys can't be deposited.
                Expedition.Require(!RiftAssets.IsGateKey(NativeItems.Decode(request.Item)), "Ключ врат остаётся при вас для повторного входа.");
                Transfer transfer = Warehouse.PrepareDeposit(run!, player, request.Id, request.Item, RiftWire.Now);
                // A prepared deposit clears the member's readiness.
                if (transfer.Phase == TransferPhase.Prepared) memberObject!.Ready = false;
                Save(); ReplyTransfer(sender, run!, player, transfer); return;
            }
            if (request.Command == "withdraw")
            {
                RequireServiceAccess(run!, memberObject!, sender);
                Transfer transfer = Warehouse.PrepareWithdrawal(run!, player, request.Id, request.EntryId, RiftWire.Now, request.RewardId);
                Save(); ReplyTransfer(sender, run!, player, transfer); return;
            }
            if (request.Command == "commit") { Transfer transfer = Warehouse.Commit(run!, player, request.Id); Save(); ReplyTransfer(sender, run!, player, transfer); return; }
            // The reply looks the transfer up with Single, so an unknown id throws here.
            if (request.Command == "cancel") { Warehouse.CancelUnapplied(run!, player, request.Id); Save(); ReplyTransfer(sender, run!, player, run!.Transfers.Single(x => x.Id == request.Id)); return; }
            throw new InvalidOperationException("Неизвестное действие экспедиции.");
        }
        catch (Exception exception) { plugin.Wire.Reply(sender, new RiftReply { Command = request.Command, Id = request.Id, Error = exception.Message }); if (exception is not InvalidOperationException) plugin.Fail(exception); }
    }
    /// <summary>
    /// All gate commands first need a gate-prefab object and the sender within 30 units of it. The
    /// gate is registered in the world on first contact.
    /// </summary>
    private void GateRequest(long sender, long player, RiftRequest request)
    {
        ZDO gateZdo = RiftWire.FindGate(request.GateId) ?? throw new InvalidOperationException("Врата не найдены.");
        Expedition.Require(gateZdo.GetPrefab() == RiftAssets.Gate.GetStableHashCode(), "Врата не найдены.");
        Expedition.Require(Vector3.Distance(PlayerPosition(sender), gateZdo.GetPosition()) <= 30, "Подойдите к вратам.");
        // The identity from RiftWire.GateIdentity is written to the object and replaces the
        // requested id.
        gateZdo.Set("dr_gate_id", RiftWire.GateIdentity(gateZdo)); request.GateId = RiftWire.GateIdentity(gateZdo);
        // A gate seen for the first time gets its guardian reserved 8000 ms ahead.
        bool applyReentryCooldown = !world!.Gates.Any(x => x.Id == request.GateId);
        GateState gate = Gates.Register(world, request.GateId, RiftWire.Pos(gateZdo.GetPosition()));
        if (applyReentryCooldown) { Gates.ReserveGuardian(gate, RiftWire.Now, 8000); Save(); }
        if (request.Command == "guardian") { Gates.ReserveGuardian(gate, RiftWire.Now, 8000); Save(); }
        gateZdo.Set("dr_guardian_at", gate.GuardianSpawnAtMs);
        // The guardian is spawned only once the gate records it as alive.
        if (gate.GuardianAlive) EnsureGuardian(gate, gateZdo);
        RunState? expedition = FindRun(gate.RunId);
        if (request.Command == "recover_gate")
        {
            RequireGateKey(sender, gate, request);
            RunState? stored = FindRun(request.RunId);
            // A saved run can be recovered here only if it already belongs to this gate or its old
            // gate no longer exists.
            Expedition.Require(stored != null && (stored.GateId == gate.Id || RiftWire.FindGate(stored.GateId) == null), "Прежние врата ещё существуют.");
            expedition = Gates.RecoverExpedition(world!, gate, request.RunId, player); Save();
        }
        if (request.Command == "restart_gate")
        {
            Expedition.Require(expedition != null, "Нет завершённой экспедиции.");
            Expedition.RequireMember(expedition!, player);
            // Restart also requires empty shared storage and empty personal rewards, then frees
            // the gate for a new run.
            Expedition.Require(expedition!.Phase == RunPhase.Complete && expedition.Members.All(x => !x.Present), "Сначала завершите испытания и выйдите всей группой.");
            Expedition.Require(!HasPending(expedition) && expedition.Warehouse.Count == 0 && expedition.Rewards.All(x => x.Items.Count == 0), "Сначала заберите общий склад и все личные награды.");
            gate.RunId = "";
            expedition = null;
            Save();
        }
        if (request.Command == "open_gate")
        {
            // Opening needs a closer distance, 12 units, than the 30 checked on entry.
            Expedition.Require(Vector3.Distance(PlayerPosition(sender), gateZdo.GetPosition()) <= 12, "Подойдите ближе к вратам.");
            RequireGateKey(sender, gate, request);
            // An existing expedition skips the first world-boss requirement.
            Expedition.Require(expedition != null || WorldBoss(0), "Сначала победите Эйктюра в обычном мире.");
            Expedition.Require(Enum.IsDefined(typeof(Difficulty), request.Number), "Неизвестная сложность.");
            // An existing expedition's difficulty overrides the one requested.
            gateZdo.Set("dr_gate_difficulty", expedition != null ? (int)expedition.Difficulty : request.Number);
            // Only the first open sets the ready time, 24600 ms ahead. Opening again does not
            // reset it.
            if (gateZdo.GetInt(ZDOVars.s_state) == 0)
            {
                gateZdo.Set("dr_gate_open_ready_at", RiftWire.Now + 24600);
                gateZdo.Set(ZDOVars.s_state, 1);
            }
            RiftReply reply = View(null, player, "open_gate");
            reply.GateId = gate.Id;
            plugin.Wire.Reply(sender, reply);
            return;
        }
        if (request.Command == "enter")
        {
            Vector3 entering = RequireLiveGatePosition(sender);
            // The entry test runs in the gate's local frame, using the player position relative to
            // the gate and unrotated.
            Expedition.Require(RiftGate.ContainsEntry(Quaternion.Inverse(gateZdo.GetRotation()) * (entering - gateZdo.GetPosition())), "Для входа зайдите внутрь врат.");
            Expedition.Require(gateZdo.GetInt(ZDOVars.s_state) != 0 && RiftWire.Now >= gateZdo.GetLong("dr_gate_open_ready_at"), "Дождитесь полного открытия створок.");
            RequireGateKey(sender, gate, request);
            // The player can't be present in any other run.
            Expedition.Require(world.Runs.FirstOrDefault(x => x.Id != gate.RunId && x.Members.Any(m => m.PlayerId == player && m.Present)) == null, "Сначала покиньте текущую экспедицию.");
            if (expedition == null)
            {
                Expedition.Require(WorldBoss(0), "Сначала победите Эйктюра в обычном мире.");
                // Slots run from 0 to 1023. The counter only ever increases here.
                Expedition.Require(world.NextArenaSlot < 1024, "Все места для экспедиций заняты.");
                expedition = Expedition.Create(gate.Id, (Difficulty)gateZdo.GetInt("dr_gate_difficulty"));
                expedition.ArenaSlot = world.NextArenaSlot++;
                world.Runs.Add(expedition); gate.RunId = expedition.Id;
            }
            bool returning = expedition.Members.Any(x => x.PlayerId == player && x.Present);
            // The return point is 4.5 units in front of the gate and 0.2 units up, in the gate's
            // rotation.
            Vector3 returnPoint = gateZdo.GetPosition() + gateZdo.GetRotation() * new Vector3(0f, .2f, 4.5f);
            Member member = Expedition.Join(expedition, player, PlayerName(sender), RiftWire.Pos(returnPoint));
            // A member re-entering while still present keeps the return position they already had.
            if (!returning) member.ReturnPosition = RiftWire.Pos(returnPoint);
            if (!expedition.HasCheckpoint) PrepareArena(expedition);
            member.Ready = false;
            Save();
            gateZdo.Set(ZDOVars.s_state, 1);
            RiftReply reply = View(expedition, player, "enter"); reply.GateId = gate.Id; if (expedition.HasCheckpoint) reply.Destination = expedition.Checkpoint!.Copy(); plugin.Wire.Reply(sender, reply); return;
        }
        if (request.Command == "gate_seen") return;
        // The run is included in the gate view only for its members.
        RiftReply gateReply = View(expedition != null && expedition.Members.Any(x=>x.PlayerId==player) ? expedition : null, player, "gate_view");
        gateReply.GateId = gate.Id; gateReply.GateUnlocked = gate.Unlocked; gateReply.GuardianAlive = gate.GuardianAlive; gateReply.GateHasExpedition = expedition != null; gateReply.GateDifficulty = expedition != null ? (int)expedition.Difficulty : gateZdo.GetInt("dr_gate_difficulty");
        // Recoverable runs are listed only while this gate has no run. They are the player's runs,
        // not in combat, whose own gate no longer exists.
        if (gate.RunId.Length == 0) gateReply.Recoverable = [.. world.Runs.Where(x => x.GateId != gate.Id && x.Members.Any(m=>m.PlayerId==player) && !Expedition.IsCombat(x) && RiftWire.FindGate(x.GateId) == null).Select(x=>new SavedRunRow{Id=x.Id,Stage=x.Stage,Level=x.Level,Difficulty=x.Difficulty})];
        plugin.Wire.Reply(sender, gateReply);
    }
    /// <summary>
    /// Unlike PlayerPosition, this uses only a live character and never a cached position. Remote
    /// players must have health above 0.
    /// </summary>
    private static Vector3 RequireLiveGatePosition(long sender)
    {
        if (sender == ZNet.GetUID())
        {
            Player? player = Player.m_localPlayer;
            Expedition.Require(player && !player.IsDead() && !player.IsTeleporting(), "Дождитесь появления персонажа.");
            return player!.transform.position;
        }
        ZNetPeer? peer = ZNet.instance.GetPeer(sender);
        ZDO? zdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        Expedition.Require(zdo != null && zdo.GetFloat(ZDOVars.s_health, 0f) > 0f, "Для входа нужен живой персонаж внутри врат.");
        return zdo!.GetPosition();
    }
    /// <summary>
    /// The key item must be a gate key whose custom data names this gate and a grant recorded for
    /// it. Only the host is also checked for actually holding a key in inventory.
    /// </summary>
    private static void RequireGateKey(long sender, GateState gate, RiftRequest request)
    {
        Expedition.Require(gate.Unlocked && request.Item != null, "Нужен ключ именно от этих врат.");
        ItemDrop.ItemData item = NativeItems.Decode(request.Item);
        Expedition.Require(RiftAssets.IsGateKey(item) && item.m_customData.TryGetValue(RiftAssets.GateKey, out string key) && key == gate.Id && item.m_customData.TryGetValue(RiftAssets.GrantKey, out string grant) && gate.KeyGrants.Any(x => x.Id == grant && x.GateId == gate.Id), "Нужен ключ, выпавший у этих врат.");
        if (sender == ZNet.GetUID()) Expedition.Require(RiftAssets.HasKey(Player.m_localPlayer, gate.Id), "Ключ должен быть у персонажа.");
    }
    /// <summary>
    /// Spawns nothing if the bound guardian still exists or its spawn time hasn't come. It is
    /// placed 8 units in front of the gate and 1 unit up.
    /// </summary>
    private void EnsureGuardian(GateState gate, ZDO gateZdo)
    {
        if (RiftWire.Find(gate.GuardianNetworkId) != null) return;
        if (RiftWire.Now < gate.GuardianSpawnAtMs) return;
        Vector3 forward = gateZdo.GetRotation() * Vector3.forward;
        Vector3 position = gateZdo.GetPosition() + forward * 8f + Vector3.up;
        ZDO zdo = CreateNetworkObject(RiftAssets.Guardian, position);
        zdo.Set("dr_gate", gate.Id);
        zdo.Set("dr_generation", gate.GuardianGeneration);
        zdo.Set("dr_damage", .45f);
        zdo.Set("dr_health", 1f);
        gate.GuardianNetworkId = "";
        Gates.BindGuardian(gate, gate.GuardianGeneration, RiftWire.Identity(zdo));
        Save();
        zdo.SetOwner(0);
    }
    /// <summary>
    /// Each guardian death counts once per gate and number, and players within 30 units receive key
    /// grants. Keys are then spawned for every unconfirmed grant, and the owner always gets an ack.
    /// </summary>
    private void GuardianDeath(long sender, RiftRequest request)
    {
        GateState gate = world!.Gates.FirstOrDefault(x => x.Id == request.GateId) ?? throw new InvalidOperationException("Неизвестные врата.");
        string deathId = gate.Id + ":" + request.Number;
        if (!gate.IssuedGuardianDeaths.Contains(deathId))
        {
            ZDO zdo = RiftWire.Find(request.NetworkId)!;
            Expedition.Require(zdo != null && zdo.GetOwner() == sender && zdo.GetString("dr_gate") == gate.Id, "Неверный владелец хранителя.");
            // An object's health reads as 1 when unset, so a guardian without a health value
            // counts as alive.
            Expedition.Require(zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f, "Хранитель ещё жив.");
            NearbyCharacter[] nearby = [.. sessions.Select(pair => new NearbyCharacter { PlayerId = pair.Value, Connected = true, Position = RiftWire.Pos(PlayerPosition(pair.Key)) })];
            Gates.DefeatGuardian(gate, request.Number, request.NetworkId, RiftWire.Pos(zdo.GetPosition()), nearby, 30f, RiftWire.Now, 60000);
            Save();
        }
        // Runs on every report, including repeats, so any grant whose key was never confirmed is
        // spawned again.
        foreach (KeyGrant grant in gate.KeyGrants.Where(x => !x.SpawnConfirmed).ToArray())
        {
            // Keys appear 1.5 units above the saved gate position.
            ZDO key = CreateNetworkObject(RiftAssets.Key, RiftWire.Vec(gate.Position) + Vector3.up * 1.5f);
            key.Set("dr_key_gate", gate.Id);
            key.Set("dr_key_grant", grant.Id);
            Gates.ConfirmKeySpawn(gate, grant.Id, RiftWire.Identity(key));
            Save();
            key.SetOwner(0);
        }
        plugin.Wire.Reply(sender, new RiftReply { Command = "actor_ack", GateId = gate.Id, NetworkId = request.NetworkId });
    }
    /// <summary>
    /// Advances one arena search per call, picking runs round-robin among those with a connected,
    /// present member and no current site. Each call takes 2 steps.
    /// </summary>
    private void SearchArenaSites()
    {
        if (WorldGenerator.instance == null) return;
        RunState[] candidates = [.. world!.Runs.Where(r => r.Members.Any(m => m.Connected && m.Present) && ArenaSites.Current(r) == null)];
        if (candidates.Length == 0) return;
        // Wraps the turn when the candidate list has shrunk.
        if (arenaSearchTurn >= candidates.Length) arenaSearchTurn = 0;
        RunState run = candidates[arenaSearchTurn++];
        string key = run.Id + ":" + run.Stage;
        if (!arenaSearches.TryGetValue(key, out BiomeArenaSearch? search))
        {
            search = new BiomeArenaSearch(run.Seed, run.Stage);
            arenaSearches.Add(key, search);
        }
        if (search.Exhausted) return;
        // Sites reserved by all runs are passed in so a new site avoids them.
        Vector3? origin = search.Step(world!.Runs.SelectMany(x => x.ArenaSites), 2);
        if (origin == null)
        {
            run.ArenaStatus = search.Exhausted ? "Подходящий свободный участок не найден. Можно выйти через меню экспедиции." : "Подбираем площадку: " + StageCatalog.Stages[run.Stage].NameRu + "…";
            if (search.Exhausted) plugin.LogInfo("Arena search exhausted stage=" + run.Stage + " " + search.Diagnostic);
            return;
        }
        ArenaSite site = new() { Id = run.Id + ":biome:" + run.Stage, Stage = run.Stage, Biome = (int)BiomeTerrain.StageBiome(run.Stage), Origin = RiftWire.Pos(origin.Value) };
        ArenaSites.Reserve(run, site);
        // The site is saved before it is registered, and its finished search is discarded.
        Save(); BiomeArenaPlacement.Register(site); arenaSearches.Remove(key);
        plugin.LogInfo("Arena reserved stage=" + run.Stage + " origin=" + origin.Value + " " + search.Diagnostic);
    }
    /// <summary>
    /// Returns true once the arena runtime exists and supports a checkpoint, applying the
    /// checkpoint when missing. It keeps ArenaStatus current, and an InvalidOperationException
    /// becomes the status and is logged only when the message changes.
    /// </summary>
    private bool PrepareArena(RunState run)
    {
        if (WorldGenerator.instance == null) return false;
        string previousStatus = run.ArenaStatus;
        try
        {
            ArenaSite? site = ArenaSites.Current(run);
            if (site == null) { if (run.ArenaStatus.Length == 0) run.ArenaStatus = "Подбираем площадку: " + StageCatalog.Stages[run.Stage].NameRu + "…"; return false; }
            run.ArenaStatus = "Подготавливаем арену: " + StageCatalog.Stages[run.Stage].NameRu + "…";
            // Read before TryEnsure, so it reflects whether the site was built before this call.
            bool built = site.Ready && site.ReadyCircle != null;
            if (!ArenaRuntime.TryEnsure(run, out ArenaRuntime? arena)) return false;
            if (!arena.CheckpointSupported()) return false;
            if (!run.HasCheckpoint)
            {
                ArenaSites.ApplyPreparedCheckpoint(run);
                // For migrated runs, each enemy with a live object is moved to spawn point index ×
                // 7. The third enemy goes to point 14.
                if (arenaMigrations.Remove(run.Id))
                {
                    for (int i = 0; i < run.Enemies.Count; i++)
                    {
                        ZDO? enemy = RiftWire.Find(run.Enemies[i].NetworkId);
                        if (enemy != null) enemy.SetPosition(arena.SpawnPoint(i * 7));
                    }
                }
                run.ArenaStatus = "";
                Save();
            }
            else if (!built) { run.ArenaStatus = ""; Save(); }
            else { run.ArenaStatus = ""; }
            return true;
        }
        catch (InvalidOperationException exception)
        {
            string message = "Арена не готова: " + exception.Message;
            if (previousStatus != message) plugin.LogInfo(message);
            run.ArenaStatus = message;
            return false;
        }
    }
    /// <summary>
    /// Only plans the next wave and saves. Actors appear later through TickPortals.
    /// </summary>
    private void SpawnWave(RunState run)
    {
        int wave = run.CurrentWave + 1;
        PortalWaves.Plan(run, wave);
        Save();
    }
    /// <summary>
    /// Respawns every living record whose object is gone and that isn't waiting in the portal
    /// queue.
    /// </summary>
    private void ReconcileActors(RunState run)
    {
        ArenaRuntime arena = ArenaRuntime.Ensure(run);
        foreach (EnemyRecord record in run.Enemies.Where(x => !x.Dead).ToArray())
        {
            if (RiftWire.Find(record.NetworkId) == null && !PortalWaves.Pending(record))
            {
                // A first-phase portal actor that was already released goes back into the portal
                // queue instead of spawning in place.
                if (record.PortalIndex >= 0 && record.PhaseIndex == 0 && record.PortalReleased) { PortalWaves.RequeueMissing(run, record); Save(); continue; }
                // Records without a phase position spawn at index × 7. Any point outside the arena
                // plus 5 units falls back to spawn point 0.
                Vector3 position = record.PhasePosition == null ? arena.SpawnPoint(run.Enemies.IndexOf(record) * 7) : RiftWire.Vec(record.PhasePosition);
                if (!arena.Geometry.Contains(position, 5)) position = arena.SpawnPoint(0);
                // Phase positions are snapped to the ground found by BiomeTerrain, plus 0.6 units.
                if (record.PhasePosition != null && BiomeTerrain.TryFloor(position, out Vector3 floor)) position = floor + Vector3.up * .6f;
                SpawnActor(run, record, position, Quaternion.identity);
            }
        }
    }
    /// <summary>
    /// Counts a death only for a living record whose phase matches. The ack is sent even for stale
    /// or repeated reports.
    /// </summary>
    private void ActorDeath(long sender, RunState run, RiftRequest request)
    {
        EnemyRecord? record = run.Enemies.FirstOrDefault(x => x.Id == request.ActorId);
        Expedition.Require(record != null, "Противник не принадлежит этому уровню.");
        if (!record!.Dead && record.PhaseIndex == request.Number)
        {
            ZDO zdo = RequireActorOwner(sender, run, request)!;
            Expedition.Require(zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f, "Противник ещё жив.");
            if (record.Boss) record.PhasePosition = RiftWire.Pos(zdo.GetPosition());
            ActorLifecycle.Died(run, record.Id, request.Number, request.NetworkId);
            // The next wave waits at least 5000 ms after any counted death.
            run.NextWaveAtMs = RiftWire.Now + 5000;
            Save();
            // An actor with a further phase is spawned at once through reconciliation.
            if (record.AwaitingNextPhase) ReconcileActors(run);
        }
        plugin.Wire.Reply(sender, new RiftReply { Command = "actor_ack", ActorId = request.ActorId, NetworkId = request.NetworkId });
    }
    /// <summary>
    /// Accepts a message only if the sender owns the object and the object's run and actor tags
    /// match a living record with the same network id.
    /// </summary>
    private ZDO RequireActorOwner(long sender, RunState run, RiftRequest request)
    {
        ZDO zdo = RiftWire.Find(request.NetworkId) ?? throw new InvalidOperationException("Неверное сообщение противника.");
        Expedition.Require(zdo.GetOwner() == sender && zdo.GetString("dr_run") == run.Id && zdo.GetString("dr_actor") == request.ActorId && run.Enemies.Any(x => x.Id == request.ActorId && x.NetworkId == request.NetworkId && !x.Dead), "Неверное сообщение противника.");
        return zdo;
    }
    /// <summary>
    /// Makes a persistent network object for a prefab that has a ZNetView, copying its type and
    /// distant flag. Callers tag it and then call SetOwner.
    /// </summary>
    private static ZDO CreateNetworkObject(string name, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        Expedition.Require(prefab && prefab.GetComponent<ZNetView>(), "Сетевой объект недоступен: " + name);
        ZNetView view = prefab.GetComponent<ZNetView>();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, name.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(name.GetStableHashCode());
        zdo.SetRotation(Quaternion.identity);
        return zdo;
    }
    private void RemoveActors(RunState run)
    {
        // Also removes objects tagged dr_spawn_run for this run, not only actors.
        foreach (ZDO zdo in RiftWire.NetworkObjects().Where(x => x.GetString("dr_run") == run.Id || x.GetString("dr_spawn_run") == run.Id).ToArray())
            RemoveNetworkObject(zdo);
    }
    private static void RemoveNetworkObject(ZDO zdo)
    {
        // The host takes ownership before destroying the object.
        zdo.SetOwner(ZNet.GetUID());
        ZDOMan.instance.DestroyZDO(zdo);
    }
    /// <summary>
    /// Lazily yields each stage material split into stacks no larger than the item's maximum. A
    /// count of 250 with a maximum of 100 gives stacks of 100, 100 and 50.
    /// </summary>
    private IEnumerable<ItemPayload> RewardItems(RunState run)
    {
        string[] materials = StageCatalog.Stages[run.Stage].Materials;
        for (int index = 0; index < materials.Length; index++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(materials[index]);
            Expedition.Require(prefab, "Материал награды недоступен: " + materials[index]);
            ItemDrop.ItemData original = prefab.GetComponent<ItemDrop>().m_itemData;
            int remaining = Encounters.MaterialRewardCount(run, index);
            while (remaining > 0)
            {
                ItemDrop.ItemData item = original.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
                remaining -= item.m_stack;
                yield return NativeItems.Encode(item);
            }
        }
    }
    /// <summary>
    /// Pages hold 8 rows, and the requested page is clamped into range. With 17 rows a request for
    /// page 5 returns page 2, and with 0 rows it returns page 0.
    /// </summary>
    private void SendBank(long peer, RunState run, long player, int requestedPage, bool rewards, string requestId)
    {
        Expedition.RequireWarehouseAccess(run, player, false);
        IEnumerable<BankRow> rows = rewards ? run.Rewards.Where(x => x.PlayerId == player).SelectMany(r => r.Items.Select(e => Row(e, r.Id))) : run.Warehouse.Select(x => Row(x, ""));
        int total = rows.Count();
        int page = Math.Max(0, Math.Min(requestedPage, Math.Max(0, (total - 1) / 8)));
        RiftReply reply = View(run, player, rewards ? "rewards" : "bank"); reply.Id = requestId; reply.Page = page; reply.TotalRows = total; reply.Rows = [.. rows.Skip(page * 8).Take(8)];
        plugin.Wire.Reply(peer, reply);
    }
    /// <summary>
    /// A row counts as reserved when ReservedBy is non-empty.
    /// </summary>
    private static BankRow Row(BankEntry entry, string reward) => new() { Id = entry.Id, Name = entry.Item.DisplayName, Prefab = entry.Item.Prefab, Quantity = entry.Item.Quantity, Reserved = entry.ReservedBy.Length > 0, RewardId = reward };
    private void ReplyTransfer(long sender, RunState run, long player, Transfer transfer)
    {
        RiftReply reply = View(run, player, "transfer"); reply.Transfer = transfer; reply.Id = transfer.Id; plugin.Wire.Reply(sender, reply);
    }
    /// <summary>
    /// Builds a reply holding world revision and per-stage world-boss flags. With a run it adds a
    /// new RunState filled from the run's fields, only the current stage's arena sites, and this
    /// player's prepared transfers.
    /// </summary>
    private RiftReply View(RunState? run, long player, string command)
    {
        RiftReply reply = new() { Command = command, WorldId = world!.WorldId, Revision = world.Revision, WorldBosses = [.. Enumerable.Range(0, StageCatalog.Stages.Length).Select(WorldBoss)] };
        if (run == null) return reply;
        reply.Run = new RunState
        {
            Id = run.Id,
            GateId = run.GateId,
            ArenaId = run.ArenaId,
            ArenaSlot = run.ArenaSlot,
            Seed = run.Seed,
            Stage = run.Stage,
            Level = run.Level,
            Attempt = run.Attempt,
            HighestCompletedStage = run.HighestCompletedStage,
            Difficulty = run.Difficulty,
            CombatRules = run.CombatRules,
            Phase = run.Phase,
            PhaseBeforePause = run.PhaseBeforePause,
            HasCheckpoint = run.HasCheckpoint,
            Checkpoint = run.Checkpoint,
            WarehouseLocked = run.WarehouseLocked,
            LockStage = run.LockStage,
            LockLevel = run.LockLevel,
            ArenaStatus = run.ArenaStatus,
            ArenaSites = [.. run.ArenaSites.Where(x => x.Stage == run.Stage)],
            CurrentWave = run.CurrentWave,
            TotalWaves = run.TotalWaves,
            AltarHealth = run.AltarHealth,
            AltarMaxHealth = run.AltarMaxHealth,
            StartedAtMs = run.StartedAtMs,
            NextWaveAtMs = run.NextWaveAtMs,
            BattleRoster = run.BattleRoster,
            PortalClockMs = run.PortalClockMs,
            PortalClockAtMs = run.PortalClockAtMs,
            NextPortal = run.NextPortal,
            Members = run.Members,
            Enemies = run.Enemies,
            CircleEndsAtMs = run.CircleEndsAtMs,
            CircleMessage = run.CircleMessage,
            LootSettled = run.LootSettled,
            LootCollectedAtMs = run.LootCollectedAtMs,
            LootCollectedUnits = run.LootCollectedUnits,
            LootOrigins = run.LootOrigins,
        };
        reply.Pending = [.. run.Transfers.Where(x => x.PlayerId == player && x.Phase == TransferPhase.Prepared)];
        return reply;
    }
    /// <summary>
    /// The host resolves from the local player, or its profile while no character exists. A remote
    /// peer needs a confirmed non-zero player id.
    /// </summary>
    private long Authenticate(long sender)
    {
        if (sender == ZNet.GetUID())
        {
            Expedition.Require(Game.instance, "Персонаж ещё загружается.");
            return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : Game.instance.GetPlayerProfile().GetPlayerID();
        }
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        Expedition.Require(peer != null && peer.m_playerID != 0, "Сетевая личность персонажа ещё не подтверждена.");
        return peer.m_playerID;
    }
    /// <summary>
    /// Returns 0 when the player has no session, because that is the default key. If several peers
    /// map to the player, the first is used.
    /// </summary>
    private long PeerFor(long player) => sessions.FirstOrDefault(x => x.Value == player).Key;
    /// <summary>
    /// Looks for a position in this order: local player, remote character object, last cached
    /// position, the checkpoint of a run the player is in, and finally a far-off sentinel that
    /// fails every distance check.
    /// </summary>
    private Vector3 PlayerPosition(long peer)
    {
        if (peer == ZNet.GetUID() && Player.m_localPlayer) { Vector3 own = Player.m_localPlayer.transform.position; observedPositions[peer] = own; return own; }
        ZNetPeer? other = ZNet.instance.GetPeer(peer);
        ZDO? zdo = other == null ? null : ZDOMan.instance.GetZDO(other.m_characterID);
        if (zdo != null) { Vector3 real = zdo.GetPosition(); observedPositions[peer] = real; return real; }
        if (observedPositions.TryGetValue(peer, out Vector3 observed)) return observed;
        if (sessions.TryGetValue(peer, out long player)) { RunState? expected = world!.Runs.FirstOrDefault(x => x.Members.Any(m => m.PlayerId == player && m.Present)); if (expected != null) return RiftWire.Vec(expected.Checkpoint); }
        return new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    }
    /// <summary>
    /// Falls back to "Viking" when no name is available.
    /// </summary>
    private string PlayerName(long sender) => (sender == ZNet.GetUID() && Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : ZNet.instance.GetPeer(sender)?.m_playerName) ?? "Viking";
    /// <summary>
    /// The member must be present and connected, and inside the arena geometry with 12 units of
    /// margin.
    /// </summary>
    private void RequirePresent(RunState run, Member member, long sender)
    {
        Expedition.Require(member.Present && member.Connected, "Персонаж находится вне экспедиции.");
        Expedition.Require(ArenaRuntime.Ensure(run).Geometry.Contains(PlayerPosition(sender), 12), "Сначала войдите в испытание.");
    }
    /// <summary>
    /// Records this member's readiness. When every present, connected, living member is ready, it
    /// advances the run and clears all readiness.
    /// </summary>
    private void AdvanceLevel(RunState run, Member member, bool ready)
    {
        Expedition.Require(!member.Dead, "Дождитесь возрождения.");
        Expedition.Require(!HasPending(run), "Дождитесь завершения переноса предметов.");
        Expedition.Require(run.Phase == RunPhase.Intermission, "Сначала завершите уровень.");
        member.Ready = ready;
        if (!run.Members.Where(x => x.Present && x.Connected && !x.Dead).All(x => x.Ready)) return;
        if (Expedition.Advance(run, StageCatalog.Stages.Length, WorldBoss(run.Stage + 1))) PrepareArena(run);
        foreach (Member other in run.Members) other.Ready = false;
    }
    /// <summary>
    /// Present members must be inside the arena. Members who have left must be within 12 units of
    /// the run's gate.
    /// </summary>
    private void RequireServiceAccess(RunState run, Member member, long sender)
    {
        Expedition.Require(!member.Dead, "Дождитесь возрождения.");
        Expedition.RequireWarehouseAccess(run, member.PlayerId, false);
        if (member.Present)
        {
            RequirePresent(run, member, sender);
            return;
        }
        GateState? gate = world!.Gates.FirstOrDefault(x => x.Id == run.GateId);
        Expedition.Require(gate != null && Vector3.Distance(PlayerPosition(sender), RiftWire.Vec(gate.Position)) <= 12, "Подойдите к вратам для получения добычи.");
    }
    /// <summary>
    /// A player of 0 means any player's prepared transfer counts.
    /// </summary>
    private static bool HasPending(RunState run, long player = 0) => run.Transfers.Any(x => x.Phase == TransferPhase.Prepared && (player == 0 || x.PlayerId == player));
}
