/*
 * Runs a gate-dialing window drawn with Unity's immediate-mode GUI, plus Harmony patches that send
 * a gate's Use action into it. While the window holds a source gate, two TakeInput postfixes
 * report false so the player and controller ignore input, and a camera postfix keeps the cursor
 * free. Each frame Draw closes the window if the player died or walked off, handles Esc and Enter,
 * then lays out DrawWindow. DrawWindow lists gates from GateClient and sends dial, rename, hang-up
 * and favorite actions through GateNet and GateClient. Open must run before Draw does anything,
 * and actions that hand off to another view call Close before opening it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>
    /// Makes Player.TakeInput report false while the dial window is open, so keys typed or clicked
    /// into the window do not move the character.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
    static class TakeInputPatch
    {
        static void Postfix(ref bool __result)
        {
            if (DialMenu.IsOpen) __result = false;
        }
    }

    /// <summary>
    /// Does the same for PlayerController, which reads input separately from Player.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class ControllerTakeInputPatch
    {
        static void Postfix(ref bool __result)
        {
            if (DialMenu.IsOpen) __result = false;
        }
    }

    /// <summary>
    /// Runs after the camera's own mouse-capture update. While either the dial window or the style
    /// window is open, it undoes any lock that update applied, so the cursor stays free for the
    /// GUI.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class KeepCursorPatch
    {
        static void Postfix()
        {
            if (!DialMenu.IsOpen && !StyleWindow.IsOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// The dial-out window. Opened from a gate's Use prompt it shows every gate
    /// the server knows about except this one: favorites first, then recently
    /// dialed, then the rest in A-Z or nearest-first order. The selection starts
    /// on the home gate the first time. Picking Dial sends the request and closes
    /// the window. Esc or walking away closes it, and closing restores the cursor
    /// state the game had before.
    ///</summary>
    static class DialMenu
    {
        /// <summary>
        /// Id passed to GUI.Window; it has to differ from the ids of other windows drawn in the
        /// same OnGUI pass.
        /// </summary>
        const int WindowId = 1473;
        /// <summary>
        /// Distance in metres from the source gate beyond which Draw closes the window.
        /// </summary>
        const float CloseDistance = 10f;

        /// <summary>
        /// Gate the window was opened from. It is non-null exactly while the window is open, which
        /// is what IsOpen reports.
        /// </summary>
        static TeleportWorld _source;
        static Vector2 _scroll;
        static Rect _rect;
        /// <summary>
        /// False until the first Draw after Open has placed the window from the saved setting;
        /// later frames keep the dragged position.
        /// </summary>
        static bool _placed;
        /// <summary>
        /// Set once DrawList has picked the initial selection. The default pick therefore happens
        /// only on the first list draw after Open, and later clicks are not overwritten.
        /// </summary>
        static bool _hadDefault;
        static GUIStyle _nameStyle;
        /// <summary>
        /// Cursor state captured in Open and put back by Close.
        /// </summary>
        static CursorLockMode _lockBefore;
        static bool _visibleBefore;
        static GUIStyle _title;
        static GUIStyle _label;
        static GUIStyle _small;
        static GUIStyle _row;
        static GUIStyle _rowSelected;
        /// <summary>
        /// These four hold GateClient.Key strings, with the empty string meaning none, so at most
        /// one row is selected, renamed, expanded or choosing an end at a time.
        /// </summary>
        static string _selected = "";
        static string _renaming = "";
        static string _expanded = "";
        static string _choosing = "";
        /// <summary>
        /// Text being edited in the rename field, seeded from the gate's name when Rename is
        /// clicked.
        /// </summary>
        static string _renameText = "";

        public static bool IsOpen { get { return _source != null; } }

        /// <summary>
        /// Resets per-session view state, snapshots the cursor so Close can restore it, and asks
        /// the server for the gate list. The list arrives later, so DrawWindow shows a waiting
        /// message until this gate appears in it.
        /// </summary>
        public static void Open(TeleportWorld portal)
        {
            if (portal == null) return;
            _source = portal;
            _placed = false;
            _scroll = Vector2.zero;
            _selected = "";
            _hadDefault = false;
            _renaming = "";
            _expanded = "";
            _choosing = "";
            _lockBefore = Cursor.lockState;
            _visibleBefore = Cursor.visible;
            GateNet.RequestGates();
        }

        public static void Close()
        {
            // Returns early when already closed, so a second call changes nothing.
            if (_source == null) return;
            _source = null;
            Cursor.lockState = _lockBefore;
            Cursor.visible = _visibleBefore;
        }

        /// <summary>Sends the dial request for the given target, remembers it as
        /// recently dialed and shows a message. Returns whether a request went out.</summary>
        public static bool DialFrom(TeleportWorld portal, GateInfo target)
        {
            // A gate with no registry id cannot be dialed from, so nothing is sent and the caller
            // gets false.
            ZDOID fromId = GateRegistry.IdOf(portal);
            if (fromId == ZDOID.None) return false;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Dialing " + DisplayName(target) + "...");
            GateNet.RequestDial(fromId, target.Id);
            GateClient.NoteDialed(target.Id);
            return true;
        }

        public static string DisplayName(GateInfo gate)
        {
            return string.IsNullOrWhiteSpace(gate.Name) ? "(unnamed gate)" : gate.Name;
        }

        /// <summary>
        /// Looks up the selected key among dialable gates. A linked pair is not dialed directly: it
        /// sets _choosing so DrawList shows a "Which end?" row, and returns true so Enter is
        /// consumed. Returns false when nothing is selected or the selected gate is not in the list
        /// as dialable.
        /// </summary>
        static bool TryDialSelected()
        {
            if (_source == null || _selected.Length == 0) return false;
            foreach (GateInfo gate in GateClient.Gates)
            {
                if (GateClient.Key(gate.Id) != _selected || !GateClient.Dialable(gate.State)) continue;
                if (PartnerOf(gate, out _))
                {
                    _choosing = _selected;
                    return true;
                }
                // Copy the source first, because Close sets _source to null.
                TeleportWorld here = _source;
                Close();
                return DialFrom(here, gate);
            }
            return false;
        }


        /// <summary>
        /// Finds the partner record of a linked gate in the current list. Returns false for
        /// unlinked gates, for a missing partner id, or when the partner's record is not in the
        /// list; partner is then left default.
        /// </summary>
        static bool PartnerOf(GateInfo gate, out GateInfo partner)
        {
            partner = default;
            if (gate.State != GateState.Linked || gate.Partner == ZDOID.None) return false;
            foreach (GateInfo g in GateClient.Gates)
                if (g.Id == gate.Partner) { partner = g; return true; }
            return false;
        }

        /// <summary>
        /// Re-enters the vanilla interaction with the prefix bypassed, so the game's own portal
        /// interaction runs instead of reopening this window.
        /// </summary>
        static void Rename()
        {
            TeleportWorld portal = _source;
            Close();
            if (portal == null || Player.m_localPlayer == null) return;
            DialPatches.Bypass = true;
            // The finally clears Bypass even if Interact throws; otherwise every later Use would
            // skip the dial window.
            try { portal.Interact(Player.m_localPlayer, false, false); }
            finally { DialPatches.Bypass = false; }
        }

        /// <summary>
        /// Must be called during OnGUI, since it reads Event.current and uses GUI.Window.
        /// </summary>
        public static void Draw()
        {
            if (_source == null) return;
            Player player = Player.m_localPlayer;
            // Closes when the player is missing or dead, or is more than CloseDistance from the
            // gate, so the window never outlives the interaction.
            if (player == null || player.IsDead() ||
                Vector3.Distance(player.transform.position, _source.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            // The cursor is freed here on every frame too, alongside KeepCursorPatch.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Event keyEvent = Event.current;
            if (keyEvent.type == EventType.KeyDown)
            {
                if (keyEvent.keyCode == KeyCode.Escape)
                {
                    keyEvent.Use();
                    Close();
                    return;
                }
                // Enter dials only when no rename field is active; while renaming, DrawRenameRow
                // handles Enter itself. The event is consumed only when a dial went out or an end
                // chooser opened.
                if (_renaming.Length == 0 &&
                    (keyEvent.keyCode == KeyCode.Return || keyEvent.keyCode == KeyCode.KeypadEnter))
                {
                    if (TryDialSelected()) { keyEvent.Use(); return; }
                }
            }

            // Scale follows screen height against a 1080-pixel baseline, clamped to 0.8-2.5. At
            // 720 pixels the ratio 0.667 becomes 0.8; at 2160 pixels it is 2.0, giving a 1360 by
            // 1160 window.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            EnsureStyles(scale);
            float width = 680f * scale;
            float height = 580f * scale;
            // A negative saved coordinate means no saved position, so that axis is centered. On a
            // 1920-wide screen at scale 1, x becomes (1920 - 680) / 2 = 620.
            if (!_placed)
            {
                Vector2 saved = PortalHeimSG1Plugin.DialWindowPos.Value;
                float x = saved.x < 0f ? (Screen.width - width) / 2f : saved.x;
                float y = saved.y < 0f ? (Screen.height - height) / 2f : saved.y;
                _rect = new Rect(x, y, width, height);
                _placed = true;
            }
            _rect.width = width;
            _rect.height = height;
            // Clamping on every frame keeps the window on screen after a resolution change. Max(0,
            // ...) keeps the range valid when the window is wider than the screen.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - height));

            GUI.Box(_rect, GUIContent.none);
            _rect = GUI.Window(WindowId, _rect, DrawWindow, "Gate");
            // The position is written to the setting only on mouse-up events rather than on every
            // frame.
            if (Event.current.type == EventType.MouseUp)
                PortalHeimSG1Plugin.DialWindowPos.Value = new Vector2(_rect.x, _rect.y);
        }

        /// <summary>
        /// First finds this gate's own record by id; until the server's list contains it, only a
        /// waiting message and Close are shown. A gate in the Dialing state gets a hang-up panel,
        /// and any other state gets the dial list.
        /// </summary>
        static void DrawWindow(int id)
        {
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            ZDOID here = GateRegistry.IdOf(_source);
            GateInfo? self = null;
            // If the list holds the id twice, the last match wins.
            foreach (GateInfo gate in GateClient.Gates)
                if (gate.Id == here) self = gate;

            GUILayout.Space(8f * scale);
            GUILayout.Label(self.HasValue ? DisplayName(self.Value) : "(this gate)", _title);

            if (!self.HasValue)
            {
                GUILayout.Label("Asking the server...", _label);
                if (GUILayout.Button("Close", GUILayout.Height(30f * scale))) Close();
                return;
            }

            if (self.Value.State == GateState.Dialing)
            {
                // boundTo stays empty when no listed gate matches the partner id, which switches
                // the text to the set-aside message.
                string boundTo = "";
                foreach (GateInfo gate in GateClient.Gates)
                    if (gate.Id == self.Value.Partner) boundTo = DisplayName(gate);
                GUILayout.Label(boundTo.Length > 0
                    ? "Connected to " + boundTo + ". It closes by itself once everyone has gone."
                    : "This gate is set aside while another dial is open. It goes back to normal when that dial closes.",
                    _label);
                GUILayout.Space(8f * scale);
                if (GUILayout.Button("Hang up", GUILayout.Height(34f * scale)))
                {
                    GateNet.RequestHangUp(here);
                    Close();
                    return;
                }
            }
            else
            {
                DrawList(here, self.Value, scale);
            }

            // Pushes the button row to the bottom of the window.
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (self.Value.State != GateState.Dialing &&
                GUILayout.Button("Pick on map", GUILayout.Height(30f * scale)))
            {
                TeleportWorld where = _source;
                Close();
                DialMap.BeginPick(where);
                return;
            }
            // Storage is offered in every gate state, including Dialing.
            if (PortalHeimSG1Plugin.StorageEnabled.Value &&
                GUILayout.Button("Open storage", GUILayout.Height(30f * scale)))
            {
                TeleportWorld where = _source;
                Close();
                PortalChest.TryOpen(where, Player.m_localPlayer);
                return;
            }
            if (self.Value.State != GateState.Dialing &&
                GUILayout.Button("Rename this gate", GUILayout.Height(30f * scale))) Rename();
            if (GUILayout.Button("Close (Esc)", GUILayout.Height(30f * scale))) Close();
            GUILayout.EndHorizontal();
            // Called after the controls, so the window can be dragged from any area not taken by a
            // button.
            GUI.DragWindow();
        }

        /// <summary>
        /// Section number used by both sorting and headings: favorites are 0, gates with a
        /// non-negative recent rank are 1, and all others are 2. A favorite that was also dialed
        /// recently stays in 0.
        /// </summary>
        internal static int SectionOf(GateInfo g)
        {
            if (GateClient.IsFavorite(g.Id)) return 0;
            return GateClient.RecentRank(g.Id) >= 0 ? 1 : 2;
        }

        /// <summary>
        /// Builds the filtered list, sorts it, picks the initial selection once, then draws one row
        /// per gate with section headings and any end-chooser, options or rename row.
        /// </summary>
        static void DrawList(ZDOID here, GateInfo self, float scale)
        {
            List<GateInfo> shown = new List<GateInfo>();
            int unvisited = 0;
            foreach (GateInfo gate in GateClient.Gates)
            {
                // This gate, and its own partner when it is paired, are never offered as targets.
                if (gate.Id == here) continue;
                if (self.State == GateState.Linked && gate.Id == self.Partner) continue;
                // Gates that IsVisible rejects are counted for the footer note instead of listed.
                if (!GateClient.IsVisible(gate.Id)) { unvisited++; continue; }
                // a visible pair is listed once, by the end with the lower key
                if (gate.State == GateState.Linked && gate.Partner != ZDOID.None &&
                    gate.Partner != here && GateClient.IsVisible(gate.Partner) &&
                    string.CompareOrdinal(GateClient.Key(gate.Partner), GateClient.Key(gate.Id)) < 0)
                    continue;
                // Example: for a visible pair with keys A and B, the gate keyed B sees its
                // partner's A sort lower and is skipped, so only A's row appears. A pair whose
                // other end is hidden, or is this gate, keeps both rows.
                shown.Add(gate);
            }
            Vector3 origin = self.Position;
            bool byDistance = PortalHeimSG1Plugin.SortByDistance.Value;
            // Distance from this gate. For a linked gate it is the nearer of its two ends, so a
            // pair sorts by its closer end; each call scans the whole gate list.
            float Distance(GateInfo g)
            {
                float d = Vector3.Distance(g.Position, origin);
                if (g.State == GateState.Linked)
                    foreach (GateInfo other in GateClient.Gates)
                        if (other.Id == g.Partner) d = Mathf.Min(d, Vector3.Distance(other.Position, origin));
                return d;
            }
            // Recent gates are ordered by recent rank, lowest first. Favorites and all other gates
            // are ordered by distance when that setting is on; otherwise they are sorted by
            // case-insensitive name, with distance breaking ties.
            shown.Sort((a, b) =>
            {
                int byGroup = SectionOf(a).CompareTo(SectionOf(b));
                if (byGroup != 0) return byGroup;
                if (SectionOf(a) == 1)
                    return GateClient.RecentRank(a.Id).CompareTo(GateClient.RecentRank(b.Id));
                if (byDistance)
                    return Distance(a).CompareTo(Distance(b));
                int byName = string.Compare(a.Name ?? "", b.Name ?? "",
                    StringComparison.CurrentCultureIgnoreCase);
                return byName != 0 ? byName : Distance(a).CompareTo(Distance(b));
            });

            // On the first pass after Open, the last dialable home gate in sorted order is
            // selected, or failing that the first Idle gate. If neither exists the selection stays
            // empty and Enter does nothing.
            if (!_hadDefault)
            {
                _hadDefault = true;
                foreach (GateInfo gate in shown)
                    if (GateClient.IsHome(gate.Id) && GateClient.Dialable(gate.State))
                        _selected = GateClient.Key(gate.Id);
                if (_selected.Length == 0)
                    foreach (GateInfo gate in shown)
                        if (gate.State == GateState.Idle) { _selected = GateClient.Key(gate.Id); break; }
            }

            if (self.State == GateState.Linked)
            {
                string partnerName = "another gate";
                foreach (GateInfo g in GateClient.Gates) if (g.Id == self.Partner) partnerName = DisplayName(g);
                GUILayout.Label("Paired with " + partnerName + ". Dialing another gate sets that pair aside until the dial closes.", _small);
            }
            GUILayout.Label(shown.Count == 0
                ? "No other gates to dial yet. Visit a gate and it will appear here."
                : "Pick a gate and press Dial (or Enter). The star marks your favorites.",
                _small);

            // Flips the stored setting; the new order applies on the next repaint.
            if (GUILayout.Button(byDistance ? "Sorted nearest first (click for A-Z)" : "Sorted A-Z (click for nearest first)", GUILayout.Height(24f * scale)))
                PortalHeimSG1Plugin.SortByDistance.Value = !byDistance;

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(330f * scale));
            // Starting at -1 forces a heading check before the first row.
            int drawnSection = -1;
            foreach (GateInfo gate in shown)
            {
                int section = SectionOf(gate);
                if (section != drawnSection)
                {
                    drawnSection = section;
                    // The "All gates" heading shows only when some other listed gate is a favorite
                    // or recent, so a list of plain gates gets no heading. The favorites and
                    // recent headings are always shown.
                    bool worthLabeling = shown.Exists(g => (GateClient.IsFavorite(g.Id) || GateClient.RecentRank(g.Id) >= 0) && g.Id != gate.Id)
                        || section != 2;
                    if (worthLabeling)
                        GUILayout.Label(section == 0 ? "Favorites" : section == 1 ? "Recently dialed" : "All gates", _small);
                }
                string key = GateClient.Key(gate.Id);
                bool dialable = GateClient.Dialable(gate.State);
                bool isSelected = key == _selected;
                // Whole metres to the nearer end; for example 152.6 shows as 153.
                int metres = Mathf.RoundToInt(Distance(gate));
                // While renaming, the edit row replaces the whole normal row for this gate.
                if (_renaming == key)
                {
                    DrawRenameRow(gate);
                    continue;
                }
                Sprite icon = GateStyle.SpriteOf(gate.Icon);
                GateStyle.TryParse(gate.Color, out Color tint);
                // With no stored color the name uses a fixed default hex. Otherwise the parsed
                // tint is turned back into hex, and the same tint colors the swatch below.
                string hex = string.IsNullOrEmpty(gate.Color) ? "#ffd9a0" : GateStyle.Hex(tint);
                bool isHome = GateClient.IsHome(gate.Id);
                bool isFav = GateClient.IsFavorite(gate.Id);
                string status = gate.State == GateState.Dialing ? "in use" : gate.State == GateState.Linked ? "pair" : "";
                // For example, a linked home gate 153 m away reads "153 m  -  pair  -  home".
                string line = metres + " m" + (status.Length > 0 ? "  -  " + status : "") + (isHome ? "  -  home" : "");

                GUILayout.BeginHorizontal(isSelected ? _rowSelected : _row, GUILayout.Height(46f * scale));
                Rect iconSlot = GUILayoutUtility.GetRect(40f * scale, 40f * scale, GUILayout.Width(40f * scale));
                // A sprite icon is drawn if there is one. Otherwise a scaled 20-pixel square in
                // the gate's color is centered in the 40-pixel slot, and GUI.color is restored
                // afterwards so later controls are not tinted.
                if (icon != null) GateStyle.DrawSprite(iconSlot, icon, Color.white);
                else if (!string.IsNullOrEmpty(gate.Color))
                {
                    Color backup = GUI.color;
                    GUI.color = tint;
                    GUI.DrawTexture(new Rect(iconSlot.x + 10f * scale, iconSlot.y + 10f * scale, 20f * scale, 20f * scale), Texture2D.whiteTexture);
                    GUI.color = backup;
                }
                GUILayout.BeginVertical();
                // Clicking a name changes the selection only for dialable gates.
                if (GUILayout.Button((isFav ? "★ " : "") + "<color=" + hex + "><b>" + DisplayName(gate) + "</b></color>", _nameStyle, GUILayout.ExpandWidth(true)) && dialable)
                    _selected = key;
                GUILayout.Label(line, _small);
                GUILayout.EndVertical();
                // Grays out Dial for gates that cannot be dialed. GUI.enabled is reset before Fav
                // and More so those stay usable.
                GUI.enabled = dialable;
                if (GUILayout.Button("Dial", GUILayout.Width(76f * scale), GUILayout.Height(34f * scale)))
                {
                    _selected = key;
                    // For a linked gate this opens the end chooser instead of dialing.
                    TryDialSelected();
                }
                GUI.enabled = true;
                if (GUILayout.Button(isFav ? "Unfav" : "Fav", GUILayout.Width(64f * scale), GUILayout.Height(34f * scale)))
                    GateClient.SetFavorite(gate.Id, !isFav);
                if (GUILayout.Button(_expanded == key ? "Less" : "More", GUILayout.Width(64f * scale), GUILayout.Height(34f * scale)))
                    _expanded = _expanded == key ? "" : key;
                GUILayout.EndHorizontal();

                // The chooser appears only while the partner's record is present. Each button
                // dials that end, and ends that cannot be dialed are grayed out.
                if (_choosing == key && PartnerOf(gate, out GateInfo partner))
                {
                    GUILayout.BeginHorizontal(_rowSelected);
                    GUILayout.Label("Which end?", _small, GUILayout.Width(100f * scale));
                    foreach (GateInfo end in new[] { gate, partner })
                    {
                        float dist = Vector3.Distance(end.Position, self.Position);
                        GUI.enabled = GateClient.Dialable(end.State);
                        if (GUILayout.Button(Mathf.RoundToInt(dist) + " m away", GUILayout.Height(30f * scale)))
                        {
                            TeleportWorld where = _source;
                            Close();
                            DialFrom(where, end);
                            if (end.Id != gate.Id) GateClient.NoteDialed(gate.Id);   // the pair is listed by this end
                            // Closes the groups already begun before the early return, keeping
                            // Unity's layout calls balanced.
                            GUILayout.EndHorizontal();
                            GUILayout.EndScrollView();
                            return;
                        }
                    }
                    GUI.enabled = true;
                    if (GUILayout.Button("Cancel", GUILayout.Width(80f * scale), GUILayout.Height(30f * scale)))
                        _choosing = "";
                    GUILayout.EndHorizontal();
                }

                if (_expanded == key)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(46f * scale);
                    if (GUILayout.Button(isHome ? "Unset home" : "Set home", GUILayout.Height(28f * scale)))
                        GateClient.SetHome(gate.Id, !isHome);
                    // Rename and Style are disabled for gates that are in use.
                    GUI.enabled = gate.State != GateState.Dialing;
                    if (GUILayout.Button(gate.State == GateState.Linked ? "Rename pair" : "Rename", GUILayout.Height(28f * scale)))
                    {
                        // Setting _renaming swaps this row for DrawRenameRow on the next repaint.
                        _renaming = key;
                        _renameText = gate.Name ?? "";
                    }
                    if (GUILayout.Button("Style...", GUILayout.Height(28f * scale)))
                    {
                        // Closes before opening the style window, and ends the open groups for the
                        // same reason as the end chooser does.
                        Close();
                        StyleWindow.Open(gate);
                        GUILayout.EndHorizontal();
                        GUILayout.EndScrollView();
                        return;
                    }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(2f * scale);
            }
            GUILayout.EndScrollView();
            // The count of hidden gates is shown only while the OnlyVisited setting is on.
            if (unvisited > 0 && PortalHeimSG1Plugin.OnlyVisited.Value)
                GUILayout.Label(unvisited + (unvisited == 1 ? " gate" : " gates") + " you haven't visited yet.", _small);
        }

        /// <summary>
        /// Inline name editor capped at 24 characters. Enter or OK sends the new name along with
        /// whether the gate is linked, and the row closes locally at once without waiting for the
        /// server.
        /// </summary>
        static void DrawRenameRow(GateInfo gate)
        {
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            GUILayout.BeginHorizontal(_rowSelected);
            GUI.SetNextControlName("SG1Rename");
            _renameText = GUILayout.TextField(_renameText, 24, GUILayout.ExpandWidth(true));
            Event keyEvent = Event.current;
            bool enter = keyEvent.type == EventType.KeyDown &&
                         (keyEvent.keyCode == KeyCode.Return || keyEvent.keyCode == KeyCode.KeypadEnter);
            // Consuming Enter stops the same key press from also reaching the window's Enter
            // handling.
            if (enter) keyEvent.Use();
            if (GUILayout.Button("OK", GUILayout.Width(60f * scale)) || enter)
            {
                GateNet.RequestRename(gate.Id, _renameText, gate.State == GateState.Linked);
                _renaming = "";
            }
            if (GUILayout.Button("Cancel", GUILayout.Width(80f * scale))) _renaming = "";
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Styles are built on first use, inside OnGUI where GUI.skin is available. Font sizes are
        /// set again on every call so they track scale; at scale 1.5 the title is 36 and small text
        /// 21. The button size is written onto the shared skin, so it applies to every button drawn
        /// with that skin.
        /// </summary>
        static void EnsureStyles(float scale)
        {
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _label = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
                _small = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _row = new GUIStyle();
                _nameStyle = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                // A 1x1 translucent orange texture used as the selected-row background.
                var orange = new Texture2D(1, 1);
                orange.SetPixel(0, 0, new Color(1f, 0.45f, 0.1f, 0.35f));
                orange.Apply();
                _rowSelected = new GUIStyle { normal = { background = orange } };
            }
            _title.fontSize = Mathf.RoundToInt(24f * scale);
            _label.fontSize = Mathf.RoundToInt(17f * scale);
            _small.fontSize = Mathf.RoundToInt(14f * scale);
            _nameStyle.fontSize = Mathf.RoundToInt(19f * scale);
            GUI.skin.button.fontSize = Mathf.RoundToInt(16f * scale);
        }
    }

    /// <summary>Replaces the gate's Use action with the dial window and adds the
    /// dial prompt to the hover text while dialing is enabled and the server runs
    /// the mod. Alt-use opens the gate's storage.</summary>
    [HarmonyLib.HarmonyPatch(typeof(TeleportWorld))]
    static class DialPatches
    {
        /// <summary>
        /// Set around the re-entrant Interact in DialMenu.Rename so the prefix lets the vanilla
        /// method run.
        /// </summary>
        public static bool Bypass;

        /// <summary>
        /// Dial handling applies only while the setting is on and the server reports having the
        /// mod.
        /// </summary>
        static bool Active { get { return PortalHeimSG1Plugin.DialingEnabled.Value && GateClient.ServerHasMod; } }

        /// <summary>
        /// Finds the server's record for this portal; when none is found, info is a blank record
        /// and the result is false.
        /// </summary>
        static bool TryGetInfo(TeleportWorld portal, out GateInfo info)
        {
            ZDOID id = GateRegistry.IdOf(portal);
            foreach (GateInfo gate in GateClient.Gates)
                if (gate.Id == id) { info = gate; return true; }
            info = new GateInfo();
            return false;
        }

        /// <summary>
        /// Returning false skips vanilla Interact, and __result becomes the game's answer. Hold
        /// presses, other humanoids and bypassed calls go straight to vanilla. Alt-use opens
        /// storage when the player has access, whether or not Active is true.
        /// </summary>
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch("Interact")]
        static bool Interact_Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (Bypass || hold || human == null || human != Player.m_localPlayer) return true;
            if (alt && PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false) &&
                PortalChest.TryOpen(__instance, human))
            {
                __result = true;
                return false;
            }
            if (!Active) return true;
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false)) return true;
            // Vanilla also handles portals missing from the server's list and linked gates that
            // GateClient reports as not dialable.
            if (!TryGetInfo(__instance, out GateInfo info) ||
                (info.State == GateState.Linked && !GateClient.Dialable(info.State)))
                return true;
            DialMenu.Open(__instance);
            __result = true;
            return false;
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch("GetHoverText")]
        static void HoverText_Postfix(TeleportWorld __instance, ref string __result)
        {
            // Leaves the vanilla prompt untouched in the same cases where Interact falls through
            // for state reasons, so the prompt matches what Use does.
            if (!Active || !TryGetInfo(__instance, out GateInfo info)) return;
            if (info.State == GateState.Linked && !GateClient.Dialable(info.State)) return;
            // The text after the last newline, the vanilla Use line, is dropped and replaced;
            // hover text with no newline is left alone.
            int nl = __result.LastIndexOf('\n');
            if (nl < 0) return;
            string use = Localization.instance.Localize("$KEY_Use");
            string head = __result.Substring(0, nl);
            string vanilla = __instance.GetText();
            // Vanilla text starting with "~sg1" is replaced in the hover by the server-side name,
            // when that name is set.
            if (!string.IsNullOrEmpty(vanilla) && vanilla.StartsWith("~sg1") &&
                !string.IsNullOrEmpty(info.Name))
                head = head.Replace(vanilla, info.Name);
            // A gate in the Dialing state advertises hang-up options instead of dialing.
            head += info.State == GateState.Dialing
                ? "\n[<color=yellow><b>" + use + "</b></color>] Gate options (hang up)"
                : "\n[<color=yellow><b>" + use + "</b></color>] Dial a gate";
            __result = head;
        }
    }
}
