// Stand-in für Valheims Netzwerkschicht (ZNet, ZDO, ZNetView, ZNetScene, ZRpc, ZPackage): alles in einem Prozess.
// ZDOs halten ihre Werte, RPCs erreichen den Handler beim Besitzer. Andere Spieler sind Peers (ZNetPeer) in
// derselben Welt: ein RPC an einen von ihnen läuft in seinem Namen (ZNet.GetUID() ist dann seine Kennung).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps all networking in one process: each ZNetView creates its own ZDO owned by the ID current
/// at its Awake. ZDO setters bump DataRevision only when a stored value changes; byte arrays always
/// bump it. ZNetView.InvokeRPC calls the handler directly through ZNet.Route, which switches GetUID
/// to the receiver for the call when the receiver is another known ID and restores it afterwards.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // Hashes in a single djb2-style pass (multiply by 33, xor each char). The game's
            // GetStableHashCode interleaves two running hashes over alternate characters and
            // combines them, so keys computed here do not equal the game's.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private long owner;
    internal bool valid = true;
    public uint DataRevision { get; private set; }

    public bool IsValid() => valid;
    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void SetOwner(long uid) { if (owner != uid) { owner = uid; DataRevision++; } }

    private void Put(int key, object value)
    {
        if (values.TryGetValue(key, out object old) && Equals(old, value)) return;
        values[key] = value;
        DataRevision++;
    }

    public void Set(int key, int value) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value ? 1 : 0);
    public void Set(int key, string value) => Put(key, value ?? "");
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, byte[] value) { values[key] = value; DataRevision++; }
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);

    private T Get<T>(int key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => GetInt(key, defaultValue ? 1 : 0) != 0;
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetStableHashCode(), defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => GetBool(key.GetStableHashCode(), defaultValue);
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>Eine Verbindung zu einem anderen Rechner: Invoke erreicht die Handler der Gegenseite.</summary>
public class ZRpc
{
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();
    private ZRpc remote;

    public static (ZRpc, ZRpc) Pair()
    {
        var a = new ZRpc();
        var b = new ZRpc();
        a.remote = b;
        b.remote = a;
        return (a, b);
    }

    public void Register(string name, Action<ZRpc> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        if (remote != null && remote.functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
            f.DynamicInvoke(new object[] { remote }.Concat(parameters).ToArray());
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZNetPeer(ZRpc rpc, long uid) { m_rpc = rpc; m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private const long Self = 2001L;
    private static long uid = Self;
    public bool m_isServer = true;
    public bool m_dedicated;
    public double m_netTime = 3600.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));
    public void SetNetTime(double time) => m_netTime = time;

    /// <summary>Ein anderer Rechner hat sich verbunden.</summary>
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>Führt den Aufruf im Namen eines anderen Teilnehmers aus.</summary>
    public static void RunAs(long other, Action action)
    {
        long self = uid;
        uid = other;
        try { action(); } finally { uid = self; }
    }

    // Ein RPC an den Besitzer (0 = niemand: der Aufrufer selbst), an diesen Rechner oder an einen verbundenen Peer;
    // an einen unbekannten Empfänger geht er verloren.
    internal static void Route(long target, Action<long> deliver)
    {
        long sender = uid;
        if (target == 0L || target == sender) deliver(sender);
        else if (target == Self || (instance != null && instance.m_peers.Any(p => p.m_uid == target))) RunAs(target, () => deliver(sender));
    }
}

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] parameters);
}

public class RoutedMethod : RoutedMethodBase
{
    private readonly Delegate method;
    public RoutedMethod(Delegate method) { this.method = method; }
    public override void Invoke(long sender, object[] parameters)
        => method.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    internal override int ExecutionOrder => -100;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
        ZNetScene.instance?.m_instances.Add(this);
    }

    private void OnDestroy() => ZNetScene.instance?.m_instances.Remove(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid() && this != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZNet.GetUID()); }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        m_zdo?.Set(ZDOVars.s_scale, scale);
    }

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        ZNet.Route(targetID, sender =>
        {
            if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethodBase f)) f.Invoke(sender, parameters);
        });
    }

    internal void Invalidate() { if (m_zdo != null) m_zdo.valid = false; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly List<ZNetView> m_instances = new List<ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>Entfernt das Objekt aus der Welt samt seinem ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.Invalidate();
        UnityEngine.Object.Destroy(go);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
}
