// Stand-in for Valheim's network and world data: ZDOID, ZDO (a keyed store), ZDOMan (every ZDO and the
// portal list), ZNetView, ZNet (server, client or dedicated server, peers, network time), ZRoutedRpc
// (calls delivered in this process to this game's handlers; calls to peers not in this process are only
// kept) and ZPackage (real binary writes and reads). Written from the plugin's calls; not Valheim's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Network state stays in this process: ZDOMan owns the ZDOs by id, ZNetView ties a GameObject to a
/// newly made ZDO, and ZRoutedRpc runs registered handlers directly, so nothing crosses a
/// connection.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // These numbers differ from Valheim's own stable hash, so keys and prefab hashes made
            // here do not match those of the real game.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1 }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;

    /// <summary>Counts every change, so a reader can tell that something changed since it last looked.</summary>
    public uint DataRevision { get; private set; }
    /// <summary>Set when the position or rotation was changed through the ZDO, for the object to follow.</summary>
    internal bool MovedByData;

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; _position = position; }

    public string GetString(int key, string defaultValue = "") => _strings.TryGetValue(key, out string v) ? v : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => _ints.TryGetValue(key, out int v) ? v : defaultValue;
    public long GetLong(int key, long defaultValue = 0L) => _longs.TryGetValue(key, out long v) ? v : defaultValue;
    public bool GetBool(int key, bool defaultValue = false) => _ints.TryGetValue(key, out int v) ? v != 0 : defaultValue;
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => _bytes.TryGetValue(key, out byte[] v) ? v : defaultValue;

    public void Set(int key, string value) { _strings[key] = value; DataRevision++; }
    public void Set(int key, int value, bool okForNotOwner = false) { _ints[key] = value; DataRevision++; }
    public void Set(int key, long value) { _longs[key] = value; DataRevision++; }
    public void Set(int key, bool value) { _ints[key] = value ? 1 : 0; DataRevision++; }
    public void Set(int key, byte[] value) { _bytes[key] = value; DataRevision++; }

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) { _position = position; MovedByData = true; DataRevision++; }
    internal void FollowObject(Vector3 position, Quaternion rotation) { _position = position; _rotation = rotation; }
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) { _rotation = rotation; MovedByData = true; DataRevision++; }
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;

    public void SetOwner(long uid) => _owner = uid;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        _connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target == ZDOID.None) _connections.Remove(type);
        else _connections[type] = target;
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;

    /// <summary>The ids ForceSendZDO was asked to send, in order.</summary>
    public readonly List<ZDOID> Sent = new List<ZDOID>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++_nextId), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) _objects.Remove(zdo.m_uid);
    }

    /// <summary>Every ZDO whose prefab is a portal (a prefab with a TeleportWorld).</summary>
    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        if (ZNetScene.instance == null) return list;
        foreach (ZDO zdo in _objects.Values)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) list.Add(zdo);
        }
        return list;
    }

    /// <summary>
    /// Only records the id; Valheim queues the ZDO to be sent to peers.
    /// </summary>
    public void ForceSendZDO(ZDOID id) => Sent.Add(id);
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null || m_zdo != null) return;
        string prefab = Utils.GetPrefabName(gameObject);
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.FollowObject(transform.position, transform.rotation);
        ZNetScene.instance?.AddInstance(this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(this);

    public ZDO GetZDO() => IsValid() ? m_zdo : null;
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZNetPeer(long uid, string name, Vector3 position) { m_uid = uid; m_playerName = name; m_refPos = position; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public long m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    internal bool m_isServer;
    /// <summary>The server's peer id when this game is a client.</summary>
    internal long m_serverUID;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    /// <summary>
    /// A fixed 1000-second offset from Time.time, e.g. 5.0 becomes 1005.0; Valheim returns the
    /// world time kept in step with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time + 1000.0;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public List<PlayerInfo> GetPlayerList()
    {
        // Every peer and the local player are listed with a public position; Valheim follows each
        // player's choice to share or hide it.
        var list = m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_uid, m_publicPosition = true, m_position = p.m_refPos }).ToList();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetPlayerID(), m_publicPosition = true, m_position = Player.m_localPlayer.transform.position });
        return list;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly Dictionary<int, Delegate> _handlers = new Dictionary<int, Delegate>();
    private readonly long _id;

    /// <summary>Calls for peers that are not in this process: kept, never delivered.</summary>
    public readonly List<(long target, string method, object[] args)> Kept = new List<(long, string, object[])>();

    public ZRoutedRpc(long id) { _id = id; instance = this; }

    public void Register(string name, Action<long> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => _handlers[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => _handlers[name.GetStableHashCode()] = f;

    public long GetServerPeerID() => ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.m_serverUID : _id;

    /// <summary>A call to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID != _id) Kept.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == Everybody || targetPeerID == _id) Handle(_id, methodName, parameters);
    }

    /// <summary>Hands this game a call as if the peer <paramref name="sender"/> had sent it.</summary>
    public void HandleFromPeer(long sender, string methodName, params object[] parameters) => Handle(sender, methodName, parameters);

    private void Handle(long sender, string methodName, object[] parameters)
    {
        if (!_handlers.TryGetValue(methodName.GetStableHashCode(), out Delegate handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        try { handler.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { System.Console.WriteLine($"[stand-in] RPC {methodName} threw: {e.InnerException}"); }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public int Size() => (int)_stream.Length;

    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? "");
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }

    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
}
