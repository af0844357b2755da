/*
 * Tags items dropped during an acknowledged rift death and turns them into frozen stacks that
 * can't be picked up, with their item data saved into the ZDO. Attach runs from ItemDrop Awake and
 * Load: the owner stamps ids from the thread-static Origin set by RiftActor's death patch, and
 * every tagged drop gets this component with its colliders off. A quarter second later LateUpdate
 * stops the drop's own behaviour, freezes its body and, on the owner, writes the encoded payload
 * once. Pickup, CanPickup and AutoStackItems are blocked for tagged drops.
 */
using System;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;
namespace DreadRifts.Runtime;
internal sealed class RiftLootDrop : MonoBehaviour {
 /// <summary>
 /// RiftActor sets this during an acknowledged death, and when it is null drops stay untagged.
 /// </summary>
 [ThreadStatic] internal static RiftSpawnContext Origin;
 ItemDrop drop;ZNetView view;float captureAt;
 internal static bool Tagged(ItemDrop item){var view=item?item.GetComponent<ZNetView>():null;return view&&view.IsValid()&&view.GetZDO().GetString("dr_loot_id").Length>0;}
 internal static void Attach(ItemDrop item){
  var view=item?item.GetComponent<ZNetView>():null;if(!view||!view.IsValid())return;
  var zdo=view.GetZDO();
  // Only the owner tags, and only once. The round key joins run, stage, level and attempt, for
  // example "r1:2:3:1".
  if(zdo.GetString("dr_loot_id").Length==0&&Origin!=null&&view.IsOwner()){
   zdo.Set("dr_loot_id",Guid.NewGuid().ToString("N"));zdo.Set("dr_loot_run",Origin.RunId);
   zdo.Set("dr_loot_round",Origin.RunId+":"+Origin.Stage+":"+Origin.Level+":"+Origin.Attempt);
   zdo.Set("dr_loot_actor",Origin.ActorId??"");zdo.Persistent=true;
  }
  if(zdo.GetString("dr_loot_id").Length==0)return;
  if(!item.GetComponent<RiftLootDrop>())item.gameObject.AddComponent<RiftLootDrop>();
  foreach(var collider in item.GetComponentsInChildren<Collider>())collider.enabled=false;
 }
 void Awake(){drop=GetComponent<ItemDrop>();view=GetComponent<ZNetView>();captureAt=Time.unscaledTime+.25f;}
 void LateUpdate(){
  if(!drop||!view||!view.IsValid())return;
  // The opaque saved stack is never a physics collider while waiting for capture.
  foreach(var collider in drop.GetComponentsInChildren<Collider>())collider.enabled=false;
  if(Time.unscaledTime<captureAt)return;
  // Stops any invoke-scheduled methods on the ItemDrop and disables it, so the stack no longer
  // runs its own updates.
  drop.CancelInvoke();drop.enabled=false;
  var body=GetComponent<Rigidbody>();
  if(body&&!body.isKinematic){body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;body.isKinematic=true;}
  // Only the owner writes the payload, and only once.
  if(!view.IsOwner()||view.GetZDO().GetString("dr_loot_payload").Length>0)return;
  // On failure the error is reported and the capture is tried again three seconds later.
  try{
   var item=NativeItems.Encode(drop.m_itemData);
   AccessTools.Method(typeof(ItemDrop),"Save").Invoke(drop,null);
   view.GetZDO().Set("dr_loot_payload",DataCodec.Encode(item));
  }catch(Exception error){captureAt=Time.unscaledTime+3;Plugin.Instance.Fail(error);}
 }
 [HarmonyPatch(typeof(ItemDrop),"Awake")] static class NewDrop {static void Postfix(ItemDrop __instance)=>Attach(__instance);}
 [HarmonyPatch(typeof(ItemDrop),"Load")] static class LoadedDrop {static void Postfix(ItemDrop __instance)=>Attach(__instance);}
 [HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.CanPickup))] static class CanPickup {
  static bool Prefix(ItemDrop __instance,ref bool __result){if(!Tagged(__instance))return true;__result=false;return false;}
 }
 [HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.Pickup))] static class Pickup {
  static bool Prefix(ItemDrop __instance)=>!Tagged(__instance);
 }
 [HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.AutoStackItems))] static class Stack {
  static bool Prefix(ItemDrop __instance)=>!Tagged(__instance);
 }
}
