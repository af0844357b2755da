/*
 * Runs whole-session scenarios against a hosted world. The scenarios are: leaving and re-entering
 * the arena, the stages tab, recovering a run through a newly built gate, freeing a gate for a new
 * expedition, and reloading saved state. Each step mixes scripted input through session.Do with
 * direct edits of RunState and GateState. AssertHome is the shared check that the player has come
 * back to the overworld in front of the gate. The save test quits the host, rewrites the world
 * file through AtomicStore and restarts, so the server has to rebuild its state from that file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class WorldJobTests
    {
        /// <summary>Waits until the player, out of the trial, stands 4.5 m before the gate.</summary>
        private static void AssertHome(Session session)
        {
            // The wait requires three things at once: the trial is over, the teleport has ended
            // and the client's destination is cleared. Only then is the distance measured. If it
            // fails, the message dumps the position and the screen.
            Assert.True(session.WaitFor(() => !Plugin.Instance.Client.InTrial && !Player.m_localPlayer.IsTeleporting()
                && Session.Field(Plugin.Instance.Client, "destination") == null, 15), session.Do("pos", "screen"));
            // The range from 4 to 5 m brackets the 4.5 m spot in front of the gate.
            Assert.InRange(Vector3.Distance(Player.m_localPlayer.transform.position, session.GateObject.GetPosition()), 4, 5);
        }

        /// <summary>
        /// Key finds the key item for this session's gate in the local player's inventory.
        /// </summary>
        private static ItemDrop.ItemData Key(Session session) => RiftAssets.FindKey(Player.m_localPlayer, session.Gate.Id);

        /// <summary>
        /// InvariantCulture keeps a dot as the decimal separator in the goto command, whatever the
        /// machine's locale.
        /// </summary>
        private static string Goto(Vector3 at) => string.Format(CultureInfo.InvariantCulture, "goto {0} {1} {2}", at.x, at.y, at.z);

        [Fact]
        public void LeavingByTheMenuOrTheReturnGateBringsThePlayerBeforeTheGateAndEnteringAgainContinuesTheRun()
        {
            using (var session = Session.InArena())
            {
                string run = session.Run.Id;
                // The run is forced into Intermission so that the menu offers the way home.
                session.Run.Phase = RunPhase.Intermission;
                Assert.Contains("[on] Вернуться домой", session.Do("wait 1.2", "press F8", "click К вратам", "screen"));
                session.Do("click Вернуться домой");
                AssertHome(session);
                // Leaving home marks the player's member as not present and pauses the run.
                Assert.True(!session.Own.Present && session.Run.Phase == RunPhase.Paused);

                string menu = session.Do("use DreadRifts_Gate", "screen");
                Assert.Contains("[on] Открыть врата", menu);
                Assert.Contains("Продолжение: Луга · уровень 1 · Лёгкий", menu);
                // A direct open_gate request with the key gets a message back and is not acted on,
                // so the gate's difficulty stays 0.
                Assert.StartsWith("Дождитесь открытия створок", GateJobTests.Ask("open_gate", session.Gate.Id, Key(session), 2));
                Assert.Equal(0, session.GateObject.GetInt("dr_gate_difficulty"));

                session.Do("press Escape", "goto 0 -13.35");
                Assert.True(session.WaitFor(() => session.Own.Present && session.AtCheckpoint, 30), session.Do("pos", "screen"));
                // Re-entering resumes the same run, and its phase goes from Paused back to
                // Intermission. No second run is created.
                Assert.Equal((run, RunPhase.Intermission), (session.Run.Id, session.Run.Phase));
                Assert.Single(session.World.Runs);
                Assert.True(session.WaitFor(() => Session.Field(Plugin.Instance.Client, "destination") == null, 5));
                ArenaSite site = ArenaSites.Current(session.Run);
                // The target is the return gate's position plus a local offset of 0.5 up and 5.35
                // back. The offset is rotated with the gate, so it lands at the same spot whatever
                // way the site faces.
                session.Do(Goto(ArenaReturnGate.PositionFor(site) + ArenaReturnGate.RotationFor(site) * new Vector3(0, .5f, -5.35f)));
                AssertHome(session);
                Assert.False(session.Own.Present);
            }
        }

        [Fact]
        public void StagesTabListsTheEightStagesWithTheirWorldBossAndExpeditionStatus()
        {
            using (var session = Session.InArena())
            {
                // With stage index 0 completed and the first boss key set, the tab marks stage 1
                // as passed and stage 2 as open.
                session.Run.HighestCompletedStage = 0;
                string stages = session.Do("setkey defeated_gdking", "wait 1.2", "press F8", "click Этапы", "screen").Replace("\r", "");
                Assert.Contains("1. Луга\n  Побеждён\n  Пройден", stages);
                Assert.Contains("2. Чёрный лес\n  Побеждён\n  Доступен", stages);
                Assert.Contains("8. Глубокий север\n  Не побеждён\n  Закрыт", stages);
                // Splitting on the closed status and subtracting one counts how often it appears:
                // six stages are still closed.
                Assert.Equal(6, stages.Split("Закрыт").Length - 1);
                Assert.Contains("Луга · уровень 1 из 10", session.Do("click Назад", "screen"));
                // Pressing F8 a second time closes the menu.
                Assert.Contains("menu: none", session.Do("press F8", "screen"));
            }
        }

        [Fact]
        public void RunWhoseGateIsGoneIsRecoveredThroughAnotherUnlockedGateWithItsKey()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                session.Do("press F8", "click Выход", "click Вернуться домой");
                AssertHome(session);
                (run.Level, run.WarehouseLocked, run.LockLevel) = (4, true, 6);
                // The spawned materials are spent on a workbench and a second gate at 50, 0.
                session.Do("spawn Stone 60", "spawn Wood 40", "spawn BoneFragments 10", "spawn SurtlingCore 2", "goto 30 0", "face 30 20",
                    "build piece_workbench", "face 50 0", "build DreadRifts_Gate", "use DreadRifts_Gate", "press Escape");
                GateState gate = session.Gate;
                // Setting the spawn time to now makes the guardian appear on the next use. Killing
                // it unlocks the new gate and drops a key, which is picked up.
                gate.GuardianSpawnAtMs = RiftWire.Now;
                Assert.Contains("picked up", session.Do("use DreadRifts_Gate", "press Escape", "attack DreadRifts_Guardian 1000", "wait 1", "goto 38 0.5", "pickup"));
                // Recovery is refused while the run's original gate still exists.
                Assert.Equal("Прежние врата ещё существуют.", GateJobTests.Ask("recover_gate", gate.Id, Key(session), runId: run.Id));

                // Once the old gate is removed, the new gate offers recovery. It lists the run at
                // level 4, and confirming binds the run to the new gate.
                Assert.Contains("removed", session.Do("goto 0 -3", "remove DreadRifts_Gate"));
                Assert.Contains("[on] Восстановить экспедицию", session.Do("goto 38 0.5", "use DreadRifts_Gate", "screen"));
                Assert.Contains("Луга · 4/10 · Лёгкий", session.Do("click Восстановить экспедицию", "screen"));
                Assert.Contains("Продолжение: Луга · уровень 4 · Лёгкий", session.Do("click Восстановить", "wait 0.1", "screen"));
                Assert.Equal((gate.Id, run.Id), (run.GateId, gate.RunId));
                // Stage, level, difficulty and the warehouse lock all carry over unchanged.
                Assert.Equal((0, 4, Difficulty.Easy, true, 6), (run.Stage, run.Level, run.Difficulty, run.WarehouseLocked, run.LockLevel));
            }
        }

        [Fact]
        public void NewExpeditionFreesTheGateOnlyAfterACompletedRunOnceEveryoneIsOutAndNothingIsLeftToClaim()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                // A completed run with one unclaimed warehouse entry, plus member 99 who is still
                // present, sets up the two refusals that follow in order.
                run.Phase = RunPhase.Complete;
                run.Warehouse.Add(new BankEntry { Id = "left" });
                session.Do("wait 1.2", "press F8", "click Выход", "click Вернуться домой");
                AssertHome(session);
                run.Members.Add(new Member { PlayerId = 99, Name = "Friend", Present = true });
                Assert.Contains("[on] Новая экспедиция", session.Do("use DreadRifts_Gate", "screen"));
                // The first refusal is for a member still inside, and the second is for the
                // unclaimed warehouse. In both cases the gate stays bound to the run.
                Assert.Contains("выйдите всей группой", session.Do("click Новая экспедиция", "wait 0.1", "screen"));
                run.Members.RemoveAll(x => x.PlayerId == 99);
                Assert.Contains("заберите общий склад", session.Do("click Новая экспедиция", "wait 0.1", "screen"));
                Assert.Equal(run.Id, session.Gate.RunId);

                run.Warehouse.Clear();
                // With the warehouse empty, the new expedition moves on to choosing difficulty,
                // and the gate's RunId is cleared.
                Assert.Contains("[on] Лёгкий", session.Do("click Новая экспедиция", "wait 0.1", "screen"));
                Assert.Equal("", session.Gate.RunId);
            }
        }

        [Fact]
        public void SavedStateComesBackPausedAndOfflineWithItsObjectsReboundAndADamagedCopyRecovered()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                GateState gate = session.Gate;
                // The world file is named by the world UID, and a .mirror copy is kept next to it.
                string primary = Path.Combine(session.Save, "config", "DreadRifts", "world-" + ZNet.instance.GetWorldUID() + ".dat");
                Assert.True(File.Exists(primary) && File.Exists(primary + ".mirror"));
                // Tagged creates a persistent ZDO at 3000, 40, 3000 with one string tag set.
                ZDO Tagged(string prefab, string key, string value)
                {
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(3000, 40, 3000), prefab.GetStableHashCode());
                    zdo.Persistent = true;
                    zdo.Set(key, value);
                    return zdo;
                }
                // The enemy object matches a saved EnemyRecord through its actor, floor and
                // attempt, while the orphan has no record. The stray guardian carries the gate's
                // current generation. The key object carries the grant id "spare".
                ZDO enemy = Tagged("Boar", "dr_run", run.Id), orphan = Tagged("Boar", "dr_run", run.Id), stray = Tagged(RiftAssets.Guardian, "dr_gate", gate.Id),
                    key = Tagged(RiftAssets.Key, "dr_key_grant", "spare");
                enemy.Set("dr_actor", "boar");
                enemy.Set("dr_floor", run.Level);
                enemy.Set("dr_attempt", run.Attempt);
                stray.Set("dr_generation", gate.GuardianGeneration);
                session.Host.Quit();

                var store = new AtomicStore<WorldState>(primary);
                WorldState saved = store.Load();
                // An encode-decode round trip copies the saved run. The copy, "other", loses its
                // arena and checkpoint and gets a connected, ready member 99. It is inserted
                // first, so the original moves to index 1.
                RunState other = DataCodec.Decode<RunState>(DataCodec.Encode(saved.Runs[0]));
                other.Id = "other";
                other.ArenaSites.Clear();
                other.HasCheckpoint = false;
                other.Members.Clear();
                other.Members.Add(new Member { PlayerId = 99, Name = "Friend", Present = true, Connected = true, Ready = true });
                saved.Runs.Insert(0, other);
                saved.Runs[1].Enemies.Add(new EnemyRecord { Id = "boar", Prefab = "Boar" });
                saved.Gates[0].KeyGrants.Add(new KeyGrant { Id = "spare", GateId = gate.Id });
                store.Save(saved);

                session.Restart();
                RunState paused = session.World.Runs[0];
                // On load, the other run is paused and remembers Ready, and its member comes back
                // disconnected and not ready. The session's own run is Ready again because its
                // player reconnects.
                Assert.Equal((RunPhase.Paused, RunPhase.Ready), (paused.Phase, paused.PhaseBeforePause));
                Assert.False(paused.Members[0].Connected || paused.Members[0].Ready);
                Assert.True(session.Run.Phase == RunPhase.Ready && session.Own.Connected);
                Assert.True(session.WaitFor(() => session.AtCheckpoint, 30), session.Do("pos", "screen"));
                // After the restart, the tagged enemy is rebound to its record. The orphan and the
                // stray guardian are gone, and the spare grant is confirmed with the key object's
                // id.
                Assert.Equal(RiftWire.Identity(enemy), session.Run.Enemies.Single().NetworkId);
                Assert.NotNull(RiftWire.Find(RiftWire.Identity(enemy)));
                Assert.Null(RiftWire.Find(RiftWire.Identity(orphan)));
                Assert.Null(RiftWire.Find(RiftWire.Identity(stray)));
                KeyGrant spare = session.Gate.KeyGrants.Single(x => x.Id == "spare");
                Assert.Equal((true, RiftWire.Identity(key)), (spare.SpawnConfirmed, spare.DropNetworkId));

                byte[] Damage(string copy)
                {
                    byte[] bytes = File.ReadAllBytes(copy);
                    // Damage flips one bit near the end of a copy and returns the damaged bytes.
                    bytes[bytes.Length - 2] ^= 1;
                    File.WriteAllBytes(copy, bytes);
                    return bytes;
                }
                session.Host.Quit();
                Damage(primary);
                session.Restart();
                // With only the primary damaged, loading falls back to the mirror, and both runs
                // come back.
                Assert.Equal(2, session.World.Runs.Count);
                session.Host.Quit();
                Damage(primary);
                byte[] mirror = Damage(primary + ".mirror");
                session.Restart();
                // With both copies damaged, the server loads no world and shows the notice. The
                // mirror is left as it was, byte for byte.
                Assert.Null(Session.Field(Plugin.Instance.Server, "world"));
                Assert.Contains("Neither committed save copy is readable", Plugin.Instance.Client.Notice);
                Assert.Equal(mirror, File.ReadAllBytes(primary + ".mirror"));
            }
        }
    }
}
