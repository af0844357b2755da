// Stand-in for the game's ZDO: the record of one network object (id, owner, prefab, position,
// rotation) and its typed values, kept by the hash of their name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    internal bool m_destroyed;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    // False once the ZDO has been destroyed.
    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_ints[name.GetStableHashCode()] = value ? 1 : 0;
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => Get(m_floats, name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(m_ints, name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(m_longs, name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(m_ints, name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(m_strings, name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);

    private static T Get<T>(Dictionary<int, T> values, int hash, T defaultValue) => values.TryGetValue(hash, out T value) ? value : defaultValue;

    // The world file's form of a ZDO: its record, then each kind of value as a count and key/value pairs.
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
        Write(pkg, m_byteArrays, pkg.Write);
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
        zdo.m_owner = pkg.ReadLong();
        zdo.m_prefab = pkg.ReadInt();
        zdo.Persistent = pkg.ReadBool();
        zdo.Distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        Read(pkg, zdo.m_floats, pkg.ReadSingle);
        Read(pkg, zdo.m_ints, pkg.ReadInt);
        Read(pkg, zdo.m_longs, pkg.ReadLong);
        Read(pkg, zdo.m_strings, pkg.ReadString);
        Read(pkg, zdo.m_byteArrays, pkg.ReadByteArray);
        return zdo;
    }

    private static void Write<T>(ZPackage pkg, Dictionary<int, T> values, Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void Read<T>(ZPackage pkg, Dictionary<int, T> values, Func<T> read)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
    }
}
