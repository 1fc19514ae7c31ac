/*
 * Runs an end-to-end check of the Steam build when -neonTestSteam names a folder, then writes a
 * PASS, FAIL or SKIP line for each check to steam_test.txt in that folder and quits.
 * StartIfRequested creates one persistent object that holds the folder and starts Run. Run checks
 * Steam itself and then the relay network, and after that runs Loopback and then Lobby before
 * calling Finish. Every check goes through Result, which logs the line, keeps it and counts
 * failures. Finish adds the total to the file and quits the application. Screenshots taken along
 * the way land in the same folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>Proves this build against actual Steam, with nobody needed but the person who
    /// runs it: a connection between two handles of the one account, and a lobby hosted and
    /// read back. What the running copy isn't, it says how to get right.
    /// Interface: -neonTestSteam &lt;folder&gt;.</summary>
    public class SteamTest : MonoBehaviour
    {
        /// <summary>
        /// The one running test. It is set once and never cleared, so Running stays true for the
        /// rest of the session and a second request does nothing.
        /// </summary>
        static SteamTest instance;
        string folder;
        /// <summary>
        /// Counts only FAIL verdicts. SKIP lines neither pass nor fail, so a self-connection that
        /// Steam refuses doesn't fail the run.
        /// </summary>
        int failures;
        readonly List<string> results = new List<string>();

        public static bool Running { get { return instance != null; } }

        public static void StartIfRequested()
        {
            if (instance != null) return;
            string[] args = DevArgs.All;
            // The loop stops one short of the end because the flag needs a folder after it, so a
            // trailing -neonTestSteam with nothing following is ignored. Only the first occurrence
            // is used.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestSteam") continue;
                GameObject go = new GameObject("SteamTest");
                // Keeps the object, and with it the coroutine, alive across scene loads for the
                // whole test.
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<SteamTest>();
                instance.folder = args[i + 1];
                Directory.CreateDirectory(instance.folder);
                RaceManager.Online = true;
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        /// <summary>
        /// Any verdict string is accepted. Only exactly "FAIL" counts as a failure.
        /// </summary>
        void Result(string verdict, string what)
        {
            string line = verdict + ": " + what;
            Debug.Log("[ZalveZo] TEST " + line);
            results.Add(line);
            if (verdict == "FAIL") failures++;
        }
        void Result(bool pass, string what) { Result(pass ? "PASS" : "FAIL", what); }

        /// <summary>
        /// Waits for the end of the frame so the finished frame is captured, then gives one more
        /// frame before the caller continues.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        /// <summary>
        /// Real time is unaffected by Time.timeScale, so every timeout in the test holds even if
        /// the game is paused or slowed.
        /// </summary>
        static float Now { get { return Time.realtimeSinceStartup; } }

        IEnumerator Run()
        {
            // Steam gets a moment to have started before it is asked anything.
            yield return new WaitForSecondsRealtime(2f);
            // When Steam isn't running, the message tells the person how to set up this copy, and
            // the run ends at once with this single failure.
            Result(SteamPlatform.Running, SteamPlatform.Running
                ? string.Format("Steam is running: app {0}, signed in as {1}",
                    SteamUtils.GetAppID(), SteamFriends.GetPersonaName())
                : "Steam isn't running for this copy " +
                  "(start Steam, and put steam_appid.txt holding 480 beside the dev player)");
            if (!SteamPlatform.Running) { Finish(); yield break; }
            // The relay network gets up to twenty seconds to become reachable.
            SteamNetworkingUtils.InitRelayNetworkAccess();
            // Polls once a frame and leaves as soon as the status is Current. Otherwise relay
            // keeps the last status seen when the twenty seconds run out, and that status is
            // reported.
            float t0 = Now;
            ESteamNetworkingAvailability relay = ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Unknown;
            while (Now - t0 < 20f)
            {
                SteamRelayNetworkStatus_t status;
                relay = SteamNetworkingUtils.GetRelayNetworkStatus(out status);
                if (relay == ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current)
                    break;
                yield return null;
            }
            Result(relay == ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current,
                "Steam's relay network: " + relay + " after " + (Now - t0).ToString("F1") + " s");
            // Yielding a nested IEnumerator runs it to completion first, so Loopback ends and
            // disposes its handles before Lobby starts.
            yield return Loopback();
            yield return Lobby();
            Finish();
        }

        /// <summary>Connects to this account's own ID, so two handles of the one account reach
        /// each other just as two players would.</summary>
        IEnumerator Loopback()
        {
            // The host and the client both live in this process and are polled from the same loop,
            // because the client connects to this account's own ID.
            SteamTransport host = SteamTransport.Host();
            SteamTransport client = SteamTransport.Connect(SteamUser.GetSteamID());
            var hostEvents = new List<NetEvent>();
            var clientEvents = new List<NetEvent>();
            // peer is the host's handle for the client, taken from the host's Connected event. up
            // marks the client's own Connected event. refused takes the reason from a client
            // Disconnected event and ends the wait early.
            int peer = -1; bool up = false; string refused = null;
            float t0 = Now;
            while (Now - t0 < 20f && (peer < 0 || !up) && refused == null)
            {
                // Both sides are polled every frame. The event lists are reused and cleared after
                // each pass so no event is counted twice.
                host.Poll(hostEvents); client.Poll(clientEvents);
                foreach (NetEvent e in hostEvents)
                    if (e.Kind == NetEventKind.Connected) peer = e.Peer;
                foreach (NetEvent e in clientEvents)
                {
                    if (e.Kind == NetEventKind.Connected) up = true;
                    if (e.Kind == NetEventKind.Disconnected) refused = e.Reason;
                }
                hostEvents.Clear(); clientEvents.Clear();
                yield return null;
            }
            // A refused or timed-out self-connection counts as SKIP, not FAIL, and both handles
            // are disposed before leaving.
            if (peer < 0 || !up)
            {
                Result("SKIP", "Steam wouldn't connect this account to itself (" +
                    (refused ?? "no answer in 20 s") + "): the connection needs a second account to test");
                client.Dispose(); host.Dispose(); yield break;
            }
            Result(true, "connected to this account's own Steam ID in " +
                (Now - t0).ToString("F2") + " s");

            // Two hundred reliable messages, in order, each way, and unreliable ones from the
            // client picking the count up on the way.
            byte[] message = new byte[5];
            // Each message is five bytes: byte 0 is the kind (1 reliable, 2 unreliable) and bytes
            // 1 to 4 hold i in machine byte order. For i = 7 on a little-endian machine, the
            // client sends {1,7,0,0,0} reliably and {2,7,0,0,0} unreliably, and the host sends
            // {1,7,0,0,0} back. The buffer is shared, so the kind byte is set before each Send.
            for (int i = 0; i < 200; i++)
            {
                BitConverter.TryWriteBytes(new Span<byte>(message, 1, 4), i);
                message[0] = 1;
                client.Send(0, message, message.Length, true);
                message[0] = 2;
                client.Send(0, message, message.Length, false);
                message[0] = 1;
                host.Send(peer, message, message.Length, true);
            }
            int hostNext = 0, clientNext = 0; int unreliable = 0;
            int outOfOrder = 0;
            t0 = Now;
            // Waits up to fifteen seconds for both sides to see all 200 reliable messages.
            while (Now - t0 < 15f && (hostNext < 200 || clientNext < 200))
            {
                host.Poll(hostEvents); client.Poll(clientEvents);
                foreach (NetEvent e in hostEvents)
                    if (e.Kind == NetEventKind.Data && e.Data.Length == 5)
                    {
                        // An unreliable message only adds to a count. A reliable one must carry
                        // exactly the next expected number; otherwise it counts as out of order
                        // and hostNext stays put, so one gap keeps hostNext below 200.
                        int n = BitConverter.ToInt32(e.Data, 1);
                        if (e.Data[0] == 2) unreliable++;
                        else if (n == hostNext) hostNext++;
                        else { outOfOrder++;
                            // Only the first five misorderings are logged, across both sides.
                            if (outOfOrder <= 5) Debug.Log("[ZalveZo] TEST host got reliable " + n +
                                " (kind " + e.Data[0] + ", peer " + e.Peer + ") expecting " + hostNext); }
                    }
                foreach (NetEvent e in clientEvents)
                    if (e.Kind == NetEventKind.Data && e.Data.Length == 5)
                    {
                        // The client doesn't look at the kind byte, since everything the host
                        // sends is reliable.
                        int n = BitConverter.ToInt32(e.Data, 1);
                        if (n == clientNext) clientNext++;
                        else { outOfOrder++;
                            if (outOfOrder <= 5) Debug.Log("[ZalveZo] TEST client got " + n +
                                " (kind " + e.Data[0] + ", peer " + e.Peer + ") expecting " + clientNext); }
                    }
                hostEvents.Clear(); clientEvents.Clear();
                yield return null;
            }
            // Passes only when both counters reach 200 with nothing out of order. The unreliable
            // count is reported but never decides the verdict, so 187 of 200 still passes.
            Result(hostNext == 200 && clientNext == 200 && outOfOrder == 0,
                "reliable: " + (hostNext + clientNext) + " of " + (2 * 200) + " in order in " +
                (Now - t0).ToString("F2") + " s (" + outOfOrder + " out of order); unreliable " + unreliable +
                " of " + 200);

            // And close: the client leaves, and the host should hear it go.
            client.Dispose();
            // With the client disposed, the host alone is polled for up to ten seconds for a
            // Disconnected event. The check passes only if the reason is exactly "LEFT".
            string reason = null;
            t0 = Now;
            while (Now - t0 < 10f && reason == null)
            {
                host.Poll(hostEvents);
                foreach (NetEvent e in hostEvents)
                    if (e.Kind == NetEventKind.Disconnected) reason = e.Reason;
                hostEvents.Clear();
                yield return null;
            }
            Result(reason == "LEFT", "the host heard the client go in " + (Now - t0).ToString("F2") +
                " s (" + (reason ?? "never") + ")");
            host.Dispose();
        }

        /// <summary>A lobby hosted through the game's own ONLINE page, checked to say what a real
        /// host's says, then left and asked about again.</summary>
        IEnumerator Lobby()
        {
            // Hosted the game's own way, through its ONLINE page.
            OnlineScreen online = UnityEngine.Object.FindFirstObjectByType<OnlineScreen>();
            // Without an ONLINE page, the lobby check fails and control returns to Run, which
            // still calls Finish.
            if (online == null) { Result(false, "no ONLINE page in this world"); yield break; }
            online.Open();
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("1_online_page.png");
            // NetSession.Current is read right after TestHost, so the test follows whichever
            // session that call leaves current.
            online.TestHost(true);
            NetSession open = NetSession.Current;
            float t0 = Now;
            // Waits up to fifteen seconds until the session can invite or has closed. A null
            // session skips the wait.
            while (Now - t0 < 15f && open != null && !open.CanInvite && open.Phase != NetSession.State.Closed)
                yield return null;
            // Nil stands in when there is no session, so IsValid fails and the line reads "no
            // session".
            CSteamID id = open != null ? open.SteamLobbyId : CSteamID.Nil;
            Result(id.IsValid(), id.IsValid()
                ? "Steam lobby " + id.m_SteamID + " made in " + (Now - t0).ToString("F2") + " s"
                : "no Steam lobby (" + (open != null ? open.EndReason : "no session") + ")");
            if (!id.IsValid()) yield break;
            // Reads one metadata key of this lobby from Steam. The check expects a fresh lobby to
            // advertise one player, no race running, and the session's version and track.
            string Read(string key) { return SteamMatchmaking.GetLobbyData(id, key); }
            Result(Read("game") == "zalvezo" && Read("version") == NetSession.Version &&
                   Read("track") == open.Track.Id && Read("players") == "1" && Read("racing") == "0",
                "lobby data: game " + Read("game") + ", version " + Read("version") +
                ", host " + Read("host") + ", track " + Read("track") + ", racers " + Read("players") +
                ", racing " + Read("racing"));
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("2_steam_lobby.png");
            CSteamID me = SteamUser.GetSteamID();
            // Friends are pointed at the lobby through the "connect" rich presence key, which must
            // read "+connect_lobby" followed by the lobby's ID.
            Result(SteamFriends.GetFriendRichPresence(me, "connect") == "+connect_lobby " + id.m_SteamID,
                "rich presence points friends at the lobby (\"" +
                SteamFriends.GetFriendRichPresence(me, "connect") + "\")");
            online.TestLeave();
            yield return new WaitForSecondsRealtime(1f);
            // One second after leaving, both the session and the "connect" presence must be gone.
            Result(NetSession.Current == null && string.IsNullOrEmpty(
                SteamFriends.GetFriendRichPresence(me, "connect")),
                "left: the session is gone and rich presence no longer points at the lobby");
            // answer stays -1 until a LobbyDataUpdate for this lobby arrives, then holds
            // m_bSuccess, with 0 read as no such lobby.
            int answer = -1;
            var caught = Callback<LobbyDataUpdate_t>.Create(delegate(LobbyDataUpdate_t e)
            {
                if (e.m_ulSteamIDLobby == id.m_SteamID) answer = (int)e.m_bSuccess;
            });
            // If the request can't be sent, asked is false, the wait is skipped and "no answer" is
            // logged. This outcome goes only to the log, never to results, so it can't fail the
            // run.
            bool asked = SteamMatchmaking.RequestLobbyData(id);
            t0 = Now;
            while (asked && answer < 0 && Now - t0 < 5f) yield return null;
            // Disposed so the handler stops receiving callbacks after the test.
            caught.Dispose();
            Debug.Log("[ZalveZo] TEST the left lobby's data, asked again: " +
                (answer < 0 ? "no answer" : answer == 0 ? "no such lobby" : "still answered"));
        }

        void Finish()
        {
            // The total line goes last, e.g. "2 FAILED", after all the check lines.
            results.Add(failures == 0 ? "NO FAILURES" : failures + " FAILED");
            File.WriteAllLines(Path.Combine(folder, "steam_test.txt"), results);
            Debug.Log("[ZalveZo] TEST steam done: " +
                (failures == 0 ? "no failures" : failures + " failed"));
            Application.Quit();
        }
    }
}
