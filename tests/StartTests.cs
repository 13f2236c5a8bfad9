using System.IO;
using StandIn;
using Xunit;

namespace PortalHeimSG1.Tests
{
    // JOBS.md 1: the host loads the plug-in as BepInEx does.
    public class StartTests
    {
        [Fact]
        public void Loads_binds_the_settings_file_and_builds_its_art()
        {
            string folder = Game.NewFolder();
            using (GameHost host = Game.StartIn(folder, GameHost.Mode.HostGame))
            {
                // Gives the start-up work 3 s to log.
                host.Run(3f);
                Assert.True(host.Logged("PortalHeim SG1 0.11.0 loaded. Sound files go in"));
                Assert.False(host.Logged("Couldn't apply the patch"));
                Assert.True(host.Logged("Water ready (24 frames)."));
                Assert.True(host.Logged("7 gate sound(s) ready"));
                Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "PortalHeim_SG1", "sounds", "README.txt")));
                // The tunnel frames are made once per process: an earlier game may have logged them ready.
                for (int i = 0; i < 300 && !host.Logged("Tunnel ready (36 frames).") && !TunnelSurface.Ready; i++) { System.Threading.Thread.Sleep(50); host.Run(0.1f); }
                Assert.True(host.Logged("Tunnel ready (36 frames).") || TunnelSurface.Ready);
            }

            string text = File.ReadAllText(Game.ConfigFile(folder));
            foreach (string section in new[] { "[Look]", "[Storage]", "[Dialing]", "[Portals]", "[Diagnostics]", "[Sound]" })
                Assert.Contains(section, text);
            // The layout marker the one-off upgrade writes.
            Assert.Contains("LayoutVersion = 2", text);

            // A value edited in the file is what the next start reads; the one-off upgrade doesn't run again.
            File.WriteAllText(Game.ConfigFile(folder), text.Replace("SinkRing = false", "SinkRing = true")
                                                           .Replace("Volume = 1", "Volume = 0.25"));
            using (Game.StartIn(folder, GameHost.Mode.HostGame))
            {
                Assert.True(PortalHeimSG1Plugin.SinkRing.Value);
                Assert.Equal(0.25f, PortalHeimSG1Plugin.Volume.Value);
            }
        }
    }
}
