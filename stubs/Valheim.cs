// Stand-in for Valheim (assembly_valheim): the game classes that the plugin calls, as a
// listen server in one process. ZPackage is a real binary package; ZRoutedRpc delivers
// calls for this session at once and keeps the ones for other peers; Inventory is a real
// 8 x 4 grid. The rest holds the state that the host and tests set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>Calls addressed to other peers (or to everybody), as they would go out.</summary>
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, p) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, (T)p[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self) m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID != self && targetPeerID != Everybody) return;
        // a package arrives as a fresh copy of its bytes, as over the network
        object[] copy = parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray();
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(self, copy);
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public void Set(int hash, long value) => m_longs[hash] = value;
    public long GetLong(int hash, long defaultValue) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
}

public static class ZDOVars
{
    /// <summary>
    /// The key comes from string.GetHashCode rather than the game's stable string hash, so it
    /// agrees only with keys made the same way in this process.
    /// </summary>
    public static readonly int s_playerID = "playerID".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }
    public static long GetSessionID() => instance == null ? 0L : instance.m_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set by the host before the world starts.</summary>
    public static bool m_isServer = true;
    public static string m_worldName = "";
    public static long m_sessionID = 1L;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan(m_sessionID);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
}

public class Game : MonoBehaviour
{
    // the world's start, where the plugin registers its messages
    private void Start() { }
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>Stacks dropped on the ground, for the host to list.</summary>
    public static readonly List<ItemDrop> s_dropped = new List<ItemDrop>();
    private static readonly Sprite s_blankIcon = new Sprite();

    public ItemData m_itemData = new ItemData();

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public int m_value;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// Every item gets the same blank Sprite, where the game returns the item's own icon for
        /// its variant.
        /// </summary>
        public Sprite GetIcon() => s_blankIcon;

        /// <summary>
        /// Only the shared description comes back, and every other argument is ignored; the game's
        /// tooltip also lists the item's stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showQuality) =>
            item.m_shared.m_description;
    }

    /// <summary>
    /// No prefab is instantiated: a bare GameObject named after the prefab carries a copy of the
    /// item, rotation is ignored, and the drop is kept in s_dropped.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "Item", typeof(ItemDrop));
        go.transform.position = position;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        s_dropped.Add(drop);
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(go => go.name == name);
}

public class Inventory
{
    private readonly int m_width = 8, m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private IEnumerable<ItemDrop.ItemData> PartialStacks(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = PartialStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Stacks into partial stacks first, then takes empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData partial in PartialStacks(item).ToList())
        {
            int move = Math.Min(item.m_stack, partial.m_shared.m_maxStackSize - partial.m_stack);
            partial.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack == 0) return true;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = item.m_shared.m_maxStackSize;
            item.m_stack -= piece.m_stack;
            piece.m_gridPos = EmptySlot();
            m_inventory.Add(piece);
        }
        item.m_gridPos = EmptySlot();
        m_inventory.Add(item);
        return true;
    }

    private Vector2i EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        throw new InvalidOperationException("inventory full");
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) return;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public bool m_dead;
    public Inventory m_inventory = new Inventory();

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
    public bool IsDead() => m_dead;
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $token found in the table.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Messages shown, for the host to print.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The text is only recorded with its type, not drawn on screen as the game does.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class StoreGui : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => m_visible;
    public void Hide() => m_visible = false;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;

    // Escape opens and closes the game menu
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
}
