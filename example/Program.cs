// Plays the host's part: loads the plug-in through the stand-in chainloader into a game folder, starts a
// host game with two wooden portals that share a name and a stone portal, walks the player up to one of the
// pair, runs about 15 seconds of frames, shuts down, and prints the plug-in's log and the world's messages.
using System;
using System.IO;
using StandIn;
using UnityEngine;

string gameFolder = Path.Combine(Path.GetTempPath(), "PortalHeimSG1-example");
string plugin = Path.Combine(AppContext.BaseDirectory, "PortalHeimSG1.dll");

Engine.RealTime = true;
using (GameHost host = GameHost.Start(gameFolder, plugin))
{
    host.PlacePortal("portal_wood", new Vector3(0f, 0f, 0f), "home");
    host.PlacePortal("portal_wood", new Vector3(200f, 0f, 50f), "home");
    host.PlacePortal("portal_stone", new Vector3(-60f, 0f, 30f), "");
    host.MovePlayer(new Vector3(0f, 0f, 20f));
    host.Run(6f);
    host.MovePlayer(new Vector3(0f, 0f, 2f));
    host.Run(9f);

    System.Console.WriteLine();
    System.Console.WriteLine($"The plug-in logged {host.Log.Lines.Count} line(s). Sounds played:");
    foreach (var played in AudioSource.History) System.Console.WriteLine($"  {played.time,6:0.0}s  {played.clip}");
    System.Console.WriteLine("Messages the world showed:");
    foreach (var (type, text) in host.Messages.Shown) System.Console.WriteLine($"  [{type}] {text}");
}
