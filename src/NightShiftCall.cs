using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace ZalveZo {
    /// <summary>
    /// Sends one datagram to a local listener on Port when a race is ready (a player
    /// joined or the host started). Nothing is read back, so with no listener it is
    /// simply ignored.
    /// </summary>
    public static class NightShiftCall {
        /// <summary>
        /// Must match the listener's port.
        /// </summary>
        public const int Port = 47615;
        public const string Message = "ZALVEZO RACE READY";

        // Loopback only: the listener runs on the same machine.
        public static void RaceReady(string why) {
            // Send failures are only logged, never thrown, so a broken listener cannot stop the
            // race.
            try {
                using (var udp = new UdpClient()) {
                    // The listener must expect this exact ASCII text.
                    var data = Encoding.ASCII.GetBytes(Message);
                    udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, Port));
                    Debug.Log($"[ZalveZo] Online: called Night Shift ({why})");
                }
            } catch (Exception e) {
                Debug.Log($"[ZalveZo] Online: couldn't call Night Shift: {e.Message}");
            }
        }
    }
}
