// Stand-in for the game: scene, item database and the vanilla prefabs the mod reads, players, mist, arrows, words and
// network, in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text) => text.Aggregate(5381, (hash, c) => unchecked(hash * 33 ^ c));
}

internal static class Vanilla
{
    private static GameObject s_holder;
    public static IEnumerable<GameObject> Prefabs => (s_holder == null ? Build() : s_holder).transform.m_children.Select(t => t.gameObject);

    private static GameObject Build()
    {
        s_holder = new GameObject("vanilla");
        s_holder.SetActive(false);
        var arrow = Make<ItemDrop>("ArrowWood").m_itemData.m_shared;
        (arrow.m_damages.m_pierce, arrow.m_attack.m_attackProjectile) = (22f, Make<Projectile>("bow_projectile").gameObject);
        new[] { "Wood", "Feathers", "Silver", "Wisp" }.ToList().ForEach(n => Make<ItemDrop>(n));
        new[] { "piece_workbench", "forge" }.ToList().ForEach(n => Make<CraftingStation>(n));
        return s_holder;
    }

    private static T Make<T>(string name) where T : Component, new()
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_holder.transform, false);
        prefab.AddComponent<ZNetView>();
        return prefab.AddComponent<T>();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Vanilla.Prefabs);
        m_prefabs.ForEach(p => m_namedPrefabs[p.name.GetStableHashCode()] = p);
    }

    private void OnDestroy() => instance = null;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(Vanilla.Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        UpdateRegisters();
    }

    private void OnDestroy() => instance = null;
    private void UpdateRegisters() => m_items.ForEach(i => m_itemByHash[i.name.GetStableHashCode()] = i);
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    // A copy laid down in the world has its own item data, sharing the prefab's stat block.
    private void Awake() => m_itemData = m_itemData.Clone();

    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name;
            public string m_description;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new();
        }
    }
}

public class HitData
{
    public struct DamageTypes { public float m_pierce; }
}

public class Attack
{
    public GameObject m_attackProjectile;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

public class CraftingStation : MonoBehaviour;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
}

public class Character : MonoBehaviour;

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    private readonly Inventory m_inventory = new();
    public ItemDrop.ItemData m_ammoItem;
    // Seconds the bow has been drawn; a full draw takes one.
    public float m_attackDrawTime;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);
    public static List<Player> GetAllPlayers() => s_players;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public float GetAttackDrawPercentage() => Mathf.Clamp01(m_attackDrawTime);
}

public class VisEquipment : MonoBehaviour { public Transform m_leftHand; }

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new();
    public int GetInt(string name) => m_ints.TryGetValue(name, out var value) ? value : 0;
    public void Set(string name, int value) => m_ints[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    // The ZDO the next view to wake takes, as a copy of an object made elsewhere does.
    public static ZDO m_initZDO;
    private static readonly List<ZNetView> s_views = new();
    private ZDO m_zdo;
    private Dictionary<string, Action<long>> m_functions;

    private void Awake()
    {
        (m_zdo, m_initZDO, m_functions) = (m_initZDO ?? new ZDO(), null, new());
        s_views.Add(this);
    }

    private void OnDestroy() => s_views.Remove(this);
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Every valid view counts as owner in this stub, whereas in the game only the machine owning
    /// the ZDO does.
    /// </summary>
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> f) => m_functions[name] = f;

    /// <summary>
    /// Target and parameters are ignored: every view in this process that shares the ZDO runs the
    /// method with Everybody as sender, whereas the game routes the call over the network to the
    /// target.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters) =>
        s_views.Where(v => v.m_zdo == m_zdo && v.m_functions.ContainsKey(method)).ToList().ForEach(v => v.m_functions[method](Everybody));
}

// A mist area: a column m_radius round, as high as the sky.
public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_instances = new();
    public float m_radius = 30f;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public static bool InsideMister(Vector3 p, float radius) =>
        s_instances.Any(m => Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(m.transform.position.x, 0f, m.transform.position.z)) < m.m_radius + radius);
}

public class Projectile : MonoBehaviour
{
    private Character m_owner;
    private Vector3 m_vel;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity) => (m_owner, m_vel) = (owner, velocity);

    private void Update()
    {
        transform.position += m_didHit ? default : m_vel * Time.deltaTime;
        var hit = FindObjectsByType<SphereCollider>(FindObjectsSortMode.None).FirstOrDefault(c => Vector3.Distance(transform.position, c.transform.position) <= c.radius &&
            c.GetComponentInParent<Character>() is var body && (body == null || body != m_owner));
        if (!m_didHit && hit != null)
        {
            OnHit(hit, transform.position, false, default);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal) => m_didHit = true;
}

public class Localization
{
    public static event Action OnLanguageChange;
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();
    private readonly Cache m_cache = new();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_translations[key] = text;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
    }

    public string Localize(string text) => m_cache.m_items.TryGetValue(text, out var done) ? done :
        m_cache.m_items[text] = m_translations.TryGetValue(text.TrimStart('$'), out var word) ? word : $"[{text.TrimStart('$')}]";

    private class Cache
    {
        public readonly Dictionary<string, string> m_items = new();
        public void EvictAll() => m_items.Clear();
    }
}

/// <summary>
/// ZNet here is a plain object told at construction whether it is the server, and Select makes one
/// the current machine, so one process can play both server and client.
/// </summary>
public class ZNet(bool isServer)
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new();
    private readonly ZRoutedRpc m_routedRpc = new();

    public bool IsServer() => isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    public void Connect(ZNet other)
    {
        m_peers.Add(new ZNetPeer { m_uid = other.m_routedRpc.m_uid, m_rpc = other.m_routedRpc });
        other.m_peers.Add(new ZNetPeer { m_uid = m_routedRpc.m_uid, m_rpc = m_routedRpc });
    }

    // This process runs as that machine from here on; null is off any server.
    public static void Select(ZNet net) => (instance, ZRoutedRpc.instance) = (net, net?.m_routedRpc);
}

public class ZNetPeer { public long m_uid; internal ZRoutedRpc m_rpc; }

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static long s_lastUid;
    internal readonly long m_uid = ++s_lastUid;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, package) => f(sender, (T)package);

    /// <summary>
    /// Only the peer whose uid equals the target is reached in this stub, so a target of 0 reaches
    /// nobody; in the game 0 reaches every peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage package) =>
        ZNet.instance.GetPeers().Where(p => p.m_uid == targetPeerID && p.m_rpc.m_functions.ContainsKey(methodName)).ToList()
            .ForEach(p => p.m_rpc.m_functions[methodName](m_uid, new ZPackage(package.GetArray())));
}

public class ZPackage
{
    private readonly MemoryStream m_stream;

    public ZPackage(byte[] data = null) => m_stream = data == null ? new MemoryStream() : new MemoryStream(data);
    public void Write(int data) => new BinaryWriter(m_stream).Write(data);
    public void Write(string data) => new BinaryWriter(m_stream).Write(data);
    public int ReadInt() => new BinaryReader(m_stream).ReadInt32();
    public string ReadString() => new BinaryReader(m_stream).ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}
