// Stand-in for the game's own types (global namespace), which can't be had here: one peer that is
// the server and owns what it builds, world data (ZDOs), RPCs delivered on this peer, players,
// pieces, wards and doors, with only the members the plug-in and its host call. World starts the
// game and builds pieces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and peers (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    private readonly Dictionary<int, int> ints = new();
    private readonly Dictionary<int, string> strings = new();
    private readonly int prefab;
    private readonly long owner;
    private readonly Vector3 position;
    public ZDOID m_uid;

    internal ZDO(ZDOID uid, int prefab, long owner, Vector3 position)
    {
        m_uid = uid; this.prefab = prefab; this.owner = owner; this.position = position;
    }

    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public Vector3 GetPosition() => position;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") =>
        strings.TryGetValue(name.GetStableHashCode(), out string value) ? value : defaultValue;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(string name, string value) => strings[name.GetStableHashCode()] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private uint nextId;

    public ZDOMan() => instance = this;

    /// <summary>A new object in world data, owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new(new ZDOID(ZNet.GetUID(), ++nextId), prefabHash, ZNet.GetUID(), position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetPeer
{
    public long m_uid;
}

/// <summary>This peer is the server; no other peer is connected.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long uid;

    private void Awake()
    {
        instance = this;
        uid = Random.Shared.NextInt64(1, long.MaxValue);
        new ZDOMan();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => uid;
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    private long readPosition;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }

    public void Write(byte value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }

    public byte ReadByte() => Read(r => r.ReadByte());
    public long ReadLong() => Read(r => r.ReadInt64());
    public bool ReadBool() => Read(r => r.ReadBoolean());
    public string ReadString() => Read(r => r.ReadString());
    public ZDOID ReadZDOID() => Read(r => new ZDOID(r.ReadInt64(), r.ReadUInt32()));

    /// <summary>Reads go from the start onwards while writes keep appending at the end.</summary>
    private T Read<T>(Func<BinaryReader, T> read)
    {
        long end = stream.Position;
        stream.Position = readPosition;
        try { return read(reader); }
        finally { readPosition = stream.Position; stream.Position = end; }
    }
}

/// <summary>
/// A networked object. RPCs go to the owner, which is always this peer, and reach the handlers
/// registered here at once.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set by the game before it creates a saved object, so that the view takes over its ZDO.</summary>
    public static ZDO m_initZDO;
    private readonly Dictionary<string, Delegate> handlers = new();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        m_initZDO = null;
    }

    public bool IsValid() => this && m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;
    public void Unregister(string name) => handlers.Remove(name);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // Only this peer is connected, so an RPC for any other peer goes nowhere.
        if (target == ZNet.GetUID() && handlers.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public float m_maxInteractDistance = 5f;
    /// <summary>The profile's player ID; World.Start gives the local player one.</summary>
    public long m_playerID;
    /// <summary>What the player aims at, if anything.</summary>
    public GameObject m_hovering;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The use key (E) interacts with what the local player aims at.</summary>
    private void Update()
    {
        if (this == m_localPlayer && TakeInput() && m_hovering && Input.GetKeyDown(KeyCode.E))
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }

    /// <summary>No chat, menu or console takes the keys away here.</summary>
    private bool TakeInput() => true;

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public Piece GetHoveringPiece() => m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine(msg);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Hud
{
    /// <summary>The build menu is not drawn here, so it is never open.</summary>
    public static bool IsPieceSelectionVisible() => false;
}

public class Localization
{
    public static Localization instance = new();

    /// <summary>No language is loaded, so $ tokens stay as they are.</summary>
    public string Localize(string text) => text;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    /// <summary>The builder's player ID; 0 for a piece the world placed.</summary>
    public long m_creator;

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0;
}

public class WearNTear : MonoBehaviour
{
    private List<Collider> m_colliders = new();

    private void SetupColliders() =>
        m_colliders = GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToList();
}

/// <summary>A ward: inside its radius (measured flat), only its builder and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_enabled;
    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        return MathF.Sqrt(offset.x * offset.x + offset.z * offset.z) < m_radius + radius;
    }

    /// <summary>False when an enabled ward around the point keeps the local player out.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        return !m_allAreas.Any(area => area.IsEnabled() && area.IsInside(point, radius) &&
            area.GetComponent<Piece>()?.GetCreator() != player && !area.IsPermitted(player));
    }
}

/// <summary>The game's door: it reads its state from world data and flips it on use.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        InvokeRepeating("UpdateState", 0f, .2f);
    }

    private void UpdateState() => SetState(m_nview.GetZDO().GetInt(ZDOVars.s_state));

    /// <summary>The game turns the door's model here; nothing is drawn in this stand-in.</summary>
    private void SetState(int state) { }

    public bool CanInteract() => m_nview.IsValid();
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        m_nview.InvokeRPC("UseDoor", true);
        return true;
    }
    public void Open() => m_nview.InvokeRPC("UseDoor", true);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
    }
}

/// <summary>
/// Host side of the game stand-in: starting the world and building a piece, one call each.
/// </summary>
public static class World
{
    /// <summary>
    /// Starts a new world with this peer as the server and a local player at the origin holding
    /// the hammer.
    /// </summary>
    public static Player Start()
    {
        Engine.Reset();
        ZNetView.m_initZDO = null;
        new GameObject("_NetScene").AddComponent<ZNet>();
        GameObject body = new("Player");
        Player player = body.AddComponent<Player>();
        player.m_playerID = Random.Shared.NextInt64(1, long.MaxValue);
        body.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_rightItem, "Hammer".GetStableHashCode());
        return Player.m_localPlayer = player;
    }

    /// <summary>
    /// Places a piece as the game instantiates a prefab: a root with Piece, WearNTear and a box
    /// collider standing on the ground, a visible child, and the ZNetView last. A saved piece is
    /// built onto its existing ZDO.
    /// </summary>
    public static Piece Build(string prefab, Vector3 position, Vector3 size, long creator, ZDO zdo = null)
    {
        GameObject root = new(prefab);
        root.transform.localPosition = position;
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = prefab;
        piece.m_creator = creator;
        root.AddComponent<WearNTear>();
        BoxCollider box = root.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y * .5f, 0f);
        box.size = size;
        GameObject visual = new("Visual");
        visual.transform.SetParent(root.transform, false);
        visual.AddComponent<Renderer>();
        ZNetView.m_initZDO = zdo;
        root.AddComponent<ZNetView>();
        return piece;
    }
}
