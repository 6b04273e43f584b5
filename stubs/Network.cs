// Stand-in for the game's networking: one process is one game instance; remote instances are peers whose ZRpc keeps
// what it is sent. Objects, their shared data (ZDOs) and the routed RPCs behave plainly. Not the game's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text in every run and on every machine.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;
}

// A connection to one remote instance: what is sent to it is kept in m_sent, in order.
public class ZRpc
{
    private readonly ISocket m_socket;
    public readonly List<KeyValuePair<string, object[]>> m_sent = new List<KeyValuePair<string, object[]>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public void Invoke(string method, params object[] parameters)
    {
        m_sent.Add(new KeyValuePair<string, object[]>(method, parameters));
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
        m_playerName = playerName;
    }

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Chosen before the world starts: a server (dedicated, or a host that also plays) or a client.
    public static bool m_isServer = true;
    public static bool m_isDedicated;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();

    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void RemotePrint(ZRpc rpc, string text)
    {
        if (rpc == null)
        {
            Console.WriteLine(text);
        }
        else
        {
            rpc.Invoke("RemotePrint", text);
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    // A client's first peer is its server.
    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.m_peers[0].m_uid;

    // With no target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (ZNetPeer peer in ZNet.instance.m_peers.Where(p => targetPeerID == Everybody || p.m_uid == targetPeerID))
        {
            peer.m_rpc.Invoke(methodName, parameters);
        }
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
        {
            HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
        }
    }

    // A call for this instance, from itself or from the peer with the sender's uid.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f))
        {
            object[] args = parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).Prepend(sender).ToArray();
            f.DynamicInvoke(args);
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(string data) => m_writer.Write(data);

    public void Write(int data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public string ReadString() => m_reader.ReadString();

    public int ReadInt() => m_reader.ReadInt32();

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object other) => other is ZDOID id && Equals(id);

    public override int GetHashCode() => (UserID, ID).GetHashCode();

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
}

// The shared data of one networked object, kept by name hash.
public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public long m_owner;
    private int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = uid.UserID;
    }

    public int GetPrefab() => m_prefab;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, object value) => m_values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) ? (T)value : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
        s_sessionID = new System.Random().NextInt64(1, long.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

[DefaultExecutionOrder(-100)]
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    // Set before an object is made from saved data, so that its view takes that ZDO instead of a new one.
    public static ZDO m_initZDO;
    public ZDO m_zdo;

    public void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = GamePrefabs.Scene();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
