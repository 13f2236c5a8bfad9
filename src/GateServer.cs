using System.Collections.Generic;
using UnityEngine;

namespace PortalHeimSG1;

// Runs on the server (or on a single player's own game) and owns every gate's dial state.
//
//   TryDial(a, b)          Both gates get the same one-off tag. Each gate's own name (prefixed "o:")
//                          and the gate it was connected to are written into the gate itself, and
//                          any gate they were connected to is parked under a tag of its own.
//   Close(dial)            Storage is handed across, every name is put back and the old pairs are
//                          connected again.
//
// A dial ends when no player has been near either gate for PortalHeimSG1Plugin.DialIdleSeconds, or after
// PortalHeimSG1Plugin.DialMaxSeconds whatever happens. Gates left mid-dial are repaired once after startup.
internal static class GateServer
{
    private class Dial
    {
        public ZDOID A, B;
        public float Start;                                   // Time.time
        public float LastNear;
        // Gates that were connected to a gate of this pair when the dial began. Their names are
        // removed too, so nothing is left pointing at a gate holding a tag it does not own.
        public List<ZDOID> Parked = new();

        public bool Has(ZDOID id) => A == id || B == id || Parked.Contains(id);
    }

    // Leftovers, so a gate left mid-dial can always be put back:
    //   sg1_orig     the gate's own name. Present exactly while the gate is holding a "~sg1" name.
    //   sg1_partner  who it was connected to, or "" if it was not connected at all.
    private static readonly int KeyOriginalName = StringExtensionMethods.GetStableHashCode("sg1_orig");
    private static readonly int KeyOldPartner = StringExtensionMethods.GetStableHashCode("sg1_partner");

    private static readonly List<Dial> Dials = new();

    private const float StartDelaySeconds = 5f;

    private static float _nextTick;
    private static float _serverUpSince = -1f;
    private static bool _repaired;
    private static int _counter;
    private static int _lastSignature;
    private static bool _sentList;

    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    public static void Tick()
    {
        // Losing server status clears all state. The next time this runs as server, it waits again
        // and repairs again. Gates dropped from Dials here keep their stored names until that
        // repair.
        if (!IsServer || ZDOMan.instance == null || Game.instance == null)
        {
            _serverUpSince = -1f;
            _repaired = false;
            _sentList = false;
            Dials.Clear();
            return;
        }

        if (Time.time < _nextTick)
            return;
        // This runs at most once a second.
        _nextTick = Time.time + 1f;

        if (_serverUpSince < 0f)
            _serverUpSince = Time.time;

        // Wait a few seconds after the server comes up before doing anything.
        if (Time.time - _serverUpSince < StartDelaySeconds)
            return;

        StorageSync.Tick();

        // Done once, a few ticks in.
        if (!_repaired)
        {
            _repaired = true;
            RepairLeftovers();
        }

        var gates = Snapshot();

        int signature = Signature(gates);
        if (!_sentList || signature != _lastSignature)
        {
            _sentList = true;
            _lastSignature = signature;
            GateNet.BroadcastGates();
        }

        if (Dials.Count == 0)
            return;

        var players = PlayerPositions();
        bool closedAny = false;

        // The loop runs backwards so RemoveAt(i) does not skip the next dial.
        for (int i = Dials.Count - 1; i >= 0; i--)
        {
            Dial dial = Dials[i];

            ZDO a = ZDOMan.instance.GetZDO(dial.A);
            ZDO b = ZDOMan.instance.GetZDO(dial.B);

            // A missing gate closes the dial at once. Close() still restores whichever gates are
            // left.
            bool gone = a == null || b == null;

            if (!gone && AnyoneNear(players, a.GetPosition(), b.GetPosition()))
                dial.LastNear = Time.time;

            // Both tests use strict >, so a dial lasting exactly the limit stays open for another
            // tick.
            bool idle = Time.time - dial.LastNear > PortalHeimSG1Plugin.DialIdleSeconds.Value;
            bool tooLong = Time.time - dial.Start > PortalHeimSG1Plugin.DialMaxSeconds.Value;

            if (gone || idle || tooLong)
            {
                Close(dial);
                Dials.RemoveAt(i);
                closedAny = true;
            }
        }

        // Let the game link the portals again by their restored names.
        if (closedAny)
        {
            // ConnectPortals runs once after all closes, not once per dial.
            Game.instance.ConnectPortals();
            GateNet.BroadcastGates();
        }
    }

    // Puts back every gate still holding a stored name that belongs to no open dial,
    // for example after a restart in the middle of a dial.
    private static void RepairLeftovers()
    {
        var orphans = new List<ZDO>();

        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            if (HasStoredName(zdo) && !IsInDial(zdo.m_uid))
                orphans.Add(zdo);

        RestoreAll(orphans);

        if (orphans.Count > 0)
        {
            PortalHeimSG1Plugin.Log.LogInfo($"Put the names back on {orphans.Count} gate(s) left mid-dial.");
            Game.instance.ConnectPortals();
        }
    }

    private static bool IsInDial(ZDOID id) => Dials.Exists(d => d.Has(id));

    private static bool HasStoredName(ZDO zdo) =>
        zdo.GetString(KeyOriginalName, "").Length > 0;

    // A gate's own name, whether or not we are holding it.
    public static string NameOf(ZDO zdo)
    {
        string stored = zdo.GetString(KeyOriginalName, "");
        // Substring(2) strips the "o:" that Begin() puts in front.
        return stored.Length > 0 ? stored.Substring(2) : zdo.GetString(ZDOVars.s_tag, "");
    }

    public static GateState StateOf(ZDO zdo)
    {
        // A stored name outranks a connection. A parked gate has a stored name but no connection,
        // so it reports Dialing and cannot be dialed, renamed or parked again.
        if (HasStoredName(zdo))
            return GateState.Dialing;
        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
            return GateState.Linked;
        return GateState.Idle;
    }

    public static ZDOID PartnerOf(ZDO zdo) =>
        zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

    // ---- dialing ---------------------------------------------------------

    // Returns null on success, or the chat line to show the player.
    public static string TryDial(long sender, ZDOID srcId, ZDOID dstId)
    {
        if (!PortalHeimSG1Plugin.DialingEnabled.Value)
            return "Dialing is switched off on this server.";
        if (srcId == dstId)
            return "That is this gate.";

        ZDO a = ZDOMan.instance.GetZDO(srcId);
        ZDO b = ZDOMan.instance.GetZDO(dstId);

        if (a == null || b == null || !IsPortal(a) || !IsPortal(b))
            return "That gate is gone.";

        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            return "Portals are blocked in this world.";

        // The range check is skipped when no position is known for the sender.
        if (TryGetPlayerPosition(sender, out var playerPos))
        {
            float range = PortalHeimSG1Plugin.DialRange.Value;
            if (Vector3.Distance(playerPos, a.GetPosition()) > range)
                return "You are too far from the gate.";
        }

        var stateA = StateOf(a);
        var stateB = StateOf(b);

        bool allowLinked = PortalHeimSG1Plugin.AllowDialingLinkedGates.Value;

        // Dialing is checked first, so the setting below can never let a gate into a second dial.
        if (stateA == GateState.Dialing) return "This gate is already connected.";
        if (stateB == GateState.Dialing) return "That gate is busy.";
        if (!allowLinked && stateA == GateState.Linked) return "This gate is already connected.";
        if (!allowLinked && stateB == GateState.Linked) return "That gate is busy.";

        ZDOID oldA = stateA == GateState.Linked ? PartnerOf(a) : ZDOID.None;
        ZDOID oldB = stateB == GateState.Linked ? PartnerOf(b) : ZDOID.None;

        // The gates are already linked to each other, so there is nothing to dial.
        if (oldA == dstId || oldB == srcId)
            return "These two gates are already connected.";

        var dial = new Dial
        {
            A = srcId,
            B = dstId,
            Start = Time.time,
            LastNear = Time.time
        };

        // Both gates get the same one-off tag, so they only match each other.
        string tag = "~sg1:" + (++_counter) + ":" + Random.Range(1000, 9999);

        // Begin() records oldA before Park() severs it, so the old link can be rebuilt.
        Begin(a, tag, oldA);
        Begin(b, tag, oldB);

        Park(dial, oldA, srcId);
        Park(dial, oldB, dstId);

        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        ZDOMan.instance.ForceSendZDO(a.m_uid);
        ZDOMan.instance.ForceSendZDO(b.m_uid);

        // The source sets its own storage aside and shows the destination's while the dial is open.
        StorageSync.Stash(a, b);

        Dials.Add(dial);

        PortalHeimSG1Plugin.Log.LogInfo($"Dialed '{NameOf(a)}' -> '{NameOf(b)}'.");
        GateNet.BroadcastGates();
        return null;
    }

    public static string TryRename(ZDOID gateId, string name, bool pair)
    {
        if (!PortalHeimSG1Plugin.DialingEnabled.Value)
            return "Dialing is switched off on this server.";

        name = (name ?? "").Trim();
        // The name is trimmed first, then cut to 24 characters.
        if (name.Length > 24)
            name = name.Substring(0, 24);

        ZDO zdo = ZDOMan.instance.GetZDO(gateId);
        if (zdo == null || !IsPortal(zdo))
            return "That gate is gone.";

        // IsInDial catches gates of open dials. StateOf also catches gates holding a stored name
        // that belong to no dial.
        if (IsInDial(gateId) || StateOf(zdo) == GateState.Dialing)
            return "Hang up first: a gate can't be renamed while it is dialed.";

        var gates = new List<ZDO> { zdo };
        // A pair is renamed only when it is linked. Otherwise only this gate is renamed.
        if (pair && StateOf(zdo) == GateState.Linked)
        {
            ZDO partner = ZDOMan.instance.GetZDO(PartnerOf(zdo));
            if (partner != null && IsPortal(partner))
                gates.Add(partner);
        }

        foreach (ZDO gate in gates)
        {
            gate.SetOwner(ZDOMan.GetSessionID());
            gate.Set(ZDOVars.s_tag, name);
            ZDOMan.instance.ForceSendZDO(gate.m_uid);
        }

        // ConnectPortals lets the game match gates by their new names.
        Game.instance.ConnectPortals();
        PortalHeimSG1Plugin.Log.LogInfo($"Renamed {gates.Count} gate(s) to '{name}'.");
        GateNet.BroadcastGates();
        return null;
    }

    public static string TryStyle(ZDOID gateId, string color, string runes, string icon, bool pair)
    {
        if (!PortalHeimSG1Plugin.DialingEnabled.Value)
            return "Dialing is switched off on this server.";

        ZDO zdo = ZDOMan.instance.GetZDO(gateId);
        if (zdo == null || !IsPortal(zdo))
            return "That gate is gone.";

        color = (color ?? "").Trim();
        // A color that does not parse is cleared rather than refused.
        if (color.Length > 0 && !GateStyle.TryParse(color, out Color _))
            color = "";

        runes = GateStyle.Clean(runes);

        icon = (icon ?? "").Trim();
        // An icon over 48 characters is dropped whole, not cut short.
        if (icon.Length > 48)
            icon = "";

        var gates = new List<ZDO> { zdo };
        if (pair && StateOf(zdo) == GateState.Linked)
        {
            ZDO partner = ZDOMan.instance.GetZDO(PartnerOf(zdo));
            if (partner != null && IsPortal(partner))
                gates.Add(partner);
        }

        foreach (ZDO gate in gates)
        {
            gate.SetOwner(ZDOMan.GetSessionID());
            gate.Set(GateStyle.KeyColor, color);
            gate.Set(GateStyle.KeyRunes, runes);
            gate.Set(GateStyle.KeyIcon, icon);
            ZDOMan.instance.ForceSendZDO(gate.m_uid);
        }

        GateNet.BroadcastGates();
        return null;
    }

    public static string TryHangUp(ZDOID gateId)
    {
        // Any gate of the dial, including a parked one, hangs the whole dial up.
        var dial = Dials.Find(d => d.Has(gateId));
        if (dial == null)
            return "This gate isn't dialed.";

        Close(dial);
        Dials.Remove(dial);
        Game.instance.ConnectPortals();
        GateNet.BroadcastGates();
        return null;
    }

    private static void Begin(ZDO zdo, string sessionTag, ZDOID oldPartner)
    {
        zdo.SetOwner(ZDOMan.GetSessionID());
        // The "o:" prefix keeps the stored value non-empty even when the gate has no name, so
        // HasStoredName still sees it. A gate named "" is stored as "o:" and gets "" back through
        // Substring(2).
        zdo.Set(KeyOriginalName, "o:" + zdo.GetString(ZDOVars.s_tag, ""));
        zdo.Set(KeyOldPartner, oldPartner == ZDOID.None ? "" : GateClient.Key(oldPartner));
        zdo.Set(ZDOVars.s_tag, sessionTag);
    }

    // Takes the gate a dialed gate was connected to out of the way for the length of the dial.
    private static void Park(Dial dial, ZDOID partnerId, ZDOID pairedWith)
    {
        if (partnerId == ZDOID.None)
            return;

        ZDO zdo = ZDOMan.instance.GetZDO(partnerId);
        if (zdo == null)
            return;

        // Already held by a dial of its own.
        if (StateOf(zdo) == GateState.Dialing)
            return;

        // The parked gate records the dialed gate as its old partner, so closing the dial
        // reconnects the two.
        Begin(zdo, $"~sg1park:{++_counter}:{Random.Range(1000, 9999)}", pairedWith);

        // Sever it from the gate it was hanging off.
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);

        dial.Parked.Add(partnerId);
    }

    // ---- teardown, for every path out of a dial --------------------------

    private static void Close(Dial dial)
    {
        var all = new List<ZDO>();

        ZDO a = ZDOMan.instance.GetZDO(dial.A);
        ZDO b = ZDOMan.instance.GetZDO(dial.B);
        if (a != null) all.Add(a);
        if (b != null) all.Add(b);

        foreach (ZDOID id in dial.Parked)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null)
                all.Add(zdo);
        }

        // Hand the storage across before Restore() puts each stash back.
        if (a != null && b != null)
            StorageSync.Finish(a, b);

        RestoreAll(all);
    }

    // Reads every gate's old partner before Restore() clears it, gives every gate back its
    // own name, and then connects the old pairs again.
    private static void RestoreAll(List<ZDO> gates)
    {
        // Restore() blanks sg1_partner, so every old partner must be read before any gate is
        // restored.
        var oldPartners = new List<KeyValuePair<ZDO, ZDOID>>();

        foreach (ZDO zdo in gates)
        {
            if (GateClient.TryParse(zdo.GetString(KeyOldPartner, ""), out ZDOID partner))
                oldPartners.Add(new KeyValuePair<ZDO, ZDOID>(zdo, partner));
        }

        foreach (ZDO zdo in gates)
            Restore(zdo);

        // This runs only after every gate has its own name back, because Reconnect() needs both
        // tags to match. When both gates of an old pair list each other, the second call finds
        // them already connected and returns.
        foreach (var kv in oldPartners)
            Reconnect(kv.Key, ZDOMan.instance.GetZDO(kv.Value));
    }

    // Safe to call on a gate twice, or on a gate we never touched at all.
    private static void Restore(ZDO zdo)
    {
        // RestoreStash runs on every call, even for a gate with no stored name.
        StorageSync.RestoreStash(zdo);

        string stored = zdo.GetString(KeyOriginalName, "");
        if (stored.Length == 0)
            return;

        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(ZDOVars.s_tag, stored.Substring(2));
        zdo.Set(KeyOriginalName, "");
        zdo.Set(KeyOldPartner, "");
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    private static void Reconnect(ZDO a, ZDO b)
    {
        if (a == null || b == null)
            return;

        // Both gates must be unconnected and share a name. A gate renamed or already relinked
        // since the dial began is left alone.
        if (a.GetString(ZDOVars.s_tag, "") != b.GetString(ZDOVars.s_tag, ""))
            return;
        if (a.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
            return;
        if (b.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
            return;

        a.SetOwner(ZDOMan.GetSessionID());
        b.SetOwner(ZDOMan.GetSessionID());
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        ZDOMan.instance.ForceSendZDO(a.m_uid);
        ZDOMan.instance.ForceSendZDO(b.m_uid);
    }

    private static bool IsPortal(ZDO zdo)
    {
        foreach (ZDO other in ZDOMan.instance.GetPortalList())
            if (ReferenceEquals(other, zdo))
                return true;
        return false;
    }

    // ---- what every client is sent -------------------------------------------

    public static List<GateInfo> Snapshot()
    {
        var list = new List<GateInfo>();
        if (!IsServer || ZDOMan.instance == null)
            return list;

        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
        {
            list.Add(new GateInfo
            {
                Id = zdo.m_uid,
                Name = NameOf(zdo),
                Position = zdo.GetPosition(),
                State = StateOf(zdo),
                Partner = PartnerOf(zdo),
                Color = zdo.GetString(GateStyle.KeyColor, ""),
                Runes = zdo.GetString(GateStyle.KeyRunes, ""),
                Icon = zdo.GetString(GateStyle.KeyIcon, "")
            });
        }

        return list;
    }

    // Changes whenever anything a client cares about changes: a gate appears or goes,
    // it is renamed or restyled, starts or ends a dial, or moves.
    private static int Signature(List<GateInfo> gates)
    {
        // The per-gate hashes are summed, so gate order does not matter. int arithmetic wraps on
        // overflow by default.
        int sig = gates.Count * 7919;
        foreach (GateInfo g in gates)
        {
            int h = 17;
            h = h * 31 + g.Id.GetHashCode();
            h = h * 31 + (g.Name ?? "").GetHashCode();
            h = h * 31 + (g.Color ?? "").GetHashCode();
            h = h * 31 + (g.Runes ?? "").GetHashCode();
            h = h * 31 + (g.Icon ?? "").GetHashCode();
            h = h * 31 + (int)g.State;
            h = h * 31 + g.Partner.GetHashCode();
            // Positions are rounded to whole units and height is left out. A move of under half a
            // unit, or a change in y alone, does not change the signature.
            h = h * 31 + Mathf.RoundToInt(g.Position.x) * 73 + Mathf.RoundToInt(g.Position.z);
            sig += h;
        }
        return sig;
    }

    private static List<Vector3> PlayerPositions()
    {
        var list = new List<Vector3>();

        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            list.Add(peer.m_refPos);

        // On a single player game there are no peers at all.
        if (Player.m_localPlayer != null)
            list.Add(Player.m_localPlayer.transform.position);

        return list;
    }

    // The sender's position if they are a connected peer, otherwise the local player's.
    internal static bool TryGetPlayerPosition(long sender, out Vector3 position)
    {
        // A sender who is not a connected peer is measured from the local player when there is
        // one.
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer != null)
        {
            position = peer.m_refPos;
            return true;
        }

        if (Player.m_localPlayer != null)
        {
            position = Player.m_localPlayer.transform.position;
            return true;
        }

        position = Vector3.zero;
        return false;
    }

    private static bool AnyoneNear(List<Vector3> positions, Vector3 a, Vector3 b)
    {
        float range = PortalHeimSG1Plugin.DialKeepOpenRange.Value;
        foreach (Vector3 p in positions)
        {
            // A player exactly at the range still counts as near.
            if (Vector3.Distance(p, a) <= range || Vector3.Distance(p, b) <= range)
                return true;
        }
        return false;
    }
}
