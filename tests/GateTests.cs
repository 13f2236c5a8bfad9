/*
 * Tests the gate built over each placed portal: its parts and settings, how a linked gate dials
 * open and shuts, incoming gates under each Sound.IncomingGate value, the F8 preview, lock order
 * by portal type, and sound loading. Each test starts a host, places portals, moves the player and
 * advances time, then checks child transforms, material names, renderer flags and the AudioSource
 * history. Sounds are counted only within 3 m of a gate, so gates 20 m apart never share a count.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 2 to 5: gates on portals, the gate coming alive, the preview key and the sounds.
    public class GateTests
    {
        /// <summary>
        /// A player at Away stands 20 m from Here and about 28 m from Far.
        /// </summary>
        static readonly Vector3 Here = Vector3.zero, Far = new Vector3(20f, 0f, 0f), Away = new Vector3(0f, 0f, 20f);
        /// <summary>
        /// Two metres in front of a gate at Here, close enough for it to dial open.
        /// </summary>
        static readonly Vector3 AtGate = new Vector3(0f, 0f, 2f);

        // No tunnel (and, where the test doesn't look at it, no water) to paint keeps each start quick.
        const string NoTunnel = "Look.TravelScreen=Vanilla", NoWater = "Look.Interior=Vanilla";
        /// <summary>
        /// NoTunnel goes after the test's own settings, so every game here starts without the
        /// tunnel.
        /// </summary>
        static GameHost Start(params string[] settings) => Game.Start(GameHost.Mode.HostGame, settings.Append(NoTunnel).ToArray());

        static Transform Gate(TeleportWorld p) => p.transform.Find("SG1Gate");
        /// <summary>
        /// Tests expect "SG1ChevruneOn" for a lit arrow and "SG1ChevruneDim" for an unlit one.
        /// </summary>
        static string Look(TeleportWorld p, int i) => Gate(p).Find($"Chevrune{i}/Arrow").GetComponent<MeshRenderer>().sharedMaterial.name;
        /// <summary>
        /// Gives null instead of throwing when there is no Water child, as with
        /// Look.Interior=Vanilla.
        /// </summary>
        static MeshRenderer Water(TeleportWorld p) => Gate(p).Find("Water")?.GetComponent<MeshRenderer>();
        /// <summary>
        /// Passing true also finds renderers on inactive objects, so the swirl is found whether
        /// shown or not.
        /// </summary>
        static ParticleSystemRenderer[] Swirl(TeleportWorld p) => p.m_target_found.GetComponentsInChildren<ParticleSystemRenderer>(true);

        /// <summary>When <paramref name="clip"/> started playing at the gate of <paramref name="p"/>.</summary>
        static float[] Played(string clip, TeleportWorld p) => AudioSource.History
            .Where(h => h.clip == clip && Vector3.Distance(h.position, p.transform.position) < 3f).Select(h => h.time).ToArray();

        /// <summary>A real PCM WAV file: 8 kHz, mono, 16 bit, <paramref name="seconds"/> long.</summary>
        static void Wav(string path, float seconds)
        {
            // For 2 s, 16000 samples make 32000 data bytes and a RIFF size of 36 + 32000 = 32036.
            const int rate = 8000;
            int samples = (int)(rate * seconds);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                // Byte rate is rate * 2 and block align 2 because each mono frame is one 16-bit
                // sample.
                w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples * 2);
                // A sawtooth from 0 to 19500 in steps of 500, repeating every 40 samples, so the
                // file holds audible data.
                for (int i = 0; i < samples; i++) w.Write((short)(i % 40 * 500));
            }
        }

        /// <summary>
        /// Both portals are named "home" so they link; the player leaves first so neither gate
        /// opens, and 6 s gives the link time to form.
        /// </summary>
        static (TeleportWorld near, TeleportWorld far) Pair(GameHost host)
        {
            host.MovePlayer(Away);
            var pair = (host.PlacePortal("portal_wood", Here, "home"), host.PlacePortal("portal_wood", Far, "home"));
            host.Run(6f);
            return pair;
        }

        static bool Teleports(GameHost host, TeleportWorld portal)
        {
            // Ore only goes through when the portal allows all items; with
            // Portals.AllowAllItems=false the same call is refused with a message.
            host.Player.GetInventory().AddItem("CopperOre", 5);
            host.MovePlayer(new Vector3(0f, 0f, 0.5f));
            portal.Teleport(host.Player);
            // Success is read from whether the player has started teleporting.
            return host.Player.IsTeleporting();
        }

        [Fact]
        public void A_placed_portal_becomes_a_gate_and_takes_the_portal_settings()
        {
            using GameHost host = Start("Portals.ActivationRange=4.5");
            var (wood, _) = Pair(host);
            // An unnamed stone portal 60 m off stays unlinked and gives the other ring mesh to
            // compare.
            TeleportWorld stone = host.PlacePortal("portal_stone", new Vector3(-60f, 0f, 0f), "");
            Transform gate = Gate(wood);

            // The ring sits 1.5 m up by default; Look.SinkRing=true lowers it to 1.16 m in the
            // next test.
            Assert.Equal(1.5f, gate.localPosition.y, 3);
            foreach (string part in new[] { "OuterRing", "InnerRing", "StorageHatch/LidLeft", "StorageHatch/LidRight" })
                Assert.NotNull(gate.Find(part));
            for (int i = 0; i < 9; i++)
            {
                Assert.NotNull(gate.Find($"Chevrune{i}/Arrow"));
                Assert.NotNull(gate.Find($"Chevrune{i}/Rune"));
            }
            MeshCollider ramp = gate.Find("RampFront").GetComponent<MeshCollider>();
            Assert.True(ramp.convex && ramp.sharedMesh != null);
            // The back ramp appears only with Look.BackRamp=true.
            Assert.Null(gate.Find("RampBack"));
            // The water is built but stays off while nobody is at the gate.
            Assert.False(Water(wood).enabled);
            // Every renderer of the portal's own model is hidden, and its LOD group is switched
            // off too.
            Assert.All(wood.GetComponentsInChildren<MeshRenderer>(true).Where(r => !r.transform.IsChildOf(gate)),
                r => Assert.True(r.forceRenderingOff));
            Assert.False(wood.GetComponent<LODGroup>().enabled);
            // An idle gate still shows the swirl; it is hidden only once the water shows.
            Assert.All(Swirl(stone), r => Assert.False(r.forceRenderingOff));
            Assert.Equal("SG1OuterRing", gate.Find("OuterRing").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("SG1HeavyOuter", Gate(stone).Find("OuterRing").GetComponent<MeshFilter>().sharedMesh.name);

            // The range comes from Portals.ActivationRange, and all items are allowed by default,
            // so the ore-carrying teleport succeeds.
            Assert.Equal(4.5f, wood.m_activationRange);
            Assert.True(wood.m_allowAllItems);
            Assert.True(Teleports(host, wood));
        }

        [Fact]
        public void Look_and_portal_settings_change_the_gate_or_leave_the_portal_alone()
        {
            // Interior=Vanilla removes the water entirely, yet the gate still opens with one
            // activate sound and keeps the swirl.
            using (GameHost host = Start("Look.SinkRing=true", "Look.BackRamp=true", "Look.Interior=Vanilla"))
            {
                var (near, _) = Pair(host);
                Assert.Equal(1.16f, Gate(near).localPosition.y, 3);
                Assert.True(Gate(near).Find("RampBack").GetComponent<MeshCollider>().convex);
                Assert.Null(Water(near));
                host.MovePlayer(AtGate);
                host.Run(4f);
                Assert.Single(Played("activate", near));
                Assert.All(Swirl(near), r => Assert.False(r.forceRenderingOff));
            }

            // Without Reskin no gate is built and the model shows; the range is 3 with no setting,
            // and AllowAllItems=false refuses the ore.
            using (GameHost host = Start(NoWater, "Look.Reskin=false", "Portals.AllowAllItems=false"))
            {
                var (near, _) = Pair(host);
                Assert.Null(Gate(near));
                Assert.False(near.m_model.forceRenderingOff);
                Assert.Equal(3f, near.m_activationRange);
                Assert.False(Teleports(host, near));
                Assert.Contains((MessageHud.MessageType.Center, "You can't teleport with what you carry"), host.Messages.Shown);
            }
        }

        [Fact]
        public void A_linked_gate_dials_open_as_the_player_comes_and_shuts_as_they_leave()
        {
            using GameHost host = Start("Look.SecondsPerChevrune=0.4");
            var (near, far) = Pair(host);
            TeleportWorld lone = host.PlacePortal("portal_wood", new Vector3(0f, 0f, -40f), "");
            // Idle, the linked gate has all nine chevrunes lit and the unlinked one all dim, and
            // nothing has spun.
            host.Run(1f);
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal("SG1ChevruneOn", Look(near, i));
                Assert.Equal("SG1ChevruneDim", Look(lone, i));
            }
            Assert.Empty(Played("spin", near));

            Transform inner = Gate(near).Find("InnerRing");
            Quaternion before = inner.localRotation;
            host.MovePlayer(AtGate);
            // Noted so the later run ends 3.3 s after the player arrived, however many frames the
            // loop took.
            float moved = Time.time;
            // The dialing starts dim and each step locks its chevrunes lit: after the first, the bottom pair.
            for (int f = 0; f < 60 && Played("spin", near).Length < 2; f++) Engine.Frame();
            for (int i = 0; i < 9; i++) Assert.Equal(i == 4 || i == 5 ? "SG1ChevruneOn" : "SG1ChevruneDim", Look(near, i));
            host.Run(3.3f - (Time.time - moved));
            // Five turns, each the other way: about one turn from where it was.
            Assert.InRange(Quaternion.Angle(before, inner.localRotation), 50f, 80f);

            // At 0.4 s a step, spins start near 0, 0.4, 0.8, 1.2 and 1.6 s, and the opening with
            // the one chevrune sound about 2.0 s, all inside 3.3 s.
            float[] spins = Played("spin", near);
            Assert.Equal(5, spins.Length);
            for (int i = 1; i < 5; i++) Assert.InRange(spins[i] - spins[i - 1], 0.39f, 0.47f);
            float opened = Assert.Single(Played("activate", near));
            Assert.Equal(opened, Assert.Single(Played("chevrune", near)));
            Assert.InRange(opened - spins[4], 0.39f, 0.47f);
            // Open, the water shows, the swirl hides and the idle loop starts no earlier than the
            // opening.
            Assert.True(Water(near).enabled);
            Assert.All(Swirl(near), r => Assert.True(r.forceRenderingOff));
            Assert.True(Assert.Single(Played("idle", near)) >= opened);
            // The far end opens for the player standing at this one (IncomingGate=Burst: thud and opening, no spin).
            Assert.True(Water(far).enabled);
            Assert.Single(Played("activate", far));
            Assert.Empty(Played("spin", far));

            // Walking 20 m away shuts the gate within 4 s with one close sound, and the link still
            // carries the player.
            host.MovePlayer(Away);
            host.Run(4f);
            Assert.Single(Played("close", near));
            Assert.False(Water(near).enabled);

            Assert.True(Teleports(host, near));
            Assert.Single(Played("teleport", near));
        }

        [Fact]
        public void An_incoming_gate_opens_without_a_sound_with_IncomingGate_Silent_and_dials_aloud_with_Normal()
        {
            foreach (string incoming in new[] { "Silent", "Normal" })
            {
                using GameHost host = Start(NoWater, "Sound.IncomingGate=" + incoming);
                var (near, far) = Pair(host);
                host.Run(10f);      // 15 s on from any arrival through a portal in a run before (that gate is incoming)
                host.MovePlayer(AtGate);
                host.Run(4f);
                // Both modes leave the far gate idling; only Normal plays its five spins, chevrune
                // and activate, while the near gate sounds the same.
                Assert.Single(Played("idle", far));
                int aloud = incoming == "Normal" ? 1 : 0;
                Assert.Equal(aloud * 5, Played("spin", far).Length);
                Assert.Equal(aloud, Played("chevrune", far).Length);
                Assert.Equal(aloud, Played("activate", far).Length);
                Assert.Single(Played("chevrune", near));
                Assert.Single(Played("activate", near));
            }
        }

        [Fact]
        public void F8_replays_the_nearest_gate_within_30_m_but_not_while_typing()
        {
            using GameHost host = Start(NoWater);
            host.MovePlayer(Away);
            TeleportWorld gate = host.PlacePortal("portal_wood", Here, "");
            host.Run(1f);

            // Each typing state is set alone and cleared before the next: chat focus, the console,
            // then the text input; none of the presses may start a preview.
            Chat.instance.m_focused = true;
            host.Press(KeyCode.F8);
            Chat.instance.m_focused = false;
            Console.m_visible = true;
            host.Press(KeyCode.F8);
            Console.m_visible = false;
            TextInput.instance.RequestText(gate, "$piece_portal_tag", 10);
            host.Press(KeyCode.F8);
            TextInput.instance.Hide();
            host.Run(1f);
            Assert.False(host.Logged("Previewing"));
            Assert.Empty(Played("spin", gate));

            host.Press(KeyCode.F8);
            // The gate at Here is 20 m from the player at Away.
            Assert.True(host.Logged("Previewing the gate 20 m away."));
            host.Run(3f);
            Assert.Single(Played("activate", gate));
            Assert.Single(Played("idle", gate));

            // At 31 m no gate is in range, so F8 shows a centre message.
            host.MovePlayer(new Vector3(0f, 0f, 31f));
            host.Press(KeyCode.F8);
            Assert.Contains((MessageHud.MessageType.Center, "No gate within 30 m to preview."), host.Messages.Shown);
        }

        [Fact]
        public void A_wooden_gate_locks_bottom_up_and_a_stone_one_top_down()
        {
            using GameHost host = Start(NoWater);
            TeleportWorld wood = host.PlacePortal("portal_wood", Here, "");
            TeleportWorld stone = host.PlacePortal("portal_stone", new Vector3(200f, 0f, 0f), "");
            // Each tuple names the chevrune lit first and one still dim 0.6 s in: 4 before 0 for
            // wood, 0 before 4 for stone.
            foreach (var (portal, first, last) in new[] { (wood, 4, 0), (stone, 0, 4) })
            {
                // The other portal is 200 m away, so only this one is in preview range.
                host.MovePlayer(portal.transform.position + Away);
                host.Press(KeyCode.F8);
                host.Run(0.6f);
                Assert.Equal("SG1ChevruneOn", Look(portal, first));
                Assert.Equal("SG1ChevruneDim", Look(portal, last));
            }
        }

        [Fact]
        public void Sounds_load_bundled_then_the_users_own_skipping_unreadable_files()
        {
            string folder = Game.NewFolder();
            // chevrune.wav shares a bundled sound's name, travelfx.wav is new, and broken.wav is
            // text under a .wav name.
            string sounds = Path.Combine(folder, "BepInEx", "config", "PortalHeim_SG1", "sounds");
            Directory.CreateDirectory(sounds);
            Wav(Path.Combine(sounds, "chevrune.wav"), 2f);
            Wav(Path.Combine(sounds, "travelfx.wav"), 0.5f);
            File.WriteAllText(Path.Combine(sounds, "broken.wav"), "not a sound");

            using (GameHost host = Game.StartIn(folder, GameHost.Mode.HostGame, NoTunnel, NoWater))
            {
                host.Run(13f);
                // Seven bundled sounds load; the user chevrune replaces one and travelfx adds one,
                // giving 8. The 2 s length shows the user file won, while spin keeps the bundled
                // 0.25 s.
                Assert.True(host.Logged("7/7 sounds"));
                Assert.True(host.Logged("8 gate sound(s) ready"));
                Assert.Equal(2f, GateSounds.Get("chevrune").length, 2);
                Assert.Equal(0.25f, GateSounds.Get("spin").length, 2);
                Assert.Equal(0.5f, GateSounds.Get("travelfx").length, 2);
                // The unreadable file is reported by name as a warning and loading goes on.
                Assert.Contains(host.Log.Lines, l => l.StartsWith("[Warning") && l.Contains("broken.wav"));
            }

            // Without bundled sounds only the two user files are ready; their log order isn't
            // fixed, so either is accepted.
            using (GameHost host = Game.StartIn(folder, GameHost.Mode.HostGame, NoTunnel, NoWater, "Sound.UseBundledSounds=false"))
            {
                host.Run(1f);
                Assert.True(host.Logged("2 gate sound(s) ready (chevrune, travelfx)") || host.Logged("2 gate sound(s) ready (travelfx, chevrune)"));
                Assert.False(GateSounds.Has("spin"));
            }
        }
    }
}
