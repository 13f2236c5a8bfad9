/*
 * Adds a "Portal and Workbench" build piece: a copy of the wooden portal whose cost also includes
 * the workbench's. It is registered with ZNetScene when the scene wakes and placed on the hammer's
 * list. When a piece is placed, combo portals within 1.5 m are marked in their ZDO so each is
 * handled once, and an ordinary workbench is spawned beside each. Another patch adds the combo to
 * any build table that already holds the wooden portal and makes it known once the portal recipe
 * is known.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PortalHeimSG1;

internal static class ComboPiece
{
    public const string PrefabName = "portal_wood_sg1";

    private static GameObject _holder;
    public static GameObject Prefab { get; private set; }

    public static bool IsCombo(Piece piece) =>
        piece != null && Utils.GetPrefabName(piece.gameObject) == PrefabName;

    public static void Register(ZNetScene scene)
    {
        if (!PortalHeimSG1Plugin.ComboEnabled.Value || scene == null) return;
        GameObject portal = scene.GetPrefab("portal_wood");
        GameObject bench = scene.GetPrefab("piece_workbench");
        // Stops if either vanilla prefab is missing or the name is already registered in this
        // scene.
        if (portal == null || bench == null || scene.GetPrefab(PrefabName) != null) return;
        // A prefab made for an earlier scene is reused and only added to this scene's lists.
        if (Prefab != null) { scene.m_prefabs.Add(Prefab); scene.m_namedPrefabs[PrefabName.GetStableHashCode()] = Prefab; return; }

        // The holder is inactive and kept across scene loads, so the clone under it never appears
        // live in the world yet stays available for reuse.
        if (_holder == null)
        {
            _holder = new GameObject("PortalHeimSG1_Prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        GameObject combo = Object.Instantiate(portal, _holder.transform);
        combo.name = PrefabName;

        Piece cp = combo.GetComponent<Piece>();
        Piece bp = bench.GetComponent<Piece>();
        cp.m_name = "Portal and Workbench";
        cp.m_description =
            "A portal with a workbench built beside it. The workbench is a normal one and " +
            "can be removed separately.";
        // No crafting station is required to build the combo.
        cp.m_craftingStation = null;
        // The cost is the portal's resources followed by the bench's, with entries for the same
        // item kept separate.
        cp.m_resources = cp.m_resources.Concat(bp.m_resources).ToArray();

        Prefab = combo;
        scene.m_prefabs.Add(combo);
        scene.m_namedPrefabs[combo.name.GetStableHashCode()] = combo;

        // If the hammer isn't available yet, ComboAvailablePatch adds the piece later.
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        PieceTable hammerTable = hammer != null
            ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        if (hammerTable != null && !hammerTable.m_pieces.Contains(combo)) hammerTable.m_pieces.Add(combo);

        PortalHeimSG1Plugin.Log.LogInfo(hammerTable != null
            ? "Added the 'Portal and Workbench' piece to the hammer's build list."
            : "Made the 'Portal and Workbench' piece (it will be added to the build list when the hammer is used).");
    }

    // Built next to the portal, as a plain vanilla piece.
    public static void PlaceBench(Player player, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
        if (prefab == null) return;

        float offset = PortalHeimSG1Plugin.ComboBenchDistance.Value;
        // The bench sits ComboBenchDistance to the portal's right, so 3 gives 3 m; its height then
        // drops to the ground when the zone system reports a height.
        Vector3 at = position + rotation * Vector3.right * offset;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
        {
            at.y = ground;
        }
        GameObject bench = Object.Instantiate(prefab, at, rotation);
        // Records the placing player as the bench's creator.
        bench.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, player.GetPlayerID());
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ComboRegisterPatch
{
    private static void Postfix(ZNetScene __instance)
    {
        // Errors are logged here so they don't escape the Awake postfix.
        try
        {
            ComboPiece.Register(__instance);
        }
        catch (System.Exception e)
        {
            PortalHeimSG1Plugin.Log.LogError("Couldn't add the Portal and Workbench piece: " + e);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class ComboPlacePatch
{
    /// <summary>
    /// ZDO flag marking a combo portal that already has its bench.
    /// </summary>
    private static readonly int KeyBench = "sg1_bench".GetStableHashCode();
    /// <summary>
    /// Reused across placements and cleared at the start of each.
    /// </summary>
    private static readonly List<Piece> Found = new List<Piece>();

    private static void Postfix(Player __instance, Vector3 pos)
    {
        if (!PortalHeimSG1Plugin.ComboEnabled.Value) return;
        Found.Clear();
        Piece.GetAllPiecesInRadius(pos, 1.5f, Found);
        foreach (Piece piece in Found)
        {
            if (!ComboPiece.IsCombo(piece) || piece.m_nview == null || !piece.m_nview.IsValid())
                continue;
            ZDO zdo = piece.m_nview.GetZDO();
            // A portal already flagged, as seen again by a later placement nearby, gets no second
            // bench.
            if (zdo.GetInt(KeyBench, 0) == 1) continue;
            zdo.Set(KeyBench, 1);
            ComboPiece.PlaceBench(__instance, piece.transform.position, piece.transform.rotation);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateAvailablePiecesList))]
internal static class ComboAvailablePatch
{
    private static void Prefix(Player __instance)
    {
        GameObject combo = ComboPiece.Prefab;
        PieceTable table = __instance.m_buildPieces;
        if (combo == null || table == null || table.m_pieces == null) return;
        // Only tables that offer the wooden portal get the combo.
        if (!table.m_pieces.Exists(p => p != null && p.name == "portal_wood")) return; // not on this tool
        if (!table.m_pieces.Contains(combo)) table.m_pieces.Add(combo);
        Piece cp = combo.GetComponent<Piece>();
        // The combo becomes known under its own name once the portal recipe is known.
        if (cp != null && __instance.m_knownRecipes != null &&
            __instance.m_knownRecipes.Contains("$piece_portal"))
        {
            __instance.m_knownRecipes.Add(cp.m_name);
        }
    }
}
