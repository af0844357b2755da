/*
 * Runs the game plugin inside a live Session and checks the gate end to end. The tests cover
 * loading and unloading, building the gate at a workbench, its use menu, the guardian's spawn and
 * recall timers, the key drop, opening and entering at a difficulty, the server's refusals,
 * guardian damage to buildings, and the network channel. Actions go through session.Do console
 * commands or through Ask, which sends a RiftRequest the way the client does. The results are read
 * back from the gate state, the door ZDO, the screen text and the client notice. Timers are forced
 * by setting the due times to RiftWire.Now, so tests do not wait out the real delays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using DreadRifts.Runtime;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class GateJobTests
    {
        /// <summary>
        /// Build pieces on the Hammer named as the rift gate; null entries are skipped.
        /// </summary>
        private static GameObject[] HammerGates() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared
            .m_buildPieces.m_pieces.Where(x => x && x.name == RiftAssets.Gate).ToArray();

        /// <summary>
        /// True while Harmony has at least one method patched under the plugin's guid.
        /// </summary>
        private static bool Patched() => Harmony.GetAllPatchedMethods().Any(x => Harmony.GetPatchInfo(x).Owners.Contains(Plugin.Guid));

        /// <summary>
        /// Reads the first matching piece's health from its ZDO, defaulting to 100 while the value
        /// is unset.
        /// </summary>
        private static float Health(string piece)
            => UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Single(x => x.name.StartsWith(piece))
                .GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f);

        /// <summary>Sends a request as the client does; returns the error it was refused with.</summary>
        internal static string Ask(string command, string gateId, ItemDrop.ItemData key = null, int number = 0, string runId = "")
        {
            // The notice is cleared first, so an empty result means the request was not refused.
            Plugin.Instance.Client.Notice = "";
            Plugin.Instance.Wire.Request(new RiftRequest { Command = command, GateId = gateId, RunId = runId, Number = number, Item = key == null ? null : NativeItems.Encode(key) });
            return Plugin.Instance.Client.Notice;
        }

        [Fact]
        public void LoadingBindsTheConfigPatchesTheGameAndRegistersTheContentOnceUntilUnloaded()
        {
            using (var session = new Session())
            {
                string config = File.ReadAllText(Path.Combine(session.Save, "config", Plugin.Guid + ".cfg"));
                // The written config holds the F8 menu key, effects intensity 1 and its 0 to 1.5
                // range.
                Assert.Contains("Expedition menu = F8", config);
                Assert.Contains("Effects intensity = 1", config);
                Assert.Contains("# Acceptable value range: From 0 to 1.5", config);
                Assert.True(Patched());
                PrefabManager.RaiseVanillaPrefabsAvailable();
                Assert.Single(HammerGates());
                Assert.Single(ZNetScene.instance.m_prefabs, x => x.name == RiftAssets.Guardian);
                Assert.Single(ObjectDB.instance.m_items, x => x.name == RiftAssets.Key);

                // Quitting the host must take every Harmony patch back off.
                session.Host.Quit();
                Assert.False(Patched());
                // Resets the private registration flag so a second vanilla-prefabs event runs
                // registration again; the Hammer must still hold a single gate, not two.
                typeof(RiftAssets).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                PrefabManager.RaiseVanillaPrefabsAvailable();
                Assert.Single(HammerGates());
            }
        }

        [Fact]
        public void GateIsBuiltAtAWorkbenchForItsCostAndKeepsItsIdentityAfterARestart()
        {
            using (var session = new Session())
            {
                Piece piece = HammerGates().Single().GetComponent<Piece>();
                Assert.Equal(("Врата DreadRifts", "DreadRifts", "piece_workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation.name));
                // The cost is checked in its listed order.
                Assert.Equal("Stone 60, Wood 40, BoneFragments 10, SurtlingCore 2", string.Join(", ", piece.m_resources.Select(x => x.m_resItem.name + " " + x.m_amount)));
                // With only one surtling core the build is refused for resources; with both cores
                // but no workbench it is refused for the station.
                Assert.Contains("Requires", session.Do("spawn Stone 60", "spawn Wood 40", "spawn BoneFragments 10", "spawn SurtlingCore 1", "build DreadRifts_Gate"));
                Assert.Contains("Missing", session.Do("build piece_workbench", "face 0 -20", "build DreadRifts_Gate"));
                Assert.Contains("built DreadRifts_Gate", session.Do("spawn SurtlingCore 1", "build DreadRifts_Gate"));
                // Building takes every resource spawned for it, leaving the inventory empty.
                Assert.Contains("(empty)", session.Do("inventory"));
                string id = session.Gate.Id;
                Assert.True(session.GateObject.Persistent);

                // After a restart the gate keeps the same id both in world state and on its
                // object.
                session.Restart();
                session.Do("use DreadRifts_Gate");
                Assert.Equal(id, session.World.Gates.Single().Id);
                Assert.Equal(id, RiftWire.GateIdentity(session.GateObject));
            }
        }

        [Fact]
        public void UsingTheGateOpensItsTabWhileItemsDoNothingAndEscapeOrF8Closes()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                Assert.Contains("[E] Испытания", session.Do("hover DreadRifts_Gate"));
                Assert.Contains("menu: none", session.Do("press F8", "screen"));
                Door door = UnityEngine.Object.FindObjectsByType<RiftGate>(FindObjectsSortMode.None).Single().GetComponent<Door>();
                // Offering an item to the gate's door does nothing and leaves the door state at 0.
                Assert.False(door.UseItem(Player.m_localPlayer, ObjectDB.instance.GetItemPrefab("DvergrKey").GetComponent<ItemDrop>().m_itemData));
                Assert.Equal(0, session.GateObject.GetInt(ZDOVars.s_state));
                // Before the key is earned, using the gate shows the guardian prompt.
                Assert.Contains("Победите хранителя и подберите ключ", session.Do("use DreadRifts_Gate", "screen"));
                Assert.Contains("menu: none", session.Do("press Escape", "screen"));
                Assert.Contains("[on] Этапы", session.Do("use DreadRifts_Gate", "screen"));
                Assert.Contains("menu: none", session.Do("press F8", "screen"));
            }
        }

        [Fact]
        public void GuardianWakesEightSecondsAfterTheGateIsFirstSeenAndIsRecalledOnlyAfterItsDelay()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                GateState gate = session.Gate;
                // The first spawn is 7 to 8 seconds after building; at 5.5 s the guardian is not
                // there yet.
                Assert.InRange(gate.GuardianSpawnAtMs - RiftWire.Now, 7000, 8000);
                Assert.Contains("[center] Врата пробуждаются", session.Do("wait 5.5"));
                Assert.Null(RiftWire.Find(gate.GuardianNetworkId));
                // Pulling the spawn time to now lets the next use spawn the guardian, stamped with
                // its gate id.
                gate.GuardianSpawnAtMs = RiftWire.Now;
                session.Do("use DreadRifts_Gate", "press Escape");
                Assert.Equal(gate.Id, RiftWire.Find(gate.GuardianNetworkId).GetString("dr_gate"));

                session.Do("attack DreadRifts_Guardian 1000", "wait 1");
                Assert.False(gate.GuardianAlive);
                // After the kill, recall is refused until RecallAvailableAtMs comes due.
                Assert.Contains("not ready to return", session.Do("use DreadRifts_Gate", "click Вызвать хранителя", "wait 0.1", "screen"));
                gate.RecallAvailableAtMs = RiftWire.Now;
                Assert.Contains("[off] Хранитель у врат", session.Do("click Вызвать хранителя", "wait 0.1", "screen"));
                // A recall schedules the next spawn another 7 to 8 seconds ahead.
                Assert.InRange(gate.GuardianSpawnAtMs - RiftWire.Now, 7000, 8000);
                gate.GuardianSpawnAtMs = RiftWire.Now;
                session.Do("press Escape", "use DreadRifts_Gate");
                // The second guardian carries generation 2.
                Assert.Equal(2, RiftWire.Find(gate.GuardianNetworkId).GetInt("dr_generation"));
            }
        }

        [Fact]
        public void DefeatedGuardianUnlocksTheGateAndDropsOneReusableKeyBoundToItOnlyForPlayersWithin30M()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                Assert.Contains("picked up Ключ врат DreadRifts ×1", session.TakeKey());
                GateState gate = session.Gate;
                Assert.True(gate.Unlocked);
                ItemDrop.ItemData key = RiftAssets.FindKey(Player.m_localPlayer, gate.Id);
                // The key's custom data holds the id of the gate's single grant, which binds the
                // key to this gate.
                Assert.Equal(gate.KeyGrants.Single().Id, key.m_customData[RiftAssets.GrantKey]);
                Assert.Contains("nothing to pick up", session.Do("pickup"));

                gate.RecallAvailableAtMs = RiftWire.Now;
                session.Do("use DreadRifts_Gate", "click Вызвать хранителя", "press Escape");
                gate.GuardianSpawnAtMs = RiftWire.Now;
                // The second guardian dies with the player 35 m away, beyond the 30 m range, so no
                // second grant or key appears.
                session.Do("use DreadRifts_Gate", "press Escape", "goto 0 35", "attack DreadRifts_Guardian 1000", "wait 1");
                Assert.False(gate.GuardianAlive);
                Assert.Single(gate.KeyGrants);
                Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems(), RiftAssets.IsGateKey);
            }
        }

        [Fact]
        public void KeyHolderOpensTheGateAtAChosenDifficultyOnlyAfterEikthyrAndEntersOnceTheDoorsAreOpen()
        {
            using (var session = new Session())
            {
                // Built by hand with both surtling cores and the workbench, so the flow matches a
                // player's.
                session.Do("spawn Stone 60", "spawn Wood 40", "spawn BoneFragments 10", "spawn SurtlingCore 2", "build piece_workbench", "face 0 -20", "build DreadRifts_Gate");
                session.TakeKey();
                string id = session.Gate.Id;
                ItemDrop.ItemData key = RiftAssets.FindKey(Player.m_localPlayer, id);
                Assert.Contains("[off] Лёгкий", session.Do("use DreadRifts_Gate", "screen"));
                // Opening is refused until the Eikthyr world key is set.
                Assert.Equal("Сначала победите Эйктюра в обычном мире.", Ask("open_gate", id, key));

                Assert.Contains("[center] Дождитесь открытия створок и войдите внутрь с ключом.",
                    session.Do("press Escape", "setkey defeated_eikthyr", "use DreadRifts_Gate", "click Дьявольский"));
                ZDO door = session.GateObject;
                // Opening sets door state 1 and stores difficulty 2, which is Infernal.
                Assert.Equal((1, 2), (door.GetInt(ZDOVars.s_state), door.GetInt("dr_gate_difficulty")));
                // The doors are ready for entry 24 to 24.6 seconds after opening starts.
                Assert.InRange(door.GetLong("dr_gate_open_ready_at") - RiftWire.Now, 24000, 24600);
                Assert.True(session.WaitFor(() => RiftGate.HasOpened(id), 10));
                // The opening animation has begun, yet entering is refused and no run exists until
                // the ready time passes.
                Assert.Contains("Дождитесь полного открытия створок.", session.Do("goto 0 -13.35", "wait 0.2"));
                Assert.Empty(session.World.Runs);

                door.Set("dr_gate_open_ready_at", RiftWire.Now);
                Assert.True(session.WaitFor(() => session.World.Runs.Count > 0, 5));
                Assert.Equal(Difficulty.Infernal, session.Run.Difficulty);
                // Entering keeps the key, so it can be used again.
                Assert.True(RiftAssets.HasKey(Player.m_localPlayer, id));
            }
        }

        [Fact]
        public void ServerRefusesGateCommandsForAnUnknownGateFromAfarOrWithAWrongKeyOrDifficulty()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                session.TakeKey();
                string id = session.Gate.Id;
                ItemDrop.ItemData key = RiftAssets.FindKey(Player.m_localPlayer, id), forged = key.Clone();
                // A forged grant id on a copy of the real key.
                forged.m_customData[RiftAssets.GrantKey] = id + ":9:0";
                Assert.Equal("Врата не найдены.", Ask("gate_view", "1/2"));
                // An unstamped gate is not the gate of an empty id.
                ZDO door = session.GateObject;
                door.Set("dr_gate_id", "");
                // Stored and requested ids are both empty here, and the gate must still not be
                // found.
                Assert.Equal("Врата не найдены.", Ask("gate_view", ""));
                door.Set("dr_gate_id", id);
                // Difficulty 3 does not exist.
                Assert.Equal("Неизвестная сложность.", Ask("open_gate", id, key, 3));
                Assert.Equal("Нужен ключ, выпавший у этих врат.", Ask("open_gate", id, forged));
                Assert.Equal("Нужен ключ именно от этих врат.", Ask("open_gate", id));
                // Entering needs the player inside the gate.
                Assert.Equal("Для входа зайдите внутрь врат.", Ask("enter", id, key));
                session.Do("goto 0 10");
                Assert.Equal("Подойдите ближе к вратам.", Ask("open_gate", id, key));
                // At 10 m opening is refused but viewing is allowed; at 30 m viewing is refused as
                // well.
                Assert.Equal("", Ask("gate_view", id));
                session.Do("goto 0 30");
                Assert.Equal("Подойдите к вратам.", Ask("gate_view", id));
            }
        }

        [Fact]
        public void GuardianHitsProjectilesAndAreasNeverDamageBuildingsOrTerrain()
        {
            using (var session = new Session())
            {
                session.BuildGate();
                session.Gate.GuardianSpawnAtMs = RiftWire.Now;
                session.Do("use DreadRifts_Gate", "press Escape", "goto 10 0", "hit DreadRifts_Guardian piece_workbench 50", "shoot DreadRifts_Guardian piece_workbench");
                Aoe[] areas = UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None);
                Assert.NotEmpty(areas);
                // No guardian area effect may hit props or terrain or spawn anything on terrain.
                Assert.All(areas, x => Assert.False(x.m_hitProps || x.m_hitTerrain || x.m_spawnOnHitTerrain));
                session.Do("wait 0.5");
                // The workbench stays at full health after the guardian's hit and projectile.
                Assert.Equal(100f, Health("piece_workbench"));

                session.Do("wait 1", "face 10 10", "spawn Skeleton_Hildir", "hit Skeleton_Hildir piece_workbench 50");
                // As a control, the same hit from another creature drops the workbench to 25.
                Assert.Equal(25f, Health("piece_workbench"));
            }
        }

        [Fact]
        public void RequestsTravelOverTheModsChannelUndecodableOnesAreDroppedAndRepliesCountOnlyFromTheServer()
        {
            using (var session = new Session())
            {
                // The private rpc object is read by reflection so that handlers can be called
                // directly with a chosen sender.
                object rpc = Session.Field(Plugin.Instance.Wire, "rpc");
                void Deliver(string handler, long sender, string text)
                {
                    var package = new ZPackage();
                    package.Write(text);
                    // Each handler returns a coroutine; draining it with MoveNext runs it to the
                    // end synchronously.
                    IEnumerator run = ((Func<long, ZPackage, IEnumerator>)Session.Field(rpc, handler))(sender, new ZPackage(package.GetArray()));
                    while (run.MoveNext())
                    {
                    }
                }
                // A fake peer with uid 4242 records every reply sent to it on the plugin's
                // channel.
                var peer = new ZNetPeer { m_uid = 4242 };
                var replies = new List<RiftReply>();
                peer.m_rpc.Register("DreadRifts.v1", args => replies.Add(DataCodec.Decode<RiftReply>(((ZPackage)args[1]).ReadString())));
                ZNet.instance.GetPeers().Add(peer);

                TextWriter screen = System.Console.Out, log = new StringWriter();
                // Console output is captured to catch the rejection log line, and restored right
                // after.
                System.Console.SetOut(log);
                Deliver("m_serverReceive", peer.m_uid, "<not a request");
                System.Console.SetOut(screen);
                Assert.Contains("Rejected invalid expedition message", log.ToString());
                // A message that cannot be decoded gets only a log line, never a reply.
                Assert.Empty(replies);
                Deliver("m_serverReceive", peer.m_uid, DataCodec.Encode(new RiftRequest { Command = "hello" }));
                // Until the peer has a player id, hello is answered with an identity error.
                Assert.Equal("Сетевая личность персонажа ещё не подтверждена.", replies.Single().Error);
                peer.m_playerID = 777;
                Deliver("m_serverReceive", peer.m_uid, DataCodec.Encode(new RiftRequest { Command = "hello" }));
                // With a player id, hello succeeds and reports the world's uid.
                Assert.Equal(("hello", "", ZNet.instance.GetWorldUID().ToString()), (replies[1].Command, replies[1].Error, replies[1].WorldId));

                string view = DataCodec.Encode(new RiftReply { Command = "gate_view", GateId = "1/2", GateUnlocked = true, Revision = session.World.Revision });
                Deliver("m_clientReceive", peer.m_uid, view);
                // A reply from an ordinary peer is ignored on the client; only one from
                // ZNet.GetUID() is applied and opens the menu.
                Assert.False(Plugin.Instance.Client.MenuOpen);
                Deliver("m_clientReceive", ZNet.GetUID(), view);
                Assert.True(Plugin.Instance.Client.MenuOpen && Plugin.Instance.Client.GateUnlocked);
            }
        }
    }
}
