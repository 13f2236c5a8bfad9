/*
 * Gives each teleport portal its own storage container and ties that storage to the gate's visuals
 * and hover text. Attach adds a Container sized from config and loads its saved contents through
 * the portal's network view. TryOpen declines to open while the portal's synced busy value is
 * above zero. The Harmony patches stamp the save time on a gate's network object after every save,
 * raise or lower the ring's lid as the inventory screen shows or hides, and append an open-storage
 * hint to the hover text.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>Each gate carries its own storage container.</summary>
    internal static class PortalChest
    {
        public static void Attach(TeleportWorld portal)
        {
            if (!PortalHeimSG1Plugin.StorageEnabled.Value || portal == null) return;
            // Returns early when a Container is already present, so repeated calls never stack a
            // second storage on the same portal.
            if (portal.GetComponent<Container>() != null) return;
            var nview = portal.m_nview;
            // Attaches nothing while the portal's network view is missing or invalid.
            if (nview == null || !nview.IsValid()) return;

            var container = portal.gameObject.AddComponent<Container>();
            container.m_name = "Gate storage";
            container.m_width = PortalHeimSG1Plugin.StorageColumns.Value;
            container.m_height = PortalHeimSG1Plugin.StorageRows.Value;
            // Builds the inventory at the configured columns by rows and wires its change event to
            // the container's handler.
            container.m_inventory = new Inventory(container.m_name, null, container.m_width, container.m_height);
            container.m_inventory.m_onChanged += container.OnContainerChanged;
            // Loading must follow the inventory's creation, because the saved contents are read
            // into it.
            container.Load();
        }

        /// <summary>Refuses to open while the other end's storage is open.</summary>
        public static bool TryOpen(TeleportWorld portal, Humanoid human)
        {
            var container = portal != null ? portal.GetComponent<Container>() : null;
            // Returning false tells the caller nothing was handled.
            if (container == null || human == null) return false;
            // Any busy value above zero counts as open elsewhere. The method still returns true,
            // so the press counts as handled, but the storage stays shut.
            if (container.m_nview != null && container.m_nview.IsValid()
                && container.m_nview.GetZDO().GetInt(StorageSync.KeyBusy, 0) > 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The other end's storage is open");
                return true;
            }
            container.Interact(human, false, false);
            return true;
        }

        /// <summary>The gate ring beneath the container, whose lid follows the storage.</summary>
        public static GateRing RingOf(Container container)
            => container != null ? container.GetComponentInChildren<GateRing>(true) : null;
    }

    /// <summary>Stamps the time of each save on a gate's storage.</summary>
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class StorageStampPatch
    {
        private static void Postfix(Container __instance)
        {
            // Only containers sitting on a portal, meaning gate storage, are stamped.
            if (__instance.GetComponent<TeleportWorld>() == null) return;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            __instance.m_nview.GetZDO().Set(StorageSync.KeyStamp, StorageSync.Now());
        }
    }

    /// <summary>Opening the storage raises the lid; closing it lowers the lid again.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class StorageOpenedPatch
    {
        /// <summary>
        /// A null container gives no ring, so the lid is left unchanged.
        /// </summary>
        private static void Postfix(Container container)
        {
            var ring = PortalChest.RingOf(container);
            if (ring != null) ring.LidTarget = 1f;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class StorageClosedPatch
    {
        /// <summary>
        /// Runs as a prefix, before Hide itself, so it reads the container that was open when Hide
        /// was called.
        /// </summary>
        private static void Prefix(InventoryGui __instance)
        {
            var ring = PortalChest.RingOf(__instance.m_currentContainer);
            if (ring != null) ring.LidTarget = 0f;
        }
    }

    /// <summary>
    /// Low priority makes this postfix run after normal-priority patches, so the hint lands after
    /// any text they append.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    [HarmonyPriority(Priority.Low)]
    internal static class StorageHoverPatch
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (!PortalHeimSG1Plugin.StorageEnabled.Value || __instance.GetComponent<Container>() == null) return;
            __result += "\n[<color=yellow><b>Shift+E</b></color>] Open storage";
        }
    }
}
