/*
 * Checks what a portal trip shows and plays, and the delayed status line. Tests start a game with
 * chosen settings, link two portals with LinkedPair and teleport the player. They then step the
 * host and read three things: the tunnel RawImage on the loading screen, the SG1Travel panel, and
 * the SG1TravelSound AudioSource. Tunnel frames are built once per process on a worker thread, so
 * WaitForTunnel polls before tunnel checks. Diagnostics failure state is static and outlives each
 * game, which is why the failure test resets it before and after.
 */
using System.Linq;
using System.Threading;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 16 (the travel screen and its music) and 17 (the status line).
    public class TravelTests
    {
        /// <summary>
        /// Every status line starts with this prefix.
        /// </summary>
        private const string Status = "PortalHeim SG1 0.11.0: ";
        // No water or tunnel frames to paint: a quicker start.
        private static readonly string[] Quick = { "Look.TravelScreen=Vanilla", "Look.Interior=Vanilla" };

        [Fact]
        public void Tunnel_plays_over_the_teleport_panel_and_the_music_fades_in_and_out()
        {
            // The music volume setting is 0.6; the level held during the tunnel is checked against
            // it below.
            using (GameHost host = Game.Start(GameHost.Mode.HostGame, "Sound.TravelMusicVolume=0.6"))
            {
                TeleportWorld portal = LinkedPair(host);
                WaitForTunnel(host);
                GameObject panel = Hud.instance.m_teleportingProgress;
                RawImage tunnel = Hud.instance.m_loadingScreen.transform.Find("SG1Tunnel").GetComponent<RawImage>();
                // The first AudioSource on SG1TravelSound is the one carrying the travel music.
                AudioSource music = Hud.instance.transform.Find("SG1TravelSound").GetComponents<AudioSource>()[0];
                // The tunnel image exists but is off before any trip.
                Assert.False(tunnel.enabled);

                portal.Teleport(host.Player);
                host.Run(0.2f);
                Assert.True(panel.activeInHierarchy);
                Assert.True(music.isPlaying);
                Assert.Equal("travel", music.clip.name);
                // 0.2 s in, a volume between 0.01 and 0.29 shows it still rising toward its held
                // level of 0.3.
                Assert.InRange(music.volume, 0.01f, 0.29f);          // fading in

                host.Run(0.8f);
                Assert.True(tunnel.enabled);
                Texture frame = tunnel.texture;
                // The shown texture must be one of the FrameCount prepared tunnel frames.
                Assert.Contains(frame, Enumerable.Range(0, TunnelSurface.FrameCount).Select(TunnelSurface.FrameAt));
                host.Run(0.2f);
                // 0.2 s later a different frame is shown, so the tunnel animates.
                Assert.NotSame(frame, tunnel.texture);
                // Held level is half the setting: 0.6 × 0.5 = 0.3.
                Assert.Equal(0.6f * 0.5f, music.volume, 3);
                // All graphics of the game's teleport panel except TMP text are switched off, so
                // the tunnel shows through while the text stays.
                Graphic[] own = panel.GetComponentsInChildren<Graphic>(true);
                Assert.All(own.Where(g => !(g is TMP_Text)), g => Assert.False(g.enabled));
                Assert.All(own.OfType<TMP_Text>(), t => Assert.True(t.enabled));

                host.Run(2f);                                         // 3 s of loading: arrived
                Assert.False(host.Player.IsTeleporting());
                Assert.False(panel.activeInHierarchy);
                Assert.False(tunnel.enabled);
                Assert.True(music.isPlaying);
                // After arrival the music keeps playing while fading out, stops within the next
                // second, and History holds a single travel clip, so it played once for the trip.
                Assert.InRange(music.volume, 0.01f, 0.29f);          // fading out
                host.Run(1f);
                Assert.False(music.isPlaying);
                Assert.Single(AudioSource.History, h => h.clip == "travel");
            }
        }

        [Fact]
        public void Gate_screen_turns_its_runes_over_the_water_Vanilla_adds_nothing_and_TravelSounds_off_is_silent()
        {
            using (GameHost host = Game.Start(GameHost.Mode.HostGame, "Look.TravelScreen=Gate", "Sound.TravelSounds=false"))
            {
                TeleportWorld portal = LinkedPair(host);
                GameObject panel = Hud.instance.m_teleportingProgress;
                Transform screen = panel.transform.Find("SG1Travel");
                // Gate mode adds no tunnel to the loading screen.
                Assert.Null(Hud.instance.m_loadingScreen.transform.Find("SG1Tunnel"));

                portal.Teleport(host.Player);
                host.Run(0.5f);
                Image water = screen.Find("Water").GetComponent<Image>();
                Image runes = screen.Find("Runes").GetComponent<Image>();
                Image frame = screen.Find("Frame").GetComponent<Image>();
                Assert.True(screen.gameObject.activeInHierarchy);
                Assert.True(water.enabled && runes.enabled && frame.enabled);
                Assert.NotNull(runes.sprite);
                Assert.NotNull(frame.sprite);
                // Keeps the water smaller than the rune ring scaled by RuneIn, so it sits inside
                // the frame.
                Assert.True(((RectTransform)water.transform).sizeDelta.x < ((RectTransform)runes.transform).sizeDelta.x * PortalHeimSG1.Art.Travel.RuneIn);   // inside the frame
                byte[] ring = PortalHeimSG1.Art.Travel.RuneRing().Rgba;   // the runes' light shadow stays light over the stone
                Assert.DoesNotContain(Enumerable.Range(0, ring.Length / 4), i => ring[i * 4] == 190 && ring[i * 4 + 1] == 184 && ring[i * 4 + 2] == 170);
                float angle = runes.transform.localRotation.eulerAngles.z;
                Sprite ripple = water.sprite;
                host.Run(0.2f);
                // After 0.2 s the rune ring's angle differs at one decimal place, so the runes
                // turn.
                Assert.NotEqual(angle, runes.transform.localRotation.eulerAngles.z, 1);
                // The water sprite has been replaced by another, so the ripple animates.
                Assert.NotSame(ripple, water.sprite);
                // Outside SG1Travel, each panel graphic is enabled only if it is TMP text.
                Assert.All(panel.GetComponentsInChildren<Graphic>(true).Where(g => !g.transform.IsChildOf(screen)),
                           g => Assert.Equal(g is TMP_Text, g.enabled));

                host.Run(3f);
                Assert.False(host.Player.IsTeleporting());
                // With TravelSounds off no travel clip was ever played, and every source on
                // SG1TravelSound is silent after arrival.
                Assert.DoesNotContain(AudioSource.History, h => h.clip == "travel");
                Assert.All(Hud.instance.transform.Find("SG1TravelSound").GetComponents<AudioSource>(), s => Assert.False(s.isPlaying));
            }

            // Vanilla travel screen: no tunnel, no SG1Travel, and every panel graphic is left
            // enabled.
            using (GameHost host = Game.Start(GameHost.Mode.HostGame, Quick))
            {
                TeleportWorld portal = LinkedPair(host);
                portal.Teleport(host.Player);
                host.Run(1f);
                GameObject panel = Hud.instance.m_teleportingProgress;
                Assert.True(panel.activeInHierarchy);
                Assert.Null(Hud.instance.m_loadingScreen.transform.Find("SG1Tunnel"));
                Assert.Null(panel.transform.Find("SG1Travel"));
                Assert.All(panel.GetComponentsInChildren<Graphic>(true), g => Assert.True(g.enabled));
            }
        }

        [Fact]
        public void Status_line_is_logged_12_s_after_spawn_with_the_real_counts_and_shown_top_left_when_asked()
        {
            using (GameHost host = Game.Start(GameHost.Mode.HostGame, "Diagnostics.ShowStatusMessage=true"))
            {
                // Reference time for the 12 s delay of the status line.
                float spawned = Time.time;
                host.PlacePortal("portal_wood", Vector3.zero, "home");
                host.PlacePortal("portal_stone", new Vector3(40f, 0f, 0f), "");
                PortalHeimSG1Plugin.Reskin.Value = false;             // a portal built after this stays wooden
                host.PlacePortal("portal_wood", new Vector3(80f, 0f, 0f), "");
                WaitForTunnel(host);

                // Runs up to 11 s after the portals were placed, minus the time WaitForTunnel
                // already used; the line must not be out yet.
                Engine.Run(11f - (Time.time - spawned), 0.1f);
                Assert.False(host.Logged("portals are gates"));
                // 1.5 s more crosses the 12 s mark.
                host.Run(1.5f);
                // Three portals placed; with Reskin off before the third, only 2 of 3 are gates.
                string line = Status + "2 of 3 portals are gates, water ready, 7/7 sounds, tunnel ready";
                Assert.True(host.Logged(line));
                // ShowStatusMessage also shows the line top left; StartsWith lets the shown text
                // carry more after it.
                Assert.Contains(host.Messages.Shown, m => m.type == MessageHud.MessageType.TopLeft && m.text.StartsWith(line));
            }
        }

        [Fact]
        public void Status_line_is_only_logged_unless_a_failure_was_recorded()
        {
            // Starts from no recorded failure, whatever earlier tests left.
            Diagnostics.Failures = 0;
            Diagnostics.LastError = null;
            try
            {
                using (GameHost host = Game.Start(GameHost.Mode.HostGame, Quick))
                {
                    // 12.5 s covers the status line's 12 s delay.
                    Engine.Run(12.5f, 0.1f);
                    // No portals and Vanilla looks give "0 of 0" and water off, and the line has
                    // no tunnel part; Single also proves it is logged once.
                    Assert.EndsWith(Status + "0 of 0 portals are gates, water off, 7/7 sounds",
                                    host.Log.Lines.Single(l => l.Contains("portals are gates")));
                    // Without the setting and without a failure, nothing is shown top left.
                    Assert.DoesNotContain(host.Messages.Shown, m => m.type == MessageHud.MessageType.TopLeft);
                }

                // An 80-character message is recorded before the next game starts. Its line ends
                // with " | ERROR: travel screen: " and the first 70 characters plus "...". That
                // line is shown top left though ShowStatusMessage is not set.
                string message = new string('x', 80);
                Diagnostics.RecordFailure("travel screen", new System.InvalidOperationException(message));
                using (GameHost host = Game.Start(GameHost.Mode.HostGame, Quick))
                {
                    Engine.Run(12.5f, 0.1f);
                    string error = " | ERROR: travel screen: " + message.Substring(0, 70) + "...";
                    Assert.True(host.Logged(error));
                    Assert.Contains(host.Messages.Shown, m => m.type == MessageHud.MessageType.TopLeft &&
                                                              m.text.StartsWith(Status) && m.text.EndsWith(error));
                }
            }
            finally
            {
                // Clears the static failure so later tests in the process don't see it.
                Diagnostics.Failures = 0;
                Diagnostics.LastError = null;
            }
        }

        /// <summary>Two wooden portals named alike, linked by the game, the player beside the first.</summary>
        private static TeleportWorld LinkedPair(GameHost host)
        {
            TeleportWorld portal = host.PlacePortal("portal_wood", Vector3.zero, "home");
            host.PlacePortal("portal_wood", new Vector3(200f, 0f, 50f), "home");
            host.MovePlayer(new Vector3(0f, 0f, 2f));
            Engine.Run(6f, 0.1f);                                     // the game links portals every 5 s
            // Fails here if the game didn't link the pair within the 6 s.
            Assert.True(portal.HaveTarget());
            return portal;
        }

        /// <summary>Short frames until the tunnel's frames, made once per process on a worker thread, are ready
        /// (an earlier game in this process may have logged it).</summary>
        private static void WaitForTunnel(GameHost host)
        {
            // At most 1500 rounds of a 10 ms sleep and a 5 ms frame, stopping once the log line is
            // seen or the frames are ready.
            for (int i = 0; i < 1500 && !host.Logged("Tunnel ready (36 frames).") && !TunnelSurface.Ready; i++)
            {
                Thread.Sleep(10);
                Engine.Frame(0.005f);
            }
            // Asserts Ready itself, even when only the log line ended the loop.
            Assert.True(TunnelSurface.Ready);
        }
    }
}
