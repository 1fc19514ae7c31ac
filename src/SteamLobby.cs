/*
 * Two Steam wrappers. SteamLobby creates or joins a friends-only lobby of up to six through
 * asynchronous CallResult callbacks that end in ok or failed; on success it tags and advertises
 * the lobby through rich presence so friends can join. SteamTransport carries the race over Steam
 * networking sockets: the host opens a listen socket and poll group, and a client connects to the
 * host's SteamID. Connection status callbacks are turned into queued NetEvents keyed by small
 * integer peer ids, which Poll hands out ahead of received data; Send and Disconnect look
 * connections up by those ids.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace ZalveZo
{
    // One Steam lobby: creation, joining, and the rich-presence listing
    // that makes a friend able to hop in. Steam does the matchmaking; the race
    // itself (SteamTransport below) runs over its relayed P2P sockets.

    public class SteamLobby : System.IDisposable
    {
        /// <summary>
        /// Stays Nil until a create or join callback succeeds, so Describe and Invite do nothing
        /// before then.
        /// </summary>
        public CSteamID Id { get; private set; } = CSteamID.Nil;
        public bool Valid => Id.IsValid();

        /// <summary>
        /// Held on the instance so Dispose can release a request that is still pending.
        /// </summary>
        private CallResult<LobbyCreated_t> created;
        private CallResult<LobbyEnter_t> entered;

        public static SteamLobby Create(System.Action ok, System.Action<string> failed)
        {
            var l = new SteamLobby();
            l.created = CallResult<LobbyCreated_t>.Create();
            // The limit of 6 members matches the players < 6 joinable check in Describe.
            l.created.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 6),
                (r, io) =>
                {
                    // Either an IO failure or a non-OK result reports through failed and leaves Id
                    // Nil.
                    if (io || r.m_eResult != EResult.k_EResultOK)
                    {
                        failed($"STEAM COULDN'T MAKE A LOBBY ({r.m_eResult})");
                        return;
                    }
                    l.Id = new CSteamID(r.m_ulSteamIDLobby);
                    // This tag is what Join checks to turn away lobbies from other games.
                    SteamMatchmaking.SetLobbyData(l.Id, "game", "zalvezo");
                    l.Point();
                    ok();
                });
            return l;
        }

        /// <summary>
        /// On success ok receives the lobby owner's SteamID.
        /// </summary>
        public static SteamLobby Join(CSteamID lobby, System.Action<CSteamID> ok, System.Action<string> failed)
        {
            var l = new SteamLobby();
            l.entered = CallResult<LobbyEnter_t>.Create();
            l.entered.Set(SteamMatchmaking.JoinLobby(lobby), (r, io) =>
            {
                if (io || r.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                {
                    failed("THAT RACE HAS GONE, IS FULL, OR HAS STARTED");
                    return;
                }
                l.Id = new CSteamID(r.m_ulSteamIDLobby);
                // Id is already set here, so after this failure Valid is true and Dispose will
                // still leave the lobby.
                if (SteamMatchmaking.GetLobbyData(l.Id, "game") != "zalvezo")
                {
                    failed("THAT ISN'T A ZALVEZO RACE");
                    return;
                }
                l.Point();
                ok(SteamMatchmaking.GetLobbyOwner(l.Id));
            });
            return l;
        }

        // Steam shows "Racing online" in the friends list, with a way to join.
        private void Point()
        {
            // Steam offers the connect value to friends joining from their list; it carries this
            // lobby's 64-bit id.
            SteamFriends.SetRichPresence("connect", $"+connect_lobby {Id.m_SteamID}");
            SteamFriends.SetRichPresence("status", "Racing online");
        }

        /// <summary>
        /// With racing false, 5 players leaves the lobby joinable and 6 closes it; racing closes it
        /// at any count.
        /// </summary>
        public void Describe(string version, string hostName, string trackId, int players, bool racing)
        {
            if (!Valid) return;
            SteamMatchmaking.SetLobbyData(Id, "version", version);
            SteamMatchmaking.SetLobbyData(Id, "host", hostName);
            SteamMatchmaking.SetLobbyData(Id, "track", trackId);
            SteamMatchmaking.SetLobbyData(Id, "players", players.ToString());
            SteamMatchmaking.SetLobbyData(Id, "racing", racing ? "1" : "0");
            SteamMatchmaking.SetLobbyJoinable(Id, !racing && players < 6);
        }

        public void Invite()
        {
            if (Valid) SteamFriends.ActivateGameOverlayInviteDialog(Id);
        }

        /// <summary>
        /// Order matters: pending results are released, the lobby is left, Id is reset and rich
        /// presence cleared so friends stop seeing a join option; after a failed create Valid is
        /// false and leaving is skipped.
        /// </summary>
        public void Dispose()
        {
            created?.Dispose();
            entered?.Dispose();
            if (Valid) SteamMatchmaking.LeaveLobby(Id);
            Id = CSteamID.Nil;
            SteamFriends.ClearRichPresence();
        }
    }

    // ---- Steam transport ------------------------------------------------------
    // P2P over Steam's relayed network: the host listens on virtual port 0 and
    // clients connect to it by SteamID. Reliable sends are sequenced by Steam
    // itself.

    public class SteamTransport : INetTransport, System.IDisposable
    {
        /// <summary>
        /// Host listen socket and client connect must use the same virtual port.
        /// </summary>
        const int VirtualPort = 0;
        /// <summary>
        /// Only closes carrying a code at or above this have their debug text shown as the reason
        /// by OnStatus.
        /// </summary>
        const int ReasonBase = 1000;   // app-defined SteamNet close codes
        const int BatchSize = 64;

        readonly HSteamListenSocket listen = HSteamListenSocket.Invalid;
        readonly HSteamNetPollGroup group = HSteamNetPollGroup.Invalid;
        /// <summary>
        /// Two-way map between connections and peer ids; every add and remove touches both.
        /// </summary>
        readonly Dictionary<HSteamNetConnection, int> peerOf = new Dictionary<HSteamNetConnection, int>();
        readonly Dictionary<int, HSteamNetConnection> connOf = new Dictionary<int, HSteamNetConnection>();
        /// <summary>
        /// Events raised by the status callback wait here until the next Poll.
        /// </summary>
        readonly List<NetEvent> queued = new List<NetEvent>();
        readonly nint[] batch = new nint[BatchSize];
        readonly Callback<SteamNetConnectionStatusChangedCallback_t> statusChanged;
        HSteamNetConnection server = HSteamNetConnection.Invalid;
        /// <summary>
        /// Host peer ids start at 1 and are never reused; 0 is how a client refers to the host.
        /// </summary>
        int nextPeer = 1;
        /// <summary>
        /// Set when a client's server connection ends or on Dispose; OnStatus then ignores
        /// callbacks and Send does nothing.
        /// </summary>
        bool closed;

        public bool IsHost { get; }

        SteamTransport(bool host, CSteamID hostId)
        {
            IsHost = host;
            statusChanged = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatus);
            SteamNetworkingUtils.InitRelayNetworkAccess();

            if (host)
            {
                listen = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0, null);
                group = SteamNetworkingSockets.CreatePollGroup();
            }
            else
            {
                var identity = new SteamNetworkingIdentity();
                identity.SetSteamID(hostId);
                server = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0, null);
            }
        }

        public static SteamTransport Host() => new SteamTransport(true, CSteamID.Nil);
        public static SteamTransport Connect(CSteamID host) => new SteamTransport(false, host);

        void OnStatus(SteamNetConnectionStatusChangedCallback_t e)
        {
            if (closed) return;
            var conn = e.m_hConn;
            switch (e.m_info.m_eState)
            {
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    // The host accepts only connections arriving on its own listen socket, and
                    // closes one it fails to accept.
                    if (IsHost && e.m_info.m_hListenSocket == listen &&
                        SteamNetworkingSockets.AcceptConnection(conn) != EResult.k_EResultOK)
                        SteamNetworkingSockets.CloseConnection(conn, 0, "", false);
                    break;

                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                    if (IsHost)
                    {
                        // Duplicate reports and foreign connections are skipped; clients get ids
                        // 1, 2, and after peer 1 leaves the next joiner gets 3.
                        if (peerOf.ContainsKey(conn) || e.m_info.m_hListenSocket != listen) break;
                        int peer = nextPeer++;
                        peerOf[conn] = peer;
                        connOf[peer] = conn;
                        // The poll group lets one receive call on the host cover every client.
                        SteamNetworkingSockets.SetConnectionPollGroup(conn, group);
                        queued.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = peer });
                    }
                    else if (conn == server)
                    {
                        peerOf[conn] = 0;
                        connOf[0] = conn;
                        queued.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = 0 });
                    }
                    break;

                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    bool graceful = e.m_info.m_eState ==
                        ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
                    // Closed by peer with code 1000 or more and text, that text is the reason,
                    // such as "THE HOST LEFT"; closed by peer otherwise gives DISCONNECTED; a
                    // local problem on a mapped connection gives LOST CONNECTION; one never
                    // connected gives the could-not-reach message.
                    string reason = graceful && e.m_info.m_eEndReason >= ReasonBase && !string.IsNullOrEmpty(e.m_info.m_szEndDebug)
                        ? e.m_info.m_szEndDebug
                        : graceful ? "DISCONNECTED"
                        : peerOf.ContainsKey(conn) ? "LOST CONNECTION" : "COULDN'T REACH THE HOST THROUGH STEAM";
                    if (peerOf.TryGetValue(conn, out var id))
                    {
                        peerOf.Remove(conn);
                        connOf.Remove(id);
                        queued.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = id, Reason = reason });
                    }
                    else if (!IsHost && conn == server)
                    {
                        queued.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = 0, Reason = reason });
                    }
                    // The handle is closed in every case to release it.
                    SteamNetworkingSockets.CloseConnection(conn, 0, "", false);
                    if (!IsHost && conn == server) closed = true;
                    break;
            }
        }

        public void Poll(List<NetEvent> events)
        {
            // Status events come out before any data received in this call.
            events.AddRange(queued);
            queued.Clear();
            if (IsHost)
                Drain(() => SteamNetworkingSockets.ReceiveMessagesOnPollGroup(group, batch, batch.Length), events);
            else if (connOf.ContainsKey(0))
                Drain(() => SteamNetworkingSockets.ReceiveMessagesOnConnection(server, batch, batch.Length), events);
        }

        void Drain(System.Func<int> receive, List<NetEvent> events)
        {
            int n;
            do
            {
                n = receive();
                for (int i = 0; i < n; i++)
                {
                    var msg = SteamNetworkingMessage_t.FromIntPtr(batch[i]);
                    // Messages from connections no longer mapped, or empty ones, are dropped, but
                    // every message is still released below.
                    if (peerOf.TryGetValue(msg.m_conn, out var id) && msg.m_cbSize > 0)
                    {
                        var data = new byte[msg.m_cbSize];
                        System.Runtime.InteropServices.Marshal.Copy(msg.m_pData, data, 0, msg.m_cbSize);
                        events.Add(new NetEvent { Kind = NetEventKind.Data, Peer = id, Data = data });
                    }
                    SteamNetworkingMessage_t.Release(batch[i]);
                }
            } while (n >= batch.Length);
        }

        public void Send(int peer, byte[] data, int length, bool reliable)
        {
            if (closed || !connOf.TryGetValue(peer, out var conn)) return;
            // The array is pinned so the native call reads a fixed address; only the first length
            // bytes are sent, and the pin is freed even if sending throws.
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                int flags = reliable ? Constants.k_nSteamNetworkingSend_ReliableNoNagle : Constants.k_nSteamNetworkingSend_UnreliableNoNagle;
                SteamNetworkingSockets.SendMessageToConnection(conn, pin.AddrOfPinnedObject(), (uint)length, flags, out _);
            }
            finally { pin.Free(); }
        }

        /// <summary>
        /// Removing the mapping first means the host finds no peer for later status on this
        /// connection and queues no Disconnected event; the reason code lets the peer show the
        /// text.
        /// </summary>
        public void Disconnect(int peer, string reason)
        {
            if (!connOf.TryGetValue(peer, out var conn)) return;
            connOf.Remove(peer);
            peerOf.Remove(conn);
            SteamNetworkingSockets.CloseConnection(conn, ReasonBase, reason ?? "", true);
        }

        public void Dispose()
        {
            // Each mapped peer gets a close with a reason code, so clients see "THE HOST LEFT"
            // through OnStatus's reason rule.
            foreach (var kv in connOf)
                SteamNetworkingSockets.CloseConnection(kv.Value, ReasonBase,
                    IsHost ? "THE HOST LEFT" : "LEFT", true);
            // A client still connecting has no peer 0 mapping, so its server connection is closed
            // here without lingering.
            if (!IsHost && !closed && server != HSteamNetConnection.Invalid && !connOf.ContainsKey(0))
                SteamNetworkingSockets.CloseConnection(server, ReasonBase, "LEFT", false);
            connOf.Clear();
            peerOf.Clear();
            if (listen != HSteamListenSocket.Invalid) SteamNetworkingSockets.CloseListenSocket(listen);
            if (group != HSteamNetPollGroup.Invalid) SteamNetworkingSockets.DestroyPollGroup(group);
            // Marked closed before the callback is disposed, so any status still delivered is
            // ignored.
            closed = true;
            statusChanged.Dispose();
        }
    }
}
