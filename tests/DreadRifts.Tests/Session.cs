using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using DreadRifts.Runtime;
using GameHost;
using UnityEngine;
using Xunit;

// The game has singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DreadRifts.Tests
{
    /// <summary>
    /// The game host started in-process in a save folder of its own, with the mod loaded, and
    /// driven by the player's typed commands. Waits on the wall clock are shortened only by
    /// changing the stored times the mod reads.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private static readonly Lazy<string> arena = new Lazy<string>(BuildArena);
        public readonly string Save;
        public Host Host { get; private set; }

        public Session(string copyOf = null)
        {
            Save = Path.Combine(Path.GetTempPath(), "dreadrifts-tests", Guid.NewGuid().ToString("N"));
            if (copyOf != null) Copy(copyOf, Save);
            Host = Host.Start(Save, "world");
        }

        /// <summary>
        /// A world where the player has entered an easy expedition and stands at its level 1
        /// checkpoint. The world is made once and copied for each test.
        /// </summary>
        public static Session InArena()
        {
            var session = new Session(arena.Value);
            Assert.True(session.WaitFor(() => session.AtCheckpoint, 30), session.Do("pos", "screen"));
            return session;
        }

        public string Do(params string[] commands) => string.Concat(commands.Select(command => Host.Run(command)));

        public bool WaitFor(Func<bool> done, double seconds)
        {
            Host.Wait(seconds, done);
            return done();
        }

        /// <summary>Quits the game and starts it again on the same save folder.</summary>
        public void Restart()
        {
            Close();
            Host = Host.Start(Save, "world");
        }

        public void Dispose()
        {
            Close();
            try { Directory.Delete(Save, true); } catch (IOException) { }
        }

        private void Close()
        {
            Host.Dispose();
            // The mod registers its prefabs once per process, as the game keeps them; a new game in
            // the same process has new prefabs to register.
            typeof(Plugin).Assembly.GetType("DreadRifts.Runtime.RiftAssets").GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public static object Field(object owner, string name)
            => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);

        public WorldState World => (WorldState)Field(Plugin.Instance.Server, "world");
        public RunState Run => World.Runs.Last();
        public GateState Gate => World.Gates.Last();
        public Member Own => Run.Members.First(x => x.PlayerId == Player.m_localPlayer.GetPlayerID());
        public ZDO GateObject => RiftWire.FindGate(Gate.Id);
        public bool AtCheckpoint => Plugin.Instance.Client.ArenaReady && !Player.m_localPlayer.IsTeleporting()
            && Vector3.Distance(Player.m_localPlayer.transform.position, RiftWire.Vec(Run.Checkpoint)) < 3f;

        /// <summary>Builds a workbench and, 8 m south of the player, the gate, paying its cost.</summary>
        public string BuildGate() => Do("setkey defeated_eikthyr", "spawn Stone 60", "spawn Wood 40", "spawn BoneFragments 10",
            "spawn SurtlingCore 2", "build piece_workbench", "face 0 -20", "build DreadRifts_Gate");

        /// <summary>
        /// Wakes the guardian of a gate seen for the first time at once, defeats it and picks up
        /// its key beside the gate.
        /// </summary>
        public string TakeKey()
        {
            string text = Do("use DreadRifts_Gate", "press Escape");
            Gate.GuardianSpawnAtMs = RiftWire.Now;
            text += Do("use DreadRifts_Gate", "press Escape");
            Assert.NotNull(RiftWire.Find(Gate.GuardianNetworkId));
            return text + Do("attack DreadRifts_Guardian 1000", "wait 1", "goto 0 -8.5", "pickup");
        }

        /// <summary>Opens the gate at a difficulty, lets the doors finish opening and walks in.</summary>
        public string Enter(string difficulty = "Лёгкий")
        {
            string text = Do("use DreadRifts_Gate", "click " + difficulty);
            GateObject.Set("dr_gate_open_ready_at", RiftWire.Now);
            Assert.True(WaitFor(() => RiftGate.HasOpened(Gate.Id), 10));
            text += Do("goto 0 -13.35");
            Assert.True(WaitFor(() => World.Runs.Count > 0 && Run.HasCheckpoint && AtCheckpoint, 60), text + Do("pos", "screen"));
            return text;
        }

        private static string BuildArena()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                session.TakeKey();
                session.Enter();
                session.Host.Quit();
                string template = session.Save + "-arena";
                Copy(session.Save, template);
                return template;
            }
        }

        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
