/*
 * Gives each test its own game: a new folder under the temp path with a BepInEx config directory,
 * an optional config file written from "Section.Key=Value" settings, and a host started on the
 * plug-in assembly in the test output folder.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalHeimSG1.Tests
{
    /// <summary>Starts the plug-in in the host stand-in in a fresh game folder, with the settings given.</summary>
    internal static class Game
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sg1-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            return folder;
        }

        public static string ConfigFile(string folder) => Path.Combine(folder, "BepInEx", "config", "syvatra.PortalHeimSG1.cfg");

        /// <summary>Starts a game; each setting is "Section.Key=Value".</summary>
        public static GameHost Start(GameHost.Mode mode = GameHost.Mode.HostGame, params string[] settings) =>
            StartIn(NewFolder(), mode, settings);

        public static GameHost StartIn(string folder, GameHost.Mode mode, params string[] settings)
        {
            if (settings.Length > 0)
            {
                // Each setting splits at its first dot only, so "Look.SinkRing=true" gives section
                // "Look" and line "SinkRing = true"; grouping writes one header per section, in
                // the order sections first appear.
                var lines = settings.Select(s => s.Split(new[] { '.' }, 2)).GroupBy(p => p[0])
                    .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(p => p[1].Replace("=", " = "))));
                // With no settings no file is written at all.
                File.WriteAllLines(ConfigFile(folder), new[] { "[Look]", "LayoutVersion = 2" }.Concat(lines));
            }
            return GameHost.Start(folder, Path.Combine(AppContext.BaseDirectory, "PortalHeimSG1.dll"), mode);
        }

        /// <summary>
        /// Matches a substring anywhere in any log line.
        /// </summary>
        public static bool Logged(this GameHost host, string text) => host.Log.Lines.Any(l => l.Contains(text));
    }
}
