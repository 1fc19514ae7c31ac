/*
 * Runs one online multiplayer session as a single persistent component: hosting or joining by
 * direct IP or through a Steam lobby, keeping the table of racers, and starting races. Every
 * factory goes through Make, which leaves any earlier session before creating the new one. Each
 * frame Update polls the transport. A client sends Join as soon as it connects; the host admits it
 * in Joined, answers with Welcome, then broadcasts Lobby to everyone. Only the host edits the
 * track and laps or fixes the grid and sends Start, and clients copy both, while tags from
 * RaceMessages up go to NetRace. Steam invitations are caught by static callbacks and held until
 * the title screen takes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;

namespace ZalveZo {
    public class NetSession : MonoBehaviour {
        /// <summary>
        /// Set only by Make; Leave and OnDestroy clear it only while it still points at this
        /// instance, so an older session destroyed late cannot wipe out a newer one.
        /// </summary>
        public static NetSession Current { get; private set; }

        /// <summary>
        /// Slots run 0 to 5: the host is 0 and guests get 1 to 5. A client also caps the received
        /// grid at this count.
        /// </summary>
        public const int MaxPlayers = 6;

        // Bumped whenever an existing message changes shape
        const int Protocol = 2;

        /// <summary>
        /// Seconds of real time the host allows between a peer's Connected event and its Join
        /// message before Update turns it away.
        /// </summary>
        const float JoinWait = 5f;
        /// <summary>
        /// All four tags sit below RaceMessages, so Receive can route a message on its first byte
        /// alone, which is the byte Begin writes.
        /// </summary>
        enum Msg : byte { Join = 1, Welcome = 2, Lobby = 3, Start = 4 }

        // Tags from here up belong to the race (NetRace): the session reads
        // the tag and hands the message over.
        public const byte RaceMessages = 10;

        public enum State { Connecting, Lobby, Racing, Closed }

        // Computer rivals on the grid are numbered from here, clear of the
        // player slots.
        public const int RivalBase = 100;

        public TrackDef Track { get; private set; }
        /// <summary>
        /// Stays -1 until NewHost sets 0 or a Welcome arrives, so Local is null before then.
        /// </summary>
        public int LocalSlot { get; private set; } = -1;
        /// <summary>
        /// On the host the list is kept sorted by slot. On a client it is rebuilt whole from each
        /// Lobby message. Summary and Describe treat Players[0] as the host.
        /// </summary>
        public readonly List<NetPlayer> Players = new List<NetPlayer>();
        public bool IsHost { get; private set; }

        /// <summary>
        /// When true, CanHostOn only allows tracks with no UnlockedBy.
        /// </summary>
        public bool AnyDemo => Players.Exists(p => p.Demo);
        public bool OverSteam { get; private set; }
        public int Laps { get; private set; } = 3;
        public State Phase { get; private set; } = State.Connecting;
        public string EndReason { get; private set; }
        public string Address { get; private set; }
        /// <summary>
        /// The host adds one before each Start; as a byte it wraps from 255 back to 0. Clients copy
        /// it from the Start message.
        /// </summary>
        public byte RaceNumber { get; private set; }
        /// <summary>
        /// Grid ids in order: computer rivals (RivalBase + 1 upward) come first, then the player
        /// slots.
        /// </summary>
        public readonly List<int> Plan = new List<int>();
        /// <summary>
        /// Only written on clients, from the flag at the head of each Lobby message.
        /// </summary>
        public bool HostRacing { get; private set; }
        public NetPlayer Local => Players.Find(p => p.Slot == LocalSlot);

        readonly List<NetEvent> events = new List<NetEvent>();
        /// <summary>
        /// Peer to realtimeSinceStartup of its connection. An entry leaves when its Join arrives,
        /// when it is turned away, or when it drops.
        /// </summary>
        readonly Dictionary<int, float> waiting = new Dictionary<int, float>();
        INetTransport transport;
        SteamLobby lobby;
        /// <summary>
        /// One reused buffer for every outgoing session message: Begin empties it and SendTo sends
        /// what was written, so only one message can be built at a time.
        /// </summary>
        readonly MemoryStream outStream = new MemoryStream(DirectIpTransport.MaxMessage);
        BinaryWriter writer;
        /// <summary>
        /// A random number per hosted session, written first in Summary.
        /// </summary>
        int sessionId;

        // An invitation arrives outside the game's normal flow: with the
        // lobby on the command line or in a rich-presence join, and nobody's
        // UI has asked for it. It is filed here until the menu looks.
        static CSteamID pendingLobby = CSteamID.Nil;
        /// <summary>
        /// Kept in static fields so the registrations live for the whole process, not just one
        /// session.
        /// </summary>
        static Steamworks.Callback<GameLobbyJoinRequested_t> lobbyInvite;
        static Steamworks.Callback<GameRichPresenceJoinRequested_t> presenceJoin;

        // The callbacks are registered once per process
        static bool watching;

        // Listen for invitations and report whether one is waiting. The
        // title screen asks each frame; it answers true until some race
        // takes the invitation (TakePendingLobby).
        public static bool WatchForInvites() {
            // After the first registration, or while Steam isn't running, this only reports the
            // stored invitation. The title can keep calling until Steam comes up, and registration
            // still happens just once.
            if (watching || !SteamOnline) {
                return pendingLobby.IsValid();
            }
            watching = true;
            // Fires when the player accepts a lobby invitation while the game is running.
            lobbyInvite = Steamworks.Callback<GameLobbyJoinRequested_t>.Create(e =>
                Invited(e.m_steamIDLobby));
            // A rich-presence join carries a connect string; ParseConnect picks the lobby id out
            // of it.
            presenceJoin = Steamworks.Callback<GameRichPresenceJoinRequested_t>.Create(e => {
                if (ParseConnect(e.m_rgchConnect, out var id)) {
                    Invited(id);
                }
            });
            // cold start with the lobby already on the command line
            if (ParseConnect(string.Join(" ", Environment.GetCommandLineArgs()), out var cold)) {
                pendingLobby = cold;
            }
            return pendingLobby.IsValid();
        }

        /// <summary>
        /// Scans the space-separated words for "+connect_lobby" followed by a number. The first
        /// such pair decides the result: an invalid id returns false without looking further. The
        /// loop stops one word early, so a trailing "+connect_lobby" with nothing after it gives
        /// false.
        /// </summary>
        static bool ParseConnect(string text, out CSteamID lobby) {
            lobby = CSteamID.Nil;
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            var words = text.Split(' ');
            for (int i = 0; i < words.Length - 1; i++) {
                if (words[i] == "+connect_lobby" && ulong.TryParse(words[i + 1], out var raw)) {
                    lobby = new CSteamID(raw);
                    return lobby.IsValid();
                }
            }
            return false;
        }

        // Whatever is happening, the current session is left and the game
        // goes back to the title, where the invitation is picked up.
        static void Invited(CSteamID lobbyId) {
            if (Current != null && Current.lobby != null && Current.lobby.Id == lobbyId) {
                return; // our own invite bouncing back
            }
            Debug.Log($"[ZalveZo] Online: Steam invite to lobby {lobbyId.m_SteamID}");
            // The invitation is filed before the current session is left, and the online flags are
            // set, so the title finds both once it is back.
            pendingLobby = lobbyId;
            Current?.Leave();
            RaceManager.Online = true;
            RaceManager.TimeTrial = RaceManager.SplitScreen = false;
            RaceManager.ReturnToTitle();
        }

        /// <summary>
        /// Unlike WatchForInvites, this registers nothing; it only reads the stored lobby.
        /// </summary>
        public static bool InvitePending => pendingLobby.IsValid();

        /// <summary>
        /// Returns the lobby and clears it, so only the first caller gets it and later calls get
        /// Nil.
        /// </summary>
        public static CSteamID TakePendingLobby() {
            var id = pendingLobby;
            pendingLobby = CSteamID.Nil;
            return id;
        }

        // Steam is only used in the editor or when a dev argument asks for it
        static bool? steamAvailable;

        /// <summary>
        /// Worked out on first use and cached, so arguments are not read again afterwards.
        /// </summary>
        public static bool SteamAvailable => steamAvailable ??=
            Application.isEditor || DevStartsOnline || DevArgs.Has("-neonOnline")
            || DevArgs.Has("-neonTestSteam") || DevArgs.Has("-neonTestNetRace");

        public static bool SteamOnline => SteamAvailable && SteamPlatform.Running;
        public static bool DevHostIp => DevArgs.Has("-neonNetHost");
        public static bool DevHostSteam => DevArgs.Has("-neonNetSteamHost");
        public static string DevJoinAddress => DevArg("-neonNetJoin");
        public static bool DevJoinSteam => DevArgs.Has("-neonNetSteamJoin");
        /// <summary>
        /// Any dev host or join argument counts, including the direct-IP ones, and this also
        /// switches SteamAvailable on.
        /// </summary>
        public static bool DevStartsOnline => DevHostIp || DevHostSteam || DevJoinAddress != null || DevJoinSteam;
        /// <summary>
        /// Joined compares this string exactly, so the dev argument lets one build pose as a
        /// different version.
        /// </summary>
        public static string Version => DevArg("-neonNetVersion") ?? Application.version;
        /// <summary>
        /// Falls back to the default port when the argument is missing, isn't a number, or lies
        /// outside 1 to 65535.
        /// </summary>
        public static int Port => int.TryParse(DevArg("-neonNetPort"), out var p) && p > 0 && p < 65536 ? p : DirectIpTransport.DefaultPort;

        // The name this game goes by online: a dev argument, else the saved
        // choice, else the Steam name. - leaves it empty (RACER-n).
        public static string ChosenName() {
            // A missing argument gives null, which CleanName turns into "". "-" returns empty at
            // once, skipping the saved and Steam names, so the session later supplies RACER-n.
            var arg = DevArg("-neonNetName");
            if (arg == "-") {
                return "";
            }
            var name = CleanName(arg);
            if (name.Length == 0) {
                // The saved name is used as stored; it is not passed through CleanName here.
                name = GameSettings.Current.OnlineName;
            }
            if (name.Length == 0 && SteamPlatform.Running) {
                // The Steam name can still clean down to "" if it has no printable ASCII
                // characters.
                name = CleanName(SteamFriends.GetPersonaName());
            }
            return name;
        }

        public static string LocalName {
            get {
                // Prefers the name this racer has in the live session, which may be the RACER-n
                // the host filled in. Then ChosenName, then plain "RACER".
                var name = Current?.Local?.Name ?? "";
                if (name.Length == 0) {
                    name = ChosenName();
                }
                return name.Length > 0 ? name : "RACER";
            }
        }

        /// <summary>
        /// Slots count from zero, so slot 0 becomes "RACER-1".
        /// </summary>
        public static string DefaultName(int slot) => $"RACER-{slot + 1}";

        // Upper case printable ASCII, at most NameLength characters
        public static string CleanName(string name) {
            // Upper-cases first, keeps only characters from space to tilde, stops keeping after
            // 16, then trims. For example "zoë-9" becomes "ZOË-9", the Ë is dropped, and the
            // result is "ZO-9". Leading spaces count toward the 16 before the trim.
            if (string.IsNullOrEmpty(name)) {
                return "";
            }
            var s = new System.Text.StringBuilder(NameLength);
            var up = name.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++) {
                var c = up[i];
                if (c >= ' ' && c <= '~' && s.Length < NameLength) {
                    s.Append(c);
                }
            }
            return s.ToString().Trim();
        }

        static string DevArg(string name) {
            var args = DevArgs.All;
            // Returns the word after the first match. A flag given as the very last argument has
            // no value and yields null.
            for (int i = 0; i < args.Length - 1; i++) {
                if (args[i] == name) {
                    return args[i + 1];
                }
            }
            return null;
        }

        // Fresh host session, with this game as its only racer
        static NetSession NewHost() {
            // Make leaves any existing session first.
            var s = Make();
            s.IsHost = true;
            s.LocalSlot = 0;
            s.sessionId = new System.Random().Next();
            var me = Me();
            me.Slot = 0;
            if (me.Name.Length == 0) {
                me.Name = DefaultName(0);
            }
            // The host must be in Players before the track is chosen, because CanHostOn reads
            // AnyDemo from the players.
            s.Players.Add(me);
            // Keeps the selected track if it can be hosted. Otherwise it takes the first hostable
            // track in Tracks.All, and if none qualifies it keeps the selected one anyway.
            s.Track = s.CanHostOn(Tracks.Selected) ? Tracks.Selected
                : Array.Find(Tracks.All, s.CanHostOn) ?? Tracks.Selected;
            return s;
        }

        public const int NameLength = 16;

        // Hosting over Steam: racers find the lobby on the Steam services
        // and connect through the relay instead of to a machine's address.
        public static NetSession HostSteam() {
            var s = NewHost();
            s.OverSteam = true;
            s.transport = SteamTransport.Host();
            // The session is in Lobby straight away, before Steam answers. When the lobby comes up
            // its details are published by Describe; a failure closes the session with the reason
            // passed to Close.
            s.Phase = State.Lobby;
            s.lobby = SteamLobby.Create(() => {
                    s.Describe();
                    Debug.Log($"[ZalveZo] Online: Steam lobby {s.lobby.Id.m_SteamID} up");
                },
                s.Close);
            Debug.Log($"[ZalveZo] Online: hosting on Steam as {s.Players[0].Name}, {s.Track.Name}");
            return s;
        }

        public static NetSession JoinSteam(CSteamID lobbyId) {
            var s = Make();
            s.OverSteam = true;
            s.Address = "STEAM";
            s.Phase = State.Connecting;
            // The transport is made only once the lobby answers with its owner. The callback does
            // nothing if the session has left Connecting in the meantime.
            s.lobby = SteamLobby.Join(lobbyId, owner => {
                if (s == null || s.Phase != State.Connecting) {
                    return; // closed while the lobby was answering
                }
                // Address shows the owner's cleaned Steam name in place of a machine address.
                s.Address = CleanName(SteamFriends.GetFriendPersonaName(owner));
                s.transport = SteamTransport.Connect(owner);
                Debug.Log($"[ZalveZo] Online: in Steam lobby {lobbyId.m_SteamID}, connecting to {s.Address}");
            }, s.Close);
            Debug.Log($"[ZalveZo] Online: joining Steam lobby {lobbyId.m_SteamID} as {LocalName}");
            return s;
        }

        public static NetSession Host(int port) {
            var s = NewHost();
            try {
                var t = DirectIpTransport.Host(port);
                // Summary is handed over as a method rather than bytes, so each call reflects the
                // players and track at that moment.
                t.LobbyInfo = s.Summary;
                s.transport = t;
                s.Phase = State.Lobby;
                Debug.Log($"[ZalveZo] Online: hosting on port {port} as {s.Players[0].Name}, {s.Track.Name}");
            } catch (System.Net.Sockets.SocketException e) {
                // A taken port does not throw: the session comes back Closed with a reason the UI
                // can show. Its transport stays null, so Update does nothing.
                s.Close($"PORT {port} IS ALREADY IN USE");
                Debug.LogWarning($"[ZalveZo] Online: can't host on port {port}: {e.Message}");
            }
            return s;
        }

        public static NetSession Join(string address) {
            var s = Make();
            s.Address = address.Trim();
            // Update sends Join once the transport reports Connected.
            s.Phase = State.Connecting;
            s.transport = DirectIpTransport.Connect(s.Address, DirectIpTransport.DefaultPort);
            Debug.Log($"[ZalveZo] Online: joining {s.Address} as {LocalName}");
            return s;
        }

        /// <summary>
        /// Leaving any current session first keeps at most one session alive.
        /// </summary>
        static NetSession Make() {
            if (Current != null) {
                Current.Leave();
            }
            var go = new GameObject("NetSession");
            // Survives scene loads, which the race start goes through.
            DontDestroyOnLoad(go);
            Current = go.AddComponent<NetSession>();
            // The writer wraps outStream, which Begin and SendTo then reuse for every message.
            Current.writer = new BinaryWriter(Current.outStream);
            return Current;
        }

        /// <summary>
        /// A fresh snapshot of the edition and garage choices on each call, so SendJoin sends
        /// whatever is current.
        /// </summary>
        static NetPlayer Me() => new NetPlayer {
            Name = ChosenName(),
            Demo = Edition.IsDemo,
            Paint = Garage.PaintIndex,
            Glow = Garage.GlowIndex,
            Livery = Garage.LiveryIndex,
            Chassis = Garage.CurrentChassis.Name
        };

        // Back to single player: the session stops, and whatever it was
        // running stops with it.
        public void Leave() {
            // Unlike Close, this destroys the component, so no EndReason stays behind for the UI.
            if (transport != null) {
                Debug.Log($"[ZalveZo] Online: left{(IsHost ? " (hosting)" : "")}");
            }
            transport?.Dispose();
            transport = null;
            lobby?.Dispose();
            lobby = null;
            if (Current == this) {
                Current = null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Keeps the component alive in Closed, with EndReason set for the UI. With transport null,
        /// Update stops.
        /// </summary>
        void Close(string reason) {
            Phase = State.Closed;
            EndReason = reason;
            transport?.Dispose();
            transport = null;
            lobby?.Dispose();
            lobby = null;
            Debug.Log($"[ZalveZo] Online: closed: {reason}");
        }

        void OnDestroy() {
            // Releases the connections again here so a component destroyed some other way still
            // frees them.
            transport?.Dispose();
            transport = null;
            lobby?.Dispose();
            lobby = null;
            if (Current == this) {
                Current = null;
            }
        }

        /// <summary>
        /// Refuses a null or locked track. With any demo racer present, only tracks with no
        /// UnlockedBy are allowed. A drag track needs two players or fewer.
        /// </summary>
        public bool CanHostOn(TrackDef t) => t != null && Progression.IsUnlocked(t)
            && (!AnyDemo || t.UnlockedBy == null)
            && !(t.Drag && Players.Count > 2);

        // Host: fix the grid and send it with the start, so every game runs
        // the same field
        public void StartRace() {
            // Only the host can start, and only from the lobby.
            if (!IsHost || Phase != State.Lobby) {
                return;
            }
            Plan.Clear();
            int count = Players.Count;
            // A drag is always two cars
            int field = Track.Drag ? 2 : Mathf.Clamp(RaceWorld.FieldSize(Track), count, MaxPlayers);
            for (int i = 1; i <= field - count; i++) {
                Plan.Add(RivalBase + i);
            }
            foreach (var p in Players) {
                Plan.Add(p.Slot);
            }
            // Start carries the race number, track id, laps, grid count and one byte per grid id.
            // RivalBase plus at most five still fits in a byte.
            RaceNumber++;
            var w = Begin(Msg.Start);
            w.Write(RaceNumber);
            w.Write(Track.Id);
            w.Write((byte)Laps);
            w.Write((byte)Plan.Count);
            foreach (var id in Plan) {
                w.Write((byte)id);
            }
            foreach (var p in Players) {
                // Only entries with a connection (Peer 0 or above) are sent to; the host loads the
                // race itself just below.
                if (p.Peer >= 0) {
                    SendTo(p.Peer);
                }
            }
            Debug.Log($"[ZalveZo] Online: starting {Track.Name}, {Laps} laps, " +
                $"grid {string.Join(" ", Plan)}");
            LoadRace();
        }

        void LoadRace() {
            // Phase is set before Describe so the Steam lobby shows the race as under way.
            Phase = State.Racing;
            Describe();
            Tracks.Selected = Track;
            RaceManager.Online = true;
            RaceManager.TimeTrial = RaceManager.SplitScreen = false;
            RaceManager.ReturnToTitle();
        }

        // Race again with the same field, host only; falls back to a track
        // the field can race on.
        public void Rematch() {
            if (!IsHost || Phase != State.Racing) {
                return;
            }
            // Returning to Lobby first lets StartRace's guard pass. The track is checked again
            // because the field may have changed during the race.
            Phase = State.Lobby;
            if (!CanHostOn(Track)) {
                Track = Array.Find(Tracks.All, CanHostOn) ?? Track;
            }
            StartRace();
        }

        // Shut the line without a word: no leave message, so the peer sees
        // a dead connection.
        public void TestVanish() => (transport as DirectIpTransport)?.DropSilently();

        // Back to the lobby after the results: the field stays, the race
        // ends.
        public void BackToLobby() {
            // Either side may call this. On a client, SendLobby returns at once, so only the local
            // phase changes.
            if (Phase != State.Racing) {
                return;
            }
            Phase = State.Lobby;
            SendLobby();
            RaceManager.ReturnToTitle();
        }

        // Race messages (tags from RaceMessages up) go straight on the line:
        // to one peer, or from the host to all but exceptPeer.
        public void SendRace(int peer, byte[] data, int length, bool reliable) {
            // Nothing checks the tag here; the caller's data must already start with a tag of
            // RaceMessages or above. With no transport, the message is dropped.
            transport?.Send(peer, data, length, reliable);
        }

        public void SendRaceToAll(byte[] data, int length, bool reliable, int exceptPeer = -1) {
            // Clients cannot broadcast. exceptPeer lets the host relay one peer's message to the
            // others without echoing it back.
            if (!IsHost || transport == null) {
                return;
            }
            foreach (var p in Players) {
                if (p.Peer >= 0 && p.Peer != exceptPeer) {
                    transport.Send(p.Peer, data, length, reliable);
                }
            }
        }

        /// <summary>
        /// Both lookups return -1 when no player matches.
        /// </summary>
        public int PeerOf(int slot) => Players.Find(p => p.Slot == slot)?.Peer ?? -1;

        public int SlotOf(int peer) => Players.Find(p => p.Peer == peer)?.Slot ?? -1;

        // Host-only lobby edits: every change goes out to the table at once
        public bool SetTrack(TrackDef t) {
            // Returns false when refused, so the UI can keep showing the old track.
            if (!IsHost || Phase != State.Lobby || !CanHostOn(t)) {
                return false;
            }
            Track = t;
            SendLobby();
            return true;
        }

        public void SetLaps(int laps) {
            if (!IsHost || Phase != State.Lobby) {
                return;
            }
            // Clamped to 1 to 9 so it fits the byte sent; 12, for example, becomes 9.
            Laps = Mathf.Clamp(laps, 1, 9);
            SendLobby();
        }

        void Update() {
            if (transport == null) {
                return;
            }
            // The list is reused each frame to avoid a new allocation per poll.
            events.Clear();
            transport.Poll(events);
            foreach (var ev in events) {
                if (transport == null) {
                    break; // a message just turned us away
                }
                switch (ev.Kind) {
                    case NetEventKind.Connected:
                        if (IsHost) {
                            // The host waits for the Join before admitting the peer; the timer is
                            // checked at the end of Update.
                            waiting[ev.Peer] = Time.realtimeSinceStartup;
                        } else {
                            // A client's only connection is to the host, which SendJoin addresses
                            // as peer 0.
                            SendJoin();
                        }
                        break;
                    case NetEventKind.Disconnected:
                        if (IsHost) {
                            // The host removes the player and re-broadcasts the table, while a
                            // client treats losing the host as the end of the session.
                            Dropped(ev.Peer, ev.Reason);
                        } else {
                            Close(ev.Reason);
                        }
                        break;
                    case NetEventKind.Data:
                        try {
                            Receive(ev.Peer, ev.Data);
                        } catch (Exception e) when (e is EndOfStreamException
                            || e is IOException || e is ArgumentException || e is FormatException) {
                            // A message this game can't read turns the peer away
                            // or ends the session instead of throwing.
                            Debug.LogWarning($"[ZalveZo] Online: unreadable message from {ev.Peer}: {e.Message}");
                            if (IsHost) {
                                Turn(ev.Peer, "YOUR GAME SENT SOMETHING THE HOST COULDN'T READ");
                            } else {
                                Close("THE HOST SENT SOMETHING THIS GAME COULDN'T READ");
                            }
                        }
                        break;
                }
            }
            // A player who has said nothing yet isn't in the race
            if (IsHost && transport != null && waiting.Count > 0) {
                float now = Time.realtimeSinceStartup;
                // The keys are copied because Turn removes entries while the loop runs. For
                // example, a peer that connected at 10.0 is turned away at 15.2, since 5.2 exceeds
                // 5.
                foreach (int peer in new List<int>(waiting.Keys)) {
                    if (now - waiting[peer] > JoinWait) {
                        Turn(peer, "NO HELLO FROM YOUR GAME");
                    }
                }
            }
        }

        BinaryWriter Begin(Msg m) {
            // Discards the previous message, then writes the tag as the first byte.
            outStream.SetLength(0);
            writer.Write((byte)m);
            return writer;
        }

        void SendTo(int peer) {
            writer.Flush();
            // GetBuffer returns the whole internal array, so the written length bounds what is
            // sent.
            transport.Send(peer, outStream.GetBuffer(), (int)outStream.Length, true);
        }

        void SendJoin() {
            // The field order must match the reads in Joined: int protocol, version, demo flag,
            // name, paint, glow and livery as bytes, then chassis.
            var me = Me();
            var w = Begin(Msg.Join);
            w.Write(Protocol);
            w.Write(Version);
            w.Write(me.Demo);
            w.Write(me.Name);
            w.Write((byte)me.Paint);
            w.Write((byte)me.Glow);
            w.Write((byte)me.Livery);
            w.Write(me.Chassis);
            SendTo(0);
        }

        void Describe() {
            // Host only. A direct-IP host has no Steam lobby, so this does nothing there.
            if (IsHost) {
                lobby?.Describe(Version, Players[0].Name, Track.Id, Players.Count, Phase == State.Racing);
            }
        }

        // Steam's friend-invite panel over the lobby, host only
        public void InviteFriends() => lobby?.Invite();
        public bool CanInvite => lobby != null && lobby.Valid;
        public CSteamID SteamLobbyId => lobby?.Id ?? CSteamID.Nil;

        void SendLobby() {
            // The table order is racing flag, track id, laps, count, then for each player slot,
            // name, demo flag, the three garage bytes and chassis, exactly as ReadLobby reads it.
            if (!IsHost || transport == null) {
                return;
            }
            Describe();
            var w = Begin(Msg.Lobby);
            w.Write(Phase == State.Racing);
            w.Write(Track.Id);
            w.Write((byte)Laps);
            w.Write((byte)Players.Count);
            foreach (var p in Players) {
                w.Write((byte)p.Slot);
                w.Write(p.Name);
                w.Write(p.Demo);
                w.Write((byte)p.Paint);
                w.Write((byte)p.Glow);
                w.Write((byte)p.Livery);
                w.Write(p.Chassis);
            }
            foreach (var p in Players) {
                if (p.Peer >= 0) {
                    SendTo(p.Peer);
                }
            }
        }

        void Receive(int peer, byte[] data) {
            // A throw on a short or malformed message is caught by Update.
            using (var r = new BinaryReader(new MemoryStream(data))) {
                byte tag = r.ReadByte();
                // NetRace gets the reader already past the tag, plus the raw array.
                if (tag >= RaceMessages) {
                    NetRace.Current?.Receive(peer, tag, r, data);
                    return;
                }
                var m = (Msg)tag;
                // From a client, the host accepts only Join; any other session tag is ignored.
                if (IsHost) {
                    if (m == Msg.Join) {
                        Joined(peer, r);
                    }
                    return;
                }
                switch (m) {
                    case Msg.Start: {
                        // A Start that arrives before Welcome is dropped.
                        if (Phase == State.Connecting) {
                            return; // not welcomed yet
                        }
                        RaceNumber = r.ReadByte();
                        // An unknown track id keeps the current track.
                        Track = Tracks.Find(r.ReadString()) ?? Track;
                        Laps = Mathf.Clamp(r.ReadByte(), 1, 9);
                        Plan.Clear();
                        int n = r.ReadByte();
                        for (int i = 0; i < n; i++) {
                            var id = r.ReadByte();
                            // Every id is read so the stream stays in step, but only the first six
                            // are kept.
                            if (Plan.Count < MaxPlayers) {
                                Plan.Add(id);
                            }
                        }
                        Debug.Log($"[ZalveZo] Online: the host started {Track.Name}, {Laps} laps, " +
                            $"grid {string.Join(" ", Plan)}");
                        NightShiftCall.RaceReady("the host started");
                        LoadRace();
                        break;
                    }
                    case Msg.Welcome:
                        // Read as a byte, so only values of 6 and above are out of range.
                        LocalSlot = r.ReadByte();
                        // a slot out of range means a garbled message
                        if (LocalSlot >= MaxPlayers) {
                            Close("THE HOST SENT SOMETHING THIS GAME COULDN'T READ");
                            break;
                        }
                        // Only a first Welcome moves the phase to Lobby; a later one leaves the
                        // phase alone.
                        if (Phase == State.Connecting) {
                            Phase = State.Lobby;
                        }
                        Debug.Log($"[ZalveZo] Online: welcomed into slot {LocalSlot}");
                        break;
                    case Msg.Lobby:
                        ReadLobby(r);
                        break;
                }
            }
        }

        void Joined(int peer, BinaryReader r) {
            // Removing the peer doubles as the check that it connected and has not joined yet, so
            // a second Join is ignored.
            if (!waiting.Remove(peer)) {
                return; // only says hello once
            }
            int protocol = r.ReadInt32();
            string version = r.ReadString();
            if (protocol != Protocol || version != Version) {
                // The guest's version is cut to 12 characters so a long string can't flood the
                // message.
                string got = version.Length > 12 ? version.Substring(0, 12) : version;
                Turn(peer, $"THE HOST IS ON v{Version} AND YOU ARE ON v{got}: BOTH NEED THE SAME VERSION");
                return;
            }
            // The whole record is read before the admission checks, so a short message throws even
            // when it would have been turned away. Indexes are capped at the last entry, so with
            // eight paints a byte of 200 becomes 7.
            var p = new NetPlayer {
                Peer = peer,
                Demo = r.ReadBoolean(),
                Name = CleanName(r.ReadString()),
                Paint = Mathf.Min(r.ReadByte(), Garage.Paints.Length - 1),
                Glow = Mathf.Min(r.ReadByte(), Garage.Glows.Length - 1),
                Livery = Mathf.Min(r.ReadByte(), Garage.Liveries.Length - 1),
                Chassis = CleanName(r.ReadString())
            };
            if (Players.Count >= MaxPlayers) {
                Turn(peer, "THE RACE IS FULL");
                return;
            }
            if (Phase == State.Racing) {
                Turn(peer, "A RACE IS UNDER WAY: TRY AGAIN WHEN IT'S OVER");
                return;
            }
            if (Track.Drag && Players.Count >= 2) {
                Turn(peer, $"{Track.Name.ToUpperInvariant()} IS A DRAG RACE FOR TWO, AND IT HAS TWO");
                return;
            }
            if (p.Demo && Track.UnlockedBy != null) {
                Turn(peer, $"{Track.Name.ToUpperInvariant()} IS A FULL GAME TRACK: ASK THE HOST FOR A TRIAL TRACK");
                return;
            }
            // Takes the lowest slot from 1 up that nobody holds; with slots 0, 1 and 3 taken, the
            // new player gets 2.
            for (int slot = 1; slot < MaxPlayers; slot++) {
                if (!Players.Exists(o => o.Slot == slot)) {
                    p.Slot = slot;
                    break;
                }
            }
            if (p.Name.Length == 0) {
                p.Name = DefaultName(p.Slot);
            }
            Players.Add(p);
            // Keeps the table and the grid built from it in slot order.
            Players.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            Debug.Log($"[ZalveZo] Online: {p.Name} joined in slot {p.Slot}{(p.Demo ? " (demo)" : "")}, " +
                $"{Players.Count} of {MaxPlayers}");
            // Welcome goes out before the Lobby broadcast, so the new client knows its slot when
            // the table arrives.
            Begin(Msg.Welcome).Write((byte)p.Slot);
            SendTo(peer);
            SendLobby();
            NightShiftCall.RaceReady($"{p.Name} joined");
        }

        void ReadLobby(BinaryReader r) {
            // Overwrites the whole table, with no check on the current phase.
            HostRacing = r.ReadBoolean();
            string id = r.ReadString();
            Track = Tracks.Find(id) ?? Track;
            Laps = r.ReadByte();
            int n = r.ReadByte();
            Players.Clear();
            // If the count is above six, reading stops after six entries and the rest of the
            // message is ignored. Peer is not filled in on clients.
            for (int i = 0; i < n && i < MaxPlayers; i++) {
                Players.Add(new NetPlayer {
                    Slot = r.ReadByte(),
                    Name = CleanName(r.ReadString()),
                    Demo = r.ReadBoolean(),
                    Paint = Mathf.Min(r.ReadByte(), Garage.Paints.Length - 1),
                    Glow = Mathf.Min(r.ReadByte(), Garage.Glows.Length - 1),
                    Livery = Mathf.Min(r.ReadByte(), Garage.Liveries.Length - 1),
                    Chassis = CleanName(r.ReadString())
                });
            }
            // Track may still be unset on a client that has not heard of any track.
            Debug.Log($"[ZalveZo] Online: lobby {Track?.Name}, {Laps} laps, " +
                $"{string.Join(", ", Players.ConvertAll(p => $"{p.Slot}:{p.Name}"))}");
        }

        void Turn(int peer, string reason) {
            Debug.Log($"[ZalveZo] Online: turned away {peer}: {reason}");
            waiting.Remove(peer);
            // Disconnect carries the reason to the peer. Dropped then removes the player if it had
            // been admitted.
            transport.Disconnect(peer, reason);
            Dropped(peer, reason);
        }

        void Dropped(int peer, string reason) {
            // Also covers a peer that drops before its Join. With no matching player, nothing is
            // broadcast.
            waiting.Remove(peer);
            int i = Players.FindIndex(o => o.Peer == peer);
            if (i < 0) {
                return;
            }
            var p = Players[i];
            Players.RemoveAt(i);
            Debug.Log($"[ZalveZo] Online: {p.Name} went ({reason}), {Players.Count} of {MaxPlayers}");
            SendLobby();
        }

        byte[] Summary() {
            // The field order is session id, version, host name or "RACER", track id and a
            // player-count byte; ReadSummary reads them in the same order.
            using (var m = new MemoryStream()) {
                using (var w = new BinaryWriter(m)) {
                    w.Write(sessionId);
                    w.Write(Version);
                    w.Write(Players.Count > 0 ? Players[0].Name : "RACER");
                    w.Write(Track.Id);
                    w.Write((byte)Players.Count);
                    w.Flush();
                    return m.ToArray();
                }
            }
        }

        public static bool ReadSummary(byte[] info, out LobbySummary s) {
            s = default;
            try {
                // The session id is skipped. Version and host name are cleaned before display, and
                // any unreadable packet just gives false.
                using (var r = new BinaryReader(new MemoryStream(info))) {
                    r.ReadInt32(); // session id
                    s.Version = CleanName(r.ReadString());
                    s.HostName = CleanName(r.ReadString());
                    s.TrackId = r.ReadString();
                    s.Players = r.ReadByte();
                    return true;
                }
            } catch (Exception e) when (e is EndOfStreamException || e is IOException
                || e is ArgumentException || e is FormatException) {
                return false; // something else's packet on the same port
            }
        }
    }
}
