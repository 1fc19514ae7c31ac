/*
 * Gives each stage theme a night look and runs an optional lightning storm. For maps a TrackTheme
 * to a Preset of colours and intensities, or to null for themes it does not list. Init writes the
 * preset into the moon light and into the sky, fog, bloom and white-balance overrides of a global
 * volume profile. It also keeps the base moon intensity and sky exposure, and builds an audio
 * source with three procedural thunder clips. Update then adds decaying flashes on top of those
 * bases and plays delayed thunder, but only while the preset's FlashLux is positive. Before Init
 * runs, flashLux is zero, so Update does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// Procedural night preset for a stage: sets the sky/fog volume profile,
    /// moonlight, and (for stormy stages) lightning flashes + thunder.
    /// </summary>
    public class NightWeather : MonoBehaviour
    {
        /// <summary>
        /// A plain bundle of values that Init copies into the scene and components; it keeps no
        /// reference to them.
        /// </summary>
        public struct Preset
        {
            public Color SkyTop, SkyMiddle, SkyBottom;
            public Color FogAlbedo, FogTint;
            public float FogMeanFreePath, FogMaxHeight;
            /// <summary>
            /// When these are null, Init leaves the profile's fog base height and depth extent as
            /// they are; only the Ridge preset sets them.
            /// </summary>
            public float? FogBaseHeight, FogVolumetricDistance;
            public Color BloomTint;
            /// <summary>
            /// Written to the white-balance temperature override.
            /// </summary>
            public float WhiteBalance;
            /// <summary>
            /// This is the resting moon intensity; during a strike Update adds flash times FlashLux
            /// to it.
            /// </summary>
            public float MoonLux;
            public Color MoonColor;
            /// <summary>
            /// A value of zero or below turns off both flashes and thunder, as in the Ridge, Moon
            /// and Asteroid presets.
            /// </summary>
            public float FlashLux;
        }

        /// <summary>
        /// Builds a colour from three channels; Unity's three-argument constructor sets alpha to 1.
        /// </summary>
        static Color C(float r, float g, float b) => new Color(r, g, b);

        /// <summary>
        /// Returns null for any theme without a case, so the caller must check the result before
        /// passing it to Init.
        /// </summary>
        public static Preset? For(TrackTheme theme)
        {
            switch (theme)
            {
                case TrackTheme.Coast: return new Preset {
                    SkyTop = C(0.006f, 0.014f, 0.040f), SkyMiddle = C(0.070f, 0.150f, 0.340f), SkyBottom = C(0.030f, 0.060f, 0.140f),
                    FogAlbedo = C(0.65f, 0.75f, 0.95f), FogTint = C(0.75f, 0.90f, 1.20f), FogMeanFreePath = 190f, FogMaxHeight = 170f,
                    BloomTint = C(0.85f, 0.92f, 1.00f), WhiteBalance = -22f,
                    MoonLux = 4f, MoonColor = C(0.50f, 0.62f, 1.00f), FlashLux = 25f };
                case TrackTheme.Miami: return new Preset {
                    SkyTop = C(0.020f, 0.006f, 0.016f), SkyMiddle = C(0.300f, 0.060f, 0.180f), SkyBottom = C(0.120f, 0.025f, 0.080f),
                    FogAlbedo = C(0.95f, 0.75f, 0.85f), FogTint = C(1.20f, 0.80f, 1.00f), FogMeanFreePath = 900f, FogMaxHeight = 140f,
                    BloomTint = C(1.00f, 0.88f, 0.94f), WhiteBalance = 8f,
                    MoonLux = 2f, MoonColor = C(1.00f, 0.80f, 0.90f), FlashLux = 25f };
                case TrackTheme.NewOrleans: return new Preset {
                    SkyTop = C(0.006f, 0.016f, 0.010f), SkyMiddle = C(0.060f, 0.180f, 0.100f), SkyBottom = C(0.025f, 0.070f, 0.040f),
                    FogAlbedo = C(0.75f, 0.95f, 0.80f), FogTint = C(0.85f, 1.15f, 0.90f), FogMeanFreePath = 140f, FogMaxHeight = 110f,
                    BloomTint = C(0.90f, 1.00f, 0.92f), WhiteBalance = 0f,
                    MoonLux = 1.5f, MoonColor = C(0.80f, 1.00f, 0.85f), FlashLux = 22f };
                case TrackTheme.Vegas: return new Preset {
                    SkyTop = C(0.014f, 0.010f, 0.004f), SkyMiddle = C(0.260f, 0.160f, 0.040f), SkyBottom = C(0.100f, 0.060f, 0.020f),
                    FogAlbedo = C(0.95f, 0.85f, 0.65f), FogTint = C(1.20f, 1.00f, 0.70f), FogMeanFreePath = 220f, FogMaxHeight = 160f,
                    BloomTint = C(1.00f, 0.94f, 0.82f), WhiteBalance = 12f,
                    MoonLux = 2f, MoonColor = C(1.00f, 0.90f, 0.70f), FlashLux = 28f };
                case TrackTheme.River: return new Preset {
                    SkyTop = C(0.008f, 0.003f, 0.016f), SkyMiddle = C(0.100f, 0.035f, 0.200f), SkyBottom = C(0.045f, 0.016f, 0.090f),
                    FogAlbedo = C(0.80f, 0.70f, 0.95f), FogTint = C(1.00f, 0.85f, 1.20f), FogMeanFreePath = 200f, FogMaxHeight = 160f,
                    BloomTint = C(0.94f, 0.88f, 1.00f), WhiteBalance = -6f,
                    MoonLux = 2.5f, MoonColor = C(0.80f, 0.72f, 1.00f), FlashLux = 26f };
                // Ridge is the only preset whose sky bottom is brighter than its top, and the only
                // one that sets fog base height and volumetric distance.
                case TrackTheme.Ridge: return new Preset {
                    SkyTop = C(0.030f, 0.060f, 0.140f), SkyMiddle = C(0.160f, 0.280f, 0.520f), SkyBottom = C(0.320f, 0.460f, 0.700f),
                    FogAlbedo = C(0.62f, 0.74f, 0.92f), FogTint = C(0.85f, 0.95f, 1.15f), FogMeanFreePath = 1100f, FogMaxHeight = 350f,
                    FogBaseHeight = -650f, FogVolumetricDistance = 600f,
                    BloomTint = C(0.92f, 0.96f, 1.00f), WhiteBalance = -10f,
                    MoonLux = 14f, MoonColor = C(0.70f, 0.82f, 1.00f), FlashLux = 0f };
                case TrackTheme.Snow: return new Preset {
                    SkyTop = C(0.002f, 0.008f, 0.011f), SkyMiddle = C(0.030f, 0.100f, 0.120f), SkyBottom = C(0.015f, 0.050f, 0.060f),
                    FogAlbedo = C(0.45f, 0.60f, 0.62f), FogTint = C(0.80f, 1.05f, 1.05f), FogMeanFreePath = 300f, FogMaxHeight = 1200f,
                    BloomTint = C(0.90f, 1.00f, 1.00f), WhiteBalance = -18f,
                    MoonLux = 5f, MoonColor = C(0.70f, 0.95f, 1.00f), FlashLux = 22f };
                case TrackTheme.Lake: return new Preset {
                    SkyTop = C(0.006f, 0.008f, 0.014f), SkyMiddle = C(0.120f, 0.130f, 0.170f), SkyBottom = C(0.050f, 0.055f, 0.075f),
                    FogAlbedo = C(0.85f, 0.88f, 0.95f), FogTint = C(1.00f, 1.02f, 1.10f), FogMeanFreePath = 260f, FogMaxHeight = 200f,
                    BloomTint = C(0.97f, 0.98f, 1.00f), WhiteBalance = -12f,
                    MoonLux = 3.5f, MoonColor = C(0.85f, 0.90f, 1.00f), FlashLux = 24f };
                case TrackTheme.Mud: return new Preset {
                    SkyTop = C(0.012f, 0.006f, 0.002f), SkyMiddle = C(0.220f, 0.090f, 0.020f), SkyBottom = C(0.090f, 0.040f, 0.010f),
                    FogAlbedo = C(0.95f, 0.75f, 0.55f), FogTint = C(1.20f, 0.90f, 0.65f), FogMeanFreePath = 130f, FogMaxHeight = 100f,
                    BloomTint = C(1.00f, 0.90f, 0.80f), WhiteBalance = 10f,
                    MoonLux = 1.5f, MoonColor = C(1.00f, 0.82f, 0.62f), FlashLux = 24f };
                case TrackTheme.Titan: return new Preset {
                    SkyTop = C(0.020f, 0.008f, 0.002f), SkyMiddle = C(0.220f, 0.090f, 0.020f), SkyBottom = C(0.100f, 0.040f, 0.010f),
                    FogAlbedo = C(1.00f, 0.70f, 0.40f), FogTint = C(1.20f, 0.85f, 0.60f), FogMeanFreePath = 170f, FogMaxHeight = 120f,
                    BloomTint = C(1.00f, 0.90f, 0.80f), WhiteBalance = 10f,
                    MoonLux = 2f, MoonColor = C(1.00f, 0.80f, 0.60f), FlashLux = 18f };
                case TrackTheme.Moon: return new Preset {
                    SkyTop = C(0.000f, 0.000f, 0.000f), SkyMiddle = C(0.004f, 0.004f, 0.006f), SkyBottom = C(0.002f, 0.002f, 0.003f),
                    FogAlbedo = C(0.70f, 0.72f, 0.75f), FogTint = C(1.00f, 1.00f, 1.00f), FogMeanFreePath = 2500f, FogMaxHeight = 60f,
                    BloomTint = C(0.95f, 0.97f, 1.00f), WhiteBalance = -8f,
                    MoonLux = 6f, MoonColor = C(1.00f, 0.98f, 0.95f), FlashLux = 0f };
                case TrackTheme.Mars: return new Preset {
                    SkyTop = C(0.020f, 0.008f, 0.005f), SkyMiddle = C(0.200f, 0.070f, 0.035f), SkyBottom = C(0.090f, 0.030f, 0.018f),
                    FogAlbedo = C(1.00f, 0.55f, 0.35f), FogTint = C(1.20f, 0.75f, 0.55f), FogMeanFreePath = 150f, FogMaxHeight = 160f,
                    BloomTint = C(1.00f, 0.88f, 0.82f), WhiteBalance = 8f,
                    MoonLux = 4f, MoonColor = C(1.00f, 0.70f, 0.50f), FlashLux = 14f };
                case TrackTheme.Ring: return new Preset {
                    SkyTop = C(0.003f, 0.002f, 0.008f), SkyMiddle = C(0.025f, 0.018f, 0.060f), SkyBottom = C(0.012f, 0.008f, 0.030f),
                    FogAlbedo = C(0.70f, 0.62f, 1.00f), FogTint = C(1.00f, 0.90f, 1.20f), FogMeanFreePath = 900f, FogMaxHeight = 1200f,
                    BloomTint = C(0.94f, 0.92f, 1.00f), WhiteBalance = -10f,
                    MoonLux = 3f, MoonColor = C(0.95f, 0.95f, 1.00f), FlashLux = 18f };
                case TrackTheme.Asteroid: return new Preset {
                    SkyTop = C(0.000f, 0.000f, 0.000f), SkyMiddle = C(0.004f, 0.003f, 0.006f), SkyBottom = C(0.002f, 0.002f, 0.003f),
                    FogAlbedo = C(0.70f, 0.70f, 0.75f), FogTint = C(1.00f, 1.00f, 1.00f), FogMeanFreePath = 2500f, FogMaxHeight = 400f,
                    BloomTint = C(1.00f, 0.98f, 0.95f), WhiteBalance = 0f,
                    MoonLux = 10f, MoonColor = C(1.00f, 0.96f, 0.90f), FlashLux = 0f };
            }
            // Any theme not listed above gets no night preset.
            return null;
        }

        /// <summary>
        /// The moon and sky are kept from Init so Update can change them every frame.
        /// </summary>
        Light moon;
        GradientSky sky;
        /// <summary>
        /// These bases are stored so each frame sets base plus flash rather than adding to the
        /// previous frame's value, which would keep growing.
        /// </summary>
        float baseMoon, baseSkyExposure;
        float flashLux;

        float nextStrike;
        /// <summary>
        /// Starting far in the past makes the flash term zero until the first strike.
        /// </summary>
        float strikeStart = -100f;
        /// <summary>
        /// A value of -1 means no thunder is pending; any positive time means a clip is due at that
        /// time.
        /// </summary>
        float thunderAt = -1f, thunderVolume;
        AudioSource thunderSource;
        AudioClip[] thunder;
        /// <summary>
        /// The fixed seed makes strike timing, thunder delay, volume and clip choice repeat in the
        /// same order on every run.
        /// </summary>
        readonly System.Random rng = new System.Random(404);

        /// <summary>
        /// Either global or moonlight may be null; the part that needs it is then skipped.
        /// </summary>
        public void Init(Preset preset, Volume global, Light moonlight)
        {
            moon = moonlight;
            flashLux = preset.FlashLux;
            // The chained assignment both sets the light's intensity and records it as baseMoon.
            if (moon != null) { moon.intensity = baseMoon = preset.MoonLux; moon.color = preset.MoonColor; }

            if (global != null)
            {
                VolumeProfile p = global.profile;
                // If the profile has no GradientSky, TryGet leaves sky null, and Update then skips
                // the exposure flash.
                if (p.TryGet(out sky))
                {
                    sky.top.value = preset.SkyTop; sky.middle.value = preset.SkyMiddle; sky.bottom.value = preset.SkyBottom;
                    // The exposure is read from the profile as it stands, because the flash is
                    // added on top of this value.
                    baseSkyExposure = sky.exposure.value;
                }
                if (p.TryGet<Fog>(out Fog fog))
                {
                    fog.albedo.value = preset.FogAlbedo; fog.tint.value = preset.FogTint;
                    fog.meanFreePath.value = preset.FogMeanFreePath; fog.maximumHeight.value = preset.FogMaxHeight;
                    if (preset.FogBaseHeight.HasValue) fog.baseHeight.value = preset.FogBaseHeight.Value;
                    if (preset.FogVolumetricDistance.HasValue) fog.depthExtent.value = preset.FogVolumetricDistance.Value;
                }
                if (p.TryGet<Bloom>(out Bloom bloom)) bloom.tint.value = preset.BloomTint;
                if (p.TryGet<WhiteBalance>(out WhiteBalance wb)) wb.temperature.value = preset.WhiteBalance;
            }

            // A spatial blend of 0 makes the sound 2D, so it is heard at the same level wherever
            // the listener is; in Unity a lower priority number means the source is less likely to
            // be culled.
            thunderSource = gameObject.AddComponent<AudioSource>();
            thunderSource.spatialBlend = 0f;
            thunderSource.priority = 20;
            thunder = new[] { ProceduralAudio.Thunder(1), ProceduralAudio.Thunder(2), ProceduralAudio.Thunder(3) };
            // The first strike comes 6 seconds after Init.
            nextStrike = Time.time + 6f;
        }

        void Update()
        {
            float now = Time.time;
            // With no lightning, the moon and sky keep exactly the values Init set.
            if (flashLux <= 0f) return;
            if (now >= nextStrike)
            {
                strikeStart = now;
                // One draw sets both the delay and the volume. At r=0 the thunder comes 3 s later
                // at volume 0.35, and at r=1 it comes 0.6 s later at 0.9, so quicker thunder is
                // louder. At r=0.5 the delay is 1.8 s and the volume 0.625.
                float r = (float)rng.NextDouble();
                thunderAt = now + Mathf.Lerp(3f, 0.6f, r);
                thunderVolume = Mathf.Lerp(0.35f, 0.9f, r);
                // The gap to the next strike is 9 to 25 s, drawn separately. It is always longer
                // than the 3 s maximum thunder delay, so a pending thunder plays before a new
                // strike can overwrite thunderAt.
                nextStrike = now + 9f + (float)rng.NextDouble() * 16f;
            }
            float d = now - strikeStart;
            // For 0.6 s the flash is the positive half of sin(38d) damped by exp(-4d), plus 1
            // during the first 0.08 s. At d=0.04 that is about 0.999×0.852+1 ≈ 1.85. At d=0.1 the
            // sine is negative, so the flash is 0, which gives a flicker. At d=0.2 it is about
            // 0.968×0.449 ≈ 0.43. After 0.6 s it is 0, so the base values come back.
            float flash = d < 0.6f ? (Mathf.Max(0f, Mathf.Sin(d * 38f)) * Mathf.Exp(-d * 4f) + (d < 0.08f ? 1f : 0f)) : 0f;
            // Example for Coast (base 4, FlashLux 25): at d=0.04 the moon reaches about 4+1.85×25
            // ≈ 50.
            if (moon != null) moon.intensity = baseMoon + flash * flashLux;
            // The exposure rises by at most about 2.5×1.85 ≈ 4.6 above its base.
            if (sky != null) sky.exposure.value = baseSkyExposure + flash * 2.5f;
            if (thunderAt > 0f && now >= thunderAt)
            {
                // Picks one of the three clips at random and scales its volume by the current
                // effects-volume setting.
                thunderSource.PlayOneShot(thunder[rng.Next(thunder.Length)], thunderVolume * GameSettings.Current.EffectsVolume);
                // Clearing the time makes the thunder play only once per strike.
                thunderAt = -1f;
            }
        }
    }
}
