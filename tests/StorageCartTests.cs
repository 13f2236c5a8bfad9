/*
 * Covers gate storage, the combined portal-and-workbench build piece and carts that cross a portal
 * with their player. Each test starts a GameHost through Start, places wooden portals and moves
 * the player. It then runs the host for some seconds so that portals link and chests sync. Finally
 * it checks container contents, the inventory GUI, hover text, build tables or cart positions.
 * Chest, Id and Said are small readers over a portal's inventory, its ZDO id and the on-screen
 * messages. PullThrough builds the cart scene shared by the last two cart tests, and ExitDistance
 * measures where the player lands.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 13 to 15: gate storage, the Portal and Workbench piece, carts that follow.
    public class StorageCartTests
    {
        // No water or tunnel frames to build: these jobs don't look at them.
        private static GameHost Start(GameHost.Mode mode, params string[] settings) =>
            Game.Start(mode, new[] { "Look.Interior=Vanilla", "Look.TravelScreen=Vanilla" }.Concat(settings).ToArray());

        /// <summary>
        /// Tests add items straight into this inventory, outside the GUI, so reaching the other end
        /// depends on the storage sync alone.
        /// </summary>
        private static Inventory Chest(TeleportWorld portal) => portal.GetComponent<Container>().m_inventory;

        /// <summary>
        /// The ZDO uid is the handle GateNet.RequestDial and RequestHangUp take to name a gate.
        /// </summary>
        private static ZDOID Id(Component c) => c.GetComponent<ZNetView>().GetZDO().m_uid;

        /// <summary>
        /// Matches a message's whole text exactly, so a message with more words around the expected
        /// ones doesn't count.
        /// </summary>
        private static bool Said(GameHost host, string text) => host.Messages.Shown.Any(m => m.text == text);

        /// <summary>
        /// Includes the rich-text key markup; the hover test requires the hover text to end with
        /// this exact line, so it must be the last line added.
        /// </summary>
        private const string StorageLine = "[<color=yellow><b>Shift+E</b></color>] Open storage";

        [Fact]
        public void Job13_shift_e_opens_the_gate_storage_and_the_hatch_follows_it()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                TeleportWorld a = host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "home");
                host.PlacePortal("portal_wood", new Vector3(200f, 0f, 50f), "home");
                host.MovePlayer(new Vector3(0f, 0f, 2f));
                // Eight seconds lets the game link the two portals named "home" before the hover
                // text and Shift+E are checked.
                host.Run(8f);

                Container chest = a.GetComponent<Container>();
                Assert.Equal("Gate storage", chest.m_name);
                // Comparing a tuple checks width 6 and height 4 in one assertion.
                Assert.Equal((6, 4), (chest.m_inventory.m_width, chest.m_inventory.m_height));

                // Both postfixes: the dial prompt and the storage line.
                string hover = a.GetHoverText();
                Assert.Contains("] Dial a gate", hover);
                Assert.EndsWith(StorageLine, hover);

                // Searches inactive children too; the height of its "Lid" before opening is the
                // reference for the lift check.
                Transform lid = a.GetComponentsInChildren<Transform>(true).First(t => t.name == "LidLeft");
                float shut = lid.Find("Lid").position.y;
                // The container must be the GUI's current one straight after the key press, before
                // any further frame runs.
                host.Press(KeyCode.E, KeyCode.LeftShift);
                Assert.Same(chest, InventoryGui.instance.m_currentContainer);
                host.Run(1f);
                Assert.True(lid.Find("Lid").position.y > shut + 0.1f);   // the lid lifts
                InventoryGui.instance.Hide();
                host.Run(1f);
                // A second after the GUI is hidden, LidLeft is back at exactly its rest rotation.
                Assert.Equal(Quaternion.identity, lid.localRotation);
            }
        }

        [Fact]
        public void Linked_storage_syncs_the_later_save_wins_and_an_open_other_end_refuses()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                TeleportWorld a = host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "home");
                TeleportWorld b = host.PlacePortal("portal_wood", new Vector3(200f, 0f, 50f), "home");
                host.MovePlayer(new Vector3(0f, 0f, 2f));
                // Seven seconds links the pair before any item is added.
                host.Run(7f);

                // Frame by frame, so the next sync is known to be two seconds off.
                Chest(a).AddItem("Wood", 5);
                // At most 90 frames, stopping on the first frame B shows the wood; that leaves the
                // test just past a sync, with the next one two seconds off.
                for (int i = 0; i < 90 && Chest(b).CountItems("$item_wood") == 0; i++) Engine.Frame();
                Assert.Equal(5, Chest(b).CountItems("$item_wood"));

                // Both ends written before the next sync: the later one (B) is what both keep.
                Chest(a).AddItem("Coins", 3);
                // One frame between the two writes makes B's change the later one.
                Engine.Frame();
                Chest(b).AddItem("Torch", 1);
                // 2.5 s covers the next sync. A held 5 wood and 3 coins, B held 5 wood and 1
                // torch; B's content wins, so both ends end with 5 wood, 1 torch and no coins.
                host.Run(2.5f);
                foreach (TeleportWorld end in new[] { a, b })
                {
                    Assert.Equal(0, Chest(end).CountItems("$item_coins"));
                    Assert.Equal(1, Chest(end).CountItems("$item_torch"));
                    Assert.Equal(5, Chest(end).CountItems("$item_wood"));
                }

                // Someone else has B open: Shift+E at A is refused until they close it.
                b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
                host.Run(2.5f);
                host.Press(KeyCode.E, KeyCode.LeftShift);
                Assert.True(Said(host, "The other end's storage is open"));
                // After the refusal no container is left open in the GUI.
                Assert.Null(InventoryGui.instance.m_currentContainer);
                b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 0);
                host.Run(2.5f);
                host.Press(KeyCode.E, KeyCode.LeftShift);
                Assert.Same(a.GetComponent<Container>(), InventoryGui.instance.m_currentContainer);

                // B removed while open: A, left with no partner, is no longer refused.
                InventoryGui.instance.Hide();
                // B is marked in use and then destroyed, so a partner that no longer exists must
                // not keep A locked.
                b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
                host.Run(2.5f);
                ZNetScene.instance.Destroy(b.gameObject);
                host.Run(2.5f);
                host.Press(KeyCode.E, KeyCode.LeftShift);
                Assert.Same(a.GetComponent<Container>(), InventoryGui.instance.m_currentContainer);
            }
        }

        [Fact]
        public void A_dial_shows_the_destination_chest_and_gives_the_source_its_own_back()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                TeleportWorld a = host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "alpha");
                TeleportWorld b = host.PlacePortal("portal_wood", new Vector3(60f, 0f, 0f), "beta");
                host.MovePlayer(new Vector3(0f, 0f, 2f));
                host.Run(7f);
                Chest(a).AddItem("Coins", 3);
                Chest(b).AddItem("Stone", 4);
                // Half a second lets both chests settle before the dial, so each end starts with
                // only its own items.
                host.Run(0.5f);

                // While dialed, A's chest shows B's contents: 4 stone and none of A's 3 coins.
                GateNet.RequestDial(Id(a), Id(b));
                host.Run(0.2f);
                Assert.True(host.Logged("Dialed 'alpha' -> 'beta'."));
                Assert.Equal(4, Chest(a).CountItems("$item_stone"));
                Assert.Equal(0, Chest(a).CountItems("$item_coins"));

                // Added at A during the dial and hung up before any sync: it goes to B; A gets its own back.
                Chest(a).AddItem("Wood", 2);
                GateNet.RequestHangUp(Id(a));
                // Wood added at A during the dial belongs to B. After hanging up, A holds only its
                // 3 coins again, a single item entry, while B keeps its stone plus the 2 wood.
                host.Run(0.2f);
                Assert.Equal(3, Chest(a).CountItems("$item_coins"));
                Assert.Equal(1, Chest(a).NrOfItems());
                Assert.Equal(4, Chest(b).CountItems("$item_stone"));
                Assert.Equal(2, Chest(b).CountItems("$item_wood"));
            }
        }

        [Fact]
        public void Switched_off_storage_and_combo_piece_leave_the_game_as_it_is()
        {
            // Both features switched off by settings for this one game.
            using (GameHost host = Start(GameHost.Mode.HostGame, "Storage.Enabled=false", "Portals.PortalAndWorkbench=false"))
            {
                TeleportWorld a = host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "home");
                host.MovePlayer(new Vector3(0f, 0f, 2f));
                host.Run(2f);
                Assert.Null(a.GetComponent<Container>());
                // The ring is still added, so only storage is turned off, not the gate look.
                Assert.NotNull(a.GetComponentInChildren<GateRing>(true));
                Assert.DoesNotContain(a.GetComponentsInChildren<Transform>(true), t => t.name == "StorageHatch");
                Assert.DoesNotContain("Open storage", a.GetHoverText());

                // With the combo piece off, its prefab is neither registered with ZNetScene nor
                // put on the hammer's list.
                Assert.Null(ZNetScene.instance.GetPrefab(ComboPiece.PrefabName));
                Assert.DoesNotContain(host.Player.m_buildPieces.m_pieces, p => p.name == ComboPiece.PrefabName);
            }
        }

        [Fact]
        public void Job14_the_portal_and_workbench_piece_builds_one_workbench_beside_the_portal()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                List<GameObject> hammer = host.Player.m_buildPieces.m_pieces;
                // Single also proves the piece is listed only once.
                GameObject combo = hammer.Single(p => p.name == ComboPiece.PrefabName);
                Piece piece = combo.GetComponent<Piece>();
                Assert.Equal("Portal and Workbench", piece.m_name);
                Assert.False(string.IsNullOrEmpty(piece.m_description));
                // Sums amounts over all requirements, so the test checks that the totals match,
                // not that the two lists match per resource.
                int Cost(GameObject go) => go.GetComponent<Piece>().m_resources.Sum(r => r.m_amount);
                Assert.Equal(Cost(hammer.First(p => p.name == "portal_wood")) + Cost(hammer.First(p => p.name == "piece_workbench")), Cost(combo));

                // Ground level 2 while the piece is placed at height 2.5; the expected bench
                // height below is 2, the ground level, not the placement height.
                ZoneSystem.instance.m_groundLevel = 2f;
                host.Player.PlacePiece(piece, new Vector3(10f, 2.5f, 0f), Quaternion.Euler(0f, 90f, 0f), false);
                // A later piece beside it adds no second workbench.
                host.Player.PlacePiece(hammer.First(p => p.name == "portal_wood").GetComponent<Piece>(), new Vector3(10.5f, 2.5f, 0f), Quaternion.identity, false);
                host.Run(0.5f);

                // Single over every CraftingStation in the scene proves the second portal nearby
                // added no bench.
                CraftingStation bench = Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).Single();
                // Rotating Vector3.right by 90° of yaw gives (0, 0, -1), so the bench is expected
                // 3.6 m from (10, 2, 0), at (10, 2, -3.6).
                Vector3 expected = new Vector3(10f, 2f, 0f) + Quaternion.Euler(0f, 90f, 0f) * Vector3.right * 3.6f;
                Assert.True(Vector3.Distance(expected, bench.transform.position) < 0.01f, bench.transform.position.ToString());
                // The workbench is credited to the player who placed the combo piece.
                Assert.Equal(host.Player.GetPlayerID(), bench.GetComponent<Piece>().GetCreator());

                // Back to the menu and into a world again: the piece is still listed once.
                Object.Destroy(ZNetScene.instance);
                host.Run(0.1f);
                new GameObject("_GameMain2").AddComponent<ZNetScene>();
                host.Player.UpdateAvailablePiecesList();
                Assert.Single(hammer, p => p.name == ComboPiece.PrefabName);
                Assert.Single(host.Player.m_availablePieces, p => p.m_name == "Portal and Workbench");
            }
        }

        [Fact]
        public void The_piece_joins_any_tool_that_has_the_portal_for_players_who_know_the_portal()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                GameObject portal = ZNetScene.instance.GetPrefab("portal_wood");
                GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
                // Two tools built on the spot: one whose table holds the wooden portal and one
                // holding only the workbench.
                PieceTable withPortal = new GameObject("tool1").AddComponent<PieceTable>();
                withPortal.m_pieces.Add(portal);
                PieceTable without = new GameObject("tool2").AddComponent<PieceTable>();
                without.m_pieces.Add(bench);

                host.Player.m_buildPieces = withPortal;
                host.Player.UpdateAvailablePiecesList();
                // Updating the available pieces puts the combo prefab into the portal tool's own
                // table.
                Assert.Contains(ComboPiece.Prefab, withPortal.m_pieces);
                Assert.Contains(host.Player.m_availablePieces, p => p.m_name == "Portal and Workbench");

                host.Player.m_buildPieces = without;
                host.Player.UpdateAvailablePiecesList();
                // A table without the portal never gets the combo.
                Assert.DoesNotContain(ComboPiece.Prefab, without.m_pieces);

                // A player who doesn't know the portal doesn't learn the piece.
                host.Player.m_knownRecipes.Clear();
                host.Player.m_buildPieces = withPortal;
                host.Player.UpdateAvailablePiecesList();
                // With known recipes cleared nothing is available at all, the combo included.
                Assert.Empty(host.Player.m_availablePieces);
            }
        }

        // A linked pair facing +z, the player pulling a cart in front of A; steps through and waits.
        private static (Vagon cart, Vector3 cartStart) PullThrough(GameHost host, bool withCart = true)
        {
            TeleportWorld a = host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "home");
            host.PlacePortal("portal_wood", new Vector3(100f, 0f, 0f), "home");
            // Links the two "home" portals at once instead of waiting for the game's periodic
            // link.
            global::Game.instance.ConnectPortals();
            host.MovePlayer(new Vector3(0f, 0f, 1f), 180f);
            // The cart stands 2.5 m beyond the player, both turned 180°.
            Vagon cart = host.Place("Cart", new Vector3(0f, 0f, 3.5f), 180f).GetComponent<Vagon>();
            host.Run(7f);
            if (withCart) cart.AttachTo(host.Player.gameObject);
            // One frame after attaching, so the recorded start position is the cart's position
            // once attached.
            Engine.Frame();
            Vector3 cartStart = cart.transform.position;
            a.Teleport(host.Player);
            // Six seconds covers the teleport load and the player's arrival.
            host.Run(6f);
            return (cart, cartStart);
        }

        /// <summary>
        /// Distance from the exit portal at (100, 0, 0) to a point 1 m below the player's position.
        /// </summary>
        private static float ExitDistance(GameHost host) =>
            Vector3.Distance(new Vector3(100f, 0f, 0f), host.Player.transform.position - Vector3.up);

        [Fact]
        public void Job15_a_pulled_cart_follows_its_player_through_the_portal()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                (Vagon cart, _) = PullThrough(host);
                // With a cart the player lands 6.5 m out, 5.5 m further than the 1 m seen when the
                // cart stays behind.
                Assert.Equal(1f + 5.5f, ExitDistance(host), 2);
                ZDO zdo = cart.m_nview.GetZDO();
                // Read from the cart's ZDO: it must be within 4 m of the player at the exit.
                Assert.True(Vector3.Distance(zdo.GetPosition(), host.Player.transform.position) < 4f, zdo.GetPosition().ToString());
                // The cart is still attached to the same player after the crossing.
                Assert.Same(host.Player.gameObject, cart.m_attachedObject);
            }
        }

        [Fact]
        public void A_cart_move_more_than_25_m_from_the_sender_is_refused()
        {
            using (GameHost host = Start(GameHost.Mode.HostGame))
            {
                GameObject go = host.Place("Cart", new Vector3(0f, 0f, 0f));
                // The peer sending the move stands at (300, 0, 0), 300 m from the cart.
                host.AddPeer(2002L, "Other", new Vector3(300f, 0f, 0f));
                host.Run(1f);
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();

                // The target (330, 0, 0) is 30 m from the sender, past 25 m, so the cart stays at
                // the origin.
                ZRoutedRpc.instance.HandleFromPeer(2002L, "SG1_MoveCart", zdo.m_uid, new Vector3(330f, 0f, 0f), Quaternion.identity);
                host.Run(0.2f);
                Assert.Equal(Vector3.zero, go.transform.position);

                // The target (310, 0, 0) is 10 m from the sender and is applied, although it is
                // 310 m from the cart; the limit is measured from the sender, not from the cart.
                ZRoutedRpc.instance.HandleFromPeer(2002L, "SG1_MoveCart", zdo.m_uid, new Vector3(310f, 0f, 0f), Quaternion.identity);
                host.Run(0.2f);
                Assert.Equal(new Vector3(310f, 0f, 0f), go.transform.position);
            }
        }

        [Fact]
        public void Without_carts_follow_or_on_a_vanilla_server_the_cart_stays_behind()
        {
            // Two cases in turn: the feature off in a host game, and the feature on while a client
            // of a vanilla server.
            foreach (var (mode, setting) in new[] { (GameHost.Mode.HostGame, "Portals.CartsFollow=false"),
                                                   (GameHost.Mode.ClientOfVanillaServer, "Portals.CartsFollow=true") })
            {
                using (GameHost host = Start(mode, setting))
                {
                    (Vagon cart, Vector3 cartStart) = PullThrough(host);
                    // In both cases the player lands at the plain 1 m. The cart keeps its start
                    // position, is no longer attached, and no SG1_MoveCart call was kept by the
                    // RPC layer.
                    Assert.Equal(1f, ExitDistance(host), 2);
                    Assert.Equal(cartStart, cart.transform.position);
                    Assert.Null(cart.m_attachedObject);
                    Assert.DoesNotContain(ZRoutedRpc.instance.Kept, k => k.method == "SG1_MoveCart");
                }
            }
        }
    }
}
