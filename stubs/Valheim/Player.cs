// Stand-in for Valheim's characters: Character, Humanoid and Player (the local player, position, custom
// data, messages, TeleportTo with a loading time, placing pieces, the build list, taking input and using
// what it hovers), PlayerController and GameCamera (who takes input, the mouse capture). Written from the
// plugin's calls; not Valheim's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_dead;
    public bool IsDead() => m_dead;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>How long a distant teleport's loading takes, in seconds.</summary>
    public static float TeleportSeconds = 3f;

    public long m_playerID = 1L;
    public string m_playerName = "Player";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public float m_maxInteractDistance = 3f;

    /// <summary>What TakeInput answered this frame.</summary>
    public bool TookInput { get; private set; }

    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private void Awake() => s_players.Add(this);
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, Localization.instance.Localize(msg), amount, icon);
    }

    /// <summary>Whether everything carried may go through a portal.</summary>
    public bool IsTeleportable() => m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// The distantTeleport argument is ignored here, and every teleport waits TeleportSeconds
    /// before the player is moved, which only the local player's Update completes. A distant
    /// teleport in the game instead waits for the area around the target to be loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// Empty in this stub. The game's Player.OnSpawned plays the spawn effects and, when
    /// spawnValkyrie is set, starts the valkyrie arrival.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>The pieces of the current build table this player knows.</summary>
    public List<Piece> m_availablePieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && m_knownRecipes.Contains(piece.m_name)) m_availablePieces.Add(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() =>
        !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() &&
        !InventoryGui.IsVisible() && !Minimap.IsOpen();

    /// <summary>The nearest thing within reach that can be used.</summary>
    public GameObject GetHoverObject()
    {
        GameObject best = null;
        float bestDistance = m_maxInteractDistance;
        foreach (Component c in StandIn.Engine.Live())
        {
            if (!(c is Interactable) || c.gameObject == gameObject || !c.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance) { bestDistance = d; best = c.gameObject; }
        }
        return best;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (m_teleporting)
        {
            m_teleportTimer += Time.deltaTime;
            if (m_teleportTimer >= TeleportSeconds)
            {
                transform.position = m_teleportTargetPos;
                transform.rotation = m_teleportTargetRot;
                m_teleporting = false;
            }
            return;
        }
        TookInput = TakeInput();
        if (!TookInput || !Input.GetKeyDown(KeyCode.E)) return;
        GameObject hover = GetHoverObject();
        bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        (hover != null ? hover.GetComponent<Interactable>() : null)?.Interact(this, false, alt);
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>What TakeInput answered this frame.</summary>
    public bool TookInput { get; private set; }

    private void Update() => TookInput = TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() &&
                                !TextInput.IsVisible() && !InventoryGui.IsVisible();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() => UpdateMouseCapture();

    // The game frees the cursor while one of its own windows is up, and captures it otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
