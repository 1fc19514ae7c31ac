using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace ZalveZo
{
    public partial class DirectIpTransport : INetTransport, System.IDisposable
    {
        // Both ends have to say the same bytes to ride this: the port a host
        // answers on, the largest message, and the packet framing.
        public const int DefaultPort = 47380;
        public const int MaxMessage = 1180;
        const byte Protocol = 1;
        const float ResendEvery = 0.2f;
        const float PingEvery = 0.5f;
        const float TimeOut = 10f;
        const float HelloEvery = 0.5f;

        // What a host answers a discovery question with.
        public System.Func<byte[]> LobbyInfo;

        readonly System.Net.Sockets.Socket socket;
        readonly string address;
        Task<IPAddress[]> lookup;
        IPEndPoint server;
        int serverPort;
        string failure;
        bool closed;

        public bool IsHost { get; }
        public int Port => ((IPEndPoint)socket.LocalEndPoint).Port;

        // Buffers reused for every packet instead of allocated.
        readonly byte[] buffer = new byte[2048];
        readonly byte[] scratch = new byte[1196];
        readonly Dictionary<IPEndPoint, Conn> byEndPoint = new Dictionary<IPEndPoint, Conn>();
        readonly Dictionary<int, Conn> byId = new Dictionary<int, Conn>();
        readonly List<Conn> lost = new List<Conn>();
        int nextId = 1;
        float connectStarted = -1f;
        float lastHello = -10f;

        // Host: listens. Join: calls. The socket opens here, the rest of the
        // work waits for the first Poll.
        // The socket asks for a larger receive buffer than a UDP one gets out
        // of the box.
        const int MaxConnections = 16;
        const int HeldAhead = 512;
        const int MaxPacketsPerPoll = 256;

        const int ReceiveBuffer = 256 * 1024;

        DirectIpTransport(bool host, int port)
        {
            IsHost = host;
            socket = MakeSocket(host ? port : 0);
        }

        DirectIpTransport(string address, int defaultPort) : this(false, 0)
        {
            this.address = address;
            if (!SplitAddress(address, defaultPort, out var host, out serverPort))
            {
                failure = "\"" + address + "\" ISN'T AN ADDRESS";
                return;
            }
            // A dotted number is an answer already, not a question.
            if (IPAddress.TryParse(host, out var ip)) { server = new IPEndPoint(ip, serverPort); return; }

            // Off the playing thread: a name lookup can take a while.
            lookup = Task.Run(() => Dns.GetHostAddresses(host));
        }

        public static DirectIpTransport Host(int port) => new DirectIpTransport(true, port);
        public static DirectIpTransport Connect(string address, int defaultPort) =>
            new DirectIpTransport(address, defaultPort);

        // An IPv4 UDP socket that doesn't block and may broadcast.
        static System.Net.Sockets.Socket MakeSocket(int port)
        {
            var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp)
            { Blocking = false, EnableBroadcast = true,
              ReceiveBufferSize = ReceiveBuffer };
            // Windows reports an unreachable port as a reset on the next read;
            // this turns that off where the call is supported.
            try { s.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
            catch (System.Exception) { }
            s.Bind(new IPEndPoint(IPAddress.Any, port));
            return s;
        }

        // "host:port", or just a host: a name or a dotted number either one,
        // with the port left at `defaultPort` when it isn't in there.
        public static bool SplitAddress(string text, int defaultPort,
            out string host, out int port)
        {
            text = (text ?? "").Trim();
            host = text;
            port = defaultPort;
            int colon = text.LastIndexOf(':');
            if (colon < 0) return text.Length > 0;
            host = text.Substring(0, colon);
            return host.Length > 0 && int.TryParse(text.Substring(colon + 1), out port)
                && port > 0 && port < 65536;
        }

        // Simulated packet loss for testing, chosen from the command line;
        // zero without it.
        public static float SimulatedLoss = ReadLoss();
        static readonly System.Random lossRoll = new System.Random();
        static float ReadLoss()
        {
            string[] all = DevArgs.All;
            // -neonNetLoss 0.1 drops a tenth of the packets sent.
            for (int i = 0; i < all.Length - 1; i++)
                if (all[i] == "-neonNetLoss"
                    && float.TryParse(all[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var f))
                    return Mathf.Clamp01(f);
            return 0f;
        }

        // The IPv4 addresses of every interface that is up, for showing as a
        // join address. Those on an interface with a gateway are preferred.
        public static List<string> LocalAddresses()
        {
            var reachable = new List<string>();
            var otherwise = new List<string>();
            try
            {
                foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                        || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    var properties = n.GetIPProperties();
                    bool leavesTheMachine = false;
                    foreach (var g in properties.GatewayAddresses)
                        if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !g.Address.Equals(IPAddress.Any)) leavesTheMachine = true;
                    foreach (var u in properties.UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string text = u.Address.ToString();
                        // 169.254 is what an interface gets when DHCP gave up.
                        if (text.StartsWith("169.254.")) continue;
                        var bucket = leavesTheMachine ? reachable : otherwise;
                        if (!bucket.Contains(text)) bucket.Add(text);
                    }
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[ZalveZo] Couldn't list network addresses: " + e.Message); }
            // The others only when no interface has a way out.
            return reachable.Count > 0 ? reachable : otherwise;
        }

        public void Poll(List<NetEvent> events)
        {
            if (failure != null) { Fail(events, failure); failure = null; }
            if (closed) return;
            float now = Time.realtimeSinceStartup;
            if (!IsHost && !Connecting(now, events)) return;

            Receive(now, events);

            foreach (var c in byId.Values)
            {
                if (now - c.LastHeard > TimeOut) { lost.Add(c); continue; }
                foreach (var p in c.Unacked.Values)
                    if (now - p.SentAt >= ResendEvery)
                    {
                        SendRaw(c, p.Packet, p.Length, now);
                        p.SentAt = now;
                    }
                if (now - c.LastSent >= PingEvery) SendControl(c, Packet.Ping, now);
            }
            foreach (var c in lost)
            {
                Forget(c);
                events.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = c.Id,
                                          Reason = "LOST CONNECTION" });
            }
            lost.Clear();
        }

        // A joiner's handshake: finds the host's address, then says hello
        // until the host welcomes it or time runs out.
        bool Connecting(float now, List<NetEvent> events)
        {
            if (byId.Count > 0) return true;
            if (connectStarted < 0f) connectStarted = now;
            if (server == null)
            {
                // A status read, not a wait: the lookup may still be running.
                if (lookup == null || !lookup.IsCompleted) return false;
                var found = lookup.IsCompletedSuccessfully
                    ? System.Array.Find(lookup.Result, a => a.AddressFamily
                          == System.Net.Sockets.AddressFamily.InterNetwork)
                    : null;
                if (found == null) { Fail(events, "COULDN'T FIND " + address.ToUpperInvariant()); return false; }
                server = new IPEndPoint(found, serverPort);
            }
            if (now - connectStarted > TimeOut)
            {
                Fail(events, "NO ANSWER FROM " + address.ToUpperInvariant());
                return false;
            }
            if (now - lastHello >= HelloEvery)
            {
                lastHello = now;
                SendTo(server, Header(Packet.Hello), 4);
            }
            return true;
        }

        // Closes the transport and reports why.
        void Fail(List<NetEvent> events, string reason)
        {
            closed = true;
            events.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = 0, Reason = reason });
        }

        // A loopback, private, link-local or shared address: the only ones
        // told about a game.
        static bool IsLocal(IPAddress a)
        {
            if (IPAddress.IsLoopback(a)) return true;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || (a.GetAddressBytes()[0] & 0xFE) == 0xFC;
            var b = a.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && (b[1] & 0xC0) == 64);
        }

        // The kind of a packet, carried in its fourth byte.
        enum Packet : byte { Hello = 1, Welcome, Unreliable, Reliable, Ack, Ping, Bye, Discover, Found }

        void Handle(IPEndPoint from, Packet type, int n, float now, List<NetEvent> events)
        {
            byEndPoint.TryGetValue(from, out var conn);

            if (IsHost)
            {
                if (type == Packet.Discover)
                {
                    // Only a machine on the local network is told about the game.
                    if (!IsLocal(from.Address)) return;
                    byte[] info = LobbyInfo?.Invoke() ?? System.Array.Empty<byte>();
                    if (info.Length > MaxMessage) return;
                    var reply = Header(Packet.Found);
                    System.Buffer.BlockCopy(info, 0, scratch, 4, info.Length);
                    SendTo(from, reply, 4 + info.Length);
                    return;
                }
                if (type == Packet.Hello)
                {
                    if (conn == null)
                    {
                        if (byId.Count >= MaxConnections) { SendBye(from, "THE RACE IS FULL", 1); return; }
                        conn = Add(from, nextId++, now);
                        events.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = conn.Id });
                    }
                    // Again for a player whose welcome has been lost.
                    SendControl(conn, Packet.Welcome, now);
                    conn.LastHeard = now;
                    return;
                }
            }
            else if (type == Packet.Welcome && conn == null
                     && server != null && from.Equals(server))
            {
                conn = Add(from, 0, now);
                events.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = 0 });
            }

            if (conn == null) return;
            conn.LastHeard = now;

            switch (type)
            {
                case Packet.Unreliable:
                    events.Add(new NetEvent { Kind = NetEventKind.Data, Peer = conn.Id,
                                              Data = Copy(4, n - 4) });
                    break;

                case Packet.Reliable:
                {
                    if (n < 6) break;
                    ushort seq = (ushort)(buffer[4] | buffer[5] << 8);
                    // Acked even when it is a repeat: the earlier ack is what
                    // got lost, and it is the only thing that will clear it.
                    var ack = Header(Packet.Ack);
                    scratch[4] = buffer[4]; scratch[5] = buffer[5];
                    SendRaw(conn, ack, 6, now);
                    int ahead = (short)(seq - conn.NextReceive);
                    // Behind the cursor is one already delivered; further ahead
                    // than this window makes no sense and would only be held.
                    if (ahead < 0 || ahead >= HeldAhead || conn.Held.ContainsKey(seq)) break;
                    conn.Held[seq] = Copy(6, n - 6);
                    while (conn.Held.Remove(conn.NextReceive, out var data))
                    {
                        events.Add(new NetEvent { Kind = NetEventKind.Data, Peer = conn.Id, Data = data });
                        conn.NextReceive++;
                    }
                    break;
                }

                case Packet.Ack:
                    if (n >= 6) conn.Unacked.Remove((ushort)(buffer[4] | buffer[5] << 8));
                    break;

                case Packet.Bye:
                    string reason = n > 4
                        ? System.Text.Encoding.UTF8.GetString(buffer, 4, Mathf.Min(n - 4, 120))
                        : "DISCONNECTED";
                    Forget(conn);
                    events.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = conn.Id,
                                              Reason = reason });
                    break;
            }
            // Ping did its one job above: keeping LastHeard fresh.
        }

        Conn Add(IPEndPoint ep, int id, float now)
        {
            var c = new Conn { Id = id, EndPoint = ep, LastHeard = now, LastSent = now };
            byEndPoint[ep] = c;
            byId[id] = c;
            return c;
        }

        void Forget(Conn c)
        {
            byEndPoint.Remove(c.EndPoint);
            byId.Remove(c.Id);
            if (!IsHost) closed = true;
        }

        byte[] Copy(int offset, int length)
        {
            var data = new byte[length];
            System.Buffer.BlockCopy(buffer, offset, data, 0, length);
            return data;
        }

        byte[] Header(Packet type)
        {
            scratch[0] = (byte)'N'; scratch[1] = (byte)'R';
            scratch[2] = Protocol;  scratch[3] = (byte)type;
            return scratch;
        }

        public void Send(int peer, byte[] data, int length, bool reliable)
        {
            // No fragmentation: a message larger than this is a bug in the caller.
            if (length > MaxMessage)
                throw new System.ArgumentException(
                    $"Message of {length} bytes is over {MaxMessage}");
            if (closed || !byId.TryGetValue(peer, out var conn)) return;
            float now = Time.realtimeSinceStartup;

            if (!reliable)
            {
                Header(Packet.Unreliable);
                System.Buffer.BlockCopy(data, 0, scratch, 4, length);
                SendRaw(conn, scratch, 4 + length, now);
                return;
            }

            var packet = new byte[6 + length];
            System.Buffer.BlockCopy(Header(Packet.Reliable), 0, packet, 0, 4);
            ushort seq = conn.NextSend++;
            packet[4] = (byte)seq; packet[5] = (byte)(seq >> 8);
            System.Buffer.BlockCopy(data, 0, packet, 6, length);
            conn.Unacked[seq] = new Pending { Packet = packet, Length = packet.Length, SentAt = now };
            SendRaw(conn, packet, packet.Length, now);
        }

        public void Disconnect(int peer, string reason)
        {
            if (!byId.TryGetValue(peer, out var conn)) return;
            SendBye(conn.EndPoint, reason);
            Forget(conn);
        }

        // Three in a row by default: a single lost bye would leave the peer
        // waiting out its whole timeout.
        void SendBye(IPEndPoint to, string reason, int times = 3)
        {
            int length = System.Text.Encoding.UTF8.GetBytes(
                reason ?? "", 0, Mathf.Min((reason ?? "").Length, 120), Header(Packet.Bye), 4);
            for (int i = 0; i < times; i++) SendTo(to, scratch, 4 + length);
        }

        void SendControl(Conn c, Packet type, float now) => SendRaw(c, Header(type), 4, now);

        void SendRaw(Conn c, byte[] data, int length, float now)
        {
            c.LastSent = now;
            SendTo(c.EndPoint, data, length);
        }

        void SendTo(IPEndPoint to, byte[] data, int length)
        {
            if (SimulatedLoss > 0f && lossRoll.NextDouble() < SimulatedLoss) return;
            try { socket.SendTo(data, 0, length, SocketFlags.None, to); }
            catch (System.Net.Sockets.SocketException) { }
            catch (System.ObjectDisposedException) { }
        }

        // Closes without saying goodbye to anyone.
        public void DropSilently() { closed = true; socket.Close(); }

        public void Dispose()
        {
            if (!closed) foreach (var c in byId.Values)
                SendBye(c.EndPoint, IsHost ? "THE HOST LEFT" : "LEFT");
            closed = true;
            byId.Clear();
            byEndPoint.Clear();
            socket.Close();
        }

        class Pending
        {
            public byte[] Packet;
            public int Length;
            public float SentAt;
        }

        class Conn
        {
            public int Id;
            public IPEndPoint EndPoint;
            public float LastHeard, LastSent;
            public ushort NextSend, NextReceive;
            public readonly Dictionary<ushort, Pending> Unacked = new Dictionary<ushort, Pending>();
            public readonly Dictionary<ushort, byte[]> Held = new Dictionary<ushort, byte[]>();
        }
    }
}
