using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace ZalveZo
{
    // Looks for games offered on the local network: asks once a second and
    // keeps whatever answers for a few seconds. Disposing it closes the socket.
    public class LanBrowser : IDisposable
    {
        // One game that answered.
        public class Game
        {
            public IPEndPoint EndPoint;
            public byte[] Info;
            public float SeenAt;
        }

        readonly Socket socket;
        readonly int port;
        public readonly List<Game> Games = new List<Game>();
        readonly byte[] buffer = new byte[2048];
        float lastAsked = -10f;

        public LanBrowser(int port)
        {
            this.port = port;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                     { Blocking = false, EnableBroadcast = true };
            try { socket.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
            catch (Exception) { }
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public void Poll()
        {
            float now = Time.realtimeSinceStartup;
            if (now - lastAsked >= 1f)
            {
                lastAsked = now;
                var ask = new byte[] { (byte)'N', (byte)'R', 1, 8 };
                // Once a second, to the broadcast address and to this machine,
                // so a game hosted here is found too.
                foreach (var to in new[] { DevArgs.Value("-neonLanBroadcast") is string b ? IPAddress.Parse(b) : IPAddress.Broadcast, IPAddress.Loopback })
                    try { socket.SendTo(ask, new IPEndPoint(to, port)); }
                    catch (SocketException) { }
            }

            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    if (socket.Available == 0) break;
                    n = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }

                if (n < 4 || buffer[0] != (byte)'N' || buffer[1] != (byte)'R'
                    || buffer[2] != 1
                    || buffer[3] != 9) continue;

                var ep = (IPEndPoint)from;
                var info = new byte[n - 4];
                System.Buffer.BlockCopy(buffer, 4, info, 0, info.Length);
                bool SameInvite(Game g) => g.EndPoint.Port == ep.Port && g.Info.AsSpan().SequenceEqual(info);
                var game = Games.Find(g => g.EndPoint.Equals(ep))
                    // One machine, one game: a second answer over loopback
                    // carries the same invite but reports 127.0.0.1.
                    ?? Games.Find(SameInvite);
                if (game == null) { game = new Game { EndPoint = ep }; Games.Add(game); }
                else if (IPAddress.IsLoopback(game.EndPoint.Address)
                         && !IPAddress.IsLoopback(ep.Address))
                    game.EndPoint = ep; // a real address outranks its own reflection
                else if (!game.EndPoint.Equals(ep))
                    continue;
                game.Info = info;
                game.SeenAt = now;
                if (!IPAddress.IsLoopback(ep.Address))
                    Games.RemoveAll(g => g != game && IPAddress.IsLoopback(g.EndPoint.Address) && SameInvite(g));
            }

            Games.RemoveAll(g => now - g.SeenAt > 4f);
        }

        public void Dispose() { socket.Close(); }
    }
}
