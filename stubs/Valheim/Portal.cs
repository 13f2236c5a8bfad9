// Stand-in for Valheim's portal and storage classes: TeleportWorld (its target effect on while a player is
// near a connected portal, Teleport with the item rule, Interact opening the rename input, the hover text),
// EffectFade, Container/Inventory/InventoryGui (items saved to and loaded from the ZDO, in use while shown)
// and Vagon (a cart that can be pulled). Written from the plugin's calls; not Valheim's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid human, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class EffectFade : MonoBehaviour
{
    public bool m_active;
    public void SetActive(bool active) => m_active = active;
}

public class TeleportWorld : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Transform m_proximityRoot;
    public MeshRenderer m_model;
    public EffectFade m_target_found;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_target_found == null) return;
        Transform anchor = m_proximityRoot != null ? m_proximityRoot : transform;
        m_target_found.SetActive(HaveTarget() && Player.GetClosestPlayer(anchor.position, m_activationRange) != null);
    }

    public bool HaveTarget()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return target != ZDOID.None && ZDOMan.instance.GetZDO(target) != null;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + state +
                                              "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    /// <summary>Steps the player through to the connected portal, unless they carry what can't go through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!HaveTarget() || player == null) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rotation = target.GetRotation();
        Vector3 exit = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(exit, rotation, true);
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public System.Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds a stack of the item prefab <paramref name="name"/>; false when it is unknown or the inventory is full.</summary>
    public bool AddItem(string name, int stack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        // Each added stack takes a new slot and is never merged into a partial stack of the same
        // item. The game tops up existing stacks before it uses a free slot.
        if (prefab == null || m_inventory.Count >= m_width * m_height) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); m_onChanged?.Invoke(); }

    public void Save(ZPackage pkg)
    {
        // Only each item's prefab name and stack are written. The game's inventory data starts
        // with a version number and also stores each item's durability, grid position and quality.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.Size() == 0 ? 0 : pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (IsInUse())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool IsInUse() => m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1 && InventoryGui.instance.m_currentContainer != this;

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(m_nview.GetZDO().GetByteArray(ZDOVars.s_items) ?? new byte[0]));
        m_loading = false;
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    // Reloads when the ZDO changed since this container last saved or loaded.
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null) Hide();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public GameObject m_attachedObject;
    /// <summary>How far the puller may get from the attach point before the cart comes loose.</summary>
    public float m_detachDistance = 2f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached() => m_attachedObject != null;

    public void AttachTo(GameObject go)
    {
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    public void Detach() => m_attachedObject = null;

    // A pulled cart trails behind whoever pulls it, and comes loose when the puller is suddenly far off.
    private void LateUpdate()
    {
        if (m_attachedObject == null) return;
        Transform puller = m_attachedObject.transform;
        if (m_attachPoint != null && Vector3.Distance(m_attachPoint.position, puller.position) > m_detachDistance)
        {
            Detach();
            return;
        }
        // The cart is set 2.5 units behind the puller each frame, with the puller's rotation. The
        // game's cart is instead pulled through a physics joint.
        transform.position = puller.position - puller.forward * 2.5f;
        transform.rotation = puller.rotation;
    }
}
