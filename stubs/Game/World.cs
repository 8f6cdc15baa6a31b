// Stand-in for the game's world, network, database and UI classes (not the game's code): plain versions of
// what the plug-in calls, for one machine that is both server and client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 chars: the same name gives the same hash in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    // "Haldor(Clone)" and "Haldor (1)" name the prefab "Haldor".
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

// ---- database ----

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    // Lookups by name go through this table, so items added to m_items later are found only after it is rebuilt.
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se && se.name.GetStableHashCode() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// ---- network: objects, their data, messages ----

[Serializable]
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => $"{UserID}:{ID}";
}

// Keys by the stable hash of their name; a key read as another type than it was written reads as missing.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    internal bool m_valid = true;
    internal bool m_hadInstance;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, Quaternion value) => m_values[hash] = value;
    public void Set(int hash, ZDOID value) => m_values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

public static class ZDOVars
{
    public static readonly int s_stealth = "Stealth".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = 1L + (DateTime.UtcNow.Ticks & 0x3fffffffL);
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    // Everything sits in one sector here, so a single call goes through it all and reports done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index == 0) zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index++;
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal static ZDO s_pending; // set by ZNetScene while it builds an object for an existing ZDO
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (s_pending != null) { m_zdo = s_pending; s_pending = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo == null) return;
        m_zdo.m_hadInstance = true;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    // Every peer is this machine, so the call reaches this object's own handler at once.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0L, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        var view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    // The whole world counts as loaded.
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    // Builds the object of a ZDO that never had one, and takes away objects whose ZDO is gone.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var pair in m_instances.Where(p => !p.Key.IsValid()).ToList())
        {
            m_instances.Remove(pair.Key);
            if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
        // Every ZDO without an object gets one, wherever it is, with no check of distance to the
        // player, whereas the game builds objects only for zones that are loaded around it.
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.m_hadInstance) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            zdo.m_hadInstance = true;
            ZNetView.s_pending = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_pending = null; }
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    // Every target is this machine: the handler runs at once, with this session as the sender.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime WorldStart = new DateTime(2000, 1, 1);

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    // World time runs with the frame step's Time.time.
    public DateTime GetTime() => WorldStart.AddTicks((long)((double)Time.time * TimeSpan.TicksPerSecond));
}

public enum GlobalKeys { NoTeleport }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>
    /// The start location is fixed at the origin here instead of being placed by world generation.
    /// </summary>
    public Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3> { { "StartTemple", Vector3.zero } };
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString().ToLowerInvariant());

    // The ground is the flat plane y = 0.
    public bool FindFloor(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

// ---- the game session ----

public class PlayerProfile
{
    private readonly string m_playerName;
    private Vector3? m_customSpawn;
    public PlayerProfile(string name = "Player") { m_playerName = name; }
    public string GetName() => m_playerName;
    public bool HaveCustomSpawnPoint() => m_customSpawn.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawn ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawn = point;
    public void ClearCustomSpawnPoint() => m_customSpawn = null;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        instance = this;
        Debug.Log($"Main menu, character model '{(m_playerPrefab ? m_playerPrefab.name : "none")}'");
    }
}

// The game scene's main object: brings up the network parts it needs, then spawns the local player at the
// profile's spawn point or the start location.
public class Game : MonoBehaviour
{
    public static Game instance;
    public string m_StartLocation = "StartTemple";
    private PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
        if (!ZNet.instance) gameObject.AddComponent<ZNet>();
        if (!ZoneSystem.instance) gameObject.AddComponent<ZoneSystem>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Vector3 spawn = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint()
            : ZoneSystem.instance.GetLocationIcon(m_StartLocation, out var start) ? start : Vector3.zero;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        if (!prefab || Player.m_localPlayer) return;
        Instantiate(prefab, spawn, Quaternion.identity).GetComponent<Player>().SetLocalPlayer();
        Debug.Log($"Spawned {m_playerProfile.GetName()} at {spawn}");
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly MessageHud instance = new MessageHud();

    /// <summary>
    /// Writes the type, text and a count above zero to standard output rather than showing the
    /// message on screen, and the icon argument is ignored.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {text}{(amount > 0 ? " x" + amount : "")}");
}

// The console: commands register by name; a typed line runs the command with its arguments.
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private static Terminal s_console;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; IsCheat = isCheat; this.action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the console commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context?.AddString($"{c.Command} - {c.Description}");
        });
    }

    /// <summary>
    /// Prints to standard output rather than adding the line to an on-screen console window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);

    // Runs a typed line as the game console does; false when no command has that name.
    public static bool RunCommand(string line)
    {
        var args = new ConsoleEventArgs(line ?? "", null);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out var command))
        {
            Console.WriteLine($"Unknown command '{line}'");
            return false;
        }
        if (!s_console) s_console = new GameObject("Console").AddComponent<Terminal>();
        args.Context = s_console;
        // The command runs whether or not IsCheat is set, so cheat commands need no enabling step
        // here, unlike the game's console.
        command.RunAction(args);
        return true;
    }
}

// ---- places and people in the world ----

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!m_spawnPoint) m_spawnPoint = transform.Find("spawnpoint") ?? transform;
    }

    // Sleeping here makes it the player's spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || Game.instance == null) return false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(m_spawnPoint.position);
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Debug.Log($"{Utils.GetPrefabName(gameObject)} opens shop with {GetAvailableItems().Count} of {m_items.Count} items for sale");
    }

    // Items whose world key, if any, is set.
    public List<TradeItem> GetAvailableItems() => m_items.Where(t => t != null && t.m_prefab &&
        (string.IsNullOrEmpty(t.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(t.m_requiredGlobalKey))).ToList();
}

public class EffectFade : MonoBehaviour
{
}
