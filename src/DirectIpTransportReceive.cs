using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ZalveZo
{
    public partial class DirectIpTransport
    {
        // Reads what is waiting on the socket, at most MaxPacketsPerPoll
        // datagrams a poll, and hands each one framed as ours to Handle.
        void Receive(float now, List<NetEvent> events)
        {
            for (int i = 0; i < MaxPacketsPerPoll && !closed; i++)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    if (socket.Available == 0) return;
                    n = socket.ReceiveFrom(buffer, ref from);
                }
                // A reset for an unreachable port, or a datagram too big for
                // the buffer: skip it and read on.
                catch (SocketException) { continue; }
                catch (System.ObjectDisposedException) { return; }

                if (n < 4 || buffer[0] != (byte)'N' || buffer[1] != (byte)'R'
                    || buffer[2] != Protocol) continue;
                Handle((IPEndPoint)from, (Packet)buffer[3], n, now, events);
            }
        }
    }
}
