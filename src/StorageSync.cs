using UnityEngine;

namespace PortalHeimSG1;

// Keeps the storage of each linked or dialed pair of gates in step: whichever end
// was written last is copied to the other. While a dial is open the source gate
// sets its own storage aside and shows the destination's; it gets its own back
// when the dial ends.
internal static class StorageSync
{
    public static readonly int KeyStamp = StringExtensionMethods.GetStableHashCode("sg1_stamp");
    public static readonly int KeyBusy = StringExtensionMethods.GetStableHashCode("sg1_busy");
    private static readonly int KeyStash = StringExtensionMethods.GetStableHashCode("sg1_stash");
    private static readonly int KeyStashStamp = StringExtensionMethods.GetStableHashCode("sg1_stashstamp");
    private static readonly int KeyStashed = StringExtensionMethods.GetStableHashCode("sg1_stashed");

    private static float _next;

    // Milliseconds of network time, or 0 before the network is up.
    public static long Now()
    {
        return ZNet.instance == null ? 0 : (long)(ZNet.instance.GetTimeSeconds() * 1000d);
    }

    private static bool IsOpen(ZDO zdo) => zdo.GetInt(ZDOVars.s_inUse) == 1;

    // At most every two seconds, from GateServer.Tick().
    public static void Tick()
    {
        if (!PortalHeimSG1Plugin.StorageEnabled.Value)
            return;
        if (Time.time < _next)
            return;
        _next = Time.time + 2f;

        var seen = new System.Collections.Generic.HashSet<ZDOID>();

        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
        {
            var state = GateServer.StateOf(zdo);
            if (zdo == null || seen.Contains(zdo.m_uid))
                continue;
            if (state != GateState.Linked && state != GateState.Dialing)
                { SetIfChanged(zdo, KeyBusy, 0); continue; }

            ZDO partner = ZDOMan.instance.GetZDO(GateServer.PartnerOf(zdo));
            if (partner == null || GateServer.StateOf(partner) != state)
                { SetIfChanged(zdo, KeyBusy, 0); continue; }
            if (GateServer.PartnerOf(partner) != zdo.m_uid)
                { SetIfChanged(zdo, KeyBusy, 0); continue; }

            seen.Add(zdo.m_uid);
            seen.Add(partner.m_uid);

            SyncPair(zdo, partner);
        }
    }

    // Called once when a dial opens. The source's own items and stamp are set
    // aside, and it takes over the destination's items and stamp. Does nothing
    // if the source is already stashed.
    public static void Stash(ZDO source, ZDO destination)
    {
        if (!PortalHeimSG1Plugin.StorageEnabled.Value) return;
        if (source == null || destination == null) return;
        if (source.GetInt(KeyStashed) == 1) return;

        source.SetOwner(ZDOMan.GetSessionID());

        source.Set(KeyStash, source.GetByteArray(ZDOVars.s_items) ?? new byte[0]);
        source.Set(KeyStashStamp, source.GetLong(KeyStamp));

        source.Set(KeyStashed, 1, false);

        source.Set(ZDOVars.s_items, destination.GetByteArray(ZDOVars.s_items) ?? new byte[0]);
        source.Set(KeyStamp, destination.GetLong(KeyStamp));

        source.SetOwner(0);
        ZDOMan.instance.ForceSendZDO(source.m_uid);
    }

    // When a dial ends, copies the source's items to the destination if the
    // source was written to later.
    public static void Finish(ZDO source, ZDO destination)
    {
        if (!PortalHeimSG1Plugin.StorageEnabled.Value) return;
        if (source.GetInt(KeyStashed) != 1) return;
        if (source.GetLong(KeyStamp) <= destination.GetLong(KeyStamp)) return;

        destination.SetOwner(ZDOMan.GetSessionID());
        destination.Set(ZDOVars.s_items, source.GetByteArray(ZDOVars.s_items) ?? new byte[0]);
        destination.Set(KeyStamp, source.GetLong(KeyStamp));
        destination.SetOwner(0);
        ZDOMan.instance.ForceSendZDO(destination.m_uid);
    }

    // Puts back what Stash() set aside. A no-op for anything that is not a stashed gate.
    public static void RestoreStash(ZDO zdo)
    {
        if (zdo == null || zdo.GetInt(KeyStashed) != 1)
            return;

        zdo.SetOwner(ZDOMan.GetSessionID());

        zdo.Set(ZDOVars.s_items, zdo.GetByteArray(KeyStash) ?? new byte[0]);
        zdo.Set(KeyStamp, zdo.GetLong(KeyStashStamp));

        zdo.Set(KeyStash, new byte[0]);
        zdo.Set(KeyStashed, 0, false);

        zdo.SetOwner(0);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    private static void SetIfChanged(ZDO zdo, int key, int value)
    {
        if (zdo.GetInt(key) != value)
            zdo.Set(key, value, false);
    }

    // Each gate is marked busy while its partner is open; equal stamps are left alone.
    private static void SyncPair(ZDO a, ZDO b)
    {
        SetIfChanged(a, KeyBusy, IsOpen(b) ? 1 : 0);
        SetIfChanged(b, KeyBusy, IsOpen(a) ? 1 : 0);

        if (IsOpen(a) || IsOpen(b))
            return;

        long sa = a.GetLong(KeyStamp), sb = b.GetLong(KeyStamp);
        if (sa == sb)
            return;

        // Whichever end carries the newer stamp was written last; copy its items
        // across to the other end.
        ZDO src = sa > sb ? a : b;
        ZDO dst = sa > sb ? b : a;
        byte[] items = src.GetByteArray(ZDOVars.s_items);

        dst.SetOwner(ZDOMan.GetSessionID());
        dst.Set(ZDOVars.s_items, items ?? new byte[0]);
        dst.Set(KeyStamp, src.GetLong(KeyStamp));
        dst.SetOwner(0);

        ZDOMan.instance.ForceSendZDO(dst.m_uid);
    }
}
