using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalHeimSG1
{
    /// <summary>
    /// Client side of the gate network: says hello, keeps the server's gate list,
    /// and remembers per character which gates were seen, starred, recently
    /// dialled and which one is home.
    ///
    /// Dialing hangs on one fact, whether the server answered the hello. Without
    /// an answer the server does not run the mod and there is nothing to dial.
    /// </summary>
    internal static class GateClient
    {
        /// <summary>
        /// These name entries in the character's m_customData, so the data saves and loads with
        /// that character. Renaming a key loses what was stored under the old name.
        /// </summary>
        private const string SeenKey = "PortalHeimSG1.Seen";
        private const string HomeKey = "PortalHeimSG1.Home";
        private const string FavoritesKey = "PortalHeimSG1.Favorites";
        private const string RecentKey = "PortalHeimSG1.Recent";
        /// <summary>
        /// At most five recent gates. LoadFor caps on read too, so a longer stored list is cut to
        /// its first five.
        /// </summary>
        private const int MaxRecent = 5;
        /// <summary>
        /// Distance in world units within which a loaded gate counts as seen.
        /// </summary>
        private const float VisitRange = 30f;

        /// <summary>Whether the server has confirmed it runs the mod.</summary>
        public static bool ServerHasMod;

        private static Player _forPlayer;
        private static float _nextVisitCheck;
        private static float _nextHello;
        private static bool _gaveUpLogged;

        /// <summary>Raised when the gate list changes, so the UI can redraw.</summary>
        public static event Action GatesChanged;

        private static readonly HashSet<string> Favorites = new HashSet<string>();
        private static readonly List<string> Recent = new List<string>();

        /// <summary>The server's own version string. Empty until its hello answer lands.</summary>
        public static string ServerVersion = "";

        /// <summary>When the hello was last sent, so it can be retried for a while and then stop.</summary>
        public static float HelloSentAt = -1f;

        /// <summary>All gates the server knows, with its current answer on each one.</summary>
        public static List<GateInfo> Gates { get; private set; } = new List<GateInfo>();

        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static string _home = "";

        /// <summary>The key used for discovery and favorites: the gate's own ZDO id.</summary>
        public static string Key(ZDOID id) => id.UserID.ToString() + ":" + id.ID.ToString();

        /// <summary>Reads a key back into a ZDO id. False when the text is not one.</summary>
        public static bool TryParse(string text, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(text)) return false;

            int colon = text.IndexOf(':');
            // A missing colon and a colon at the very start are both rejected. The split is at the
            // first colon, so "1:2:3" fails the number parse.
            if (colon <= 0) return false;

            if (!long.TryParse(text.Substring(0, colon), out long user) ||
                !uint.TryParse(text.Substring(colon + 1), out uint number))
                return false;

            id = new ZDOID(user, number);
            return true;
        }

        /// <summary>Replaces the whole gate list with what the server just sent.</summary>
        public static void SetGates(List<GateInfo> gates)
        {
            // Replaces rather than merges. Code holding the previous list keeps the previous
            // contents.
            Gates = gates;
            GatesChanged?.Invoke();
        }

        // ---- Driver --------------------------------------------------------

        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            bool ready = me != null && ZNet.instance != null;

            // With no player or no network, the session state resets, so the next session starts
            // the hello from scratch.
            if (!ready)
            {
                _forPlayer = null;
                ServerHasMod = false;
                HelloSentAt = -1f;
                _gaveUpLogged = false;
                return;
            }

            // Log in / log out across two characters: re-read this character's
            // own data, however it got there.
            if (_forPlayer != me) LoadFor(me);

            // Carts get mirrored server-side even when this client never dials,
            // so the hello is sent for either feature.
            if (!PortalHeimSG1Plugin.DialingEnabled.Value && !PortalHeimSG1Plugin.CartsFollow.Value) return;

            if (!ServerHasMod && Time.time >= _nextHello)
            {
                _nextHello = Time.time + 5f;
                // Retries every 5 seconds for 40 seconds from the first send. A first send at
                // t=100 is followed by sends up to t=135, and the tick at 140 gives up. Without a
                // ZRoutedRpc, SendHello does not stamp the time, so the window has not started.
                if (HelloSentAt < 0f || Time.time - HelloSentAt < 40f)
                {
                    GateNet.SendHello();
                }
                else if (!_gaveUpLogged)
                {
                    // Logged once. No more hellos go out until a reset in LoadFor or in the
                    // not-ready branch.
                    _gaveUpLogged = true;
                    PortalHeimSG1Plugin.Log.LogInfo("The server didn't answer: it doesn't have PortalHeim SG1, so dialing and gate pins are off here.");
                }
            }

            if (Time.time >= _nextVisitCheck)
            {
                // Discovery is checked at most once a second.
                _nextVisitCheck = Time.time + 1f;
                NoteNearbyGates(me);
            }
        }

        private static void LoadFor(Player player)
        {
            _forPlayer = player;

            // Discovery says which gates this player has seen (close range or built by them).
            // Re-read it for the new character, so it does not carry over discovery
            // from the character before.
            Seen.Clear();
            // A missing entry leaves the string null, which the empty check covers. Empty pieces
            // between semicolons are skipped.
            player.m_customData.TryGetValue(SeenKey, out string seen);
            if (!string.IsNullOrEmpty(seen))
                foreach (string s in seen.Split(';'))
                    if (s.Length > 0) Seen.Add(s);

            player.m_customData.TryGetValue(HomeKey, out string home);
            // A missing home becomes the empty string, which IsHome never matches.
            _home = home ?? "";

            Favorites.Clear();
            Recent.Clear();
            player.m_customData.TryGetValue(FavoritesKey, out string favorites);
            if (!string.IsNullOrEmpty(favorites))
                foreach (string f in favorites.Split(';'))
                    if (f.Length > 0) Favorites.Add(f);

            player.m_customData.TryGetValue(RecentKey, out string recent);
            if (!string.IsNullOrEmpty(recent))
                foreach (string r in recent.Split(';'))
                    if (r.Length > 0 && Recent.Count < MaxRecent) Recent.Add(r);

            // Say hello again for this character.
            ServerHasMod = false;
            HelloSentAt = -1f;
            // Zero makes the next Tick send right away instead of waiting out the previous
            // 5-second interval.
            _nextHello = 0f;
            _gaveUpLogged = false;
        }

        /// <summary>
        /// Discovery rule: a gate becomes known when you built it or get close to one.
        /// </summary>
        private static void NoteNearbyGates(Player player)
        {
            bool changed = false;
            foreach (TeleportWorld portal in GateRegistry.Loaded())
            {
                // A gate without a valid network view has no ZDO id to key on.
                if (portal.m_nview == null || !portal.m_nview.IsValid()) continue;

                bool close = Vector3.Distance(portal.transform.position, player.transform.position) <= VisitRange;
                bool builtByMe = false;
                Piece piece = portal.GetComponent<Piece>();
                if (piece != null) builtByMe = piece.GetCreator() == player.GetPlayerID();

                if (close || builtByMe)
                    changed |= Seen.Add(Key(portal.m_nview.GetZDO().m_uid));
            }
            if (changed) Save(player);
        }

        private static void Save(Player player)
        {
            player.m_customData[SeenKey] = string.Join(";", Seen);
            // Raised so pins and lists refresh when OnlyVisited was hiding the newly seen gate.
            GatesChanged?.Invoke();
        }

        /// <summary>Whether this player has seen the gate.</summary>
        public static bool IsVisited(ZDOID id) => Seen.Contains(Key(id));

        /// <summary>Whether the gate should be listed at all.</summary>
        public static bool IsVisible(ZDOID id) => !PortalHeimSG1Plugin.OnlyVisited.Value || IsVisited(id);

        /// <summary>
        /// Whether this gate can be dialled right now: idle, or linked when the
        /// setting allows dialing linked gates.
        /// </summary>
        public static bool Dialable(GateState state) =>
            state == GateState.Idle ||
            (state == GateState.Linked && PortalHeimSG1Plugin.AllowDialingLinkedGates.Value);

        /// <summary>Whether this player has starred the gate.</summary>
        public static bool IsFavorite(ZDOID id) => Favorites.Contains(Key(id));

        /// <summary>Stars or unstars a gate and saves it with the character.</summary>
        public static void SetFavorite(ZDOID id, bool on)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            if (on) Favorites.Add(Key(id));
            else Favorites.Remove(Key(id));

            // The whole set is rewritten on every change. HashSet enumeration order is not
            // defined, so the stored order can vary.
            me.m_customData[FavoritesKey] = string.Join(";", Favorites);
            GatesChanged?.Invoke();
        }

        /// <summary>Where in the recent list this gate sits, 0 being the most recent. -1 when absent.</summary>
        public static int RecentRank(ZDOID id) => Recent.IndexOf(Key(id));

        /// <summary>Puts this gate at the top of the recent list and saves it with the character.</summary>
        public static void NoteDialed(ZDOID id)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            string key = Key(id);
            // Remove then insert moves an existing key to the front without duplicating it.
            // Dialing B in [A,B,C] gives [B,A,C], and a sixth distinct key pushes the oldest out.
            Recent.Remove(key);
            Recent.Insert(0, key);
            while (Recent.Count > MaxRecent) Recent.RemoveAt(Recent.Count - 1);

            me.m_customData[RecentKey] = string.Join(";", Recent);
        }

        /// <summary>Whether this gate is the one the player wants to come home to.</summary>
        public static bool IsHome(ZDOID id) => _home.Length > 0 && _home == Key(id);

        /// <summary>The gate the Home dial targets, when it is in the catalogue.</summary>
        public static bool TryGetHome(out GateInfo home)
        {
            // False when the home gate is not in the current server list, even if a home is
            // stored.
            foreach (GateInfo g in Gates)
                if (IsHome(g.Id)) { home = g; return true; }
            home = default;
            return false;
        }

        /// <summary>Sets or clears the home gate and saves it with the character.</summary>
        public static void SetHome(ZDOID id, bool on)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            // Turning off ignores which id was passed and clears whatever home is set.
            _home = on ? Key(id) : "";
            me.m_customData[HomeKey] = _home;
            GatesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Every gate this client has loaded. Walking away is ordinary: the list
    /// prunes the references Unity has already destroyed.
    /// </summary>
    internal static class GateRegistry
    {
        private static readonly List<TeleportWorld> All = new List<TeleportWorld>();

        public static void Add(TeleportWorld portal)
        {
            // Duplicates are rejected with a linear scan.
            if (portal != null && !All.Contains(portal)) All.Add(portal);
        }

        /// <summary>Every gate this client knows about that still exists.</summary>
        public static List<TeleportWorld> Loaded()
        {
            // Unity's == reports destroyed objects as null, so unloaded gates drop out here. The
            // registry's own list is returned, not a copy.
            All.RemoveAll(p => p == null);
            return All;
        }

        /// <summary>The ZDO id the server keys its gate list on.</summary>
        public static ZDOID IdOf(TeleportWorld portal)
        {
            if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid())
                return ZDOID.None;
            return portal.m_nview.GetZDO().m_uid;
        }

        /// <summary>The nearest loaded gate to a point, or null.</summary>
        public static TeleportWorld Nearest(Vector3 from, float range)
        {
            TeleportWorld best = null;
            // Starting at range means only gates strictly closer than range qualify. The result is
            // null when none do.
            float bestDistance = range;
            foreach (TeleportWorld portal in Loaded())
            {
                if (portal.m_nview == null || !portal.m_nview.IsValid()) continue;
                float d = Vector3.Distance(portal.transform.position, from);
                if (d < bestDistance) { bestDistance = d; best = portal; }
            }
            return best;
        }
    }

    /// <summary>The gate RPCs, registered once the game has them ready.</summary>
    internal static class GateNet
    {
        private const string Hello = "SG1_Hello";
        private const string HelloAck = "SG1_HelloAck";
        private const string ListRequest = "SG1_ListRequest";
        private const string Gates = "SG1_Gates";
        private const string DialRpc = "SG1_Dial";
        private const string HangUpRpc = "SG1_HangUp";
        private const string Result = "SG1_Result";
        private const string MoveCart = "SG1_MoveCart";
        private const string RenameRpc = "SG1_Rename";
        private const string StyleRpc = "SG1_Style";

        private static ZRoutedRpc _registeredOn;

        /// <summary>Register once ZRoutedRpc exists. Safe to call again later.</summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A new ZRoutedRpc, as in a new session, gets registered again. The same instance is
            // skipped so no handler is registered twice.
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;

            // Every peer registers every handler. Server-side handlers check GateServer.IsServer,
            // and client-side ones check FromServer.
            rpc.Register<string>(Hello, RpcHello);
            rpc.Register<string>(HelloAck, RpcHelloAck);
            rpc.Register(ListRequest, RpcListRequest);
            rpc.Register<ZPackage>(Gates, RpcGates);
            rpc.Register<ZDOID, ZDOID>(DialRpc, RpcDial);
            rpc.Register<ZDOID>(HangUpRpc, RpcHangUp);
            rpc.Register<ZDOID, string, bool>(RenameRpc, RpcRename);
            rpc.Register<ZDOID, string, string, string, bool>(StyleRpc, RpcStyle);
            rpc.Register<string>(Result, RpcResult);
            rpc.Register<ZDOID, Vector3, Quaternion>(MoveCart, RpcMoveCart);
        }

        /// <summary>Client says hello so the server can reply with its mod version; only the server acts.</summary>
        public static void SendHello()
        {
            if (ZRoutedRpc.instance == null) return;
            // Only the first send stamps the time, so the retry window counts from the first
            // attempt.
            if (GateClient.HelloSentAt < 0f) GateClient.HelloSentAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(Hello, PortalHeimSG1Plugin.Version);
        }

        /// <summary>Ask the server for the current gate list (used when opening the UI).</summary>
        public static void RequestGates()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ListRequest);
        }

        /// <summary>Ask the server to dial from gate <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static void RequestDial(ZDOID from, ZDOID to)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(DialRpc, from, to);
        }

        /// <summary>Rename a gate, and its partner too when asked.</summary>
        public static void RequestRename(ZDOID gate, string name, bool pair)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(RenameRpc, gate, name, pair);
        }

        /// <summary>Restyle a gate, and its partner too when asked.</summary>
        public static void RequestStyle(ZDOID gate, string color, string runes, string icon, bool pair)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(StyleRpc, gate, color ?? "", runes ?? "", icon ?? "", pair);
        }

        private static void RpcStyle(long sender, ZDOID gate, string color, string runes, string icon, bool pair)
        {
            if (!GateServer.IsServer) return;
            string error = GateServer.TryStyle(gate, color, runes, icon, pair);
            // A null error means success, and the sender hears "Saved." instead.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Result, error ?? "Saved.");
        }

        private static void RpcRename(long sender, ZDOID gate, string name, bool pair)
        {
            if (!GateServer.IsServer) return;
            string error = GateServer.TryRename(gate, name, pair);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Result, error ?? "Renamed.");
        }

        /// <summary>Ask the server to shut this gate down.</summary>
        public static void RequestHangUp(ZDOID gate)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(HangUpRpc, gate);
        }

        /// <summary>Tells the server where a cart ended up after a trip, so it can
        /// move it there.</summary>
        public static void RequestMoveCart(ZDOID cart, Vector3 position, Quaternion rotation)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(MoveCart, cart, position, rotation);
        }

        private static void RpcMoveCart(long sender, ZDOID cart, Vector3 position, Quaternion rotation)
        {
            if (GateServer.IsServer) CartFollow.ServerMove(sender, cart, position, rotation);
        }

        private static void RpcHello(long sender, string version)
        {
            if (!GateServer.IsServer) return;
            // The ack goes only to the sender, and the gate list follows at once so the client
            // need not ask.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, HelloAck, PortalHeimSG1Plugin.Version);
            SendGates(sender);
        }

        private static void RpcListRequest(long sender)
        {
            if (GateServer.IsServer) SendGates(sender);
        }

        private static void RpcDial(long sender, ZDOID from, ZDOID to)
        {
            if (!GateServer.IsServer) return;
            string error = GateServer.TryDial(sender, from, to);
            // A successful dial sends no message back. Only errors do.
            if (error != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Result, error);
        }

        private static void RpcHangUp(long sender, ZDOID gate)
        {
            if (!GateServer.IsServer) return;
            string error = GateServer.TryHangUp(gate);
            if (error != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Result, error);
        }

        private static void SendGates(long target)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Gates, Pack(GateServer.Snapshot()));
        }

        /// <summary>Sends the gate list to everyone. Server only.</summary>
        public static void BroadcastGates()
        {
            if (ZRoutedRpc.instance == null || !GateServer.IsServer) return;
            // Peer id 0 addresses every peer.
            SendGates(0L);
        }

        /// <summary>The gate list on the wire, in the order <see cref="RpcGates"/> reads it back.</summary>
        private static ZPackage Pack(List<GateInfo> gates)
        {
            var pkg = new ZPackage();
            // The write order must match the read order in RpcGates field by field. A mismatch
            // shifts every later field.
            pkg.Write(gates.Count);
            foreach (GateInfo g in gates)
            {
                pkg.Write(g.Id);
                pkg.Write(g.Name ?? "");
                pkg.Write(g.Position);
                pkg.Write((int)g.State);
                pkg.Write(g.Partner);
                pkg.Write(g.Color ?? "");
                pkg.Write(g.Runes ?? "");
                pkg.Write(g.Icon ?? "");
            }
            return pkg;
        }

        /// <summary>Whether a routed call came from the server, the only peer that sends the gate list, acks and results.</summary>
        private static bool FromServer(long sender) =>
            ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();

        private static void RpcHelloAck(long sender, string version)
        {
            // Acks, lists and results from any other peer are ignored, so another client cannot
            // set ServerHasMod or replace the gate list.
            if (!FromServer(sender)) return;
            GateClient.ServerHasMod = true;
            GateClient.ServerVersion = version;
            PortalHeimSG1Plugin.Log.LogInfo("The server has PortalHeim SG1 " + version + ": dialing is on.");
        }

        private static void RpcGates(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // A short or malformed package throws during the reads. SetGates is then never
            // reached, and the previous list stays.
            try
            {
                var gates = new List<GateInfo>();
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    gates.Add(new GateInfo
                    {
                        Id       = pkg.ReadZDOID(),
                        Name     = pkg.ReadString(),
                        Position = pkg.ReadVector3(),
                        State    = (GateState)pkg.ReadInt(),
                        Partner  = pkg.ReadZDOID(),
                        Color    = pkg.ReadString(),
                        Runes    = pkg.ReadString(),
                        Icon     = pkg.ReadString(),
                    });
                }
                GateClient.SetGates(gates);
            }
            catch (Exception e)
            {
                PortalHeimSG1Plugin.Log.LogError($"Couldn't read the gate list from the server. {e}");
            }
        }

        private static void RpcResult(long sender, string message)
        {
            if (!FromServer(sender)) return;
            if (Player.m_localPlayer != null && !string.IsNullOrEmpty(message))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
    }

    /// <summary>Registers the gate RPCs when the game starts.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        /// <summary>
        /// Register's own instance check skips a repeat on the same ZRoutedRpc.
        /// </summary>
        static void Postfix() => GateNet.Register();
    }
}
