// Stand-in for the game's ZNet in host mode: this process is the server and its own peer; network
// time; the reference point that keeps zones loaded. Stand-in only: OpenWorld creates the world's
// managers and loads the world file, SaveWorld writes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private long m_worldUID;
    private string m_worldFile;
    private double m_netTime;
    internal Vector3 m_referencePosition;
    private ZNetPeer m_hostPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // Stand-in only: opens (or creates) the world NAME kept in DIR/worlds/NAME.db.
    public static ZNet OpenWorld(string saveDir, string worldName)
    {
        ZDOMan.instance = new ZDOMan();
        WorldGenerator.instance = new WorldGenerator();
        HeightmapBuilder.instance = new HeightmapBuilder();
        ZRoutedRpc.instance = new ZRoutedRpc();
        GameObject manager = new GameObject("_NetworkManager");
        ZNet net = manager.AddComponent<ZNet>();
        manager.AddComponent<ZoneSystem>();
        manager.AddComponent<ZNetScene>();
        net.m_worldFile = Path.Combine(saveDir, "worlds", worldName + ".db");
        if (File.Exists(net.m_worldFile))
        {
            net.Load();
        }
        else
        {
            System.Random random = new System.Random();
            s_uid = random.Next(1, int.MaxValue);
            net.m_worldUID = random.Next(1, int.MaxValue);
        }
        ZNetPeer host = new ZNetPeer { m_uid = s_uid };
        host.m_rpc.Register("PlayerID", args => host.m_playerID = (long)args[0]);
        net.m_hostPeer = host;
        return net;
    }

    // Stand-in only: writes the persistent ZDOs (terrain edits live in their TerrainComp ZDOs), the
    // global keys, the generated zones and the next ids.
    public void SaveWorld()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(s_uid);
        pkg.Write(m_worldUID);
        pkg.Write(ZDOMan.instance.m_nextUid);
        pkg.Write(ZoneSystem.instance.m_globalKeys.Count);
        foreach (string key in ZoneSystem.instance.m_globalKeys) pkg.Write(key);
        pkg.Write(ZoneSystem.instance.m_generatedZones.Count);
        foreach ((int x, int y) zone in ZoneSystem.instance.m_generatedZones)
        {
            pkg.Write(zone.x);
            pkg.Write(zone.y);
        }
        ZDO[] zdos = ZDOMan.instance.Objects.Where(zdo => zdo.Persistent).ToArray();
        pkg.Write(zdos.Length);
        foreach (ZDO zdo in zdos) zdo.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(m_worldFile));
        File.WriteAllBytes(m_worldFile, pkg.GetArray());
    }

    private void Load()
    {
        ZPackage pkg = new ZPackage(File.ReadAllBytes(m_worldFile));
        s_uid = pkg.ReadLong();
        m_worldUID = pkg.ReadLong();
        ZDOMan.instance.m_nextUid = pkg.ReadUInt();
        for (int count = pkg.ReadInt(); count > 0; count--) ZoneSystem.instance.m_globalKeys.Add(pkg.ReadString());
        for (int count = pkg.ReadInt(); count > 0; count--) ZoneSystem.instance.m_generatedZones.Add((pkg.ReadInt(), pkg.ReadInt()));
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOMan.instance.Add(ZDO.Load(pkg));
    }

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
        HeightmapBuilder.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => true;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    // The remote peers; the host itself is not among them.
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => uid == s_uid ? m_hostPeer : m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_hostPeer;
}
