/*
 * Runs a scripted self-test of DirectIpTransport over loopback when launched with -neonTestNet and
 * a folder argument, then quits the application. A single coroutine walks through the stages in a
 * fixed order: connecting, reliable and unreliable traffic, LAN discovery, port conflict, a client
 * that leaves, a client that goes silent, unreachable addresses and finally the host departing.
 * Later stages rely on state from earlier ones, chiefly the peer ids collected in hostSawPeers and
 * the transports set to null when they close. Each stage logs a PASS or FAIL line through Result,
 * and the lines end up in net_test.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>neonTestNet &lt;folder&gt;: the transport against itself, with a fifth of the packets
    /// dropped unless a loss is already set. One host and six clients on the loopback
    /// interface, three hundred messages each way per reliability, then the LAN search, then
    /// what happens when somebody departs, when addresses are bad and when the host goes.
    /// Writes what happened to net_test.txt.</summary>
    public class NetTest : MonoBehaviour
    {
        /// <summary>
        /// Guards against starting the test twice in one process.
        /// </summary>
        static NetTest instance;
        string folder;
        /// <summary>
        /// Counts FAIL lines; zero at the end gives the "ALL PASSED" summary.
        /// </summary>
        int failures;
        readonly List<string> results = new List<string>();

        /// <summary>
        /// The loop stops one short of the end, so the flag only counts when a folder argument
        /// follows it; a trailing -neonTestNet is ignored. Loss defaults to 0.2 only when no
        /// positive loss was set beforehand.
        /// </summary>
        public static void StartIfRequested()
        {
            if (instance != null) return;
            var argv = DevArgs.All;
            for (var i = 0; i < argv.Length - 1; i++)
            {
                if (argv[i] != "-neonTestNet") continue;
                var go = new GameObject(nameof(NetTest));
                DontDestroyOnLoad(go);
                instance = go.AddComponent<NetTest>();
                instance.folder = argv[i + 1];
                Directory.CreateDirectory(instance.folder);
                if (DirectIpTransport.SimulatedLoss <= 0) DirectIpTransport.SimulatedLoss = 0.2f;
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Records one outcome both in the log and in the list that is written to the file at the
        /// end.
        /// </summary>
        void Result(bool pass, string what)
        {
            var line = (pass ? "PASS" : "FAIL") + ": " + what;
            Debug.Log("[ZalveZo] TEST " + line);
            results.Add(line);
            if (!pass) failures++;
        }

        /// <summary>
        /// Pairs a transport with the events it has polled; Events keeps growing until the caller
        /// clears it, so every loop clears it after reading. T is set to null once the end is
        /// closed, which makes Poll a no-op for it.
        /// </summary>
        class End
        {
            public DirectIpTransport T;
            public readonly List<NetEvent> Events = new();

            public void Poll()
            {
                if (T != null) T.Poll(Events);
            }
        }

        /// <summary>
        /// Real time is used so the timeouts below do not depend on Time.timeScale.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;

        IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1);
            Debug.Log($"[ZalveZo] TEST net: {DirectIpTransport.SimulatedLoss:P0} of packets dropped");

            // One host and six clients, on a port of their own.
            int port = NetSession.Port + 7;
            var host = new End { T = DirectIpTransport.Host(port) };
            var clients = new List<End>();
            for (var i = 0; i < 6; i++) clients.Add(new End { T = DirectIpTransport.Connect($"127.0.0.1:{port}", port) });
            var start = Now;
            var hostSawPeers = new List<int>();
            var clientSawHost = new bool[clients.Count];
            // Waits up to 10 s, until the host has seen six Connected events and every client has
            // seen its own.
            while (Now - start < 10 && (hostSawPeers.Count < clients.Count || Array.IndexOf(clientSawHost, false) >= 0))
            {
                PollAll();
                foreach (var e in host.Events) if (e.Kind == NetEventKind.Connected) hostSawPeers.Add(e.Peer);
                host.Events.Clear();
                for (var i = 0; i < clients.Count; i++)
                {
                    foreach (var e in clients[i].Events) if (e.Kind == NetEventKind.Connected) clientSawHost[i] = true;
                    clients[i].Events.Clear();
                }
                yield return null;
            }
            int handshaken = 0;
            foreach (var b in clientSawHost) if (b) handshaken++;
            Result(hostSawPeers.Count == 6 && handshaken == 6,
                $"6 clients connected in {Now - start:F2} s (host saw {hostSawPeers.Count}, clients {handshaken})");

            // 300 messages each way, on both channels, alternating targets.
            var payload = new byte[5];
            // All sends are queued before any polling, so the transport must buffer 3600 reliable
            // messages plus 1800 unreliable ones. Byte 0 carries an id and bytes 1 to 4 carry the
            // sequence number n. Unreliable copies are tagged c+100 so that the host can tell them
            // apart.
            for (var n = 0; n < 300; n++)
            {
                for (var c = 0; c < clients.Count; c++)
                {
                    payload[0] = (byte)c; BitConverter.TryWriteBytes(payload.AsSpan(1), n);
                    clients[c].T.Send(0, payload, 5, true);
                    payload[0] = (byte)(c + 100);
                    clients[c].T.Send(0, payload, 5, false);
                }
                foreach (var c in hostSawPeers)
                {
                    // Here byte 0 is the host's peer id, which clients never read; they check only
                    // the sequence number.
                    payload[0] = (byte)c; BitConverter.TryWriteBytes(payload.AsSpan(1), n);
                    host.T.Send(c, payload, 5, true);
                }
            }
            var hostNext = new int[clients.Count];
            var clientNext = new int[clients.Count];
            var unreliable = 0;
            var garbled = 0;
            var stray = 0;
            start = Now;
            // Reliable delivery is counted by sequence: a message is accepted only when its n
            // equals the next expected value for its sender. For example, with hostNext[2] at 7,
            // client 2's message 7 raises it to 8, while a repeated 6 or an early 8 counts as
            // garbled. Accepting a message also rewrites hostSawPeers[who] to the peer that sent
            // it, so from here on hostSawPeers[i] is client i's peer id.
            while (Now - start < 30 && !AllArrived())
            {
                PollAll();
                foreach (var e in host.Events)
                    if (e.Kind == NetEventKind.Data && e.Data.Length == 5)
                    {
                        var who = e.Data[0];
                        var n = BitConverter.ToInt32(e.Data, 1);
                        if (who >= 100) unreliable++;
                        else if (who >= clients.Count) stray++;
                        else if (n != hostNext[who]) garbled++;
                        else { hostNext[who]++; hostSawPeers[who] = e.Peer; }
                    }
                host.Events.Clear();
                for (var i = 0; i < clients.Count; i++)
                {
                    foreach (var e in clients[i].Events)
                        if (e.Kind == NetEventKind.Data && e.Data.Length == 5)
                        {
                            if (BitConverter.ToInt32(e.Data, 1) != clientNext[i]) garbled++;
                            else clientNext[i]++;
                        }
                    clients[i].Events.Clear();
                }
                yield return null;
            }
            int total = 0;
            foreach (var v in hostNext) total += v;
            foreach (var v in clientNext) total += v;
            // AllArrived means all 12 counters reached 300, which is 3600 in total, the same as
            // 2*6*300.
            Result(AllArrived() && garbled == 0 && stray == 0,
                $"reliable: {total} of {2 * 6 * 300} in order in {Now - start:F2} s ({garbled} out of order, {stray} stray)");
            // Passes only when some, but not all, of the 1800 unreliable messages arrived.
            Result(unreliable > 0 && unreliable < 6 * 300,
                $"unreliable: {unreliable} of {6 * 300} arrived ({1 - unreliable / (float)(6 * 300):P0} lost)");

            // Discovery: the host announces its lobby info on its port.
            var info = new byte[] { 1, 2, 3, 4 };
            // The host answers discovery with these four bytes, and the test checks that the
            // browser reports exactly those bytes back.
            host.T.LobbyInfo = () => info;
            var search = new LanBrowser(port);
            start = Now;
            while (Now - start < 5 && search.Games.Count == 0)
            {
                PollAll();
                search.Poll();
                host.Events.Clear();
                yield return null;
            }
            Result(search.Games.Count == 1 && search.Games[0].Info.AsSpan().SequenceEqual(info),
                $"LAN search found {search.Games.Count} host(s) in {Now - start:F2} s" +
                (search.Games.Count > 0 ? $" at {search.Games[0].EndPoint}" : ""));
            search.Dispose();

            // A second host cannot take a port one is already listening on.
            bool refused = false;
            // A host that binds successfully is disposed at once; passing requires the bind to
            // throw SocketException.
            try { DirectIpTransport.Host(port).Dispose(); }
            catch (System.Net.Sockets.SocketException) { refused = true; }
            Result(refused, "a second host can't take the port");

            // One departs. Its host should hear of it roughly at once.
            DirectIpTransport.SimulatedLoss = 0;
            // These indices are valid only because the reliable stage remapped hostSawPeers to
            // client order.
            int leaver = hostSawPeers[5];
            int stayer = hostSawPeers[4];
            // Setting T to null keeps PollAll and the final cleanup away from the disposed
            // transport.
            clients[5].T.Dispose(); clients[5].T = null;
            string heard = null;
            start = Now;
            while (Now - start < 12 && heard == null)
            {
                PollAll();
                foreach (var e in host.Events) if (e.Kind == NetEventKind.Disconnected && e.Peer == leaver) heard = e.Reason;
                host.Events.Clear();
                yield return null;
            }
            // Passes only with reason "LEFT" arriving within 2 s.
            Result(heard == "LEFT" && Now - start < 2, $"a client that left was seen going in {Now - start:F2} s ({heard ?? "never"})");

            // This time the radio goes silent: the host should declare it lost in the order
            // of ten seconds, not at once.
            clients[4].T.DropSilently(); clients[4].T = null;
            heard = null;
            start = Now;
            while (Now - start < 14 && heard == null)
            {
                PollAll();
                foreach (var e in host.Events) if (e.Kind == NetEventKind.Disconnected && e.Peer == stayer) heard = e.Reason;
                host.Events.Clear();
                yield return null;
            }
            var elapsed = Now - start;
            // The loss has to be declared between 9 and 12 s after the silence starts.
            Result(heard == "LOST CONNECTION" && elapsed > 9 && elapsed < 12,
                $"a client that vanished was lost after {elapsed:F2} s ({heard ?? "never"})");

            // Addresses that can't work should fail with a reason that says why.
            var bad = new (End end, string reason)[]
            {
                (new End { T = DirectIpTransport.Connect("1.2.3.4:99999", port) }, "ISN'T AN ADDRESS"),
                (new End { T = DirectIpTransport.Connect("no-such-host.invalid", port) }, "COULDN'T FIND"),
                (new End { T = DirectIpTransport.Connect($"127.0.0.1:{port + 1}", port) }, "NO ANSWER"),
            };
            // These ends are not in clients, so they are polled on their own; only the first
            // Disconnected reason for each is kept. The loop ends when none is still null or after
            // 14 s.
            var badReasons = new string[bad.Length];
            var badTimes = new float[bad.Length];
            start = Now;
            while (Now - start < 14 && Array.IndexOf(badReasons, null) >= 0)
            {
                PollAll();
                host.Events.Clear();
                for (var i = 0; i < bad.Length; i++)
                {
                    bad[i].end.Poll();
                    foreach (var e in bad[i].end.Events)
                        if (e.Kind == NetEventKind.Disconnected && badReasons[i] == null)
                        {
                            badReasons[i] = e.Reason;
                            badTimes[i] = Now - start;
                        }
                    bad[i].end.Events.Clear();
                }
                yield return null;
            }
            for (var i = 0; i < bad.Length; i++)
            {
                // The expected text only needs to appear somewhere in the reason, not match it
                // exactly.
                Result(badReasons[i] != null && badReasons[i].Contains(bad[i].reason),
                    $"bad address fails with \"{badReasons[i] ?? "nothing"}\" after {badTimes[i]:F2} s");
                bad[i].end.T.Dispose();
            }

            // The host leaves: the four clients still connected should hear of it.
            host.T.Dispose(); host.T = null;
            int heardDeparted = 0;
            start = Now;
            var gone = new bool[4];
            while (Now - start < 3 && heardDeparted < 4)
            {
                for (var i = 0; i < 4; i++)
                {
                    clients[i].Poll();
                    foreach (var e in clients[i].Events)
                        if (e.Kind == NetEventKind.Disconnected && !gone[i])
                        {
                            gone[i] = true;
                            heardDeparted++;
                            Debug.Log($"[ZalveZo] TEST client {i}: {e.Reason}");
                        }
                    clients[i].Events.Clear();
                }
                yield return null;
            }
            Result(heardDeparted == 4,
                $"{heardDeparted} of 4 clients heard the host leave in {Now - start:F2} s");
            // The ?. skips clients whose transport was already closed and set to null.
            foreach (var x in clients) x.T?.Dispose();

            // The summary line follows all PASS/FAIL lines, and the file is overwritten on each
            // run.
            results.Add(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
            File.WriteAllLines(Path.Combine(folder, "net_test.txt"), results);
            Debug.Log("[ZalveZo] TEST net done: " + (failures == 0 ? "all passed" : $"{failures} failed"));
            Application.Quit();

            // Local functions share the coroutine's host, clients, hostNext and clientNext.
            void PollAll()
            {
                host.Poll();
                foreach (var x in clients) x.Poll();
            }

            bool AllArrived()
            {
                foreach (var v in hostNext) if (v < 300) return false;
                foreach (var v in clientNext) if (v < 300) return false;
                return true;
            }
        }
    }
}
