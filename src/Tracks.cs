/*
 * Defines every circuit as a static TrackDef, lists them in All, groups them by set and keeps the
 * circuit currently chosen, with a QA switch that picks one from the command line. Each circuit's
 * UnlockedBy points at the field declared just above it, and Progression.NextTrack searches All
 * for the circuit whose UnlockedBy matches, so this declaration order is also the unlock chain.
 * Static fields initialise in the order they are written, so UnlockedBy references, All, bySet and
 * selected only see real objects because each comes after what it reads. ApplyDevArgs sets
 * Selected and Progression.DevUnlocked and runs its body only on the first call.
 */
using UnityEngine;

namespace ZalveZo
{
    /// <summary>The circuits in the game, and which ones are playable.</summary>
    public static class Tracks
    {
        /// <summary>
        /// Opens the city set: with no UnlockedBy, Progression.IsUnlocked treats it as always
        /// available and NeedsFullGame is false, so the demo can race it. It sets no Set, so it
        /// lands in the city group only through TrackSet's default value.
        /// </summary>
        public static readonly TrackDef LibertyLoop = new()
        {
            Id = "LibertyLoop",
            Name = "LIBERTY LOOP",
            Tagline = "ANTI-GRAV STREET RACING  ·  NEW YORK CITY  ·  3.2 KM",
            MapTagline = "CITY: NEW YORK  ·  3.2 KM",
            Location = "NEW YORK, NEW YORK",
            Blurb = "Rain-slick asphalt, glowing rails and hairpin alleys through neon Manhattan, steam rising from the street and water towers on the roofs. 1, 3 or 5 laps against the full grid.",
            Nodes = TrackLayout.LibertyLoop,
            BoostPads = TrackLayout.BoostPads,
            Loop = true,
            Theme = TrackTheme.City,
            Seed = 2077,
            SaveFile = "suspended_race.json",
        };

        /// <summary>
        /// Unlocked by a finish of 5th or better on Liberty Loop: RecordResult reads
        /// QualifyingPlaces from the next circuit, so a 5th place passes (5 &lt;= 5) and a 6th does
        /// not. Those top five drivers become its starting field.
        /// </summary>
        public static readonly TrackDef PacificBlue = new()
        {
            Id = "PacificBlue",
            Name = "PACIFIC BLUE",
            Tagline = "HIGHWAY 101  ·  PACIFIC COAST  ·  7.5 KM POINT TO POINT",
            MapTagline = "CITY: PACIFIC COAST  ·  7.5 KM POINT TO POINT",
            Location = "HIGHWAY 101, PACIFIC COAST",
            Blurb = "Cliffs, two arch bridges, surf glowing blue where it breaks under the cliffs, and rolling hills that lift you off the road on the way down to the lighthouse.",
            Nodes = TrackLayout.PacificBlue,
            BoostPads = TrackLayout.PacificBlueBoostPads,
            Air = TrackLayout.PacificBlueAir,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Coast,
            Seed = 101,
            SaveFile = "suspended_race_pacific_blue.json",
            UnlockedBy = LibertyLoop,
            QualifyingPlaces = 5,
        };

        /// <summary>
        /// Third city circuit; a 4th place on Pacific Blue unlocks it, since 4 &lt;= its
        /// QualifyingPlaces of 4, while 5th does not.
        /// </summary>
        public static readonly TrackDef OceanDrive = new()
        {
            Id = "OceanDrive",
            Name = "OCEAN DRIVE",
            Tagline = "MIAMI  ·  BISCAYNE BAY TO SOUTH BEACH  ·  6.0 KM POINT TO POINT",
            MapTagline = "CITY: MIAMI  ·  6.0 KM POINT TO POINT",
            Location = "MIAMI, FLORIDA",
            Blurb = "Up Biscayne Boulevard between the towers, over the bay on the causeway, jumping the channel where the drawbridge is opening, then up Ocean Drive past the Art Deco hotels.",
            Nodes = TrackLayout.OceanDrive,
            BoostPads = TrackLayout.OceanDriveBoostPads,
            Air = TrackLayout.OceanDriveAir,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Miami,
            Seed = 305,
            SaveFile = "suspended_race_ocean_drive.json",
            UnlockedBy = PacificBlue,
            QualifyingPlaces = 4,
        };

        /// <summary>
        /// Like Liberty Loop it sets Loop and no RunUp or RunOut; every point-to-point circuit here
        /// sets both instead.
        /// </summary>
        public static readonly TrackDef BourbonStreet = new()
        {
            Id = "BourbonStreet",
            Name = "BOURBON STREET",
            Tagline = "NEW ORLEANS  ·  FRENCH QUARTER & THE MISSISSIPPI  ·  2.8 KM",
            MapTagline = "CITY: NEW ORLEANS  ·  2.8 KM",
            Location = "NEW ORLEANS, LOUISIANA",
            Blurb = "Through the French Quarter's galleries, crowded and hung with beads, under the oaks of Esplanade and back along the Mississippi past a second line, hopping the river railway.",
            Nodes = TrackLayout.BourbonStreet,
            BoostPads = TrackLayout.BourbonStreetBoostPads,
            Air = TrackLayout.BourbonStreetAir,
            Loop = true,
            Theme = TrackTheme.NewOrleans,
            Seed = 504,
            SaveFile = "suspended_race_bourbon_street.json",
            UnlockedBy = OceanDrive,
            QualifyingPlaces = 3,
        };

        /// <summary>
        /// City final and end of that chain, since no circuit names it in UnlockedBy and NextTrack
        /// returns null for it. Its QualifyingPlaces of 2 means only the top two from Bourbon
        /// Street go into its field, matching the one-on-one drag.
        /// </summary>
        public static readonly TrackDef TheStrip = new()
        {
            Id = "TheStrip",
            Name = "THE STRIP",
            Tagline = "LAS VEGAS  ·  THE FINAL  ·  1.5 MILE DRAG RACE",
            MapTagline = "CITY: LAS VEGAS FINAL  ·  1.5 MILE DRAG",
            Location = "LAS VEGAS, NEVADA",
            Blurb = "The last two racers, one on one, past the casinos, the volcano and the fountains to the tower. Three reds, then green: launch on GO.",
            Nodes = TrackLayout.TheStrip,
            BoostPads = TrackLayout.TheStripBoostPads,
            Loop = false,
            Drag = true,
            RunUp = 150f,
            RunOut = 700f,
            Theme = TrackTheme.Vegas,
            Seed = 702,
            SaveFile = "suspended_race_the_strip.json",
            UnlockedBy = BourbonStreet,
            QualifyingPlaces = 2,
        };

        /// <summary>
        /// Opens the off-road set with no UnlockedBy, so it needs neither an earlier finish nor the
        /// full game.
        /// </summary>
        public static readonly TrackDef CanyonRapids = new()
        {
            Id = "CanyonRapids",
            Name = "CANYON RAPIDS",
            Tagline = "OFF-ROAD  ·  THE COLORADO RIVER  ·  7.0 KM POINT TO POINT",
            MapTagline = "OFF-ROAD: GRAND CANYON  ·  7.0 KM POINT TO POINT",
            Location = "GRAND CANYON, ARIZONA",
            Blurb = "Racing on the Colorado River between banded sandstone walls, through five rapids from Hance to Lava Falls, past Deer Creek Falls and under the Black Bridge.",
            Nodes = TrackLayout.CanyonRapids,
            BoostPads = TrackLayout.CanyonRapidsBoostPads,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.River,
            Set = TrackSet.OffRoad,
            Seed = 928,
            SaveFile = "suspended_race_canyon_rapids.json",
        };

        /// <summary>
        /// Unlock thresholds restart in each set: 5, 4, 3, 2 along the off-road chain as along the
        /// city one.
        /// </summary>
        public static readonly TrackDef KnifeEdge = new()
        {
            Id = "KnifeEdge",
            Name = "KNIFE EDGE",
            Tagline = "OFF-ROAD  ·  THE KATAHDIN TRAVERSE  ·  6.9 KM POINT TO POINT",
            MapTagline = "OFF-ROAD: KATAHDIN  ·  6.9 KM POINT TO POINT",
            Location = "MOUNT KATAHDIN, MAINE",
            Blurb = "The traverse at dusk, all on the ridgetops: a granite crest barely wider than the course, the valley far below, cloud drifting across and the summit sign on Baxter Peak.",
            Nodes = TrackLayout.KnifeEdge,
            BoostPads = TrackLayout.KnifeEdgeBoostPads,
            Jumps = TrackLayout.KnifeEdgeJumps,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Ridge,
            Set = TrackSet.OffRoad,
            Seed = 1267,
            Layout = 2,
            SaveFile = "suspended_race_knife_edge.json",
            UnlockedBy = CanyonRapids,
            QualifyingPlaces = 5,
        };

        /// <summary>
        /// Layout = 2 is set here, on Knife Edge, and on the space circuits that set it; the others
        /// leave it at its default.
        /// </summary>
        public static readonly TrackDef PowderRun = new()
        {
            Id = "PowderRun",
            Name = "POWDER RUN",
            Tagline = "OFF-ROAD  ·  ROCKY MOUNTAIN DOWNHILL  ·  8.6 KM POINT TO POINT",
            MapTagline = "OFF-ROAD: ROCKIES  ·  8.6 KM POINT TO POINT",
            Location = "ASPEN, COLORADO",
            Blurb = "The fastest track in the game: steep pistes, glades through the pines, and three kickers to fly off with the crowds packed round them.",
            Nodes = TrackLayout.PowderRun,
            BoostPads = TrackLayout.PowderRunBoostPads,
            Jumps = TrackLayout.PowderRunJumps,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Snow,
            Set = TrackSet.OffRoad,
            Seed = 970,
            Layout = 2,
            SaveFile = "suspended_race_powder_run.json",
            UnlockedBy = KnifeEdge,
            QualifyingPlaces = 4,
        };

        /// <summary>
        /// Unlocked from Powder Run with a top-three finish, and itself unlocks Bayou Bog.
        /// </summary>
        public static readonly TrackDef TahoeShores = new()
        {
            Id = "TahoeShores",
            Name = "TAHOE SHORES",
            Tagline = "OFF-ROAD  ·  LAKE TAHOE SHORE & ICE  ·  3.0 KM",
            MapTagline = "OFF-ROAD: LAKE TAHOE  ·  3.0 KM",
            Location = "LAKE TAHOE, CALIFORNIA",
            Blurb = "Along the shore past the marina and the cabins, out across the frozen bay among the fishing shacks, and back through the pines.",
            Nodes = TrackLayout.TahoeShores,
            BoostPads = TrackLayout.TahoeShoresBoostPads,
            Loop = true,
            Theme = TrackTheme.Lake,
            Set = TrackSet.OffRoad,
            Seed = 530,
            SaveFile = "suspended_race_tahoe_shores.json",
            UnlockedBy = PowderRun,
            QualifyingPlaces = 3,
        };

        /// <summary>
        /// Off-road final: a drag with the longer RunOut of 700 shared by the three drag circuits,
        /// against 500 for the other point-to-point ones.
        /// </summary>
        public static readonly TrackDef BayouBog = new()
        {
            Id = "BayouBog",
            Name = "BAYOU BOG",
            Tagline = "OFF-ROAD  ·  THE FINAL  ·  1.5 MILE MUD DRAG",
            MapTagline = "OFF-ROAD: BAYOU FINAL  ·  1.5 MILE MUD DRAG",
            Location = "ATCHAFALAYA BASIN, LOUISIANA",
            Blurb = "One on one through the swamp under floodlights, past cypress hung with moss, airboats and gators, to the crowd round the bonfire at the finish.",
            Nodes = TrackLayout.BayouBog,
            BoostPads = TrackLayout.BayouBogBoostPads,
            Loop = false,
            Drag = true,
            RunUp = 150f,
            RunOut = 700f,
            Theme = TrackTheme.Mud,
            Set = TrackSet.OffRoad,
            Seed = 337,
            SaveFile = "suspended_race_bayou_bog.json",
            UnlockedBy = TahoeShores,
            QualifyingPlaces = 2,
        };

        /// <summary>
        /// Opens the space set with no UnlockedBy. Every space circuit sets Freeform, and this one
        /// sets its own Gravity.
        /// </summary>
        public static readonly TrackDef Tranquility = new()
        {
            Id = "Tranquility",
            Name = "TRANQUILITY",
            Tagline = "SPACE  ·  THE MOON  ·  LOW GRAVITY & THE LOOP",
            MapTagline = "SPACE: THE MOON  ·  LOW GRAVITY & THE LOOP",
            Location = "SEA OF TRANQUILITY, THE MOON",
            Blurb = "Low gravity, a kicker to float off and a 70 m vertical loop, with Earth hanging over the course and Apollo 11's lander beside it.",
            Nodes = TrackLayout.Tranquility,
            BoostPads = TrackLayout.TranquilityBoostPads,
            Jumps = TrackLayout.TranquilityJumps,
            Loop = true,
            Theme = TrackTheme.Moon,
            Set = TrackSet.Space,
            Freeform = true,
            Gravity = 8f,
            Seed = 1969,
            Layout = 2,
            SaveFile = "suspended_race_tranquility.json",
        };

        /// <summary>
        /// Each circuit names a different SaveFile, so state saved for one circuit is kept apart
        /// from every other's.
        /// </summary>
        public static readonly TrackDef KrakenMare = new()
        {
            Id = "KrakenMare",
            Name = "KRAKEN MARE",
            Tagline = "SPACE  ·  TITAN'S METHANE SEA  ·  7.6 KM POINT TO POINT",
            MapTagline = "SPACE: TITAN  ·  7.6 KM POINT TO POINT",
            Location = "TITAN, MOON OF SATURN",
            Blurb = "Along the methane sea and through the dunes, Saturn overhead, a cryovolcano smoking on the skyline and red lightning striking the course.",
            Nodes = TrackLayout.KrakenMare,
            BoostPads = TrackLayout.KrakenMareBoostPads,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Titan,
            Set = TrackSet.Space,
            Freeform = true,
            Gravity = 13f,
            Seed = 1655,
            Layout = 2,
            SaveFile = "suspended_race_kraken_mare.json",
            UnlockedBy = Tranquility,
            QualifyingPlaces = 5,
        };

        /// <summary>
        /// Needs 4th or better on Kraken Mare; VallesMarineris then unlocks Zenith Ring for a
        /// top-three finish here.
        /// </summary>
        public static readonly TrackDef VallesMarineris = new()
        {
            Id = "VallesMarineris",
            Name = "VALLES MARINERIS",
            Tagline = "SPACE  ·  MARS IN A DUST STORM  ·  7.2 KM POINT TO POINT",
            MapTagline = "SPACE: MARS  ·  7.2 KM POINT TO POINT",
            Location = "VALLES MARINERIS, MARS",
            Blurb = "Down the great canyon of Mars in a dust storm, past layered buttes and dust devils, and through a lava tube.",
            Nodes = TrackLayout.VallesMarineris,
            BoostPads = TrackLayout.VallesMarinerisBoostPads,
            Loop = false,
            RunUp = 150f,
            RunOut = 500f,
            Theme = TrackTheme.Mars,
            Set = TrackSet.Space,
            Freeform = true,
            Gravity = 16f,
            Seed = 1976,
            Layout = 2,
            SaveFile = "suspended_race_valles_marineris.json",
            UnlockedBy = KrakenMare,
            QualifyingPlaces = 4,
        };

        /// <summary>
        /// Sets SpinGravity and no Gravity value, unlike the other space circuits; it shares
        /// Engineered with The Belt.
        /// </summary>
        public static readonly TrackDef ZenithRing = new()
        {
            Id = "ZenithRing",
            Name = "ZENITH RING",
            Tagline = "SPACE  ·  ORBITAL RING STATION  ·  3.1 KM LOOP",
            MapTagline = "SPACE: ORBITAL RING  ·  3.1 KM LOOP",
            Location = "LOW EARTH ORBIT",
            Blurb = "Inside a spinning station the floor curves up and over your head, past farms, parks and towns: the lap is one giant loop, with two corkscrew tubes.",
            Nodes = TrackLayout.ZenithRing,
            BoostPads = TrackLayout.ZenithRingBoostPads,
            Loop = true,
            Theme = TrackTheme.Ring,
            Set = TrackSet.Space,
            Freeform = true,
            SpinGravity = true,
            Engineered = true,
            Seed = 2001,
            SaveFile = "suspended_race_zenith_ring.json",
            UnlockedBy = VallesMarineris,
            QualifyingPlaces = 3,
        };

        /// <summary>
        /// Space final and end of the last chain; it is the only circuit to set Freeform,
        /// Engineered and Drag together.
        /// </summary>
        public static readonly TrackDef TheBelt = new()
        {
            Id = "TheBelt",
            Name = "THE BELT",
            Tagline = "SPACE  ·  THE FINAL  ·  1.5 MILE DRAG THROUGH THE ASTEROIDS",
            MapTagline = "SPACE: ASTEROID FINAL  ·  1.5 MILE DRAG",
            Location = "THE ASTEROID BELT",
            Blurb = "One on one down a causeway through the asteroids towards Ceres Depot, with a corkscrew tube in the middle, under Jupiter. Every neon colour.",
            Nodes = TrackLayout.TheBelt,
            BoostPads = TrackLayout.TheBeltBoostPads,
            Loop = false,
            Drag = true,
            RunUp = 150f,
            RunOut = 700f,
            Theme = TrackTheme.Asteroid,
            Set = TrackSet.Space,
            Freeform = true,
            Engineered = true,
            Gravity = 22f,
            Seed = 4179,
            SaveFile = "suspended_race_the_belt.json",
            UnlockedBy = ZenithRing,
            QualifyingPlaces = 2,
        };

        /// <summary>
        /// Must list every circuit and come after all of them, or it would hold nulls. Find,
        /// NextTrack and bySet all search this array in order, so within a set the order written
        /// here is the order InSet returns.
        /// </summary>
        public static readonly TrackDef[] All = { LibertyLoop, PacificBlue, OceanDrive, BourbonStreet,
            TheStrip, CanyonRapids, KnifeEdge, PowderRun, TahoeShores, BayouBog,
            Tranquility, KrakenMare, VallesMarineris, ZenithRing, TheBelt };

        /// <summary>The three track sets, in menu order.</summary>
        public static readonly TrackSet[] Sets = { TrackSet.City, TrackSet.OffRoad, TrackSet.Space };

        /// <summary>The circuits in one set, in unlock order.</summary>
        public static TrackDef[] InSet(TrackSet set) => bySet[System.Array.IndexOf(Sets, set)];

        /// <summary>
        /// Built once when the class initialises: one array per entry of Sets, in the same index
        /// order, each holding the circuits of All whose Set matches. InSet looks a set up by its
        /// position in Sets, so a value missing from Sets gives index -1 and the array access
        /// throws.
        /// </summary>
        private static readonly TrackDef[][] bySet = System.Array.ConvertAll(Sets, s => System.Array.FindAll(All, t => t.Set == s));

        /// <summary>
        /// Every value other than OffRoad and Space, City included, falls through to "CITY".
        /// </summary>
        public static string SetName(TrackSet set) => set switch
        {
            TrackSet.OffRoad => "OFF-ROAD",
            TrackSet.Space => "SPACE",
            _ => "CITY",
        };

        /// <summary>
        /// Starts on the first city circuit so something is selected before any menu or argument
        /// picks one.
        /// </summary>
        private static TrackDef selected = LibertyLoop;
        /// <summary>
        /// Assigning null puts Liberty Loop back rather than storing null, so readers of Selected
        /// never see null.
        /// </summary>
        public static TrackDef Selected { get => selected; set => selected = value ?? LibertyLoop; }

        /// <summary>Find a track by its id.</summary>
        public static TrackDef Find(string id) => System.Array.Find(All, t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Latches after the first ApplyDevArgs call so later calls return at once.
        /// </summary>
        private static bool devArgsApplied;

        /// <summary>Read -neonTrack &lt;id&gt; for QA. Safe to call more than once; applies only once.</summary>
        public static void ApplyDevArgs()
        {
            // A second call returns here, so a later call cannot change a selection made in
            // between.
            if (devArgsApplied) return;
            // Set before the arguments are read, so a run with no -neonTrack still counts as
            // applied.
            devArgsApplied = true;

            // DevArgs.All is the argument list the loop walks for each -neonTrack and the id after
            // it.
            var args = DevArgs.All;
            // Stops one short of the end so args[i + 1] always exists; a -neonTrack given as the
            // very last argument, with no id after it, is skipped.
            for (int i = 0; i < args.Length - 1; i++)
            {
                // The switch itself must match exactly, case included, while the id after it goes
                // through Find and matches regardless of case.
                if (args[i] != "-neonTrack") continue;
                // A lookup on Id, not the display Name, so "pacificblue" finds Pacific Blue but
                // "PACIFIC BLUE" finds nothing.
                var track = Find(args[i + 1]);
                // An unknown id only logs a warning; Selected and DevUnlocked stay as they were,
                // and the loop goes on to any later -neonTrack.
                if (track == null) { Debug.LogWarning("[ZalveZo] Unknown track '" + args[i + 1] + "'"); continue; }
                // With several valid -neonTrack pairs each one overwrites the last, so the final
                // one wins.
                Selected = track;
                // Besides opening every chain in IsUnlocked, this also makes Edition.IsDemo false,
                // so NeedsFullGame no longer locks any circuit.
                Progression.DevUnlocked = true;   // QA: race anywhere
            }
        }
    }
}
