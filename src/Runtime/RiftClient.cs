/*
 * Runs the client side of rift expeditions. Tick sends a hello to the server every three seconds,
 * keeps the player inside the arena by teleporting them back to the checkpoint, asks to respawn,
 * retries unfinished item receipts and steps the quick-deposit queue. Receive applies server
 * replies in revision order, so a stale state never overwrites a newer one, and routes each
 * command to the menu state, teleports or transfers. Items move between the player and the run's
 * bank in two phases: a pending transfer makes the client change the inventory and write a receipt
 * into the player's custom data. Only after the profile is saved does it send a commit, which the
 * server's Committed reply closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using DreadRifts.Core;

namespace DreadRifts.Runtime
{
    /// <summary>
    /// Holds every field the menu reads, so RiftUI works directly off this object's public state.
    /// </summary>
    internal sealed class RiftClient
    {
        /// <summary>
        /// Key in Player.m_customData under which ReadBook and WriteBook keep the encoded receipt
        /// book.
        /// </summary>
        private const string ReceiptKey = "dreadrifts.transfers.v1";
        /// <summary>
        /// Remembers the exact inventory and item a deposit came from. When the server answers with
        /// the pending transfer, HandleTransfer can then check and remove that same item.
        /// </summary>
        private sealed class DepositSource { public Inventory Inventory; public ItemDrop.ItemData Item; }
        private readonly Plugin plugin;
        /// <summary>
        /// Run and Last come from the latest accepted reply. Synced turns true on the first
        /// successful hello, and Page and TotalRows come from the last bank or rewards listing.
        /// </summary>
        public RunState Run; public RiftReply Last=new RiftReply(); public bool Synced; public int Page, TotalRows; public bool MenuOpen;
        /// <summary>
        /// Filled only by gate_view replies, for the gate named in GateId.
        /// </summary>
        public bool GateUnlocked,GuardianAlive,GateHasExpedition; public int GateDifficulty;
        /// <summary>
        /// Deadlines in Time.unscaledTime: the hello repeats every 3 s, the receipt retry every 5
        /// s, the teleport attempt every 4 s and the arena check every 0.25 s. Reset sets them all
        /// to zero, so each one fires on the next Tick.
        /// </summary>
        private float nextHello,nextSave,nextTeleport,nextArenaUpdate;
        private bool arenaReady;
        /// <summary>
        /// Pending teleport target. Null means no teleport is queued.
        /// </summary>
        private Position destination;
        /// <summary>
        /// clockOffset is server time minus local time, taken from the last successful reply.
        /// latestStateRevision is the highest revision accepted from a state-carrying reply.
        /// </summary>
        private long clockOffset,latestStateRevision;
        /// <summary>
        /// Server peer that has already been sent the PlayerID RPC. The ID is sent again only when
        /// the peer object changes.
        /// </summary>
        private ZNetPeer announcedPeer;
        /// <summary>
        /// Tab selects the menu page. lastLootVisual holds the Run.Id:LootCollectedAtMs token of
        /// the loot message last shown, so the same collection is not shown twice.
        /// </summary>
        public string GateId="",Notice="",Tab="run"; private string lastLootVisual="";
        /// <summary>
        /// checkpointToken is Run.Id:Stage:Level:Attempt. A new value queues a teleport to the
        /// checkpoint. While openingGate is non-empty, teleports wait until that gate reports it
        /// has opened.
        /// </summary>
        private string checkpointToken=""; private string openingGate="";
        public readonly List<BankRow> Rows=new List<BankRow>();
        public readonly List<SavedRunRow> Recoverable=new List<SavedRunRow>();
        /// <summary>
        /// Deposits waiting for the server's pending transfer, keyed by transfer id. An entry is
        /// removed on cancel, commit or error.
        /// </summary>
        private readonly Dictionary<string,DepositSource> sources=new Dictionary<string,DepositSource>();
        /// <summary>
        /// Holds the ids of withdraw requests the client started and of transfers whose inventory
        /// change is already applied and is waiting for its commit. Its entries keep TransferBusy
        /// true.
        /// </summary>
        private readonly HashSet<string> activeSaves=new HashSet<string>();
        /// <summary>
        /// Ids of bank requests sent with open=false. Their replies update the rows only if the
        /// menu is already open on that tab.
        /// </summary>
        private readonly HashSet<string> bankRefreshes=new HashSet<string>();
        /// <summary>
        /// One quick deposit run. It stores the world, run, encounter, player and presence it
        /// started with; QuickContextValid compares them each tick, and a mismatch stops the batch.
        /// At most one stack is in flight, as Active with ActiveId, and an empty ActiveId means
        /// none.
        /// </summary>
        private sealed class QuickDepositBatch {
            public string World; public string Run,Encounter; public long Player; public bool Present;
            public readonly Queue<LootStack> Remaining=new Queue<LootStack>();
            public LootStack Active; public string ActiveId=""; public int Total,Stored,Skipped,Units; public float RetryAt;
        }
        /// <summary>
        /// Null when no quick deposit is running. Reset and FinishQuickDeposit set it back to null.
        /// </summary>
        private QuickDepositBatch quickDeposit;
        /// <summary>
        /// Tells the server whether the local player counts as standing in the party circle.
        /// Nothing is sent outside a trial or when the circle has no action, and the flag is forced
        /// false while any transfer is busy.
        /// </summary>
        internal void CirclePresence(bool eligible) {
            if (!InTrial || PartyCircle.Action(Run)==CircleAction.None) return;
            plugin.Wire.Request(new RiftRequest { Command="circle_presence", RunId=Run.Id,
                Encounter=PartyCircle.Token(Run), Flag=eligible && !TransferBusy });
        }
        private RiftUI ui;
        /// <summary>
        /// Set only while Reset runs, so a nested Reset returns after resetting the spectator and
        /// music.
        /// </summary>
        private bool resetting;

        public RiftClient(Plugin plugin) { this.plugin=plugin; ui=new RiftUI(this); }
        /// <summary>
        /// Falls back to the profile's player id when no local character exists, and to 0 when no
        /// game is running. Tick waits for a non-zero id before announcing itself.
        /// </summary>
        public long PlayerId { get { return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : (Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L); } }
        /// <summary>
        /// Null when there is no run or the local player is not among its members.
        /// </summary>
        public Member Own { get { return Run==null ? null : Run.Members.FirstOrDefault(x=>x.PlayerId==PlayerId); } }
        /// <summary>
        /// Estimated server time in ms. It is the local clock plus the offset measured on the last
        /// successful reply.
        /// </summary>
        public long ServerNow { get { return RiftWire.Now+clockOffset; } }
        public bool InTrial { get { return Own!=null && Own.Present; } }
        public bool BetweenLevels { get { return Run!=null && !Expedition.IsCombat(Run); } }
        /// <summary>
        /// True only after Tick has confirmed the arena exists and supports checkpoints, and only
        /// while the run still has a checkpoint.
        /// </summary>
        public bool ArenaReady { get { return arenaReady && Run!=null && Run.HasCheckpoint; } }

        /// <summary>
        /// Called every frame for the menu. It closes the menu whenever there is no game, no local
        /// player and no spectator view, the client is headless, or the scene is not "main". Any
        /// exception closes the menu and goes to plugin.Fail.
        /// </summary>
        public void TickUI() {
            try {
                if (!Game.instance || (!Player.m_localPlayer && !ArenaSpectator.Active) || GUIManager.IsHeadless() || SceneManager.GetActiveScene().name!="main") { Close(); return; }
                // When the menu is open, the menu key, Escape or the game's own menu close it. So
                // the same key toggles the menu.
                if (MenuOpen && (Input.GetKeyDown(KeyCode.Escape) || plugin.MenuKey.Value.IsDown() || Menu.IsVisible())) Close();
                else if (!MenuOpen && Run!=null && !Menu.IsVisible() && plugin.MenuKey.Value.IsDown()) {
                    MenuOpen=true;
                    // During an intermission the menu opens on the level-completion page,
                    // otherwise on the run page.
                    Tab = Run.Phase==RunPhase.Intermission ? "complete_level" : "run";
                    ui.Refresh();
                }
                ui.Tick();
            } catch(Exception ex) { Close(); plugin.Fail(ex); }
        }

        /// <summary>
        /// Per-frame logic. The timed steps each run on their own deadline, and the
        /// player-dependent steps run only while a local character exists.
        /// </summary>
        public void Tick() {
            if (!Game.instance || GUIManager.IsHeadless()) return;
            if (Time.unscaledTime>=nextHello) {
                nextHello=Time.unscaledTime+3f;
                // On a non-host client the hello waits for a ready server peer and a known player
                // id. The return skips the rest of this Tick; nextHello has already moved on, so
                // the next try comes 3 s later.
                if (!ZNet.instance.IsServer()) {
                    var server=ZNet.instance.GetServerPeer();
                    if (server==null || !server.IsReady() || PlayerId==0) return;
                    if (!ReferenceEquals(announcedPeer,server)) { server.m_rpc.Invoke("PlayerID",PlayerId); announcedPeer=server; }
                }
                // The host skips the PlayerID announcement and sends the hello directly.
                plugin.Wire.Request(new RiftRequest{Command="hello"});
            }
            ArenaSpectator.Tick();
            var p=Player.m_localPlayer;
            // Checked four times a second while the player is present in a run with a checkpoint.
            if (InTrial && Run.HasCheckpoint && Time.unscaledTime>=nextArenaUpdate) {
                nextArenaUpdate=Time.unscaledTime+0.25f;
                ArenaRuntime arena;
                // arenaReady needs the arena to be found or built and to support checkpoints.
                arenaReady=ArenaRuntime.TryEnsure(Run,out arena) && arena.CheckpointSupported();
                string token=Run.Id+":"+Run.Stage+":"+Run.Level+":"+Run.Attempt;
                // A new stage, level or attempt queues a teleport to the new checkpoint, unless
                // the member is dead. For example, going from Level 2 to Level 3 changes the token
                // from "r:1:2:0" to "r:1:3:0".
                if (checkpointToken!=token) { checkpointToken=token; if (!Own.Dead) destination=Run.Checkpoint.Copy(); }
            }
            if (p) {
                // Once the gate being entered reports it has opened, teleports are allowed again.
                if (openingGate.Length>0 && RiftGate.HasOpened(openingGate)) openingGate="";
                // Pulls the player back when they stand more than 5 units outside the arena bounds
                // and no teleport is already queued.
                if (InTrial && ArenaReady && destination==null && !p.IsDead() && !p.IsTeleporting()) {
                    var arena=ArenaRuntime.Find(Run.Id,RiftWire.Vec(Run.Checkpoint));
                    if (arena!=null && !arena.Geometry.Contains(p.transform.position,5f)) destination=Run.Checkpoint.Copy();
                }
                // A teleport needs a target, a checkpoint when in a trial, no gate opening, a
                // living player who is not already teleporting, and an expired cooldown.
                if (destination!=null && (!InTrial || Run.HasCheckpoint) && openingGate.Length==0 && !p.IsDead() && !p.IsTeleporting() && Time.unscaledTime>=nextTeleport) {
                    var target=RiftWire.Vec(destination);
                    // Within 3 units the target counts as reached. Inside a trial the arena must
                    // also be ready; otherwise the teleport repeats every 4 s until it is.
                    if (Vector3.Distance(p.transform.position,target)<3f && (!InTrial || ArenaReady)) destination=null;
                    else {
                        // The current facing is kept unless a better heading is found: the arena's
                        // arrival rotation in a trial, or the gate's rotation for a target within
                        // 15 units of the run's gate.
                        Quaternion heading=p.transform.rotation;
                        if (InTrial) { var arena=ArenaRuntime.Find(Run.Id,target); if (arena!=null) heading=arena.ArrivalRotation; }
                        else if (Run!=null) {
                            var gate=RiftWire.FindGate(Run.GateId);
                            if (gate!=null && Vector3.Distance(target,gate.GetPosition())<15f)
                                heading=gate.GetRotation();
                        }
                        // The 4 s cooldown is set before teleporting, so a teleport still in
                        // progress is not sent again.
                        nextTeleport=Time.unscaledTime+4f; p.TeleportTo(target,heading,true);
                    }
                }
                // Asks for a respawn once the server clock passes the member's respawn time, while
                // the local character is alive.
                if (Own!=null && Own.Dead && !p.IsDead() && ServerNow>=Own.RespawnAtMs) Send("respawn");
                // Every 5 s, commits are retried for receipts not yet completed.
                if (Time.unscaledTime>=nextSave) { nextSave=Time.unscaledTime+5f; ReconcileReceipts(); }
                TickQuickDeposit();
            }
        }

        /// <summary>
        /// Handles one server reply. The order matters: errors first, then the clock, the
        /// stale-revision check, run-state transitions, per-command handling, the hello cleanup and
        /// finally the repaint.
        /// </summary>
        public void Receive(RiftReply reply) {
            // Errors change no run state. They show the message, let go of the tracking for a
            // failed deposit or withdraw so TransferBusy can clear, and pass the error to the
            // quick deposit.
            if (reply.Error.Length>0) {
                Notice=reply.Error;
                if ((reply.Command=="circle" || reply.Command=="enter" || reply.Command=="open_gate" || reply.Command=="leave_gate") && Player.m_localPlayer)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,reply.Error);
                if (reply.Command=="enter") openingGate="";
                if (reply.Command=="deposit" || reply.Command=="withdraw") { sources.Remove(reply.Id); activeSaves.Remove(reply.Id); }
                QuickDepositError(reply);
                // Errors from actor_dead and adopt set the notice but do not repaint the menu.
                if (reply.Command!="actor_dead" && reply.Command!="adopt") ui.Refresh(); return;
            }
            // For example, a reply stamped at server time 10 000 ms received at local time 9 400
            // ms gives an offset of 600, so ServerNow runs 600 ms ahead of the local clock.
            clockOffset=reply.ServerTimeMs-RiftWire.Now;
            // Actor acknowledgements skip revision tracking and do not set Last.
            if (reply.Command=="actor_ack") { RiftActor.Acknowledge(reply.NetworkId); return; }
            if (reply.WorldId.Length>0) WorldId=reply.WorldId;
            if (reply.Command=="hello") Synced=true;
            long beforeRevision=latestStateRevision;
            // Transfer replies bypass the revision check and never raise latestStateRevision.
            bool authoritativeState=reply.Command!="transfer";
            // Stale replies are dropped. A late enter or leave reply still applies its teleport if
            // the newer state already shows its result, for example when state revision 12 arrived
            // before enter revision 11 and the member is already present.
            if (authoritativeState && reply.Revision<latestStateRevision) {
                if (reply.Run!=null && Run!=null && reply.Run.Id==Run.Id && Own!=null) {
                    if (reply.Command=="leave" && !Own.Present) { openingGate=""; destination=reply.Destination; Close(); return; }
                    if (reply.Command=="enter" && Own.Present && !Own.Dead) { openingGate=reply.GateId; destination=Run.HasCheckpoint ? Run.Checkpoint.Copy() : null; Close(); }
                }
                return;
            }
            if (authoritativeState) latestStateRevision=Math.Max(latestStateRevision,reply.Revision);
            // Compared before the overwrite, so the final repaint check knows whether only boss
            // states changed.
            bool worldBossChanged=reply.WorldBosses.Length>0 && !reply.WorldBosses.SequenceEqual(WorldBosses);
            if (reply.WorldBosses.Length>0) WorldBosses=reply.WorldBosses;
            if (reply.Run!=null && authoritativeState) {
                // The transitions are worked out against the previous Run before it is replaced:
                // completing a level, entering combat, and changing arena or stage.
                bool levelCompleted=Run!=null && Run.Id==reply.Run.Id && Run.Phase==RunPhase.Combat && reply.Run.Phase==RunPhase.Intermission;
                bool combatEntered=reply.Run.Phase==RunPhase.Combat && (Run==null || Run.Id!=reply.Run.Id || Run.Phase!=RunPhase.Combat);
                bool arenaChanged=Run==null || Run.ArenaId!=reply.Run.ArenaId || Run.Stage!=reply.Run.Stage;
                Run=reply.Run;
                string lootToken=Run.Id+":"+Run.LootCollectedAtMs;
                // The loot message is shown only for collections less than 5000 ms old by server
                // time, and once per token, so a replayed or late state does not repeat it.
                if (InTrial && Run.LootCollectedAtMs>0 && ServerNow-Run.LootCollectedAtMs<5000L
                    && lootToken!=lastLootVisual) {
                    lastLootVisual=lootToken;
                    if (Player.m_localPlayer) {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            "Добыча собрана на склад: +"+Run.LootCollectedUnits);
                        var arena=ArenaRuntime.Find(Run.Id,Player.m_localPlayer.transform.position);
                        // Flight effects need an arena at the player's position and an effects
                        // intensity above zero.
                        if (arena!=null && plugin.EffectsIntensity.Value>0f)
                            foreach (var origin in Run.LootOrigins)
                                RiftLootFlight.Show(RiftWire.Vec(origin),arena.WarehousePoint);
                    }
                }
                // Losing the checkpoint or changing arena or stage drops readiness and any queued
                // teleport. nextArenaUpdate=0 makes the next Tick check the new arena at once.
                if (!Run.HasCheckpoint || arenaChanged) { arenaReady=false; destination=null; checkpointToken=""; nextArenaUpdate=0f; }
                if (combatEntered && InTrial) Close();
                // A living, present member who just finished a level is moved to the completion
                // tab.
                if (levelCompleted && InTrial && !Own.Dead) Tab="complete_level";
            }
            // Last is set only for replies that got past the error, acknowledgement and stale
            // checks.
            Last=reply;
            switch (reply.Command) {
                // Opening a gate only starts it; the player walks in later through EnterInside.
                case "open_gate": Close(); Notice="Дождитесь открытия створок и войдите внутрь с ключом."; if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center,Notice); break;
                case "gate_view":
                    // A gate view with no run forgets the local run unless the player is still
                    // inside a trial.
                    if (reply.Run==null && !InTrial) Run=null;
                    GateId=reply.GateId;
                    GateUnlocked=reply.GateUnlocked; GuardianAlive=reply.GuardianAlive; GateHasExpedition=reply.GateHasExpedition; GateDifficulty=reply.GateDifficulty;
                    Recoverable.Clear(); Recoverable.AddRange(reply.Recoverable); Tab="gate"; MenuOpen=true; break;
                // openingGate holds teleports back until the gate has opened. The server's
                // destination is used only when the run has a checkpoint.
                case "enter": openingGate=reply.GateId; destination=Run!=null && Run.HasCheckpoint ? reply.Destination : null; Close(); break;
                case "leave": openingGate=""; destination=reply.Destination; Close(); break;
                case "bank": case "rewards":
                    // A background refresh is discarded when the menu is closed or shows another
                    // tab, so it never pops the menu open. Remove also clears its id either way.
                    if (bankRefreshes.Remove(reply.Id) && (!MenuOpen || Tab!=reply.Command)) break;
                    Rows.Clear(); Rows.AddRange(reply.Rows); Page=reply.Page; TotalRows=reply.TotalRows; Tab=reply.Command; MenuOpen=true; break;
                case "repair":
                    // Durability is restored locally, only for a living player present in a trial
                    // between levels. The profile is then saved, and any save error is appended to
                    // the notice.
                    if (!Player.m_localPlayer || !InTrial || !BetweenLevels) break;
                    int repaired=NativeItems.RepairDurability(Player.m_localPlayer);
                    Notice="Восстановлена прочность: "+repaired+".";
                    string repairError;
                    if (!NativeProfileSave.TrySave(Player.m_localPlayer,out repairError)) Notice+=" "+repairError;
                    break;
                case "transfer": HandleTransfer(reply.Transfer,reply.Run==null ? null : reply.Run.Id); break;
            }
            // On hello, every pending transfer the server reports is cancelled unless a local
            // receipt for this world and current run, a waiting deposit source or an active save
            // accounts for it.
            if (reply.Command=="hello" && Player.m_localPlayer) {
                var receipts=ReadBook();
                foreach (var pending in reply.Pending) {
                    if (!receipts.Items.Any(x=>x.World==WorldId && x.Run==(Run==null ? null : Run.Id) && x.Id==pending.Id)
                        && !sources.ContainsKey(pending.Id) && !activeSaves.Contains(pending.Id)) SendTransfer("cancel",pending.Id);
                }
            }
            // World-boss states live outside the run state, so a change there must
            // repaint the open menus even when the run state did not move.
            if ((reply.Command=="state" || reply.Command=="hello") && reply.Revision<=beforeRevision && !worldBossChanged) return;
            ui.Refresh();
        }
        /// <summary>
        /// Only requests the view. The gate_view reply fills the gate fields and opens the gate
        /// tab.
        /// </summary>
        public void OpenGate(string id) {
            GateId=id; Notice=""; plugin.Wire.Request(new RiftRequest{Command="gate_view",GateId=id});
        }
        /// <summary>
        /// Opens the gate at the chosen difficulty and sends the encoded key the player holds for
        /// GateId. Without that key it only sets a notice.
        /// </summary>
        public void Enter(int difficulty) {
            if (!Player.m_localPlayer) return;
            if (!RiftAssets.HasKey(Player.m_localPlayer,GateId)) { Notice="Нужен ключ, выпавший у этих врат."; ui.Refresh(); return; }
            plugin.Wire.Request(new RiftRequest { Command="open_gate", GateId=GateId, Number=difficulty, Item=NativeItems.Encode(RiftAssets.FindKey(Player.m_localPlayer,GateId)) });
        }
        /// <summary>
        /// Asks to enter once the player, holding the key and outside any trial, stands in the
        /// gate's entry area after it has opened. The position is turned into the gate's local
        /// frame by the inverse rotation before ContainsEntry tests it.
        /// </summary>
        internal void EnterInside(string gateId) {
            var p=Player.m_localPlayer; var key=RiftAssets.FindKey(p,gateId);
            if (!p || p.IsDead() || p.IsTeleporting() || InTrial || key==null) return;
            var gate=RiftWire.FindGate(gateId);
            if (gate==null || !RiftGate.ContainsEntry(Quaternion.Inverse(gate.GetRotation())*(p.transform.position-gate.GetPosition()))) return;
            if (!RiftGate.HasOpened(gateId)) return;
            plugin.Wire.Request(new RiftRequest{Command="enter",GateId=gateId,Item=NativeItems.Encode(key)});
        }
        public void Recall() { plugin.Wire.Request(new RiftRequest { Command="guardian", GateId=GateId }); }
        /// <summary>
        /// Recovering a saved run into the current gate needs that gate's key, which is sent
        /// encoded with the run id.
        /// </summary>
        public void RecoverGate(string runId) {
            if (!Player.m_localPlayer || !RiftAssets.HasKey(Player.m_localPlayer,GateId)) { Notice="Нужен ключ от новых врат."; ui.Refresh(); return; }
            plugin.Wire.Request(new RiftRequest{Command="recover_gate",GateId=GateId,RunId=runId,Item=NativeItems.Encode(RiftAssets.FindKey(Player.m_localPlayer,GateId))});
        }
        public void RestartGate() { plugin.Wire.Request(new RiftRequest{Command="restart_gate",GateId=GateId}); }
        /// <summary>
        /// Sends a run-scoped command carrying the flag. It does nothing without a run.
        /// </summary>
        public void Send(string command,bool flag=true) {
            if (Run==null) return;
            plugin.Wire.Request(new RiftRequest{Command=command,RunId=Run.Id,Flag=flag});
        }
        // The Circle is the readiness signal; keyboard input is not a game action.
        public void ReadyForWave(string command) {
            if (TransferBusy) { Notice="Дождитесь завершения переноса добычи."; ui.Refresh(); return; }
            Notice="Для готовности оставайтесь всем отрядом в напольном круге.";
            Close();
        }
        /// <summary>
        /// Marks the player eligible in the circle only when the next-level circle is available,
        /// the member is alive and no transfer is busy.
        /// </summary>
        public void EnterNextCircle() {
            if (TransferBusy) return;
            if (!NextLevelCircle.Available(Run) || Own==null || Own.Dead) return;
            CirclePresence(true);
        }
        /// <summary>
        /// Each listing request gets a fresh id. With open=false the id is marked as a background
        /// refresh, so the reply only refreshes an already open tab.
        /// </summary>
        public void Bank(bool rewards=false,int page=0,bool open=true) {
            if (Run==null) return;
            string id=Guid.NewGuid().ToString("N");
            if (!open) bankRefreshes.Add(id);
            plugin.Wire.Request(new RiftRequest { Command="bank",RunId=Run.Id,Id=id,Page=page,Flag=rewards });
        }
        /// <summary>
        /// Every station action except "altar" requires being between levels. "altar" and unknown
        /// actions fall to the run page.
        /// </summary>
        public void Station(string action) {
            Notice="";
            if (!BetweenLevels && action!="altar") { Notice="Доступно между уровнями."; MenuOpen=true; Tab="run"; ui.Refresh(); return; }
            switch(action) {
                case "bank": Bank(); break; case "reward": Bank(true); break; case "repair": Send("repair"); break;
                case "exit": MenuOpen=true; Tab="exit"; ui.Refresh(); break;
                default: MenuOpen=true; Tab="run"; ui.Refresh(); break;
            }
        }
        /// <summary>
        /// Closes the menu on both sides: the flag here and the UI itself.
        /// </summary>
        public void Close() { MenuOpen=false; ui.Close(); }

        public bool QuickDepositActive { get { return quickDeposit!=null; } }
        /// <summary>
        /// Busy while a quick deposit runs, a deposit waits for its pending transfer, a withdraw or
        /// commit is in flight, or the receipt book holds an uncompleted receipt for this world.
        /// The book is decoded on each call, and a corrupt book throws.
        /// </summary>
        public bool TransferBusy { get { return quickDeposit!=null || sources.Count>0 || activeSaves.Count>0 || (Player.m_localPlayer && WorldId.Length>0 && ReadBook().Items.Any(r=>r.World==WorldId && !r.Completed)); } }
        /// <summary>
        /// Counts stacks stored against the total queued, not item units.
        /// </summary>
        public string QuickDepositProgress { get { return quickDeposit==null ? "" : "Сложено: "+quickDeposit.Stored+"/"+quickDeposit.Total+" стопок"; } }

        /// <summary>
        /// True only while the batch's world, run, encounter, player and presence still match, and
        /// the member and character are alive, connected and not teleporting.
        /// </summary>
        private bool QuickContextValid(QuickDepositBatch batch) {
            return Player.m_localPlayer && batch.World==WorldId && Run!=null && Run.Id==batch.Run && NextLevelCircle.Encounter(Run)==batch.Encounter && BetweenLevels && Own!=null && !Own.Dead && Own.PlayerId==batch.Player && Own.Present==batch.Present && Own.Connected && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting();
        }
        /// <summary>
        /// Always true for transfers other than the active quick stack. For that stack it also
        /// requires a valid context, an item still eligible and an inventory still owned by the
        /// player.
        /// </summary>
        private bool QuickSourceStillValid(string id,DepositSource source) {
            return quickDeposit==null || quickDeposit.ActiveId!=id || (QuickContextValid(quickDeposit) && QuickLoot.Eligible(Player.m_localPlayer,source.Inventory,source.Item) && InventoryCompatibility.GetInventories(Player.m_localPlayer).Contains(source.Inventory));
        }
        /// <summary>
        /// Starts a batch of every eligible resource or trophy stack. Each payload is encoded now,
        /// so TickQuickDeposit can spot a stack that changed before it is sent. The sending happens
        /// one stack per tick later.
        /// </summary>
        public void DepositLoot() {
            if (!Player.m_localPlayer || Run==null || Own==null || Own.Dead || !BetweenLevels) return;
            if (TransferBusy) { Notice="Дождитесь завершения предыдущего переноса."; ui.Refresh(); return; }
            var loot=QuickLoot.Candidates(Player.m_localPlayer);
            foreach (var stack in loot) stack.Payload=NativeItems.Encode(stack.Item);
            if (loot.Length==0) { Notice="Нет ресурсов и трофеев для быстрого переноса. Нужные вещи можно выбрать вручную."; ui.Refresh(); return; }
            var batch=new QuickDepositBatch { World=WorldId,Run=Run.Id,Encounter=NextLevelCircle.Encounter(Run),Player=PlayerId,Present=Own.Present,Total=loot.Length };
            foreach (var stack in loot) batch.Remaining.Enqueue(stack);
            quickDeposit=batch; Notice=QuickDepositProgress; ui.Refresh();
        }
        /// <summary>
        /// Counts all queued stacks as skipped. A stack already in flight keeps the batch alive
        /// until its transfer resolves, and FinishQuickDeposit then runs from the next tick.
        /// </summary>
        public void StopQuickDeposit() {
            if (quickDeposit==null) return;
            quickDeposit.Skipped+=quickDeposit.Remaining.Count; quickDeposit.Remaining.Clear();
            if (quickDeposit.ActiveId.Length==0) FinishQuickDeposit();
            else { Notice="Завершаем текущую стопку. Остальные вещи останутся при вас."; ui.Refresh(); }
        }
        /// <summary>
        /// Does at most one step per tick: wait or resend for the active stack, stop on a changed
        /// context, finish on an empty queue, or send the next stack.
        /// </summary>
        private void TickQuickDeposit() {
            var batch=quickDeposit;
            if (batch==null) return;
            try {
                // The deposit is resent every 3 s until HandleTransfer has applied it and added
                // its id to activeSaves. The same id and payload are used each time.
                if (batch.ActiveId.Length!=0) { if (!activeSaves.Contains(batch.ActiveId) && Time.unscaledTime>=batch.RetryAt) SendQuickStack(batch); return; }
                if (!QuickContextValid(batch)) { StopQuickDeposit(); return; }
                if (batch.Remaining.Count==0) { FinishQuickDeposit(); return; }
                var stack=batch.Remaining.Dequeue();
                // A stack is skipped if it left the player's inventories, was removed, is no
                // longer eligible or was changed since the batch started, because its fingerprint
                // no longer matches.
                if (!InventoryCompatibility.GetInventories(Player.m_localPlayer).Contains(stack.Inventory) || !stack.Inventory.GetAllItems().Contains(stack.Item) || !QuickLoot.Eligible(Player.m_localPlayer,stack.Inventory,stack.Item) || NativeItems.Encode(stack.Item).Fingerprint!=stack.Payload.Fingerprint) {
                    batch.Skipped++; Notice=QuickDepositProgress; ui.Refresh(); return;
                }
                // Registering the source under the new id lets HandleTransfer remove this exact
                // item when the pending transfer arrives.
                batch.Active=stack; batch.ActiveId=Guid.NewGuid().ToString("N");
                sources[batch.ActiveId]=new DepositSource{Inventory=stack.Inventory,Item=stack.Item};
                SendQuickStack(batch);
            } catch(Exception ex) {
                batch.Skipped+=batch.Remaining.Count; batch.Remaining.Clear(); Notice="Перенос остановлен: "+ex.Message;
                // After an exception the queue is dropped. With nothing in flight the batch ends;
                // otherwise the active stack is retried after 5 s.
                if (batch.ActiveId.Length==0) quickDeposit=null; else batch.RetryAt=Time.unscaledTime+5f;
                ui.Refresh(); plugin.Fail(ex);
            }
        }
        /// <summary>
        /// Sets the next retry 3 s ahead before sending.
        /// </summary>
        private void SendQuickStack(QuickDepositBatch batch) {
            batch.RetryAt=Time.unscaledTime+3f;
            plugin.Wire.Request(new RiftRequest{Command="deposit",RunId=batch.Run,Id=batch.ActiveId,Item=batch.Active.Payload});
        }
        /// <summary>
        /// Returns false when the transfer is not the batch's active stack. A committed stack adds
        /// to Stored and to Units by its quantity, and any other outcome counts as skipped.
        /// Clearing ActiveId lets the next tick move on.
        /// </summary>
        private bool CompleteQuickStack(Transfer transfer,string runId) {
            var batch=quickDeposit;
            if (batch==null || batch.ActiveId!=transfer.Id || batch.Run!=runId) return false;
            if (transfer.Phase==TransferPhase.Committed) { batch.Stored++; batch.Units+=transfer.Item.Quantity; }
            else batch.Skipped++;
            batch.ActiveId=""; batch.Active=null; Notice=QuickDepositProgress; return true;
        }
        /// <summary>
        /// An error on the active id drops the queue. Only a deposit error also ends the batch; an
        /// error on another command, such as the commit, leaves the stack in flight.
        /// </summary>
        private void QuickDepositError(RiftReply reply) {
            var batch=quickDeposit;
            if (batch==null || reply.Id!=batch.ActiveId) return;
            batch.Skipped+=batch.Remaining.Count; batch.Remaining.Clear();
            if (reply.Command=="deposit") { batch.Skipped++; batch.ActiveId=""; batch.Active=null; FinishQuickDeposit(); Notice+=" "+reply.Error; }
        }
        /// <summary>
        /// Does nothing while a stack is in flight. Otherwise it posts a summary and quietly
        /// refreshes an open bank tab for the same run.
        /// </summary>
        private void FinishQuickDeposit() {
            var batch=quickDeposit; if (batch==null || batch.ActiveId.Length!=0) return;
            quickDeposit=null; Notice="На склад: "+batch.Stored+" стопок, "+batch.Units+" шт."+(batch.Skipped>0 ? " Осталось при вас: "+batch.Skipped+" стопок." : "");
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,Notice);
            if (MenuOpen && Tab=="bank" && Run!=null && Run.Id==batch.Run) Bank(false,Page,false);
            ui.Refresh();
        }


        /// <summary>
        /// Manual deposit of one item. Gate keys and equipped items are refused. The item stays in
        /// the inventory until the server's pending transfer arrives, and HandleTransfer removes it
        /// then.
        /// </summary>
        public void Deposit(Inventory inventory,ItemDrop.ItemData item) {
            if (Run==null || !Player.m_localPlayer) return;
            if (!InventoryCompatibility.GetInventories(Player.m_localPlayer).Contains(inventory) || !inventory.GetAllItems().Contains(item)) return;
            if (RiftAssets.IsGateKey(item)) {
                Notice="Ключ врат остаётся при вас для повторного входа.";
                ui.Refresh(); return;
            }
            if (item.m_equipped) { Notice="Перед переносом снимите предмет."; ui.Refresh(); return; }
            if (TransferBusy) { Notice="Дождитесь завершения предыдущего переноса."; ui.Refresh(); return; }
            var payload=NativeItems.Encode(item);
            string id=Guid.NewGuid().ToString("N");
            sources[id]=new DepositSource{ Inventory=inventory, Item=item };
            plugin.Wire.Request(new RiftRequest{Command="deposit",RunId=Run.Id,Id=id,Item=payload});
        }
        /// <summary>
        /// Reserved rows cannot be withdrawn. The id goes into activeSaves before the request,
        /// because HandleTransfer cancels any withdraw it does not find there.
        /// </summary>
        public void Withdraw(BankRow row) {
            if (Run==null || !Player.m_localPlayer || row.Reserved) return;
            if (TransferBusy) { Notice="Дождитесь завершения предыдущего переноса."; ui.Refresh(); return; }
            string id=Guid.NewGuid().ToString("N"); activeSaves.Add(id);
            plugin.Wire.Request(new RiftRequest{Command="withdraw",RunId=Run.Id,Id=id,EntryId=row.Id,RewardId=row.RewardId});
        }

        /// <summary>
        /// Runs the client half of a transfer. A pending reply applies the inventory change behind
        /// a receipt and commits. Committed marks the receipt completed, Cancelled drops the
        /// tracking, and any check that fails sends a cancel.
        /// </summary>
        private void HandleTransfer(Transfer transfer,string runId) {
            if (transfer==null || !Player.m_localPlayer || string.IsNullOrEmpty(runId)) return;
            // Throws instead of touching the inventory for a transfer addressed to another
            // character.
            if (transfer.PlayerId!=PlayerId) throw new InvalidOperationException("Transfer belongs to another character.");
            var book=ReadBook();
            var receipt=book.Items.FirstOrDefault(x=>x.Id==transfer.Id && x.Run==runId && x.World==WorldId);
            if (transfer.Phase==TransferPhase.Cancelled) {
                sources.Remove(transfer.Id); activeSaves.Remove(transfer.Id);
                Notice="Перенос отменён. Предмет не изменён.";
                CompleteQuickStack(transfer,runId);
                return;
            }
            if (transfer.Phase==TransferPhase.Committed) {
                // A commit with no local receipt throws.
                if (receipt==null) throw new InvalidOperationException("Server acknowledged an inventory operation without its local receipt.");
                receipt.Completed=true; WriteBook(book);
                string saveError;
                NativeProfileSave.TrySave(Player.m_localPlayer,out saveError);
                sources.Remove(transfer.Id); activeSaves.Remove(transfer.Id);
                Notice="Предмет перенесён.";
                // Manual transfers refresh an open bank or rewards tab for the same run in the
                // background. Quick stacks leave that to FinishQuickDeposit.
                if (!CompleteQuickStack(transfer,runId) && MenuOpen && Run!=null && Run.Id==runId && (Tab=="bank" || Tab=="rewards"))
                    Bank(Tab=="rewards", Page, false);
                return;
            }
            // A pending reply that already has a receipt was applied before, so only the save and
            // commit are retried and the item is not moved twice.
            if (receipt!=null) { SaveAndCommit(receipt); return; }
            if (transfer.Kind==TransferKind.Place) {
                DepositSource source;
                // Cancels the deposit if it was not started here, the item is gone, equipped or a
                // gate key, the quick context broke, or the item changed since the request.
                if (!sources.TryGetValue(transfer.Id,out source) || !source.Inventory.GetAllItems().Contains(source.Item) || source.Item.m_equipped || RiftAssets.IsGateKey(source.Item) || !QuickSourceStillValid(transfer.Id,source) || NativeItems.Encode(source.Item).Fingerprint!=transfer.Item.Fingerprint) {
                    SendTransfer("cancel",transfer.Id,runId); return;
                }
                // The receipt is written before the item is removed. If the removal fails, the
                // receipt is taken back out and the transfer cancelled.
                receipt=AddReceipt(book,transfer.Id,runId);
                if (!source.Inventory.RemoveItem(source.Item)) { book.Items.Remove(receipt); WriteBook(book); SendTransfer("cancel",transfer.Id,runId); return; }
            }
            else {
                if (!activeSaves.Contains(transfer.Id)) { SendTransfer("cancel",transfer.Id,runId); return; }
                var item=NativeItems.Decode(transfer.Item); var inventory=Player.m_localPlayer.GetInventory();
                Vector2i slot;
                // The decoded stack goes into one empty slot as a whole. With no empty slot the
                // withdraw is cancelled.
                if (!NativeItems.FindEmptySlot(inventory,out slot)) { Notice="Освободите одну ячейку инвентаря для полного стака."; SendTransfer("cancel",transfer.Id,runId); return; }
                receipt=AddReceipt(book,transfer.Id,runId);
                if (!NativeItems.InsertExact(inventory,item,slot)) { book.Items.Remove(receipt); WriteBook(book); SendTransfer("cancel",transfer.Id,runId); return; }
            }
            activeSaves.Add(transfer.Id);
            SaveAndCommit(receipt);
        }
        /// <summary>
        /// Writes the book immediately, so the receipt is stored in custom data before the
        /// inventory changes.
        /// </summary>
        private ItemReceipt AddReceipt(ReceiptBook book,string id,string runId) {
            var receipt=new ItemReceipt { World=WorldId, Run=runId, Id=id };
            book.Items.Add(receipt); WriteBook(book); return receipt;
        }
        /// <summary>
        /// A missing entry gives an empty book. An undecodable one throws, which stops all
        /// transfers until it is dealt with.
        /// </summary>
        private ReceiptBook ReadBook() {
            string raw;
            if (!Player.m_localPlayer.m_customData.TryGetValue(ReceiptKey,out raw)) return new ReceiptBook();
            var book=DataCodec.Decode<ReceiptBook>(raw);
            if (book==null || book.Items==null) throw new InvalidOperationException("История переноса предметов повреждена; перенос остановлен.");
            return book;
        }
        private static void WriteBook(ReceiptBook book) {
            Player.m_localPlayer.m_customData[ReceiptKey]=DataCodec.Encode(book);
        }
        /// <summary>
        /// The commit is sent only after the profile saved. On failure it waits, and
        /// ReconcileReceipts retries every 5 s.
        /// </summary>
        private void SaveAndCommit(ItemReceipt receipt) {
            string error;
            if (!NativeProfileSave.TrySave(Player.m_localPlayer,out error)) { Notice="Ожидаем сохранение персонажа: "+error; return; }
            plugin.Wire.Request(new RiftRequest{Command="commit",RunId=receipt.Run,Id=receipt.Id});
        }
        /// <summary>
        /// Retries every uncompleted receipt of the current world. ToArray fixes the list before
        /// each commit is sent.
        /// </summary>
        private void ReconcileReceipts() {
            if (WorldId.Length==0) return;
            foreach (var receipt in ReadBook().Items.Where(x=>x.World==WorldId && !x.Completed).ToArray()) SaveAndCommit(receipt);
        }
        /// <summary>
        /// Without runId, the current run's id is used.
        /// </summary>
        private void SendTransfer(string command,string id,string runId=null) {
            plugin.Wire.Request(new RiftRequest{Command=command,RunId=runId ?? Run.Id,Id=id});
        }

        /// <summary>
        /// Returns the client to its starting state. The spectator and music reset on every call,
        /// and the resetting flag makes a nested call stop there. The finally block clears the flag
        /// even if a step throws.
        /// </summary>
        public void Reset() {
            ArenaSpectator.Reset();
            ArenaMusic.Reset();
            if (resetting) return; resetting=true;
            try {
            Close();
            if (Run!=null) ArenaRuntime.Reset();
            BiomeArenaPlacement.Reset();
            Synced=false; Run=null; GateId=""; WorldId=""; checkpointToken=""; destination=null;
            openingGate="";
            GateHasExpedition=GuardianAlive=GateUnlocked=false; GateDifficulty=0;
            sources.Clear(); activeSaves.Clear(); bankRefreshes.Clear(); quickDeposit=null;
            Rows.Clear(); Recoverable.Clear(); Notice="";
            MenuOpen=false;
            ui.Destroy();
            // Zero deadlines make the hello, receipt retry, teleport and arena check due on the
            // next Tick.
            nextHello=nextSave=nextTeleport=nextArenaUpdate=0f;
            arenaReady=false; latestStateRevision=0; announcedPeer=null;
            WorldBosses=new bool[0];
            } finally { resetting=false; }
        }

        // Boss states reported by the server.
        public bool[] WorldBosses = new bool[0];
        // World identity from the last server reply; item transfer receipts are
        // matched against it so a receipt acknowledged by another world is never
        // credited locally.
        public string WorldId="";
    }
}
