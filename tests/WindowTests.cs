/*
 * Drives the dial window, the style window and the map pins through the ImGui and input helpers of
 * the host. Each test assigns h a new GameHost whose interior and travel look are Vanilla. Dispose
 * releases whichever host is current, so a test that starts several disposes the earlier ones
 * itself. Gate places named wooden portals, Ready stands the player at one and waits for the first
 * gate list, and Use presses E there. Click, Key and Type each act and then step two frames before
 * anything reads ImGui; Rows turns the last drawn pass into headings and gate names in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 10 to 12: the dial window, the style window and the map, from E on a gate in a host game.
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Section headings kept by Rows alongside the gate names.
        /// </summary>
        static readonly string[] Sections = { "Favorites", "Recently dialed", "All gates" };
        /// <summary>
        /// The host of the running test.
        /// </summary>
        GameHost h;

        /// <summary>
        /// Null-conditional, so a test that fails before assigning h still disposes cleanly.
        /// </summary>
        public void Dispose() => h?.Dispose();

        // No water or tunnel frames: nothing here needs them, and building them is slow.
        static GameHost Start(GameHost.Mode mode, params string[] settings) =>
            Game.Start(mode, new[] { "Look.Interior=Vanilla", "Look.TravelScreen=Vanilla" }.Concat(settings).ToArray());

        /// <summary>
        /// Host game unless a test passes a mode.
        /// </summary>
        static GameHost Start(params string[] settings) => Start(GameHost.Mode.HostGame, settings);

        /// <summary>
        /// Every gate is a wooden portal at height 0.
        /// </summary>
        TeleportWorld Gate(string name, float x, float z = 0f) => h.PlacePortal("portal_wood", new Vector3(x, 0f, z), name);

        // The player stands at the gate while the server sends its first gate list (5 s after it starts).
        void Ready(TeleportWorld at) { StandAt(at); h.Run(7f); }
        /// <summary>
        /// One frame after E lets the window open before checks.
        /// </summary>
        void Use(TeleportWorld gate) { StandAt(gate); h.Press(KeyCode.E); Engine.Frame(); }
        /// <summary>
        /// 2 m in +z from the gate, close enough to use it.
        /// </summary>
        void StandAt(TeleportWorld gate) => h.MovePlayer(gate.transform.position + new Vector3(0f, 0f, 2f));

        /// <summary>
        /// Each input helper below steps these two frames before any check reads ImGui state.
        /// </summary>
        static void Frames() { Engine.Frame(); Engine.Frame(); }
        static void Click(params string[] buttons) { foreach (string b in buttons) { ImGui.Press(b); Frames(); } }
        static void Key(KeyCode key) { ImGui.SendKey(key); Frames(); }
        static void Type(int field, string text) { ImGui.Type(field, text); Frames(); }
        /// <summary>
        /// The missing text is passed as the assertion message.
        /// </summary>
        static void Shows(params string[] texts) { foreach (string t in texts) Assert.True(ImGui.Has(t), t); }
        static bool Open(string window) => ImGui.Windows.Contains(window);
        static List<string> Fields() => ImGui.Texts(ImGui.Kind.TextField).ToList();
        static ZDO Zdo(TeleportWorld gate) => gate.m_nview.GetZDO();
        static void Map(Minimap.MapMode mode) { Minimap.instance.SetMapMode(mode); Engine.Frame(); }
        /// <summary>
        /// The most recent message shown on screen.
        /// </summary>
        string Said() => h.Messages.Shown.Last().text;
        /// <summary>
        /// Lock state and visibility together tell whether a window holds the mouse.
        /// </summary>
        static (CursorLockMode, bool) CursorNow() => (Cursor.lockState, Cursor.visible);

        // The list as drawn: section headings and gate names, in order.
        static List<string> Rows() => ImGui.LastPass
            .Where(e => e.Kind == ImGui.Kind.Label && Sections.Contains(e.Text) || e.Kind == ImGui.Kind.Button && e.Text.Contains("<b>"))
            .Select(e => e.Text.Contains("<b>") ? e.Text.Split("<b>")[1].Split("</b>")[0] : e.Text).ToList();

        [Fact]
        public void E_opens_the_dial_window_that_dials_hangs_up_moves_and_closes()
        {
            h = Start();
            TeleportWorld alpha = Gate("Alpha", 0f);
            Gate("Beta", 20f);
            Ready(alpha);
            // Before any window the cursor is locked and hidden.
            Assert.Equal((CursorLockMode.Locked, false), CursorNow());

            Use(alpha);
            Assert.True(Open("Gate"));
            Assert.Equal("Alpha", ImGui.Texts(ImGui.Kind.Label)[0]);
            // While the window is open neither the player nor its controller took input.
            Assert.False(h.Player.TookInput || h.Player.GetComponent<PlayerController>().TookInput);
            Assert.Equal((CursorLockMode.None, true), CursorNow());

            // Dragged, the window's corner is saved on mouse-up (it starts centred: 620, 250).
            ImGui.SendDrag(new Vector2(-100f, 40f));
            Engine.Frame();
            ImGui.SendMouseUp();
            Engine.Frame();
            // Start (620, 250) plus the drag (-100, 40) gives the saved corner (520, 290).
            Assert.Equal(new Vector2(520f, 290f), PortalHeimSG1Plugin.DialWindowPos.Value);

            Key(KeyCode.Escape);
            Assert.Empty(ImGui.Windows);
            Assert.Equal((CursorLockMode.Locked, false), CursorNow());
            // Escape closes every window, locks the cursor again and gives input back to the
            // player.
            Assert.True(h.Player.TookInput);

            Use(alpha);
            Click("Dial");
            // Dial closes the window, shows the dialing message and logs the link.
            Assert.Equal("Dialing Beta...", Said());
            Assert.False(Open("Gate"));
            Assert.True(h.Logged("Dialed 'Alpha' -> 'Beta'."));

            Use(alpha);
            Shows("Connected to Beta. It closes by itself once everyone has gone.");
            // While connected there is no map pick.
            Assert.False(ImGui.Has("Pick on map"));
            Click("Hang up");
            // Hanging up leaves Alpha's name as it was and clears its target.
            Assert.Equal("Alpha", alpha.GetText());
            Assert.False(alpha.HaveTarget());

            Use(alpha);
            Click("Close (Esc)");
            Assert.False(Open("Gate"));
            Use(alpha);
            // At z 11 the player is 11 m from Alpha; the open window closes by itself on the next
            // frame.
            h.MovePlayer(new Vector3(0f, 0f, 11f));
            Engine.Frame();
            Assert.False(Open("Gate"));
        }

        [Fact]
        public void The_list_leaves_out_this_pair_hides_unseen_orders_selects_home_and_asks_which_end()
        {
            h = Start();
            TeleportWorld here = Gate("Base", 0f);
            // A second "Base" pairs with this gate, so it is left out of the list.
            Gate("Base", 0f, -12f);
            Gate("Zulu", 10f);
            Gate("Bravo", 25f);
            Gate("Mike", -28f);
            Gate("Pair", 15f, 10f);
            TeleportWorld far = Gate("Pair", -20f, 15f);
            // Far, 200 m off, is not listed.
            Gate("Far", 200f);
            Ready(here);

            Use(here);
            Assert.Equal(new[] { "Bravo", "Mike", "Pair", "Zulu" }, Rows());
            // The nearer Pair end at (15, 10) is √(225 + 100) ≈ 18 m away; the other end at (-20,
            // 15) is √(400 + 225) = 25 m.
            Shows("Paired with Base.", "18 m  -  pair", "1 gate you haven't visited yet.");
            Click("Sorted A-Z (click for nearest first)");
            // Nearest first: Zulu 10 m, Pair 18 m, Bravo 25 m, Mike 28 m.
            Assert.Equal(new[] { "Zulu", "Pair", "Bravo", "Mike" }, Rows());

            // Zulu becomes home, Bravo a favorite; the list opens on home, and Enter dials it.
            Click("More", "Set home");
            // Zulu, the row "10 m  -  home" now names, became home.
            Shows("10 m  -  home", "Unset home");
            Click("Sorted nearest first (click for A-Z)", "Fav");
            // Bravo is the favorite: listed under Favorites and no longer under All gates.
            Assert.Equal(new[] { "Favorites", "Bravo", "All gates", "Mike", "Pair", "Zulu" }, Rows());
            Shows("★ <color=#ffd9a0><b>Bravo</b>", "The star marks your favorites.");
            Key(KeyCode.Escape);
            Use(here);
            // The list opens with home selected, so Return dials Zulu.
            Key(KeyCode.Return);
            Assert.Equal("Dialing Zulu...", Said());
            Use(here);
            Click("Hang up");
            Use(here);
            // After dialing Zulu and hanging up, Zulu moves from All gates to Recently dialed.
            Assert.Equal(new[] { "Favorites", "Bravo", "Recently dialed", "Zulu", "All gates", "Mike", "Pair" }, Rows());

            Click("<b>Pair</b>");
            Key(KeyCode.Return);
            // Two gates share the name, so Return asks which end, at 18 m or at 25 m.
            Shows("Which end?", "18 m away");
            Click("25 m away");
            Assert.Equal("Dialing Pair...", Said());
            // Picking 25 m connects to the far Pair end at (-20, 15).
            Assert.Equal(Zdo(far).m_uid, Zdo(here).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            // Dialed by its other end, the pair is still listed under recent.
            Use(here);
            Click("Hang up");
            Use(here);
            // The latest dial comes first under Recently dialed.
            Assert.Equal(new[] { "Favorites", "Bravo", "Recently dialed", "Pair", "Zulu", "All gates", "Mike" }, Rows());
        }

        [Fact]
        public void More_renames_in_the_row_and_the_footer_opens_the_games_rename_and_storage()
        {
            h = Start();
            TeleportWorld here = Gate("Src", 0f);
            TeleportWorld a = Gate("Link", 10f);
            TeleportWorld b = Gate("Link", -10f);
            Ready(here);

            // Enter in the rename row renames the pair through the server (and doesn't dial).
            Use(here);
            Click("More", "Rename pair");
            // The rename row has one field, filled with the pair's current name.
            Assert.Equal(new[] { "Link" }, Fields());
            ImGui.Type(0, "  Chain  ");
            // Spaces around "  Chain  " are trimmed and both ends of the pair get "Chain".
            Key(KeyCode.Return);
            Assert.Equal("Renamed.", Said());
            Assert.Equal(new[] { "Chain", "Chain" }, new[] { a.GetText(), b.GetText() });
            Click("Rename pair");
            Type(0, "Ring");
            Click("OK");
            // The OK button renames the pair as Return did.
            Assert.Equal("Ring", b.GetText());

            Click("Open storage");
            // Open storage closes the dial window and opens this gate's container.
            Assert.False(Open("Gate"));
            Assert.Same(here.GetComponent<Container>(), InventoryGui.instance.m_currentContainer);
            InventoryGui.instance.Hide();

            Use(here);
            Click("Rename this gate");
            // Rename this gate hands over to the game's own text input.
            Assert.True(TextInput.IsVisible());
            TextInput.instance.Submit("Home");
            Assert.Equal("Home", here.GetText());
        }

        /// <summary>
        /// Rune i sits on the child named "Chevrune" followed by i.
        /// </summary>
        static Mesh RuneOf(TeleportWorld gate, int i) => gate.GetComponentsInChildren<Transform>(true)
            .First(t => t.name == "Chevrune" + i).Find("Rune").GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void The_style_window_sets_colour_runes_and_icon_on_one_or_both_ends_and_the_ring_shows_them()
        {
            h = Start();
            TeleportWorld here = Gate("Src", 0f);
            TeleportWorld a = Gate("Abydos", 10f);
            TeleportWorld b = Gate("Abydos", -10f);
            Ready(here);
            Use(here);
            Click("More", "Style...");
            // The style window replaces the dial window and is titled with the pair's name.
            Assert.Equal(new[] { "Style: Abydos" }, ImGui.Windows);
            Assert.False(h.Player.TookInput);
            // Input stays with the window, as with the dial window.
            Assert.Equal((CursorLockMode.None, true), CursorNow());

            ImGui.PressRect(1); // the second swatch
            Frames();
            // The second swatch fills the colour field; Default empties it.
            Assert.Equal("#FF5252", Fields()[0]);
            Click("Default");
            Assert.Equal("", Fields()[0]);
            Click("Use its name");
            // Use its name makes the runes from the pair's name in capitals.
            Shows("Runes: ABYDOS");

            Click("Choose icon...");
            Shows("Search the game's items by name:");
            Type(0, "zzz");
            // A search with no match says so; Back returns to the style window.
            Shows("Nothing matches that.");
            Click("Back", "Choose icon...");
            Type(0, "tor");
            Assert.Contains("Torch", ImGui.Texts(ImGui.Kind.Button));
            // "tor" matches Torch and not Wood.
            Assert.DoesNotContain("Wood", ImGui.Texts(ImGui.Kind.Button));
            Click("Torch");
            Shows("Icon: Torch");

            Type(0, "#3366FF");
            Click("Save");
            Assert.True(ImGui.Has("Saved.") && Said() == "Saved.");
            // Every listed gate named Abydos carries the saved colour, runes and icon, so by
            // default both ends are styled.
            foreach (GateInfo g in GateClient.Gates.Where(g => g.Name == "Abydos"))
                Assert.Equal(("#3366FF", "ABYDOS", "Torch"), (g.Color, g.Runes, g.Icon));
            h.Run(1f);
            int[] runes = GateStyle.RunesFor("ABYDOS");
            // A second later, each of the nine chevrunes on b holds the mesh for its rune from
            // RunesFor.
            for (int i = 0; i < 9; i++) Assert.Same(GateStyle.RuneMesh(runes[i]), RuneOf(b, i));
            // With a colour set, the arrow uses a material whose name contains "Custom".
            Assert.Contains("Custom", b.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Arrow").sharedMaterial.name);

            // Not for both: only the listed end changes.
            Type(0, "#FF0000");
            ImGui.Flip("Apply to both gates of this pair");
            Engine.Frame();
            Click("Save");
            // Sorted because which end gets the new colour isn't fixed here; one keeps #3366FF and
            // the other has #FF0000.
            Assert.Equal(new[] { "#3366FF", "#FF0000" }, new[] { a, b }.Select(g => Zdo(g).GetString(GateStyle.KeyColor, "")).OrderBy(c => c));

            Click("Choose icon...");
            // The first Escape only leaves the icon picker, back to the style window; the second
            // closes everything and gives input back.
            Key(KeyCode.Escape);
            Shows("Colour of its chevrunes:");
            Key(KeyCode.Escape);
            Assert.Empty(ImGui.Windows);
            Assert.True(h.Player.TookInput);
        }

        /// <summary>
        /// Null when no pin has the name; throws if two do.
        /// </summary>
        static Minimap.PinData Pin(string name) => Minimap.instance.m_pins.SingleOrDefault(p => p.m_name == name);

        // A left click on the large map; how many clicks reached the map's own handling.
        static int MapClick(TeleportWorld on, bool shift = false) => MapClick(on.transform.position, shift);
        /// <summary>
        /// Returns 0 when the click was taken before the map's own handling and 1 when the map
        /// handled it.
        /// </summary>
        static int MapClick(Vector3 at, bool shift)
        {
            int before = Minimap.instance.m_ownClicks;
            if (shift) Input.Held.Add(KeyCode.LeftShift);
            Minimap.instance.ClickAt(at);
            // Shift is held only during the click and released before the frame.
            Input.Held.Remove(KeyCode.LeftShift);
            Engine.Frame();
            return Minimap.instance.m_ownClicks - before;
        }

        [Fact]
        public void Every_visible_gate_is_a_pin_kept_current_and_shift_click_dials_it()
        {
            h = Start();
            TeleportWorld here = Gate("Src", 0f);
            TeleportWorld beta = Gate("Beta", 20f);
            Gate("Far", 200f);
            Ready(here);
            // Far, 200 m off, gets no pin; Beta and Src do.
            Assert.Equal(new[] { "Beta", "Src" }, Minimap.instance.m_pins.Select(p => p.m_name).OrderBy(n => n));
            // By default gate pins use the SG1MapIcon texture.
            Assert.Equal("SG1MapIcon", Pin("Beta").m_icon.texture.name);

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Restyle and rename arrive as RPCs from the local peer; one frame later the pin is
            // renamed and uses the chosen icon's texture.
            rpc.HandleFromPeer(GameHost.LocalUid, "SG1_Style", Zdo(beta).m_uid, "", "", "Torch", false);
            rpc.HandleFromPeer(GameHost.LocalUid, "SG1_Rename", Zdo(beta).m_uid, "Gamma", false);
            Engine.Frame();
            Assert.Null(Pin("Beta"));
            Assert.Equal("icon_Torch", Pin("Gamma").m_icon.texture.name);

            // A plain click, or a shift-click off any gate pin, is the map's own.
            Assert.Equal(1, MapClick(beta));
            Assert.Equal(1, MapClick(new Vector3(60f, 0f, 60f), true));
            // Only a shift-click on a gate pin is taken, and it dials that gate from the one the
            // player stands at.
            Assert.Equal(0, MapClick(beta, true));
            Assert.Equal("Dialing Gamma...", Said());
            Assert.True(h.Logged("Dialed 'Src' -> 'Gamma'."));

            h.MovePlayer(new Vector3(0f, 0f, 40f));
            // At z 40 the player is 40 m from Src, so a shift-click is refused with a message.
            Assert.Equal(0, MapClick(here, true));
            Assert.Equal("Stand at a gate to dial from the map.", Said());

            ZNetScene.instance.Destroy(beta.gameObject);
            h.Run(2f);
            // Two seconds after Beta is destroyed its pin is gone.
            Assert.Equal("Src", Minimap.instance.m_pins.Single().m_name);
        }

        [Fact]
        public void Pins_follow_their_settings_and_with_a_vanilla_server_E_is_the_games_rename_and_nothing_is_pinned()
        {
            h = Start("Dialing.GateIconOnMap=false", "Dialing.PinIcon=Icon2");
            Ready(Gate("Src", 0f));
            // With GateIconOnMap off the pin uses the PinIcon type and the game's own sprite for
            // it.
            Assert.Equal(Minimap.PinType.Icon2, Pin("Src").m_type);
            Assert.Same(Minimap.instance.GetSprite(Minimap.PinType.Icon2), Pin("Src").m_icon);
            // Disposed here because Dispose only releases the host h holds last.
            h.Dispose();

            h = Start("Dialing.ShowGatePins=false");
            Ready(Gate("Src", 0f));
            // ShowGatePins off gives no pins at all.
            Assert.Empty(Minimap.instance.m_pins);
            h.Dispose();

            h = Start(GameHost.Mode.ClientOfVanillaServer);
            TeleportWorld here = Gate("Src", 0f);
            Ready(here);
            Use(here);
            // With a vanilla server E opens no window but the game's rename, and no pins are made.
            Assert.Empty(ImGui.Windows);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.Submit("Renamed");
            Assert.Equal("Renamed", here.GetText());
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void Pick_on_map_dials_from_the_picked_gate_and_ends_when_the_map_closes_or_the_player_walks_off()
        {
            h = Start();
            TeleportWorld here = Gate("Src", 0f);
            TeleportWorld beta = Gate("Beta", 20f);
            TeleportWorld gamma = Gate("Gamma", -20f);
            Ready(here);

            Use(here);
            Click("Pick on map");
            Assert.True(Minimap.IsOpen());
            // Pick on map opens the large map with a hint box naming the gate dialed from.
            Assert.Equal(new[] { "Click a gate to dial it from Src   (Esc to cancel)" }, ImGui.Texts(ImGui.Kind.Box));
            Assert.Equal(0, MapClick(beta));
            Assert.Equal("Dialing Beta...", Said());
            Assert.True(h.Logged("Dialed 'Src' -> 'Beta'."));
            // The click on Beta is taken, dials from Src and closes the map.
            Assert.False(Minimap.IsOpen());

            Use(gamma);
            Click("Pick on map");
            Map(Minimap.MapMode.None);
            Map(Minimap.MapMode.Large);
            // Closing the map ends pick mode; reopened, the hint is gone and the click goes to the
            // map.
            Assert.False(ImGui.Has("Click a gate"));
            Assert.Equal(1, MapClick(here));

            Map(Minimap.MapMode.None);
            Use(gamma);
            Click("Pick on map");
            // At (-20, 0, 25) the player is 25 m from Gamma, which ends pick mode as well.
            h.MovePlayer(new Vector3(-20f, 0f, 25f));
            Engine.Frame();
            Assert.False(ImGui.Has("Click a gate"));
            Assert.Equal(1, MapClick(here));
        }
    }
}
