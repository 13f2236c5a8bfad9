/*
 * Tests the server side of dialing and each character's gate memory by calling routed RPCs as the
 * local client or as an added peer, then reading portal ZDOs, kept outgoing calls and shown
 * messages. Every game places wood portals along x and waits about 6 s for same-name portals to
 * link before dialing. Links writes a row as "name>index" pairs, so one string checks a whole
 * dial, park or restore, and a -1 marks a gate with no partner in the row.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 6 to 9 and 18, driven through ZRoutedRpc as the plug-in's clients call the server.
    public class NetworkTests
    {
        private static ZDO Zdo(TeleportWorld p) => p.m_nview.GetZDO();
        private static ZDOID Id(TeleportWorld p) => Zdo(p).m_uid;
        private static string Tag(TeleportWorld p) => Zdo(p).GetString(ZDOVars.s_tag);
        /// <summary>
        /// At(0f) is 3 m in front of a gate placed at At(0f, 0f); At(0f, 20f) is 20 m from it.
        /// </summary>
        private static Vector3 At(float x, float z = 3f) => new Vector3(x, 0f, z);
        private static void Call(string rpc, params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(rpc, args);
        /// <summary>
        /// Time advances in 0.25 s steps, so timers are checked at that grain.
        /// </summary>
        private static void Wait(float seconds) => Engine.Run(seconds, 0.25f);
        /// <summary>
        /// Counts kept outgoing calls of one method to one target.
        /// </summary>
        private static int Sent(string rpc, long to) => ZRoutedRpc.instance.Kept.Count(k => k.method == rpc && k.target == to);
        private static string[] Shown(GameHost host) => host.Messages.Shown.Select(m => m.text).ToArray();

        /// <summary>Each gate's name and the index of the gate it is connected to (-1: none).</summary>
        private static string Links(params TeleportWorld[] g) => string.Join(" ", g.Select(p => Tag(p) + ">" +
            System.Array.FindIndex(g, o => Id(o) == Zdo(p).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))));

        /// <summary>A game without gate art, water and tunnel (not what these jobs are about).</summary>
        private static GameHost Start(GameHost.Mode mode, params string[] settings) => Game.Start(mode,
            new[] { "Look.Reskin=false", "Look.Interior=Vanilla", "Look.TravelScreen=Vanilla" }.Concat(settings).ToArray());

        private static GameHost Host(params string[] settings) => Start(GameHost.Mode.HostGame, settings);

        /// <summary>
        /// Portals sit at z 0; two with the same name link to each other.
        /// </summary>
        private static TeleportWorld[] Place(GameHost host, params (float x, string name)[] gates) =>
            gates.Select(g => host.PlacePortal("portal_wood", At(g.x, 0f), g.name)).ToArray();

        [Fact]
        public void Hello_is_answered_or_given_up_on_a_vanilla_server()
        {
            using (GameHost host = Host())
            {
                Assert.True(GateClient.ServerHasMod && host.Logged("The server has PortalHeim SG1 0.11.0: dialing is on."));
                TeleportWorld[] g = Place(host, (5f, "a"), (300f, "b"));
                Wait(7f);
                // Both gates reach the client's list, even the one 300 m off; IDs are sorted
                // before comparing.
                Assert.Equal(g.Select(Id), GateClient.Gates.Select(i => i.Id).OrderBy(i => i.ID));
            }
            using (GameHost host = Start(GameHost.Mode.ClientOfVanillaServer))
            {
                Wait(38f);
                // Against a vanilla server the hello keeps being resent: 8 by 38 s, before giving
                // up.
                Assert.Equal(8, Sent("SG1_Hello", GameHost.ServerUid));
                Assert.False(host.Logged("The server didn't answer"));
                Wait(8f); // gives up at 40 s, or 45 s when the float clock lands the 40 s check just short
                Assert.True(host.Logged("The server didn't answer: it doesn't have PortalHeim SG1, so dialing and gate pins are off here."));
                int hellos = Sent("SG1_Hello", GameHost.ServerUid);
                Assert.InRange(hellos, 8, 9);
                Wait(30f);
                // After giving up, no more hellos go out.
                Assert.Equal(hellos, Sent("SG1_Hello", GameHost.ServerUid));
            }
        }

        [Fact]
        public void Dial_pairs_two_gates_sets_partners_aside_and_hang_up_restores()
        {
            using (GameHost host = Host())
            {
                TeleportWorld[] g = Place(host, (0f, "home"), (100f, "home"), (300f, "far"), (400f, "far"));
                TeleportWorld a = g[0], a2 = g[1], b = g[2], b2 = g[3];
                Wait(6f);
                Assert.Equal("home>1 home>0 far>3 far>2", Links(g));
                // The 7 wood in b lets the test see its contents reach a while dialed and return
                // on hang-up.
                b.GetComponent<Container>().m_inventory.AddItem("Wood", 7);
                host.MovePlayer(At(0f));
                int lists = Sent("SG1_Gates", 0L);

                // Dialing sends a fresh gate list at once.
                Call("SG1_Dial", Id(a), Id(b));
                Assert.True(Sent("SG1_Gates", 0L) > lists);
                Wait(10f);
                // The back-reference \1 makes a and b share one "~sg1:" tag and link, while a2 and
                // b2 get distinct "~sg1park:" tags and no link.
                Assert.Matches(@"^(~sg1:\S+)>2 ~sg1park:\S+>-1 \1>0 ~sg1park:\S+>-1$", Links(g));
                Assert.NotEqual(Tag(a2), Tag(b2));
                Assert.Contains("\"home\"", a2.GetHoverText());   // a gate set aside shows its own name
                Assert.Equal(7, a.GetComponent<Container>().m_inventory.CountItems("$item_wood"));
                Assert.Equal(GateState.Dialing, GateClient.Gates.Single(i => i.Id == Id(a)).State);
                // An ongoing dial sends no more lists in the next 4 s.
                lists = Sent("SG1_Gates", 0L);
                Wait(4f);
                Assert.Equal(lists, Sent("SG1_Gates", 0L));

                // Hanging up from b restores both old pairs at once; within a second a is empty
                // and b has its wood back.
                Call("SG1_HangUp", Id(b));
                Assert.Equal("home>1 home>0 far>3 far>2", Links(g));
                Assert.True(Sent("SG1_Gates", 0L) > lists);
                Wait(1f);
                Assert.Equal(0, a.GetComponent<Container>().m_inventory.NrOfItems());
                Assert.Equal(7, b.GetComponent<Container>().m_inventory.CountItems("$item_wood"));
            }
        }

        [Fact]
        public void Each_refusal_reaches_the_sender()
        {
            using (GameHost host = Host())
            {
                // a and b stand alone and the two "c" gates link.
                TeleportWorld[] g = Place(host, (0f, "a"), (50f, "b"), (100f, "c"), (150f, "c"));
                ZDOID a = Id(g[0]), b = Id(g[1]), c = Id(g[2]), c2 = Id(g[3]);
                Wait(6f);
                host.MovePlayer(At(0f));
                DialMenu.DialFrom(g[0], GateClient.Gates.Single(i => i.Id == a));   // as the window dials: the refusal shows last
                // An unknown ID gives "That gate is gone."; hanging up an undialed gate gives
                // "This gate isn't dialed."
                Call("SG1_Dial", a, new ZDOID(GameHost.LocalUid, 99999u));
                Call("SG1_HangUp", a);
                // From 20 m the dial is refused; from 3 m it succeeds silently, and then a, now
                // connected, can't dial c.
                host.MovePlayer(At(0f, 20f));
                Call("SG1_Dial", a, b);
                host.MovePlayer(At(0f));
                Call("SG1_Dial", a, b);
                Call("SG1_Dial", a, c);
                // From c, b is busy with a, and c can't dial its own partner c2.
                host.MovePlayer(At(100f));
                Call("SG1_Dial", c, b);
                Call("SG1_Dial", c, c2);
                // With linked gates barred, c is refused as linked and a then finds c busy.
                Call("SG1_HangUp", a);
                PortalHeimSG1Plugin.AllowDialingLinkedGates.Value = false;
                Call("SG1_Dial", c, a);
                host.MovePlayer(At(0f));
                Call("SG1_Dial", a, c);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
                Call("SG1_Dial", a, b);
                PortalHeimSG1Plugin.DialingEnabled.Value = false;
                Call("SG1_Dial", a, b);
                // Each refusal shows once, in call order; successful dials and hang-ups add no
                // message.
                Assert.Equal(new[]
                {
                    "Dialing a...", "That is this gate.", "That gate is gone.", "This gate isn't dialed.", "You are too far from the gate.",
                    "This gate is already connected.", "That gate is busy.", "These two gates are already connected.",
                    "This gate is already connected.", "That gate is busy.", "Portals are blocked in this world.",
                    "Dialing is switched off on this server.",
                }, Shown(host));
                // a and b end unlinked after the hang-up and the c pair holds.
                Assert.Equal("a>-1 b>-1 c>3 c>2", Links(g));
            }
        }

        [Fact]
        public void Dial_closes_when_idle_after_its_longest_or_a_gate_is_gone()
        {
            using (GameHost host = Host("Dialing.CloseAfterIdleSeconds=5", "Dialing.MaxOpenSeconds=20"))
            {
                TeleportWorld[] g = Place(host, (0f, "a"), (40f, "a"), (300f, "b"));
                ZDOID a = Id(g[0]), b = Id(g[2]);
                Wait(6f);
                host.MovePlayer(At(0f));
                Call("SG1_Dial", a, b);
                // At 16 m the dial counts as idle: still connected at 4 s, closed with the "a"
                // pair back by 7 s.
                host.MovePlayer(At(0f, 16f));
                Wait(4f);
                Assert.EndsWith(">0", Links(g));
                Wait(3f);
                Assert.Equal("a>1 a>0 b>-1", Links(g));

                // Staying at the gate keeps it busy, so only the 20 s cap closes it: open at 18 s,
                // closed by 22 s.
                host.MovePlayer(At(0f));
                Call("SG1_Dial", a, b);
                Wait(18f);
                Assert.EndsWith(">0", Links(g));
                Wait(4f);
                Assert.Equal("a>1 a>0 b>-1", Links(g));

                Call("SG1_Dial", a, b);
                // Destroying b ends the dial within 2 s; the client list then has no dialing gate
                // and no b.
                ZNetScene.instance.Destroy(g[2].gameObject);
                Wait(2f);
                Assert.Equal("a>1 a>0", Links(g[0], g[1]));
                Assert.DoesNotContain(GateClient.Gates, i => i.State == GateState.Dialing || i.Name == "b");
            }
        }

        [Fact]
        public void Gates_left_mid_dial_are_put_back_after_start()
        {
            using (GameHost host = Host())
            {
                // A world saved mid-dial: a dialed pair and the gate set aside, each keeping its own name.
                TeleportWorld[] g = Place(host, (0f, "~sg1:1:1111"), (300f, "~sg1:1:1111"), (100f, "~sg1park:2:2222"));
                // The saved state lives under two hashed ZDO keys: the original name and the old
                // partner's key, empty for none.
                int orig = "sg1_orig".GetStableHashCode(), partner = "sg1_partner".GetStableHashCode();
                // Each tuple is gate index, stored original and old partner index: g[0] and g[2]
                // were the "home" pair, g[1] stood alone.
                foreach ((int i, string name, int old) in new[] { (0, "o:home", 2), (1, "o:far", -1), (2, "o:home", 0) })
                {
                    Zdo(g[i]).Set(orig, name);
                    Zdo(g[i]).Set(partner, old < 0 ? "" : GateClient.Key(Id(g[old])));
                }
                Zdo(g[0]).SetConnection(ZDOExtraData.ConnectionType.Portal, Id(g[1]));
                Zdo(g[1]).SetConnection(ZDOExtraData.ConnectionType.Portal, Id(g[0]));
                // At 4.5 s the mid-dial state is still there; by 7.5 s names are back, the home
                // pair relinks and "far" stands alone.
                Wait(4.5f);
                Assert.Equal("~sg1:1:1111>1 ~sg1:1:1111>0 ~sg1park:2:2222>-1", Links(g));
                Wait(3f);
                Assert.Equal("home>2 far>-1 home>0", Links(g));
                // Restoring clears the stored original, and one log line counts all 3 gates.
                Assert.Equal("", Zdo(g[0]).GetString(orig, ""));
                Assert.Single(host.Log.Lines, l => l.Contains("Put the names back on 3 gate(s) left mid-dial."));
            }
        }

        [Fact]
        public void Rename_and_style_clean_up_reach_the_pair_and_answer()
        {
            using (GameHost host = Host())
            {
                TeleportWorld[] g = Place(host, (0f, "a"), (50f, "c"), (100f, "c"), (150f, "d"), (200f, "target"));
                ZDOID a = Id(g[0]), c = Id(g[1]), d = Id(g[3]);
                Wait(6f);
                host.MovePlayer(At(0f));
                // Names are trimmed and cut to 24 characters, giving "A very long gate name, o";
                // with true c's partner is renamed too, and d links to the other "target".
                Call("SG1_Rename", a, "   A very long gate name, over 24  ", false);
                Call("SG1_Rename", c, " pair ", true);
                Call("SG1_Rename", d, "target", false);
                Assert.Equal("A very long gate name, o>-1 pair>2 pair>1 target>4 target>3", Links(g));
                Call("SG1_Dial", a, d);
                Call("SG1_Rename", a, "other", false);
                // The rename of a dialed gate is refused, so it keeps its "~sg1:" tag.
                Assert.StartsWith("~sg1:", Tag(g[0]));

                string Style(TeleportWorld p) => string.Join("|", new[] { "sg1_color", "sg1_runes", "sg1_icon" }.Select(k => Zdo(p).GetString(k.GetStableHashCode())));
                // Runes are upper-cased, non-letters and "é" dropped, and kept to nine:
                // "ABCDFGHIJ". With true the style reaches c's partner.
                Call("SG1_Style", c, "#ff8000", "Abc-12 défghijklm", "TrophyDeer", true);
                Assert.Equal("#ff8000|ABCDFGHIJ|TrophyDeer", Style(g[1]));
                Assert.Equal(Style(g[1]), Style(g[2]));
                // A bad colour, empty runes and a 49-character icon all end blank; false leaves
                // the partner's style alone.
                Call("SG1_Style", c, "not a colour", "", new string('x', 49), false);
                Assert.Equal("||", Style(g[1]));
                Assert.Equal("#ff8000|ABCDFGHIJ|TrophyDeer", Style(g[2]));
                Assert.Equal(new[] { "Renamed.", "Renamed.", "Renamed.", "Hang up first: a gate can't be renamed while it is dialed.", "Saved.", "Saved." },
                             Shown(host));
            }
        }

        [Fact]
        public void Each_character_keeps_its_own_memory()
        {
            using (GameHost host = Host())
            {
                ZDOID near = Id(host.PlacePortal("portal_wood", At(20f, 0f), "near"));
                ZDOID far = Id(host.PlacePortal("portal_wood", At(900f, 0f), "far"));
                host.Player.PlacePiece(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>(), At(500f, 0f), Quaternion.identity, false);
                // The player-built portal is the only loaded one besides the two placed.
                ZDOID built = Id(GateRegistry.Loaded().Single(p => Id(p) != near && Id(p) != far));
                Wait(2f);
                Assert.True(GateClient.IsVisited(near) && GateClient.IsVisited(built) && !GateClient.IsVisited(far));
                // This is the character's own dictionary, so the writes below land in it.
                var saved = host.Player.m_customData;

                GateClient.SetFavorite(far, true);
                GateClient.SetHome(near, true);
                // Six dials then the third again keep five, newest first: 2, 5, 4, 3, 1; dialed[0]
                // drops out.
                ZDOID[] dialed = Enumerable.Range(1, 6).Select(i => new ZDOID(GameHost.LocalUid, (uint)i)).ToArray();
                foreach (ZDOID id in dialed.Append(dialed[2])) GateClient.NoteDialed(id);
                Assert.Equal(string.Join(";", new[] { 2, 5, 4, 3, 1 }.Select(i => GateClient.Key(dialed[i]))), saved["PortalHeimSG1.Recent"]);

                // A second character brings only a Seen entry for far, so it knows far but not
                // near and has no favourite, home or recent.
                Spawn(7002L, new Dictionary<string, string> { ["PortalHeimSG1.Seen"] = GateClient.Key(far) });
                Assert.True(GateClient.IsVisited(far) && !GateClient.IsVisited(near));
                Assert.False(GateClient.IsFavorite(far) || GateClient.IsHome(near) || GateClient.RecentRank(dialed[2]) >= 0);

                // The first character's data brings its marks back: dialed[2] ranks 0, dialed[1]
                // 4, and the dropped dialed[0] -1.
                Spawn(7001L, saved);
                Assert.True(GateClient.IsVisited(built) && GateClient.IsFavorite(far) && GateClient.IsHome(near));
                Assert.Equal(new[] { 0, 4, -1 }, new[] { dialed[2], dialed[1], dialed[0] }.Select(GateClient.RecentRank));
            }
        }

        /// <summary>The character logs out; another (with its saved data) spawns far from every gate.</summary>
        private static void Spawn(long id, Dictionary<string, string> data)
        {
            // The old player is gone and half a second passes before the new one becomes current.
            Object.Destroy(Player.m_localPlayer.gameObject);
            Wait(0.5f);
            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_playerID = id;
            player.m_customData = data;
            // At 3000 m along x the new character is far from every gate placed here.
            player.transform.position = At(3000f);
            Player.m_localPlayer = player;
            Wait(1.5f);
        }

        [Fact]
        public void Dedicated_server_builds_no_art_and_serves_a_remote_peer()
        {
            using (GameHost host = Game.Start(GameHost.Mode.DedicatedServer, "Dialing.CloseAfterIdleSeconds=5"))
            {
                TeleportWorld[] g = Place(host, (0f, "a"), (300f, "b"));
                ZDOID a = Id(g[0]), b = Id(g[1]);
                Wait(6f);
                // A dedicated server builds no ring, plays nothing and logs no water or sound
                // loading.
                Assert.Empty(Object.FindObjectsByType<GateRing>(FindObjectsSortMode.None));
                Assert.Empty(AudioSource.History);
                Assert.False(host.Logged("Water ready") || host.Logged("sound(s) ready"));

                ZNetPeer peer = host.AddPeer(2002L, "Remote", At(0f));
                void From(string method, params object[] args) => ZRoutedRpc.instance.HandleFromPeer(peer.m_uid, method, args);
                // First argument of the newest kept call of that method to the peer.
                object Last(string method) => ZRoutedRpc.instance.Kept.Last(k => k.target == peer.m_uid && k.method == method).args[0];
                // The hello is acknowledged with the version it carried; the gate list package
                // starts with 2 here, with two gates placed.
                From("SG1_Hello", "0.11.0");
                Assert.Equal("0.11.0", Last("SG1_HelloAck"));
                Assert.Equal(2, new ZPackage(((ZPackage)Last("SG1_Gates")).GetArray()).ReadInt());

                // Refusals go back to the peer as SG1_Result.
                From("SG1_Dial", a, a);
                Assert.Equal("That is this gate.", Last("SG1_Result"));
                peer.m_refPos = At(0f, 20f);
                From("SG1_Dial", a, b);
                Assert.Equal("You are too far from the gate.", Last("SG1_Result"));
                peer.m_refPos = At(0f);
                From("SG1_Dial", a, b);
                Assert.EndsWith(">0", Links(g));
                // At 50 m the dial goes idle and closes within 8 s.
                peer.m_refPos = At(0f, 50f);
                Wait(8f);
                Assert.Equal("a>-1 b>-1", Links(g));
            }
        }
    }
}
