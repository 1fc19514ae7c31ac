/*
 * Runs a pause-overlay settings screen as one component, created on first use and reused after
 * that. Open picks a tab and builds its rows. Each row is a set of delegates that read a setting,
 * step it, or act on Enter. Update handles keyboard and gamepad input, OnGUI handles the mouse,
 * and both call the same delegates and then save. OnGUI also scrolls the visible window of rows
 * and animates the selection. Rebinding a key and typing a product key are two sub-states that
 * take over input until they finish or are cancelled. Close saves and records its frame so that
 * IsOpen stays true for that one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>Pause-overlay settings screen: a tabbed list driven by keyboard or gamepad,
    /// every change applied and saved the moment it's made.</summary>
    public class SettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// The order matters. Rebuild maps indices 0 to 5 to the row builders in this order, OnGUI
        /// treats index 4 as the controls tab when it draws the rebind prompt, and it treats the
        /// last index as the tab that holds the FULL GAME row.
        /// </summary>
        static readonly string[] Tabs = { "GAMEPLAY", "AUDIO", "DISPLAY", "GRAPHICS", "CONTROLS", "ABOUT" };
        /// <summary>
        /// Colour for unselected labels and headings: a pale blue at 75% opacity.
        /// </summary>
        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);

        /// <summary>
        /// One line of the menu, where any delegate may be null. A null Change hides the arrows and
        /// ignores left and right. A null Activate ignores Enter and clicks. A non-null Slider
        /// draws a bar instead of plain text.
        /// </summary>
        class Row
        {
            public string Label;
            /// <summary>
            /// Called every time the row is drawn, so the text follows the setting as it is now
            /// rather than as it was when the rows were built.
            /// </summary>
            public Func<string> Value;
            /// <summary>
            /// Fraction from 0 to 1 that fills the bar; when this is set, OnGUI takes its slider
            /// branch.
            /// </summary>
            public Func<float> Slider;
            /// <summary>
            /// Receives -1 for left and +1 for right, whether from the arrow keys, the pad or a
            /// click on the drawn arrow glyphs.
            /// </summary>
            public Action<int> Change;
            public Action Activate;
            /// <summary>
            /// Fixed text shown near the bottom of the panel while this row is selected.
            /// </summary>
            public string Hint;
            /// <summary>A hint read each time it's drawn, used in place of Hint when set.</summary>
            public Func<string> LiveHint;
            /// <summary>
            /// Text for the gamepad column. OnGUI checks only the first row's Pad to decide whether
            /// to draw the keyboard and pad headings.
            /// </summary>
            public Func<string> Pad;
        }

        /// <summary>
        /// The single live menu; Open reuses it and OnDestroy clears it.
        /// </summary>
        static SettingsMenu instance;
        /// <summary>
        /// False as soon as Close runs, while OnGUI may keep drawing the closing animation.
        /// </summary>
        bool open;
        /// <summary>
        /// Index into Tabs for the tab on screen.
        /// </summary>
        int tab;
        /// <summary>
        /// Selected index into rows; the up and down keys wrap it, and mouse hover sets it.
        /// </summary>
        int row;
        /// <summary>
        /// Index of the topmost visible row once the list is long enough to scroll.
        /// </summary>
        int first;
        /// <summary>
        /// Replaced as a whole by Rebuild. The delegates inside read this instance's fields, such
        /// as rebinding and typingKey.
        /// </summary>
        List<Row> rows = new List<Row>();
        /// <summary>
        /// Filled by DisplayRows; the RESOLUTION row's delegates index into it.
        /// </summary>
        List<(int width, int height)> resolutions = new List<(int width, int height)>();
        /// <summary>
        /// Non-null while waiting for a key to bind to this action; Update then reads nothing else.
        /// </summary>
        BindAction? rebinding;
        /// <summary>
        /// Unscaled time when the rebind began, used for the short delay before keys are read.
        /// </summary>
        float rebindStarted;
        /// <summary>
        /// True while product-key entry owns the keyboard. It pairs with the onTextInput
        /// subscription made in StartTypingKey.
        /// </summary>
        bool typingKey;
        /// <summary>
        /// True from SendKey until the activation callback runs. It shows CHECKING on the row and
        /// stops a new entry from starting.
        /// </summary>
        bool activating;
        /// <summary>
        /// Upper-case ASCII letters and digits only, at most 20 of them.
        /// </summary>
        string typedKey = "";
        /// <summary>
        /// Latest status message for the key, shown as the FULL GAME hint; StartTypingKey clears
        /// it.
        /// </summary>
        string keyNote;
        readonly MenuMotion motion = new MenuMotion();
        /// <summary>
        /// Frame number of the most recent Close. It starts at -1, so no frame matches before the
        /// first close.
        /// </summary>
        static int closedFrame = -1;
        /// <summary>
        /// With more than MaxRows rows, only ScrollRows rows show and a scrollbar appears. For
        /// example, 10 rows all show, while 11 rows show 9.
        /// </summary>
        const int MaxRows = 10;
        const int ScrollRows = 9;

        // --- styles --------------------------------------------------------------

        GUIStyle title, tabStyle, rowStyle, valueStyle, small, hintStyle;

        /// <summary>
        /// Theme colours: cyan marks selection and the bottom edge, magenta marks the title, hints
        /// and the rebind prompt.
        /// </summary>
        static Color Cyan => NeonTheme.Primary;
        static Color Magenta => NeonTheme.Accent;

        /// <summary>How many tabs the screen has.</summary>
        public static int TabCount => Tabs.Length;

        /// <summary>
        /// Also true on the frame the menu closed, so a caller that checks in the same frame, such
        /// as the pause overlay named in Close, doesn't act on the press that closed this menu.
        /// </summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);
        /// <summary>Whether the menu is open, not counting the frame it closed on.</summary>
        public static bool Showing => instance != null && instance.open;
        /// <summary>
        /// Shorthand for the current settings object; every read and write in the row delegates
        /// goes through it.
        /// </summary>
        static GameSettings S => GameSettings.Current;

        // --- lifecycle -----------------------------------------------------------

        public static void Open(int startTab = 0)
        {
            // Made on a fresh GameObject the first time; later calls reuse it.
            if (instance == null)
            {
                var go = new GameObject("SettingsMenu");
                instance = go.AddComponent<SettingsMenu>();
            }
            instance.open = true;
            // Out-of-range start tabs are clamped, so 9 opens the last tab and -1 opens the first.
            instance.tab = Mathf.Clamp(startTab, 0, Tabs.Length - 1);
            instance.row = 0;
            instance.first = 0;
            // Drops any rebind left over from a previous opening. Rebuild then makes the chosen
            // tab's rows, and motion.Opened starts the opening animation.
            instance.rebinding = null;
            instance.Rebuild();
            instance.motion.Opened();
        }

        /// <summary>How many rows the open tab has; 0 without a menu.</summary>
        public static int RowCount => instance != null ? instance.rows.Count : 0;

        /// <summary>Select a row, for automation that drives a value by its row.</summary>
        public static void SelectRow(int r)
        {
            // Clamped to the current list, so SelectRow(99) picks the last row.
            if (instance != null) instance.row = Mathf.Clamp(r, 0, instance.rows.Count - 1);
        }

        /// <summary>Close without the player having pressed anything, for automated checks.
        /// Writes the settings on the way out.</summary>
        public static void TestClose()
        {
            if (instance != null) instance.Close();
        }

        /// <summary>
        /// Ends any pending rebind and key entry, which removes the text-input handler, before
        /// saving, so no later keystroke reaches a closed menu.
        /// </summary>
        void Close()
        {
            open = false;
            motion.Closed();
            rebinding = null;
            StopTypingKey();
            closedFrame = Time.frameCount; // stop the pause overlay seeing it gone and resuming
            S.Save();
        }

        void OnDestroy()
        {
            // Clears the static only if it still points here, so destroying some other copy of the
            // component leaves the live one in place.
            if (instance == this) instance = null;
        }

        void Rebuild()
        {
            // Any index past 4 falls through to ABOUT.
            rows = tab switch
            {
                0 => GameplayRows(),
                1 => AudioRows(),
                2 => DisplayRows(),
                3 => GraphicsRows(),
                4 => ControlRows(),
                _ => AboutRows(),
            };
            // Keeps the selection inside the new list; RESET ALL SETTINGS rebuilds while a row
            // further down is selected.
            row = Mathf.Clamp(row, 0, rows.Count - 1);
        }

        // --- rows ----------------------------------------------------------------

        static Row VolumeRow(string label, Func<float> get, Action<float> set) => new Row
        {
            Label = label,
            Slider = get,
            Value = () => $"{Mathf.RoundToInt(get() * 100f)}%",
            Change = d => { set(Mathf.Clamp01(Mathf.Round((get() + d * 0.1f) * 10f) / 10f)); AudioMix.Refresh(); },
        };

        /// <summary>
        /// Left, right and Enter all flip the value, so direction doesn't matter on a toggle.
        /// </summary>
        static Row Toggle(string label, Func<bool> get, Action<bool> set, string hint = null) => new Row
        {
            Label = label,
            Value = () => get() ? "ON" : "OFF",
            Change = _ => set(!get()),
            Activate = () => set(!get()),
            Hint = hint,
        };

        /// <summary>
        /// Most numeric rows step and clamp with their own rules, and Enter usually cycles back to
        /// the start. FOV moves in steps of 5 between -10 and +10, and Enter at +10 jumps to -10.
        /// HUD size adds 0.15, rounds to the nearest 0.05 and clamps to 1 to 1.3, giving 1 → 1.15 →
        /// 1.3, and Enter at 1.3 returns to 1. Vibration moves in quarters from 0 to 1, and 0 reads
        /// OFF.
        /// </summary>
        List<Row> GameplayRows()
        {
            // Difficulty values in declaration order. The row indexes this array by the enum's
            // integer value, which expects the values to run 0, 1, 2 and so on.
            var levels = (Difficulty[])Enum.GetValues(typeof(Difficulty));
            // RACE CAMERA cycles three views. Left adds 2 modulo 3, which is one step back, so
            // left from view 0 gives view 2 and left from view 1 gives view 0.
            return new List<Row>
            {
                new Row
                {
                    // Adding the length before the modulo makes left wrap instead of going
                    // negative. With three levels, left from the first gives (0 - 1 + 3) % 3 = 2,
                    // the last.
                    Label = "OPPONENT DIFFICULTY",
                    Value = () => S.Difficulty.ToString().ToUpperInvariant(),
                    Change = d => S.Difficulty = levels[((int)S.Difficulty + d + levels.Length) % levels.Length],
                    Activate = () => S.Difficulty = levels[((int)S.Difficulty + 1) % levels.Length],
                    Hint = "How hard the rivals drive  ·  takes effect from the next race",
                },
                Toggle("GHOST OF YOUR BEST", () => S.Ghost, v => S.Ghost = v,
                    "A see-through copy of your craft drives your best lap or run on each track"),
                Toggle("NAME TAGS", () => S.NameTags, v => S.NameTags = v,
                    "Place and name over the rivals ahead of you"),
                new Row
                {
                    Label = "RACE CAMERA",
                    Value = () => S.RaceCamera.ToString().ToUpperInvariant(),
                    Change = d => S.RaceCamera = (RaceView)(((int)S.RaceCamera + (d < 0 ? 2 : 1)) % 3),
                    Activate = () => S.RaceCamera = (RaceView)(((int)S.RaceCamera + 1) % 3),
                    Hint = "Chase rides close behind, the drone high above, cockpit from the driver's seat"
                        + "  ·  the CAMERA key or pad's X / SQUARE switches mid-race",
                },
                Toggle("CAMERA SHAKE", () => S.CameraShake, v => S.CameraShake = v),
                new Row
                {
                    Label = "FIELD OF VIEW",
                    Value = () => S.FovOffset == 0 ? "NORMAL" : $"{S.FovOffset:+0;-0}°",
                    Change = d => S.FovOffset = Mathf.Clamp(S.FovOffset + d * 5, -10, 10),
                    Activate = () => S.FovOffset = S.FovOffset >= 10 ? -10 : S.FovOffset + 5,
                    Hint = "Wider shows more round you; narrower makes the craft bigger  ·  every race camera",
                },
                Toggle("SPEED WIDENS VIEW", () => S.SpeedZoom, v => S.SpeedZoom = v,
                    "Off keeps the view steady at any speed and through boosts, which some find easier on the eyes"),
                new Row
                {
                    Label = "HUD SIZE",
                    Value = () => $"{Mathf.RoundToInt(S.HudSize * 100f)}%",
                    Change = d => S.HudSize = Mathf.Clamp(Mathf.Round((S.HudSize + d * 0.15f) * 20f) / 20f, 1f, 1.3f),
                    Activate = () => S.HudSize = S.HudSize >= 1.29f ? 1f : Mathf.Round((S.HudSize + 0.15f) * 20f) / 20f,
                    Hint = "Speed, position, map and timing in a race  ·  larger reads better on a small screen",
                },
                new Row
                {
                    Label = "VIBRATION",
                    Value = () => S.Vibration <= 0f ? "OFF" : $"{Mathf.RoundToInt(S.Vibration * 100f)}%",
                    Change = d => S.Vibration = Mathf.Clamp01(Mathf.Round((S.Vibration + d * 0.25f) * 4f) / 4f),
                    Activate = () => S.Vibration = S.Vibration >= 1f ? 0f : Mathf.Clamp01(Mathf.Round((S.Vibration + 0.25f) * 4f) / 4f),
                    Hint = "Pad rumble: knocks, landings, rough ground, boost and the start",
                },
                Toggle("SPEED IN MPH", () => S.UseMph, v => S.UseMph = v, "Off = km/h (default is MPH)"),
            };
        }

        /// <summary>
        /// Each volume steps by 0.1, rounds to the nearest tenth and clamps to 0 to 1, then
        /// AudioMix.Refresh runs. For example, 0.73 and right gives 0.83, which is stored as 0.8.
        /// </summary>
        List<Row> AudioRows() => new List<Row>
        {
            VolumeRow("MASTER", () => S.MasterVolume, v => S.MasterVolume = v),
            VolumeRow("ENGINES", () => S.EngineVolume, v => S.EngineVolume = v),
            VolumeRow("RAIN & AMBIENCE", () => S.RainVolume, v => S.RainVolume = v),
            VolumeRow("EFFECTS", () => S.EffectsVolume, v => S.EffectsVolume = v),
            VolumeRow("MUSIC", () => S.MusicVolume, v => S.MusicVolume = v),
        };

        /// <summary>
        /// Runs every time the tab is entered, so the list of sizes is re-read each time. The sort
        /// key width*10000+height orders by width and then by height. For example, 1280x720 gives
        /// 12800720, which sorts below 1280x1024 and 1920x1080.
        /// </summary>
        List<Row> DisplayRows()
        {
            // Distinct sizes only, refresh rates ignored, smallest first.
            resolutions = Screen.resolutions
                .Select(r => (r.width, r.height))
                .Distinct()
                .OrderBy(r => r.width * 10000 + r.height)
                .ToList();
            // If no sizes are reported, the current window size becomes the only entry, so the
            // RESOLUTION row always has something to index.
            if (resolutions.Count == 0) resolutions.Add((Screen.width, Screen.height));

            // The cycle order for the WINDOW MODE row.
            var modes = new[] { FullScreenMode.Windowed, FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen };
            // Finds the saved size in the list. A saved width or height of 0 means none chosen and
            // uses the current screen. A size missing from the list maps to the last entry, the
            // largest.
            int CurrentResolution()
            {
                int w = S.ResolutionWidth > 0 ? S.ResolutionWidth : Screen.width;
                int h = S.ResolutionHeight > 0 ? S.ResolutionHeight : Screen.height;
                int index = resolutions.FindIndex(r => r.width == w && r.height == h);
                return index < 0 ? resolutions.Count - 1 : index;
            }

            return new List<Row>
            {
                new Row
                {
                    Label = "WINDOW MODE",
                    Value = () => ModeName(S.ScreenMode),
                    Change = d =>
                    {
                        // A mode not in the array gives -1, which the Max below treats as Windowed
                        // before stepping.
                        int i = Array.IndexOf(modes, S.ScreenMode);
                        S.ScreenMode = modes[(Mathf.Max(i, 0) + d + modes.Length) % modes.Length];
                        // Every display change is applied straight away, not only on close.
                        S.ApplyDisplay();
                    },
                },
                new Row
                {
                    Label = "RESOLUTION",
                    Value = () => $"{resolutions[CurrentResolution()].width} x {resolutions[CurrentResolution()].height}",
                    Change = d =>
                    {
                        // Clamps instead of wrapping, so right on the largest size stays there.
                        var (w, h) = resolutions[Mathf.Clamp(CurrentResolution() + d, 0, resolutions.Count - 1)];
                        S.ResolutionWidth = w;
                        S.ResolutionHeight = h;
                        S.ApplyDisplay();
                    },
                },
                Toggle("VSYNC", () => S.VSync, v => { S.VSync = v; S.ApplyFrameRate(); }, "Locks to the monitor's refresh rate; prevents tearing"),
                new Row
                {
                    Label = "FRAME RATE LIMIT",
                    Value = () =>
                    {
                        // A stale index, say from an old save, is clamped rather than read out of range.
                        int cap = GameSettings.FrameCaps[Mathf.Clamp(S.FrameCapIndex, 0, GameSettings.FrameCaps.Length - 1)];
                        // A cap of 0 means no frame limit.
                        return cap == 0 ? "UNLIMITED" : cap + " FPS";
                    },
                    Change = d => { S.FrameCapIndex = (S.FrameCapIndex + d + GameSettings.FrameCaps.Length) % GameSettings.FrameCaps.Length; S.ApplyFrameRate(); },
                    Hint = "Only applies with VSync off",
                },
            };
        }

        List<Row> GraphicsRows()
        {
            // Labels come from the engine's quality levels, indexed by the level actually in
            // effect rather than the saved one.
            string[] names = QualitySettings.names;
            string Level() => QualityName(names[QualitySettings.GetQualityLevel()]);
            // The RAIN DENSITY row reuses the volume stepping but never goes below 0.1, so its
            // lowest reading is 10%.
            return new List<Row>
            {
                new Row
                {
                    Label = "QUALITY",
                    Value = Level,
                    Change = d =>
                    {
                        // Steps from the level in effect, clamped to the configured levels, with
                        // no wrap at either end.
                        S.QualityLevel = Mathf.Clamp(QualitySettings.GetQualityLevel() + d, 0, names.Length - 1);
                        S.ApplyQuality();
                        S.ApplyFrameRate();    // the level may carry a different target rate
                        S.ApplyCameraAndPost(); // and different camera and post settings
                    },
                    Hint = "Lower = faster. Changes shadows, reflections and fog detail",
                },
                Toggle("DLSS UPSCALING", () => S.Dlss, v => { S.Dlss = v; S.ApplyCameraAndPost(); },
                    "NVIDIA RTX only; big frame-rate boost"),
                new Row
                {
                    Label = "RENDER SCALE",
                    Value = () => $"{Mathf.RoundToInt(S.RenderScale * 100f)}%",
                    Change = d =>
                    {
                        // Stepping from a value that isn't one of the steps, say one an older
                        // build left behind, starts from the nearest step.
                        int i = Array.IndexOf(GameSettings.RenderScales, GameSettings.NearestRenderScale(S.RenderScale));
                        // The index moves by -d, so right steps toward the start of RenderScales
                        // and left toward its end, clamping at both.
                        S.RenderScale = GameSettings.RenderScales[Mathf.Clamp(i - d, 0, GameSettings.RenderScales.Length - 1)];
                        S.ApplyCameraAndPost();
                    },
                    Hint = "Renders below the screen's resolution and sharpens it back up (AMD FSR 1.0) when"
                        + " DLSS isn't on. Lower = faster",
                },
                Toggle("MOTION BLUR", () => S.MotionBlur, v => { S.MotionBlur = v; S.ApplyCameraAndPost(); }),
                Toggle("CHROMATIC ABERRATION", () => S.ChromaticAberration, v => { S.ChromaticAberration = v; S.ApplyCameraAndPost(); },
                    "Color fringing at the screen edges, strongest while boosting"),
                VolumeRow("RAIN DENSITY", () => S.RainDensity, v => { S.RainDensity = Mathf.Max(0.1f, v); S.ApplyCameraAndPost(); }),
            };
        }

        /// <summary>
        /// Each tuple holds the action to rebind, its label, and a delegate for the fixed pad
        /// prompt, read when drawn.
        /// </summary>
        List<Row> ControlRows()
        {
            var rows = new[]
            {
                (BindAction.Thrust, "THRUST", (Func<string>)(() => InputPrompts.RightTrigger)),
                (BindAction.Brake, "BRAKE", (Func<string>)(() => InputPrompts.LeftTrigger)),
                (BindAction.SteerLeft, "STEER LEFT", (Func<string>)(() => "L-STICK LEFT")),
                (BindAction.SteerRight, "STEER RIGHT", (Func<string>)(() => "L-STICK RIGHT")),
                (BindAction.AirbrakeLeft, "AIRBRAKE LEFT", (Func<string>)(() => InputPrompts.LeftBumper)),
                (BindAction.AirbrakeRight, "AIRBRAKE RIGHT", (Func<string>)(() => InputPrompts.RightBumper)),
                (BindAction.Boost, "BOOST", (Func<string>)(() => InputPrompts.Confirm)),
                (BindAction.Respawn, "RESPAWN", (Func<string>)(() => InputPrompts.Respawn)),
                (BindAction.Camera, "CAMERA", (Func<string>)(() => InputPrompts.Camera)),
            };
            // No Change delegate is set, so left and right do nothing on these rows. Enter starts
            // a rebind and time-stamps it, and Update then waits for the key.
            var list = rows.Select(x => new Row
            {
                Label = x.Item2,
                Value = () => rebinding == x.Item1 ? "PRESS A KEY..." : S.KeyLabel(x.Item1),
                Pad = x.Item3,
                Activate = () => { rebinding = x.Item1; rebindStarted = Time.unscaledTime; },
                // The pad's controls are fixed, which the hint says plainly.
                Hint = $"ENTER to rebind the key  ·  arrow keys always work too  ·  the pad's controls are fixed"
                    + $" ({InputPrompts.Pause} pauses)",
            }).ToList();
            // Placed after every binding row. Its Activate resets all settings and rebuilds this
            // tab's rows.
            list.Add(new Row
            {
                Label = "RESET ALL SETTINGS",
                Value = () => "",
                Activate = () => { GameSettings.ResetToDefaults(); Rebuild(); },
                Hint = "Restores every setting on every tab",
            });
            return list;
        }

        /// <summary>
        /// The value is fixed when the row is built, and with no Change or Activate the row can
        /// only be read.
        /// </summary>
        static Row Info(string label, string value, string hint = null) =>
            new Row { Label = label, Value = () => value, Hint = hint };

        /// <summary>
        /// Rows are inserted at index 0 one after another, so the last one inserted ends up on top.
        /// When each condition holds, the order is the store FULL GAME row, the direct FULL GAME
        /// row, the two crash rows, and then the credits.
        /// </summary>
        List<Row> AboutRows()
        {
            var credits = AboutCredits();
            // The store edition leaves the guide out.
            if (Edition.Store) credits.RemoveAll(r => r.Label == "PLAYER GUIDE");
            // Crash handling first, above the credits.
            credits.InsertRange(0, new[]
            {
                new Row
                {
                    // Cycles ASK FIRST, ALWAYS and NEVER through NextAutoSend; a null AutoSend
                    // reads ASK FIRST.
                    Label = "SEND CRASH REPORTS",
                    Value = () => CrashReporter.AutoSend == null ? "ASK FIRST"
                        : CrashReporter.AutoSend == true ? "ALWAYS" : "NEVER",
                    Change = d => CrashReporter.AutoSend = NextAutoSend(CrashReporter.AutoSend, d),
                    Activate = () => CrashReporter.AutoSend = NextAutoSend(CrashReporter.AutoSend, 1),
                    Hint = "When something goes wrong, ASK FIRST shows you what would go to Bluefield Games"
                        + "  ·  ALWAYS sends it without asking  ·  NEVER sends nothing, but still asks after the"
                        + " game closes unexpectedly",
                },
                new Row
                {
                    Label = "SEND LOGS TO SUPPORT",
                    Value = () => "",
                    Activate = CrashPrompt.OpenSendLogs,
                    Hint = "A problem that isn't a crash?  ENTER sends the game's recent log and your note to"
                        + " Bluefield Games (you see it first)",
                },
            });
            // FULL GAME row for a licence entered by key.
            if (DirectLicence.Offered)
            {
                // The value shows the first state that holds: a check in flight, typing, moved,
                // unlocked, and otherwise ENTER KEY. Enter opens key entry only when the game
                // isn't owned here or is leaving at the next start, and never while a check is in
                // flight.
                credits.Insert(0, new Row
                {
                    Label = "FULL GAME",
                    Value = () => activating ? "CHECKING..."
                        : typingKey ? "TYPING..."
                        : DirectLicence.EndsAtNextStart ? "MOVED"
                        : DirectLicence.Owned ? "UNLOCKED" : "ENTER KEY",
                    Activate = () => { if (!DirectLicence.Owned || DirectLicence.EndsAtNextStart) if (!activating) StartTypingKey(); },
                });
            }
            // FULL GAME row for the store edition; Enter calls StoreLicence.Buy directly.
            if (Edition.Store)
            {
                credits.Insert(0, new Row
                {
                    Label = "FULL GAME",
                    Value = () => !Edition.IsDemo ? "UNLOCKED"
                        : StoreLicence.Buying ? "OPENING THE STORE..."
                        : StoreLicence.Unlocking ? "UNLOCKING..." : "FREE TRIAL  ·  BUY",
                    Activate = StoreLicence.Buy,
                });
            }
            if (UpdateCheck.Applies)
            {
                // Removes the fixed VERSION info row from the credits. A live VERSION row is added
                // at the end in its place, after the update toggle.
                credits.RemoveAll(r => r.Label == "VERSION");
                credits.Add(Toggle("LOOK FOR UPDATES", () => S.CheckForUpdates, v =>
                    {
                        S.CheckForUpdates = v;
                        // Tells the update checker about the change straight away, as well as
                        // storing it.
                        UpdateCheck.SettingChanged();
                    },
                    "Looks at racer-site.example for a newer version a little after the game starts and every six"
                    + " hours. It never downloads anything itself"));
                // The value and the live hint both follow UpdateCheck.State every frame. Enter
                // opens the download page when a newer version is known, and otherwise starts
                // another check.
                credits.Add(new Row
                {
                    Label = "VERSION",
                    // Says what the newest version is and takes you to the page to get it:
                    // there's nothing here for the game to install.
                    Value = () => UpdateCheck.State switch
                    {
                        UpdateCheck.Status.Available => Edition.Version + "  ·  " + UpdateCheck.Newest + " IS OUT",
                        UpdateCheck.Status.Latest => Edition.Version + "  ·  THE NEWEST",
                        UpdateCheck.Status.Checking => Edition.Version + "  ·  CHECKING...",
                        _ => Edition.Version,
                    },
                    Activate = () =>
                    {
                        // With nothing newer or still asking there's nothing to open, and
                        // the one thing left to do is ask again.
                        if (UpdateCheck.Available) UpdateCheck.OpenPage();
                        else UpdateCheck.CheckNow();
                    },
                    LiveHint = () => UpdateCheck.State == UpdateCheck.Status.Available
                        ? "ZalveZo " + UpdateCheck.Newest + " is out  ·  ENTER opens racer-site.example to download it"
                            + "  ·  installing it keeps your progress, settings and key"
                        : UpdateCheck.State == UpdateCheck.Status.Unknown
                            ? "Couldn't check for a newer version: " + UpdateCheck.Problem + "  ·  ENTER  TRY AGAIN"
                            : UpdateCheck.State == UpdateCheck.Status.Checking
                                ? "Asking racer-site.example whether there's a newer version..."
                                : "ZalveZo  ·  © 2026 Bluefield Games."
                                    + "  ·  ENTER  CHECK FOR A NEWER VERSION",
                });
            }
            return credits;
        }

        /// <summary>ASK FIRST -> ALWAYS -> NEVER.</summary>
        static bool? NextAutoSend(bool? now, int d)
        {
            // The array order gives the cycle. From NEVER (index 2), right gives (2 + 1 + 3) % 3 =
            // 0, ASK FIRST. From ASK FIRST, left gives (0 - 1 + 3) % 3 = 2, NEVER.
            bool?[] all = { null, true, false };
            int i = Array.IndexOf(all, now);
            return all[(i + d + all.Length) % all.Length];
        }

        /// <summary>The hint under the FULL GAME row: what the licence is and what ENTER does.</summary>
        string KeyHint()
        {
            // The store edition's text comes first and ignores key entry. For a key licence, the
            // priority is: typing in progress, the last status note, leaving at the next start,
            // owned, and finally the default prompt.
            if (Edition.Store)
            {
                // A message from the store comes first.
                string note = StoreLicence.Message;
                if (note != null) return note;
                return !Edition.IsDemo
                    ? "Bought in the Microsoft Store  ·  every track is open to qualify for"
                    : "The free trial races the first track of each championship, for as long as you like"
                        + "  ·  ENTER opens the Microsoft Store to buy the full game";
            }
            // The typed buffer is shown through DirectLicence.Show, or "..." while it is still
            // empty.
            if (typingKey) return "KEY:  " + (typedKey.Length > 0 ? DirectLicence.Show(typedKey) : "...")
                + "   ·   ENTER  UNLOCK   ·   ESC  CANCEL";
            // The note stays up until StartTypingKey clears it, so the result of an activation
            // stays visible after the check ends.
            if (keyNote != null) return keyNote;
            if (DirectLicence.EndsAtNextStart) return DirectLicence.Notice + "  ·  THE TRIAL FROM THE NEXT START"
                + "  ·  ENTER YOUR KEY TO MOVE IT BACK HERE";
            if (DirectLicence.Owned) return "Bought at racer-site.example  ·  purchase " + DirectLicence.PurchaseId
                + "  ·  every track is open";
            return DirectLicence.Notice != null
                ? DirectLicence.Notice + "  ·  ENTER YOUR KEY TO MOVE IT BACK TO THIS PC"
                : "Bought the full game at racer-site.example/buy?  ENTER, then type or paste (CTRL+V) your product key";
        }

        /// <summary>
        /// Resets the buffer and the note, then subscribes to character input. StopTypingKey undoes
        /// the subscription.
        /// </summary>
        void StartTypingKey()
        {
            typingKey = true;
            typedKey = "";
            keyNote = null;
            // Text arrives separately from the key presses, as characters.
            if (Keyboard.current != null) Keyboard.current.onTextInput += OnKeyText;
        }

        void StopTypingKey()
        {
            // Unsubscribes only while typing, which matches the subscription, so calling this when
            // not typing, as Close and SwitchTab do, changes nothing.
            if (typingKey && Keyboard.current != null) Keyboard.current.onTextInput -= OnKeyText;
            typingKey = false;
        }

        /// <summary>
        /// Reached from the keyboard's text event and from pasting. The typingKey check drops
        /// characters that arrive after entry has stopped.
        /// </summary>
        void OnKeyText(char c)
        {
            // Letters and digits only, the shape the keys have; everything else is noise
            // from a paste.
            if (!typingKey || !char.IsLetterOrDigit(c) || c >= 128 || typedKey.Length >= 20) return;
            // The c >= 128 test shuts out non-ASCII letters that IsLetterOrDigit would accept;
            // accepted characters are stored upper-case.
            typedKey += char.ToUpperInvariant(c);
        }

        void TypeKey(Keyboard kb)
        {
            // Losing the keyboard ends entry.
            if (kb == null) { StopTypingKey(); return; }
            // Backspace removes the last character, and does nothing on an empty buffer.
            if (kb.backspaceKey.wasPressedThisFrame && typedKey.Length > 0)
                typedKey = typedKey[..^1];
            // CTRL+V: what was copied, such as a product key from the buy page or its
            // e-mail, into the same buffer the letter keys fill.
            if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)
                if (kb.vKey.wasPressedThisFrame)
                {
                    // Pasted text goes through OnKeyText, so the same filter and 20-character
                    // limit apply. Separators such as dashes are dropped, and anything past 20
                    // characters is cut.
                    string pasted = GUIUtility.systemCopyBuffer ?? "";
                    foreach (char c in pasted) OnKeyText(c);
                }
            // Escape cancels without sending and returns before the Enter check.
            if (kb.escapeKey.wasPressedThisFrame) { StopTypingKey(); MenuSounds.Play(MenuSound.Back); return; }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) SendKey();
        }

        /// <summary>
        /// Ends entry before the request and shows an interim note. The callback clears activating
        /// and replaces the note with the result message.
        /// </summary>
        void SendKey()
        {
            StopTypingKey();
            activating = true;
            keyNote = "CHECKING YOUR KEY WITH RACER-SITE.EXAMPLE...";
            MenuSounds.Play(MenuSound.Confirm);
            DirectLicence.Activate(typedKey, (ok, message) =>
            {
                activating = false;
                keyNote = message;
                MenuSounds.Play(ok ? MenuSound.Confirm : MenuSound.Denied);
            });
        }

        /// <summary>The ABOUT tab's links, music credits and version.</summary>
        static List<Row> AboutCredits()
        {
            // Content rows only; AboutRows adds the licence, crash and update rows around these
            // and removes some of them.
            var rows = new List<Row>
            {
                new Row
                {
                    Label = "PLAYER GUIDE",
                    Value = () => "RACER-SITE.EXAMPLE/GUIDE",
                    Activate = () => Application.OpenURL(GuideUrl),
                    Hint = "How to play, every setting explained, and help when something goes wrong"
                        + "  ·  ENTER opens it in your browser",
                },
                Info("CITY MUSIC", "4 TRACKS", "Rap metal by riffwriter  ·  RockaMotion 03 by loopsmith"
                    + "  ·  Bus Tour by busker77  ·  Rockstar Trailer by nightdrive"),
                Info("OFF-ROAD MUSIC", "3 TRACKS", "Heavy-metal guitar solo by stringfire"
                    + "  ·  Canon Rock by toneforge  ·  Adrenaline Rush by pulsewave"),
                Info("SPACE MUSIC", "4 TRACKS", "Racing rock by magnetbeat  ·  Run for Glory by gloryrun"
                    + "  ·  Cybernetic Onslaught by synthgrid  ·  Heavy Instrumental by heavytone"),
                Info("MUSIC FROM", "PIXABAY", "pixabay.com/music"),
                new Row
                {
                    Label = "PRIVACY POLICY",
                    Value = () => "RACER-SITE.EXAMPLE/PRIVACY",
                    Activate = () => Application.OpenURL(PrivacyUrl),
                    Hint = "What the game keeps, what it sends and why  ·  ENTER opens it in your browser",
                },
                new Row
                {
                    Label = "LICENSE AGREEMENT",
                    Value = () => "",
                    Activate = () => OpenBesideGame("LICENSE.txt", "https://racer-site.example/license/"),
                    Hint = "The terms for playing ZalveZo, which the installer showed  ·  ENTER opens them",
                },
                new Row
                {
                    Label = "THIRD-PARTY NOTICES",
                    Value = () => "",
                    Activate = () => OpenBesideGame("ThirdPartyNotices.txt", "https://racer-site.example/"),
                    Hint = "The licenses of the software, font and music ZalveZo uses"
                        + "  ·  ENTER opens them  ·  © 2026 Bluefield Games.",
                },
                Info("VERSION", Edition.Version, "ZalveZo  ·  © 2026 Bluefield Games."),
            };
            return rows;
        }

        const string PrivacyUrl = "https://racer-site.example/privacy/";
        const string GuideUrl = "https://racer-site.example/guide/";

        /// <summary>Opens one of the installer's text files out of the game's own folder.
        /// Falls back to a web page when the file isn't there.</summary>
        static void OpenBesideGame(string file, string fallbackUrl)
        {
            // Looks in the folder that contains Application.dataPath; if that folder can't be
            // found, the bare file name is used.
            string path = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.dataPath) ?? "", file);
            // A file that exists is opened as a file URI through Uri.AbsoluteUri; otherwise the
            // fallback web page opens.
            Application.OpenURL(System.IO.File.Exists(path) ? new Uri(path).AbsoluteUri : fallbackUrl);
        }

        // --- input ---------------------------------------------------------------

        void Update()
        {
            // Reads no input while the menu is closed or while the crash prompt is showing.
            if (!open || CrashPrompt.IsOpen) return;

            var k = Keyboard.current;
            var pad = Gamepad.current;

            // Key entry takes the keyboard completely, and pad navigation waits until it ends.
            if (typingKey) { TypeKey(k); return; }

            // While rebinding, only keyboard keys count. The method returns every frame until the
            // wait ends, so navigation and Escape-to-close are both held back.
            if (rebinding != null)
            {
                // Give it a moment before reading keys so a held key doesn't bind itself.
                if (k == null || Time.unscaledTime - rebindStarted < 0.15f) return;
                // Escape cancels the rebind without closing the menu.
                if (k.escapeKey.wasPressedThisFrame) { rebinding = null; return; }
                // Any key but the two Enter keys binds.
                foreach (var key in k.allKeys)
                {
                    // Enter presses are skipped, so they neither bind nor end the wait. The first
                    // other key pressed binds and is saved at once.
                    if (key != null && key.wasPressedThisFrame && key.keyCode != Key.Enter && key.keyCode != Key.NumpadEnter)
                    {
                        S.Bind(rebinding.Value, key.keyCode);
                        S.Save();
                        rebinding = null;
                        break;
                    }
                }
                return;
            }

            // Escape, the pad's east button or Start closes the menu, which saves.
            if (k?.escapeKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true || pad?.startButton.wasPressedThisFrame == true)
            {
                MenuSounds.Play(MenuSound.Back);
                Close();
                return;
            }

            // Directions come from the arrow keys or from the pad through InputPrompts.
            bool up = k?.upArrowKey.wasPressedThisFrame == true || InputPrompts.Up(pad);
            bool down = k?.downArrowKey.wasPressedThisFrame == true || InputPrompts.Down(pad);
            bool left = k?.leftArrowKey.wasPressedThisFrame == true || InputPrompts.Left(pad);
            bool right = k?.rightArrowKey.wasPressedThisFrame == true || InputPrompts.Right(pad);
            // PageUp/PageDown, TAB (SHIFT+TAB back) or the pad's bumpers switch tabs.
            bool prevTab = k?.pageUpKey.wasPressedThisFrame == true || (k?.tabKey.wasPressedThisFrame == true && k.shiftKey.isPressed) || pad?.leftShoulder.wasPressedThisFrame == true;
            bool nextTab = k?.pageDownKey.wasPressedThisFrame == true || (k?.tabKey.wasPressedThisFrame == true && !k.shiftKey.isPressed) || pad?.rightShoulder.wasPressedThisFrame == true;
            bool confirm = k?.enterKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true;

            // The tab switches first, so the row reads below already use the new tab's rows, with
            // row reset to 0.
            if (nextTab || prevTab) SwitchTab(tab + (nextTab ? 1 : -1));
            if (up || down) MenuSounds.Play(MenuSound.Move);
            // Wraps at both ends: with 6 rows, up from row 0 gives (0 + 5) % 6 = 5.
            if (up) row = (row + rows.Count - 1) % rows.Count;
            if (down) row = (row + 1) % rows.Count;

            var current = rows[row];
            if ((left || right) && current.Change != null)
            {
                current.Change(left ? -1 : 1);
                // Saved after every single step, not only when the menu closes.
                S.Save();
                MenuSounds.Play(MenuSound.Change);
            }
            // Left/right and confirm can both run in the same frame, in that order.
            if (confirm && current.Activate != null)
            {
                current.Activate();
                S.Save();
                MenuSounds.Play(MenuSound.Confirm);
            }
        }

        /// <summary>
        /// Wraps at both ends: from the last tab, next gives 0, and from 0, previous gives the
        /// last. It also cancels a rebind or key entry, because the rows they belong to are
        /// replaced.
        /// </summary>
        void SwitchTab(int t)
        {
            MenuSounds.Play(MenuSound.Tab);
            tab = (t + Tabs.Length) % Tabs.Length;
            row = 0;
            first = 0;
            rebinding = null;
            StopTypingKey();
            Rebuild();
        }

        // --- drawing -------------------------------------------------------------

        void OnGUI()
        {
            // Keeps drawing after close while motion.Drawing is true, so the closing animation can
            // finish.
            if (!open && !motion.Drawing) return;

            // Styles are built once, on the first draw, because GUIStyle work belongs inside
            // OnGUI.
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 52, alignment = TextAnchor.MiddleCenter });
                tabStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter });
                rowStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleLeft });
                valueStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter });
                small = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter });
                hintStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 20, alignment = TextAnchor.LowerCenter, wordWrap = true });
            }

            GUI.depth = -20; // in front of the pause menu
            // Everything is laid out in a virtual space 1080 units tall. At 1280x720, scale is
            // 0.667 and w is 1920.
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale;
            motion.Begin();
            // The whole overlay fades with motion.In.
            GUI.color = new Color(1f, 1f, 1f, motion.In);
            NeonGui.Box(new Rect(0, 0, w, 1080), new Color(0.01f, 0f, 0.03f, 0.75f));
            MenuRain.DrawOnPanel(w);
            motion.BeginPanel();

            const float panelW = 1080f;
            // The panel is 1080 units wide and centred horizontally, whatever w is.
            Rect panel = new Rect(w * 0.5f - panelW / 2f, 110f, panelW, 860f);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.95f));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4f), Magenta);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4f, panel.width, 4f), Cyan);
            NeonGui.FlickerGlow(new Rect(panel.x, panel.y + 20f, panel.width, 70f), "SETTINGS", title, Magenta, 2);

            // Tabs
            float tabW = Mathf.Min(200f, (panel.width - 60f) / Tabs.Length);
            // Centres the tab strip. With 6 tabs, tabW is min(200, 1020/6) = 170, the strip is
            // 1020 wide, and it starts 30 units in from the panel edge.
            float tabX = panel.x + (panel.width - tabW * Tabs.Length) / 2f;
            float tabY = panel.y + 110f;
            for (int i = 0; i < Tabs.Length; i++)
            {
                Rect r = new Rect(tabX + i * tabW, tabY, tabW - 10f, 52f);
                NeonGui.Box(r, new Color(1f, 1f, 1f, 0.04f));
                NeonGui.Box(new Rect(r.x, r.yMax - 3f, r.width, 3f), new Color(1f, 1f, 1f, 0.12f));
            }
            // The highlight glides toward the selected tab's rectangle instead of jumping to it.
            var tabMark = motion.Glide(new Rect(tabX + tab * tabW, tabY, tabW - 10f, 52f));
            NeonGui.Box(tabMark, new Color(Cyan.r, Cyan.g, Cyan.b, 0.15f));
            NeonGui.Box(new Rect(tabMark.x, tabMark.yMax - 3f, tabMark.width, 3f), Cyan);
            for (int i = 0; i < Tabs.Length; i++)
            {
                Rect r = new Rect(tabX + i * tabW, tabY, tabW - 10f, 52f);
                bool selected = i == tab;
                NeonGui.Text(r, Tabs[i], tabStyle, selected ? Cyan : Dim);
                // Clicking a tab switches to it and consumes the click.
                if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    SwitchTab(i);
                    Event.current.Use();
                }
            }

            // Rows.
            float rowY = tabY + 90f;
            // Rows with a pad column get headings over the keyboard and pad columns.
            if (rows.Count > 0 && rows[0].Pad != null)
            {
                // Headings for the controls tab, which is the only tab whose first row has a Pad
                // prompt.
                var smallStyle = NeonGui.Derive(small, NeonGui.Readable(18), TextAnchor.MiddleLeft);
                // Works out to panel.x + 620, where the key text of each row starts (value.x +
                // 40). The pad heading at colX + 190 matches each row's pad text at value.x + 230.
                float colX = panel.x + 70f + (panel.width - 140f) - 430f + 40f;
                NeonGui.Text(new Rect(colX, rowY - 30f, 180f, 26f), "KEYBOARD", smallStyle, Dim);
                NeonGui.Text(new Rect(colX + 190f, rowY - 30f, 200f, 26f), InputPrompts.PadName, smallStyle, Dim);
                // The controller readout: cyan with a pad connected, magenta without.
                var padColor = Gamepad.all.Count > 0 ? Cyan : Magenta;
                // Controller summary on the left, cyan with at least one pad connected and magenta
                // with none.
                NeonGui.Text(new Rect(panel.x + 94f, rowY - 30f, 420f, 26f), PadStatus.Summary(), smallStyle, padColor);
            }
            // Spacing is 54 for more than 9 rows and 62 otherwise. Ten rows therefore fit
            // unscrolled at 54, and eleven scroll with 9 showing.
            float step = rows.Count > ScrollRows ? 54f : 62f;
            int visible = rows.Count > MaxRows ? ScrollRows : rows.Count;
            // Keeps the window in range, then moves it just far enough to show the selection. With
            // 12 rows, 9 visible and row 10 selected, first becomes 2.
            first = Mathf.Clamp(first, 0, rows.Count - visible);
            if (row < first) first = row;
            if (row >= first + visible) first = row - visible + 1;

            Rect rowArea = new Rect(panel.x + 70f, rowY, panel.width - 140f, visible * step - 8f);
            if (visible < rows.Count)
            {
                // The wheel moves the window one row at a time and pulls the selection into it.
                if (Event.current.type == EventType.ScrollWheel && rowArea.Contains(Event.current.mousePosition))
                {
                    first = Mathf.Clamp(first + (Event.current.delta.y > 0 ? 1 : -1), 0, rows.Count - visible);
                    row = Mathf.Clamp(row, first, first + visible - 1);
                    Event.current.Use();
                }
                // A thin bar showing how much of the list is above and below.
                Rect track = new Rect(rowArea.xMax + 22f, rowArea.y, 4f, rowArea.height);
                NeonGui.Box(track, new Color(1f, 1f, 1f, 0.08f));
                // Thumb size is proportional to the share visible, and its position is first /
                // (rows.Count - visible). The divisor is non-zero because this block runs only
                // when visible < rows.Count.
                float thumb = track.height * visible / rows.Count;
                NeonGui.Box(new Rect(track.x, track.y + (track.height - thumb) * first / (rows.Count - visible), track.width, thumb),
                    new Color(Cyan.r, Cyan.g, Cyan.b, 0.7f));
            }
            // Pulse runs between 0.1 and 1.0.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            // The pointer follows the mouse between rows, except while a key is being rebound.
            for (int i = first; i < first + visible && rebinding == null; i++)
            {
                Rect band = new Rect(panel.x + 70f, rowY + (i - first) * step, panel.width - 140f, step - 8f);
                // Hover selects a row only when motion.MovedOnto reports it, and the loop is
                // skipped while a key is being rebound.
                if (i != row && motion.MovedOnto(band))
                {
                    row = i;
                    MenuSounds.Play(MenuSound.Move);
                }
            }

            if (rows.Count > 0)
            {
                // The selection band glides to the selected row's slot inside the visible window.
                Rect at = motion.Glide(new Rect(panel.x + 70f, rowY + (row - first) * step, panel.width - 140f, step - 8f), 1);
                NeonGui.Box(at, new Color(Cyan.r, Cyan.g, Cyan.b, 0.08f));
                NeonGui.Box(new Rect(at.x, at.y + 8f, 5f, at.height - 16f), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
            }

            for (int i = first; i < first + visible; i++)
            {
                var r = rows[i];
                // Each line uses the running rowY, which advances by step at the end of the loop.
                Rect line = new Rect(panel.x + 70f, rowY, panel.width - 140f, step - 8f);
                bool selected = i == row;
                NeonGui.Text(new Rect(line.x + 24f, line.y, 400f, line.height), r.Label, rowStyle, selected ? Color.white : Dim);

                // Keyboard and pad sit in two columns under the headings further up.
                Rect value = new Rect(line.xMax - 430f, line.y, 400f, line.height);
                // Slider rows draw a bar with the percentage beside it, and plain rows draw text.
                if (r.Slider != null)
                {
                    Rect bar = new Rect(value.x + 40f, value.y + 22f, 240f, 10f);
                    NeonGui.Bar(bar, r.Slider(), selected ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.6f));
                    NeonGui.Text(new Rect(bar.xMax + 10f, value.y, 80f, value.height), r.Value(), valueStyle, selected ? Color.white : Dim);
                }
                else
                {
                    // The pulsing magenta marks the row waiting for a key; it applies only on the
                    // controls tab.
                    bool waiting = rebinding != null && selected && tab == 4;
                    NeonGui.Text(new Rect(value.x + 40f, value.y, r.Pad != null ? 180f : 320f, value.height), r.Value(), valueStyle,
                        waiting ? new Color(Magenta.r, Magenta.g, Magenta.b, pulse) : selected ? Cyan : Color.white);
                    if (r.Pad != null)
                        NeonGui.Text(new Rect(value.x + 230f, value.y, 200f, value.height), r.Pad(), valueStyle, selected ? Cyan : Color.white);
                }

                // Clickable arrows appear only on rows that can step.
                if (r.Change != null)
                {
                    Rect arrowL = new Rect(value.x, value.y, 40f, value.height);
                    Rect arrowR = new Rect(value.xMax - 40f, value.y, 40f, value.height);
                    NeonGui.Text(arrowL, "<", valueStyle, selected ? Cyan : Dim);
                    NeonGui.Text(arrowR, ">", valueStyle, selected ? Cyan : Dim);
                    if (Event.current.type == EventType.MouseDown && arrowL.Contains(Event.current.mousePosition))
                    {
                        row = i;
                        r.Change(-1);
                        S.Save();
                        MenuSounds.Play(MenuSound.Change);
                        Event.current.Use();
                    }
                    if (Event.current.type == EventType.MouseDown && arrowR.Contains(Event.current.mousePosition))
                    {
                        row = i;
                        r.Change(1);
                        S.Save();
                        MenuSounds.Play(MenuSound.Change);
                        Event.current.Use();
                    }
                }

                // The arrow handlers call Event.current.Use(), which marks the event used, so a
                // click on an arrow doesn't also activate the row here.
                if (Event.current.type == EventType.MouseDown && line.Contains(Event.current.mousePosition))
                {
                    row = i;
                    if (r.Activate != null)
                    {
                        r.Activate();
                        S.Save();
                        MenuSounds.Play(MenuSound.Confirm);
                    }
                    Event.current.Use();
                }

                rowY += step;
            }

            // The FULL GAME row on the last tab shows the licence's state in place of a fixed hint.
            string rowHint = rows.Count > 0
                ? rows[row].Label == "FULL GAME" && tab == Tabs.Length - 1 ? KeyHint() : rows[row].LiveHint?.Invoke() ?? rows[row].Hint
                : null;
            // The hint is chosen in this order: KeyHint for the FULL GAME row on the last tab,
            // then LiveHint, then the fixed Hint. An empty result draws nothing.
            if (!string.IsNullOrEmpty(rowHint))
                NeonGui.Text(new Rect(panel.x + 40f, panel.yMax - 172f, panel.width - 80f, 92f), rowHint,
                    NeonGui.Derive(hintStyle, NeonGui.Readable(20)), new Color(Magenta.r, Magenta.g, Magenta.b, 0.85f));

            // The controls for the keyboard or the pad, whichever is in use.
            string hint = typingKey ? "TYPE OR PASTE (CTRL+V) YOUR PRODUCT KEY   ·   ENTER  UNLOCK   ·   ESC  CANCEL"
                : rebinding != null ? "PRESS THE NEW KEY   ·   ESC  CANCEL"
                : InputPrompts.Either(
                    "↑ ↓  SELECT   ·   ← →  CHANGE   ·   ENTER  TOGGLE / REBIND   ·   TAB  NEXT TAB   ·   ESC  BACK",
                    $"↑ ↓  SELECT   ·   ← →  CHANGE   ·   {InputPrompts.Confirm}  TOGGLE   ·   {InputPrompts.Bumpers}  TAB   ·   {InputPrompts.Back}  BACK");
            // The bottom prompt matches the current sub-state, or the input device in use.
            NeonGui.Text(new Rect(panel.x - 150f, panel.yMax - 60f, panel.width + 300f, 30f), hint, small, new Color(Dim.r, Dim.g, Dim.b, 0.65f));
            motion.EndPanel();

            // The back button leaves one layer at a time: key entry first, then a pending rebind,
            // and only then the menu.
            if (NeonGui.BackButton("BACK"))
            {
                MenuSounds.Play(MenuSound.Back);
                if (typingKey) StopTypingKey();
                else if (rebinding != null) rebinding = null; else Close();
            }
        }

        /// <summary>
        /// Any mode other than the two fullscreen ones reads WINDOWED.
        /// </summary>
        internal static string ModeName(FullScreenMode m) => m switch
        {
            FullScreenMode.ExclusiveFullScreen => "FULLSCREEN",
            FullScreenMode.FullScreenWindow => "BORDERLESS",
            _ => "WINDOWED",
        };

        /// <summary>
        /// Removes "HDRP" from the engine's level name and upper-cases the rest, so "High HDRP"
        /// shows as "HIGH".
        /// </summary>
        internal static string QualityName(string n) => n.Replace("HDRP", "").Trim().ToUpperInvariant();
    }
}
