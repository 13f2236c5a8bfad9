/*
 * Carries a cart the local player is pulling through a portal and reattaches it at the far end.
 * Harmony patches on the portal's Teleport record the cart's id, offset and rotation relative to
 * the player as a candidate. The candidate becomes the active trip only if the player actually
 * started teleporting. While a candidate exists, TeleportTo pushes the arrival point forward to
 * leave room for the cart. Tick, checked over time, waits until the teleport ends plus one second,
 * asks the server through GateNet to move the cart beside the player, then runs a coroutine that
 * reattaches it; ServerMove is the server half of that request.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PortalHeimSG1;

internal static class CartFollow
{
    // The cart the player was pulling when they stepped into the portal, if any.
    private static Trip _candidate;
    // The trip in flight, once the teleport has started.
    private static Trip _trip;

    /// <summary>
    /// Both the local setting and a server reporting the mod are needed, since the move itself is
    /// done by ServerMove on the server.
    /// </summary>
    public static bool Enabled =>
        PortalHeimSG1Plugin.CartsFollow.Value && GateClient.ServerHasMod;

    public static bool HasCandidate => _candidate != null;

    /// <summary>
    /// Returns the first cart in the global list that is attached to this player's object and has a
    /// valid network view, or null if there is none.
    /// </summary>
    private static Vagon PulledBy(Player player)
    {
        foreach (Vagon v in Vagon.m_instances)
        {
            if (v != null && v.m_attachedObject == player.gameObject &&
                v.m_nview != null && v.m_nview.IsValid() && v.IsAttached())
            {
                return v;
            }
        }
        return null;
    }

    public static void Prepare(Player player)
    {
        // Cleared first, so any failed check below leaves no candidate from an earlier portal.
        _candidate = null;
        if (!Enabled || player == null || player != Player.m_localPlayer) return;
        Vagon cart = PulledBy(player);
        if (cart == null) return;

        // Offset and rotation are kept in the player's local frame so they can be reapplied to the
        // player's transform at the exit whichever way they face there; a cart 2 m behind is
        // stored as (0,0,-2) and lands 2 m behind again.
        _candidate = new Trip
        {
            Cart = cart.m_nview.GetZDO().m_uid,
            Relative = player.transform.InverseTransformPoint(cart.transform.position),
            RelativeRotation = Quaternion.Inverse(player.transform.rotation) * cart.transform.rotation,
            Started = Time.time
        };
    }

    public static void Settle(bool started)
    {
        // If the teleport did not start, a trip already in flight is kept rather than replaced;
        // the candidate is dropped either way.
        _trip = started ? _candidate : _trip;
        _candidate = null;
    }

    public static float ExtraExitDistance =>
        HasCandidate ? PortalHeimSG1Plugin.CartExitDistance.Value : 0f;

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (_trip == null || player == null) return;

        if (player.IsTeleporting())
        {
            _trip.SawTeleport = true;
            return;
        }
        // A teleport that never starts must not leave the trip armed.
        if (!_trip.SawTeleport)
        {
            // Gives up 5 seconds after Prepare if no teleport was ever seen.
            if (Time.time - _trip.Started > 5f) _trip = null;
            return;
        }

        // Arrival is stamped on the first tick after teleporting ends, and the move waits one more
        // second after that.
        if (_trip.ArrivedAt < 0f) _trip.ArrivedAt = Time.time;
        if (Time.time - _trip.ArrivedAt < 1f) return;

        // The trip is cleared before acting, so the move and the coroutine start only once.
        Trip trip = _trip;
        _trip = null;

        Vector3 position = player.transform.TransformPoint(trip.Relative);
        Quaternion rotation = player.transform.rotation * trip.RelativeRotation;
        GateNet.RequestMoveCart(trip.Cart, position, rotation);
        PortalHeimSG1Plugin.Instance.StartCoroutine(Reattach(trip.Cart, player));
    }

    /// <summary>
    /// Polls every 0.25 s for up to 12 s (about 48 tries), stopping early if the player is gone,
    /// until the cart is found and owned here; on timeout it gives up without a message.
    /// </summary>
    private static IEnumerator Reattach(ZDOID id, Player player)
    {
        float end = Time.time + 12f;
        while (Time.time < end && player != null)
        {
            yield return new WaitForSeconds(0.25f);
            Vagon cart = null;
            foreach (Vagon v in Vagon.m_instances)
            {
                if (v != null && v.m_nview != null && v.m_nview.IsValid() &&
                    v.m_nview.GetZDO().m_uid == id) cart = v;
            }
            if (cart == null) continue;
            // After claiming ownership, the next poll checks again before anything is changed.
            if (!cart.m_nview.IsOwner()) { cart.m_nview.ClaimOwnership(); continue; }

            if (cart.m_body != null)
            {
                cart.m_body.velocity = Vector3.zero;
                cart.m_body.angularVelocity = Vector3.zero;
            }
            ZDO z = cart.m_nview.GetZDO();
            if (z.GetBool(ZDOVars.s_attachJointHash, false))
            {
                z.Set(ZDOVars.s_attachJointHash, false);
            }
            Vector3 want = player.transform.position + cart.m_attachOffset;
            // Shifts the whole cart by the gap between its attach point and the target spot, so
            // the attach point ends at the player's position plus the attach offset.
            cart.transform.position += want - cart.m_attachPoint.position;
            if (cart.m_body != null) cart.m_body.position = cart.transform.position;
            cart.AttachTo(player.gameObject);
            yield break;
        }
    }

    // Server side of the MoveCart RPC. A move far from the sender's known position is refused.
    public static void ServerMove(long sender, ZDOID id, Vector3 position, Quaternion rotation)
    {
        // Only objects whose prefab carries a Vagon component are moved.
        ZDO z = ZDOMan.instance.GetZDO(id);
        if (z == null || ZNetScene.instance == null) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
        if (prefab == null || prefab.GetComponent<Vagon>() == null) return;

        // For example, a sender known at (0,0,0) asking for (30,0,0) is refused, being over 25 m
        // away.
        if (!GateServer.TryGetPlayerPosition(sender, out Vector3 positionAtCallTime) ||
            Vector3.Distance(positionAtCallTime, position) > 25f)
        {
            return;
        }
        // The server owns the object only for the write, then leaves it unowned so the client's
        // claim in Reattach can take it.
        z.SetOwner(ZDOMan.GetSessionID());
        z.SetPosition(position);
        z.SetRotation(rotation);
        z.SetOwner(0L);
        ZDOMan.instance.ForceSendZDO(id);
    }

    private class Trip
    {
        public ZDOID Cart;
        public Vector3 Relative;
        public Quaternion RelativeRotation;
        public float Started;
        public bool SawTeleport;
        /// <summary>
        /// A negative value means arrival has not been stamped yet.
        /// </summary>
        public float ArrivedAt = -1f;
    }
}

/// <summary>
/// The prefix arms a candidate; the postfix settles it, passing true only if a candidate exists and
/// the player is now teleporting.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld))]
internal static class CartPortalPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(TeleportWorld.Teleport))]
    private static void Teleport_Prefix(Player player) => CartFollow.Prepare(player);

    [HarmonyPostfix]
    [HarmonyPatch(nameof(TeleportWorld.Teleport))]
    private static void Teleport_Postfix(Player player) =>
        CartFollow.Settle(CartFollow.HasCandidate && player != null && player.IsTeleporting());
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class CartExitPatch
{
    private static void Prefix(Player __instance, ref Vector3 pos, Quaternion rot)
    {
        float extra = CartFollow.ExtraExitDistance;
        if (extra > 0f && __instance == Player.m_localPlayer)
        {
            // Moves the destination forward along the arrival rotation; with extra 3 and a
            // rotation facing +z, pos gains (0,0,3).
            pos += rot * Vector3.forward * extra;
        }
    }
}
