/*
 * Holds the fixed field of rival drivers: profile text, a chassis name and a DriverStyle of tuning
 * numbers for each. Drivers.For finds a profile by exact, case-sensitive name, and StyleOf falls
 * back to DriverStyle.Neutral when nothing matches. Stats turns a profile's style into five 0..1
 * select-screen bars. The last of these bars depends on where the profile sits in the Rivals
 * array, so reordering that array changes it.
 */
using System;
using UnityEngine;

namespace ZalveZo
{
    // The field, and what each of them is actually good at.
    public class DriverProfile
    {
        public string Name;
        public string Hometown;   // SHOUTY AND SHORT, BUILT TO BE READ
        public string Roots;      // WHAT THAT PLACE IS FAMOUS FOR
        public string Bio;
        public string Signature;  // WHAT THEY ARE FASTEST AT, IN A PHRASE
        public string Weakness;   // THE PRICE, SAID OUT LOUD
        /// <summary>
        /// Profiles that don't set Chassis, here Rebel and Cowboy, keep this default.
        /// </summary>
        public string Chassis = "BALANCED";   // THE BODY EACH ONE USUALLY BRINGS
        public DriverStyle Style;
    }

    /// <summary>
    /// Neutral sets every field to 1 except BoostTurn, which is 0, so BoostTurn reads as an offset
    /// around zero while the others read as factors around one.
    /// </summary>
    public readonly struct DriverStyle
    {
        public readonly float Corner;      // cornering grip
        public readonly float Brake;       // how early they stand on the brakes (<1 = later)
        public readonly float TopSpeed;    // straight-line speed
        public readonly float BoostTurn;   // cornering grip while boosting
        public readonly float Launch;      // how long the start-lights hold them back
        public readonly float Wobble;      // how often they drift off their line
        public DriverStyle(float corner, float brake, float topSpeed, float boostTurn,
                           float launch, float wobble)
        {
            Corner = corner; Brake = brake; TopSpeed = topSpeed;
            BoostTurn = boostTurn; Launch = launch; Wobble = wobble;
        }
        // No bias on any axis.
        public static readonly DriverStyle Neutral = new DriverStyle(1f, 1f, 1f, 0f, 1f, 1f);
    }

    public static class Drivers
    {
        /// <summary>
        /// Five entries whose order matters: Stats rates the first as the strongest OVERALL and the
        /// last as the weakest.
        /// </summary>
        public static readonly DriverProfile[] Rivals =
        {
            new DriverProfile {
                Name = "Rebel", Hometown = "DAWSONVILLE, GEORGIA",
                Roots = "North Georgia moonshine running, where stock-car racing began",
                Bio = "Her great-grandfather outran the revenue men on mountain roads at night " +
                      "with a trunk full of shine. Rebel learned to drive on the same roads and " +
                      "never learned to lift. The rest of the field calls her the one to beat, " +
                      "and she agrees.",
                Signature = "BRAKES LATER THAN ANYONE", Weakness = "A RAGGED LINE: SHE USES ALL THE ROAD",
                Style = new DriverStyle(1.03f, 0.92f, 1.00f, 2f, 1.0f, 1.4f)
            },
            new DriverProfile {
                Name = "Patriot", Chassis = "INTERCEPTOR",
                Hometown = "POMONA, CALIFORNIA",
                Roots = "Southern California drag racing, a quarter mile at a time",
                Bio = "Raised in the pits of the Pomona drag strip, where his father's nitro car " +
                      "was louder than anything else in the valley. Patriot counts reaction times " +
                      "in thousandths and has never lost a launch he could see coming. Corners are " +
                      "just the bits between straights.",
                Signature = "THE QUICKEST LAUNCH IN THE FIELD", Weakness = "SCRUBS SPEED IN TIGHT CORNERS",
                Style = new DriverStyle(0.97f, 1.00f, 1.006f, 0f, 0.75f, 1.0f)
            },
            new DriverProfile {
                Name = "Cowboy",
                Hometown = "AMARILLO, TEXAS",
                Roots = "West Texas ranch roads and Friday-night dirt ovals",
                Bio = "Cowboy learned to drive on the long, empty farm-to-market roads of the " +
                      "Panhandle and learned car control sliding sideways on dirt ovals every " +
                      "Friday night. Says nothing, wastes nothing, and holds the same line lap " +
                      "after lap. You only notice him when he's already past.",
                Signature = "SMOOTH: BOOSTS THROUGH THE SWEEPERS", Weakness = "A FRACTION SHORT ON TOP SPEED",
                Style = new DriverStyle(1.06f, 0.97f, 0.995f, 8f, 1.0f, 0.3f)
            },
            new DriverProfile {
                Name = "Nightshade", Chassis = "CARVER",
                Hometown = "ELKHART LAKE, WISCONSIN",
                Roots = "Road America and the open-wheel ladder to IndyCar",
                Bio = "Grew up at the fence at Road America, then climbed the junior " +
                      "open-wheel ladder and was two seasons from an IndyCar seat when the " +
                      "sponsor money ran dry. Nightshade took that precision to the street " +
                      "circuits and treats every corner like a qualifying lap. Unbeatable " +
                      "through the technical sections, out-dragged on the long ones.",
                Signature = "THE BEST CORNER SPEED IN THE FIELD", Weakness = "GIVES AWAY TOP SPEED ON THE STRAIGHTS",
                Style = new DriverStyle(1.09f, 0.94f, 0.99f, -2f, 0.9f, 0.6f)
            },
            new DriverProfile {
                Name = "Mustang", Chassis = "INTERCEPTOR",
                Hometown = "DETROIT, MICHIGAN",
                Roots = "Detroit muscle cars and Woodward Avenue cruise nights",
                Bio = "Built his first engine in his uncle's garage off Woodward Avenue at " +
                      "fourteen. Mustang believes every problem can be solved with more power, " +
                      "and on a long enough straight he's right. The newest name in the field, " +
                      "and the fastest thing on it flat out.",
                Signature = "THE HIGHEST TOP SPEED IN THE FIELD", Weakness = "HEAVY ON THE BRAKES, LATE TO TURN IN",
                Style = new DriverStyle(0.94f, 1.05f, 1.012f, 2f, 0.85f, 1.2f)
            },
        };

        /// <summary>
        /// Linear scan using ordinal string equality that returns the first match. The returned
        /// object is the shared table entry itself, so changing it changes the field for every
        /// caller.
        /// </summary>
        public static DriverProfile For(string name)
        {
            foreach (var d in Rivals)
                if (d.Name == name) return d;
            return null;
        }

        public static DriverStyle StyleOf(string name)
        {
            var d = For(name);
            // Unknown or null names get the neutral style instead of null.
            return d != null ? d.Style : DriverStyle.Neutral;
        }

        // Bars for the select screen, each 0..1. OVERALL follows the rival's
        // place in the field's list.
        public static (string Name, float Value)[] Stats(DriverProfile d)
        {
            // d must be non-null, since its Style is read directly.
            var s = d.Style;
            // IndexOf compares references, so only a profile taken from Rivals gets a real rank;
            // -1 gives a negative fraction, which Lerp clamps to the top value of 1.
            int rank = Array.IndexOf(Rivals, d);
            // InverseLerp clamps each bar to 0..1, and LAUNCH and CONSISTENCY run their ranges
            // backwards so lower raw values score higher. Mustang's top speed 1.012 scores 0.914.
            // Nightshade's cornering adds early-brake credit, 1.09 + 0.06 * 0.4 = 1.114, scoring
            // 0.975. Patriot's launch 0.75 scores 0.643, and Cowboy's wobble 0.3 scores 0.929.
            // OVERALL steps down 0.1125 per place, from 1 to 0.55.
            return new[] {
                ("TOP SPEED",    Mathf.InverseLerp(0.98f, 1.015f, s.TopSpeed)),
                ("CORNERING",    Mathf.InverseLerp(0.88f, 1.12f, s.Corner + (1f - s.Brake) * 0.4f)),
                ("LAUNCH",       Mathf.InverseLerp(1.20f, 0.50f, s.Launch)),
                ("CONSISTENCY",  Mathf.InverseLerp(1.60f, 0.20f, s.Wobble)),
                ("OVERALL",      Mathf.Lerp(1f, 0.55f, (float)rank / Mathf.Max(1, Rivals.Length - 1))),
            };
        }
    }
}
