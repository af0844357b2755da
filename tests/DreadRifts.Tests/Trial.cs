using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    /// <summary>The player's steps through a trial, shared by the combat and screen tests.</summary>
    internal static class Trial
    {
        public static RiftClient Client => Plugin.Instance.Client;

        public static void Set(object owner, string name, object value)
            => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);

        /// <summary>
        /// Waits until the player stands on the run's current checkpoint (the client's 4 s teleport
        /// throttle let through at once) and the circles have seen them there.
        /// </summary>
        public static void Settle(Session session)
        {
            RunState run = session.Run;
            string token = run.Id + ":" + run.Stage + ":" + run.Level + ":" + run.Attempt;
            Assert.True(session.WaitFor(() => (string)Session.Field(Client, "checkpointToken") == token, 2));
            Set(Client, "nextTeleport", 0f);
            Assert.True(session.WaitFor(() => Session.Field(Client, "destination") == null && session.AtCheckpoint, 10));
            session.Do("wait 0.3");
        }

        /// <summary>
        /// The player walks from the checkpoint to a point: the host only teleports, and a player
        /// seen teleporting is not counted by a circle.
        /// </summary>
        public static void Walk(Session session, Position to)
        {
            Settle(session);
            Player.m_localPlayer.transform.position = RiftWire.Vec(to);
            session.Do("wait 0.1");
        }

        /// <summary>Ends a running circle countdown now, through the time the party circle keeps.</summary>
        public static void EndCountdown(Session session)
        {
            Assert.True(session.WaitFor(() => session.Run.CircleEndsAtMs > 0, 2), session.Run.CircleMessage);
            object circle = ((IDictionary)Session.Field(Plugin.Instance.Server, "partyCircles"))[session.Run.Id];
            circle.GetType().GetProperty("EndsAtMs").SetValue(circle, RiftWire.Now);
        }

        /// <summary>Starts the run's level through the green circle and waits for its first wave.</summary>
        public static void Start(Session session)
        {
            Walk(session, ArenaSites.Current(session.Run).ReadyCircle);
            EndCountdown(session);
            Assert.True(session.WaitFor(() => session.Run.Phase == RunPhase.Combat && session.Run.CurrentWave == 1, 3));
        }

        public static GameObject Body(EnemyRecord enemy)
        {
            ZDO zdo = RiftWire.Find(enemy.NetworkId);
            ZNetView view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
            return view ? view.gameObject : null;
        }

        /// <summary>
        /// Waits for the enemy to come out of its arch, moving the run's portal clock on to the
        /// next due slot instead of waiting for it.
        /// </summary>
        public static Character Out(Session session, EnemyRecord enemy)
        {
            RunState run = session.Run;
            Assert.True(session.WaitFor(() =>
            {
                if (PortalWaves.Pending(enemy))
                    run.PortalClockMs = Math.Max(run.PortalClockMs, run.Enemies.Where(PortalWaves.Pending).Min(x => x.PortalOpensAtMs + 2000 + x.PortalSlot * x.PortalGapMs));
                return Body(enemy) && Body(enemy).GetComponent<RiftActor>();
            }, 10));
            return Body(enemy).GetComponent<Character>();
        }

        /// <summary>The player (or the named attacker) kills every living enemy of the run.</summary>
        public static void KillAll(Session session, string attacker = "", Func<EnemyRecord, bool> which = null)
        {
            RunState run = session.Run;
            for (EnemyRecord next; (next = run.Enemies.FirstOrDefault(x => !x.Dead && (which == null || which(x)))) != null;)
            {
                Out(session, next);
                int dead = run.Enemies.Count(x => x.Dead);
                string name = ActorLifecycle.ExpectedPrefab(run, next);
                string text = session.Do(attacker.Length == 0 ? "attack " + name + " 100000" : "hit " + attacker + " " + name + " 100000");
                Assert.True(session.WaitFor(() => run.Enemies.Count(x => x.Dead) > dead, 5), text);
            }
        }

        /// <summary>The status line as the next HUD refresh shows it.</summary>
        public static string Screen(Session session)
        {
            Set(Session.Field(Client, "ui"), "nextHud", 0f);
            return session.Do("wait 0.02", "screen");
        }

        /// <summary>Sends a request as the host's client does; returns the error replied.</summary>
        public static string Request(RiftRequest request)
        {
            Client.Notice = "";
            Plugin.Instance.Wire.Request(request);
            return Client.Notice;
        }
    }
}
