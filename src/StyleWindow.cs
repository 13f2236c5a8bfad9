/*
 * Edits a gate's chevron colour, rune text and icon in an immediate-mode GUI window and sends the
 * choices through GateNet.RequestStyle when Save is pressed. Open copies the gate's current values
 * into static edit buffers and records the cursor state. Draw must then run on every GUI pass: it
 * frees the cursor, handles Esc and hands off to DrawWindow, which shows either the main editor or
 * the icon picker depending on _picking. Close restores the recorded cursor state, and two Harmony
 * postfixes force TakeInput to return false while IsOpen is true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>
    /// The window that assigns a symbol, a colour and an icon to a gate.
    ///
    /// While it is open the cursor is freed and the character takes no input; Esc closes it.
    /// </summary>
    internal static class StyleWindow
    {
        /// <summary>
        /// Passed to GUI.Window on every pass so that Unity treats each frame's call as the same
        /// window, keeping its focus and drag state.
        /// </summary>
        private const int WindowId = 1474;

        /// <summary>
        /// Clicking a swatch stores its hex form, from GateStyle.Hex, in _color, the same field the
        /// text box beside the swatches edits.
        /// </summary>
        private static readonly Color[] Swatches = new[]
        {
            new Color(1.00f, 0.55f, 0.10f),
            new Color(1.00f, 0.32f, 0.32f),
            new Color(1.00f, 0.93f, 0.35f),
            new Color(0.61f, 0.80f, 0.39f),
            new Color(0.30f, 0.82f, 0.88f),
            new Color(0.39f, 0.71f, 0.96f),
            new Color( 0.73f,  0.41f, 0.78f),
            new Color(1.00f, 1.00f, 1.00f)
        };

        /// <summary>
        /// Set only by Open; DrawMain reads its Name, State and Id.
        /// </summary>
        private static GateInfo    _gate;
        private static bool        _open;
        /// <summary>
        /// Edit buffers, loaded by Open with null turned into "". An empty value means the default,
        /// which is what the Default and No icon buttons set. Nothing reaches the gate until Save.
        /// </summary>
        private static string      _color = "";
        private static string      _runes = "";
        private static string      _icon  = "";
        private static string      _query = "";
        private static string      _message = "";
        private static bool        _picking;
        /// <summary>
        /// Reset to true on each Open; it is shown and sent only when the gate is linked.
        /// </summary>
        private static bool        _pair = true;
        private static Vector2     _scroll;
        /// <summary>
        /// Refilled by GateStyle.Search when the window opens, when the picker is entered and when
        /// the query text changes.
        /// </summary>
        private static List<(string prefab, string name)> _results = new List<(string, string)>();

        /// <summary>
        /// GUI.Window returns the dragged position, so storing it back keeps the window where the
        /// user moved it.
        /// </summary>
        private static Rect _rect;

        public static bool IsOpen => _open;

        /// <summary>
        /// Font sizes follow the screen, so the window reads at a size placed for this monitor.
        /// </summary>
        private static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);

        public static void Open(GateInfo gate)
        {
            _gate = gate;
            _open = true;
            _color = gate.Color ?? "";
            _runes = gate.Runes ?? "";
            _icon  = gate.Icon ?? "";
            _query = "";
            _message = "";
            _picking = false;
            _pair = true;
            _results = GateStyle.Search("");

            // Saved before Draw starts unlocking the cursor, so Close can put back whatever lock
            // and visibility the game had.
            _lockBefore = Cursor.lockState;
            _visibleBefore = Cursor.visible;

            float s = Scale;
            // Centres the window. At a 1920x1080 screen, s is 1 and the rect is 520x560 at (700,
            // 260); at 720 pixels high, 0.667 clamps to 0.8.
            _rect = new Rect((Screen.width - 520f * s) / 2f, (Screen.height - 560f * s) / 2f, 520f * s, 560f * s);
        }

        public static void Close()
        {
            // Guards the cursor restore so it happens once, even though both Esc and a dead or
            // missing player can call Close.
            if (!_open) return;
            _open = false;
            Cursor.lockState = _lockBefore;
            Cursor.visible = _visibleBefore;
        }

        private static CursorLockMode _lockBefore;
        private static bool _visibleBefore;

        public static void Draw()
        {
            if (!_open) return;

            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { Close(); return; }

            // Set on every pass, not only in Open, so the cursor stays free for as long as the
            // window is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                // Consuming Esc keeps other GUI code from reacting to it. In the picker, Esc only
                // returns to the main view.
                e.Use();
                if (_picking) _picking = false; else Close();
                return;
            }

            float s = Scale;
            // These change the shared GUI.skin, so other immediate-mode drawing that uses it gets
            // the same sizes, for example 24 at 1.5 scale.
            GUI.skin.label.fontSize = Mathf.RoundToInt(16 * s);
            GUI.skin.button.fontSize = Mathf.RoundToInt(16 * s);
            GUI.skin.textField.fontSize = Mathf.RoundToInt(16 * s);
            GUI.skin.toggle.fontSize = Mathf.RoundToInt(16 * s);

            GUI.Box(_rect, GUIContent.none);
            _rect = GUI.Window(WindowId, _rect, DrawWindow, "Style: " + DialMenu.DisplayName(_gate));
        }

        private static void DrawWindow(int id)
        {
            float s = Scale;
            GUILayout.Space(6 * s);

            if (_picking)
            {
                DrawPicker(s);
            }
            else
            {
                DrawMain(s);
            }

            GUILayout.FlexibleSpace();
            if (_message.Length > 0) GUILayout.Label(_message);
            // Hidden in the picker, which offers its own Back button.
            if (!_picking && GUILayout.Button("Close (Esc)", GUILayout.Height(28 * s))) Close();

            // Called last with no rect, so the whole window drags, while the buttons drawn earlier
            // still take their clicks.
            GUI.DragWindow();
        }

        private static void DrawMain(float s)
        {
            GUILayout.Label("Colour of its chevrunes:");
            GUILayout.BeginHorizontal();
            Color previous = GUI.color;
            foreach (Color c in Swatches)
            {
                Rect swatch = GUILayoutUtility.GetRect(30 * s, 24 * s, GUILayout.Width(30 * s));
                GUI.color = c;
                if (GUI.Button(swatch, GUIContent.none)) _color = GateStyle.Hex(c);
            }
            GUI.color = previous;
            // Limits typing to 9 characters.
            _color = GUILayout.TextField(_color ?? "", 9, GUILayout.Width(90 * s));
            if (GUILayout.Button("Default", GUILayout.Width(80 * s))) _color = "";
            GUILayout.EndHorizontal();

            GUILayout.Space(8 * s);
            GUILayout.Label("Spell a word in runes (up to nine letters; the rest keep the usual runes):");
            GUILayout.BeginHorizontal();
            // Takes up to 12 characters; the preview below shows what GateStyle.Clean keeps from
            // them.
            _runes = GUILayout.TextField(_runes ?? "", 12, GUILayout.Height(28 * s));
            if (GUILayout.Button("Use its name", GUILayout.Width(130 * s))) _runes = GateStyle.Clean(_gate.Name);
            if (GUILayout.Button("Default", GUILayout.Width(80 * s))) _runes = "";
            GUILayout.EndHorizontal();
            GUILayout.Label("Runes: " + (GateStyle.Clean(_runes).Length > 0 ? GateStyle.Clean(_runes) : "the usual ones"));

            GUILayout.Space(8 * s);
            GUILayout.BeginHorizontal();
            // If SpriteOf finds nothing for _icon, "No icon" is shown even though _icon is not
            // empty.
            Sprite spriteNow = GateStyle.SpriteOf(_icon);
            Rect icon = GUILayoutUtility.GetRect(40 * s, 40 * s, GUILayout.Width(40 * s));
            if (spriteNow != null) GateStyle.DrawSprite(icon, spriteNow, Color.white);
            GUILayout.Label(spriteNow != null ? "Icon: " + GateStyle.NameOf(_icon) : "No icon");
            if (GUILayout.Button("Choose icon...", GUILayout.Width(150 * s), GUILayout.Height(30 * s)))
            {
                _picking = true;
                // Reuses the last query, which persists between picker visits within one Open.
                _results = GateStyle.Search(_query);
            }
            if (GUILayout.Button("No icon", GUILayout.Width(90 * s), GUILayout.Height(30 * s))) _icon = "";
            GUILayout.EndHorizontal();

            if (_gate.State == GateState.Linked)
                _pair = GUILayout.Toggle(_pair, " Apply to both gates of this pair");

            GUILayout.Space(8 * s);
            GUILayout.Label("The icon shows next to the gate in the list and on the map; the colour and runes show on the gate itself.");
            GUILayout.Space(8 * s);
            if (GUILayout.Button("Save", GUILayout.Height(34 * s)))
            {
                // The pair flag is also checked against State, so a leftover true is not sent for
                // an unlinked gate.
                GateNet.RequestStyle(_gate.Id, _color, _runes, _icon, _pair && _gate.State == GateState.Linked);
                _message = "Saved.";
            }
        }

        private static void DrawPicker(float s)
        {
            GUILayout.Label("Search the game's items by name:");
            string before = _query;
            _query = GUILayout.TextField(_query, 30, GUILayout.Height(28 * s));
            // Searches again only when the text has changed, not on every pass.
            if (_query != before) _results = GateStyle.Search(_query);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(380 * s));
            foreach (var item in _results)
            {
                GUILayout.BeginHorizontal();
                GateStyle.DrawSprite(GUILayoutUtility.GetRect(32 * s, 32 * s, GUILayout.Width(32 * s)),
                                     GateStyle.SpriteOf(item.prefab), Color.white);
                if (GUILayout.Button(item.name, GUILayout.Height(32 * s)))
                {
                    // Choosing an item returns to the main view; like the other edits, it takes
                    // effect only on Save.
                    _icon = item.prefab;
                    _picking = false;
                }
                GUILayout.EndHorizontal();
            }
            if (_results.Count == 0) GUILayout.Label("Nothing matches that.");
            GUILayout.EndScrollView();
            if (GUILayout.Button("Back", GUILayout.Height(30 * s))) _picking = false;
        }
    }

    /// <summary>Keeps the keystrokes from moving the character while the window is open.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class StyleTakeInputPatch
    {
        /// <summary>
        /// Overrides the original result whenever the window is open, so the character does not
        /// move while the user types.
        /// </summary>
        private static void Postfix(ref bool __result) { if (StyleWindow.IsOpen) __result = false; }
    }

    /// <summary>Same, for the controller.</summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class StyleControllerInputPatch
    {
        private static void Postfix(ref bool __result) { if (StyleWindow.IsOpen) __result = false; }
    }
}
