using System.Collections.Generic;
using HarmonyLib;
using PortalHeimSG1.Art;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>
    /// Gates on the map: every visible gate in the world shows up as a map pin
    /// with the gate's name, and shift-clicking one dials it.
    ///
    /// The pins are added unsaved, so they never pile up in a save. They are
    /// rebuilt when the gate list changes or the map instance changes.
    /// </summary>
    internal static class DialMap
    {
        /// <summary>The gates pinned on the map, keyed by gate key.</summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins =
            new Dictionary<string, Minimap.PinData>();

        /// <summary>The Minimap instance the current pins belong to. Rebuilds
        /// clear the local list because the engine clears its own on unload.</summary>
        private static Minimap _forMap;

        /// <summary>
        /// Starts true so the first Tick that has a map builds the pins before any gate-list event
        /// has fired.
        /// </summary>
        private static bool _dirty = true;

        /// <summary>The built-in gate art as a map sprite, made once.</summary>
        private static Sprite _icon;

        // ---- Dialing from the map ------------------------------------------
        // Shift-clicking a gate pin dials it from the gate nearest you. While
        // picking, a plain click on a gate pin dials it from the picked gate.

        /// <summary>True while the player is picking which gate to dial.</summary>
        public static bool Picking => _pickFrom != null;

        /// <summary>Dial <paramref name="from"/> to whatever pin the next click
        /// lands on. The large map opens for it.</summary>
        public static void BeginPick(TeleportWorld from)
        {
            if (from == null || Minimap.instance == null) return;
            _pickFrom = from;
            // Cleared so UpdatePick waits until the map has actually been open before a closed map
            // can cancel the pick.
            _pickSawMap = false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }

        private static TeleportWorld _pickFrom;
        private static bool _pickSawMap;

        private static GUIStyle _hint;

        /// <summary>The built-in gate art as a map sprite, made once.</summary>
        private static Sprite GateIcon()
        {
            if (_icon != null) return _icon;

            Pixels pixels = MapIcon.Draw();
            var texture = new Texture2D(pixels.Width, pixels.Height, TextureFormat.RGBA32, false);
            texture.name = "SG1MapIcon";
            texture.SetPixelData(pixels.Rgba, 0, 0);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply(false, false);
            // Flagged so Unity's unused-asset sweep does not free the texture while the cached
            // sprite still points at it.
            texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            _icon = Sprite.Create(texture, new Rect(0f, 0f, pixels.Width, pixels.Height), new Vector2(0.5f, 0.5f), 100f);
            _icon.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return _icon;
        }

        // ---- Driver --------------------------------------------------------

        public static void Tick()
        {
            // Any change to the gate list, discovery, favorites or home
            // marks the pins for a rebuild.
            if (!_subscribed)
            {
                _subscribed = true;
                // The flag keeps repeated Ticks from adding a handler every frame. The handler
                // only marks the pins dirty, and the rebuild waits for a Tick that has a map.
                GateClient.GatesChanged += () => _dirty = true;
            }

            UpdatePick();

            Minimap map = Minimap.instance;

            // A reference comparison, so a map going null counts as a change too: the pins clear,
            // and the next map gets a full rebuild.
            if (map != _forMap)
            {
                // The engine clears its pin list when the map unloads. Ours
                // follow, and the next rebuild re-adds them to the new map.
                Pins.Clear();
                _forMap = map;
                _dirty = true;
            }

            // While there is no map, the dirty flag stays set, so the rebuild runs as soon as a
            // map exists.
            if (map == null || !_dirty) return;
            // Cleared before the rebuild, so a change raised while it runs still schedules another
            // one.
            _dirty = false;
            Rebuild(map);
        }

        private static bool _subscribed;

        private static void Rebuild(Minimap map)
        {
            // When any switch is off, desired stays empty and the removal loop below takes every
            // existing pin off the map.
            bool wanted = PortalHeimSG1Plugin.DialingEnabled.Value
                       && PortalHeimSG1Plugin.GatePins.Value
                       && GateClient.ServerHasMod;

            var desired = new Dictionary<string, GateInfo>();
            if (wanted)
                foreach (GateInfo g in GateClient.Gates)
                    if (GateClient.IsVisible(g.Id))
                        desired[GateClient.Key(g.Id)] = g;

            // Stale keys are collected first because removing from Pins while enumerating it would
            // throw.
            var stale = new List<string>();
            foreach (KeyValuePair<string, Minimap.PinData> kv in Pins)
                if (!desired.ContainsKey(kv.Key)) stale.Add(kv.Key);
            foreach (string key in stale)
            {
                map.RemovePin(Pins[key]);
                Pins.Remove(key);
            }

            foreach (KeyValuePair<string, GateInfo> kv in desired)
            {
                string name = DialMenu.DisplayName(kv.Value);

                // Existing pins are updated in place, so Pins keeps the same PinData objects that
                // the click lookup compares by reference.
                if (Pins.TryGetValue(kv.Key, out Minimap.PinData pin))
                {
                    // Already there: just keep it current.
                    pin.m_name = name;
                    pin.m_pos = kv.Value.Position;
                    // With the gate-icon setting off, an existing pin keeps whatever icon it
                    // already has.
                    if (PortalHeimSG1Plugin.GateIconOnMap.Value)
                        pin.m_icon = GateStyle.SpriteOf(kv.Value.Icon) ?? GateIcon();
                    continue;
                }

                Minimap.PinData added = map.AddPin(kv.Value.Position, PortalHeimSG1Plugin.PinIcon.Value,
                    name, false, false, 0L, default(Splatform.PlatformUserID));

                if (PortalHeimSG1Plugin.GateIconOnMap.Value)
                    added.m_icon = GateStyle.SpriteOf(kv.Value.Icon) ?? GateIcon();

                Pins[kv.Key] = added;
            }

            // Asks the map to redraw its pins, which also picks up the in-place name, position and
            // icon changes.
            map.m_pinUpdateRequired = true;
        }

        // ---- Click / shift-click dialing -----------------------------------

        /// <summary>
        /// Handles a click on the map. Returns true when the click was consumed
        /// by dialing, so vanilla does not also handle it.
        /// Called from a Harmony prefix on Minimap.OnMapLeftClick.
        /// </summary>
        public static bool TryDialFromClick(Minimap map)
        {
            if (!PortalHeimSG1Plugin.DialingEnabled.Value || !GateClient.ServerHasMod) return false;

            bool picking = _pickFrom != null;
            // Outside picking, only a shift-click can dial. A plain click goes to vanilla.
            if (!picking && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                return false;

            // The click has to land on a pin, not on plain map. A missed pin
            // falls through to vanilla so normal clicking keeps working.
            Vector3 world = map.ScreenToWorldPoint(ZInput.pointerPosition);
            Minimap.PinData pin = map.GetClosestPin(world, map.PinInteractRadius, true);
            if (pin == null) return false;

            // Only our own gate pins dial.
            string key = null;
            foreach (KeyValuePair<string, Minimap.PinData> kv in Pins)
                if (ReferenceEquals(kv.Value, pin)) key = kv.Key;
            if (key == null) return false;

            Player me = Player.m_localPlayer;
            if (me == null) return true; // a gate pin, but nobody to dial: still swallowed

            GateInfo target = default;
            bool found = false;
            foreach (GateInfo g in GateClient.Gates)
                if (GateClient.Key(g.Id) == key) { target = g; found = true; }

            // The picked gate wins. Otherwise the dial starts from the nearest loaded gate within
            // 8 units of the player.
            TeleportWorld from = picking ? _pickFrom : GateRegistry.Nearest(me.transform.position, 8f);
            // A pin whose gate has left the list is still consumed, so vanilla does not act on it.
            if (!found) return true;

            if (from == null)
            {
                me.Message(MessageHud.MessageType.Center, "Stand at a gate to dial from the map.");
                return true;
            }
            DialMenu.DialFrom(from, target);

            // Picking ends only after a dial goes out. The earlier returns leave both the pick and
            // the map open.
            if (picking)
            {
                _pickFrom = null;
                map.SetMapMode(Minimap.MapMode.None);
            }
            return true;
        }

        /// <summary>Drives the picking state and the map being closed without a click.</summary>
        private static void UpdatePick()
        {
            if (_pickFrom == null) return;

            Player me = Player.m_localPlayer;
            // Walked away from the gate: no point dragging the dial around.
            if (me == null || Vector3.Distance(me.transform.position, _pickFrom.transform.position) > 20f)
            {
                _pickFrom = null;
                return;
            }

            // The two states it has to tell apart: "never opened yet" and
            // "opened, and now closed again" (the player closed it without clicking).
            // Treating a just-opened map as closed would drop the pick the instant
            // after it started, before the player could click anywhere.
            if (Minimap.IsOpen()) _pickSawMap = true;
            else if (_pickSawMap) _pickFrom = null;
        }

        /// <summary>Hint shown over the map while picking, so the mode is visible.</summary>
        public static void DrawHint()
        {
            if (_pickFrom == null || !Minimap.IsOpen()) return;

            // Scales with screen height against 1080 rows. At 2160 rows s is 2; at 720 it clamps
            // to 0.8.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            // Built lazily because GUI.skin can only be read inside OnGUI.
            if (_hint == null)
                _hint = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Set on every call so a change of resolution takes effect.
            _hint.fontSize = Mathf.RoundToInt(22f * s);

            string fromName = "this gate";
            ZDOID fromId = GateRegistry.IdOf(_pickFrom);
            foreach (GateInfo g in GateClient.Gates)
                if (g.Id == fromId && !string.IsNullOrWhiteSpace(g.Name)) fromName = g.Name;

            float w = 640f * s, h = 46f * s;
            // Centred horizontally, 14 scaled units from the top. At s = 1 the box is 640 by 46.
            GUI.Box(new Rect((Screen.width - w) / 2f, 14f * s, w, h),
                $"Click a gate to dial it from {fromName}   (Esc to cancel)", _hint);
        }
    }

    /// <summary>The vanilla map's click, ahead of vanilla, so a dialing click is
    /// swallowed instead of also being handled by the map.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class MapClickPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original, so a consumed click never reaches
        /// vanilla.
        /// </summary>
        static bool Prefix(Minimap __instance) => !DialMap.TryDialFromClick(__instance);
    }
}
