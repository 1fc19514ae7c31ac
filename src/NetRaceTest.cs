/*
 * Runs an automated two-player online race check from a single persistent, scene-surviving
 * component driven entirely by coroutines. StartIfRequested creates it and starts Run, which waits
 * for a session and a two-racer lobby, lets the host start a race, and hands each found race
 * through WaitForRace to one scenario coroutine. The fields me, shot and folder are shared by
 * every coroutine, so log lines and screenshot names carry the same role label and a rising
 * number. Every check goes through Result, and each path out of Run ends in Application.Quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// -neonTestNetRace <folder>: once an online session is up (-neonNetHost,
// -neonNetJoin, -neonNetSteamHost or -neonNetSteamJoin), waits for a lobby of
// two racers, races with an AI at the wheel and plays the scenario named by
// -neonNetScenario (rematch, leave, hostleave or vanish), logging PASS or FAIL
// for each step and leaving screenshots in the folder, then quits.
namespace ZalveZo
{
    public class NetRaceTest : MonoBehaviour
    {
        /// <summary>
        /// Holds the one live test object; StartIfRequested returns early while it is set, so a
        /// second call never starts a second test.
        /// </summary>
        static NetRaceTest instance;

        string folder;
        /// <summary>
        /// Counts screenshots taken so far, numbering them in the order they were taken across all
        /// scenarios.
        /// </summary>
        int shot;
        /// <summary>
        /// Role label put at the head of log lines and screenshot names; it stays "?" until a
        /// session is found.
        /// </summary>
        string me = "?";
        /// <summary>
        /// Any value other than leave, hostleave or vanish falls to the default branch of Run's
        /// switch, which is the rematch run.
        /// </summary>
        string scenario = "rematch";

        public static bool Running => instance != null;

        public static void StartIfRequested()
        {
            if (instance != null) return;

            string[] args = DevArgs.All;
            // The loop stops one short of the end, so a flag given as the last argument, with no
            // folder after it, starts nothing.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-neonTestNetRace") continue;

                GameObject go = new GameObject("NetRaceTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<NetRaceTest>();
                instance.folder = args[i + 1];
                Directory.CreateDirectory(instance.folder);

                // Every -neonNetScenario pair is read and none stops the scan, so with repeats the
                // last one wins.
                for (int j = 0; j < args.Length - 1; j++)
                {
                    if (args[j] == "-neonNetScenario")
                        instance.scenario = args[j + 1].ToLowerInvariant();
                }

                instance.StartCoroutine(instance.Run());

                // Only the first -neonTestNetRace occurrence is acted on.
                return;
            }
        }

        IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame lets the capture hold a fully rendered frame.
            yield return new WaitForEndOfFrame();

            // The counter goes up before the name is built, so the first file is e.g.
            // "host_1_countdown.png".
            shot++;
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, string.Format("{0}_{1}_{2}", me, shot, name)));
            yield return null;
        }

        static void Log(string what)
        {
            Debug.Log("[ZalveZo] TEST " + what);
        }

        static void Result(bool pass, string what)
        {
            Log((pass ? "PASS" : "FAIL") + ": " + what);
        }

        /// <summary>
        /// Real time ignores the time scale, so every timeout below runs on even if game time slows
        /// or pauses.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;

        /// <summary>
        /// A wall-clock stamp lets the host's and the client's logs be lined up against each other.
        /// </summary>
        static string Utc => DateTime.UtcNow.ToString("HH:mm:ss.fff");

        IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(2);

            bool steamJoiner = NetSession.DevJoinSteam;
            if (!NetSession.DevStartsOnline)
            {
                Result(false, "no online switch: -neonNetHost, -neonNetJoin <address>, -neonNetSteamHost or -neonNetSteamJoin");
                Application.Quit();
                yield break;
            }

            if (steamJoiner && !SteamPlatform.Running)
            {
                Result(false, "-neonNetSteamJoin, but Steam isn't running (steam_appid.txt holding 480 beside the dev player?)");
                Application.Quit();
                yield break;
            }

            // A Steam joiner waits five minutes because someone has to accept an invite by hand;
            // the other ways get 15 seconds.
            float limit = Now + (steamJoiner ? 300 : 15);
            if (steamJoiner && NetSession.Current == null)
                Log("waiting for a session: accept the host's Steam invite, or Join Game from the friends list");
            while (NetSession.Current == null && Now < limit)
                yield return null;

            NetSession s = NetSession.Current;
            if (s == null)
            {
                Result(false, steamJoiner
                    ? "no online session (no invite accepted in five minutes)"
                    : "no online session (the -neonNet switch didn't start one)");
                Application.Quit();
                yield break;
            }

            me = s.IsHost ? "host" : "client";
            Log(me + ": scenario " + scenario + ", " + (s.OverSteam ? "over Steam" : "by IP address"));

            // A Steam host waits up to 30 seconds for the lobby to allow invites, giving up early
            // if the session closes.
            if (s.IsHost && s.OverSteam)
            {
                limit = Now + 30;
                while (!s.CanInvite && s.Phase != NetSession.State.Closed && Now < limit)
                    yield return null;

                if (s.CanInvite)
                {
                    Log("host: inviting: pick the other account in the Steam overlay's invite list");
                    s.InviteFriends();
                }
                else
                {
                    Log("host: no Steam lobby to invite to");
                }
            }

            // A session that's gone for a moment may be the joiner switching to
            // the invited lobby, so only one gone for five seconds ends the wait.
            limit = Now + (s.OverSteam ? 300 : 120);
            // A value of -1 means the session isn't being timed as gone. For example, if it
            // vanishes at t=10 and doesn't return, the loop breaks on the first frame after t=15;
            // a pending invite restarts that count.
            float goneSince = -1;
            while (Now < limit)
            {
                if (NetSession.Current == null)
                {
                    if (NetSession.InvitePending)
                        goneSince = -1;
                    else if (goneSince < 0)
                        goneSince = Now;
                    else if (Now - goneSince > 5)
                        break;
                    yield return null;
                }
                else
                {
                    goneSince = -1;
                    s = NetSession.Current;
                    if (s.Phase == NetSession.State.Closed
                        || (s.Phase == NetSession.State.Lobby && s.Players.Count >= 2))
                        break;
                    yield return null;
                }
            }

            // The current session may be a new one after joining an invited lobby; when none is
            // current, s keeps the last one seen, used only for the message below.
            if (NetSession.Current != null)
                s = NetSession.Current;

            bool inLobby = NetSession.Current != null && s.Phase == NetSession.State.Lobby && s.Players.Count >= 2;
            string why = NetSession.Current != null
                ? (s.Phase == NetSession.State.Closed
                    ? "closed: " + s.EndReason
                    : string.Format("{0} racers, phase {1}", s.Players.Count, s.Phase))
                : (NetSession.InvitePending ? "timed out joining the invited lobby" : "the session went");
            Result(inLobby, inLobby
                ? string.Format("{0}: lobby with {1} racers", me, s.Players.Count)
                : me + ": no lobby with two racers (" + why + ")");
            if (!inLobby)
            {
                Application.Quit();
                yield break;
            }

            // The role is read again because s may now be a different session object from the one
            // first seen.
            me = s.IsHost ? "host" : "client";
            if (s.IsHost)
            {
                // After a short pause the host cuts looping tracks to one lap, keeping the race
                // short, then starts it through the online screen.
                yield return new WaitForSecondsRealtime(1.5f);
                if (s.Track.Loop)
                    s.SetLaps(1);
                FindFirstObjectByType<OnlineScreen>().TestStart();
            }

            RaceManager race = null;
            // A coroutine can't return a value, so the race comes back through the callback; it
            // stays null when no race world turned up.
            yield return WaitForRace(r => race = r);
            if (race == null)
            {
                Application.Quit();
                yield break;
            }

            // In leave and vanish the client drops out at 12 seconds of race time while the host
            // watches; hostleave swaps the roles.
            switch (scenario)
            {
                case "leave":
                    if (s.IsHost)
                        yield return SeeTheOtherGo(race);
                    else
                        yield return LeaveAt(race, 12);
                    break;

                case "hostleave":
                    if (s.IsHost)
                        yield return LeaveAt(race, 12);
                    else
                        yield return SeeTheHostGo(race);
                    break;

                case "vanish":
                    if (s.IsHost)
                        yield return SeeTheOtherGo(race);
                    else
                        yield return VanishAt(race, 12);
                    break;

                default:
                    // The default branch runs a full race, and only if results arrived does it try
                    // a rematch.
                    yield return RaceToResults(race);
                    if (race != null && race.Net.ResultsIn)
                    {
                        yield return new WaitForSecondsRealtime(3);
                        if (s.IsHost)
                            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.RaceAgain);

                        RaceManager previous = race;
                        // Passing the old race makes WaitForRace skip it until a different
                        // RaceManager with a network part appears.
                        yield return WaitForRace(r => race = r, previous);
                        if (race != null)
                        {
                            Result(true, me + ": the rematch is on");
                            yield return RaceToResults(race);
                            // Both sides choose Lobby here, then get four seconds to arrive before
                            // the lobby check.
                            FindFirstObjectByType<ResultsScreen>().Choose(ResultsScreen.Option.Lobby);
                            yield return new WaitForSecondsRealtime(4);
                            Result(NetSession.Current != null
                                && NetSession.Current.Phase == NetSession.State.Lobby
                                && OnlineScreen.IsOpen, me + ": back in the lobby");
                            yield return Shot("lobby.png");
                        }
                    }
                    break;
            }

            // The host stays three seconds before quitting and other roles one second.
            yield return new WaitForSecondsRealtime(s != null && s.IsHost ? 3 : 1);
            Application.Quit();
        }

        /// <summary>
        /// Polls each frame for up to 60 seconds for an online race world, logs its field, waits up
        /// to 40 seconds for the countdown, hands the local craft to an AI driver and starts the
        /// per-second watcher. A countdown that never begins is logged as FAIL, yet the race is
        /// still passed on.
        /// </summary>
        IEnumerator WaitForRace(Action<RaceManager> found, RaceManager previous = null)
        {
            float limit = Now + 60;
            RaceManager race = null;
            // The loop goes on while no race is found, the one found is the previous race, or it
            // has no network part.
            while (Now < limit && (race == null || race == previous || race.Net == null))
            {
                race = FindFirstObjectByType<RaceManager>();
                yield return null;
            }

            if (race == null || race == previous || race.Net == null)
            {
                Result(false, me + ": no online race world");
                yield break;
            }

            Log(me + ": field " + string.Join(", ", race.Racers.ConvertAll(r =>
                string.Format("{0}:{1}{2}", r.NetId, r.Craft.DisplayName,
                    r.Remote ? " (remote)" : r.IsPlayer ? " (me)" : " (AI)"))));

            limit = Now + 40;
            while (race != null && race.Phase == RacePhase.Title && Now < limit)
                yield return null;

            Result(race != null && race.Phase != RacePhase.Title, me + ": countdown began at " + Utc);
            if (race == null) yield break;

            bool host = me == "host";
            // The host and the client give the AI driver different arguments from each other.
            race.Player.Craft.Input = new AIDriver(race.Track, host ? 1 : 0.85f, host ? -0.8f : 0.8f,
                host ? 97 : 98, null, null) { Self = race.Player };
            StartCoroutine(Watch(race));

            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("countdown.png");
            found(race);
        }

        /// <summary>
        /// Once the countdown ends, logs once per real second how many frames ran and how fast game
        /// time moved. For example, 60 frames and 0.5 s of game time over 1 real second log "60
        /// fps, game time 50% of real".
        /// </summary>
        IEnumerator Watch(RaceManager race)
        {
            while (race != null && race.Phase == RacePhase.Countdown)
                yield return null;
            if (race == null) yield break;

            Log(me + ": GO at " + Utc);
            while (race != null && race.Net != null && !race.Net.ResultsIn)
            {
                float real = Now;
                float game = Time.time;
                int frames = Time.frameCount;
                yield return new WaitForSecondsRealtime(1);
                // The race may be torn down during the one-second wait, so it is checked again
                // before being read.
                if (race == null || race.Net == null) yield break;

                Log(string.Format("{0}: {1} fps, game time {2:P0} of real, race {3:F1} s at {4}",
                    me, Time.frameCount - frames, (Time.time - game) / (Now - real), race.RaceTime, Utc));
            }
        }

        /// <summary>
        /// Stops at race times 10, 20 and 30 seconds, each with up to 60 real seconds to reach,
        /// logging every racer's place and progress, and samples the worst network lag every frame.
        /// A finished race ends the stops early; results then get up to 240 seconds.
        /// </summary>
        IEnumerator RaceToResults(RaceManager race)
        {
            float worstLag = 0;
            foreach (float at in new float[] { 10, 20, 30 })
            {
                float limit = Now + 60;
                while (race != null && race.RaceTime < at && race.Phase != RacePhase.Finished && Now < limit)
                {
                    worstLag = Mathf.Max(worstLag, race.Net.WorstLag());
                    yield return null;
                }
                if (race == null || race.Phase == RacePhase.Finished) break;

                Log(string.Format("{0}: at {1:F1} s ({2}): {3}", me, race.RaceTime, Utc,
                    string.Join(", ", race.Racers.ConvertAll(r =>
                        string.Format("{0} {1:F0} m lap {2} P{3}", r.Craft.DisplayName, r.Progress, r.Lap, r.Position)))));
                if (at == 10)
                    yield return Shot("racing.png");
            }

            float until = Now + 240;
            while (race != null && !race.Net.ResultsIn && Now < until)
            {
                worstLag = Mathf.Max(worstLag, race.Net.WorstLag());
                yield return null;
            }

            if (race == null)
            {
                Result(false, me + ": the race world went before the results");
                yield break;
            }

            // The share of simulation steps where remote craft were guessed. For example, 30 of
            // 600 steps is 5%, which passes the under-10% check; with no steps at all the share
            // counts as 1, which fails.
            float guessed = race.Net.Steps > 0 ? (float)race.Net.GuessedSteps / race.Net.Steps : 1;
            Result(guessed < 0.1f, string.Format("{0}: remote craft were carried on past their last report {1:P1} of the time,"
                + " at most {2:F1} m behind their newest report", me, guessed, worstLag));
            Result(race.Net.ResultsIn && race.Phase == RacePhase.Finished,
                string.Format("{0}: results in at {1:F1} s: {2}", me, race.RaceTime, Standings(race)));

            yield return new WaitForSecondsRealtime(4);
            yield return Shot("results.png");
        }

        /// <summary>
        /// Waits until race time reaches the given second, leaves through the race's network part,
        /// and after three seconds expects no session and a title-phase race world with no network
        /// part.
        /// </summary>
        IEnumerator LeaveAt(RaceManager race, float at)
        {
            while (race != null && race.RaceTime < at)
                yield return null;

            Log(string.Format("{0}: leaving the race at {1:F1} s", me, race.RaceTime));
            race.Net.Leave();
            yield return new WaitForSecondsRealtime(3);

            RaceManager title = FindFirstObjectByType<RaceManager>();
            Result(NetSession.Current == null && title != null && title.Net == null && title.Phase == RacePhase.Title,
                me + ": back at the title, out of the session");
            yield return Shot("left.png");
        }

        /// <summary>
        /// Drops the session at the given race time without leaving properly; nothing is checked on
        /// this side, since the host's SeeTheOtherGo is the one watching.
        /// </summary>
        IEnumerator VanishAt(RaceManager race, float at)
        {
            while (race != null && race.RaceTime < at)
                yield return null;

            Log(string.Format("{0}: vanishing at {1:F1} s ({2})", me, race.RaceTime, Utc));
            NetSession.Current.TestVanish();
            yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>
        /// Passes only if the field shrinks by exactly one within 90 seconds, then gives the race
        /// up to 120 seconds to still produce results.
        /// </summary>
        IEnumerator SeeTheOtherGo(RaceManager race)
        {
            int before = race.Racers.Count;
            float limit = Now + 90;
            while (race.Racers.Count == before && Now < limit)
                yield return null;

            Result(race.Racers.Count == before - 1, string.Format("{0}: the other racer went from the field at {1:F1} s ({2}), {3} left",
                me, race.RaceTime, Utc, race.Racers.Count));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("they_left.png");

            limit = Now + 120;
            while (!race.Net.ResultsIn && Now < limit)
                yield return null;

            Result(race.Net.ResultsIn, me + ": the race still finished: " + Standings(race));
            yield return new WaitForSecondsRealtime(3);
            yield return Shot("results.png");
        }

        IEnumerator SeeTheHostGo(RaceManager race)
        {
            float limit = Now + 60;
            // Waits up to 60 seconds until a current session is closed and the online screen is
            // open.
            while (Now < limit && (NetSession.Current == null
                || NetSession.Current.Phase != NetSession.State.Closed || !OnlineScreen.IsOpen))
                yield return null;

            NetSession session = NetSession.Current;
            Result(session != null && session.Phase == NetSession.State.Closed && OnlineScreen.IsOpen,
                me + ": back at the title, told \"" + session?.EndReason + "\" (" + Utc + ")");
            yield return new WaitForSecondsRealtime(1);
            yield return Shot("host_left.png");
        }

        /// <summary>
        /// Builds one line of standings, e.g. "1 Name 83.27, 2 Other 85.10 est", where "est" marks
        /// an estimated finish time.
        /// </summary>
        static string Standings(RaceManager race)
        {
            List<string> parts = new List<string>();
            foreach (RacerState racer in race.Standings)
            {
                parts.Add(string.Format("{0} {1} {2:F2}{3}", racer.Position, racer.Craft.DisplayName,
                    racer.FinishTime, racer.FinishEstimated ? " est" : ""));
            }
            return string.Join(", ", parts);
        }
    }
}
