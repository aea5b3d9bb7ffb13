// Stand-in for the game's network and scene classes (ZNet, ZNetScene, ZNetView, ZDO, ZDOVars, ZDOID)
// and the Game object. One process: every network object's data lives in its ZDO here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // This process's session id: the owner id of the network objects it owns.
    static readonly long s_uid = DateTime.UtcNow.Ticks & 0x7fffffff | 1;

    public bool m_isServer;
    public bool m_isDedicated;
    public string m_worldName = "Testwelt";
    public long m_worldUID = 4711;

    void Awake() => instance = this;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
}

// A network object's id: the session that made it and a number.
public partial struct ZDOID
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

// A network object's data: its owner and keyed values; every write raises DataRevision.
public partial class ZDO
{
    static uint s_nextId;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    long m_owner;

    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public ZDO(long owner)
    {
        m_uid = new ZDOID(owner, ++s_nextId);
        m_owner = owner;
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    void Write(string name, object value)
    {
        m_values[name] = value;
        DataRevision++;
    }

    T Read<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;

    public void Set(string name, string value) => Write(name, value);
    public void Set(string name, int value) => Write(name, value);
    public void Set(string name, long value) => Write(name, value);
    public void Set(string name, bool value) => Write(name, value);

    public string GetString(string name, string defaultValue = "") => Read(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Read(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Read(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Read(name, defaultValue);
}

// The keys of the values the game keeps in ZDOs.
public static partial class ZDOVars
{
    public static readonly string s_state = "state";
    public static readonly string s_tag = "tag";
    public static readonly string s_tagAuthor = "tagauthor";
    public static readonly string s_picked = "picked";
}

public partial class ZNetView : MonoBehaviour
{
    // The ZDO is this instance's own: a prefab copy gets a new one when it wakes.
    [NonSerialized] ZDO m_zdo;

    void Awake() => m_zdo = new ZDO(ZNet.GetUID());

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    // Removes a network object from the world: its ZDO goes, then the object.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public static int m_worldLevel;

    public bool m_shuttingDown;

    void Awake() => instance = this;

    // Logging out: from here on the game is shutting down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
    }
}
