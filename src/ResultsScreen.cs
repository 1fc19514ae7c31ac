/*
 * Shows the post-race screen once the race reaches its finished phase: first a timed banner
 * announcing the result, then a standings table that fades in with times, gaps, lap or speed
 * figures, record and rank lines, and a row of options. Update drives the state. It stamps the
 * finish moment and decides when results are final, from the network flag, every racer finishing,
 * or a 20-second cutoff. It then files the result once through RecordResult, trims or rebuilds the
 * option list and reads keyboard and gamepad. OnGUI draws from that state and handles mouse
 * clicks, and Choose finalizes, records and saves the replay before leaving. Init must run first,
 * since Update and OnGUI return early without a race.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// The end of a race: an order-of-finish table and the garage it unlocks.
    /// </summary>
    public class ResultsScreen : MonoBehaviour
    {
        /// <summary>
        /// Actions offered under the table. Init and Update decide which appear and in what order,
        /// and whichever is first glows cyan when focused.
        /// </summary>
        public enum Option { NextTrack, RaceAgain, Replay, MainMenu, Quit, Lobby }

        /// <summary>
        /// Unscaled time at which the finished phase was first seen. A negative value means not
        /// yet, which keeps Since at zero and the table and input closed.
        /// </summary>
        private float finishedAt = -1f;
        private FinishCelebration celebration;
        /// <summary>
        /// Seconds after finishing that an offline race waits for stragglers before FinalizeResults
        /// is forced.
        /// </summary>
        private const float CallRaceAfter = 20f;

        /// <summary>
        /// Banner duration in seconds: 4.2 when a FinishCelebration on this object reports a long
        /// banner, otherwise 2.6, including when there is no such component.
        /// </summary>
        private float BannerTime => celebration != null && celebration.LongBanner ? 4.2f : 2.6f;

        private RaceManager race;
        /// <summary>Best lap on record when the race began, for the "NEW TRACK RECORD" banner.</summary>
        private float recordAtStart;
        /// <summary>
        /// True once standings are final, set from the network session or by local finalization;
        /// RecordResult waits on it.
        /// </summary>
        private bool finalized;
        /// <summary>Settle outstanding scores (fallbacks, ghosts, winnings) once, up front -
        /// the table and the banner must not change after they have started.</summary>
        private bool resultRecorded;
        /// <summary>
        /// Following track in the progression. It is null for time trials, two-player and online
        /// races, which hides the qualifying line, the cutoff rule and the NextTrack option.
        /// </summary>
        private TrackDef next;
        /// <summary>
        /// Names already unlocked at Init, compared after recording to find what this race added.
        /// </summary>
        private List<string> unlockedBefore;
        private readonly List<string> newUnlocks = new List<string>();
        private static Color Cyan => NeonTheme.Primary;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        private static Color Magenta => NeonTheme.Accent;

        /// <summary>
        /// Default offline list. Update drops Replay when no replay is available and swaps in a
        /// five-entry list headed by NextTrack once the player can continue.
        /// </summary>
        private Option[] options = { Option.RaceAgain, Option.Replay, Option.MainMenu, Option.Quit };
        /// <summary>
        /// Index into options, reset to 0 whenever the list is replaced so it cannot point past the
        /// end.
        /// </summary>
        private int selected;
        private readonly MenuMotion motion = new MenuMotion();

        /// <summary>
        /// Captures the baselines the screen compares against later: the record before this race
        /// and the unlock list before rewards are filed.
        /// </summary>
        public void Init(RaceManager race)
        {
            this.race = race;
            recordAtStart = race.SavedRecord;
            TryGetComponent(out celebration);
            // Only an offline, single-player race outside time trials looks up a following track.
            next = RaceManager.TimeTrial || race.Player2 != null || RaceManager.Online
                ? null : Progression.NextTrack(race.Def);
            unlockedBefore = Garage.UnlockedNames();
            // Online, the host gets RaceAgain first, while clients see only Lobby and Quit.
            if (RaceManager.Online)
            {
                // Online, only the host can start another race.
                options = NetSession.Current != null && NetSession.Current.IsHost
                    ? new[] { Option.RaceAgain, Option.Lobby, Option.Quit }
                    : new[] { Option.Lobby, Option.Quit };
            }
        }

        /// <summary>
        /// The player's finishing position must be within the next track's qualifying places; with
        /// QualifyingPlaces 3, positions 1 to 3 qualify.
        /// </summary>
        private bool Qualified => next != null
                                  && race.Player.Position <= next.QualifyingPlaces;

        /// <summary>
        /// Continuing also needs the next track to be playable without the full game, and either
        /// this race counting toward progression or the track already being unlocked.
        /// </summary>
        private bool CanGoToNext => Qualified && !Progression.NeedsFullGame(next)
                                    && (race.Counts || Progression.IsUnlocked(next));

        /// <summary>
        /// Evaluated each frame, so Replay disappears as soon as there is no viewer or it has
        /// nothing available.
        /// </summary>
        private bool Replayable => TryGetComponent(out ReplayViewer viewer) && viewer.Available;

        private string Label(Option o)
        {
            switch (o)
            {
                // Uses the track's own name as the label, which relies on next being set whenever
                // NextTrack is listed, as CanGoToNext ensures.
                case Option.NextTrack: return next.Name;
                case Option.RaceAgain: return "RACE AGAIN";
                case Option.Replay: return "WATCH REPLAY";
                case Option.MainMenu: return "MAIN MENU";
                case Option.Lobby: return "BACK TO LOBBY";
                default: return "QUIT GAME";
            }
        }

        /// <summary>File everything this result should earn - progression, records, ghosts, winnings.
        /// Once, up front, so the table and banner can never change out from under the player.</summary>
        private void RecordResult()
        {
            // The flag is set before the Counts check, so a race that does not count is never
            // reconsidered and leaves newUnlocks empty.
            if (resultRecorded) return;
            resultRecorded = true;
            if (!race.Counts) return;

            // Time trials skip progression, achievements, rivalry and garage rewards but still
            // reach the leaderboard submission below.
            if (!RaceManager.TimeTrial)
            {
                // Settle the Garage, the Rivalry and the unlocks before any of
                // the new names are looked up: they are this race's rewards too.
                using (Progress.Batched())
                {
                    Progression.RecordResult(race.Def, race);
                    Achievements.RaceFinished(race.Def, race);
                    Rivalry.RaceFinished(race);
                    Garage.RaceFinished(race);
                }
            }

            // Any name missing from the Init snapshot is new. With none, the list stays empty and
            // OnGUI shows no garage line.
            foreach (string n in Garage.UnlockedNames())
                if (!unlockedBefore.Contains(n)) newUnlocks.Add(n);

            // The world table: the player's own best lap, or zero without one.
            RacerState me = race.Player;
            // A racer without a completed lap keeps BestLap at float.MaxValue, which is sent as 0
            // instead.
            Leaderboards.Submit(race.Def, me.BestLap < float.MaxValue ? me.BestLap : 0f);
        }

        /// <summary>
        /// Unscaled time keeps banner, fade and input timing running even if the game's time scale
        /// changes.
        /// </summary>
        private float Since => finishedAt < 0 ? 0f : Time.unscaledTime - finishedAt;
        /// <summary>
        /// With the 2.6 s banner, the table appears 2.6 s after finishing and input opens at 3.2 s.
        /// </summary>
        private bool TableVisible => finishedAt >= 0f && Since >= BannerTime;
        /// <summary>Held back until the banner has finished, so a key pressed to
        /// skip it cannot also fire into a screen that has just arrived.</summary>
        private bool AcceptingInput => Since >= BannerTime + 0.6f;

        private void Update()
        {
            if (race == null || race.Phase != RacePhase.Finished) return;
            // While the replay viewer is open this screen neither times nor reads input, leaving
            // every key to the viewer.
            if (ReplayViewer.IsOpen) return;   // the analysis's own keys and Esc
            // Stamped on the first frame in the finished phase, which starts the banner clock.
            if (finishedAt < 0f) finishedAt = Time.unscaledTime;

            // Networked races copy the session's ResultsIn flag every frame instead of latching
            // it.
            if (race.Net != null)
                finalized = race.Net.ResultsIn;
            else
            {
                // Offline, FinalizeResults is called once, after CallRaceAfter seconds, if
                // everyone has not finished by then.
                if (!finalized && Since > CallRaceAfter)
                {
                    race.FinalizeResults();
                    finalized = true;
                }

                bool allIn = true;
                // allIn stays true only if every racer has finished; an empty list also counts as
                // all in.
                foreach (RacerState r in race.Racers) allIn &= r.Finished;
                if (allIn) finalized = true;
            }

            // RecordResult guards itself, so calling it on every finalized frame files only once.
            if (finalized) RecordResult();

            // Removing Replay also resets the selection to the first entry.
            if (!Replayable && Array.IndexOf(options, Option.Replay) >= 0)
            {
                options = Array.FindAll(options, o => o != Option.Replay);
                selected = 0;
            }

            // CanGoToNext needs next, so this only happens offline. Checking options[0] stops the
            // list being rebuilt every frame. The rebuilt list includes Replay again, and the step
            // above removes it on the following frame if there is nothing to replay, leaving
            // NextTrack first.
            if (CanGoToNext && options[0] != Option.NextTrack)
            {
                options = new[] { Option.NextTrack, Option.RaceAgain, Option.Replay, Option.MainMenu, Option.Quit };
                selected = 0;
            }

            // Once the table is up, AudioMix.Duck moves toward 0.45 by at most one unit per
            // second. Choose restores it to 1.
            if (TableVisible) AudioMix.Duck = Mathf.MoveTowards(AudioMix.Duck, 0.45f, Time.unscaledDeltaTime);

            // Until here the selection cannot change, so keys used during the banner do not move
            // or pick anything.
            if (!AcceptingInput) return;

            Keyboard key = Keyboard.current;
            Gamepad pad = Gamepad.current;
            bool left = key?.leftArrowKey.wasPressedThisFrame == true || key?.upArrowKey.wasPressedThisFrame == true
                || key?.aKey.wasPressedThisFrame == true || InputPrompts.Left(pad) || InputPrompts.Up(pad);
            bool right = key?.rightArrowKey.wasPressedThisFrame == true || key?.downArrowKey.wasPressedThisFrame == true
                || key?.dKey.wasPressedThisFrame == true || InputPrompts.Right(pad) || InputPrompts.Down(pad);
            bool pick = key?.enterKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true
                || pad?.startButton.wasPressedThisFrame == true;
            if (left || right) MenuSounds.Play(MenuSound.Move);
            // Selection wraps. With four options, left from 0 gives (0 + 4 - 1) % 4 = 3, and right
            // from 3 gives 0.
            if (left) selected = (selected + options.Length - 1) % options.Length;
            if (right) selected = (selected + 1) % options.Length;
            // A move and a pick in the same frame act on the index after the move.
            if (pick) Choose(options[selected]);

            // Escape or the east button leaves regardless of the highlighted option, to the lobby
            // when networked and otherwise to the main menu.
            if (key?.escapeKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true)
                Choose(race.Net != null ? Option.Lobby : Option.MainMenu);
        }

        /// <summary>
        /// Every exit, from keys, mouse or any other caller, runs the same finalize, record and
        /// replay-save steps before the chosen action.
        /// </summary>
        public void Choose(Option option)
        {
            // The Start sound plays for options that begin a race, Confirm for the replay, and
            // Back for the rest.
            MenuSounds.Play(option == Option.NextTrack || option == Option.RaceAgain ? MenuSound.Start
                            : option == Option.Replay ? MenuSound.Confirm : MenuSound.Back);
            // Undoes the ducking applied while the table was shown.
            AudioMix.Duck = 1f;

            // Every way out of the screen - continuing, racing again, replay or menu -
            // closes the door first, so a friend arriving then joins the next race
            // rather than finding the room in use.
            if (race.Net != null)
                race.Net.CallRace();      // no-op once the host has left
            else if (!finalized)
            {
                race.FinalizeResults();
                finalized = true;
            }
            // Finalizing first means a player who leaves before the 20-second cutoff still has
            // standings settled before they are filed.
            RecordResult();
            // The last replay is saved whenever the recorder holds race data, whichever option was
            // chosen, Replay included.
            if (TryGetComponent(out ReplayRecorder recorder) && recorder.Data.HasRace)
                ReplayLibrary.SaveLast(recorder.Finished());

            switch (option)
            {
                case Option.NextTrack:
                    // The qualifying race ended this circuit; the grand prix continues.
                    Tracks.Selected = next;
                    // NextTrack and RaceAgain set QuickRestart before ReturnToTitle, while
                    // MainMenu returns without it; that flag is the only difference between them
                    // here.
                    TitleScreen.QuickRestart = true;
                    RaceManager.ReturnToTitle();
                    break;
                case Option.RaceAgain:
                    // A networked rematch goes through the session. Without a network race or a
                    // current session, it falls back to the offline restart.
                    if (race.Net != null && NetSession.Current != null)
                        NetSession.Current.Rematch();
                    else
                    {
                        TitleScreen.QuickRestart = true;
                        RaceManager.ReturnToTitle();
                    }
                    break;
                case Option.Replay:
                    // Replay is only kept in the list while Replayable finds a ReplayViewer on
                    // this object.
                    GetComponent<ReplayViewer>().Open();
                    break;
                case Option.MainMenu:
                    RaceManager.ReturnToTitle();
                    break;
                case Option.Lobby:
                    // Leave the race, keep the party: the lobby is still running.
                    if (NetSession.Current != null) NetSession.Current.BackToLobby();
                    else RaceManager.ReturnToTitle();
                    break;
                default:
                    // Application.Quit has no effect when running inside the Unity editor.
                    Application.Quit();
                    break;
            }
        }

        /// <summary>
        /// Built on the first OnGUI call by EnsureStyles and reused after that.
        /// </summary>
        private GUIStyle banner, sub, header, cell, button, small;

        private void EnsureStyles()
        {
            // banner is assigned first, so a non-null banner means the whole set exists.
            if (banner != null) return;
            banner = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 150, alignment = TextAnchor.MiddleCenter });
            sub = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 46, alignment = TextAnchor.MiddleCenter });
            header = new GUIStyle { fontSize = 18 };
            cell = new GUIStyle { fontSize = 24 };
            button = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleCenter });
            small = new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter };
        }

        private void OnGUI()
        {
            if (race == null || race.Phase != RacePhase.Finished || finishedAt < 0f) return;
            if (ReplayViewer.IsOpen) return;
            EnsureStyles();
            // A lower GUI.depth draws on top of OnGUI layers that use a higher depth.
            GUI.depth = -5;
            // Layout uses a virtual canvas 1080 units high. At 2560x1440 the scale is 1.333 and
            // the virtual width w is 1920.
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float w = Screen.width / scale;

            RacerState me = race.Player;
            bool timed = RaceManager.TimeTrial;
            // Time trials have no winner, so won is always false there.
            bool won = !timed && me.Position == 1;
            RacerState rival = race.Player2;

            // Two-player races get a head-to-head banner instead of the single-player one.
            if (!TableVisible && rival != null)
            {
                float t = Since / BannerTime;
                // punch makes the banner start large and settle. At t = 0 it is 1.5, at t = 0.125
                // it is 1.25, and from t = 0.25 on it is 1.
                float punch = 1f + Mathf.Max(0f, 0.25f - t) * 2f;
                // head is the better placed racer; on equal positions Player 1 is chosen.
                RacerState head = rival.Position < me.Position ? rival : me;
                RacerState tail = head == me ? rival : me;
                string headline = head.Position == 1
                    ? head.Craft.DisplayName.ToUpperInvariant() + " WINS"
                    : head.Craft.DisplayName.ToUpperInvariant() + " BEATS " + tail.Craft.DisplayName.ToUpperInvariant();
                // A race winner gets a 150-point headline, and a win between two non-winners gets
                // 100, both scaled by punch.
                var big = NeonGui.Derive(banner, Mathf.RoundToInt((head.Position == 1 ? 150f : 100f) * punch));
                NeonGui.Glow(new Rect(0, 300, w, 220), headline, big, head.Position == 1 ? Gold : Cyan);
                NeonGui.Glow(new Rect(0, 520, w, 80),
                             "PLAYER 1  " + NeonGui.Ordinal(me.Position) + "   ·   PLAYER 2  " + NeonGui.Ordinal(rival.Position),
                             sub, Magenta);
                return;
            }

            if (!TableVisible)
            {
                float t = Since / BannerTime;
                float punch = 1f + Mathf.Max(0f, 0.25f - t) * 2f;
                Color col = won ? Gold : Cyan;
                // The single-player banner uses a 170-point base scaled by the same punch.
                var big = NeonGui.Derive(banner, Mathf.RoundToInt(170f * punch));
                bool drag = race.Def.Drag;
                // Only a won drag race reads CHAMPION; everything else reads FINISH.
                NeonGui.Outlined(new Rect(0, 300, w, 220), drag && won ? "CHAMPION" : "FINISH", big, col);
                // The subline shows the time for trials, a champion title by track set or
                // RUNNER-UP for drag finals, and otherwise victory or the ordinal place.
                string medal = timed ? "TIME  " + NeonGui.FormatTime(me.FinishTime)
                              : drag ? (won ? race.Def.Set == TrackSet.OffRoad ? "THE ZALVEZO OFF-ROAD CHAMPION"
                                                : race.Def.Set == TrackSet.Space ? "THE ZALVEZO SPACE CHAMPION"
                                                                                 : "THE ZALVEZO CHAMPION"
                                         : "RUNNER-UP")
                              : won ? "1ST PLACE  ·  VICTORY"
                              : NeonGui.Ordinal(me.Position) + " PLACE";
                // The gold banner wash can be very light: a dim line on it is unreadable.
                NeonGui.Outlined(new Rect(0, 520, w, 80), medal, sub,
                                 NeonGui.Legible(won ? Gold : timed ? Cyan : Magenta, 0.6f));
                return;
            }

            // The table fades in over 0.4 s after the banner; 0.2 s in, a is 0.5, scaling the
            // backdrop and panel alpha.
            float a = Mathf.Clamp01((Since - BannerTime) / 0.4f);
            NeonGui.Box(new Rect(0, 0, w, 1080), new Color(0.01f, 0f, 0.03f, 0.65f * a));

            // Panel
            var panel = new Rect(w * 0.5f - 560, 110, 1120, 860);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.9f * a));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4), Magenta);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4, panel.width, 4), Cyan);

            NeonGui.FlickerGlow(new Rect(panel.x, panel.y + 24, panel.width, 70),
                                timed ? "TIME TRIAL" : race.Def.Drag ? "THE FINAL" : "RACE RESULTS",
                                NeonGui.Derive(sub, 56), Cyan, seed: 4);
            // The lap count is pluralised: 1 gives "1 LAP" and 3 gives "3 LAPS". Other tracks
            // describe their drag variant or read point to point.
            string laps = race.Track.Loop
                ? $"{race.Laps} LAP{(race.Laps == 1 ? "" : "S")}"
                : race.Def.Drag ? race.Def.Theme == TrackTheme.Mud ? "1.5 MILE MUD DRAG"
                                 : race.Def.Theme == TrackTheme.Asteroid ? "1.5 MILE DRAG THROUGH THE BELT"
                                 : "1.5 MILE DRAG RACE"
                  : "POINT TO POINT";
            NeonGui.Text(new Rect(panel.x, panel.y + 96, panel.width, 30),
                         race.Def.Name + "  ·  " + laps, small, Dim);
            if (next != null)
            {
                // With QualifyingPlaces 3 and the player fifth, this reads "TOP 3 QUALIFY FOR …  ·
                // NOT THIS TIME".
                string when = Qualified
                    ? (Progression.NeedsFullGame(next)
                        ? "QUALIFIED FOR " + next.Name + "  ·  RACE IT IN THE FULL GAME"
                        : "QUALIFIED FOR " + next.Name)
                    : $"TOP {next.QualifyingPlaces} QUALIFY FOR {next.Name}  ·  NOT THIS TIME";
                NeonGui.Glow(new Rect(panel.x, panel.y + 124, panel.width, 30), when,
                             NeonGui.Derive(small, 22, fontStyle: FontStyle.Bold),
                             Qualified ? Cyan : new Color(Dim.r, Dim.g, Dim.b, 0.8f));
            }

            float x = panel.x + 60;
            float y = panel.y + 160;
            // Column positions are offsets from the table's left edge, which sits 60 inside the
            // panel.
            float colPos = x, colName = x + 110, colTime = x + 450, colSpeed = x + 680, colDelta = x + 880;
            NeonGui.Text(new Rect(colPos, y, 80, 24), "POS", header, Dim);
            NeonGui.Text(new Rect(colName, y, 300, 24), "RACER", header, Dim);
            NeonGui.Text(new Rect(colTime, y, 200, 24), "RACE TIME", header, Dim);
            NeonGui.Text(new Rect(colSpeed, y, 200, 24), race.Track.Loop ? "BEST LAP" : race.Def.Drag ? "TRAP SPEED" : "AVG SPEED", header, Dim);
            NeonGui.Text(new Rect(colDelta, y, 160, 24), timed ? "VS RECORD" : "GAP", header, Dim);
            y += 34;

            // If no standing holds position 1, leaderTime stays 0 and each gap shows a racer's
            // full finish time.
            float leaderTime = 0;
            foreach (RacerState r in race.Standings) if (r.Position == 1) leaderTime = r.FinishTime;

            // Someone must hold the fastest lap, even if it was the stranded racer.
            float fastest = float.MaxValue;
            // Racers without a lap contribute float.MaxValue, so fastest stays there only when
            // nobody has a lap.
            foreach (RacerState r in race.Racers) fastest = Mathf.Min(fastest, r.BestLap);

            foreach (RacerState r in race.Standings)
            {
                // The cutoff rule is drawn above the first non-qualifying row; with three
                // qualifying places it sits above fourth.
                if (next != null && r.Position == next.QualifyingPlaces + 1)
                    NeonGui.Box(new Rect(panel.x + 40, y - 9, panel.width - 80, 2),
                                new Color(Cyan.r, Cyan.g, Cyan.b, 0.9f));

                var band = new Rect(panel.x + 40, y - 6, panel.width - 80, 54);
                // The Seat 1 racer uses its craft accent and everyone else cyan. Only player rows
                // get the tinted band and edge stripe.
                Color accent = r.Seat == 1 ? r.Craft.AccentColor : Cyan;
                if (r.IsPlayer)
                {
                    NeonGui.Box(band, new Color(accent.r, accent.g, accent.b, 0.12f));
                    NeonGui.Box(new Rect(band.x, band.y, 5, band.height), accent);
                }
                Color nameCol = r.IsPlayer ? accent : Color.white;
                // Gold for first, white for second and third, dim below. Time trials are dim
                // throughout and show a dash instead of a place.
                Color posCol = timed ? Dim : r.Position == 1 ? Gold : r.Position <= 3 ? Color.white : Dim;
                NeonGui.Text(new Rect(colPos, y, 80, 40), timed ? "—" : NeonGui.Ordinal(r.Position), cell, posCol);
                NeonGui.Box(new Rect(colName - 18, y + 8, 7, 26), r.Craft.AccentColor);
                NeonGui.Text(new Rect(colName, y, 360, 40), r.Craft.DisplayName.ToUpperInvariant(), cell, nameCol);

                if (r.Finished)
                {
                    NeonGui.Text(new Rect(colTime, y, 220, 40), NeonGui.FormatTime(r.FinishTime),
                                 cell, r.FinishEstimated ? Dim : Color.white);
                    // Estimated finishes get a dimmed time and an EST tag beside it.
                    if (r.FinishEstimated)
                        NeonGui.Text(new Rect(colTime + 185, y + 8, 60, 24), "EST", header,
                                     new Color(Dim.r, Dim.g, Dim.b, 0.6f));
                    if (timed)
                    {
                        bool hasLap = r.BestLap < float.MaxValue;
                        // delta is NaN without a lap or a stored record. A best of 61.200 against
                        // 61.450 gives "-0.250" in gold; 61.700 gives "+0.250" dimmed.
                        float delta = hasLap && recordAtStart > 0f ? r.BestLap - recordAtStart : float.NaN;
                        string s = float.IsNaN(delta) ? (hasLap ? "FIRST TIME" : "—")
                                  : delta < 0f ? $"-{-delta:0.000}" : $"+{delta:0.000}";
                        NeonGui.Text(new Rect(colDelta, y, 180, 40), s, cell,
                                     (!float.IsNaN(delta) && delta < 0f) ? Gold : Dim);
                    }
                    else
                    {
                        // Gap to the leader: a finish of 92.400 behind 90.100 shows "+2.300".
                        string d = r.Position == 1 ? "WINNER" : $"+{r.FinishTime - leaderTime:0.000}";
                        NeonGui.Text(new Rect(colDelta, y, 180, 40), d, cell, r.Position == 1 ? Gold : Dim);
                    }
                }
                else
                {
                    // The alpha swings between 0.1 and 0.9, one cycle about every 1.57 s.
                    float blink = 0.5f + 0.4f * Mathf.Sin(Time.unscaledTime * 4f);
                    string away = race.Track.Loop
                        ? $"L{Mathf.Clamp(r.Lap, 1, race.Laps)}/{race.Laps}"
                        : NeonGui.FormatDistance(race.Track.Length - r.Progress);
                    NeonGui.Text(new Rect(colTime, y, 260, 40), "RUNNING  " + away, NeonGui.Derive(cell, 24),
                                 new Color(Dim.r, Dim.g, Dim.b, blink));
                    NeonGui.Text(new Rect(colDelta, y, 180, 40), "—", cell, Dim);
                }

                if (race.Track.Loop)
                {
                    bool hasLap = r.BestLap < float.MaxValue;
                    // Approximate, as any accumulated float is; the marker follows the value.
                    bool hasFastest = hasLap && Mathf.Approximately(r.BestLap, fastest);
                    NeonGui.Text(new Rect(colSpeed, y, 220, 40),
                                 hasLap ? NeonGui.FormatTime(r.BestLap) : "--:--.---", cell,
                                 hasFastest ? new Color(0.75f, 0.45f, 1f) : Dim);
                    if (hasFastest)
                    {
                        // FL is placed just after the measured width of the lap time text, plus 6.
                        float width = cell.CalcSize(new GUIContent(NeonGui.FormatTime(r.BestLap))).x;
                        NeonGui.Text(new Rect(colSpeed + width + 6, y + 5, 40, 30), "FL", NeonGui.Derive(cell, 16),
                                     new Color(0.75f, 0.45f, 1f));
                    }
                }
                else if (race.Def.Drag)
                {
                    // Terminal speed means little once a racer is out.
                    if (r.Finished && !r.FinishEstimated)
                        NeonGui.Text(new Rect(colSpeed, y, 220, 40), NeonGui.FormatSpeed(r.TrapSpeed), cell, Dim);
                    // Shows JUMP START, a reaction time when one was measured as non-negative, or
                    // nothing.
                    string start = r.JumpStart ? "JUMP START"
                                 : r.Reaction >= 0f ? $"REACTION {r.Reaction:0.000}" : "";
                    NeonGui.Text(new Rect(colSpeed, y + 29, 240, 22), start, header,
                                 r.JumpStart ? new Color(1f, 0.35f, 0.35f)
                                             : new Color(Dim.r, Dim.g, Dim.b, 0.7f));
                }
                else if (r.Finished)
                {
                    // Average speed is track length over finish time, with the time floored at 1 s
                    // so it never divides by zero.
                    NeonGui.Text(new Rect(colSpeed, y, 220, 40),
                        NeonGui.FormatSpeed(race.Track.Length / Mathf.Max(r.FinishTime, 1f)), cell, Dim);
                }
                y += 58;
            }

            // Track record banner
            bool newRecord = rival == null && race.Counts && me.BestLap < float.MaxValue
                             && (recordAtStart <= 0f || me.BestLap < recordAtStart - 0.0005f);
            // newRecord above needs a single player, a counting race, a lap, and a lap under the
            // pre-race record by more than 0.0005. A best of 61.4500 against 61.4502 therefore is
            // not new, while any lap counts when no record existed.
            string recordWord = race.Track.Loop ? "TRACK RECORD" : race.Def.Drag ? "BEST TIME" : "BEST RUN";
            string recordLine = newRecord
                ? "★  NEW " + recordWord + "  " + NeonGui.FormatTime(me.BestLap)
                      + (recordAtStart > 0f ? $"   (was {NeonGui.FormatTime(recordAtStart)})" : "")
                : race.Track.Loop && rival == null
                    ? "★  TRACK RECORD  " + NeonGui.FormatTime(race.SavedRecord)
                      + "   ·   YOUR BEST LAP  " + (me.BestLap < float.MaxValue ? NeonGui.FormatTime(me.BestLap) : "--:--.---")
                    : "★  " + recordWord + "  "
                      + (race.SavedRecord > 0f ? NeonGui.FormatTime(race.SavedRecord) : "--:--.---");
            var recordStyle = NeonGui.Derive(small, 24, fontStyle: FontStyle.Bold);
            // A new record glows in full gold; otherwise the line is plain text at 0.85 alpha.
            if (newRecord)
                NeonGui.Glow(new Rect(panel.x, y + 14, panel.width, 34), recordLine, recordStyle, Gold);
            else
                NeonGui.Text(new Rect(panel.x, y + 14, panel.width, 34), recordLine, recordStyle,
                             new Color(Gold.r, Gold.g, Gold.b, 0.85f));

            // The FL legend appears only for loop races outside time trials.
            if (race.Track.Loop && !timed)
                NeonGui.Text(new Rect(panel.x, y + 50, panel.width, 28),
                             "FL = FASTEST LAP OF THE RACE", NeonGui.Derive(small, 18),
                             new Color(0.75f, 0.45f, 1f, 0.7f));

            // The rank line drops 30 units lower when the legend occupies y + 50.
            if (rival == null && Leaderboards.TryGetRank(race.Def, out Leaderboards.Rank rank))
                NeonGui.Text(new Rect(panel.x, y + (race.Track.Loop && !timed ? 80 : 50), panel.width, 30),
                             $"WORLD RANK  #{rank.Position:N0}  OF  {rank.Of:N0}", NeonGui.Derive(small, 20, fontStyle: FontStyle.Bold), Cyan);

            // Non-host clients are told that the host's next race will start for them.
            if (race.Net != null && NetSession.Current != null && !NetSession.Current.IsHost)
                NeonGui.Text(new Rect(panel.x, panel.yMax - 160, panel.width, 30),
                             "WHEREVER YOU ARE, THE HOST'S NEXT RACE STARTS FOR YOU TOO", NeonGui.Derive(small, 20), Dim);
            // Lists every garage entry this race unlocked, joined by separators.
            if (newUnlocks.Count > 0)
                NeonGui.Glow(new Rect(panel.x, panel.yMax - 160, panel.width, 30),
                             "NEW IN THE GARAGE   ·   " + string.Join("   ·   ", newUnlocks),
                             NeonGui.Derive(small, 20, fontStyle: FontStyle.Bold), Magenta);

            // Options
            float buttonW = options.Length > 4 ? 200 : options.Length > 3 ? 240 : 300;
            // Buttons shrink as the list grows: five use width 200 with gap 14, four use 240 and
            // 20, three or fewer use 300 and 30.
            float gap = options.Length > 4 ? 14 : options.Length > 3 ? 20 : 30;
            // Centred in the panel. Four options span 4 × 240 + 3 × 20 = 1020, so startX is
            // panel.x + 50.
            float startX = panel.x + (panel.width - (buttonW * options.Length + gap * (options.Length - 1))) * 0.5f;
            float buttonY = panel.yMax - 120;
            float flash = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            // motion.Begin runs once per pass before its hover and glide calls.
            motion.Begin();
            for (int i = 0; i < options.Length; i++)
            {
                Rect r = new Rect(startX + i * (buttonW + gap), buttonY, buttonW, 70f);
                // Hovering moves the selection only once input is accepted and only onto a
                // different button, so the move sound plays once per change.
                if (AcceptingInput && selected != i && motion.MovedOnto(r))
                {
                    selected = i;
                    MenuSounds.Play(MenuSound.Move);
                }
                NeonGui.Box(r, new Color(1, 1, 1, 0.04f));
                NeonGui.Box(new Rect(r.x, r.yMax - 4, r.width, 4), new Color(1, 1, 1, 0.15f));
            }
            // The highlight is skipped if selected is not a valid index.
            if (selected < options.Length)
            {
                // The highlight glides toward the selected button's rectangle rather than jumping
                // there.
                Rect sel = motion.Glide(new Rect(startX + selected * (buttonW + gap), buttonY, buttonW, 70f), 0);
                NeonGui.Box(sel, new Color(Cyan.r, Cyan.g, Cyan.b, 0.14f));
                NeonGui.Box(new Rect(sel.x, sel.yMax - 4, sel.width, 4), new Color(Cyan.r, Cyan.g, Cyan.b, flash));
            }
            for (int i = 0; i < options.Length; i++)
            {
                Rect r = new Rect(startX + i * (buttonW + gap), buttonY, buttonW, 70f);
                bool focused = i == selected;
                (string label, GUIStyle style) = NeonGui.FitButton(button, Label(options[i]), buttonW - 16f);
                if (focused)
                    NeonGui.Glow(r, label, style, i == 0 ? Cyan : Color.white);
                else
                    NeonGui.Text(r, label, style, Dim);

                // Clicks count only after input opens. Using the event stops the rest of this GUI
                // pass from handling the same click.
                if (AcceptingInput && Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                    Choose(options[i]);
                }
            }

            // Hints
            string leaveWord = race.Net != null ? "LOBBY" : "MAIN MENU";
            // Keyboard wording and gamepad prompt names are passed as two hint variants to
            // InputPrompts.Either, with the leave target matching the Escape/east behaviour above.
            NeonGui.Text(new Rect(panel.x, panel.yMax - 40, panel.width, 26),
                InputPrompts.Either("← →  CHOOSE   ·   ENTER  SELECT   ·   ESC  " + leaveWord,
                                    "← →  CHOOSE   ·   " + InputPrompts.Confirm + "  SELECT   ·   "
                                    + InputPrompts.Back + "  " + leaveWord),
                NeonGui.Derive(small, 18),
                new Color(Dim.r, Dim.g, Dim.b, 0.55f));
        }
    }
}
