/*
 * Runs one hovercraft race. Racers are placed on a grid behind the line of a track spline and held
 * through a countdown. Then each frame every racer is projected onto the spline to advance its
 * progress, count laps, fire boost pads, and catch crashes or lost racers, which are respawned. A
 * sorted standings list is kept up to date. Drag layouts add a flag start with jump-start holds
 * and rival reaction times. The expected order is Init, then AddRacer for each racer, then
 * BeginCountdown or Resume; Update then runs until a human finishes, the second-player deadline
 * passes or CallRace is called. A static current instance answers two-player and record questions
 * for other code.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalveZo
{
    /// <summary>
    /// Per-racer state, written by RaceManager each frame and read through Racers and Standings.
    /// </summary>
    public class RacerState
    {
        public HoverCraft Craft;
        public bool IsPlayer;
        /// <summary>
        /// Metres along the course since the start line. It is negative on the grid, and the lap
        /// number is derived from it.
        /// </summary>
        public float Progress;
        /// <summary>
        /// 1-based lap, or 0 while still behind the line. A value above Laps means the racer has
        /// finished.
        /// </summary>
        public int Lap;
        public float LapStart;
        public float LastLap;
        public bool Finished;
        public float FinishTime;
        /// <summary>
        /// True when FinalizeResults projected the finish time instead of the racer crossing the
        /// line.
        /// </summary>
        public bool FinishEstimated;
        /// <summary>
        /// 1-based rank, written only by RankRacers.
        /// </summary>
        public int Position;
        /// <summary>
        /// Seconds spent moving backwards faster than 5. It resets to zero as soon as that stops,
        /// and on Respawn.
        /// </summary>
        public float WrongWayTimer;
        /// <summary>
        /// Seconds spent off the road, reset the same way. Past 1.2 the racer is respawned.
        /// </summary>
        public float OffTrackTimer;
        /// <summary>
        /// Signed offset from the centre line along the current frame's Right vector.
        /// </summary>
        public float Lateral;
        public bool JumpStart;
        public float TrapSpeed;
        /// <summary>
        /// Set to 1 when a human hits a pad and decays at 2 per second, so the flash lasts half a
        /// second.
        /// </summary>
        public float PadFlash;
        /// <summary>
        /// -1 for computer racers, 0 for player one and 1 for player two.
        /// </summary>
        public int Seat = -1;
        /// <summary>
        /// Nearest spline sample. It is passed back to ClosestIndex as the search start on the next
        /// frame.
        /// </summary>
        public int Index = -1;
        /// <summary>
        /// Remote racers are moved by incoming snapshots. TrackRacer only projects them onto the
        /// course, and Park leaves them alone.
        /// </summary>
        public bool Remote;
        /// <summary>
        /// Stays at MaxValue until a first full lap is timed.
        /// </summary>
        public float BestLap = float.MaxValue;
        // Drag launch: reaction for rivals, release time for everyone.
        public float Reaction = -1f;
        /// <summary>
        /// RaceTime at which UpdateLaunch unlocks the controls. -1 means no release is pending.
        /// </summary>
        public float ReleaseAt = -1f;
        public int NetId = -1;
    }

    public class RaceManager : MonoBehaviour
    {
        /// <summary>
        /// While set, Counts is false, so no lap records are written.
        /// </summary>
        public static bool RecordsLocked;
        public TrackDef Def { get; private set; } = Tracks.LibertyLoop;
        public int Laps = 3;
        /// <summary>Set by the staging room to whatever the players chose.</summary>
        public static bool TimeTrial, SplitScreen, Online;
        /// <summary>Online races keep no local records.</summary>
        public bool Counts => !RecordsLocked && Player2 == null && !Online;
        /// <summary>
        /// A value of zero or less is treated as no saved record yet.
        /// </summary>
        public float SavedRecord => Progress.Record(Def);
        /// <summary>Set when the lobby is a network game.</summary>
        public NetRace Net { get; set; }

        /// <summary>
        /// The last instance that ran Init. The static properties below read it.
        /// </summary>
        private static RaceManager current;
        public static bool TwoPlayerRace => current != null && current.Player2 != null;
        public static bool CurrentRaceCounts => current != null && current.Counts;

        public TrackSpline Track { get; private set; }
        public List<RacerState> Racers { get; } = new List<RacerState>();
        public RacerState Player { get; private set; }
        public RacerState Player2 { get; private set; }
        /// <summary>
        /// Maps seat 0 and seat 1 to the two humans. Any other seat gives null.
        /// </summary>
        public RacerState Seat(int seat) => seat == 1 ? Player2 : seat == 0 ? Player : null;
        public RacePhase Phase { get; private set; }
        public float RaceTime { get; private set; }
        public float CountdownRemaining { get; private set; }
        public float CountdownTotal { get; private set; }
        public float CountdownLength = 3.5f;
        /// <summary>
        /// True for the final 3 seconds of a drag countdown. Throttle held in this window marks a
        /// jump start.
        /// </summary>
        public bool FlagUp => Def.Drag && Phase == RacePhase.Countdown && CountdownRemaining <= 3f;
        /// <summary>When player two arrives the first driver gets this long to finish.</summary>
        public const float SecondPlayerLimit = 30f;
        /// <summary>
        /// -1 while no deadline is running. Otherwise it holds the RaceTime at which the race is
        /// forced to end.
        /// </summary>
        public float SecondPlayerDeadline { get; private set; } = -1f;

        public const float JumpPenalty = 1f;
        /// <summary>
        /// A human whose throttle first registers within 0.15 s of the green gets a quarter bar of
        /// boost, capped at full.
        /// </summary>
        public const float PerfectLaunch = 0.15f;
        /// <summary>
        /// Stops the race clock and tracking the same way the pause menu does. Pad flashes still
        /// fade.
        /// </summary>
        public bool Frozen { get; set; }

        /// <summary>
        /// May be null, in which case pad checks are skipped.
        /// </summary>
        private List<BoostPadInfo> pads;
        public IReadOnlyList<BoostPadInfo> Pads => pads;
        /// <summary>
        /// Filled by Resume and indexed in parallel with Racers. It is applied and cleared when the
        /// countdown ends.
        /// </summary>
        private Vector3[] resumeVelocities;
        /// <summary>
        /// The list returned by Humans() is refilled on every call, so callers should not keep it.
        /// </summary>
        private readonly List<RacerState> humans = new List<RacerState>(2);

        /// <summary>How far a racer can plausibly move along the track in one
        /// frame, plus some slack.</summary>
        private const float MaxTravelSpeed = 400f, MaxTravelSlack = 40f;

        /// <summary>
        /// Must run before AddRacer, which reads Track and Def.
        /// </summary>
        public void Init(TrackSpline track, List<BoostPadInfo> pads, TrackDef def)
        {
            Track = track;
            Def = def;
            this.pads = pads;
            CountdownRemaining = CountdownLength;
            current = this;
            PlayerCraftInput.LeaveSeats();
        }

        /// <summary>
        /// Places a craft behind the start line. Non-drag example: gridSlot 3 with no row puts it
        /// 14 + 3·9 = 41 m back, and an odd slot puts it a quarter of the width to the right. On
        /// drag layouts every racer sits 14 m back at ±0.22. Progress starts at minus that
        /// distance.
        /// </summary>
        public RacerState AddRacer(HoverCraft craft, int seat, int gridSlot, int row = -1)
        {
            bool human = seat >= 0;
            float along = Def.Drag ? 14f : 14f + (row >= 0 ? row : gridSlot) * 9f;
            float lateral = (gridSlot % 2 == 0 ? -1f : 1f) * (Def.Drag ? 0.22f : 0.25f);
            TrackFrame f = Track.FrameAt(-along);
            Vector3 pos = f.Lateral(lateral * f.Width, craft.HoverHeight);
            craft.Teleport(pos, Quaternion.LookRotation(f.Forward, f.Up));
            // Controls stay locked until the countdown reaches zero.
            craft.ControlsLocked = true;
            var state = new RacerState
            {
                Craft = craft,
                IsPlayer = human,
                Seat = seat,
                Progress = -along,
                Index = Track.ClosestIndex(pos, -1, 50),
            };
            Racers.Add(state);
            // A seat of 2 or more still counts as human but fills neither player slot.
            if (seat == 0) Player = state;
            if (seat == 1) Player2 = state;
            return state;
        }

        /// <summary>
        /// Player one is never removed, and an unknown racer is ignored. Removing the racer from
        /// standings first keeps the counts equal, so RankRacers re-sorts instead of rebuilding.
        /// </summary>
        public void Remove(RacerState r)
        {
            if (r == Player || !Racers.Remove(r)) return;
            standings.Remove(r);
            Destroy(r.Craft.gameObject);
            RankRacers();
        }

        /// <summary>The host has decided the race is over at the instant they asked.</summary>
        public void CallRace()
        {
            Phase = RacePhase.Finished;
            FinalizeResults();
        }

        /// <summary>
        /// Point-to-point layouts always run a single lap, whatever was asked for.
        /// </summary>
        public void BeginCountdown(int laps)
        {
            Laps = Track.Loop ? laps : 1;
            if (Player2 != null) PlayerCraftInput.TakeSeats();
            CountdownTotal = CountdownRemaining = CountdownLength;
            Phase = RacePhase.Countdown;
        }

        public static void ReturnToTitle()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        // Everything needed to pick the race back up later.
        public RaceSnapshot Capture()
        {
            var snap = new RaceSnapshot
            {
                CitySeed = Def.Seed,
                Laps = Laps,
                RaceTime = RaceTime,
                PlayerPosition = Player.Position,
                PlayerLap = Player.Lap,
            };
            for (int i = 0; i < Racers.Count; i++)
            {
                var r = Racers[i];
                snap.Racers.Add(new RacerSnapshot
                {
                    Name = r.Craft.DisplayName,
                    Position = r.Craft.Body.position,
                    Rotation = r.Craft.Body.rotation,
                    // Mid-countdown the crafts are being held still; carry the
                    // speed they're waiting to launch at.
                    Velocity = Phase == RacePhase.Racing
                        ? r.Craft.Body.linearVelocity
                        : resumeVelocities != null && i < resumeVelocities.Length
                            ? resumeVelocities[i] : Vector3.zero,
                    Progress = r.Progress, Index = r.Index,
                    Lap = r.Lap, LapStart = r.LapStart, LastLap = r.LastLap,
                    BestLap = r.BestLap,
                    BoostEnergy = r.Craft.BoostEnergy,
                    Finished = r.Finished, FinishTime = r.FinishTime,
                });
            }
            return snap;
        }

        /// <summary>
        /// Snapshot entries are applied to racers by list position, so racers must be added in the
        /// order they were captured. Extra entries on either side are ignored, and unmatched racers
        /// resume with zero velocity. The race goes back into a countdown, and the saved velocities
        /// are applied at its end.
        /// </summary>
        public void Resume(RaceSnapshot s)
        {
            Laps = s.Laps;
            RaceTime = s.RaceTime;
            int n = Mathf.Min(s.Racers.Count, Racers.Count);
            resumeVelocities = new Vector3[Racers.Count];
            for (int i = 0; i < n; i++)
            {
                var r = Racers[i];
                var rs = s.Racers[i];
                r.Craft.Teleport(rs.Position, rs.Rotation);
                r.Craft.BoostEnergy = rs.BoostEnergy;
                r.Progress = rs.Progress;
                r.Index = rs.Index;
                r.Lap = rs.Lap;
                r.LapStart = rs.LapStart;
                r.LastLap = rs.LastLap;
                r.BestLap = rs.BestLap;
                r.Finished = rs.Finished;
                r.FinishTime = rs.FinishTime;
                resumeVelocities[i] = rs.Velocity;
            }
            RankRacers();
            CountdownTotal = CountdownRemaining = CountdownLength;
            Phase = RacePhase.Countdown;
        }

        private void OnDestroy() => MiniMap.Release(Track);

        /// <summary>
        /// Each frame the order is: fade pad flashes, advance the countdown or clock, track every
        /// racer, re-rank, handle respawn requests, then check the second-player deadline.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var r in Racers) r.PadFlash = Mathf.MoveTowards(r.PadFlash, 0f, dt * 2f);
            // Until a phase has been set, only the pad flash advances.
            if (Phase == default(RacePhase)) return;
            if (PauseMenu.Paused || Frozen) return;

            if (Phase == RacePhase.Countdown)
            {
                CountdownRemaining -= dt;
                // Jump starts are only flagged before zero. Pressing exactly as the countdown ends
                // is not a jump start.
                if (FlagUp && CountdownRemaining > 0f)
                    foreach (var h in Humans())
                        if (h.Craft.Input is PlayerCraftInput && PlayerCraftInput.ThrottleHeldBy(h.Seat)) h.JumpStart = true;
                if (CountdownRemaining <= 0f)
                {
                    Phase = RacePhase.Racing;
                    for (int i = 0; i < Racers.Count; i++)
                    {
                        var r = Racers[i];
                        r.Craft.ControlsLocked = false;
                        // A fresh start zeroes lap timing. A resumed race keeps its restored
                        // LapStart and gets its saved momentum back.
                        if (resumeVelocities == null) r.LapStart = 0f;
                        else r.Craft.Body.linearVelocity = resumeVelocities[i];
                        // Launch holds apply only to fresh drag starts, never to resumed or remote
                        // racers.
                        if (Def.Drag && resumeVelocities == null && !r.Remote) HoldAtFlag(r);
                    }
                    resumeVelocities = null;
                }
            }
            else
            {
                // The clock keeps running after the Finished phase begins.
                RaceTime += dt;
                if (Phase == RacePhase.Racing && Def.Drag) UpdateLaunch();
            }

            // Tracking also runs during the countdown. Lap changes are suppressed there by the
            // phase check in TrackRacer.
            foreach (var r in Racers) TrackRacer(r, dt);
            RankRacers();

            // A human can ask to be put back on the road.
            if (Phase == RacePhase.Racing)
                foreach (var h in Humans())
                    if (!h.Finished && PlayerCraftInput.RespawnPressedBy(h.Seat)) Respawn(h);

            // Reached only after one of two humans finished and set the deadline. Anyone still
            // running gets an estimated time.
            if (Phase == RacePhase.Racing && SecondPlayerDeadline >= 0f && RaceTime >= SecondPlayerDeadline)
            {
                Phase = RacePhase.Finished;
                FinalizeResults();
            }
        }

        public List<RacerState> Humans()
        {
            humans.Clear();
            if (Player != null) humans.Add(Player);
            if (Player2 != null) humans.Add(Player2);
            return humans;
        }

        // Rivals get a reaction time; a human who jumped the start is held back.
        private void HoldAtFlag(RacerState r)
        {
            if (r.IsPlayer && r.Craft.Input is PlayerCraftInput)
            {
                if (r.JumpStart) { r.Craft.ControlsLocked = true; r.ReleaseAt = 1f; }
                return;
            }
            var pace = RivalPace.Current;
            r.Reaction = UnityEngine.Random.Range(pace.ReactionMin, pace.ReactionMax)
                       * Drivers.StyleOf(r.Craft.DisplayName).Launch;
            r.Craft.ControlsLocked = true;
            r.ReleaseAt = r.Reaction;
        }

        /// <summary>
        /// First unlocks every racer whose release time has come. Then it records each human's
        /// reaction as the RaceTime at which their throttle first registers, skipping jump starters
        /// and anyone already recorded.
        /// </summary>
        private void UpdateLaunch()
        {
            foreach (var r in Racers)
                if (r.ReleaseAt >= 0f && RaceTime >= r.ReleaseAt)
                {
                    r.Craft.ControlsLocked = false;
                    r.ReleaseAt = -1f;
                }
            foreach (var h in Humans())
            {
                if (h.Reaction >= 0f || h.JumpStart) continue;
                if (!(h.Craft.Input is PlayerCraftInput) || !PlayerCraftInput.ThrottleHeldBy(h.Seat)) continue;
                h.Reaction = RaceTime;
                if (h.Reaction <= PerfectLaunch)
                {
                    h.Craft.BoostEnergy = Mathf.Min(1f, h.Craft.BoostEnergy + 0.25f);
                    Achievements.PerfectLaunchMade(this);
                }
            }
        }

        /// <summary>
        /// Advances one racer along the course and applies the surface, lap, pad and off-track
        /// rules for the frame it is on.
        /// </summary>
        private void TrackRacer(RacerState r, float dt)
        {
            Vector3 pos = r.Craft.transform.position;
            // The other players arrive by snapshot; project onto the agreed
            // course rather than guessing movement the host computed.
            if (r.Remote)
            {
                r.Index = Track.ClosestIndex(pos, r.Index, 50);
                r.Lateral = Vector3.Dot(pos - Track[r.Index].Position, Track[r.Index].Right);
                return;
            }
            // The search starts from last frame's index, and the step is the signed number of
            // samples moved.
            int index = Track.ClosestIndex(pos, r.Index, 50);
            int step = Track.IndexDelta(r.Index, index);
            // A sanity cap on travel per frame. At 60 fps the limit is 400/60 + 40 ≈ 46.7 m; a
            // larger jump means the projection lost the craft, so it is respawned.
            if (Mathf.Abs(step * Track.Spacing) > MaxTravelSpeed * dt + MaxTravelSlack)
            {
                Debug.Log($"[ZalveZo] Lost {r.Craft.DisplayName}: jumped {step * Track.Spacing:F0} m along the track in one frame");
                Respawn(r);
                return;
            }
            float before = r.Progress;
            // Progress accumulates sample steps, so it keeps growing across the start line instead
            // of wrapping.
            r.Progress += step * Track.Spacing;
            r.Index = index;
            TrackFrame fr = Track[index];

            r.Lateral = Vector3.Dot(pos - fr.Position, fr.Right);
            // Each zone has its own grip and speed.
            TrackSurface.Feel feel = TrackSurface.For(fr.Zone);
            r.Craft.SurfaceGrip = feel.Grip;
            r.Craft.TrackForward = fr.Forward;
            // Above the tube and above the loop the track is a floor to drive
            // on, not a road to follow around.
            r.Craft.DeckHold = fr.Zone == TrackZone.Deck || fr.Zone == TrackZone.Tube || fr.Zone == TrackZone.Loop;
            if (r.Craft.DeckHold)
            {
                // How fast the course is bending under the craft: a dip or a crest.
                TrackFrame prev = Track[index - 1], next = Track[index + 1];
                // Spacing between the neighbouring samples. On open layouts it is floored at half
                // a spacing so the bend never divides by a tiny gap.
                float gap = Track.Loop
                    ? 2f * Track.Spacing
                    : Mathf.Max(Track.Spacing * 0.5f, next.Distance - prev.Distance);
                r.Craft.SurfaceBend = Vector3.Dot(next.Forward - prev.Forward, fr.Up) / gap;
                r.Craft.TrackUp = fr.Up;
            }
            else r.Craft.SurfaceBend = 0f;
            r.Craft.SurfaceSpeed = feel.Speed;
            if (Def.SpinGravity) r.Craft.GravityDir = -fr.Up;
            // Ditches and rough off the road: anywhere but a real piece of tarmac.
            r.Craft.LooseHold = fr.Loose;

            // 1-based
            int lap = r.Progress >= 0f ? Mathf.FloorToInt(r.Progress / Track.Length) + 1 : 0;
            if (lap > r.Lap && Phase != RacePhase.Countdown)
            {
                // Only completing a lap times it. The first crossing from the grid, from lap 0,
                // records nothing.
                if (r.Lap >= 1)
                {
                    r.LastLap = RaceTime - r.LapStart;
                    r.BestLap = Mathf.Min(r.BestLap, r.LastLap);
                    if (r.IsPlayer && Counts && (SavedRecord <= 0f || r.LastLap < SavedRecord))
                    {
                        Progress.For(Def).Record = r.LastLap;
                        Progress.Save();
                    }
                }
                // On loops the first crossing restarts the lap clock, so the grid run-up is not
                // timed. On point-to-point layouts the clock set at the green stands.
                if (Track.Loop || r.Lap >= 1) r.LapStart = RaceTime;
                r.Lap = lap;
                // With Laps = 3 the racer finishes on reaching lap 4.
                if (r.Lap > Laps && !r.Finished)
                {
                    r.Finished = true;
                    r.FinishTime = RaceTime;
                    r.TrapSpeed = r.Craft.ForwardSpeed;
                    Debug.Log($"[ZalveZo] {r.Craft.DisplayName} finished {Def.Name} in {NeonGui.FormatTime(RaceTime)}");
                    // The first of two finishing only starts the clock for the other.
                    if (r.IsPlayer && Player2 != null && !(Player.Finished && Player2.Finished))
                    {
                        foreach (var m in Racers) if (m.Finished) Park(m);
                        SecondPlayerDeadline = RaceTime + SecondPlayerLimit;
                    }
                    else if (r.IsPlayer)
                    {
                        Phase = RacePhase.Finished;
                        foreach (var m in Racers) if (m.Finished) Park(m);
                    }
                    else if (Phase == RacePhase.Finished || !Track.Loop || SecondPlayerDeadline >= 0f) Park(r);
                }
            }

            // Pads fire only on forward movement.
            if (pads != null && r.Progress > before)
            {
                // This frame's stretch of the lap, re-based onto the layout's
                // own range so that pads next to the line still fire.
                float from = Track.WrapDistance(before), to = Track.WrapDistance(r.Progress);
                foreach (var p in pads)
                    if ((from <= to ? (from < p.Distance && p.Distance <= to) : (p.Distance > from || p.Distance <= to))
                        && Mathf.Abs(r.Lateral - p.Lateral) < p.HalfWidth + 0.8f)
                    {
                        r.Craft.TriggerBoostPad();
                        if (r.IsPlayer) r.PadFlash = 1f;
                    }
            }

            float forwardSpeed = Vector3.Dot(r.Craft.Body.linearVelocity, fr.Forward);
            // Counts only when moving backwards along the course at more than 5.
            r.WrongWayTimer = forwardSpeed < -5f ? r.WrongWayTimer + dt : 0f;

            // Any non-default track set uses the tighter limits below.
            bool extremeSport = Def.Set != default(TrackSet);
            // Freeform layouts count a fall as straying more than 45 from the nearest sample.
            // Others count dropping more than 25 below it, or 6 over a gap.
            bool fell = Track.Freeform
                ? (pos - fr.Position).sqrMagnitude > 45f * 45f
                : pos.y < fr.Position.y - (fr.Gap ? 6f : 25f);
            float airLimit = Def.Set == TrackSet.Space ? 6f
                           : extremeSport ? 3f : 12f;
            bool offTheRoad = fell
                || Mathf.Abs(r.Lateral) > fr.HalfWidth + (extremeSport ? 3f : 12f)
                || Vector3.Dot(r.Craft.transform.up, fr.Up) < 0.2f
                || (extremeSport && r.Craft.AirTime > airLimit);
            r.OffTrackTimer = offTheRoad ? r.OffTrackTimer + dt : 0f;
            // Humans are never respawned for driving the wrong way, only for being off the road or
            // by request.
            if (r.OffTrackTimer > 1.2f || (!r.IsPlayer && r.WrongWayTimer > 2.5f))
            {
                Debug.Log($"[ZalveZo] Lost {r.Craft.DisplayName}: fell {fell}, lateral {r.Lateral:F1}/{fr.HalfWidth:F1}, up {Vector3.Dot(r.Craft.transform.up, fr.Up):F2}, air {r.Craft.AirTime:F1}, wrong way {r.WrongWayTimer:F1}");
                Respawn(r);
            }
        }

        /// <summary>Raised after a racer has been put back on the track, so
        /// anything following it (a chase camera, say) can cut.</summary>
        public event Action<RacerState> Respawned;

        /// <summary>
        /// Skips forward past gap samples, stopping at the last one, then adds about 10 m more.
        /// Example: with 2 m spacing that is 5 samples, and Progress grows to match. The last
        /// lateral offset is kept but clamped to half the half-width.
        /// </summary>
        public void Respawn(RacerState r)
        {
            // Past any gap in the road, then a little further on so there is
            // room to land.
            int index = r.Index;
            for (; Track[index].Gap && index < Track.Count - 1; index++) { }
            if (index != r.Index)
            {
                index = Mathf.Min(index + Mathf.RoundToInt(10f / Track.Spacing), Track.Count - 1);
                r.Progress += Track.IndexDelta(r.Index, index) * Track.Spacing;
                r.Index = index;
            }
            TrackFrame f = Track[r.Index];
            Debug.Log($"[ZalveZo] Respawn {r.Craft.DisplayName} at {r.Progress:F0} m ({f.Zone})");
            Vector3 pos = f.Lateral(Mathf.Clamp(r.Lateral, -f.HalfWidth * 0.5f, f.HalfWidth * 0.5f), r.Craft.HoverHeight + 0.5f);
            r.Craft.Teleport(pos, Quaternion.LookRotation(f.Forward, f.Up));
            // Before the race starts the craft is dropped at rest. During the race it is
            // relaunched at 25 along the course.
            r.Craft.Body.linearVelocity = Phase == default(RacePhase) || Phase == RacePhase.Countdown ? Vector3.zero : f.Forward * 25f;
            r.OffTrackTimer = 0;
            r.WrongWayTimer = 0;
            Respawned?.Invoke(r);
        }

        public void Park(RacerState r)
        {
            // Calling Park again on an already parked or remote racer does nothing.
            if (r.Craft.Input is CooldownDriver || r.Remote) return;
            // Letting a car keep drifting after it completes its final lap strips the player of victory!
            // Instead we are friendly and hand it the commands of a sober teammate that slows down and behaves properly.
            r.Craft.Input = new CooldownDriver(Track, r.IsPlayer);
            // Done is done: the last car coming along stops being in anyone's way.
            var mine = r.Craft.GetComponents<Collider>();
            foreach (var m in Racers)
            {
                if (m == r) continue;
                foreach (var a in mine)
                    foreach (var b in m.Craft.GetComponents<Collider>())
                        Physics.IgnoreCollision(a, b, true);
            }
        }

        /// <summary>Estimate finish times for anyone still running at time-up.</summary>
        public void FinalizeResults()
        {
            float total = Laps * Track.Length;
            foreach (var r in Racers)
            {
                if (r.Finished) continue;
                float speed = Mathf.Max(SecondPlayerLimit, r.Progress / Mathf.Max(RaceTime, 1f));
                r.FinishTime = RaceTime + Mathf.Max(0f, total - r.Progress) / speed;
                r.Finished = true;
                r.FinishEstimated = true;
                Park(r);
            }
            RankRacers();
        }

        /// <summary>
        /// Finished racers rank ahead of unfinished ones, ordered by finish time. Unfinished racers
        /// are ordered by progress, furthest first.
        /// </summary>
        private static int CompareStanding(RacerState x, RacerState y)
        {
            if (x.Finished != y.Finished) return x.Finished ? -1 : 1;
            return x.Finished ? x.FinishTime.CompareTo(y.FinishTime) : y.Progress.CompareTo(x.Progress);
        }

        // Reused between frames; rebuilt only when racers join or leave.
        private readonly List<RacerState> standings = new List<RacerState>();
        /// <summary>
        /// Only the counts are compared, so a same-size swap of racers must go through Remove to
        /// keep this list right.
        /// </summary>
        private void RankRacers()
        {
            if (standings.Count != Racers.Count)
            {
                standings.Clear();
                standings.AddRange(Racers);
            }
            standings.Sort(CompareStanding);
            for (int i = 0; i < standings.Count; i++) standings[i].Position = i + 1;
        }

        /// <summary>
        /// Rebuilds the list first if racers were added since the last ranking.
        /// </summary>
        public IReadOnlyList<RacerState> Standings
        {
            get
            {
                if (standings.Count != Racers.Count) RankRacers();
                return standings;
            }
        }
    }
}
