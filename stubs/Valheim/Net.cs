// Stand-in for the game Valheim: its network layer for one local peer (scene, views, ZDOs, RPCs). Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs (string.GetHashCode is not): djb2 over the chars.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // This is one djb2-style pass, not the game's GetStableHashCode, which mixes two
            // interleaved hashes. Values made here don't match hashes the game produces.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public class ZDO
{
    public ZDOID m_uid;
    Vector3 m_position;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid) { m_uid = uid; }

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void SetPosition(Vector3 pos) => m_position = pos;
}

// One local peer: every view is valid and its own owner; an RPC runs its handler at once.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal const long LocalPeer = 1L;
    static uint s_nextId;

    ZDO m_zdo;
    Dictionary<string, System.Delegate> m_rpcs;

    void Awake()
    {
        m_zdo = new ZDO(new ZDOID(LocalPeer, ++s_nextId));
        m_zdo.SetPosition(transform.position);
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.s_instances.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && this != null;
    public bool IsOwner() => IsValid();

    public void Register(string name, System.Action<long> f) => (m_rpcs ??= new Dictionary<string, System.Delegate>())[name] = f;

    /// <summary>
    /// target is never read here and nothing goes over the network. The game routes the call to
    /// that peer or to everybody; here the handler always gets LocalPeer as the sender.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_rpcs == null || !m_rpcs.TryGetValue(method, out System.Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = LocalPeer;
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => s_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    // Removes a networked object through the scene when there is one.
    internal static void Remove(GameObject go)
    {
        if (instance != null) instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly System.DateTime s_start = new System.DateTime(2020, 1, 1);

    void Awake() => instance = this;

    /// <summary>
    /// Time here is a fixed start plus Time.time, not the server time the game syncs from the host.
    /// </summary>
    public System.DateTime GetTime() => s_start.AddSeconds(Time.time);
}
