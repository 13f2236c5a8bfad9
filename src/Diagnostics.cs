/*
 * Counts failures and builds a one-line status: version, how many portals have a GateRing, the
 * water, sound and tunnel states, and the last error. ReportSoon runs Report after a 12 s delay
 * when started as a coroutine. The summary is always logged, and also shown at the top left of the
 * HUD when ShowStatus is on or any failure was recorded.
 */
using System.Collections;
using UnityEngine;

namespace PortalHeimSG1;

internal static class Diagnostics
{
    public static int Attached;
    public static int Failures;
    public static string LastError;

    public static void RecordFailure(string what, System.Exception e)
    {
        Failures++;
        string message = e?.Message ?? "";
        // A null exception gives an empty message; a 100-character message keeps its first 70
        // characters plus "...".
        LastError = what + ": " + (message.Length > 70 ? message.Substring(0, 70) + "..." : message);
    }

    public static IEnumerator ReportSoon()
    {
        yield return new WaitForSeconds(12f);
        Report();
    }

    public static void Report()
    {
        int total = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None).Length;
        int gates = Object.FindObjectsByType<GateRing>(FindObjectsSortMode.None).Length;
        // Water off wins over failed, and failed wins over ready; anything else reads as still
        // loading.
        string water = PortalHeimSG1Plugin.Interior.Value != InteriorMode.Water ? "water off"
            : WaterSurface.Failed ? "water FAILED"
            : WaterSurface.Ready ? "water ready" : "water loading";
        string travel = PortalHeimSG1Plugin.Travel.Value == TravelMode.Tunnel
            ? ", tunnel " + TunnelSurface.Status : "";
        string summary = $"{PortalHeimSG1Plugin.Name} {PortalHeimSG1Plugin.Version}: {gates} of {total} portals are gates, {water}, {GateSounds.Summary}{travel}";
        // A recorded error replaces the no-gates hint, which only appears when portals exist, none
        // are gates and reskinning is on.
        if (Failures > 0) summary += " | ERROR: " + LastError;
        else if (total > 0 && gates == 0 && PortalHeimSG1Plugin.Reskin.Value)
            summary += " | no gates attached, see BepInEx log";
        PortalHeimSG1Plugin.Log.LogInfo(summary);

        bool show = PortalHeimSG1Plugin.ShowStatus.Value || Failures > 0;
        if (show && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, summary, 0, null, false, true);
        }
    }
}
