/*
 * Carries expedition requests and replies over one named RPC, encoding each message as an XML
 * string. Requests from the host go straight to the local server handler and replies to the host
 * straight to the local client, so only remote peers use the network. It also maps network objects
 * to string identities and finds gates by a stamped id or that identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DreadRifts.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DreadRifts.Runtime {
  [Serializable]
  public sealed class RiftReply {
    public string Command = "", Id = "", Error = "", WorldId = "", Message = "";
    public RunState Run; public Transfer Transfer; public Position Destination;
    public List<BankRow> Rows = new List<BankRow>();
    public string GateId="", ActorId="", NetworkId="";
    public long ServerTimeMs;
    public long Revision; public bool GateUnlocked,GuardianAlive,GateHasExpedition; public int GateDifficulty,Page,TotalRows;
    public List<Transfer> Pending = new List<Transfer>();
    public List<SavedRunRow> Recoverable = new List<SavedRunRow>();
    public bool[] WorldBosses = new bool[0];
  }

  internal sealed class RiftWire {
    private readonly Jotunn.Entities.CustomRPC rpc;
    public RiftWire(){rpc=NetworkManager.Instance.AddRPC("DreadRifts.v1",ReceiveServer,ReceiveClient);}
    public void Request(RiftRequest request){
      // Requests are dropped silently when routing is not up, or on a client whose server peer is
      // not ready.
      if(ZRoutedRpc.instance==null||!ZNet.instance.IsServer()&&(ZNet.instance.GetServerPeer()==null||!ZNet.instance.GetServerPeer().IsReady()))return;
      // An empty id gets a fresh GUID, so each request carries one.
      if(request.Id.Length==0)request.Id=Guid.NewGuid().ToString("N");
      if(ZNet.instance.IsServer())Plugin.Instance.Server.Receive(ZNet.GetUID(),request);
      else rpc.SendPackage(ZNet.instance.GetServerPeer().m_uid,Pack(request));
    }
    public void Reply(long peer,RiftReply reply){ reply.ServerTimeMs=Now; if(peer==ZNet.GetUID())Plugin.Instance.Client.Receive(reply); else rpc.SendPackage(peer,Pack(reply)); }
    /// <summary>
    /// Only the server accepts requests; an undecodable one is logged and dropped, and the
    /// coroutine finishes at once.
    /// </summary>
    private IEnumerator ReceiveServer(long sender,ZPackage package){ if(ZNet.instance&&ZNet.instance.IsServer()){ RiftRequest request=null; try{request=Read<RiftRequest>(package);}catch(Exception e){Plugin.Instance.LogInfo("Rejected invalid expedition message: "+e.Message);} if(request!=null)Plugin.Instance.Server.Receive(sender,request); } yield break; }
    /// <summary>
    /// Replies are accepted only from the server peer; a decode failure goes to Fail instead of
    /// being logged.
    /// </summary>
    private IEnumerator ReceiveClient(long sender,ZPackage package){ if(ZNet.instance&&ZNet.instance.GetServerPeer()!=null&&sender==ZNet.instance.GetServerPeer().m_uid){ try{Plugin.Instance.Client.Receive(Read<RiftReply>(package));}catch(Exception e){Plugin.Instance.Fail(e);} } yield break; }
    private static ZPackage Pack<T>(T value){var p=new ZPackage();p.Write(DataCodec.Encode(value));return p;}
    /// <summary>
    /// Packages over 8 MiB are refused before decoding.
    /// </summary>
    private static T Read<T>(ZPackage package){ if(package.Size()>8*1024*1024)throw new InvalidOperationException("Message is too large."); T value=DataCodec.Decode<T>(package.ReadString()); if(value==null)throw new InvalidOperationException("Empty message."); return value; }
    public static long Now=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static Position Pos(Vector3 value)=>new Position(value.x,value.y,value.z);
    public static Vector3 Vec(Position value)=>new Vector3(value.X,value.Y,value.Z);
    /// <summary>
    /// Identity is the user id and object id joined by a slash, the form Find parses back;
    /// malformed text yields null.
    /// </summary>
    public static string Identity(ZDO zdo)=>zdo.m_uid.UserID+"/"+zdo.m_uid.ID;

    public static string GateIdentity(ZDO zdo)=>zdo.GetString("dr_gate_id",Identity(zdo));
    public static IEnumerable<ZDO> NetworkObjects(){
      ZDOMan manager=ZDOMan.instance;
      // The object table is a private ZDOMan field read by reflection.
      return ((Dictionary<ZDOID,ZDO>)AccessTools.Field(typeof(ZDOMan),"m_objectsByID").GetValue(manager)).Values;
    }
    public static ZDO FindGate(string id){
      int prefab=RiftAssets.Gate.GetStableHashCode();
      // An object stamped with the id takes priority; otherwise the id is parsed as an identity
      // and kept only if it is a gate.
      var stamped=string.IsNullOrEmpty(id)?null:NetworkObjects().FirstOrDefault(x=>x.GetPrefab()==prefab&&x.GetString("dr_gate_id","")==id);
      if(stamped!=null)return stamped;
      ZDO zdo=Find(id);
      return zdo!=null&&zdo.GetPrefab()==prefab?zdo:null;
    }
    public static ZDO Find(string identity){ ZDOMan manager=ZDOMan.instance; if(string.IsNullOrEmpty(identity)||manager==null)return null; string[] p=identity.Split('/'); long user; uint id; return p.Length==2&&long.TryParse(p[0],out user)&&uint.TryParse(p[1],out id)?manager.GetZDO(new ZDOID(user,id)):null; }
  }
}
