/*
 * Holds the scene's shared materials as one serializable set and derives themed variants of it.
 * PaletteFor maps a track theme to one of thirteen static eight-colour palettes. ForTheme clones
 * the set and replaces each lamp-like material and each façade with a copy whose emissive colour
 * comes from that palette. All other materials stay shared with the original. Plain builds flat,
 * map-free materials for hand-made art, and NeonIndex picks a neon lamp slot using fixed weights.
 */
using UnityEngine;

namespace ZalveZo
{
    [System.Serializable]
    public class WorldMaterials
    {
        [Header("Surfaces")]
        public Material Road;
        public Material RoadLogo;
        public Material Ground;
        public Material Concrete;
        public Material Metal;
        public Material[] Facades;
        public Material SignBacking;
        public Material Shopfront;

        [Header("Neon")]
        public Material[] Neon; // indexed 0..7
        /// <summary>
        /// Holds the unscaled colour of the neon lamp at the same index. ForTheme sizes its copy to
        /// match the length of Neon.
        /// </summary>
        public Color[] NeonColors;
        public Material[] Screens;
        public Material RailCyan;
        public Material RailMagenta;
        public Material LaneLight;
        public Material BoostPad;
        public Material WarmLamp;
        public Material Beacon;
        public Material Flag;

        [Header("Craft")]
        public Material CraftPaint;
        public Material CraftCarbon;
        public Material CraftGlass;
        public Material CraftEngine;

        [Header("Particles")]
        public Material RainStreak;
        public Material Splash;
        public Material Spray;
        public Material DataRain;
        public Material Trail;
        public Material Sparks;

        // A palette per district keeps the evening coherent.
        public static readonly Color[] BluePalette = { // Coast
            new Color(0.05f, 0.22f, 1f), new Color(0.15f, 0.45f, 1f), new Color(0.30f, 0.60f, 1f), new Color(0.55f, 0.75f, 1f),
            new Color(0.10f, 0.30f, 1f), new Color(0.20f, 0.38f, 1f), new Color(0.22f, 0.55f, 1f), new Color(0.70f, 0.82f, 1f),
        };
        /// <summary>
        /// Every palette has eight entries. ForTheme pairs them with neon lamps by index, and also
        /// reads entries 0 to 3 by position for the rails, lane light, boost pad, beacon, lamp and
        /// engine.
        /// </summary>
        public static readonly Color[] PinkPalette = { // Miami
            new Color(1.00f, 0.08f, 0.50f), new Color(1.00f, 0.30f, 0.65f), new Color(1.00f, 0.45f, 0.72f), new Color(1.00f, 0.68f, 0.84f),
            new Color(1.00f, 0.15f, 0.42f), new Color(1.00f, 0.22f, 0.58f), new Color(1.00f, 0.36f, 0.60f), new Color(1.00f, 0.82f, 0.90f),
        };
        public static readonly Color[] GreenPalette = { // New Orleans
            new Color(0.10f, 1.00f, 0.25f), new Color(0.30f, 1.00f, 0.42f), new Color(0.50f, 1.00f, 0.60f), new Color(0.72f, 1.00f, 0.78f),
            new Color(0.05f, 0.90f, 0.35f), new Color(0.25f, 1.00f, 0.20f), new Color(0.40f, 1.00f, 0.50f), new Color(0.85f, 1.00f, 0.88f),
        };
        public static readonly Color[] GoldPalette = { // Vegas
            new Color(1.00f, 0.70f, 0.12f), new Color(1.00f, 0.80f, 0.25f), new Color(1.00f, 0.88f, 0.42f), new Color(1.00f, 0.93f, 0.65f),
            new Color(1.00f, 0.72f, 0.10f), new Color(1.00f, 0.85f, 0.15f), new Color(1.00f, 0.76f, 0.35f), new Color(1.00f, 0.96f, 0.82f),
        };
        public static readonly Color[] PurplePalette = { // the river
            new Color(0.55f, 0.10f, 1.00f), new Color(0.70f, 0.30f, 1.00f), new Color(0.78f, 0.50f, 1.00f), new Color(0.88f, 0.72f, 1.00f),
            new Color(0.45f, 0.05f, 0.95f), new Color(0.62f, 0.20f, 1.00f), new Color(0.72f, 0.42f, 1.00f), new Color(0.93f, 0.85f, 1.00f),
        };
        public static readonly Color[] AquaPalette = { // the snow
            new Color(0.05f, 1.00f, 0.90f), new Color(0.25f, 1.00f, 0.92f), new Color(0.45f, 1.00f, 0.95f), new Color(0.70f, 1.00f, 0.98f),
            new Color(0.00f, 0.85f, 0.85f), new Color(0.15f, 0.95f, 1.00f), new Color(0.35f, 1.00f, 0.85f), new Color(0.85f, 1.00f, 1.00f),
        };
        public static readonly Color[] SkyBluePalette = { // the ridge
            new Color(0.30f, 0.72f, 1.00f), new Color(0.45f, 0.80f, 1.00f), new Color(0.60f, 0.86f, 1.00f), new Color(0.75f, 0.91f, 1.00f),
            new Color(0.20f, 0.62f, 1.00f), new Color(0.38f, 0.76f, 1.00f), new Color(0.55f, 0.80f, 0.98f), new Color(0.86f, 0.95f, 1.00f),
        };
        public static readonly Color[] WhitePalette = { // the lake, all cool lamps
            new Color(0.85f, 0.90f, 1.00f), new Color(1.00f, 1.00f, 1.00f), new Color(0.92f, 0.95f, 1.00f), new Color(1.00f, 0.97f, 0.92f),
            new Color(0.80f, 0.86f, 1.00f), new Color(0.95f, 0.95f, 0.98f), new Color(0.88f, 0.92f, 0.98f), new Color(1.00f, 0.99f, 0.97f),
        };
        public static readonly Color[] AmberPalette = { // the bog
            new Color(1.00f, 0.45f, 0.06f), new Color(1.00f, 0.55f, 0.15f), new Color(1.00f, 0.65f, 0.30f), new Color(1.00f, 0.78f, 0.50f),
            new Color(0.90f, 0.30f, 0.04f), new Color(1.00f, 0.50f, 0.10f), new Color(0.95f, 0.40f, 0.12f), new Color(1.00f, 0.88f, 0.72f),
        };
        public static readonly Color[] OrangePalette = { // Titan
            new Color(1.00f, 0.40f, 0.05f), new Color(1.00f, 0.50f, 0.15f), new Color(1.00f, 0.60f, 0.25f), new Color(1.00f, 0.75f, 0.50f),
            new Color(0.95f, 0.35f, 0.05f), new Color(1.00f, 0.55f, 0.10f), new Color(1.00f, 0.45f, 0.20f), new Color(1.00f, 0.85f, 0.70f),
        };
        public static readonly Color[] SilverPalette = { // the moon
            new Color(0.78f, 0.84f, 0.95f), new Color(0.90f, 0.92f, 0.97f), new Color(0.68f, 0.75f, 0.88f), new Color(0.95f, 0.96f, 1.00f),
            new Color(0.72f, 0.80f, 0.92f), new Color(0.85f, 0.88f, 0.95f), new Color(0.62f, 0.70f, 0.85f), new Color(1.00f, 1.00f, 1.00f),
        };
        public static readonly Color[] RedPalette = { // Mars
            new Color(1.00f, 0.08f, 0.05f), new Color(1.00f, 0.20f, 0.12f), new Color(1.00f, 0.32f, 0.22f), new Color(1.00f, 0.50f, 0.42f),
            new Color(0.90f, 0.04f, 0.04f), new Color(1.00f, 0.15f, 0.08f), new Color(1.00f, 0.25f, 0.18f), new Color(1.00f, 0.70f, 0.65f),
        };
        public static readonly Color[] VioletPalette = { // the far ring
            new Color(0.45f, 0.30f, 1.00f), new Color(0.55f, 0.42f, 1.00f), new Color(0.62f, 0.50f, 1.00f), new Color(0.75f, 0.68f, 1.00f),
            new Color(0.40f, 0.22f, 0.95f), new Color(0.50f, 0.35f, 1.00f), new Color(0.58f, 0.45f, 1.00f), new Color(0.85f, 0.80f, 1.00f),
        };

        /// <summary>
        /// Returns the shared static array itself rather than a copy, so writing into it changes
        /// the colours for every later caller. A null result tells ForTheme to keep the base set.
        /// </summary>
        public static Color[] PaletteFor(TrackTheme theme)
        {
            switch (theme)
            {
                case TrackTheme.Coast: return BluePalette;
                case TrackTheme.Miami: return PinkPalette;
                case TrackTheme.NewOrleans: return GreenPalette;
                case TrackTheme.Vegas: return GoldPalette;
                case TrackTheme.River: return PurplePalette;
                case TrackTheme.Snow: return AquaPalette;
                case TrackTheme.Lake: return WhitePalette;
                case TrackTheme.Mud: return AmberPalette;
                case TrackTheme.Titan: return OrangePalette;
                case TrackTheme.Moon: return SilverPalette;
                case TrackTheme.Mars: return RedPalette;
                case TrackTheme.Ring: return VioletPalette;
                case TrackTheme.Ridge: return SkyBluePalette;
                default: return null; // City, Asteroid: the default set
            }
        }

        // The same shared materials, with their lamps repainted for another part of town.
        // Because every carrier shares one material, swapping the colour swaps the whole sign's neon.
        public WorldMaterials ForTheme(TrackTheme theme)
        {
            Color[] palette = PaletteFor(theme);
            // Themes without a palette get back this same object, not a copy, so changes made to
            // it reach every holder of the base set.
            if (palette == null) return this;
            string tag = theme.ToString();
            // MemberwiseClone is shallow. Every field not reassigned below, such as Road or
            // CraftPaint, still refers to the same Material as the original set.
            WorldMaterials copy = (WorldMaterials)MemberwiseClone();
            copy.Neon = new Material[Neon.Length];
            copy.NeonColors = new Color[Neon.Length];
            // The index wraps with i % palette.Length if there are more lamps than colours. For
            // example, lamp 3 on Miami takes entry 3, gets that colour times 14 as its emissive,
            // and is named Neon3_Miami. NeonColors keeps the colour without the 14 factor.
            for (int i = 0; i < Neon.Length; i++)
            {
                Color c = palette[i % palette.Length];
                copy.Neon[i] = Recolor(Neon[i], c * 14f, "Neon" + i + "_" + tag);
                copy.NeonColors[i] = c;
            }
            // Emissive strength differs by role, from 5 for the lane light up to 40 for the beacon
            // and engine. The lane light colour is also mixed 30% toward white first.
            copy.RailCyan = Recolor(RailCyan, palette[2] * 18f, "RailLight_" + tag);
            copy.RailMagenta = Recolor(RailMagenta, palette[0] * 22f, "Rail_" + tag);
            copy.LaneLight = Recolor(LaneLight, Color.Lerp(palette[3], Color.white, 0.3f) * 5f, "LaneLight_" + tag);
            copy.BoostPad = Recolor(BoostPad, palette[1] * 16f, "BoostPad_" + tag);
            copy.Beacon = Recolor(Beacon, palette[0] * 40f, "Beacon_" + tag);
            copy.WarmLamp = Recolor(WarmLamp, palette[3] * 20f, "Lamp_" + tag);
            copy.CraftEngine = Recolor(CraftEngine, palette[2] * 40f, "CraftEngine_" + tag);
            // The façades carry their own lit windows, so their wash is recoloured too.
            Color wash;
            switch (theme)
            {
                case TrackTheme.Coast: wash = new Color(0.05f, 0.25f, 1.00f) * 1.3f; break;
                case TrackTheme.Miami: wash = new Color(1.00f, 0.32f, 0.55f) * 1.2f; break;
                case TrackTheme.Vegas: wash = new Color(1.00f, 0.75f, 0.30f) * 1.25f; break;
                case TrackTheme.River: wash = new Color(0.60f, 0.25f, 1.00f) * 1.2f; break;
                case TrackTheme.Snow: wash = new Color(0.30f, 1.00f, 0.95f) * 1.2f; break;
                case TrackTheme.Lake: wash = new Color(1.00f, 0.97f, 0.90f) * 1.1f; break;
                case TrackTheme.Mud: wash = new Color(1.00f, 0.55f, 0.15f) * 1.2f; break;
                case TrackTheme.Titan: wash = new Color(1.00f, 0.55f, 0.20f) * 1.2f; break;
                case TrackTheme.Moon: wash = new Color(0.85f, 0.90f, 1.00f) * 1.1f; break;
                case TrackTheme.Mars: wash = new Color(1.00f, 0.30f, 0.20f) * 1.2f; break;
                case TrackTheme.Ring: wash = new Color(0.60f, 0.50f, 1.00f) * 1.2f; break;
                case TrackTheme.Ridge: wash = new Color(0.40f, 0.75f, 1.00f) * 1.2f; break;
                // NewOrleans is the only themed track that reaches this case, because City and
                // Asteroid returned early. The green wash therefore serves it.
                default: wash = new Color(0.30f, 1.00f, 0.42f) * 1.2f; break;
            }
            // Each call creates new Material instances for every lamp and façade. This class keeps
            // no cache and destroys none of them.
            copy.Facades = new Material[Facades.Length];
            for (int i = 0; i < Facades.Length; i++)
                copy.Facades[i] = Recolor(Facades[i], wash, "Facade" + i + "_" + tag);
            return copy;
        }

        /// <summary>
        /// Copies the source so the shared original stays untouched, then sets only the emissive
        /// colour. Textures and all other properties remain as in the source.
        /// </summary>
        static Material Recolor(Material source, Color emissive, string name)
        {
            Material result = new Material(source);
            result.name = name;
            result.SetColor("_EmissiveColor", emissive);
            return result;
        }

        // A plain material for hand-built art: flat colour, no glow, no maps.
        public static Material Plain(Material source, Color baseColor, float smoothness, string name, float metallic = 0f, float coat = 0f)
        {
            Material result = new Material(source);
            result.name = name;
            // Clearing the four maps leaves baseColor as the only source of surface colour, with
            // no normal or mask detail.
            result.SetTexture("_BaseColorMap", null);
            result.SetTexture("_MaskMap", null);
            result.SetTexture("_NormalMap", null);
            result.SetTexture("_EmissiveColorMap", null);
            result.SetColor("_BaseColor", baseColor);
            result.SetColor("_EmissiveColor", Color.black);
            result.SetFloat("_Smoothness", smoothness);
            // Setting both remap ends to the same value pins smoothness to that value, whatever a
            // mask texture would give.
            result.SetFloat("_SmoothnessRemapMin", smoothness);
            result.SetFloat("_SmoothnessRemapMax", smoothness);
            result.SetFloat("_Metallic", metallic);
            // Metallic is written both as the value and as the remap maximum, so the default of 0
            // gives a fully non-metallic surface.
            result.SetFloat("_MetallicRemapMax", metallic);
            result.SetFloat("_CoatMask", coat);
            // Turning off these keywords selects shader variants that do not sample the maps
            // cleared above.
            result.DisableKeyword("_NORMALMAP");
            result.DisableKeyword("_NORMALMAP_TANGENT_SPACE");
            result.DisableKeyword("_MASKMAP");
            result.DisableKeyword("_EMISSIVE_COLOR_MAP");
            return result;
        }

        // A weighted pick of one of the eight neon lamps.
        public int NeonIndex(System.Random rng)
        {
            // The thresholds give lamp 5 18%, lamps 0 and 1 16% each, lamp 7 14%, lamp 4 12%, lamp
            // 6 9%, lamp 2 8% and lamp 3 7%. For example, r = 0.55 returns 7. Only the given
            // generator is read, not any field of the set.
            double r = rng.NextDouble();
            if (r < 0.18) return 5;
            if (r < 0.34) return 0;
            if (r < 0.50) return 1;
            if (r < 0.64) return 7;
            if (r < 0.76) return 4;
            if (r < 0.85) return 6;
            if (r < 0.93) return 2;
            return 3;
        }
    }
}
