/*
 * Tags projectiles and hazards with the run, stage, level and attempt of the rift actor that
 * spawned them. FromActor captures that context from the actor's ZDO, and Remember attaches it
 * only while it still resolves to a current combat run. The owner then writes it into the effect's
 * own ZDO. Read prefers the in-memory context and otherwise rebuilds one from those ZDO keys.
 */
using DreadRifts.Core;
using UnityEngine;

namespace DreadRifts.Runtime
{
    internal sealed class RiftSpawnContext
    {
        internal string RunId, ActorId;
        internal int Stage, Level, Attempt;

        /// <summary>
        /// The server's run is tried first, then the client's. A context from an earlier attempt,
        /// stage or level, or from a run no longer in combat, resolves to null.
        /// </summary>
        internal RunState Resolve()
        {
            if (!Plugin.Instance) return null;
            // The client's run is a fallback, so the Id comparison that follows still rejects it
            // when it belongs to a different run.
            RunState run = Plugin.Instance.Server.FindRun(RunId) ?? Plugin.Instance.Client.Run;
            return run != null && run.Id == RunId && run.Stage == Stage && run.Level == Level && run.Attempt == Attempt && Expedition.IsCombat(run)
                ? run : null;
        }
        internal static RiftSpawnContext FromActor(Character character)
        {
            RiftActor actor = character ? character.GetComponent<RiftActor>() : null;
            // Stage, level and attempt come from the actor's ZDO and default to 0 when unset.
            if (!actor || !actor.View || !actor.View.IsValid() || actor.RunId.Length == 0) return null;
            var zdo = actor.View.GetZDO();
            return new RiftSpawnContext { RunId = actor.RunId, ActorId = actor.ActorId,
                Stage = zdo.GetInt("dr_stage", 0), Level = zdo.GetInt("dr_floor", 0), Attempt = zdo.GetInt("dr_attempt", 0)
            };
        }
    }

    // Attaches encounter membership without touching creature behavior. A captured live actor is authoritative;
    // after a restart the persisted ZDO snapshot still identifies projectiles and hazards safely.
    internal sealed class RiftSpawnSource : MonoBehaviour
    {
        private RiftSpawnContext context;
        internal static void Remember(Component effect, RiftSpawnContext origin)
        {
            if (!effect || origin?.Resolve() == null) return;
            // Reusing an existing component means a repeat call overwrites the context instead of
            // stacking components.
            RiftSpawnSource source = effect.GetComponent<RiftSpawnSource>() ?? effect.gameObject.AddComponent<RiftSpawnSource>();
            // Syncing here covers an effect whose view is already valid; Start retries once for
            // views that are not valid or owned yet.
            source.context = origin; source.Sync();
        }
        private void Start() => Sync();
        private void Sync()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only the owner writes, so the ZDO has one writer.
            if (context == null || !view || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            zdo.Set("dr_spawn_run", context.RunId); zdo.Set("dr_spawn_stage", context.Stage);
            zdo.Set("dr_spawn_floor", context.Level); zdo.Set("dr_spawn_attempt", context.Attempt);
        }
        internal static RiftSpawnContext Read(Component effect)
        {
            if (!effect) return null;
            RiftSpawnSource source = effect.GetComponent<RiftSpawnSource>();
            if (source && source.context != null) return source.context;
            ZNetView view = effect.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return null;
            var zdo = view.GetZDO(); string run = zdo.GetString("dr_spawn_run", "");
            // A context rebuilt from the ZDO has no ActorId, since Sync never stores one.
            return run.Length == 0 ? null : new RiftSpawnContext
            {
                RunId = run, Stage = zdo.GetInt("dr_spawn_stage", 0), Level = zdo.GetInt("dr_spawn_floor", 0), Attempt = zdo.GetInt("dr_spawn_attempt", 0)
            };
        }
    }
}
