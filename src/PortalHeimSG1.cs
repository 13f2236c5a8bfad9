/*
 * A plugin for BepInEx that turns the game's portals into ring gates. Awake binds every setting
 * and upgrades old config files. It then loads sounds and surfaces when there is a screen to draw
 * on, and applies the Harmony patch classes in this file one at a time. Every frame, Update ticks
 * the server-side gate logic, and on machines that render it also ticks the client systems and the
 * preview key. The patches register and reskin each portal as it wakes, tell its ring when a
 * teleport starts, report status after spawning and hook the loading screen once the HUD exists.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PortalHeimSG1;

/// <summary>
/// Plugin entry point: binds the settings, loads the gate sounds and surfaces,
/// and applies the patches that turn portals into gates.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class PortalHeimSG1Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony instance id, so UnpatchSelf in
    /// OnDestroy removes only the patches made under this id.
    /// </summary>
    public const string Guid = "syvatra.PortalHeimSG1";
    public const string Name = "PortalHeim SG1";
    public const string Version = "0.11.0";

    /// <summary>
    /// Set first in Awake; the patch classes log through it, and they are applied only at the end
    /// of Awake, so it is never null when they run.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Lets the static patch classes start coroutines, since they have no MonoBehaviour of their
    /// own.
    /// </summary>
    internal static PortalHeimSG1Plugin Instance;
    /// <summary>A dedicated server (or -batchmode): no rendering, register gates only.</summary>
    internal static bool Headless;
    /// <summary>When the player last finished a teleport.</summary>
    internal static float ArrivedAt = -1000f;
    /// <summary>
    /// The teleporting state seen on the previous frame; TrackArrival compares it with the current
    /// one to catch the frame a teleport ends.
    /// </summary>
    static bool _wasTeleporting;

    /// <summary>
    /// Every entry below is null until Awake binds it, and the patches applied at the end of Awake
    /// read them through .Value, so binding has to come first.
    /// </summary>
    internal static ConfigEntry<bool> Reskin;
    internal static ConfigEntry<bool> StonePortalStyle;
    internal static ConfigEntry<Color> ChevruneColor;
    internal static ConfigEntry<float> LockSeconds;
    internal static ConfigEntry<float> DormantGlow;
    internal static ConfigEntry<bool> Ramps;
    internal static ConfigEntry<bool> BackRamp;
    internal static ConfigEntry<float> RampDepth;
    internal static ConfigEntry<float> RampSlope;
    internal static ConfigEntry<bool> ComboEnabled;
    internal static ConfigEntry<bool> SortByDistance;
    internal static ConfigEntry<bool> StorageEnabled;
    internal static ConfigEntry<HatchStyles> HatchStyle;
    internal static ConfigEntry<int> StorageColumns;
    internal static ConfigEntry<int> StorageRows;
    internal static ConfigEntry<float> ComboBenchDistance;
    internal static ConfigEntry<bool> SinkRing;
    internal static ConfigEntry<ShadingMode> Shading;
    internal static ConfigEntry<InteriorMode> Interior;
    internal static ConfigEntry<TravelMode> Travel;
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<bool> UseBundledSounds;
    internal static ConfigEntry<bool> ChevruneThuds;
    internal static ConfigEntry<bool> OpeningSound;
    internal static ConfigEntry<IncomingSounds> IncomingGate;
    internal static ConfigEntry<bool> TravelSounds;
    internal static ConfigEntry<float> TravelMusicVolume;
    internal static ConfigEntry<float> TravelEffectVolume;
    internal static ConfigEntry<bool> ShowStatus;
    internal static ConfigEntry<bool> AllowAllItems;
    internal static ConfigEntry<float> ActivationRange;
    internal static ConfigEntry<bool> CartsFollow;
    internal static ConfigEntry<float> CartExitDistance;
    internal static ConfigEntry<bool> DialingEnabled;
    internal static ConfigEntry<bool> AllowDialingLinkedGates;
    internal static ConfigEntry<bool> OnlyVisited;
    internal static ConfigEntry<Vector2> DialWindowPos;
    internal static ConfigEntry<bool> GatePins;
    internal static ConfigEntry<bool> GateIconOnMap;
    internal static ConfigEntry<Minimap.PinType> PinIcon;
    internal static ConfigEntry<float> DialIdleSeconds;
    internal static ConfigEntry<float> DialMaxSeconds;
    internal static ConfigEntry<float> DialRange;
    internal static ConfigEntry<float> DialKeepOpenRange;
    internal static ConfigEntry<KeyboardShortcut> PreviewKey;

    /// <summary>
    /// Kept so OnDestroy can undo exactly the patches this instance made.
    /// </summary>
    Harmony _harmony;

    void Awake()
    {
        Log = Logger;
        Instance = this;
        // Read in the portal Awake postfix, so a change reaches only portals that wake after it;
        // portals already built keep their current look.
        Reskin = Config.Bind("Look", "Reskin", true,
            "Turn every portal into a ring gate with runes and chevrunes. Takes effect for portals loaded after this is changed (restart the game to be sure). Set to false to leave portals as they are.");
        ChevruneColor = Config.Bind("Look", "ChevruneColor", new Color(1f, 0.45f, 0.1f, 1f),
            "The glow colour of a locked chevrune.");
        LockSeconds = Config.Bind("Look", "SecondsPerChevrune", 0.5f,
            new ConfigDescription("Seconds between each Chevrune lighting up when a gate connects (nine in all).",
                new AcceptableValueRange<float>(0.1f, 4f)));
        Ramps = Config.Bind("Look", "Ramps", true,
            "Add a gentle ramp up to the portal's base on the front (the side you step out of), so anyone can walk in, even when overencumbered. Takes effect for portals loaded after this is changed.");
        RampDepth = Config.Bind("Look", "RampDepth", 1.5f,
            new ConfigDescription("How far below the portal's base the ramp starts, in meters. Deeper means it also runs further out, at the same gentle angle, so it meets the ground even where the ground falls away in front of the portal and there's no step up onto it. Takes effect for portals loaded after this is changed.",
                new AcceptableValueRange<float>(0.4f, 3f)));
        // Since the slope is height per metre along, a RampDepth of 1.5 at slope 1.0 runs about
        // 1.5 m out, and at 0.5 about 3 m; at the 0.15 minimum it would be 10 m.
        RampSlope = Config.Bind("Look", "RampSlope", 1f,
            new ConfigDescription("How steep the ramp is: height gained for each metre along. 1.0 is 45 degrees (the default) and 0.7 is about 35. A steeper ramp is much shorter for the same RampDepth. If your character slips on it, lower this. Takes effect for portals loaded after this is changed (restart the game).",
                new AcceptableValueRange<float>(0.15f, 1.2f)));
        BackRamp = Config.Bind("Look", "BackRamp", false,
            "Also add a ramp on the back of the portal. Off by default. Takes effect for portals loaded after this is changed.");
        SinkRing = Config.Bind("Look", "SinkRing", false,
            "Sit the ring low so the bottom of the opening is level with the ground (the lower part of the outer ring is buried), instead of having a stone lip to step over. Takes effect for portals loaded after this is changed.");

        // One-off upgrade: move old settings to the new defaults, once.
        var layout = Config.Bind("Look", "LayoutVersion", 0, "Internal: used to move old settings to new defaults. Leave it alone.");
        // A new config file also reads 0 here, so it runs both upgrades too; that does no harm,
        // because each writes the value the setting already has by default.
        if (layout.Value < 1)
        {
            // The ring used to sit on the ground; that is now an option, off by default.
            SinkRing.Value = false;
        }
        // A file already at version 1 skips the SinkRing reset, keeping the player's choice, but
        // still has its ramp values reset.
        if (layout.Value < 2)
        {
            // The ramps now use the portal's own height and gentle slope.
            RampDepth.Value = 1.5f;
            RampSlope.Value = 1f;
        }
        // Storing 2 makes later launches skip both blocks, so edits the player makes after the
        // upgrade are left alone.
        layout.Value = 2;
        DormantGlow = Config.Bind("Look", "DormantGlow", 0.3f,
            new ConfigDescription("How brightly a connected gate's Chevrunes glow while nobody is near it (0 = dark, 1 = fully lit). They light up fully, one at a time, when someone walks up.",
                new AcceptableValueRange<float>(0f, 1f)));
        Interior = Config.Bind("Look", "Interior", InteriorMode.Water,
            "What fills an open gate: Water (a rippling pool) or Vanilla (the portal's own swirl). Takes effect for portals loaded after this is changed.");
        Travel = Config.Bind("Look", "TravelScreen", TravelMode.Tunnel,
            "The graphic shown on the loading screen during a long portal trip: Tunnel (an endless swirling tunnel filling the screen), Gate (a miniature gate with a turning rune ring and rippling water) or Vanilla (the game's own spinner). Takes effect next time you load a world.");
        Shading = Config.Bind("Look", "Shading", ShadingMode.PortalShader,
            "How the stone is shaded. PortalShader reuses the portal's own shader. If the ring looks wrong or is missing, try Standard. Takes effect on next game start.");

        StorageEnabled = Config.Bind("Storage", "Enabled", true,
            "Every portal has a built-in chest: Shift+E on the gate (or the button in its dial window) opens it, and a hatch in front of the gate lifts. Needs this mod on the server too. Takes effect for portals loaded after this is changed.");
        HatchStyle = Config.Bind("Storage", "HatchStyle", HatchStyles.GullWing,
            "How the hatch in front of a gate opens: GullWing (two lids hinged down the middle, the outer edges lift, like a DeLorean) or CellarDoors (hinged at the outer edges, the middle lifts). Takes effect for portals loaded after this is changed.");
        // With Columns and Rows each limited to 1 to 8, a chest holds 1 to 64 slots; the defaults
        // give 6 × 4 = 24.
        StorageColumns = Config.Bind("Storage", "Columns", 6,
            new ConfigDescription("Width of a gate's storage, in slots.", new AcceptableValueRange<int>(1, 8)));
        StorageRows = Config.Bind("Storage", "Rows", 4,
            new ConfigDescription("Height of a gate's storage, in slots.", new AcceptableValueRange<int>(1, 8)));
        SortByDistance = Config.Bind("Dialing", "SortByDistance", false,
            "Sort the dial list nearest first instead of A to Z (favorites and recently dialed gates still come first). Also the button in the dial window.");
        StonePortalStyle = Config.Bind("Look", "StonePortalStyle", true,
            "Give the game's Stone Portal its own look: thicker, darker stone with chunkier runes, and chevrunes that lock from the top down. Takes effect for portals loaded after this is changed.");
        ComboEnabled = Config.Bind("Portals", "PortalAndWorkbench", true,
            "Add a 'Portal and Workbench' piece to the hammer's build list: a portal with a normal workbench built beside it (cost of both). Needs this mod on the server too. Takes effect when the game starts.");
        ComboBenchDistance = Config.Bind("Portals", "WorkbenchDistance", 3.6f,
            new ConfigDescription("How far to the side of the portal the combined piece puts its workbench, in metres.",
                new AcceptableValueRange<float>(2.5f, 8f)));
        AllowAllItems = Config.Bind("Portals", "AllowAllItems", true,
            "Let players carry anything through a portal, including ore, metal and other items the game normally keeps out. Takes effect for portals loaded after this is changed. Each player's own setting applies to them.");
        // Copied into each portal's m_activationRange in the Awake postfix, which overwrites the
        // portal's own value of 5.
        ActivationRange = Config.Bind("Portals", "ActivationRange", 3f,
            new ConfigDescription("How close (in meters) you have to be before a portal wakes up: the ring starts its start-up sequence, the water fills in and the portal can be used. The game's own portals use 5. Takes effect for portals loaded after this is changed.",
                new AcceptableValueRange<float>(1f, 10f)));
        CartsFollow = Config.Bind("Portals", "CartsFollow", true,
            "Someone pulling a cart can walk through a portal and the cart comes with them, ready to keep pulling. Needs the mod on the server too.");
        CartExitDistance = Config.Bind("Portals", "CartExitDistance", 5.5f,
            new ConfigDescription("How much further from the gate, in metres, you come out when you're pulling a cart, so the cart behind you isn't inside the gate.",
                new AcceptableValueRange<float>(0f, 15f)));
        DialingEnabled = Config.Bind("Dialing", "Enabled", true,
            "Let players dial any gate they know, instead of only gates that share a name. Needs this mod on the server too (a dedicated server, or the host's own game); without it, gates behave as in vanilla. Switch off on the server to turn dialing off for everyone.");
        AllowDialingLinkedGates = Config.Bind("Dialing", "AllowDialingLinkedGates", true,
            "Gates paired the old way (two sharing a name) can be dialed from, or dialed to, too. The gate they were paired with is set aside until the dial closes, and then the original pair is put back. Set to false to leave paired gates alone. (Server setting for what's allowed.)");
        OnlyVisited = Config.Bind("Dialing", "OnlyShowVisitedGates", true,
            "Only list (and put on the map) gates you have been near, or built yourself. Set to false to see every gate in the world.");
        DialWindowPos = Config.Bind("Dialing", "DialWindowPosition", new Vector2(-1f, -1f),
            "Where the dial window sits (top-left corner, in pixels). Drag the window by any empty part to move it; -1 means centred.");
        GatePins = Config.Bind("Dialing", "ShowGatePins", true,
            "Show gates on the map. Shift+click a gate's pin while standing at an idle gate to dial it.");
        GateIconOnMap = Config.Bind("Dialing", "GateIconOnMap", true,
            "Mark gates on the map with this mod's own little gate (the powered-off gate sunk in the ground with its ramp, flat like the game's own pins). Set to false to use a built-in map icon instead.");
        PinIcon = Config.Bind("Dialing", "PinIcon", Minimap.PinType.Icon4,
            "Which of the map's built-in pin icons marks a gate when GateIconOnMap is off (it also decides which map icon filter hides the gate pins).");
        DialIdleSeconds = Config.Bind("Dialing", "CloseAfterIdleSeconds", 15f,
            new ConfigDescription("A dialed gate closes this many seconds after the last player leaves both gates. (Server setting.)",
                new AcceptableValueRange<float>(3f, 300f)));
        DialMaxSeconds = Config.Bind("Dialing", "MaxOpenSeconds", 300f,
            new ConfigDescription("A dialed gate always closes after this long, even if someone is standing by it. (Server setting.)",
                new AcceptableValueRange<float>(10f, 3600f)));
        DialRange = Config.Bind("Dialing", "DialRange", 15f,
            new ConfigDescription("How close you must be to a gate to dial from it. (Server setting.)",
                new AcceptableValueRange<float>(3f, 100f)));
        DialKeepOpenRange = Config.Bind("Dialing", "KeepOpenRange", 15f,
            new ConfigDescription("A dialed gate stays open while a player is this close to either gate. (Server setting.)",
                new AcceptableValueRange<float>(3f, 100f)));
        // Checked in Update with IsDown, so it fires once on the frame the key goes down, not
        // while it is held.
        PreviewKey = Config.Bind("Diagnostics", "PreviewKey", new KeyboardShortcut(KeyCode.F8),
            "Stand near a gate and press this to replay the opening sequence (Chevrunes locking, the water, and all the sounds) without having to disconnect and reconnect the portal.");
        ShowStatus = Config.Bind("Diagnostics", "ShowStatusMessage", false,
            "Show a one-line status message a few seconds after you spawn (how many portals are gates, whether the water and sounds loaded, any error). Handy while testing; turn off once everything works.");

        TravelSounds = Config.Bind("Sound", "TravelSounds", true,
            "Play bass music while you're travelling through a portal (on the loading screen).");
        TravelMusicVolume = Config.Bind("Sound", "TravelMusicVolume", 0.75f,
            new ConfigDescription("Volume of the travel music.", new AcceptableValueRange<float>(0f, 1f)));
        TravelEffectVolume = Config.Bind("Sound", "TravelEffectVolume", 0.5f,
            new ConfigDescription("Volume of the optional second sound (a 'travelfx' clip you add) layered under the travel music. Nothing ships for it.", new AcceptableValueRange<float>(0f, 1f)));
        ChevruneThuds = Config.Bind("Sound", "ChevruneThuds", true,
            "Play the chevrune thud once, as a gate opens (on both the gate you dial from and the one that receives you).");
        OpeningSound = Config.Bind("Sound", "OpeningSound", true,
            "Play the gate-opening rumble and splash when the start-up sequence finishes. (What an incoming gate does is set by IncomingGate.)");
        IncomingGate = Config.Bind("Sound", "IncomingGate", IncomingSounds.Burst,
            "What an incoming gate sounds like (one that's opening but isn't the gate you're standing at, including the gate you arrive at, for 15 seconds). Burst = one chevrune thud together with the opening sound, as it opens. Silent = no chevrune or opening sounds. Normal = the whole sequence, like the gate you start from. The gate you start from always plays everything.");
        UseBundledSounds = Config.Bind("Sound", "UseBundledSounds", true,
            "Play the sounds that come with the mod. Turn off for silence (or to use only your own clips). Takes effect on next game start.");
        Volume = Config.Bind("Sound", "Volume", 1f,
            new ConfigDescription("Volume of the gate sounds you provide (also follows the game's sound-effects volume).",
                new AcceptableValueRange<float>(0f, 1f)));

        // A dedicated server can't host this UI: skip everything visual and
        // just register gates, so dialing tracks who is where.
        Headless = Application.isBatchMode;
        // A headless process loads no sounds, water or tunnel, but still applies the patches; the
        // portal postfix, OnGUI and Update each check Headless so they never use these assets.
        if (!Headless)
        {
            // Info.Location is the plugin's own DLL path, so the sounds folder is looked for
            // beside it; the load runs as a coroutine owned by this plugin object.
            StartCoroutine(GateSounds.LoadAll(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "sounds")));
            // The miniature gate's water, for the interior and for the travel
            // screen in Gate mode.
            if (Interior.Value == InteriorMode.Water || Travel.Value == TravelMode.Gate)
            {
                // These settings are read only once here, so switching Interior to Water or Travel
                // to Gate later does not build the surface until the next start.
                StartCoroutine(WaterSurface.Build());
            }
            // The tunnel is only needed for the travel screen in Tunnel mode.
            if (Travel.Value == TravelMode.Tunnel)
            {
                // Gate and Vanilla travel modes skip this, so nothing for the tunnel is prepared
                // unless the tunnel is shown.
                TunnelSurface.Start();
            }
        }

        // Patching comes last because the postfixes read the settings and Headless, which are set
        // only above.
        _harmony = new Harmony(Guid);
        // Goes through SafePatch instead of PatchAll on the whole assembly, so a patch class that
        // fails is logged and skipped while the rest still apply.
        SafePatch.All(_harmony, typeof(PortalHeimSG1Plugin).Assembly, Log);
        Log.LogInfo($"{Name} {Version} loaded. Sound files go in {GateSounds.Folder}");

    }

    /// <summary>
    /// Detects the falling edge of IsTeleporting: if the last frame was teleporting and this one is
    /// not, ArrivedAt takes the current time. A missing local player counts as not teleporting, so
    /// if the player goes away mid-teleport, that frame is recorded as an arrival. Until the first
    /// trip, ArrivedAt stays at -1000, so the time since arrival starts out very large.
    /// </summary>
    internal static void TrackArrival()
    {
        bool now = Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
        if (_wasTeleporting && !now)
        {
            ArrivedAt = Time.time;
        }
        _wasTeleporting = now;
    }

    /// <summary>
    /// Unity may call OnGUI several times per frame, once for each GUI event. The three parts draw
    /// in this order, so later ones sit on top.
    /// </summary>
    void OnGUI()
    {
        if (Headless) return;
        DialMenu.Draw();
        StyleWindow.Draw();
        DialMap.DrawHint();
    }

    // These run on the logged-out title screen too (not only in game), so gates on
    // a dedicated server get sorted out there, before anyone has joined.
    void Update()
    {
        // Runs before the Headless check, so it is the only tick that also runs on a dedicated
        // server.
        GateServer.Tick();
        if (Headless) return;
        GateClient.Tick();
        // Called every frame, so ArrivedAt is off by at most one frame from when the teleport
        // really ends.
        TrackArrival();
        CartFollow.Tick();
        DialMap.Tick();
        WaterSurface.Tick();
        TunnelSurface.Pump();
        if (PreviewKey.Value.IsDown() && Player.m_localPlayer != null)
        {
            // Returning here only skips the preview, because the preview block is the last step;
            // it stops F8 typed into chat, the console or a text box from replaying a gate.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || TextInput.IsVisible()) return;
            GateRing nearest = null;
            // Starting at 30 means only rings strictly closer than 30 m count. For rings at 12 m
            // and 20 m, the 12 m one wins. FindObjectsSortMode.None leaves the order unspecified,
            // so among rings at exactly the same distance the pick is arbitrary.
            float best = 30f;
            foreach (GateRing ring in FindObjectsByType<GateRing>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(ring.transform.position, Player.m_localPlayer.transform.position);
                if (d < best) { best = d; nearest = ring; }
            }
            if (nearest != null)
            {
                nearest.Preview();
                // The distance is rounded to whole metres for the log line.
                Log.LogInfo($"Previewing the gate {best:0} m away. {GateSounds.Summary}");
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No gate within 30 m to preview.");
            }
        }
    }

    /// <summary>
    /// The null check covers the plugin being destroyed before Awake created the Harmony instance.
    /// </summary>
    void OnDestroy() => _harmony?.UnpatchSelf();

}

/// <summary>
/// SafePatch only applies classes that carry a HarmonyPatch attribute themselves, so this
/// class-level attribute is what gets the methods below applied at all.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld))]
internal static class TeleportWorldPatches
{
    [HarmonyPatch("Awake"), HarmonyPostfix]
    static void Awake_Postfix(TeleportWorld __instance)
    {
        // Registration comes before every other step and every setting check, so even headless
        // servers and portals with Reskin off are tracked for dialing.
        GateRegistry.Add(__instance);
        // Has its own try, so a storage failure still lets the item, range and reskin steps below
        // run on this portal.
        try { PortalChest.Attach(__instance); }
        catch (Exception e) { PortalHeimSG1Plugin.Log.LogError($"Couldn't add storage to a portal: {e}"); }
        // Only ever sets true; with the setting off, the portal keeps whatever its prefab had.
        if (PortalHeimSG1Plugin.AllowAllItems.Value) __instance.m_allowAllItems = true;
        // Overwritten on every portal, whatever the Reskin setting is.
        __instance.m_activationRange = PortalHeimSG1Plugin.ActivationRange.Value;
        // The steps above still apply to portals left unskinned; only the ring build is skipped.
        if (!PortalHeimSG1Plugin.Reskin.Value || PortalHeimSG1Plugin.Headless) return;
        try
        {
            GateBuilder.Attach(__instance);
        }
        catch (Exception e)
        {
            // Records the failure for the diagnostics report, then leaves the portal working
            // without a ring.
            Diagnostics.RecordFailure("portal", e);
            PortalHeimSG1Plugin.Log.LogError($"Couldn't turn a portal into a gate; leaving it as it is. {e}");
        }
    }

    // Notices when this call is what starts the player's teleport.
    [HarmonyPatch("Teleport"), HarmonyPrefix]
    static void Teleport_Prefix(Player player, out bool __state)
    {
        // Harmony hands this out value to the postfix's __state parameter, so the postfix knows
        // whether the player was already teleporting before the original ran; a null player counts
        // as not teleporting.
        __state = player != null && player.IsTeleporting();
    }

    [HarmonyPatch("Teleport"), HarmonyPostfix]
    static void Teleport_Postfix(TeleportWorld __instance, Player player, bool __state)
    {
        // Only a call that takes the player from not teleporting to teleporting goes on. If the
        // player was already teleporting, __state is true and this returns; if the call didn't
        // start a trip, IsTeleporting is still false and it returns too.
        if (__state || player == null || !player.IsTeleporting()) return;
        // Finds a GateRing on the portal or below it; portals without one, for example with Reskin
        // off or after a failed build, are skipped.
        var ring = __instance.GetComponentInChildren<GateRing>();
        if (ring != null) ring.OnTeleport();
    }
}

// Once the player has spawned, report how the gates are doing.
[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class SpawnPatch
{
    static void Postfix()
    {
        // Starts the report as a coroutine on the plugin, since this static class can't run one.
        // Each time the original runs, a new report coroutine starts.
        if (PortalHeimSG1Plugin.Instance != null) PortalHeimSG1Plugin.Instance.StartCoroutine(Diagnostics.ReportSoon());
    }
}

// When the HUD is created, hook up the travel sounds and the loading screen graphic.
[HarmonyPatch(typeof(Hud), "Awake")]
internal static class HudPatches
{
    static void Postfix(Hud __instance)
    {
        // Both steps share one try, so if TravelSound.Attach throws, TravelScreen.Build is skipped
        // for this HUD as well.
        try
        {
            TravelSound.Attach(__instance);
            TravelScreen.Build(__instance);
        }
        catch (Exception e)
        {
            Diagnostics.RecordFailure("travel screen", e);
            PortalHeimSG1Plugin.Log.LogError($"Couldn't change the teleport loading screen; leaving it as it is. {e}");
        }
    }
}

/// <summary>Applies each patch class on its own, so one that breaks doesn't take the rest down.</summary>
internal static class SafePatch
{
    /// <summary>
    /// Goes through every type in the given assembly and patches each tagged class on its own, so
    /// an exception from one class stops only that class.
    /// </summary>
    public static void All(Harmony harmony, Assembly assembly, ManualLogSource log)
    {
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // Only attributes on the class itself are checked; a class with HarmonyPatch only on
            // its methods is passed over.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
            // Only the exception's message is logged, without the stack trace.
            try { harmony.PatchAll(type); }
            catch (Exception e) { log.LogError($"Couldn't apply the patch {type.Name}; the rest are fine. {e.Message}"); }
        }
    }
}
