// Stand-in for Steam: SteamNetworkingSockets and SteamNetworkingUtils, with connections, listen sockets,
// poll groups and message queues inside this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public enum ESteamNetworkingAvailability
    {
        k_ESteamNetworkingAvailability_Unknown = 0,
        k_ESteamNetworkingAvailability_NeverTried = 1,
        k_ESteamNetworkingAvailability_Current = 100,
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public partial struct SteamNetworkingIdentity
    {
        ulong steamId;

        public void SetSteamID(CSteamID steamID) { steamId = steamID.m_SteamID; }
        public CSteamID GetSteamID() { return new CSteamID(steamId); }
    }

    public partial struct SteamNetworkingConfigValue_t { }

    public partial struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public int m_eEndReason;
        public string m_szEndDebug;
    }

    public partial struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public HSteamNetConnection m_conn;
        public SteamNetworkingIdentity m_identityPeer;
        public long m_nConnUserData;
        public long m_usecTimeReceived;
        public long m_nMessageNumber;
        public int m_nChannel;
        public int m_nFlags;
        public long m_nUserData;

        // Received messages live here, keyed by the unmanaged block holding their data, until released.
        static readonly Dictionary<IntPtr, SteamNetworkingMessage_t> held = new Dictionary<IntPtr, SteamNetworkingMessage_t>();

        internal static IntPtr Hold(SteamNetworkingMessage_t msg, byte[] data)
        {
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, p, data.Length);
            msg.m_pData = p;
            msg.m_cbSize = data.Length;
            lock (held) held[p] = msg;
            return p;
        }

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr pointer)
        {
            lock (held) return held.TryGetValue(pointer, out var msg) ? msg : default;
        }

        public static void Release(IntPtr pointer)
        {
            lock (held) if (!held.Remove(pointer)) return;
            Marshal.FreeHGlobal(pointer);
        }
    }

    public static partial class SteamNetworkingUtils
    {
        static bool relayStarted;

        public static void InitRelayNetworkAccess() { relayStarted = true; }

        public static ESteamNetworkingAvailability GetRelayNetworkStatus(out SteamRelayNetworkStatus_t pDetails)
        {
            var avail = relayStarted ? ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current
                : ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_NeverTried;
            pDetails = new SteamRelayNetworkStatus_t { m_eAvail = avail, m_eAvailNetworkConfig = avail, m_eAvailAnyRelay = avail, m_debugMsg = "" };
            return avail;
        }
    }

    public static partial class SteamNetworkingSockets
    {
        sealed class Conn
        {
            public HSteamNetConnection Handle;
            public Conn Peer;
            public ESteamNetworkingConnectionState State;
            public HSteamListenSocket Listen;
            public HSteamNetPollGroup Group;
            public SteamNetworkingIdentity Remote;
            public int EndReason;
            public string EndDebug = "";
            public long LastMessage;
            public readonly Queue<(long Seq, SteamNetworkingMessage_t Msg, byte[] Data)> Inbox = new Queue<(long, SteamNetworkingMessage_t, byte[])>();
        }

        const int EndMiscTimeout = 5003; // k_ESteamNetConnectionEnd_Misc_Timeout
        static readonly Dictionary<HSteamNetConnection, Conn> conns = new Dictionary<HSteamNetConnection, Conn>();
        static readonly Dictionary<HSteamListenSocket, int> listens = new Dictionary<HSteamListenSocket, int>();
        static readonly HashSet<HSteamNetPollGroup> groups = new HashSet<HSteamNetPollGroup>();
        static uint lastHandle;
        static long lastSeq;

        static void SetState(Conn c, ESteamNetworkingConnectionState state)
        {
            var old = c.State;
            c.State = state;
            Dispatch.Post(new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = c.Handle, m_eOldState = old,
                m_info = new SteamNetConnectionInfo_t { m_identityRemote = c.Remote, m_hListenSocket = c.Listen,
                    m_eState = state, m_eEndReason = c.EndReason, m_szEndDebug = c.EndDebug },
            });
        }

        static Conn NewConn(SteamNetworkingIdentity remote, HSteamListenSocket listen)
        {
            var c = new Conn { Handle = new HSteamNetConnection(++lastHandle), Remote = remote, Listen = listen };
            conns[c.Handle] = c;
            return c;
        }

        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            foreach (var port in listens.Values) if (port == nLocalVirtualPort) return HSteamListenSocket.Invalid;
            var s = new HSteamListenSocket(++lastHandle);
            listens[s] = nLocalVirtualPort;
            return s;
        }

        /// <summary>Reaches a listen socket of this process when the identity is this user; otherwise times out.</summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort,
            int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            var client = NewConn(identityRemote, HSteamListenSocket.Invalid);
            SetState(client, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            var listen = HSteamListenSocket.Invalid;
            if (identityRemote.GetSteamID() == SteamUser.GetSteamID())
                foreach (var kv in listens) if (kv.Value == nRemoteVirtualPort) listen = kv.Key;
            if (listen == HSteamListenSocket.Invalid)
            {
                client.EndReason = EndMiscTimeout;
                client.EndDebug = "Timed out attempting to connect";
                SetState(client, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
                return client.Handle;
            }
            var me = new SteamNetworkingIdentity();
            me.SetSteamID(SteamUser.GetSteamID());
            var server = NewConn(me, listen);
            server.Peer = client;
            client.Peer = server;
            SetState(server, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            return client.Handle;
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            if (!conns.TryGetValue(hConn, out var c) || c.Listen == HSteamListenSocket.Invalid) return EResult.k_EResultInvalidParam;
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return EResult.k_EResultInvalidState;
            SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            if (c.Peer != null && c.Peer.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                SetState(c.Peer, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            return EResult.k_EResultOK;
        }

        /// <summary>Frees the handle; the other end, if still open, is closed by its peer with this reason.</summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            if (!conns.Remove(hPeer, out var c)) return false;
            var peer = c.Peer;
            if (peer != null)
            {
                peer.Peer = null;
                if (peer.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                    || peer.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    peer.EndReason = nReason;
                    peer.EndDebug = pszDebug ?? "";
                    SetState(peer, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer);
                }
            }
            return true;
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            if (!listens.Remove(hSocket)) return false;
            foreach (var c in new List<Conn>(conns.Values))
                if (c.Listen == hSocket) CloseConnection(c.Handle, 0, "", false);
            return true;
        }

        public static HSteamNetPollGroup CreatePollGroup()
        {
            var g = new HSteamNetPollGroup(++lastHandle);
            groups.Add(g);
            return g;
        }

        public static bool DestroyPollGroup(HSteamNetPollGroup hPollGroup)
        {
            if (!groups.Remove(hPollGroup)) return false;
            foreach (var c in conns.Values) if (c.Group == hPollGroup) c.Group = HSteamNetPollGroup.Invalid;
            return true;
        }

        public static bool SetConnectionPollGroup(HSteamNetConnection hConn, HSteamNetPollGroup hPollGroup)
        {
            if (!conns.TryGetValue(hConn, out var c) || (hPollGroup != HSteamNetPollGroup.Invalid && !groups.Contains(hPollGroup))) return false;
            c.Group = hPollGroup;
            return true;
        }

        /// <summary>Queues a copy of the bytes for the other end; reliable and unreliable both arrive, in order.</summary>
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            if (!conns.TryGetValue(hConn, out var c)) return EResult.k_EResultInvalidParam;
            if (c.Peer == null || (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
                && c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting))
                return EResult.k_EResultNoConnection;
            var data = new byte[cbData];
            if (cbData > 0) Marshal.Copy(pData, data, 0, (int)cbData);
            pOutMessageNumber = ++c.LastMessage;
            var peer = c.Peer;
            peer.Inbox.Enqueue((++lastSeq, new SteamNetworkingMessage_t
            {
                m_conn = peer.Handle, m_identityPeer = peer.Remote, m_nMessageNumber = pOutMessageNumber, m_nFlags = nSendFlags,
            }, data));
            return EResult.k_EResultOK;
        }

        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            if (!conns.TryGetValue(hConn, out var c)) return -1;
            int n = 0, max = Math.Min(nMaxMessages, ppOutMessages.Length);
            while (n < max && c.Inbox.Count > 0) ppOutMessages[n++] = Deliver(c);
            return n;
        }

        /// <summary>The messages of the group's connections, in the order they arrived.</summary>
        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            if (!groups.Contains(hPollGroup)) return -1;
            int n = 0, max = Math.Min(nMaxMessages, ppOutMessages.Length);
            while (n < max)
            {
                Conn next = null;
                foreach (var c in conns.Values)
                    if (c.Group == hPollGroup && c.Inbox.Count > 0 && (next == null || c.Inbox.Peek().Seq < next.Inbox.Peek().Seq))
                        next = c;
                if (next == null) break;
                ppOutMessages[n++] = Deliver(next);
            }
            return n;
        }

        static IntPtr Deliver(Conn c)
        {
            var (_, msg, data) = c.Inbox.Dequeue();
            msg.m_usecTimeReceived = Stopwatch.GetTimestamp() * 1000000L / Stopwatch.Frequency;
            return SteamNetworkingMessage_t.Hold(msg, data);
        }
    }
}
