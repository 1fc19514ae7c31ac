/*
 * Assembles a race scene when the component wakes. It reads developer command-line overrides into
 * settings, builds the selected track's geometry and scenery, picks which field members take the
 * grid, creates and tunes their craft, then attaches cameras, weather, HUD, menus and any
 * requested test captures. The static Field table ties each index to a name and colours; lineups
 * are lists of these indices, with 0 the local player, 6 the second split-screen player and 1 to 5
 * the rivals. Lineup picks the order from a replay, the mode, a saved race or the qualified field,
 * while BuildOnlineField builds from a network session's plan instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>
    /// Builds the race: track, city, racers and the actors that follow
    /// them.
    /// </summary>
    public class RaceWorld : MonoBehaviour
    {
        /// <summary>The materials the current track was built with</summary>
        public static WorldMaterials ActiveMaterials { get; private set; }

        /// <summary>
        /// Static, so it survives scene reloads: it makes sure only one quit handler is registered
        /// to restore the quality level, however many races a session builds.
        /// </summary>
        private static bool qualityRestore;

        /// <summary>
        /// Maps a name read from a replay, save or progression list onto the name used in Field;
        /// any name not listed passes through unchanged, so lookups against Field still fail for
        /// truly unknown names.
        /// </summary>
        private static string CurrentName(string saved) => saved switch
        {
            "Redline" => "Patriot",
            "Ghostline" => "Cowboy",
            _                     => saved
        };

        /// <summary>Paint and glow of a field member, by name. Unknown names give
        /// a black paint with a white glow</summary>
        public static (Color paint, Color glow) Livery(string name)
        {
            // Linear search in table order; the first entry whose name matches exactly
            // (case-sensitive) wins.
            foreach ((string n, Color paint, Color glow) in Field)
                if (n == name) return (paint, glow);
            return (Color.black, Color.white);
        }

        /// <summary>
        /// Scene-assigned material set; Awake asks it for the variant matching the selected track's
        /// theme.
        /// </summary>
        public WorldMaterials Materials;

        /// <summary>
        /// The index of each entry is its identity everywhere else: lineups, GlowFor, seat mapping,
        /// AI skill and lane offsets all key on it. Index 0 is the local player, 6 the second
        /// player, 1 to 5 the rivals, so reordering entries changes every racer's behaviour.
        /// </summary>
        private static readonly (string name, Color paint, Color glow)[] Field =
        {
            ("You",        new Color(0.02f, 0.02f, 0.025f), new Color(0.15f, 0.9f, 1f)),
            ("Rebel",      new Color(0.45f, 0.02f, 0.25f),  new Color(1f, 0.2f, 0.8f)),
            ("Patriot",    new Color(0.5f, 0.03f, 0.03f),   new Color(1f, 0.15f, 0.1f)),
            ("Cowboy",     new Color(0.75f, 0.76f, 0.8f),   new Color(0.25f, 1f, 0.2f)),
            ("Nightshade", new Color(0.18f, 0.05f, 0.4f),   new Color(0.6f, 0.25f, 1f)),
            ("Mustang",    new Color(0.55f, 0.32f, 0.02f),  new Color(1f, 0.6f, 0.1f)),
            ("Player 2",   new Color(0.03f, 0.03f, 0.07f),  new Color(1f, 0.86f, 0.1f))
        };

        /// <summary>
        /// Each of the four themed glow tables has seven entries, one per Field index, and is read
        /// directly by index in GlowFor, so they must stay the same length as Field.
        /// </summary>
        private static readonly Color[] BlueGlow  =
        {
            new Color(0.5f, 0.8f, 1f), new Color(0.1f, 0.3f, 1f),  new Color(0.25f, 0.55f, 1f),
            new Color(0.75f, 0.85f, 1f), new Color(0.15f, 0.2f, 1f), new Color(0.35f, 0.65f, 1f),
            new Color(0.05f, 0.4f, 0.9f)
        };
        private static readonly Color[] PinkGlow  =
        {
            new Color(1f, 0.6f, 0.82f), new Color(1f, 0.1f, 0.5f),  new Color(1f, 0.35f, 0.65f),
            new Color(1f, 0.8f, 0.9f),  new Color(1f, 0.15f, 0.4f), new Color(1f, 0.45f, 0.72f),
            new Color(1f, 0.25f, 0.58f)
        };
        private static readonly Color[] GreenGlow =
        {
            new Color(0.55f, 1f, 0.65f), new Color(0.1f, 1f, 0.3f), new Color(0.3f, 1f, 0.45f),
            new Color(0.8f, 1f, 0.85f), new Color(0.05f, 0.85f, 0.35f), new Color(0.4f, 1f, 0.25f),
            new Color(0.2f, 0.95f, 0.5f)
        };
        private static readonly Color[] GoldGlow  =
        {
            new Color(1f, 0.88f, 0.5f), new Color(1f, 0.78f, 0.22f), new Color(1f, 0.82f, 0.35f),
            new Color(1f, 0.95f, 0.75f), new Color(1f, 0.75f, 0.18f), new Color(1f, 0.86f, 0.2f),
            new Color(1f, 0.8f, 0.45f)
        };

        /// <summary>
        /// For the four themes with their own table, the field index picks the glow. For other
        /// themes it steps through the theme palette three colours at a time, offset by one: with a
        /// five-colour palette, field index 2 gives (2*3+1)%5 = 2. A theme with no palette falls
        /// back to the racer's own glow.
        /// </summary>
        private static Color GlowFor(TrackTheme theme, int fieldIndex, Color accent) => theme switch
        {
            TrackTheme.Coast      => BlueGlow[fieldIndex],
            TrackTheme.Miami      => PinkGlow[fieldIndex],
            TrackTheme.NewOrleans => GreenGlow[fieldIndex],
            TrackTheme.Vegas      => GoldGlow[fieldIndex],
            _ => WorldMaterials.PaletteFor(theme) is {} palette
                     ? palette[(fieldIndex * 3 + 1) % palette.Length]
                     : accent
        };
        /// <summary>
        /// Optional; when unassigned, Awake falls back to Camera.main for the chase camera,
        /// recorder and capture tools.
        /// </summary>
        public Camera MainCamera;
        /// <summary>
        /// Handed to the chase camera, but cleared again in split screen, and skipped when
        /// searching for the scene's global volume for night weather.
        /// </summary>
        public Volume BoostVolume;

        /// <summary>
        /// Field index of the second player; the seat mapping in Awake turns it into seat 1.
        /// </summary>
        private const int SecondPlayer = 6;
        /// <summary>
        /// Applied only to looping tracks; a point-to-point spline always runs a single lap.
        /// </summary>
        public int Laps = 3;

        /// <summary>How many cars take the grid: a circuit's qualifying places,
        /// else the city field</summary>
        public static int FieldSize(TrackDef def)
            => def.UnlockedBy != null ? def.QualifyingPlaces : CityFieldSize;

        /// <summary>
        /// Size of the field on the city tracks</summary>
        private const int CityFieldSize = 6;

        /// <summary>
        /// Order matters throughout: dev flags and settings are resolved first, then the track and
        /// scenery, then the RaceManager, then racers, then the AI links to players, and only then
        /// the cameras and UI that read race.Player and race.Player2.
        /// </summary>
        private void Awake()
        {
            // Real time, not scaled game time, so the logged build duration is unaffected by any
            // time scale in effect.
            float setupStart = Time.realtimeSinceStartup;
            AudioMix.BeginFadeIn();
            StartupRecorder.StartIfRequested(MainCamera != null ? MainCamera : Camera.main);
            Tracks.ApplyDevArgs();
            // The frame-count check limits this log line to the first scene load of the process.
            if (Edition.QA && Time.frameCount < 2)
                Debug.Log($"[ZalveZo] QA player {Edition.Version}: the full game, demo {Edition.IsDemo}");
            if (DevArgs.Has("-neonTimeTrial"))
                RaceManager.TimeTrial = true;
            // Later flags override earlier ones: split screen turns time trial off, and an online
            // dev start turns both off.
            if (DevArgs.Has("-neonSplit"))
            {
                RaceManager.SplitScreen = true;
                RaceManager.TimeTrial = false;
            }
            if (NetSession.DevStartsOnline)
            {
                RaceManager.Online = true;
                RaceManager.SplitScreen = RaceManager.TimeTrial = false;
            }

            {
                // Each value flag reads the argument that follows it; a missing or unparsable
                // value leaves the setting alone. Parsing uses the invariant culture so "1.2"
                // works whatever the system locale.
                int i = Array.IndexOf(DevArgs.All, "-neonHudSize");
                if (i >= 0 && i + 1 < DevArgs.All.Length
                    && float.TryParse(DevArgs.All[i + 1], NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float v))
                    GameSettings.Current.HudSize = Mathf.Clamp(v, 1f, 1.3f);
            }

            {
                // Density is clamped to 0.1..1, so "-zalveZoDensity 0" still gives a light rain
                // rather than none.
                int i = Array.IndexOf(DevArgs.All, "-zalveZoDensity");
                if (i >= 0 && i + 1 < DevArgs.All.Length
                    && float.TryParse(DevArgs.All[i + 1], NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float v))
                    GameSettings.Current.RainDensity = Mathf.Clamp(v, 0.1f, 1f);
            }

            if (DevArgs.Has("-neonNoChromatic"))
                GameSettings.Current.ChromaticAberration = false;

            {
                int quality = Array.IndexOf(DevArgs.All, "-neonQuality");
                if (quality >= 0 && quality + 1 < DevArgs.All.Length)
                {
                    // Matches the first quality level whose name contains the argument, ignoring
                    // case, so a partial name is enough; an argument matching no level changes
                    // nothing.
                    int m = Array.FindIndex(QualitySettings.names,
                        n => n.IndexOf(DevArgs.All[quality + 1], StringComparison.OrdinalIgnoreCase) >= 0);
                    if (m >= 0)
                    {
                        GameSettings.Current.QualityLevel = m;
                        if (!qualityRestore)
                        {
                            // A dev override, not a player's setting: put the level back on quit
                            qualityRestore = true;
                            // Captured before ApplyAll runs further down, so the lambda restores
                            // the level that was active when the override first took effect.
                            int before = QualitySettings.GetQualityLevel();
                            Application.quitting += () => QualitySettings.SetQualityLevel(before, false);
                        }
                    }
                }
            }

            {
                int scale = Array.IndexOf(DevArgs.All, "-neonRenderScale");
                // The value is a percentage: 75 becomes 0.75, while 200 or 30 clamp to 1 and 0.5.
                if (scale >= 0 && scale + 1 < DevArgs.All.Length
                    && float.TryParse(DevArgs.All[scale + 1], NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float percent))
                    GameSettings.Current.RenderScale = Mathf.Clamp(percent / 100f, 0.5f, 1f);
            }

            if (DevArgs.Has("-neonNoDlss"))
                GameSettings.Current.Dlss = false;

            if (DevArgs.Has("-neonUncapped"))
            {
                GameSettings.Current.VSync = false;
                GameSettings.Current.FrameCapIndex = 0;   // the uncapped entry
            }

            // Only flags that touch rendering need the settings pushed to the engine now; a final
            // ApplyAll runs again once the scene is built.
            if (Array.IndexOf(DevArgs.All, "-neonQuality") >= 0
                || Array.IndexOf(DevArgs.All, "-neonRenderScale") >= 0
                || DevArgs.Has("-neonNoDlss") || DevArgs.Has("-neonUncapped"))
                GameSettings.Current.ApplyAll(false);
            // Presence of any override flag marks the settings as applying to this run only, even
            // when its value failed to parse.
            if (Array.IndexOf(DevArgs.All, "-neonHudSize") >= 0
                || Array.IndexOf(DevArgs.All, "-zalveZoDensity") >= 0
                || Array.IndexOf(DevArgs.All, "-neonQuality") >= 0
                || Array.IndexOf(DevArgs.All, "-neonRenderScale") >= 0
                || DevArgs.Has("-neonNoChromatic")
                || DevArgs.Has("-neonNoDlss") || DevArgs.Has("-neonUncapped"))
                GameSettings.RunOnly = true;

            // Each test or capture helper checks its own command-line request; without one these
            // calls do nothing visible here.
            AutoCapture.ApplyDevArgs();
            SaveResumeTest.StartIfRequested();
            ResultsTest.StartIfRequested();
            FinishShots.StartIfRequested();
            GridHoldTest.StartIfRequested();
            IntroShots.StartIfRequested();
            TrackDump.StartIfRequested();
            GapTest.StartIfRequested();
            PaceTest.StartIfRequested();
            GhostTest.StartIfRequested();
            DroneTest.StartIfRequested();
            TitleShots.StartIfRequested();
            ReplayTest.StartIfRequested();
            BrowseTest.StartIfRequested();
            KeyArt.StartIfRequested();
            PhotoTest.StartIfRequested();
            SplitTest.StartIfRequested();
            PadDropTest.StartIfRequested();
            NetTest.StartIfRequested();
            LobbyTest.StartIfRequested();
            NetRaceTest.StartIfRequested();
            SteamTest.StartIfRequested();
            LicenceTest.StartIfRequested();
            // Handling is stepped at 90 Hz
            Time.fixedDeltaTime = 1f / 90f;

            // ActiveMaterials is published before any builder runs, so code reached from the
            // builders that reads it sees this track's materials.
            TrackDef def = Tracks.Selected;
            NeonTheme.Current = def.Theme;
            WorldMaterials mats = Materials.ForTheme(def.Theme);
            ActiveMaterials = mats;
            TrackSpline spline = def.BuildSpline();

            // Falls back to the default layer if the project defines no "Track" layer, so the
            // track still builds.
            int layer = LayerMask.NameToLayer("Track");
            if (layer < 0) layer = 0;
            List<BoostPadInfo> pads = TrackBuilder.Build(spline, def, mats, transform, layer);
            // Only the city builder supplies flag mounts; every other theme leaves this empty for
            // FlagBuilder.
            List<FlagMount> mounts = new List<FlagMount>();
            if (def.Theme == TrackTheme.City)
            {
                CityBuilder city = new CityBuilder(spline, mats, transform, def.Seed);
                city.Build();
                mounts = city.FlagMounts;
                // The vents use Seed + 1 so their random layout differs from the city's while
                // staying repeatable for the same track.
                SteamVents.Build(spline, mats, transform, def.Seed + 1);
            }
            else if (def.Theme == TrackTheme.Coast)
            {
                new CoastBuilder(spline, mats, transform, def.Seed).Build();
            }
            else if (def.Theme == TrackTheme.Miami)
            {
                new MiamiBuilder(spline, mats, transform, def.Seed).Build();
            }
            else if (def.Theme == TrackTheme.NewOrleans)
            {
                new NewOrleansBuilder(spline, mats, transform, def.Seed).Build();
                SteamVents.Build(spline, mats, transform, def.Seed + 1);
            }
            else if (def.Theme == TrackTheme.Vegas)
            {
                new VegasBuilder(spline, mats, transform, def.Seed).Build();
            }
            else if (def.Theme == TrackTheme.River)
            {
                new CanyonBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Ridge)
            {
                new RidgeBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Snow)
            {
                new MountainBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Lake)
            {
                new LakeBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Mud)
            {
                new BayouBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Titan)
            {
                new TitanBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Moon)
            {
                new MoonBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Mars)
            {
                new MarsBuilder(spline, mats, transform, def).Build();
            }
            else if (def.Theme == TrackTheme.Ring)
            {
                new RingBuilder(spline, mats, transform, def).Build();
            }
            else
            {
                // Any theme not matched above, including Asteroid, gets the asteroid scenery.
                new AsteroidBuilder(spline, mats, transform, def).Build();
            }

            // The last argument is true only for the City and Coast themes.
            FlagBuilder.Build(spline, mats, transform, mounts,
                              def.Theme == TrackTheme.City || def.Theme == TrackTheme.Coast);
            TrackTitle.Build(spline, def, mats, transform);
            // Called after all geometry is built, before racers are placed.
            TrackSurface.ForgetCourse();

            // The road audit's time is left out of the build time logged below
            float auditMs = 0f;
            // The audit's duration is measured separately so the final log can subtract it from
            // the build time.
            if (DevArgs.Has("-neonRoadAudit"))
            {
                float auditStart = Time.realtimeSinceStartup;
                RoadAudit.Run(transform, spline);
                auditMs = (Time.realtimeSinceStartup - auditStart) * 1000f;
            }

            RaceManager race = gameObject.AddComponent<RaceManager>();
            race.Laps = spline.Loop ? Laps : 1;
            // Init must come before AddRacer, and race.Pads is only read afterwards by the AI
            // drivers.
            race.Init(spline, pads, def);

            Transform root = new GameObject("Racers").transform;

            // Online builds the field from the session's plan instead of the
            // local lineup below
            HoverCraft onlinePlayer = null;
            HoverCraft seat1 = null;
            // When an online race is planned, BuildOnlineField creates every racer and the lineup
            // below is empty, so the offline loop adds nothing.
            bool online = NetRace.Planned;
            if (online)
                onlinePlayer = BuildOnlineField(race, NetSession.Current, def, spline, mats, root);

            List<int> lineup = online ? new List<int>() : Lineup(def);
            int fieldCount = lineup.Count;
            // The split-screen lineup is the only one that contains index 6, so this is true
            // exactly when two local players race.
            bool displacing = lineup.Contains(SecondPlayer);

            for (int i = 0; i < fieldCount; i++)
            {
                int f = lineup[i];
                var entry = Field[f];
                string racerName = entry.name;
                Color paint = entry.paint;
                Color glow = entry.glow;
                bool isYou = f == 0;
                // Maps field index to input seat: 0 becomes seat 0, 6 seat 1, every rival -1.
                int seat = f switch { SecondPlayer => 1, 0 => 0, _ => -1 };
                if (displacing && isYou) racerName = "Player 1";
                var replay = ReplayLibrary.Pending?.Info;
                // A pending replay's stored paint and glow indices are clamped into the garage
                // tables, so an out-of-range index shows the nearest entry instead of throwing.
                if (isYou && replay is not null)
                {
                    paint = Garage.Paints[Mathf.Clamp(replay.Paint, 0, Garage.Paints.Length - 1)].Colour;
                    glow  = Garage.Glows[Mathf.Clamp(replay.Glow, 0, Garage.Glows.Length - 1)].Colour;
                }
                else if (isYou)
                {
                    paint = Garage.PaintColour;
                    glow = Garage.GlowColour;
                }
                // Players keep their own glow as accent; rivals take the theme's glow for their
                // field index.
                Color accent = seat >= 0 ? glow : GlowFor(def.Theme, f, glow);

                HoverCraft craft = CraftFactory.Create(racerName, paint, accent, mats, root, f);
                // AccentColor always keeps the racer's own glow, even when the accent passed to
                // Create came from the theme.
                craft.AccentColor = glow;
                if (isYou)
                {
                    CraftFactory.Restyle(craft, paint, accent,
                                         replay is not null ? replay.Livery : Garage.LiveryIndex);
                    // The garage's chassis sets the stats; a replay's own
                    // chassis, where it names one, sets the look
                    Chassis cc = Garage.CurrentChassis;
                    // Stats always come from the garage's current chassis, so a replay is raced
                    // with today's handling even when it shows another chassis.
                    cc.ApplyTo(craft);
                    CraftFactory.SetChassisLook(craft, replay?.Chassis ?? cc.Name);
                    Debug.Log($"[ZalveZo] Player chassis {cc.Name}: top speed {craft.MaxSpeed:F1}, " +
                              $"turn {craft.TurnRate:F2}, grip {craft.Grip:F2}");
                }
                else if (seat == 1)
                {
                    // Player Two flies the first preset; the garage
                    // belongs to seat one
                    Garage.Presets[0].ApplyTo(craft);
                    CraftFactory.SetChassisLook(craft, Garage.Presets[0].Name);
                }
                else
                {
                    // A rival with no driver profile keeps the look CraftFactory gave it at
                    // creation.
                    DriverProfile driver = Drivers.For(racerName);
                    if (driver is not null)
                        CraftFactory.SetChassisLook(craft, driver.Chassis);
                }

                // Circuits and split screen grid in lineup order. On the city layout the player
                // takes row min(3, count - 1) and rivals close up around it: with six cars, Rebel,
                // Patriot and Cowboy take rows 0 to 2, the player row 3, Nightshade and Mustang
                // rows 4 and 5.
                int fieldRow = def.UnlockedBy != null || displacing
                                   ? i
                                   : isYou ? Mathf.Min(3, fieldCount - 1) : (f <= 3 ? f - 1 : f);
                if (seat >= 0)
                {
                    // Only the seat-0 craft is stored in onlinePlayer; the chase camera, rain and
                    // replay tools below follow it even offline.
                    craft.Input = new PlayerCraftInput(seat);
                    if (seat == 0) onlinePlayer = craft;
                    else seat1 = craft;
                }
                else
                {
                    RivalPace pace = RivalPace.Current;
                    // Skill falls linearly from 1 for field index 1 to pace.SlowestSkill for index
                    // 5. Lerp clamps its factor, so indices outside that span hold the end values.
                    // Drag races override this with 1.
                    float skill = Mathf.Lerp(1f, pace.SlowestSkill, (f - 1) / 4f);
                    if (def.Drag) skill = 1f;
                    DriverStyle style = Drivers.StyleOf(racerName);
                    // Lane offset cycles with the field index: 1 and 4 get 0, 2 and 5 get 0.8, 3
                    // gets -0.8.
                    craft.Input = new AIDriver(spline, skill, (f % 3 - 1) * 0.8f, f, pace, style)
                                  { Pads = race.Pads };
                    // Top speed scales with skill between 0.95 and 1.02 of the craft's own value,
                    // then by the pace and driver-style multipliers; drag races skip the pace
                    // multiplier.
                    craft.MaxSpeed *= Mathf.Lerp(0.95f, 1.02f, skill)
                                      * (def.Drag ? 1f : pace.TopSpeed) * style.TopSpeed;
                }
                ApplyGravity(craft, def);
                // The last argument is set only for split-screen players: fieldCount - 2 is the
                // lineup position of the first player entry, since both players sit after the
                // rivals; everyone else passes -1.
                race.AddRacer(craft, seat, fieldRow, displacing && seat >= 0 ? fieldCount - 2 : -1);
            }

            // Rivals learn their own state and who the players are
            foreach (RacerState r in race.Racers)
                if (r.Craft.Input is AIDriver ai)
                {
                    // This runs after the loop because race.Player and race.Player2 exist only
                    // once every racer has been added.
                    ai.Self = r;
                    ai.Leader = race.Player;
                    ai.SecondLeader = race.Player2;
                }

            Camera cam = MainCamera != null ? MainCamera : Camera.main;
            ChaseCamera chase = cam.gameObject.GetOrAdd<ChaseCamera>();
            chase.BoostVolume = BoostVolume;
            chase.Track = spline;
            // Online this is the local player's craft; offline it is the seat-0 craft set in the
            // loop.
            chase.AttachTo(onlinePlayer);
            cam.gameObject.GetOrAdd<DroneCamera>().Init(race, chase);

            RainSystem rain = cam.gameObject.GetOrAdd<RainSystem>();
            // Themes without a special weather style get ordinary rain.
            var rainStyle = def.Theme switch
            {
                TrackTheme.Titan => RainSystem.Style.Methane,
                TrackTheme.Mars  => RainSystem.Style.Dust,
                TrackTheme.Moon or TrackTheme.Asteroid => RainSystem.Style.Meteors,
                TrackTheme.Ridge => RainSystem.Style.Drizzle,
                _                => RainSystem.Style.Rain
            };
            // Space tracks get no house glow
            Color? houseGlow = def.Set == TrackSet.Space ? null : NeonTheme.AccentFor(def.Theme);
            // The rain follows the body of the craft the chase camera is attached to, and receives
            // the track's spin-gravity flag and the house glow.
            rain.Init(cam.transform, onlinePlayer.Body, spline, mats.RainStreak, mats.Splash,
                rainStyle, def.SpinGravity, houseGlow);

            // Night weather for the themes that have a preset
            NightWeather.Preset? sky = NightWeather.For(def.Theme);
            // Themes without a weather preset keep the scene's own sky and lighting.
            if (sky != null)
                gameObject.AddComponent<NightWeather>().Init(
                    sky.Value, FindGlobalVolume(), FindMoon());

            RaceHud hud = gameObject.AddComponent<RaceHud>();
            hud.Race = race;
            gameObject.AddComponent<RaceAudio>().Init(race, cam.transform);
            gameObject.AddComponent<Rumble>().Init(race, 0);
            GameMusic.Attach(race);

            if (race.Player2 != null)
            {
                // The boost volume is dropped from the chase camera when a second player is
                // present.
                chase.BoostVolume = null;
                Camera right = gameObject.AddComponent<SplitScreen>()
                                         .Init(race, cam, chase, seat1);
                RainSystem rain2 = right.gameObject.AddComponent<RainSystem>();
                rain2.Init(right.transform, seat1.Body, spline,
                           mats.RainStreak, mats.Splash, rainStyle, def.SpinGravity, houseGlow);
                // The two rain systems go on separate layers, so each camera's rain can be kept
                // apart from the other's.
                rain.SetLayer(29);
                rain2.SetLayer(30);
                RaceHud hud2 = gameObject.AddComponent<RaceHud>();
                hud2.Race = race;
                hud2.Seat = 1;
                gameObject.AddComponent<Rumble>().Init(race, 1);
            }

            gameObject.AddComponent<TitleScreen>().Init(race, chase, cam.transform, def);

            PhotoMode photoMode = gameObject.AddComponent<PhotoMode>();
            photoMode.Init(race, cam);
            gameObject.AddComponent<PauseMenu>().Init(race, photoMode);
            gameObject.AddComponent<FinishCelebration>().Init(race, mats);
            gameObject.AddComponent<ResultsScreen>().Init(race);

            ReplayViewer viewer = null;
            // Replay recording, ghosts and hints are only set up for single-screen offline races;
            // online races get name tags and network sync, and split screen gets neither set.
            if (online)
            {
                gameObject.AddComponent<NameTags>().Init(race, cam);
                gameObject.AddComponent<NetRace>().Init(race, NetSession.Current);
            }
            else if (race.Player2 == null)
            {
                ReplayRecorder rec = gameObject.AddComponent<ReplayRecorder>();
                rec.Init(race);
                viewer = gameObject.AddComponent<ReplayViewer>();
                viewer.Init(race, rec, chase, cam.GetComponent<DroneCamera>());
                gameObject.AddComponent<Ghosts>().Init(race, cam.transform, mats);
                gameObject.AddComponent<Hints>().Init(race);
                gameObject.AddComponent<NameTags>().Init(race, cam);
            }

            // Runs after every camera and component exists, so settings such as render scale, HUD
            // size and rain density reach the objects just created.
            GameSettings.Current.ApplyAll(false);

            // Test-only: park the camera at a named view of the scene
            if (ViewShot.Requested(out Vector3 vp, out Vector3 va, out string vf))
                gameObject.AddComponent<ViewShot>().Begin(cam.transform, vp, va, vf);
            // Each requested shot set gets its own AutoCapture component and coroutine, so several
            // can be requested in one run.
            if (AutoCapture.GarageShotRequested(out string gf))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.GarageShots(gf));
            }
            if (AutoCapture.DriversShotRequested(out string df))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.DriversShot(df));
            }
            if (AutoCapture.TitleShotRequested(out string tf))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.TitleShot(tf));
            }
            if (AutoCapture.OnlineShotRequested(out string of))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.OnlineShots(of));
            }
            if (AutoCapture.ModeShotRequested(out string mf))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.ModeShots(mf));
            }
            if (AutoCapture.PauseShotRequested(out string pf))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.PauseShots(pf));
            }
            if (AutoCapture.SettingsShotRequested(out string sf))
            {
                AutoCapture ac = gameObject.AddComponent<AutoCapture>();
                ac.StartCoroutine(ac.SettingsShots(sf));
            }
            // A general capture request takes precedence; a trailer capture starts only when none
            // is requested.
            if (AutoCapture.Requested(out string sp))
                gameObject.AddComponent<AutoCapture>().Begin(sp, race);
            else if (TrailerCapture.Requested(out string tp))
                gameObject.AddComponent<TrailerCapture>().Begin(tp, race, chase,
                                                                GetComponent<TitleScreen>(), hud);

            // Reports the smallest upward tilt among track frames outside loop zones; on
            // spin-gravity tracks no frame is considered, so 1 is logged.
            if (spline.Freeform)
            {
                float leastUp = 1f;
                foreach (TrackFrame fr in spline.Frames)
                    if (fr.Zone != TrackZone.Loop && !def.SpinGravity)
                        leastUp = Mathf.Min(leastUp, fr.Up.y);
                Debug.Log($"[ZalveZo] Freeform: twist {spline.Twist:F1} deg, " +
                          $"least upright frame {leastUp:F2}");
            }

            // Open a pending saved replay
            if (ReplayLibrary.Pending != null)
                viewer.OpenSaved(ReplayLibrary.Pending);

            // auditMs is converted back to seconds before being subtracted from the elapsed real
            // time, then the result is shown in milliseconds.
            Debug.Log($"[ZalveZo] {def.Name} built in " +
                      $"{(Time.realtimeSinceStartup - setupStart - auditMs / 1000f) * 1000f:F0} ms. " +
                      $"Track length {spline.Length:F0} m.");
        }

        /// <summary>
        /// Builds the grid in the order of the session's plan. Codes of 100 and above are AI
        /// rivals, with the field index code - 100 clamped to 1..5 (100 gives Rebel, 109 Mustang).
        /// Lower codes are player slots looked up in the session. Returns the local player's craft,
        /// or null if the local slot is not in the plan.
        /// </summary>
        private static HoverCraft BuildOnlineField(RaceManager race, NetSession session,
            TrackDef def, TrackSpline track, WorldMaterials mats, Transform root)
        {
            // Online fields never come from a save, so the flag is cleared here as Lineup would do
            // offline.
            FieldFromSave = false;
            HoverCraft onlinePlayer = null;
            for (int i = 0; i < session.Plan.Count; i++)
            {
                int code = session.Plan[i];
                HoverCraft craft;
                int seat = -1;
                if (code >= 100)
                {
                    int f = Mathf.Clamp(code - 100, 1, 5);
                    string rn = Field[f].name;
                    Color rp = Field[f].paint, rg = Field[f].glow;
                    craft = CraftFactory.Create(rn, rp, GlowFor(def.Theme, f, rg), mats, root, f);
                    craft.AccentColor = rg;
                    DriverProfile d = Drivers.For(rn);
                    if (d != null) CraftFactory.SetChassisLook(craft, d.Chassis);
                    // Only the host gives rival craft an AI driver; on other peers no input is
                    // assigned here.
                    if (session.IsHost)
                    {
                        RivalPace pace = RivalPace.Current;
                        // Same skill and speed formulas as the offline loop in Awake, so a rival
                        // behaves alike in either mode.
                        float skill = def.Drag ? 1f : Mathf.Lerp(1f, pace.SlowestSkill, (f - 1) / 4f);
                        DriverStyle style = Drivers.StyleOf(rn);
                        craft.Input = new AIDriver(track, skill, (f % 3 - 1) * 0.8f, f, pace, style)
                                      { Pads = race.Pads };
                        craft.MaxSpeed *= Mathf.Lerp(0.95f, 1.02f, skill)
                                          * (def.Drag ? 1f : pace.TopSpeed) * style.TopSpeed;
                    }
                }
                else
                {
                    NetPlayer rp = session.Players.Find(o => o.Slot == code);
                    // Skipping leaves a gap in grid rows and network ids, because both use the
                    // plan position i rather than a running count.
                    if (rp == null) continue;   // somebody left after the lobby froze it
                    Color pp = Garage.Paints[Mathf.Clamp(rp.Paint, 0, Garage.Paints.Length - 1)].Colour,
                          pg = Garage.Glows[Mathf.Clamp(rp.Glow, 0, Garage.Glows.Length - 1)].Colour;
                    craft = CraftFactory.Create(rp.Name, pp, pg, mats, root, 0);
                    craft.AccentColor = pg;
                    CraftFactory.Restyle(craft, pp, pg, rp.Livery);
                    // An unknown or empty chassis name falls back to the first preset.
                    Chassis ch = Array.Find(Garage.Presets, c => c.Name == rp.Chassis)
                                 ?? Garage.Presets[0];
                    ch.ApplyTo(craft);
                    CraftFactory.SetChassisLook(craft, ch.Name);
                    // Only the local slot gets seat 0 and player input; remote players are added
                    // with seat -1 and no input set here.
                    if (code == session.LocalSlot)
                    {
                        seat = 0;
                        craft.Input = new PlayerCraftInput(0);
                        onlinePlayer = craft;
                    }
                }
                ApplyGravity(craft, def);
                RacerState state = race.AddRacer(craft, seat, i, -1);
                // The plan position doubles as the network id, so every peer agrees on it as long
                // as all peers use the same plan.
                state.NetId = i;
            }
            return onlinePlayer;
        }

        /// <summary>Gravity settings for the tracks off the street set</summary>
        private static void ApplyGravity(HoverCraft craft, TrackDef def)
        {
            // City-set tracks leave the craft's own gravity values untouched.
            if (def.Set == TrackSet.City) return;
            craft.AirGravity = def.Gravity;
            // Engineered tracks get no slope pull; others scale the off-road value with the
            // track's gravity relative to 26: gravity 26 gives 14, gravity 13 gives 7.
            craft.SlopeGravity = def.Engineered ? 0f : OffRoadSlopeGravity * def.Gravity / 26f;
            if (!def.Engineered)
            {
                craft.GroundReach = 1.9f;
                craft.MaxPullDown = 8f;
                craft.TrackGravity = 20f;
            }
        }

        /// <summary>
        /// Slope gravity for off-road tracks at a track gravity of 26; ApplyGravity scales it
        /// proportionally.
        /// </summary>
        private const float OffRoadSlopeGravity = 14f;

        /// <summary>
        /// Whether the last lineup came from the saved race rather than the
        /// qualified order
        /// </summary>
        public static bool FieldFromSave { get; private set; }

        /// <summary>
        /// When set, the next lineup ignores the saved race; cleared once read
        /// </summary>
        public static bool IgnoreSavedField;

        /// <summary>
        /// Picks the grid, in order of precedence: a pending replay's racers if every name
        /// resolves, time trial alone, split screen's rivals then both players, the flat city field
        /// 0 to 5, then for circuits a saved race's field if valid and different from the qualified
        /// order, else the qualified order.
        /// </summary>
        private static List<int> Lineup(TrackDef def)
        {
            FieldFromSave = false;
            bool skipSave = IgnoreSavedField;
            // Cleared at the start so the request applies to exactly one call, even when an
            // earlier branch returns before the save is consulted.
            IgnoreSavedField = false;
            string[] names = ReplayLibrary.Pending?.Info.Names;
            if (names is not null)
            {
                var ghosts = new List<int>();
                foreach (string n in names)
                {
                    int f = Array.FindIndex(Field, e => e.name == CurrentName(n));
                    if (f >= 0) ghosts.Add(f);
                }
                // A replay with any unresolved name falls through to the normal rules instead of
                // racing with a partial field.
                if (ghosts.Count == names.Length) return ghosts;
            }
            if (RaceManager.TimeTrial)
            {
                List<int> only = new List<int>();
                only.Add(0);
                return only;
            }
            if (RaceManager.SplitScreen && ReplayLibrary.Pending is null)
            {
                // Split screen: the rivals, then both players
                var split = new List<int>();
                // Rivals count up from index 1, up to FieldSize - 2 of them but at most five: a
                // field size of 6 gives rivals 1 to 4 and six cars in all, a size of 8 gives 1 to
                // 5 and seven.
                for (int i = 1; i <= Mathf.Max(0, FieldSize(def) - 2) && i < 6; i++)
                    split.Add(i);
                split.Add(0);
                split.Add(SecondPlayer);
                return split;
            }
            if (def.UnlockedBy == null)
            {
                var flat = new List<int>();
                for (int i = 0; i < CityFieldSize; i++) flat.Add(i);
                return flat;
            }
            List<int> seeded = QualifiedLineup(def);
            // A saved race's field wins over the qualified order unless told
            // to ignore it
            List<int>? saved = skipSave ? null : SavedLineup(SaveGame.Peek(def));
            // A saved field identical to the seeded one is used without setting FieldFromSave, so
            // the flag means only that the order really differs.
            if (saved is not null && !saved.SequenceEqual(seeded))
            {
                FieldFromSave = true;
                return saved;
            }
            return seeded;
        }

        /// <summary>The saved race's racers as a lineup, or null when there is
        /// no save, a name is unknown or repeated, or the player is missing</summary>
        private static List<int>? SavedLineup(RaceSnapshot save)
        {
            // Rejects the save if any name is unknown or appears twice, or if the player is
            // absent, so a damaged save can never seat the same craft twice.
            if (save is null) return null;
            var lineup = new List<int>();
            foreach (RacerSnapshot r in save.Racers)
            {
                int f = Array.FindIndex(Field, e => e.name == CurrentName(r.Name));
                if (f < 0 || lineup.Contains(f)) return null;
                lineup.Add(f);
            }
            // Only the presence of index 0 is checked; the save's order and size are kept as
            // stored.
            return lineup.Contains(0) ? lineup : null;
        }

        /// <summary>
        /// Takes qualified names in order, skipping unknown and repeated ones, up to
        /// QualifyingPlaces. If the player is missing, the last place is dropped when full and the
        /// player goes at the back. Remaining places are topped up with unused rivals 1 to 5. With
        /// four places and qualifiers Rebel, Patriot, Cowboy, Mustang the result is 1, 2, 3, 0.
        /// </summary>
        private static List<int> QualifiedLineup(TrackDef def)
        {
            var lineup = new List<int>();
            int places = def.QualifyingPlaces;
            string[] qualified = Progression.QualifiedField(def);
            if (qualified != null)
                foreach (string n in qualified)
                {
                    int f = Array.FindIndex(Field, e => e.name == CurrentName(n));
                    if (f >= 0 && !lineup.Contains(f) && lineup.Count < places)
                        lineup.Add(f);
                }
            if (!lineup.Contains(0))
            {
                if (lineup.Count >= places) lineup.RemoveAt(places - 1);
                lineup.Add(0);
            }
            // Fill stops at index 5, so the lineup never exceeds six entries and never includes
            // the second player.
            for (int f = 1; lineup.Count < places && f < 6; f++)
                if (!lineup.Contains(f)) lineup.Add(f);
            return lineup;
        }

        private Volume FindGlobalVolume()
        {
            // Returns the first global Volume found that is not the boost volume; the search is
            // unsorted, so with several candidates which one is returned is not fixed.
            foreach (Volume v in UnityEngine.Object.FindObjectsByType<Volume>(
                         FindObjectsSortMode.None))
            {
                if (v.isGlobal && v != BoostVolume)
                    return v;
            }
            return null;
        }

        /// <summary>The first directional light in the scene</summary>
        private static Light FindMoon()
        {
            // The search is unsorted, so with several directional lights which one is returned is
            // not fixed.
            foreach (Light l in UnityEngine.Object.FindObjectsByType<Light>(
                         FindObjectsSortMode.None))
                if (l.type == LightType.Directional) return l;
            return null;
        }
    }
}
