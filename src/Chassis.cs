using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    // A body, not a slider: each preset trades some strengths for others.
    public class Chassis
    {
        public string Name;
        public string Blurb;

        public float TopSpeed = 1f;   // × MaxSpeed
        public float Accel = 1f;      // × Thrust / BoostThrust
        public float Boost = 1f;      // × BoostMaxSpeed
        public float Turn = 1f;       // × TurnRate
        public float Grip = 1f;       // × Grip / DriftGrip
        public float Airbrake = 1f;   // × AirbrakeTurn

        /// <summary>
        /// Multiplies the craft's current values in place, so applying twice compounds: a Turn of
        /// 1.1 applied twice gives 1.21. Apply once to unscaled values.
        /// </summary>
        public void ApplyTo(HoverCraft c)
        {
            c.MaxSpeed       *= TopSpeed;
            c.BoostMaxSpeed  *= Boost;
            c.Thrust         *= Accel;
            // Both thrusts take the same factor, so boost thrust keeps its ratio to normal thrust.
            c.BoostThrust    *= Accel;
            c.TurnRate       *= Turn;
            c.Grip           *= Grip;
            // Drift grip scales with normal grip, so a grippy body also drifts with more grip.
            c.DriftGrip      *= Grip;
            c.AirbrakeTurn   *= Airbrake;
        }

        public (string Name, float Value)[] Stats => new[] {
            ("TOP SPEED",    Bar(TopSpeed)),
            ("ACCELERATION", Bar(Accel)),
            ("HANDLING",     Bar((Turn + Grip + Airbrake) / 3f)),
            ("BOOST",        Bar(Boost)),
        };
        /// <summary>
        /// 1.0 sits at half a bar, and each 0.01 away moves it by 0.035. For example, 1.02 gives
        /// 0.57. Multipliers outside about 0.857..1.143 pin the bar at empty or full.
        /// </summary>
        static float Bar(float m) => Mathf.Clamp01(0.5f + (m - 1f) * 3.5f);
    }

    public static class Garage
    {
        /// <summary>
        /// Presets[0] is the fallback for an unknown chassis name, so BALANCED must stay first. Its
        /// multipliers are all left at 1.
        /// </summary>
        public static readonly Chassis[] Presets =
        {
            new Chassis
            {
                Name = "BALANCED",
                Blurb = "The all-rounder: no strengths, no weaknesses."
            },
            new Chassis
            {
                Name = "INTERCEPTOR",
                Blurb = "Built for the straights: more top speed and boost, less grip in the corners.",
                TopSpeed = 1.02f, Boost = 1.03f, Accel = 0.98f, Turn = 0.9f, Grip = 0.94f, Airbrake = 0.92f
            },
            new Chassis
            {
                Name = "CARVER",
                Blurb = "Built for the corners: turns in sharper and grips harder, a little slower flat out.",
                TopSpeed = 0.98f, Boost = 0.99f, Accel = 1.02f, Turn = 1.1f, Grip = 1.15f, Airbrake = 1.15f
            },
        };

        // Appends each rival's own paint or glow, unlocked by beating that rival.
        static Option[] WithRivals(Option[] own, bool glow)
        {
            // The rival options follow the own options. Saved paint and glow are indices, so
            // inserting an own option shifts every rival option after it.
            var list = new List<Option>(own);
            foreach (var d in Drivers.Rivals)
            {
                var (paint, glw) = RaceWorld.Livery(d.Name);
                list.Add(new Option(d.Name.ToUpperInvariant(),
                                    glow ? glw : paint,
                                    Unlock.BeatRival, d.Name));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Index 0 is what a locked or invalid choice falls back to, so the first entry must stay
        /// open.
        /// </summary>
        public static readonly Option[] Paints = WithRivals(new[]
        {
            new Option("MIDNIGHT",    new Color(0.02f, 0.02f, 0.025f)),
            new Option("GUNMETAL",    new Color(0.13f, 0.14f, 0.16f)),
            new Option("PEARL",       new Color(0.75f, 0.76f, 0.8f)),
            new Option("CRIMSON",     new Color(0.45f, 0.02f, 0.04f)),
            new Option("COBALT",      new Color(0.03f, 0.08f, 0.42f)),
            new Option("ROYAL VIOLET",new Color(0.2f, 0.05f, 0.42f)),
            new Option("RACING GREEN",new Color(0.02f, 0.22f, 0.09f), Unlock.FinishRace, null),
            new Option("SUNSET",      new Color(0.62f, 0.22f, 0.02f), Unlock.WinRace,    null),
            new Option("CHAMPAGNE GOLD",new Color(0.55f, 0.4f, 0.1f), Unlock.Champion,   null),
        }, false);

        public static readonly Option[] Glows = WithRivals(new[]
        {
            new Option("CYAN",          new Color(0.15f, 0.9f, 1f)),
            new Option("HOT PINK",      new Color(1f, 0.18f, 0.71f)),
            new Option("ELECTRIC BLUE", new Color(0.2f, 0.4f, 1f)),
            new Option("VIOLET",        new Color(0.6f, 0.25f, 1f)),
            new Option("AMBER",         new Color(1f, 0.6f, 0.1f)),
            new Option("RED",           new Color(1f, 0.15f, 0.1f),  Unlock.FinishRace, null),
            new Option("LIME",          new Color(0.5f, 1f, 0.15f),  Unlock.WinRace,    null),
            new Option("ICE WHITE",     new Color(0.85f, 0.9f, 1f),  Unlock.WinOnHard,  null),
            new Option("GOLD",          new Color(1f, 0.82f, 0.3f),  Unlock.Champion,   null),
        }, true);

        // The patterns drawn by LiveryTexture, by index.
        public static readonly Option[] Liveries =
        {
            new Option("PLAIN",        default),
            new Option("RACING STRIPE",default),
            new Option("TWIN STRIPES", default),
            new Option("TWO-TONE",     default, Unlock.FinishRace, null),
            new Option("CHECKERED",    default, Unlock.WinRace,    null),
        };

        /// <summary>
        /// Written by RaceFinished and read by IsUnlocked through Progress.Data.Unlocks.
        /// </summary>
        private const string HardWin = "hard_win";

        public readonly struct Option
        {
            public readonly string Name;
            public readonly Color Colour;
            public readonly Unlock Unlock;
            public readonly string Rival;   // what BEAT X means, and what gates it
            public Option(string name, Color colour, Unlock unlock = Unlock.Open, string rival = null)
            { Name = name; Colour = colour; Unlock = unlock; Rival = rival; }
        }

        public static GarageData Data
        {
            get
            {
                var p = Progress.Data;
                // A save without garage data gets a fresh one on first read, so callers never see
                // null here.
                return p.Garage ?? (p.Garage = new GarageData());
            }
        }

        // The garage's own choice, unless overridden by -neonChassis.
        public static Chassis CurrentChassis
        {
            get
            {
                var args = DevArgs.All;
                // The flag needs a following value, so a trailing -neonChassis is ignored. An
                // unknown name falls through to the saved choice.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-neonChassis")
                    {
                        var f = Find(args[i + 1]);
                        if (f != null) return f;
                    }
                // A missing or unknown saved name gives BALANCED.
                return Find(Data.Chassis) ?? Presets[0];
            }
        }

        static Chassis Find(string name)
            => Array.Find(Presets, c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public static Color PaintColour => Pick(Paints, Data.Paint).Colour;

        // The glow the body will take; -neonGlow overrides the saved choice.
        public static Color GlowColour
        {
            get
            {
                // The dev override skips the unlock check.
                if (DevGlow >= 0) return Glows[DevGlow].Colour;
                return Pick(Glows, Data.Glow).Colour;
            }
        }

        public static int LiveryIndex => Chosen(Liveries, Data.Livery);
        public static int PaintIndex  => Chosen(Paints, Data.Paint);
        public static int GlowIndex
        {
            get
            {
                if (DevGlow >= 0) return DevGlow;
                return Chosen(Glows, Data.Glow);
            }
        }
        /// <summary>
        /// -2 means the args have not been read yet, and -1 means no override. The first read is
        /// cached. Spaces are ignored, so "icewhite" matches ICE WHITE. The last -neonGlow wins,
        /// even if it matches nothing.
        /// </summary>
        static int DevGlow
        {
            get
            {
                if (devGlow != -2) return devGlow;
                devGlow = -1;
                var args = DevArgs.All;
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-neonGlow")
                        devGlow = Array.FindIndex(Glows, o => string.Equals(o.Name.Replace(" ", ""),
                            args[i + 1].Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                return devGlow;
            }
        }
        private static int devGlow = -2;

        /// <summary>
        /// An out-of-range index is clamped. A locked choice falls back to 0, not to the nearest
        /// unlocked option.
        /// </summary>
        static int Chosen(Option[] options, int i)
        {
            int c = Mathf.Clamp(i, 0, options.Length - 1);
            return IsUnlocked(options[c]) ? c : 0;
        }

        static Option Pick(Option[] options, int i)
        {
            var c = options[Mathf.Clamp(i, 0, options.Length - 1)];
            return IsUnlocked(c) ? c : options[0];
        }

        public static bool IsUnlocked(Option o)
        {
            switch (o.Unlock)
            {
                // Finishing any single track is enough.
                case Unlock.FinishRace: return Progress.Data.Tracks.Exists(t => t.Finished);
                case Unlock.WinRace:    return Progress.Data.Achievements.Contains("NR_FIRST_WIN");
                case Unlock.WinOnHard:  return Progress.Data.Unlocks.Contains(HardWin);
                case Unlock.BeatRival:  return Rivalry.Wins(o.Rival) >= RivalryUnlock;
                // Winning any one of the three championships is enough.
                case Unlock.Champion:   return Progress.Data.Achievements.Exists(a =>
                                            a == "NR_CHAMPION_CITY" || a == "NR_CHAMPION_OFFROAD" || a == "NR_CHAMPION_SPACE");
                default:                return true;
            }
        }

        // How many wins over a rival unlock their colours.
        internal const int RivalryUnlock = 5;

        // Says the condition in terms the player can count, and for a locked
        // colour tied to a rival how close they are.
        public static string HowToUnlock(Option o)
        {
            switch (o.Unlock)
            {
                case Unlock.FinishRace: return "FINISH A RACE";
                case Unlock.WinRace:    return "WIN A RACE";
                case Unlock.WinOnHard:  return "WIN A RACE ON HARD";
                // Rival is always set on BeatRival options, because WithRivals adds them. The
                // result reads like "BEAT REBEL 5 TIMES   (3 / 5)".
                case Unlock.BeatRival:  return string.Format("BEAT {0} {1} TIMES   ({2} / {1})",
                                                o.Rival.ToUpperInvariant(), RivalryUnlock, Rivalry.Wins(o.Rival));
                case Unlock.Champion:   return Edition.IsDemo ? "WIN A CHAMPIONSHIP (FULL GAME)" : "WIN A CHAMPIONSHIP";
                default: return "";
            }
        }

        // Every earned option that was not open from the start.
        public static List<string> UnlockedNames()
        {
            var list = new List<string>();
            // Open options are left out, so the list holds only earned items, rival colours
            // included.
            void add(Option[] options, string kind)
            { foreach (var o in options) if (o.Unlock != Unlock.Open && IsUnlocked(o)) list.Add(o.Name + " " + kind); }
            add(Paints, "PAINT"); add(Glows, "GLOW"); add(Liveries, "LIVERY");
            return list;
        }

        public static void RaceFinished(RaceManager race)
        {
            // A solo race or a non-first finish does not count.
            if (race.Player == null || race.Player.Position != 1 || race.Racers.Count < 2) return;
            if (GameSettings.Current.Difficulty != Difficulty.Hard) return;
            // Progress is saved only on the first hard win.
            if (Progress.Data.Unlocks.Contains(HardWin)) return;
            Progress.Data.Unlocks.Add(HardWin);
            Progress.Save();
        }

        // The livery pattern over the base paint; null for PLAIN.
        public static Texture2D LiveryTexture(int livery, Color paint, Color glow)
        {
            // Indices above 4 match no case and return a texture of plain paint.
            if (livery <= 0) return null;
            const int W = 256, H = 256;
            var px = new Color[W * H];
            // Glow channels above 1 are capped at 1.
            Color light = new Color(Mathf.Min(glow.r, 1f), Mathf.Min(glow.g, 1f), Mathf.Min(glow.b, 1f));
            Color dark = new Color(0.02f, 0.02f, 0.025f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Sampled at pixel centres, so x = 0 gives u = 0.5 / 256.
                    float u = (x + 0.5f) / W;
                    float v = (y + 0.5f) / H;
                    // Stripes centre on a quarter of the width. Case 1 covers u 0.2..0.3, about 26
                    // px. Case 2 draws two 0.04-wide bands with a 0.07 gap between them.
                    float band = Mathf.Abs(u - 0.25f);
                    Color c = paint;
                    switch (livery)
                    {
                        case 1: if (band < 0.05f) c = light; break;
                        case 2: if (band > 0.035f && band < 0.075f) c = light; break;
                        // TWO-TONE: the upper part in the glow colour.
                        case 3: if (v > 0.55f) c = light; break;
                        // CHECKERED: a band of glow and dark squares.
                        case 4: if (v > 0.62f && v < 0.80f)
                                    c = ((Mathf.FloorToInt(u * 24f) + Mathf.FloorToInt((v - 0.62f) * 22f)) & 1) == 0 ? light : dark;
                                break;
                    }
                    // Row-major order, the layout SetPixels takes.
                    px[y * W + x] = c;
                }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true);
            t.name = "Livery";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels(px);
            // Builds the mipmaps and frees the CPU copy, so the pixels cannot be written again
            // afterwards.
            t.Apply(true, true);
            return t;
        }
    }
}
