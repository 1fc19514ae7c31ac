using System;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The colours every screen reads. Each world's neon comes from its lamp palette
    /// (WorldMaterials.PaletteFor): the primary is what the light rail wears, the accent
    /// what the coloured rail wears. The city and the belt keep the house cyan and pink.
    /// </summary>
    public static class NeonTheme
    {
        /// <summary>The garage's CYAN glow, the house colour.</summary>
        public static readonly Color BrandCyan = GarageGlow("CYAN");

        /// <summary>The garage's HOT PINK glow, the house's second colour.</summary>
        public static readonly Color BrandPink = GarageGlow("HOT PINK");

        /// <summary>The world the screens are dressed for; set when a track is built.</summary>
        public static TrackTheme Current { get; set; } = TrackTheme.City;

        /// <summary>The current world's primary colour.</summary>
        public static Color Primary => PrimaryFor(Current);

        /// <summary>The current world's accent colour.</summary>
        public static Color Accent => AccentFor(Current);

        /// <summary>A world's primary: the colour its light rail is lit in.</summary>
        public static Color PrimaryFor(TrackTheme theme)
        {
            Color[] palette = WorldMaterials.PaletteFor(theme);
            return palette == null ? BrandCyan : palette[2];
        }

        /// <summary>A world's accent: the colour its coloured rail is lit in.</summary>
        public static Color AccentFor(TrackTheme theme)
        {
            Color[] palette = WorldMaterials.PaletteFor(theme);
            return palette == null ? BrandPink : palette[0];
        }

        /// <summary>The name of a world's neon, as written in the track gallery.</summary>
        public static string ColourName(TrackTheme theme)
        {
            Color[] p = WorldMaterials.PaletteFor(theme);
            if (p == WorldMaterials.BluePalette) return "BLUE";
            if (p == WorldMaterials.PinkPalette) return "PINK";
            if (p == WorldMaterials.GreenPalette) return "GREEN";
            if (p == WorldMaterials.GoldPalette) return "GOLD";
            if (p == WorldMaterials.PurplePalette) return "PURPLE";
            if (p == WorldMaterials.AquaPalette) return "AQUA";
            if (p == WorldMaterials.SkyBluePalette) return "SKY BLUE";
            if (p == WorldMaterials.WhitePalette) return "WHITE";
            if (p == WorldMaterials.AmberPalette) return "AMBER";
            if (p == WorldMaterials.OrangePalette) return "ORANGE";
            if (p == WorldMaterials.SilverPalette) return "SILVER";
            if (p == WorldMaterials.RedPalette) return "RED";
            if (p == WorldMaterials.VioletPalette) return "VIOLET";
            // The belt's title takes every world's colour; the city keeps the house pair.
            return theme == TrackTheme.Asteroid ? "EVERY COLOUR" : "CYAN & PINK";
        }

        static Color GarageGlow(string name) =>
            Array.Find(Garage.Glows, o => o.Name == name).Colour;
    }
}
