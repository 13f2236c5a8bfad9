// The host's start (a stand-in for Valheim starting with BepInEx): loads the plug-in through the
// chainloader into a game folder (its config under BepInEx/config), starts a world as a host game (server
// and local player), a dedicated server (batch mode, no local player) or a client of a server that doesn't
// run the plug-in, places portals, moves the player, runs frames, and shuts down. The example and the tests
// share it; it plays the host's part and no more.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    public sealed class GameHost : IDisposable
    {
        public enum Mode { HostGame, DedicatedServer, ClientOfVanillaServer }

        /// <summary>This game's peer id.</summary>
        public const long LocalUid = 1001L;
        /// <summary>The server's peer id when this game is a client.</summary>
        public const long ServerUid = 1L;

        public Mode GameMode { get; }
        public BaseUnityPlugin Plugin { get; }
        public ManualLogSource Log => Plugin.Logger;
        public GameObject World { get; private set; }
        public Player Player { get; private set; }
        public MessageHud Messages => MessageHud.instance;

        private GameHost(Mode mode, BaseUnityPlugin plugin) { GameMode = mode; Plugin = plugin; }

        /// <summary>Loads the plug-in and starts a world. The settings file is read from (and written to)
        /// <paramref name="gameFolder"/>/BepInEx/config.</summary>
        public static GameHost Start(string gameFolder, string pluginDll, Mode mode = Mode.HostGame)
        {
            Engine.Reset();
            AudioSource.History.Clear();
            Console.m_visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Application.isBatchMode = mode == Mode.DedicatedServer;
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            var host = new GameHost(mode, Chainloader.LoadPlugin(pluginDll));
            Engine.Frame();
            host.StartWorld();
            return host;
        }

        private void StartWorld()
        {
            new ZDOMan(LocalUid);
            new ZRoutedRpc(LocalUid);
            World = new GameObject("_GameMain");
            World.SetActive(false);
            ZNet net = World.AddComponent<ZNet>();
            net.m_isServer = GameMode != Mode.ClientOfVanillaServer;
            net.m_serverUID = GameMode == Mode.ClientOfVanillaServer ? ServerUid : LocalUid;
            World.AddComponent<ObjectDB>();
            World.AddComponent<ZNetScene>();
            World.AddComponent<ZoneSystem>();
            World.AddComponent<Game>();
            World.AddComponent<InventoryGui>();
            World.AddComponent<Minimap>();
            World.AddComponent<MessageHud>();
            World.AddComponent<Chat>();
            World.AddComponent<TextInput>();
            World.AddComponent<AudioMan>();
            World.AddComponent<GameCamera>();
            World.SetActive(true);
            if (GameMode != Mode.DedicatedServer) new GameObject("Hud").AddComponent<Hud>();
            Engine.Frame();
            if (GameMode == Mode.DedicatedServer) return;

            var go = new GameObject("Player");
            go.SetActive(false);
            Player = go.AddComponent<Player>();
            go.AddComponent<PlayerController>();
            Player.m_playerID = 7001L;
            Player.m_playerName = "Tester";
            Player.m_buildPieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Player.m_knownRecipes.Add("$piece_portal");
            Player.m_knownRecipes.Add("$piece_workbench");
            Player.m_localPlayer = Player;
            go.SetActive(true);
            Player.OnSpawned(false);
            Engine.Frame();
        }

        /// <summary>Places a portal of <paramref name="prefab"/> (portal_wood, portal_stone) named <paramref name="name"/>.</summary>
        public TeleportWorld PlacePortal(string prefab, Vector3 position, string name, float yaw = 0f)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f));
            TeleportWorld portal = go.GetComponent<TeleportWorld>();
            portal.m_nview.GetZDO().Set(ZDOVars.s_tag, name);
            return portal;
        }

        /// <summary>Places any of the game's prefabs (a cart, a workbench).</summary>
        public GameObject Place(string prefab, Vector3 position, float yaw = 0f) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f));

        /// <summary>Puts the player at <paramref name="position"/>, facing <paramref name="yaw"/> degrees.</summary>
        public void MovePlayer(Vector3 position, float yaw = 0f)
        {
            Player.transform.position = position;
            Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>A remote player connected to this server, standing at <paramref name="position"/>.</summary>
        public ZNetPeer AddPeer(long uid, string name, Vector3 position)
        {
            var peer = new ZNetPeer(uid, name, position);
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        /// <summary>Presses a key for one frame (with modifiers held meanwhile).</summary>
        public void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode k in held) Input.Held.Add(k);
            Input.PressedThisFrame.Add(key);
            Engine.Frame();
            foreach (KeyCode k in held) Input.Held.Remove(k);
        }

        public void Run(float seconds) => Engine.Run(seconds);

        /// <summary>Closes the game: every object is destroyed, the plug-in's too.</summary>
        public void Dispose()
        {
            Engine.DestroyAll();
            Player.m_localPlayer = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            Application.isBatchMode = false;
        }
    }
}
