/*
 * Tags creatures that belong to a rift run, adjusts them when they spawn and keeps them fighting
 * inside the run's arena. Harmony patches attach RiftActor to each non-player Character whose ZDO
 * carries a run or gate id, or that the owner spawns while the thread-static spawnOrigin resolves
 * to a run. The SpawnOnHit and SpawnAbility patches set spawnOrigin around summoning code and
 * restore it afterwards, so summons inherit their parent's run. On the owner, Update works at most
 * once per second: it scales health once, moves actors whose arena is missing, asks for adoption
 * of unknown actors and repeats the death report while a death is deferred. The OnDeath prefix
 * first blocks a death, and Acknowledge replays it once the death is confirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;
namespace DreadRifts.Runtime;
internal sealed class RiftActor : MonoBehaviour {
 /// <summary>
 /// Run context that is active while summoning code runs on this thread. The Attach patch adopts
 /// creatures spawned in this scope into that run, and each patch below restores the previous value
 /// when it finishes.
 /// </summary>
 [ThreadStatic] static RiftSpawnContext spawnOrigin;
 public ZNetView View;
 /// <summary>
 /// Every RiftActor alive, added in Awake and removed in OnDestroy, so Acknowledge can find an
 /// actor by its network identity.
 /// </summary>
 static readonly List<RiftActor> live = [];
 /// <summary>
 /// awaitingDeath marks a death that was blocked and is waiting for confirmation, and approvedDeath
 /// lets the replayed OnDeath go through.
 /// </summary>
 Character character;BaseAI ai;bool initialized,awaitingDeath,approvedDeath;float nextTick;
 Rigidbody body;bool frozen;
 public string RunId=>View&&View.IsValid()?View.GetZDO().GetString("dr_run"):"";
 public string ActorId=>View&&View.IsValid()?View.GetZDO().GetString("dr_actor"):"";
 public float DamageFactor=>View&&View.IsValid()?View.GetZDO().GetFloat("dr_damage",1f):1f;
 void Awake(){View=GetComponent<ZNetView>();character=GetComponent<Character>();ai=GetComponent<BaseAI>();body=GetComponent<Rigidbody>();live.Add(this);}
 void OnDestroy(){live.Remove(this);}
 void Start(){if(character&&View&&View.IsValid()){character.enabled=true;Initialize();}}
 /// <summary>
 /// A run known to the server is used first; otherwise the client's current run is used only when
 /// its id matches this actor's run id.
 /// </summary>
 RunState State=>Plugin.Instance.Server.FindRun(RunId)??(Plugin.Instance.Client.Run?.Id==RunId?Plugin.Instance.Client.Run:null);
 /// <summary>
 /// Actors without a run id are never paused. A run actor is paused when its run can't be found, is
 /// paused, has no checkpoint or has an arena site that isn't ready.
 /// </summary>
 bool Paused=>RunId.Length>0&&(State==null||State.Phase==RunPhase.Paused||!State.HasCheckpoint||ArenaSites.Current(State)?.Ready!=true);
 void Initialize(){
  if(initialized||!character||!View||!View.IsValid())return;
  // No global boss key, cinematic or boss event is triggered by these actors.
  character.enabled=true;
  character.m_defeatSetGlobalKey="";character.m_dreamCinematic="";character.m_bossEvent="";character.m_group="DreadRifts";character.m_faction=Character.Faction.Boss;character.m_tolerateFire=true;character.m_tolerateSmoke=true;
  // Only run actors above level 1 become elites, with a prefixed name, a purple light and
  // RiftEffects.
  if(RunId.Length>0&&View.GetZDO().GetInt(ZDOVars.s_level,1)>1){
   character.m_name="Элита · "+Localization.instance.Localize(character.m_name);
   var glow=gameObject.AddComponent<Light>();glow.color=new Color(.64f,.30f,1f);glow.range=2.2f;glow.intensity=.7f;
   gameObject.AddComponent<RiftEffects>();
  }
  // Gate actors drop nothing from their CharacterDrop.
  if(View.GetZDO().GetString("dr_gate").Length>0){var drop=GetComponent<CharacterDrop>();if(drop){drop.m_drops=[];drop.SetDropsEnabled(false);}}
  if(ai){
   // These fields are set by reflection only when they exist and are bool, so AI types that lack
   // them are skipped.
   foreach(var n in new[]{"m_despawnInDay","m_eventCreature"}){var f=AccessTools.Field(ai.GetType(),n);if(f!=null&&f.FieldType==typeof(bool))f.SetValue(ai,false);}
   ai.SetHuntPlayer(true);
  }
  var skip=new HashSet<string>{"FrozenKing_p2","FrozenKing_p3"};
  // Death effect entries whose prefab is named in skip are removed, and entries with no prefab are
  // kept.
  character.m_deathEffects=new(){m_effectPrefabs=character.m_deathEffects.m_effectPrefabs.Where(x=>!x.m_prefab||!skip.Contains(x.m_prefab.name)).ToArray()};
  initialized=true;
 }
 void Update(){
  if(!View||!View.IsValid())return;
  if(!initialized)Initialize();
  if(!View.IsOwner())return;
  if(RunId.Length>0){
   bool paused=Paused;
   // The kinematic flag changes only when the pause state flips, and while paused the body is
   // kinematic so physics can't move it.
   if(body&&frozen!=paused){body.isKinematic=paused;frozen=paused;}
   if(paused)return;
  }
  if(Time.unscaledTime<nextTick)return;nextTick=Time.unscaledTime+1;
  ZDO zdo=View.GetZDO();
  const string BossPhase2 = "FrozenKing_p2";
  if(!zdo.GetBool("dr_initialized")){
   // Health is scaled once per ZDO, guarded by the shared dr_initialized flag, and FrozenKing_p2
   // keeps a factor of 1. For example, with max 1000, current 500 and factor 1.5, max becomes 1500
   // and health becomes 750, so the 0.5 ratio is kept. Math.Max avoids dividing by zero.
   float health=zdo.GetPrefab()==BossPhase2.GetStableHashCode()?1f:zdo.GetFloat("dr_health",1f);
   float max=character.GetMaxHealth()*health;float ratio=character.GetHealth()/Math.Max(1,character.GetMaxHealth());
   character.SetMaxHealth(max);character.SetHealth(max*ratio);
   zdo.Set("dr_initialized",true);
  }
  if(RunId.Length>0){
   var state=State;
   var arena=ArenaRuntime.Find(RunId,transform.position);
   // When no arena is found for this run at this position but the run has a checkpoint, the arena
   // is rebuilt and the actor is placed at spawn point 0 with its velocity cleared. The tick ends
   // whether or not the rebuild succeeds.
   if(state!=null&&arena==null&&state.HasCheckpoint){
    if(!ArenaRuntime.TryEnsure(state,out var restored))return;
    var point=restored.SpawnPoint(0);transform.position=point;
    if(body){body.position=point;body.linearVelocity=Vector3.zero;}
    return;
   }
   // An actor missing from the run's enemy list asks for adoption only when it is within the arena
   // geometry with a margin of 5. It continues only if the list already contains it.
   if(state!=null&&!state.Enemies.Any(x=>x.Id==ActorId)){
    if(arena==null||!arena.Geometry.Contains(zdo.GetPosition(),5))return;
    Plugin.Instance.Wire.Request(new RiftRequest{Command="adopt",RunId=RunId,ActorId=ActorId,NetworkId=RiftWire.Identity(zdo)});
    if(!state.Enemies.Any(x=>x.Id==ActorId))return;
   }
  }
  if(awaitingDeath){
   // Sent on every tick until Acknowledge arrives. Gate actors report their generation and other
   // actors report their phase.
   Plugin.Instance.Wire.Request(new RiftRequest{Command="actor_dead",RunId=RunId,ActorId=ActorId,NetworkId=RiftWire.Identity(zdo),Number=zdo.GetString("dr_gate").Length>0?zdo.GetInt("dr_generation"):zdo.GetInt("dr_phase"),GateId=zdo.GetString("dr_gate")});
   return;
  }
  if(character.GetHealth()<=0)return;
  if(ai is MonsterAI monsterAi){
   // A sleeping monster is woken through the private Wakeup method, then kept hunting and alerted
   // on each tick.
   if(monsterAi.m_sleeping)AccessTools.Method(typeof(MonsterAI),"Wakeup").Invoke(monsterAi,null);
   monsterAi.SetHuntPlayer(true);monsterAi.Alert();
  }
 }
 /// <summary>
 /// Looks up the actor by network identity. Nothing happens unless that actor is owned here, is
 /// waiting for a death and hasn't been approved yet, so a repeated acknowledgement does nothing.
 /// </summary>
 public static void Acknowledge(string networkId){
  var actor=live.FirstOrDefault(x=>x&&x.View&&x.View.IsValid()&&RiftWire.Identity(x.View.GetZDO())==networkId);
  if(!actor||!actor.View.IsOwner()||!actor.awaitingDeath||actor.approvedDeath)return;
  actor.approvedDeath=true;
  // Use the normal killer/loot path without rediscovering and spawning a new actor.
  actor.character.OnDeath();
 }
 /// <summary>
 /// Returns true to cancel OnDeath. The first death on the owner is deferred, and nextTick is reset
 /// so Update reports it on the next frame. After approval, or on a non-owner, the death goes
 /// ahead.
 /// </summary>
 bool DeferDeath(){
  if(approvedDeath||!View||!View.IsValid()||!View.IsOwner())return false;
  awaitingDeath=true;nextTick=0;return true;
 }
 static RiftSpawnContext Origin(Character character)=>RiftSpawnContext.FromActor(character);
 [HarmonyPatch(typeof(Character),"Awake")] static class Attach {
  static void Postfix(Character __instance){
   if(__instance.IsPlayer()||!Plugin.Instance)return;var view=__instance.GetComponent<ZNetView>();if(!view||!view.IsValid())return;var zdo=view.GetZDO();
   if(zdo.GetString("dr_run").Length==0&&zdo.GetString("dr_gate").Length==0){
    // An untagged creature joins a run only when the owner spawns it inside a spawn scope whose
    // run still resolves.
    if(spawnOrigin==null||!view.IsOwner())return;
    var state=spawnOrigin.Resolve();if(state==null)return;
    // A summon's actor id is built from its own network identity. It inherits the run's stage,
    // level, attempt and difficulty factors.
    zdo.Set("dr_run",state.Id);zdo.Set("dr_actor","summon:"+RiftWire.Identity(zdo));zdo.Set("dr_stage",state.Stage);zdo.Set("dr_floor",state.Level);zdo.Set("dr_attempt",state.Attempt);
    zdo.Set("dr_damage",StageCatalog.DamageFactor(state.Difficulty));zdo.Set("dr_health",StageCatalog.HealthFactor(state.Difficulty));zdo.Persistent=true;
   }
   if(!__instance.GetComponent<RiftActor>())__instance.gameObject.AddComponent<RiftActor>();
   __instance.enabled=true;
  }
 }
 sealed class DeathScope {public RiftSpawnContext Spawn,Loot;}
 [HarmonyPatch(typeof(Character),nameof(Character.OnDeath))] static class Death {
  /// <summary>
  /// The current spawn and loot origins are saved so that Finalizer restores them after OnDeath,
  /// even if it throws. A deferred death returns false, which skips OnDeath.
  /// </summary>
  static bool Prefix(Character __instance,out DeathScope __state){
   __state=new(){Spawn=spawnOrigin,Loot=RiftLootDrop.Origin};
   var actor=__instance.GetComponent<RiftActor>();if(actor&&actor.DeferDeath())return false;
   // During a real death, anything spawned belongs to the dying character's run. Loot is tagged
   // only when the death was acknowledged.
   spawnOrigin=Origin(__instance);RiftLootDrop.Origin=actor&&actor.approvedDeath?spawnOrigin:null;
   return true;
  }
  static Exception Finalizer(Exception __exception,DeathScope __state){if(__state!=null){spawnOrigin=__state.Spawn;RiftLootDrop.Origin=__state.Loot;}return __exception;}
 }
 /// <summary>
 /// A projectile stores the origin active when it was created, or its owner's run at Setup, so
 /// SpawnOnHit can recover it later.
 /// </summary>
 [HarmonyPatch(typeof(Projectile),"Awake")] static class RememberDeathProjectile{static void Postfix(Projectile __instance)=>RiftSpawnSource.Remember(__instance,spawnOrigin);}
 [HarmonyPatch(typeof(Projectile),"Setup")] static class RememberAttackProjectile{static void Prefix(Projectile __instance,Character owner)=>RiftSpawnSource.Remember(__instance,Origin(owner)??spawnOrigin);}
 [HarmonyPatch(typeof(SpawnAbility),"Awake")] static class RememberSpawnAbility{static void Prefix(SpawnAbility __instance)=>RiftSpawnSource.Remember(__instance,spawnOrigin);}
 [HarmonyPatch(typeof(Projectile),"SpawnOnHit")] static class ProjectileSummons {
  static void Prefix(Projectile __instance,out RiftSpawnContext __state){
   __state=spawnOrigin;
   // The owner's run is preferred, then the remembered source, then the current scope.
   spawnOrigin=Origin((Character)AccessTools.Field(typeof(Projectile),"m_owner").GetValue(__instance))??RiftSpawnSource.Read(__instance)??spawnOrigin;
  }
  static Exception Finalizer(Exception __exception,RiftSpawnContext __state){spawnOrigin=__state;return __exception;}
 }
 [HarmonyPatch(typeof(Attack),"SpawnOnHit")] static class AttackSummons {
  static void Prefix(Attack __instance,out RiftSpawnContext __state){
   __state=spawnOrigin;
   spawnOrigin=Origin((Character)AccessTools.Field(typeof(Attack),"m_character").GetValue(__instance));
  }
  static Exception Finalizer(Exception __exception,RiftSpawnContext __state){spawnOrigin=__state;return __exception;}
 }
 [HarmonyPatch(typeof(Attack),"SpawnOnHitTerrain")] static class TerrainSummons {
  static void Prefix(Character character,out RiftSpawnContext __state){__state=spawnOrigin;spawnOrigin=Origin(character);}
  static Exception Finalizer(Exception __exception,RiftSpawnContext __state){spawnOrigin=__state;return __exception;}
 }
 [HarmonyPatch(typeof(SpawnAbility),"Spawn")] static class AbilitySummons {
  /// <summary>
  /// Wraps the spawn coroutine only when an origin is found, so that each of its steps runs inside
  /// that origin.
  /// </summary>
  static void Postfix(SpawnAbility __instance,ref IEnumerator __result){
   var origin=Origin((Character)AccessTools.Field(typeof(SpawnAbility),"m_owner").GetValue(__instance))??RiftSpawnSource.Read(__instance)??spawnOrigin;
   if(origin!=null)__result=WithOrigin(__result,origin);
  }
  static IEnumerator WithOrigin(IEnumerator routine,RiftSpawnContext origin){
   while(true){
    // The routine is disposed and stopped as soon as the run no longer resolves.
    if(origin.Resolve()==null){if(routine is IDisposable disposable)disposable.Dispose();yield break;}
    // Enter the run scope only around MoveNext; the yielded delay stays neutral.
    var previous=spawnOrigin;
    bool advanced;object current;
    try{spawnOrigin=origin;advanced=routine.MoveNext();current=advanced?routine.Current:null;}
    finally{spawnOrigin=previous;}
    if(!advanced)yield break;yield return current;
   }
  }
 }
 [HarmonyPatch(typeof(Character),"RPC_Damage")] static class Damage {
  /// <summary>
  /// Damage from a rift actor is multiplied by its dr_damage factor, which defaults to 1.
  /// </summary>
  static void Prefix(HitData hit){var attacker=hit.GetAttacker();var actor=attacker?attacker.GetComponent<RiftActor>():null;if(actor)hit.ApplyModifier(actor.DamageFactor);}
 }
 [HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.UpdateTarget))] static class AltarTarget {
  static void Postfix(MonsterAI __instance){
   // Only owned actors flagged dr_altar, in combat while the altar has health, are retargeted: the
   // altar becomes the static target and the creature target is cleared.
   var actor=__instance.GetComponent<RiftActor>();if(!actor||!actor.View||!actor.View.IsValid()||!actor.View.IsOwner()||!actor.View.GetZDO().GetBool("dr_altar"))return;
   var state=actor.State;if(state==null||state.Phase!=RunPhase.Combat||state.AltarHealth<=0)return;
   var arena=ArenaRuntime.Find(state.Id,actor.transform.position);if(arena==null||!arena.AltarTarget)return;
   AccessTools.Field(typeof(MonsterAI),"m_targetStatic").SetValue(__instance,arena.AltarTarget);
   AccessTools.Field(typeof(MonsterAI),"m_targetCreature").SetValue(__instance,null);
  }
 }
 [HarmonyPatch(typeof(BaseAI),"UpdateAI")] static class PausedAI {
  static bool Prefix(BaseAI __instance,ref bool __result){
   // While the actor is paused, UpdateAI is skipped and reports false.
   var actor=__instance.GetComponent<RiftActor>();if(!actor||!actor.Paused)return true;
   __result=false;return false;
  }
 }
 [HarmonyPatch(typeof(ItemDrop),"Load")] static class KeyBinding {
  static void Postfix(ItemDrop __instance){
   var view=__instance.GetComponent<ZNetView>();if(!view||!view.IsValid())return;
   var zdo=view.GetZDO();var gate=zdo.GetString("dr_key_gate");if(gate.Length==0)return;
   // Item data carries the binding.
   __instance.m_itemData.m_customData[RiftAssets.GateKey]=gate;
   __instance.m_itemData.m_customData[RiftAssets.GrantKey]=zdo.GetString("dr_key_grant");
  }
 }
}
