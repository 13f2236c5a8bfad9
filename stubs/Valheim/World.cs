// Stand-in for Valheim's world classes: ZNetScene (the game's prefabs and the objects that carry a ZDO),
// ObjectDB (items), ItemDrop, Piece and PieceTable, Game (portal linking by name), ZoneSystem (global keys,
// flat ground), Utils, Localization and PrivateArea (no wards: access granted). Written from the plugin's
// calls; not Valheim's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in StandIn.Prefabs.Pieces(transform))
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZNetView view) => m_instances[view.m_zdo] = view;
    internal void RemoveInstance(ZNetView view) { if (view.m_zdo != null) m_instances.Remove(view.m_zdo); }

    /// <summary>Removes an object from the world: its ZDO too.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is destroyed whoever owns it. The game destroys it only when the local peer is
        // its owner.
        if (view != null && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }

    // Objects follow their ZDO when it was moved through the data, and the ZDO follows them otherwise.
    private void LateUpdate()
    {
        foreach (var kv in m_instances.ToList())
        {
            if (kv.Value == null) { m_instances.Remove(kv.Key); continue; }
            Transform t = kv.Value.transform;
            if (kv.Key.MovedByData)
            {
                kv.Key.MovedByData = false;
                t.position = kv.Key.GetPosition();
                t.rotation = kv.Key.GetRotation();
            }
            else kv.Key.FollowObject(t.position, t.rotation);
        }
        // Objects whose ZDO is gone leave the world.
        foreach (var kv in m_instances.ToList())
            if (ZDOMan.instance.GetZDO(kv.Key.m_uid) == null) { m_instances.Remove(kv.Key); Object.Destroy(kv.Value.gameObject); }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(StandIn.Prefabs.Items(transform));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
        public bool m_teleportable = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private float _nextConnect;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => ConnectPortals();

    // The game links portals every few seconds on the server.
    private void Update()
    {
        if (Time.time < _nextConnect || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        _nextConnect = Time.time + 5f;
        ConnectPortals();
    }

    /// <summary>Drops a connection whose two ends no longer share a name, then pairs portals that do.</summary>
    public void ConnectPortals()
    {
        if (ZDOMan.instance == null) return;
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO zdo in portals)
        {
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (target == ZDOID.None) continue;
            ZDO other = ZDOMan.instance.GetZDO(target);
            if (other == null || other.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag))
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (ZDO zdo in portals)
        {
            string tag = zdo.GetString(ZDOVars.s_tag);
            if (tag.Length == 0 || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) continue;
            ZDO other = portals.FirstOrDefault(o => o != zdo && o.GetString(ZDOVars.s_tag) == tag &&
                                                    o.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None);
            if (other == null) continue;
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
        }
    }
}

public enum GlobalKeys { NoPortals }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    /// <summary>The height of the (flat) ground everywhere.</summary>
    public float m_groundLevel;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // The point is ignored, and the call always succeeds with m_groundLevel. The game looks up
        // the terrain height at that point and can return false where it finds no terrain.
        height = m_groundLevel;
        return true;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        // Only a "(Clone)" suffix is cut here. The game's Utils.GetPrefabName cuts the name at its
        // first '(' or space, so "portal_wood (1)" stays whole here but gives "portal_wood" in the
        // game.
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> _words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["piece_portal"] = "Portal", ["piece_portal_stone"] = "Stone portal",
        ["piece_portal_tag"] = "Name", ["piece_portal_connected"] = "Connected", ["piece_portal_unconnected"] = "Not connected",
        ["piece_portal_settag"] = "Set name", ["piece_workbench"] = "Workbench", ["msg_noteleport"] = "You can't teleport with what you carry",
        ["msg_inuse"] = "In use", ["item_hammer"] = "Hammer", ["item_wood"] = "Wood", ["item_finewood"] = "Fine wood",
        ["item_stone"] = "Stone", ["item_surtlingcore"] = "Surtling core", ["item_greydwarfeye"] = "Greydwarf eye",
        ["item_copperore"] = "Copper ore", ["item_coins"] = "Coins", ["item_torch"] = "Torch", ["item_trophy_deer"] = "Deer trophy",
    };

    /// <summary>Replaces each $word it knows with its English text.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => _words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// Every argument is ignored and access is always granted, so no ward is ever flashed. The game
    /// refuses access inside an enabled ward that does not permit the player.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
