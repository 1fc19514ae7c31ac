using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>The title menu: the sign, the mode and track pickers, and the
    /// camera shots behind them. Page, focus and lap count live in static fields,
    /// so they survive the reload between races.</summary>
    public class TitleScreen : MonoBehaviour
    {
        enum Item
        {
            Continue, Play, Start, Track, Compare, Drivers, Garage, Replays, Settings, Quit
        }

        /// <summary>What the player is poking at. The front menu sits back;
        /// stepping into a sub-menu advances it toward the foreground.</summary>
        enum Page { Main, Mode, Track }

        // Set when re-opening the menu after a race, so the race starts again at once.
        public static bool QuickRestart;
        public static bool MenuHidden;

        // The title runs the melody very softly. The full theme waits until the
        // race starts.
        const float MenuVolume = 0.2f;
        // After this long with nothing pressed the menu noodles on and the sound
        // steps down a little, so a long idle session is gentler on the ears.
        static float? idleSeconds;
        const float IdleLevel = 0.5f;
        float lastActivity;

        /// <summary>Test-only: picks the lap count the next race runs.</summary>
        public static void SetLaps(int laps)
        {
            // A lap count not in LapChoices gives index -1, which clamps to 0: SetLaps(3) picks 3
            // laps, SetLaps(4) picks 1.
            lapChoice = Mathf.Max(0, System.Array.IndexOf(LapChoices, laps));
        }

        /// <summary>
        /// Read once and cached for the session; later changes to DevArgs are not seen.
        /// </summary>
        static float IdleSeconds => idleSeconds ??= ReadIdleSeconds();

        static bool PanelOpen => TrackGallery.IsOpen || DriverRoster.IsOpen
            || GarageScreen.IsOpen || ReplayBrowser.IsOpen || OnlineScreen.IsOpen;

        /// <summary>The intro is still waiting for smooth frames before its clock
        /// starts.</summary>
        bool IntroWaiting => InIntro && introSmooth < IntroSmoothFrames;

        float barY = -1f;
        float pageIn = 1f;   // how far into the current page; drawing slides it in

        /// <summary>
        /// -1 means no intro; it ends at IntroReveal + IntroRevealTime, 4.7 s of virtual time.
        /// </summary>
        bool InIntro => introTime >= 0f && introTime < IntroReveal + IntroRevealTime;

        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        const float OrbitShot = 16f, RunShot = 10f, ShotDip = 0.35f;
        float shotTime = ShotDip;
        bool onRun;
        float runFrom, runSide = 1f, runReach = 1f, runLow, dip;
        float garageAngle = 100f;  // the paddock camera's angle around the car
        bool sweepFirst, sweeping;
        Item[] items;
        int selected;
        static Item? focusItem;              // where the menu resumes from a sub-menu
        static Page page = Page.Main;
        int modeCursor;

        // Mode is its own page, so the menu opens on a short list of what can be
        // done rather than a field of tracks.
        static readonly string[] Modes =
        {
            "SINGLE PLAYER", "SINGLE PLAYER TIME TRIAL", "2 PLAYERS (LOCAL)", "MULTIPLAYER (ONLINE/NETWORK)"
        };
        static readonly int[] LapChoices = { 1, 3, 5 };
        static int lapChoice = 1;
        float barTarget;

        // Hover only counts once the mouse has actually moved, so a still
        // pointer does not steal the highlight from the keys and pads.
        Vector2 lastMouse;
        bool mouseSeen, mouseMoved;

        RaceManager race;
        ChaseCamera chase;
        DroneCamera drone;
        Transform cam;
        Vector3 orbitCenter;
        float orbitAngle;
        RaceSnapshot saved;             // progress on the track being browsed, if any
        RaceSnapshot pendingResume;     // carried across a Continue's restart
        bool arrived;
        float fade = 1f;                 // 1 = fully blacked out
        float lockedAt = -10f;           // a locked track was chosen; shake and say why
        float noPadAt = -10f;            // split screen needs a second pad
        bool starting;
        bool netStart;                   // online join: begin the moment the rig is built
        bool builtTimeTrial, builtSplit; // how the track in the world was built
        Chassis builtChassis;
        TrackDef def;
        int browse;     // index into Tracks.All, chosen before any race starts
        TrackDef switchTo;
        float switchTimer;
        float backdrop;                  // 0 = the front page, 1 = a drawn track card
        Color tint;
        float startTimer;
        float nextFlicker = 2f, flickerEnd;
        int flickerLetter = -1;
        float introTime = -1f;
        readonly float[] ignite = new float[8];

        // The intro plays once a session.
        static bool introPlayed;

        // Phase 1 (rest frame freeze). Virtual time stops until frames look
        // smooth again, so the lighting arrives finished rather than animating
        // in from a slideshow.
        int introSmooth;
        const int IntroSmoothFrames = 3;
        float introWaited;
        const float IntroMaxWait = 2f;

        // The build-up, then the menu lifts into view.
        const float IntroReveal = 3.2f;
        const float IntroRevealTime = 1.5f;
        const float IntroDropOut = 2.15f;
        float rainStart;

        GUIStyle title, subtitle, item, small;
        TrackGallery gallery;
        DriverRoster roster;
        GarageScreen garage;
        ReplayBrowser replays;
        OnlineScreen online;

        const float TileWidth = 188f, TileHeight = 56f, TileGap = 8f, RowGap = 8f;

        float column0 = 300f;
        float detailsHeight = 880f;              // the group's height, for background auto-scaling
        GUIStyle blurb;

        // The sign's two colours, from the theme.
        static Color Cyan => NeonTheme.Primary;
        static Color Magenta => NeonTheme.Accent;

        /// <summary>True while the menu itself takes input: past the intro, not
        /// starting a race, not hidden and not under a panel.</summary>
        public static bool Ready { get; private set; }

        void OnDisable()
        {
            MenuRain.On = false;
            Ready = false;
        }

        /// <summary>
        /// True only while the race sits in its title phase.
        /// </summary>
        public bool Active => race != null && race.Phase == RacePhase.Title;

        public void Init(RaceManager race, ChaseCamera chase, Transform cam, TrackDef def)
        {
            this.race = race;
            this.chase = chase;
            drone = chase.GetComponent<DroneCamera>();
            this.cam = cam;
            this.def = def;
            // Browsed indexes Tracks.All with this, so def is expected to be one of Tracks.All.
            browse = System.Array.IndexOf(Tracks.All, def);
            // The title drives the camera until a race starts.
            chase.enabled = false;

            gallery = gameObject.AddComponent<TrackGallery>();
            roster = gameObject.AddComponent<DriverRoster>();
            garage = gameObject.AddComponent<GarageScreen>();
            replays = gameObject.AddComponent<ReplayBrowser>();
            online = gameObject.AddComponent<OnlineScreen>();

            // A pending invitation puts the menu in online mode.
            if (NetSession.WatchForInvites()) RaceManager.Online = true;

            // The melody starts at menu volume.
            AudioMix.Duck = MenuVolume;
            var run = race.Track.FrameAt(-35f);
            // The orbit centres on the track frame at -35, lifted 1.2 along its up.
            orbitCenter = run.Position + run.Up * 1.2f;

            builtTimeTrial = RaceManager.TimeTrial;
            builtSplit = RaceManager.SplitScreen;
            builtChassis = Garage.CurrentChassis;

            // Backing out of a track card returns to that card rather than to
            // the front list, so its picker stays where it was left.
            if (focusItem == null) page = Page.Main;
            BuildItems();
            if (focusItem != null)
            {
                // A focus the rebuilt page does not offer gives -1, which clamps to the first
                // entry.
                selected = Mathf.Max(0, System.Array.IndexOf(items, focusItem.Value));
                focusItem = null;
                arrived = true;
                // Above 1 on purpose: SmoothStep clamps it, so the card holds at full strength for
                // 0.3 / 1.2 = 0.25 s before fading, and reaches nothing after about 1.08 s.
                fade = 1.3f;          // no blackout: the card keeps drawing
                tint = NeonTheme.PrimaryFor(def.Theme);
            }
            else if (!introPlayed && !arrived && !QuickRestart && !MenuHidden && ReplayLibrary.Pending == null
                && (IntroShots.Running
                    || !System.Array.Exists(DevArgs.All, a => a.StartsWith("-neon"))))
            {
                introTime = 0f;
                fade = 0f;
                for (int i = 0; i < ignite.Length; i++) ignite[i] = Random.Range(0.1f, 1.6f);
                // One letter is forced to strike at 0.05 s, so the sign never opens on a blank
                // wall; every other letter lands between 0.1 and 1.6 s.
                ignite[Random.Range(0, ignite.Length)] = 0.05f;
                // The ageing word's first flicker waits until 2 s after the menu starts to lift.
                nextFlicker = Time.unscaledTime + IntroReveal + 2f;
                // Always 0.05, since one entry is forced to that and the rest start at 0.1: the
                // rain begins with the first letter.
                rainStart = Mathf.Min(ignite);
            }
            MenuRain.Seed(NeonTheme.PrimaryFor(def.Theme));
            // Set on every Init, including quick restarts and returns from a card, so the intro
            // can only ever run on the first menu of a session.
            introPlayed = true;
            orbitAngle = 200f;
            // Zero dt places the camera for this frame without moving it on.
            PlaceCamera(0f);
            // Idle time counts from the menu opening.
            lastActivity = Time.unscaledTime;

            // A planned network race starts at once and skips the replay and online-screen checks
            // below.
            if (NetRace.Planned) { QuickRestart = false; netStart = true; StartRace(instant: true); return; }
            else if (QuickRestart)
            {
                QuickRestart = false;
                // Split screen wants both pads; without the second the menu
                // stays up and says so.
                if (race.Player2 != null && !PlayerCraftInput.SecondPadReady)
                {
                    noPadAt = Time.unscaledTime;
                    PlayerCraftInput.ForgetSeats();
                }
                else StartRace(instant: true, flyover: true);
            }
            else PlayerCraftInput.ForgetSeats();   // fresh from the desktop, so Settings reads true

            // A watched playback owns the window, not the menu agreeing to it.
            if (ReplayLibrary.Pending != null) { enabled = false; return; }
            if (RaceManager.Online) online.OpenIfWanted();
        }

        /// <summary>
        /// The world keeps the mode and chassis it was built with; a change since then blocks
        /// Continue and forces a reload before a race.
        /// </summary>
        bool WorldMismatch => builtTimeTrial != RaceManager.TimeTrial
            || builtSplit != RaceManager.SplitScreen || builtChassis != Garage.CurrentChassis;

        void BuildItems()
        {
            // The highlighted entry is captured before the list changes; the length check covers
            // an index left over from a longer list.
            Item? kept = items != null && selected < items.Length ? (Item?)items[selected] : null;

            // Saved races are single player only: time trial, split screen and
            // online always start clean.
            saved = !RaceManager.TimeTrial && !RaceManager.SplitScreen && !RaceManager.Online
                && Progression.IsUnlocked(def) && !WorldMismatch
                ? SaveGame.Peek(def) : null;

            // The track page holds the grid and Start; the main page the rest.
            var all = new List<Item>();
            if (page == Page.Track) { all.Add(Item.Track); all.Add(Item.Start); }
            else
            {
                // Continue leads once there is somewhere to go back to.
                if (saved != null) all.Add(Item.Continue);
                all.Add(Item.Play);
                all.Add(Item.Garage);
                all.Add(Item.Drivers);
                all.Add(Item.Compare);
                all.Add(Item.Replays);
                all.Add(Item.Settings);
                all.Add(Item.Quit);
            }
            items = all.ToArray();

            // Rebuilding is about what the page offers, not a fresh menu, so
            // whatever was highlighted stays highlighted.
            selected = kept is Item kept2 && all.Contains(kept2) ? all.IndexOf(kept2) : 0;
        }

        void SetMode(int mode)
        {
            // The three flags stay mutually exclusive, and mode 0 clears all of them.
            RaceManager.TimeTrial = mode == 1;
            RaceManager.SplitScreen = mode == 2;
            RaceManager.Online = mode == 3;
            // Any mode but online drops the network session; Current may be null, hence ?..
            if (!RaceManager.Online) NetSession.Current?.Leave();
        }

        /// <summary>
        /// Checked in this order, so if several flags were set, time trial would win.
        /// </summary>
        int ModeIndex => RaceManager.TimeTrial ? 1 : RaceManager.SplitScreen ? 2 : RaceManager.Online ? 3 : 0;

        void ShowPage(Page p, Item? on = null)
        {
            // A new page restarts the slide-in, and the bar snaps to its first row rather than
            // sliding over from the old page.
            if (p != page) { pageIn = 0f; barY = -1f; }
            page = p;
            // The mode cursor opens on the mode already in force.
            if (p == Page.Mode) modeCursor = ModeIndex;
            BuildItems();
            if (on != null) selected = Mathf.Max(0, System.Array.IndexOf(items, on.Value));
        }

        void ChooseMode(int mode)
        {
            SetMode(mode);
            MenuSounds.Play(MenuSound.Confirm);
            // Multiplayer's own screen handles everything from here on.
            if (RaceManager.Online) { online.Open(); return; }
            ShowPage(Page.Track, Item.Track);
        }

        void Back()
        {
            // On the front page Back does nothing and plays no sound.
            if (page == Page.Main) return;
            MenuSounds.Play(MenuSound.Back);
            if (page == Page.Track) { ShowPage(Page.Mode); return; }
            ShowPage(Page.Main, Item.Play);
        }

        /// <summary>Test-only: picks a mode directly, as the player would from the menu.</summary>
        public void TestMode(int mode) { ShowPage(Page.Mode); ChooseMode(mode); }

        /// <summary>Test-only: steps through pages without playing the sounds.</summary>
        public void TestPage(int p) => ShowPage((Page)p);

        /// <summary>Test-only: lands the highlight on Start Race, without sounds.</summary>
        public void TestFocusStart() => selected = Mathf.Max(0, System.Array.IndexOf(items, Item.Start));

        /// <summary>Test-only: starts the race exactly as selecting Start Race does.</summary>
        public void TestStart() => Activate(Item.Start);

        /// <summary>Continues the saved race on the title's current track. Returns
        /// false when there is nothing to continue or something else has claimed
        /// the run already.</summary>
        public bool ContinueSavedRace()
        {
            if (saved == null || starting || !Active || switchTo != null
                || !Progression.IsUnlocked(def)) return false;

            pendingResume = saved;
            StartRace();
            return true;
        }

        public void StartRace(bool instant = false, bool flyover = false)
        {
            // && binds tighter than ||, so a locked track blocks the start only when this is not
            // an online start; a planned network race goes ahead whatever the local unlock state.
            if (starting || !Active || switchTo != null
                || !Progression.IsUnlocked(def) && !netStart) return;

            // A field carried over from a save: reload without it before starting.
            if (pendingResume == null && RaceWorld.FieldFromSave)
            {
                RaceWorld.IgnoreSavedField = true;
                QuickRestart = true;
                RaceManager.ReturnToTitle();
                return;
            }

            starting = true;
            // The grid sweep plays unless a dev argument is given, bar the
            // harnesses that film it.
            sweepFirst = (!instant || flyover) && pendingResume == null && drone != null && race.Player2 == null
                && (DroneTest.Running || TitleShots.Running || BrowseTest.Running || ResultsTest.Running
                    || !System.Array.Exists(DevArgs.All, a => a.StartsWith("-neon")));
            AudioMix.Idle = 1f;   // wake it first so the fade-out has something to touch
            // An instant start begins at ShotDip, so the fade-to-black step is skipped and the
            // next Update goes straight to beginning the race.
            startTimer = instant ? ShotDip : 0f;
            if (instant) fade = 1f;   // already black, so there is nothing to do
        }

        void PlaceCamera(float dt)
        {
            // The garage: a low shot swinging around the parked car, as the
            // showroom wheel does, rather than this arrival orbit. Slow enough
            // that the car's own backdrop still reads.
            if (GarageScreen.IsOpen)
            {
                // RunShot is used here as numbers: 10 degrees a second, and a camera 10 units
                // behind the car and 4 above the focus.
                garageAngle += dt * RunShot;
                var carT = race.Player.Craft.transform;
                var focus = carT.position + Vector3.up * 0.6f;
                var at = focus + Quaternion.AngleAxis(garageAngle, Vector3.up) * (-carT.forward * RunShot) + Vector3.up * 4f;
                var aim = (focus - at).normalized;
                var side = Vector3.Cross(Vector3.up, aim).normalized;
                // Push the shot right so the car sits in the left of frame,
                // beside the menu strip rather than behind it.
                cam.SetPositionAndRotation(at, Quaternion.LookRotation(focus - side * 3.4f - at, Vector3.up));
                dip = 0f;
                return;
            }
            // Reset while the garage is shut, so each visit opens from the same angle.
            garageAngle = 100f;
            shotTime += dt;
            float shot = onRun ? RunShot : OrbitShot;
            if (shotTime >= shot)
            {
                // Between the shots, never inside one: the camera should not jump.
                shotTime = 0f;
                onRun = !onRun;
                // Each run films a different stretch of the track.
                if (onRun)
                {
                    runFrom = DroneCamera.RunStart(race.Track, RunShot);
                    runSide = -runSide;
                    runReach = 1f;            // ease the swing in
                    runLow = DroneCamera.Enclosed(race.Track, runFrom) ? 1f : 0f;
                }
                // Re-read after the swap so the dip below is timed against the new shot's length.
                shot = onRun ? RunShot : OrbitShot;
            }
            // Darken through the brief wind-up to the cut, stay black across
            // it, and lift as the new shot settles: one slow fade feels broken.
            dip = 1f - Mathf.Clamp01(Mathf.Min(shotTime, shot - shotTime) / ShotDip);
            if (onRun)
            {
                // The run travels 32 units along the track per second of shot time, starting from
                // runFrom.
                DroneCamera.RunPose(race.Track, runFrom + shotTime * 32f, runSide, ref runReach, ref runLow,
                    dt, out var pos, out var rot);
                cam.SetPositionAndRotation(pos, rot);
            }
            else
            {
                orbitAngle += dt * 7f;
                float a = orbitAngle * Mathf.Deg2Rad;
                // The orbit breathes between radius 16 and 24 and height 3 to 6 above the centre.
                float radius = 20f + Mathf.Sin(Time.time * 0.13f) * 4f;
                var pos = orbitCenter + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius
                    + Vector3.up * (4.5f + Mathf.Sin(Time.time * 0.2f) * 1.5f);
                cam.position = pos;
                cam.rotation = Quaternion.LookRotation(orbitCenter + Vector3.up * 1.5f - pos, Vector3.up);
            }
        }

        void Update()
        {
            // Cleared first so every early return below leaves it false; it is only set true after
            // the intro has finished.
            Ready = false;
            if (race == null) return;
            // The rain runs while the menu shows, and stops once the start
            // fade has gone black.
            MenuRain.On = Active && !MenuHidden && (!starting || startTimer < ShotDip);
            // Animation steps are capped at 1/30 s so a hitch moves things at most 33 ms; udt
            // stays uncapped for the page slide and bar, which only settle toward a target.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
            float udt = Time.unscaledDeltaTime;
            // Fills from 0 to 1 in 0.22 s of real time.
            pageIn = Mathf.MoveTowards(pageIn, 1f, udt / 0.22f);
            // An exponential ease, so the bar covers the same share of the gap per second at any
            // frame rate; -1 means there is no bar position yet.
            if (barY >= 0f) barY = Mathf.Lerp(barY, barTarget, 1f - Mathf.Exp(-udt * 20f));

            if (switchTo != null)
            {
                switchTimer += dt;
                // The reload waits a tenth of a second of capped time after the choice.
                if (switchTimer >= 0.1f)
                {
                    // Reload the world on the browsed track, landing back on the grid.
                    Tracks.Selected = switchTo;
                    // ??= keeps a focus Browse has already set, and only falls back to the grid
                    // otherwise.
                    focusItem ??= Item.Track;
                    RaceManager.ReturnToTitle();
                }
                return;
            }

            if (starting)
            {
                startTimer += dt;
                // Darkens to black over ShotDip, 0.35 s, while the menu still draws on top.
                if (startTimer < ShotDip) fade = startTimer / ShotDip;
                else if (race.Phase == RacePhase.Title && netStart)
                {
                    // No share flyover online: the drone is still back at the car,
                    // and the camera has to be watching the race when the lights
                    // go, not panning into it.
                    if (!chase.enabled) { chase.enabled = true; chase.Snap(); race.Net?.Arrived(); }
                }
                else if (race.Phase == RacePhase.Title && !sweeping)
                {
                    if (pendingResume != null)
                    {
                        // Straight onto the grid, with everyone where they were.
                        race.Resume(pendingResume);
                        SaveGame.Delete(def);
                    }
                    else if (sweepFirst)
                    {
                        // The drone sweeps the grid first. The chase cam takes
                        // over once it is done, and the countdown waits for that.
                        sweeping = true;
                        // Copied to a local so the countdown uses the laps chosen now, even if
                        // lapChoice changes before the drone's callback runs.
                        int laps = LapChoices[lapChoice];
                        drone.Sweep(() => race.BeginCountdown(laps));
                    }
                    else race.BeginCountdown(LapChoices[lapChoice]);
                    if (!sweeping)
                    {
                        chase.enabled = true;
                        chase.Snap();
                    }
                }
                if (startTimer >= ShotDip)
                    fade = Mathf.Clamp01(1f - (startTimer - ShotDip) / 0.5f);

                // The music rises from the menu's level to full as the race
                // starts, rather than cutting in under the engine.
                AudioMix.Duck = Mathf.Lerp(MenuVolume, 1f, Mathf.Clamp01(startTimer / 0.85f));
                if (startTimer > 0.9f)
                {
                    AudioMix.Duck = 1f;
                    // Disabling stops both Update and OnGUI; OnDisable then turns the rain off and
                    // clears Ready.
                    enabled = false;
                }
                return;
            }

            UpdateIdle(dt);

            fade = Mathf.MoveTowards(fade, 0f, dt * 1.2f);
            if (fade <= 0f) arrived = false;   // back in hand: the menu is in charge again

            PlaceCamera(dt);
            // The build-up before the menu appears; any key lifts it early.
            if (InIntro)
            {
                float u = Time.unscaledDeltaTime;
                // Only a press during the build-up counts; once the lift has started, keys are
                // left for the menu to read.
                bool skip = introTime < IntroReveal && AnyPress();
                if (introSmooth < IntroSmoothFrames)
                {
                    introWaited += u;
                    // Streaming, rebuild, or capture tooling can all spike or stall
                    // the frame clock after the loading pass: recount the smooth
                    // frames rather than handing over a lighting run caught
                    // mid-glitch. Virtual time holds until then, so the lighting
                    // rolls out finished. The ceiling stops a machine that never
                    // settles from waiting forever.
                    introSmooth = skip || introWaited >= IntroMaxWait
                        ? IntroSmoothFrames
                        : u < 0.1f ? introSmooth + 1 : 0;
                }
                else
                {
                    // Virtual time only starts once three smooth frames have passed; a frame
                    // longer than 0.1 s still advances it by only 0.1 s.
                    introTime += Mathf.Min(u, 0.1f);   // capped so a pause cannot lurch
                }
                // Any key pops the menu in at once rather than waiting the beat out.
                if (skip) introTime = IntroReveal;
                return;
            }

            UpdateBackdrop(dt);
            // Ready is only set past the intro, so the menu takes no input during the build-up.
            Ready = Active && !starting && !MenuHidden && !PanelOpen;

            HandleInput();
        }

        /// <summary>True when anything at all is pressed or moved this frame.</summary>
        static bool AnyInput()
        {
            if (Keyboard.current?.anyKey.isPressed == true) return true;
            var m = Mouse.current;
            if (m != null && (m.delta.ReadValue().sqrMagnitude > 0f
                || m.scroll.ReadValue().sqrMagnitude > 0f
                || m.leftButton.isPressed || m.rightButton.isPressed)) return true;
            if (InputPrompts.PadPressed) return true;
            var g = Gamepad.current;
            // 0.04 on the squared length is a stick moved past 0.2.
            return g != null && (g.leftStick.ReadValue().sqrMagnitude > 0.04f
                || g.rightStick.ReadValue().sqrMagnitude > 0.04f);
        }

        void UpdateIdle(float dt)
        {
            if (AnyInput()) lastActivity = Time.unscaledTime;

            bool idle = Time.unscaledTime - lastActivity >= IdleSeconds;
            float target = idle ? IdleLevel : 1f;
            // Returns early once the level has settled, so the log lines below fire only when the
            // level leaves one of its end points.
            if (Mathf.Approximately(AudioMix.Idle, target)) return;

            if (idle && AudioMix.Idle >= 1f) Debug.Log("[ZalveZo] Menu idle: dimming the sound");
            if (!idle && AudioMix.Idle <= IdleLevel) Debug.Log("[ZalveZo] Menu active again: sound back up");

            // Easing down is the long wait afterwards; easing back up is quick,
            // because the player has pressed something and wants it at once.
            AudioMix.Idle = Mathf.MoveTowards(AudioMix.Idle, target, dt * (idle ? 0.25f : 2f));
        }

        /// <summary>Two minutes by default; a harness can pass -neonIdleSeconds
        /// so the step-down and the waking-back-up can be recorded quickly.</summary>
        static float ReadIdleSeconds()
        {
            var a = DevArgs.All;
            // Stops one short of the end so the value after the flag always exists.
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == "-neonIdleSeconds"
                    && float.TryParse(a[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float s))
                    return Mathf.Max(1f, s);
            return 120f;
        }

        static bool AnyPress()
        {
            if (Keyboard.current?.anyKey.wasPressedThisFrame ?? false) return true;
            if (Mouse.current?.leftButton.wasPressedThisFrame ?? false) return true;
            return InputPrompts.PadPressed;
        }

        void HandleInput()
        {
            if (SettingsMenu.IsOpen || PanelOpen || CrashPrompt.IsOpen) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;

            // Fixed keys alongside the arrows: remapping the race must not be
            // able to lock someone out of the menu that fixes it.
            bool up = kb?.upArrowKey.wasPressedThisFrame == true || kb?.wKey.wasPressedThisFrame == true || InputPrompts.Up(pad);
            bool down = kb?.downArrowKey.wasPressedThisFrame == true || kb?.sKey.wasPressedThisFrame == true || InputPrompts.Down(pad);
            bool left = kb?.leftArrowKey.wasPressedThisFrame == true || kb?.aKey.wasPressedThisFrame == true || InputPrompts.Left(pad);
            bool right = kb?.rightArrowKey.wasPressedThisFrame == true || kb?.dKey.wasPressedThisFrame == true || InputPrompts.Right(pad);
            bool confirm = kb?.enterKey.wasPressedThisFrame == true || kb?.spaceKey.wasPressedThisFrame == true
                || pad?.buttonSouth.wasPressedThisFrame == true || pad?.startButton.wasPressedThisFrame == true;
            bool back = kb?.escapeKey.wasPressedThisFrame == true || kb?.backspaceKey.wasPressedThisFrame == true
                || pad?.buttonEast.wasPressedThisFrame == true;

            if (back) { Back(); return; }

            // The mode page is a plain list: arrows pick, OK goes on.
            if (page == Page.Mode)
            {
                if (up || down)
                {
                    // Adding Length − 1 instead of subtracting 1 keeps the modulo non-negative: up
                    // from 0 lands on 3.
                    modeCursor = (modeCursor + (down ? 1 : Modes.Length - 1)) % Modes.Length;
                    MenuSounds.Play(MenuSound.Move);
                }
                if (confirm) ChooseMode(modeCursor);
                return;
            }

            // On the track grid, left and right step between tracks and up and
            // down between rows; Enter drops from the grid onto Start.
            if (items[selected] == Item.Track)
            {
                int series = System.Array.IndexOf(Tracks.Sets, Browsed.Set);
                if (left || right) { BrowseTrack(left ? -1 : 1); return; }
                // Rows do not wrap: at the top or bottom row, up or down falls through and moves
                // the menu highlight off the grid.
                if ((up && series > 0) || (down && series < Tracks.Sets.Length - 1))
                { BrowseRow(up ? -1 : 1); return; }
                // Enter on the grid is turned into a step down onto Start, so it never starts a
                // race from the grid itself.
                if (confirm) { down = true; confirm = false; }
            }

            if (up) selected = (selected + items.Length - 1) % items.Length;
            if (down) selected = (selected + 1) % items.Length;
            if (up || down) MenuSounds.Play(MenuSound.Move);

            // On Start Race, left and right cycle the lap count.
            if (items[selected] == Item.Start && Browsed.Loop && (left || right))
            {
                // Loop tracks only; the same Length − 1 trick steps back from 1 lap to 5.
                lapChoice = (lapChoice + (left ? LapChoices.Length - 1 : 1)) % LapChoices.Length;
                MenuSounds.Play(MenuSound.Change);
                return;
            }

            if (confirm) Activate(items[selected]);
        }

        /// <summary>The track highlighted for racing but not yet launched, so the
        /// menu paints this behind itself rather than waiting for selection.</summary>
        TrackDef Browsed => Tracks.All[browse];
        public TrackDef BrowsedTrack => Browsed;

        void BrowseTrack(int step)
        {
            var line = Tracks.InSet(Browsed.Set);
            int at = System.Array.IndexOf(line, Browsed);
            // Left and right wrap within the row.
            Browse(line[(at + step + line.Length) % line.Length], Item.Track);
            MenuSounds.Play(MenuSound.Change);
        }

        /// <summary>Up and down move between whole rows, as the rows read on screen
        /// where the category order's neighbour almost never sits beneath it.</summary>
        void BrowseRow(int step)
        {
            int at = System.Array.IndexOf(Tracks.Sets, Browsed.Set);
            var line = Tracks.InSet(Tracks.Sets[(at + step + Tracks.Sets.Length) % Tracks.Sets.Length]);

            // Same place in the next row, or its last when it has fewer.
            int rungs = System.Array.IndexOf(Tracks.InSet(Browsed.Set), Browsed);
            // Keeps the column when it can: from the fifth tile of one row into a row of three
            // lands on the third.
            Browse(line[Mathf.Min(rungs, line.Length - 1)], Item.Track);
            MenuSounds.Play(MenuSound.Tab);
        }

        /// <summary>Steps between whole championships, landing on each one's first
        /// track.</summary>
        void BrowseSeries(int step)
        {
            int at = System.Array.IndexOf(Tracks.Sets, Browsed.Set);
            // Takes element 0, so every set is expected to hold at least one track.
            Browse(Tracks.InSet(Tracks.Sets[(at + step + Tracks.Sets.Length) % Tracks.Sets.Length])[0], Item.Track);
            MenuSounds.Play(MenuSound.Tab);
        }

        void Browse(TrackDef t, Item from)
        {
            // Not committed until a race begins.
            browse = System.Array.IndexOf(Tracks.All, t);
            focusItem = from;
        }

        /// <summary>Test-only: same as pressing left or right on the track grid,
        /// without needing a window and a keyboard to prove it.</summary>
        public void TestBrowse(int step) => BrowseTrack(step);
        public TrackDef TestBrowsed => Browsed;

        /// <summary>Test-only: steps between championships.</summary>
        public void TestSeries(int step) => BrowseSeries(step);

        /// <summary>Test-only: opens the track gallery as the menu would.</summary>
        public void TestCompare() => Activate(Item.Compare);

        /// <summary>Test-only: puts the menu's camera straight into a run-along shot.</summary>
        public void TestDroneRun() { onRun = false; shotTime = OrbitShot; }

        void Activate(Item i)
        {
            // Online, Start Race hands over to the online screen rather than starting anything
            // here.
            if (i == Item.Start && RaceManager.Online) { MenuSounds.Play(MenuSound.Confirm); online.Open(); return; }

            bool locked = !Progression.IsUnlocked(Browsed);
            // Split screen needs both pads; without them the offer is
            // declined rather than leaving the player to start alone.
            bool noPad = RaceManager.SplitScreen && !PlayerCraftInput.SecondPadReady;
            MenuSounds.Play(i switch
            {
                Item.Continue => MenuSound.Start,
                Item.Start => locked && StoreLicence.Offered && Progression.NeedsFullGame(Browsed)
                    ? MenuSound.Confirm : locked || noPad ? MenuSound.Denied : MenuSound.Confirm,
                Item.Quit => MenuSound.Back,
                _ => MenuSound.Confirm
            });
            switch (i)
            {
                case Item.Continue: ContinueSavedRace(); break;
                case Item.Play:     ShowPage(Page.Mode); break;
                case Item.Start:
                    if (locked) { lockedAt = Time.unscaledTime; if (Progression.NeedsFullGame(Browsed)) StoreLicence.Buy(); }
                    else if (noPad) noPadAt = Time.unscaledTime;
                    else if (Browsed != def || WorldMismatch)
                    {
                        // Another track, or a world built for another mode, needs
                        // a reload first; the menu comes back and starts the race.
                        QuickRestart = true;
                        switchTo = Browsed;
                        switchTimer = 0f;
                    }
                    else StartRace();
                    break;
                case Item.Compare:
                    gallery.Open(browse, picked =>
                    {
                        browse = System.Array.IndexOf(Tracks.All, picked);
                        // Picking a track from the gallery drops out of online
                        // mode into a single-player race.
                        if (RaceManager.Online) SetMode(0);
                        ShowPage(Page.Track, Item.Track);
                    });
                    break;
                case Item.Drivers: roster.Open(); break;
                case Item.Garage: garage.Open(race.Player.Craft); break;
                case Item.Replays: replays.Open(); break;
                case Item.Settings: SettingsMenu.Open(0); break;
                case Item.Quit: Application.Quit(); break;
            }
        }

        void UpdateBackdrop(float dt)
        {
            // Gallery and roster draw their own full-screen backgrounds, which
            // is what supersedes this one - it stops drawing purely to give way.
            bool on = page == Page.Track && !PanelOpen;
            // Fades in or out over 0.4 s.
            backdrop = Mathf.MoveTowards(backdrop, on ? 1f : 0f, dt * 2.5f);

            // The palette eases toward whatever is highlighted rather than
            // snapping, so moving between two tracks reads as one change.
            var target = NeonTheme.PrimaryFor(Browsed.Theme);
            // With the backdrop fully gone the tint snaps, so the next fade-in starts in the right
            // colour instead of easing from a stale one.
            tint = backdrop <= 0f ? target : Color.Lerp(tint, target, 1f - Mathf.Exp(-dt * 4f));
        }

        /// <summary>Big, dark, and behind everything else: a track card is not a
        /// panel competing with the menu for space, it is the menu's background.</summary>
        void DrawBackdrop(float w, float alpha)
        {
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            const float top = 650f;                 // where the horizon sits

            // Sky built of stacked slabs, darkest at the top.
            var space = new Color(0.008f, 0.004f, 0.02f);
            var warm = tint;
            for (int i = 0; i < 36; i++)
            {
                float t = i / 35f;
                // Cubed, so the sky stays near black until the lowest slabs; each slab is 1 px
                // taller than its step to hide seams.
                float c = t * t * t;
                var col = Color.Lerp(space, warm * 0.28f, c);
                col.a = 1f;
                NeonGui.Box(new Rect(0f, (top) * i / 36f, w, top / 36f + 1f), col);
            }

            NeonGui.Box(new Rect(0f, top, w, 1080f - top), space);

            // A glow above the horizon, in the track's own colour.
            for (int i = 0; i < 10; i++)
                NeonGui.Box(new Rect(0f, top - 2f - i * 6f, w, 6f), new Color(warm.r, warm.g, warm.b, 0.07f * (1f - i / RunShot)));
            NeonGui.Box(new Rect(0f, top - 1f, w, 2f), new Color(warm.r, warm.g, warm.b, 0.9f));

            // Receding road: lines crowd toward the horizon rather than sitting
            // evenly, which is what reads as depth here.
            float drift = Mathf.Repeat(Time.unscaledTime * 0.45f, 1f);
            for (int i = 0; i < 16; i++)
            {
                float d = 3.6f * Mathf.Pow(1.32f, i + 1f - drift);
                float y = top + 1550f / d;
                if (y > 1080f) continue;
                // 0 at the horizon and 1 at 430 px below it, thickening and brightening the nearer
                // lines.
                float near = Mathf.Clamp01((y - top) / 430f);
                NeonGui.Box(new Rect(0f, y, w, 1f + near * 2.5f), new Color(warm.r, warm.g, warm.b, 0.15f + 0.6f * near));
            }
            // Converging side lines, rotated about the vanishing point.
            var matrix = GUI.matrix;
            var vanish = new Vector2(w * 0.5f, top);
            for (int e = -14; e <= 14; e++)
            {
                // 29 lines spread 170 px apart along the bottom edge.
                var end = new Vector2(w * 0.5f + e * 170f, 1080f);
                var d = end - vanish;
                // RotateAroundPivot multiplies into GUI.matrix, so the matrix is put back after
                // every line; without that each side line would be rotated by all the angles
                // before it.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, vanish);
                NeonGui.Box(new Rect(vanish.x, vanish.y - 0.75f, d.magnitude, 1.5f + Mathf.Abs(e) * 0.08f),
                    new Color(warm.r, warm.g, warm.b, 0.55f));
                GUI.matrix = matrix;
            }

            GUI.color = prev;
        }

        /// <summary>The chosen track's name, place, map, description and figures,
        /// drawn at the right of the strip so only the gallery paints over it.</summary>
        void DrawDetails(float w, float left)
        {
            var t = Browsed;
            var theme = NeonTheme.PrimaryFor(t.Theme);
            var accent = NeonTheme.AccentFor(t.Theme);
            bool locked = !Progression.IsUnlocked(t);

            // At the right of the screen, but never over the grid.
            float x = Mathf.Max(left, w - 680f);
            float width = w - 60f - x;
            if (width < 360f) return;   // too narrow to be worth the overlap

            if (blurb == null) blurb = new GUIStyle { fontSize = 21, wordWrap = true };
            var box = new Rect(x, 120f, width, detailsHeight);
            NeonGui.Box(box, new Color(0.01f, 0.005f, 0.03f, 0.78f));
            NeonGui.Box(new Rect(box.x, box.y, box.width, 3f), accent);
            NeonGui.Box(new Rect(box.x, box.yMax - 3f, box.width, 3f), new Color(theme.r, theme.g, theme.b, 0.6f));

            float px = box.x + 30f, pw = box.width - 60f;
            float y = box.y + 22f;

            var group = Tracks.InSet(t.Set);
            NeonGui.Text(new Rect(px, y, pw, 24f),
                $"{Tracks.SetName(t.Set)}   ·   TRACK {System.Array.IndexOf(group, t) + 1} OF {group.Length}",
                NeonGui.Derive(small, 18), new Color(Dim.r, Dim.g, Dim.b, 0.7f));
            y += 28f;

            // Shrink rather than wrap, so even the longest title stays one line beside the map.
            var name = NeonGui.Derive(item, 46);
            while (name.fontSize > 26 && name.CalcSize(new GUIContent(t.Name)).x > pw) name = NeonGui.Derive(item, name.fontSize - 2);
            NeonGui.Glow(new Rect(px, y, pw, 58f), t.Name, name,
                locked ? new Color(theme.r * 0.75f, theme.g * 0.75f, theme.b * 0.75f) : theme);
            y += 58f;

            NeonGui.Text(new Rect(px, y, pw, 28f), t.Location, NeonGui.Derive(small, 21), Dim);
            y += 40f;

            // The layout, big enough to follow the course by.
            const float mapZone = 260f;
            var mapR = new Rect(px, y, pw, Mathf.Min(mapZone, pw * 0.5f));
            NeonGui.Box(mapR, new Color(0, 0, 0, 0.35f));
            var prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * (locked ? 0.55f : 1f));
            GUI.DrawTexture(mapR, TrackGallery.Map(t), ScaleMode.ScaleToFit, true);
            GUI.color = prev;
            y += mapR.height + 18f;

            float blurbH = blurb.CalcHeight(new GUIContent(t.Blurb), pw);
            NeonGui.Text(new Rect(px, y, pw, blurbH), t.Blurb, blurb, new Color(0.92f, 0.94f, 1f, 0.95f));
            y += blurbH + 22f;

            // Figures read best in two columns, which leaves the box roughly square.
            float record = Progress.Record(t);
            var rows = new[,]
            {
                { "FORMAT", TrackGallery.Format(t) },
                { "LENGTH", NeonGui.FormatDistance(TrackGallery.Length(t)) + (t.Loop ? " A LAP" : "") },
                { "FIELD", $"{RaceWorld.FieldSize(t)} RACERS" },
                { "SURFACE", TrackGallery.Surface(t) },
                { "TO QUALIFY", TrackGallery.Qualify(t) },
                { t.Loop ? "★ BEST LAP" : "★ BEST RUN", record > 0f ? NeonGui.FormatTime(record) : "--:--.---" }
            };
            GUIStyle cap = NeonGui.Derive(small, 16), val = new GUIStyle(blurb) { fontSize = 19 };
            float col = (pw - 20f) * 0.5f;
            // Rows are drawn in pairs, so the table must hold an even number of rows.
            for (int r = 0; r < rows.GetLength(0); r += 2)
            {
                float rowH = Mathf.Max(val.CalcHeight(new GUIContent(rows[r, 1]), col),
                    val.CalcHeight(new GUIContent(rows[r + 1, 1]), col));
                for (int c = r; c <= r + 1; c++)
                {
                    float cx = px + (c % 2) * (col + 20f);
                    NeonGui.Text(new Rect(cx, y, col, 20f), rows[c, 0], cap, new Color(Dim.r, Dim.g, Dim.b, 0.65f));
                    bool isRecord = c == rows.GetLength(0) - 1;
                    NeonGui.Text(new Rect(cx, y + 22f, col, rowH), rows[c, 1], val,
                        isRecord && record > 0f ? new Color(1f, 0.82f, 0.3f) : Color.white);
                }
                y += 22f + rowH + 14f;
            }

            // Measured while drawing and used as the box height on the next pass; the first pass
            // uses 880.
            detailsHeight = y + 10f - box.y;
        }

        void EnsureStyles()
        {
            // title stands in for all four styles, since they are built together.
            if (title != null) return;
            title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 120, alignment = TextAnchor.MiddleLeft });
            subtitle = new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleLeft };
            // Display face for the sign and the entries; plain text for the rest.
            item = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 38, alignment = TextAnchor.MiddleLeft });
            small = new GUIStyle { fontSize = 22, alignment = TextAnchor.UpperLeft };
        }

        void OnGUI()
        {
            if (race == null) return;
            // A virtual 1080-high canvas: at 2560 × 1440, s is 1.333 and w is 1920.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = Screen.width / s;

            if (Active && !starting && dip > 0.001f)
                NeonGui.Box(new Rect(0, 0, w, 1080f), new Color(0, 0, 0, Mathf.SmoothStep(0f, 1f, dip)));

            if (!MenuHidden && !PanelOpen)
            {
                // Read as (Active and not starting) or (starting and still fading to black).
                bool showMenu = Active && !starting || starting && startTimer < ShotDip;
                if (showMenu)
                {
                    EnsureStyles();
                    float reveal = InIntro
                        ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((introTime - IntroReveal) / IntroRevealTime))
                        : 1f;
                    if (reveal < 1f) NeonGui.Box(new Rect(0, 0, w, 1080f), new Color(0, 0, 0, 1f - reveal));

                    // Once a track is chosen it gets a full-screen backdrop of its
                    // own, so the list steps back instead of competing with it.
                    if (backdrop > 0.001f && Event.current.type == EventType.Repaint)
                        DrawBackdrop(w, backdrop);

                    // Behind the group rather than under the sign, so the two read
                    // as one framed panel rather than a logo floating in space.
                    float rain = InIntro ? Mathf.Clamp01((introTime - rainStart) / 0.6f) : 1f;
                    // While the arrival card is still up, the rain is drawn by the fade block
                    // below instead, so it is not drawn twice.
                    if (!SettingsMenu.IsOpen && (!arrived || fade <= 0.001f))
                        MenuRain.Draw(w, rain, tint, 0.45f * backdrop);

                    if (switchTo == null) DrawMenu(w, reveal);
                }
            }

            // Eased rather than linear: straight-line fades read as mechanical.
            float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade));
            if (f > 0.001f)
            {
                // After a reload the track card and its rain stand in for the
                // blackout, so the switch keeps its light the whole way through.
                if (arrived && !MenuHidden)
                {
                    if (Event.current.type == EventType.Repaint) DrawBackdrop(w, f);
                    MenuRain.Draw(w, 1f, tint, 0.45f * Mathf.Max(f, backdrop));
                }
                else NeonGui.Box(new Rect(0, 0, w, 1080f), new Color(0, 0, 0, f));
            }
        }

        void DrawSign(float x)
        {
            if (IntroWaiting) return;   // virtual time is frozen; freeze the shimmer too
            float t = Time.unscaledTime;
            if (t >= nextFlicker)
            {
                flickerEnd = t + Random.Range(0.15f, 0.7f);
                // 65% of flickers pick one letter of RAIN; the rest drop the whole word.
                flickerLetter = Random.value < 0.65f ? Random.Range(0, 4) : -1;
                nextFlicker = flickerEnd + Random.Range(2.5f, 7f);
            }

            // Measured with the trailing space, so RAIN starts one space after NEON.
            float neonW = title.CalcSize(new GUIContent("NEON ")).x;
            DrawSignWord(new Rect(x, 140f, 1200f, 190f), "NEON", Cyan, 0, false);
            // RAIN's letters are numbered 4 to 7, so the eight ignite times cover both words.
            DrawSignWord(new Rect(x + neonW, 140f, 1200f, 190f), "RAIN", Magenta, 4, true);
        }

        // The real sign buzzes rather than flickering on and off outright: each
        // letter shimmers on its own noise while coming up to strength, and the
        // ageing word occasionally drops a letter for a beat like a tube
        // failing to start.
        void DrawSignWord(Rect r, string word, Color c, int first, bool ageing)
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < word.Length; i++)
            {
                // Each letter sits at the width of the text before it, so the row matches the
                // whole word as set.
                float lead = title.CalcSize(new GUIContent(word.Substring(0, i))).x;
                var lr = new Rect(r.x + lead, r.y, r.width - lead, r.height);
                if (SignLit(first + i, i, ageing, t)) NeonGui.Glow(lr, word[i].ToString(), title, c);
                else NeonGui.Text(lr, word[i].ToString(), title, NeonGui.Tube(c));   // dark tube glass
            }
        }

        bool SignLit(int letter, int inWord, bool ageing, float t)
        {
            // During the intro each letter strikes at its own moment, flickering
            // while it comes up to strength, and the whole sign drops out for a beat.
            bool alive = Mathf.PerlinNoise(t * 26f, letter * 3.7f) > 0.5f;
            if (InIntro)
            {
                float since = introTime - ignite[letter];
                if (since < 0f) return false;
                if (since < ShotDip) return alive;   // still coming up to strength
                // The whole sign goes dark from 2.15 to 2.30 s of intro time.
                if (introTime >= IntroDropOut && introTime < IntroDropOut + 0.15f) return false;
            }
            // Only the ageing word flickers after the intro; -1 means every one of its letters.
            if (ageing && t < flickerEnd && (flickerLetter < 0 || flickerLetter == inWord)) return alive;
            return true;
        }

        /// <summary>The whole grid's footprint, so the compare line and the mode
        /// note can be sized to sit beneath it.</summary>
        static float GridHeight => Tracks.Sets.Length * (TileHeight + RowGap) - RowGap;
        static float GridWidth
        {
            get
            {
                int widest = 0;
                foreach (var s in Tracks.Sets) widest = Mathf.Max(widest, Tracks.InSet(s).Length);
                // Sized to the longest row: five tiles give 5 × 196 − 8 = 972.
                return widest * (TileWidth + TileGap) - TileGap;
            }
        }

        /// <summary>Start Race, lap count and, in split screen, the pads note,
        /// all one button's own business: together they read as what they are,
        /// one decision, made in one place.</summary>
        float DrawStartButton(int index, bool sel, float column, float y, bool locked, bool fullOnly, float pulse)
        {
            var accent = NeonTheme.PrimaryFor(Browsed.Theme);
            // Loop tracks need the extra 24 px for the lap line.
            float pw = 560f, ph = Browsed.Loop ? 104f : 80f;
            // Centred on the grid beside it rather than the menu column, so the
            // whole picker reads as one block.
            var pr = new Rect(column + (GridWidth - pw) * 0.5f, y, pw, ph);
            bool storeOnOffer = fullOnly && StoreLicence.Offered;
            string verb = storeOnOffer ? (StoreLicence.Buying ? "OPENING THE STORE" : StoreLicence.Unlocking ? "UNLOCKING" : "GET THE FULL GAME") : fullOnly ? "FULL GAME" : locked ? "LOCKED"
                : RaceManager.TimeTrial ? "START TRIAL" : "START RACE";
            var style = NeonGui.Derive(item, 42, TextAnchor.MiddleCenter);
            // With the store on offer there is no lap line, so the label is centred vertically.
            var label = new Rect(pr.x, storeOnOffer ? pr.y + (ph - 58f) * 0.5f : pr.y + 6f, pr.width, 58f);
            var laps = new Rect(pr.x, pr.y + 60f, pr.width, 34f);
            if (!sel && MovedOnto(pr)) { selected = index; sel = true; MenuSounds.Play(MenuSound.Move); }

            // A locked track and a playable one are unambiguous at a glance:
            // no colour, no pulse, a lock in place of the lap choice.
            if (locked && !storeOnOffer)
            {
                NeonGui.Box(pr, new Color(0.02f, 0.01f, 0.05f, 0.8f));
                var faded = new Color(Dim.r, Dim.g, Dim.b, sel ? 0.5f : 0.25f);
                Frame(pr, 2f, faded);
                NeonGui.Text(label, verb, style, new Color(Dim.r, Dim.g, Dim.b, 0.55f));
                DrawPadlock(new Vector2(pr.xMax - 34f, label.center.y), new Color(Dim.r, Dim.g, Dim.b, 0.5f));
            }
            else
            {
                float glow = sel ? pulse : 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f);
                NeonGui.Box(pr, new Color(0.02f, 0.01f, 0.05f, 0.85f));
                NeonGui.Box(pr, new Color(accent.r, accent.g, accent.b, sel ? 0.22f + 0.1f * glow : 0.08f + 0.06f * glow));
                Frame(pr, 3f, new Color(accent.r, accent.g, accent.b, sel ? 0.8f + 0.2f * glow : 0.45f + 0.3f * glow));
                if (sel)
                {
                    // Rings around the button mark it as where the menu's
                    // attention is.
                    for (int ring = 1; ring <= 4; ring++)
                        Frame(new Rect(pr.x - ring * 4, pr.y - ring * 4, pr.width + ring * 8, pr.height + ring * 8),
                            2f, new Color(accent.r, accent.g, accent.b, 0.22f * glow / ring));
                    NeonGui.Glow(new Rect(pr.x - 60f, label.y, 50f, label.height), ">",
                        NeonGui.Derive(item, 30, TextAnchor.MiddleCenter), accent);
                }
                if (sel) NeonGui.Glow(label, verb, style, Color.white);
                else NeonGui.Glow(label, verb, style, accent);
            }

            if (Browsed.Loop && !storeOnOffer)
            {
                int l = LapChoices[lapChoice];
                string n = l == 1 ? "1 LAP" : $"{l} LAPS";
                NeonGui.Text(laps, sel ? $"<   {n}   >" : n, NeonGui.Derive(item, 26, TextAnchor.MiddleCenter),
                    locked ? new Color(Dim.r, Dim.g, Dim.b, 0.45f) : sel ? Color.white : new Color(Dim.r, Dim.g, Dim.b, 0.85f));
            }
            y += ph + 16f;

            if (RaceManager.SplitScreen)
            {
                var (trioText, trioColour) = ModeLine(2);
                // Blinks briefly after an attempt to start without the second pad.
                bool shout = trioColour && Time.unscaledTime - noPadAt < 1.5f;
                float glow = shout ? 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 14f) : 0.9f;
                var warn = trioColour ? NeonTheme.BrandPink : Dim;
                NeonGui.Text(new Rect(column, y, GridWidth, 26f), trioText,
                    NeonGui.Derive(small, 0, TextAnchor.MiddleCenter), new Color(warn.r, warn.g, warn.b, glow));
                y += 30f;
            }

            if (!InIntro && !SettingsMenu.IsOpen && !PanelOpen
                && Event.current.type == EventType.MouseDown && pr.Contains(Event.current.mousePosition))
            {
                selected = index;
                // A click on the lap line cycles the laps; anywhere else on the
                // button starts the race.
                if (Browsed.Loop && !storeOnOffer && laps.Contains(Event.current.mousePosition))
                {
                    lapChoice = (lapChoice + 1) % LapChoices.Length;
                    MenuSounds.Play(MenuSound.Change);
                }
                else Activate(Item.Start);
                // Used, so nothing drawn after the button reacts to the same click.
                Event.current.Use();
            }
            return y;
        }

        static void Frame(Rect r, float t, Color c)
        {
            NeonGui.Box(new Rect(r.x, r.y, r.width, t), c);
            NeonGui.Box(new Rect(r.x, r.yMax - t, r.width, t), c);
            // The side strips are inset by the thickness so translucent corners are not painted
            // twice.
            NeonGui.Box(new Rect(r.x, r.y + t, t, r.height - 2 * t), c);
            NeonGui.Box(new Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), c);
        }

        /// <summary>The championships as a grid, one row per championship, so the
        /// whole programme always fits on one screen rather than only showing the
        /// current row.</summary>
        void DrawTrackGrid(float labelX, float x, float y, bool rowSelected)
        {
            var heading = NeonGui.Derive(subtitle, 20);
            heading.font = NeonGui.Display;
            var caption = NeonGui.Derive(small, 13, TextAnchor.UpperRight);

            for (int r = 0; r < Tracks.Sets.Length; r++)
            {
                var set = Tracks.Sets[r];
                var tilesInSet = Tracks.InSet(set);
                float rowY = y + r * (TileHeight + RowGap);

                var rowTheme = NeonTheme.PrimaryFor(tilesInSet[0].Theme);
                NeonGui.Text(new Rect(labelX, rowY, x - labelX, TileHeight), Tracks.SetName(set), heading,
                    set == Browsed.Set
                        ? new Color(rowTheme.r, rowTheme.g, rowTheme.b, rowSelected ? 1f : 0.8f) : new Color(Dim.r, Dim.g, Dim.b, 0.55f));

                for (int i = 0; i < tilesInSet.Length; i++)
                {
                    var t = tilesInSet[i];
                    var tr = new Rect(x + i * (TileWidth + TileGap), rowY, TileWidth, TileHeight);
                    // Hovering a tile browses it and puts the highlight on the grid.
                    if (t != Browsed && MovedOnto(tr)) { Browse(t, Item.Track); selected = System.Array.IndexOf(items, Item.Track); MenuSounds.Play(MenuSound.Move); }
                    bool locked = !Progression.IsUnlocked(t);
                    bool chosen = t == Browsed;
                    var theme = NeonTheme.PrimaryFor(t.Theme);

                    // All tiles are the menu's panel colour; state reads from
                    // the theme border and the selection ring instead.
                    NeonGui.Box(tr, new Color(0.02f, 0.01f, 0.05f, 0.8f));
                    NeonGui.Box(tr, new Color(theme.r, theme.g, theme.b, chosen ? 0.22f : locked ? 0.03f : 0.09f));
                    NeonGui.Box(new Rect(tr.x, tr.yMax - 3f, tr.width, 3f), new Color(theme.r, theme.g, theme.b, locked ? 0.3f : 0.9f));

                    if (chosen)
                    {
                        var ring = new Color(theme.r, theme.g, theme.b, rowSelected
                            ? 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f) : 0.6f);
                        NeonGui.Box(new Rect(tr.x, tr.y, tr.width, 2f), ring);
                        NeonGui.Box(new Rect(tr.x, tr.yMax - 2f, tr.width, 2f), ring);
                        NeonGui.Box(new Rect(tr.x, tr.y, 2f, tr.height), ring);
                        NeonGui.Box(new Rect(tr.xMax - 2f, tr.y, 2f, tr.height), ring);
                    }

                    var labelR = new Rect(tr.x + 10f, tr.y + 12f, tr.width - (locked ? 38 : 18), tr.height - 15f);
                    var nameStyle = FitName(t.Name, labelR.width);
                    // Unlocked tracks carry their own theme colour; locked ones
                    // are dimmed and carry a padlock.
                    if (!locked)
                    {
                        if (chosen) NeonGui.Glow(labelR, t.Name, nameStyle, theme);
                        else NeonGui.Text(labelR, t.Name, nameStyle,
                            new Color(theme.r, theme.g, theme.b, 0.85f));

                        // In the demo, FREE marks the tracks it can race.
                        if (Edition.IsDemo)
                            NeonGui.Text(new Rect(tr.x, tr.y + 2f, tr.width - 6f, 14f), "FREE",
                                caption, theme);
                    }
                    else
                    {
                        NeonGui.Text(labelR, t.Name, nameStyle, new Color(Dim.r, Dim.g, Dim.b, chosen ? 0.75f : 0.4f));
                        DrawPadlock(new Vector2(tr.xMax - 15f, labelR.center.y), new Color(Dim.r, Dim.g, Dim.b, 0.5f));
                    }

                    // Clicking a tile browses it; a second click on the chosen
                    // one steps onto Start Race, as the keyboard does.
                    if (!InIntro && !SettingsMenu.IsOpen && !PanelOpen && Event.current.type == EventType.MouseDown
                        && tr.Contains(Event.current.mousePosition))
                    {
                        int startIdx = System.Array.IndexOf(items, Item.Track);
                        // A first click browses; a second on the chosen tile steps onto Start; a
                        // click on it while Start is highlighted brings the highlight back to the
                        // grid.
                        if (!chosen) { Browse(t, Item.Track); selected = startIdx; MenuSounds.Play(MenuSound.Change); }
                        else if (selected == startIdx) { selected = System.Array.IndexOf(items, Item.Start); MenuSounds.Play(MenuSound.Move); }
                        else selected = startIdx;
                        Event.current.Use();
                    }
                }
            }
        }

        /// <summary>A tile is 188 pixels wide but some names are not: keeping them
        /// on one line matters more than keeping the type the same size. Stepping
        /// down is enough for the longest names actually in use, so this never
        /// has to fall back to wrapping.</summary>
        GUIStyle FitName(string name, float width)
        {
            // Cached by name, so each name is fitted once.
            if (nameStyles.TryGetValue(name, out var s)) return s;
            int size = 20;
            while (true)
            {
                s = NeonGui.Derive(item, size, TextAnchor.MiddleLeft);
                // Stops at 12 points even if the name still does not fit.
                if (size <= 12 || s.CalcSize(new GUIContent(name)).x <= width) break;
                size--;
            }
            nameStyles[name] = s;
            return s;
        }

        readonly Dictionary<string, GUIStyle> nameStyles = new Dictionary<string, GUIStyle>();

        /// <summary>A small padlock built from boxes: this font has no lock glyph.</summary>
        static void DrawPadlock(Vector2 c, Color col)
        {
            NeonGui.Box(new Rect(c.x - 7f, c.y - 1f, 14f, 10f), col);
            NeonGui.Box(new Rect(c.x - 5f, c.y - 8f, 2f, 7f), col);
            NeonGui.Box(new Rect(c.x + 3f, c.y - 8f, 2f, 7f), col);
            NeonGui.Box(new Rect(c.x - 5f, c.y - 10f, 10f, 2f), col);
        }

        /// <summary>The highlight bar slides between entries rather than snapping,
        /// so moving the selection reads as one thing happening rather than two.</summary>
        void SelectionBar(Rect r, float width, float pulse)
        {
            barTarget = r.y;
            // -1 means no bar yet: the first draw snaps to the row, later ones slide.
            if (barY < 0f) barY = r.y;
            NeonGui.Box(new Rect(r.x - 30, barY + 6, 8, 46f), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
            NeonGui.Box(new Rect(r.x - 30, barY + 4, Mathf.Max(560f, width), 50f),
                new Color(Cyan.r, Cyan.g, Cyan.b, 0.07f));
        }

        /// <summary>Each mode's line beneath its name. The flag is set while split
        /// screen is waiting on a second pad.</summary>
        (string, bool) ModeLine(int mode)
        {
            switch (mode)
            {
                case 0: return ("RACE FIVE RIVALS  ·  QUALIFY YOUR WAY THROUGH EACH CHAMPIONSHIP", false);
                case 1: return ("ALONE AGAINST THE CLOCK AND YOUR GHOST  ·  FOR THE RECORD AND THE LEADERBOARD", false);
                case 3: return ("HOST OR JOIN A RACE  ·  UP TO 6 RACERS ON THIS NETWORK OR BY IP ADDRESS", false);
                default:
                {
                    int pads = Gamepad.all.Count;
                    bool second = PlayerCraftInput.SecondPadReady;
                    // Deck first: the buttons have a pad sat in front of them,
                    // so what matters is which device each driver will have,
                    // not that pads exist somewhere on the desk.
                    string s = InputPrompts.OnDeck
                        ? (second
                            ? "SPLIT SCREEN  ·  PLAYER 1 ON THE DECK, PLAYER 2 ON THE OTHER PAD"
                            : "SPLIT SCREEN  ·  CONNECT A SECOND PAD FOR PLAYER 2")
                        : pads >= 2
                            ? "SPLIT SCREEN  ·  PLAYER 1 ON THE FIRST PAD OR THE KEYBOARD, PLAYER 2 ON THE SECOND PAD"
                            : pads == 1
                                ? "SPLIT SCREEN  ·  PLAYER 1 ON THE KEYBOARD, PLAYER 2 ON THE PAD"
                                : "SPLIT SCREEN ON THIS PC  ·  CONNECT A PAD FOR PLAYER 2";
                    // The flag is set whenever the second pad is not ready, on the deck or not.
                    return (s, !second);
                }
            }
        }

        /// <summary>True only on a repaint after the mouse has moved, with the
        /// pointer over the given rectangle.</summary>
        bool MovedOnto(Rect r)
            => mouseMoved && Event.current.type == EventType.Repaint
               && !InIntro && !SettingsMenu.IsOpen && !PanelOpen && r.Contains(Event.current.mousePosition);

        void DrawMenu(float w, float reveal)
        {
            GUI.color = new Color(1f, 1f, 1f, reveal);

            // The whole front of the menu sits on a shared dark band, so the
            // title, tagline, items and corner text read as one column rather
            // than heading off at their own offsets. Its tail darkens rather
            // than cutting off.
            float menuW = page == Page.Mode ? 1600f : page == Page.Track ? 1300f : 1040f;
            const int bandSteps = 26;
            for (int i = 0; i < bandSteps; i++)
            {
                float t = i / (float)bandSteps, c = t * t * t;
                NeonGui.Box(new Rect(i * menuW / bandSteps, 0f, menuW / bandSteps + 1f, 1080f),
                    new Color(0.01f, 0f, 0.03f, 0.82f * (1f - c)));
            }

            if (Event.current.type == EventType.Repaint)
            {
                var now = Event.current.mousePosition;
                // A move counts once the pointer has gone more than 2 px since the last repaint;
                // the first repaint only records the position.
                mouseMoved = mouseSeen && (now - lastMouse).sqrMagnitude > 4f;
                mouseSeen = true;
                lastMouse = now;
            }

            // The menu's left margin.
            float x = 110f;

            // The sign and Back button are full brightness regardless of how far
            // in the rest of the menu has got: the player needs a constant anchor.
            GUI.color = Color.white;
            // Back steps down a page once anywhere has been stepped into.
            if (page != Page.Main && !InIntro && !SettingsMenu.IsOpen && !PanelOpen && NeonGui.BackButton("BACK")) Back();
            DrawSign(x);
            GUI.color = new Color(1f, 1f, 1f, reveal);
            NeonGui.Text(new Rect(x + 6f, 300f, 1000f, 40f), Browsed.Tagline, subtitle, Dim);

            // Each page slides in from the right and fades up as it opens.
            float reveal2 = Mathf.SmoothStep(0f, 1f, pageIn);
            x += 36f * (1f - reveal2);
            GUI.color = new Color(1f, 1f, 1f, reveal * reveal2);

            bool locked = !Progression.IsUnlocked(Browsed);
            bool fullOnly = Progression.NeedsFullGame(Browsed);
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            // 30 px higher when Continue adds its extra line.
            float y = page == Page.Main && saved != null ? 370f : 400f;

            string back = InputPrompts.Either("ESC", InputPrompts.Back);
            string enter = InputPrompts.Either("ENTER", InputPrompts.Confirm);

            if (page == Page.Mode)
            {
                // The mode page lists the modes, each with its note beneath.
                NeonGui.Text(new Rect(x, y - 10f, 800f, 30f), "CHOOSE A MODE",
                    NeonGui.Derive(small, 22), new Color(Dim.r, Dim.g, Dim.b, 0.9f));
                y += 30f;
                for (int m = 0; m < Modes.Length; m++)
                {
                    bool sel = m == modeCursor;
                    var r = new Rect(x, y, 900f, 58f);
                    // The hover area is 80 tall so it takes in the note under the mode, not only
                    // the 58 px name.
                    if (!sel && MovedOnto(new Rect(x, y, 900f, 80f)))
                    { modeCursor = m; sel = true; MenuSounds.Play(MenuSound.Move); }
                    if (sel) SelectionBar(r, 760f, pulse);
                    if (sel) NeonGui.Glow(r, Modes[m], item, Cyan);
                    else NeonGui.Text(r, Modes[m], item, Dim);
                    var (modeNote, modeWarn) = ModeLine(m);
                    var warn = modeWarn ? NeonTheme.BrandPink : Dim;
                    // Only split screen, mode 2, blinks after a failed start.
                    float shout = modeWarn && m == 2 && Time.unscaledTime - noPadAt < 1.5f
                        ? 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 14f) : 0.9f;
                    NeonGui.Text(new Rect(x + 4f, y + 50f, 900f, 26f), modeNote, small,
                        new Color(warn.r, warn.g, warn.b, sel ? shout : shout * 0.7f));
                    if (!InIntro && !SettingsMenu.IsOpen && !PanelOpen && Event.current.type == EventType.MouseDown
                        && new Rect(x, y, 900f, 80f).Contains(Event.current.mousePosition))
                    {
                        if (sel) ChooseMode(m);
                        else { modeCursor = m; MenuSounds.Play(MenuSound.Move); }
                        Event.current.Use();
                    }
                    y += 92f;
                }
                NeonGui.Text(new Rect(x, y + 20f, 900f, 30f), $"PRESS  {enter}  TO CHOOSE   ·   {back}  BACK", small,
                    new Color(Dim.r, Dim.g, Dim.b, 0.85f));
            }
            else
            {
                // The grid starts clear of the widest championship heading,
                // measured rather than pinned with a margin.
                var heading = NeonGui.Derive(subtitle, 20);
                heading.font = NeonGui.Display;
                // The grid starts after the width of the OFF-ROAD heading plus 28 px.
                column0 = x + heading.CalcSize(new GUIContent("OFF-ROAD")).x + 28f;
                // On the track page, the chosen mode heads the grid.
                if (page == Page.Track)
                {
                    NeonGui.Text(new Rect(x, y - 10f, 900f, 30f), Modes[ModeIndex] + "   ·   " + back + "  TO CHANGE",
                        NeonGui.Derive(small, 22), new Color(Dim.r, Dim.g, Dim.b, 0.9f));
                    y += 30f;
                }
            }
            // The mode page draws its own list above, so no items are drawn for it.
            if (page != Page.Mode) for (int i = 0; i < items.Length; i++)
            {
                    var entry = items[i];
                    bool sel = selected == i;

                    if (entry == Item.Track)
                    {
                        DrawTrackGrid(x, column0, y, sel);
                        y += GridHeight + 18f;

                        // Said on the track page as well, because this is where the player
                        // browses and also where the demo's wall stops them - and stopping
                        // someone with no word about why reads as broken rather than gated.
                        if (locked)
                        {
                            float lockedPulse = Time.unscaledTime - lockedAt < 1.5f
                                ? 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 14f) : 0.9f;
                            var why = fullOnly
                                ? DirectLicence.Offered
                                    ? "FULL GAME ONLY  ·  GET IT AT GAMESITE.EXAMPLE/BUY"
                                    : StoreLicence.Offered && StoreLicence.Message != null
                                        ? StoreLicence.Message
                                    : "FULL GAME ONLY  ·  THE TRIAL RACES EACH CHAMPIONSHIP'S FIRST TRACK"
                                : $"LOCKED  ·  FINISH IN THE TOP {Browsed.QualifyingPlaces} AT {Browsed.UnlockedBy.Name} TO QUALIFY";
                            var warn = fullOnly ? NeonTheme.BrandPink : Magenta;
                            NeonGui.Text(new Rect(column0, y, GridWidth, 26f), why, NeonGui.Derive(small, 0, TextAnchor.MiddleCenter),
                                new Color(warn.r, warn.g, warn.b, lockedPulse));
                        }
                        // Reserved even for an unlocked track, so Start Race does not jump as
                        // tracks are browsed.
                        y += 40f;
                        continue;
                    }

                    if (entry == Item.Start && page == Page.Track)
                    {
                        y = DrawStartButton(i, sel, column0, y, locked, fullOnly, pulse);
                        continue;
                    }

                    string text = entry switch
                    {
                        Item.Continue => "CONTINUE RACE",
                        Item.Play => "PLAY",
                        Item.Garage => "GARAGE",
                        Item.Drivers => "DRIVERS",
                        Item.Compare => "TRACKS",
                        Item.Replays => "REPLAYS",
                        Item.Settings => "SETTINGS",
                        _ => "QUIT"
                    };
                    var r = new Rect(x, y, 600f, 58f);
                    // Continue and Play glow cyan when highlighted; the rest glow white.
                    bool goes = entry == Item.Continue || entry == Item.Play;
                    if (!sel && MovedOnto(r))
                    { selected = i; sel = true; MenuSounds.Play(MenuSound.Move); }
                    if (sel) SelectionBar(r, 560f, pulse);
                    if (sel) NeonGui.Glow(r, text, item, goes ? Cyan : Color.white);
                    else NeonGui.Text(r, text, item, Dim);
                    y += 60f;

                    // The line under Continue Race says how far along the saved run is.
                    if (entry == Item.Continue)
                    {
                        NeonGui.Text(new Rect(x + 4f, y - 14f, 700f, 26f), SaveGame.Describe(saved, def.Loop),
                            small, new Color(Magenta.r, Magenta.g, Magenta.b, 0.9f));
                        y += 22f;
                    }

                    if (!InIntro && !SettingsMenu.IsOpen && !PanelOpen && Event.current.type == EventType.MouseDown
                        && r.Contains(Event.current.mousePosition))
                    {
                        selected = i;
                        Activate(entry);
                        Event.current.Use();
                    }
                }

            if (page == Page.Track)
                NeonGui.Text(new Rect(column0, y + 16f, GridWidth, 30f),
                    "ARROWS  PICK A TRACK   ·   " + enter + "  SELECT   ·   " + back + "  BACK",
                    NeonGui.Derive(small, 0, TextAnchor.MiddleCenter),
                    new Color(Dim.r, Dim.g, Dim.b, 0.85f));
            else if (page != Page.Mode)
                NeonGui.Text(new Rect(x, y + 24f, 800f, 30f), "PRESS  " + enter + "  TO SELECT", small,
                    new Color(Dim.r, Dim.g, Dim.b, 0.85f));

            // Corner text stays on its own margin rather than the menu column:
            // the bottom left of the screen is outside the backdrop entirely,
            // and pad status belongs there regardless of page.
            x = 110f;
            GUI.color = new Color(1f, 1f, 1f, reveal);
            NeonGui.Text(new Rect(x, 1046f, 400f, 26f), "v" + Edition.Version, NeonGui.Derive(small, 18),
                new Color(Dim.r, Dim.g, Dim.b, 0.5f));
            if (UpdateCheck.Available)
            {
                var tag = new Rect(x, 1016f, 900f, 26f);
                NeonGui.Text(tag, "UPDATE AVAILABLE  ·  v" + UpdateCheck.Newest + " AT GAMESITE.EXAMPLE  ·  SETTINGS > ABOUT",
                    NeonGui.Derive(small, 18), Magenta);
                if (!InIntro && !SettingsMenu.IsOpen && !PanelOpen && Event.current.type == EventType.MouseDown
                    && tag.Contains(Event.current.mousePosition)) { UpdateCheck.OpenPage(); Event.current.Use(); }
            }
            bool anyPad = Gamepad.all.Count > 0;
            NeonGui.Text(new Rect(x + 130f, 1046f, 600f, 26f), PadStatus.Summary(), NeonGui.Derive(small, 18),
                anyPad ? new Color(NeonTheme.BrandCyan.r, NeonTheme.BrandCyan.g, NeonTheme.BrandCyan.b, 0.8f) : new Color(Dim.r, Dim.g, Dim.b, 0.5f));
            GUI.color = new Color(1f, 1f, 1f, reveal * reveal2);

            if (page == Page.Track)
            {
                // The card detail sits clear of the tile grid rather than over
                // it, past the City row's tiles.
                DrawDetails(w, column0 + Tracks.InSet(TrackSet.City).Length * (TileWidth + TileGap) + 40f);
                GUI.color = Color.white;
                return;
            }

            // The controls panel shows only until any track has been finished.
            if (Progress.Data.Tracks.Exists(t => t.Finished))
            { GUI.color = Color.white; return; }

            string K(BindAction a) => GameSettings.Current.KeyLabel(a);
            string E(string keys, string pad) => InputPrompts.Either(keys, pad);
            var panel = new Rect(w - 600f, 656f, 520f, 344f);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.05f, 0.7f));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 3f), Magenta);
            var rows = new[,]
            {
                {"THRUST / BRAKE", E(K(BindAction.Thrust) + " " + K(BindAction.Brake), InputPrompts.Triggers)},
                {"STEER", E(K(BindAction.SteerLeft) + " " + K(BindAction.SteerRight), InputPrompts.Stick)},
                {"AIRBRAKES", E(K(BindAction.AirbrakeLeft) + " " + K(BindAction.AirbrakeRight), InputPrompts.Bumpers)},
                {"BOOST", E(K(BindAction.Boost), InputPrompts.Confirm)},
                {"RESPAWN", E(K(BindAction.Respawn), InputPrompts.Respawn)},
                {"CAMERA", E(K(BindAction.Camera), InputPrompts.Camera)},
                {"PAUSE", E("ESC", InputPrompts.Pause)}
            };
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // Rows are 44 px apart: seven rows fit inside the 344 px panel.
                NeonGui.Text(new Rect(panel.x + 24f, panel.y + 24f + i * 44, 240f, 30f), rows[i, 0], NeonGui.Derive(small, 18), Dim);
                NeonGui.Text(new Rect(panel.x + 270f, panel.y + 24f + i * 44, 240f, 30f), rows[i, 1], NeonGui.Derive(small, 18), Color.white);
            }
            GUI.color = Color.white;
        }
    }
}
