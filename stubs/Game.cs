// Stand-in for the game's own assembly, which no registry here serves: a plain server world of
// network objects (ZDOs), prefabs, placed locations, peers and the time of day, laid out by the
// host's part. It runs no game logic: spawners never fire and creatures never move by themselves.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // A deterministic 32-bit FNV-1a hash, so prefab names hash the same in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZNet
{
    public static ZNet instance;

    public bool m_isServer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
}

public class ZNetPeer
{
    public Vector3 m_refPos;
}

public class ZNetScene
{
    public static ZNetScene instance;

    // Prefabs keyed by the stable hash of their name, which is also the prefab value of their ZDOs.
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    public class Location
    {
        public string m_prefabName;
        public float m_exteriorRadius;
    }

    public struct LocationInstance
    {
        public Location m_location;
        public Vector3 m_position;
        public bool m_placed;
    }
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
}

// Links between ZDOs are kept apart from the ZDOs themselves, keyed by the owning ZDO's id.
public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None,
        Spawned
    }

    private static readonly Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();

    public static ZDOConnection GetConnection(ZDOID id)
    {
        return s_connections.TryGetValue(id, out ZDOConnection connection) ? connection : null;
    }

    public static void SetConnection(ZDOID id, ZDOConnection connection)
    {
        s_connections[id] = connection;
    }

    public static void ReleaseConnection(ZDOID id)
    {
        s_connections.Remove(id);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    // A new random id for each server start; it also starts the ids of the ZDOs this session makes.
    public readonly long m_sessionID = new Random().Next(1, int.MaxValue);

    private readonly Dictionary<ZDOID, ZDO> _objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, _nextId++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        _objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return _objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner may destroy an object; a request from anyone else is ignored.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.GetOwner() != m_sessionID)
            return;
        _objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.ReleaseConnection(zdo.m_uid);
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public readonly ZDOID m_uid;

    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation;
    private long _owner;
    private uint _dataRevision;

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        _position = position;
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; }
    public Vector3 GetPosition() { return _position; }
    public Quaternion GetRotation() { return _rotation; }
    public void SetRotation(Quaternion rotation) { _rotation = rotation; }
    public long GetOwner() { return _owner; }
    public void SetOwner(long owner) { _owner = owner; }
    public void IncreaseDataRevision() { _dataRevision++; }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return _longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public void Set(int hash, long value)
    {
        _longs[hash] = value;
    }

    public ZDOConnection GetConnection()
    {
        return ZDOExtraData.GetConnection(m_uid);
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        ZDOExtraData.SetConnection(m_uid, new ZDOConnection { m_type = type, m_target = target });
    }

    // Writes everything but the id, the owner and the data revision, which belong to this copy.
    public void Serialize(ZPackage pkg)
    {
        BinaryWriter w = pkg.Writer;
        w.Write(_prefab);
        w.Write(_position.x); w.Write(_position.y); w.Write(_position.z);
        w.Write(_rotation.x); w.Write(_rotation.y); w.Write(_rotation.z); w.Write(_rotation.w);
        w.Write(Persistent);
        w.Write(Distant);
        w.Write((int)Type);
        w.Write(_longs.Count);
        foreach (KeyValuePair<int, long> kv in _longs)
        {
            w.Write(kv.Key);
            w.Write(kv.Value);
        }
        ZDOConnection connection = GetConnection();
        w.Write(connection != null);
        if (connection != null)
        {
            w.Write((byte)connection.m_type);
            w.Write(connection.m_target.UserID);
            w.Write(connection.m_target.ID);
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        BinaryReader r = pkg.Reader;
        _prefab = r.ReadInt32();
        _position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        _rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        Persistent = r.ReadBoolean();
        Distant = r.ReadBoolean();
        Type = (ObjectType)r.ReadInt32();
        _longs.Clear();
        for (int n = r.ReadInt32(); n > 0; n--)
            _longs[r.ReadInt32()] = r.ReadInt64();
        ZDOExtraData.ReleaseConnection(m_uid);
        if (r.ReadBoolean())
            SetConnection((ZDOExtraData.ConnectionType)r.ReadByte(), new ZDOID(r.ReadInt64(), r.ReadUInt32()));
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();

    public ZPackage()
    {
        Writer = new BinaryWriter(_stream);
        Reader = new BinaryReader(_stream);
    }

    internal BinaryWriter Writer { get; }
    internal BinaryReader Reader { get; }

    public void SetPos(int pos)
    {
        _stream.Position = pos;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    // Zero or less makes a one-shot spawner, which fires once and never again by itself.
    public float m_respawnTimeMinuts;
    public float m_triggerDistance = 60f;
    public float m_triggerNoise;
    public float m_spawnGroupRadius;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public bool m_spawnInPlayerBase;
}

public class Character : MonoBehaviour
{
    public bool m_boss;
}

public class Player : Character
{
    // A dedicated server has no local player.
    public static Player m_localPlayer;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 1
    }

    public Type m_type;
}

public class EnvMan
{
    public static EnvMan instance;

    public bool m_isDay;

    // Throws while no environment is loaded, as there is then no time of day to tell.
    public static bool IsDay()
    {
        return instance.m_isDay;
    }
}
