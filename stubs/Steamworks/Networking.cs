// Stand-in for Steam: SteamNetworkingSockets and SteamNetworkingUtils. A P2P connection is a TCP connection on
// 127.0.0.1 to the port the other user (another copy on this machine, or this one) gives in the backend (Api.cs),
// carrying the hello, the acceptance, the messages (reliable and unreliable alike, in order) and the close.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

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
            public Socket Socket;
            public readonly List<byte> Received = new List<byte>(); // bytes not yet making a whole frame
            public ESteamNetworkingConnectionState State;
            public HSteamListenSocket Listen;
            public HSteamNetPollGroup Group;
            public SteamNetworkingIdentity Remote;
            public int EndReason;
            public string EndDebug = "";
            public long LastSent, LastReceived;
            public readonly Queue<(long Seq, SteamNetworkingMessage_t Msg, byte[] Data)> Inbox = new Queue<(long, SteamNetworkingMessage_t, byte[])>();
        }

        // A frame: its length (int), its kind (byte), then: Hello = the caller's id (ulong) and virtual port (int);
        // Accepted = nothing; Message = send flags (int) and the bytes; Close = reason (int) and debug text.
        const byte Hello = 1, Accepted = 2, Message = 3, Close = 4;
        const int EndMiscTimeout = 5003; // k_ESteamNetConnectionEnd_Misc_Timeout
        static readonly Dictionary<HSteamNetConnection, Conn> conns = new Dictionary<HSteamNetConnection, Conn>();
        static readonly Dictionary<HSteamListenSocket, int> listens = new Dictionary<HSteamListenSocket, int>();
        static readonly HashSet<HSteamNetPollGroup> groups = new HashSet<HSteamNetPollGroup>();
        static readonly List<Conn> arriving = new List<Conn>(); // accepted, no hello yet
        static readonly List<Conn> closing = new List<Conn>();  // closed here, read until the other end closes too
        static TcpListener door;
        static uint lastHandle;
        static long lastSeq;

        /// <summary>Opens the port the other users reach this one at.</summary>
        internal static int Open()
        {
            door ??= new TcpListener(IPAddress.Loopback, 0);
            door.Start();
            return ((IPEndPoint)door.LocalEndpoint).Port;
        }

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

        static void Add(Conn c)
        {
            c.Handle = new HSteamNetConnection(++lastHandle);
            conns[c.Handle] = c;
        }

        static bool Live(Conn c)
        {
            return c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                || c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
        }

        static void Send(Conn c, byte kind, byte[] body)
        {
            var frame = new byte[5 + body.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), 1 + body.Length);
            frame[4] = kind;
            body.CopyTo(frame, 5);
            try { c.Socket?.Send(frame); }
            catch (SocketException) { } // the reading side finds the connection gone
        }

        static byte[] Join(int number, byte[] rest)
        {
            var body = new byte[4 + rest.Length];
            BitConverter.TryWriteBytes(new Span<byte>(body, 0, 4), number);
            rest.CopyTo(body, 4);
            return body;
        }

        /// <summary>The connection's end, seen here: the other end closed it (a Close frame) or went without one.</summary>
        static void Ended(Conn c, bool byPeer, int reason, string debug)
        {
            c.Socket?.Close();
            c.Socket = null;
            arriving.Remove(c);
            if (!conns.ContainsKey(c.Handle) || !Live(c)) return;
            c.EndReason = reason;
            c.EndDebug = debug;
            SetState(c, byPeer ? ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
                : ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
        }

        /// <summary>Takes the connections arriving at this user's port and the frames come in on every connection.</summary>
        internal static void Pump()
        {
            while (door != null && door.Pending()) arriving.Add(new Conn { Socket = door.AcceptSocket() });
            foreach (var c in arriving.ToArray()) Read(c);
            foreach (var c in new List<Conn>(conns.Values)) Read(c);
            foreach (var c in closing.ToArray()) Read(c);
        }

        static void Read(Conn c)
        {
            if (c.Socket == null) return;
            bool gone;
            try
            {
                var buffer = new byte[8192];
                while (c.Socket.Available > 0) c.Received.AddRange(new ArraySegment<byte>(buffer, 0, c.Socket.Receive(buffer)));
                gone = c.Socket.Poll(0, SelectMode.SelectRead) && c.Socket.Available == 0;
            }
            catch (SocketException) { gone = true; }
            catch (ObjectDisposedException) { gone = true; }
            if (closing.Contains(c))
            {
                c.Received.Clear();
                if (gone) { c.Socket.Close(); closing.Remove(c); }
                return;
            }
            while (c.Socket != null && c.Received.Count >= 4)
            {
                int length = BitConverter.ToInt32(c.Received.GetRange(0, 4).ToArray());
                if (c.Received.Count < 4 + length) break;
                byte[] frame = c.Received.GetRange(5, length - 1).ToArray();
                byte kind = c.Received[4];
                c.Received.RemoveRange(0, 4 + length);
                Take(c, kind, frame);
            }
            if (gone && c.Socket != null)
                Ended(c, false, EndMiscTimeout, c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
                    ? "Connection dropped" : "Timed out attempting to connect");
        }

        static void Take(Conn c, byte kind, byte[] body)
        {
            if (kind == Hello && arriving.Contains(c))
            {
                int port = BitConverter.ToInt32(body, 8);
                c.Remote.SetSteamID(new CSteamID(BitConverter.ToUInt64(body, 0)));
                foreach (var kv in listens) if (kv.Value == port) c.Listen = kv.Key;
                if (c.Listen == HSteamListenSocket.Invalid) { Ended(c, false, 0, ""); return; } // nobody listens there
                arriving.Remove(c);
                Add(c);
                SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            }
            else if (kind == Accepted && c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            else if (kind == Message && conns.ContainsKey(c.Handle))
                c.Inbox.Enqueue((++lastSeq, new SteamNetworkingMessage_t
                {
                    m_conn = c.Handle, m_identityPeer = c.Remote, m_nMessageNumber = ++c.LastReceived, m_nFlags = BitConverter.ToInt32(body, 0),
                }, body[4..]));
            else if (kind == Close)
                Ended(c, true, BitConverter.ToInt32(body, 0), Encoding.UTF8.GetString(body, 4, body.Length - 4));
        }

        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            foreach (var port in listens.Values) if (port == nLocalVirtualPort) return HSteamListenSocket.Invalid;
            var s = new HSteamListenSocket(++lastHandle);
            listens[s] = nLocalVirtualPort;
            return s;
        }

        /// <summary>Reaches the user's port (this user's own too) and says hello to its virtual port; times out when
        /// the user isn't running or nothing listens there.</summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort,
            int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            var c = new Conn { Remote = identityRemote };
            Add(c);
            SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            try
            {
                if (!int.TryParse(Backend.User(identityRemote.GetSteamID())?.GetValueOrDefault("port"), out var port))
                    throw new SocketException((int)SocketError.HostNotFound);
                c.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                c.Socket.Connect(IPAddress.Loopback, port);
                var hello = new byte[12];
                BitConverter.TryWriteBytes(new Span<byte>(hello, 0, 8), SteamUser.GetSteamID().m_SteamID);
                BitConverter.TryWriteBytes(new Span<byte>(hello, 8, 4), nRemoteVirtualPort);
                Send(c, Hello, hello);
            }
            catch (SocketException) { Ended(c, false, EndMiscTimeout, "Timed out attempting to connect"); }
            return c.Handle;
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            if (!conns.TryGetValue(hConn, out var c) || c.Listen == HSteamListenSocket.Invalid) return EResult.k_EResultInvalidParam;
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return EResult.k_EResultInvalidState;
            Send(c, Accepted, Array.Empty<byte>());
            SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            return EResult.k_EResultOK;
        }

        /// <summary>Frees the handle; the other end, if still open, is closed by its peer with this reason.</summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            if (!conns.Remove(hPeer, out var c)) return false;
            if (c.Socket == null) return true;
            Send(c, Close, Join(nReason, Encoding.UTF8.GetBytes(pszDebug ?? "")));
            try { c.Socket.Shutdown(SocketShutdown.Send); }
            catch (SocketException) { }
            closing.Add(c);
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

        /// <summary>Sends a copy of the bytes to the other end; reliable and unreliable both arrive, in order.</summary>
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            if (!conns.TryGetValue(hConn, out var c)) return EResult.k_EResultInvalidParam;
            if (c.Socket == null || !Live(c)) return EResult.k_EResultNoConnection;
            var data = new byte[cbData];
            if (cbData > 0) Marshal.Copy(pData, data, 0, (int)cbData);
            pOutMessageNumber = ++c.LastSent;
            Send(c, Message, Join(nSendFlags, data));
            return EResult.k_EResultOK;
        }

        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            Pump();
            if (!conns.TryGetValue(hConn, out var c)) return -1;
            int n = 0, max = Math.Min(nMaxMessages, ppOutMessages.Length);
            while (n < max && c.Inbox.Count > 0) ppOutMessages[n++] = Deliver(c);
            return n;
        }

        /// <summary>The messages of the group's connections, in the order they arrived.</summary>
        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            Pump();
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
