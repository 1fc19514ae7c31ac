/*
 * Runs a scripted online-lobby check in one of two roles, chosen by whether this copy hosts the
 * current NetSession. The host waits for a joiner, steps the track (and the laps on a loop), then
 * waits for the joiner to leave. The client waits to connect, expects to see the host's change,
 * then leaves. Each step logs PASS or FAIL and saves a screenshot to the folder named after
 * -neonTestLobby. Every wait is capped by a real-time limit, so a missing peer produces a FAIL
 * rather than an endless run.
 */
using System.IO;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Drives the online lobby through a scenario a second copy of the game
    /// plays against it, capturing each step the way IntroShots does.
    /// </summary>
    public class LobbyTest : MonoBehaviour
    {
        public static void StartIfRequested()
        {
            if (instance != null)
                return;

            var args = DevArgs.All;
            // Stops one short of the end so the folder argument after the flag always exists.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestLobby")
                    continue;

                var g = new GameObject("LobbyTest");
                DontDestroyOnLoad(g);
                instance = g.AddComponent<LobbyTest>();
                instance.folder = args[i + 1];
                Directory.CreateDirectory(instance.folder);
                instance.StartCoroutine(instance.Run());
                return;
            }
        }

        private System.Collections.IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            yield return null;
        }

        private static void Log(string what) => Debug.Log($"[ZalveZo] TEST {what}");

        private static void Result(bool pass, string what) => Log($"{(pass ? "PASS" : "FAIL")}: {what}");

        /// <summary>
        /// Builds the one-line state that goes into results, such as phase, track, laps, local slot
        /// and each racer's slot and name, marking demo racers.
        /// </summary>
        private static string Describe(NetSession s) => $"{s.Phase}, {s.Track?.Name}, {s.Laps} laps, slot {s.LocalSlot}, racers "
            + string.Join(", ", s.Players.ConvertAll(p => $"{p.Slot}:{p.Name}{(p.Demo ? " (demo)" : "")}"));

        private System.Collections.IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(2f);

            var screen = Object.FindFirstObjectByType<OnlineScreen>();
            var session = NetSession.Current;
            // The session and screen must already exist after the two-second wait; otherwise the
            // run fails and quits at once.
            if (session == null || screen == null)
            {
                Result(false, "no online session (needs -neonNetHost or -neonNetJoin)");
                Application.Quit();
                yield break;
            }

            if (session.IsHost)
                yield return Host(session, screen);
            else
                yield return Client(session, screen);

            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private System.Collections.IEnumerator Host(NetSession s, OnlineScreen screen)
        {
            // The host allows two minutes for a second player to join.
            var limit = Time.realtimeSinceStartup + 120f;
            while (s.Players.Count < 2 && Time.realtimeSinceStartup < limit)
                yield return null;
            Result(s.Players.Count >= 2, $"host: someone joined ({Describe(s)})");
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("host_1_lobby.png");

            // change the track, and on a loop the laps as well
            var before = s.Track;
            screen.TestStepTrack(1);
            // Laps are stepped only on a looping track.
            if (s.Track.Loop)
                screen.TestStepLaps(1);
            // Compared by reference, so the check passes only if stepping gave a different track
            // object.
            Result(!ReferenceEquals(s.Track, before), $"host: track stepped from {before.Name} to {s.Track.Name}, {s.Laps} laps");
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("host_2_changed.png");

            // The joiner leaves, and the host reads it as alone.
            limit = Time.realtimeSinceStartup + 40f;
            // Up to 40 s for the joiner's leave to reach the host.
            while (s.Players.Count > 1 && Time.realtimeSinceStartup < limit)
                yield return null;
            Result(s.Players.Count == 1, $"host: the other racer left ({Describe(s)})");
            yield return Shot("host_3_alone.png");
        }

        private System.Collections.IEnumerator Client(NetSession s, OnlineScreen screen)
        {
            // Wait for the connection to settle: into the lobby, or closed.
            var limit = Time.realtimeSinceStartup + 30f;
            // Leaves the loop once the phase is no longer Connecting, or after 30 s.
            while (s.Phase == NetSession.State.Connecting && Time.realtimeSinceStartup < limit)
                yield return null;
            // A refused join is logged and captured, but no PASS or FAIL is recorded for it.
            if (s.Phase == NetSession.State.Closed)
            {
                Log($"client: turned away: {s.EndReason}");
                yield return Shot("client_refused.png");
                yield break;
            }

            // The first lobby snapshot may still be in the air.
            limit = Time.realtimeSinceStartup + 5f;
            while (s.Players.Count < 2 && Time.realtimeSinceStartup < limit)
                yield return null;
            Result(s.Phase == NetSession.State.Lobby && s.Players.Count >= 2, $"client: in the lobby ({Describe(s)})");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("client_1_lobby.png");

            // Follows the host's choice without touching anything of their own.
            var track = s.Track;
            var laps = s.Laps;
            limit = Time.realtimeSinceStartup + 30f;
            // Waits until the track or the laps change, the phase leaves Lobby, or 30 s pass; the
            // result then checks only the track.
            while (ReferenceEquals(s.Track, track) && s.Laps == laps && s.Phase == NetSession.State.Lobby
                   && Time.realtimeSinceStartup < limit)
                yield return null;
            Result(!ReferenceEquals(s.Track, track), $"client: saw the host's change to {s.Track?.Name}, {s.Laps} laps");
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("client_2_changed.png");

            // Leaving is triggered by the client, which is what the host's alone check waits for.
            screen.TestLeave();
            yield return new WaitForSecondsRealtime(2f);
            // Two seconds later, NetSession.Current must be null for the leave to count.
            Result(NetSession.Current == null, "client: left");
            yield return Shot("client_3_left.png");
        }

        private static LobbyTest instance;
        private string folder;
    }
}
