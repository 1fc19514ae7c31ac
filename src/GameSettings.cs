/*
 * Keeps the player's settings as one JSON string under a single PlayerPrefs key and pushes them
 * into Unity's display, quality, frame rate, audio, dynamic resolution, DLSS, post-processing
 * volumes and rain. Current is loaded on first use, where Load fills a fresh instance from the
 * saved JSON and Sanitized clamps or repairs every field before anything reads it. ApplyAll then
 * hands the values to the engine, and Save writes them back unless RunOnly is set. Key bindings
 * are an int array indexed by BindAction; FitKeys resizes it to the default length so older saves
 * keep working.
 */
using System;

using UnityEngine;

using UnityEngine.Rendering;

using UnityEngine.Rendering.HighDefinition;

using UnityEngine.InputSystem;





namespace ZalveZo

{

    /// <summary>Persisted player choices: audio, display, graphics, controls.

    /// Anything that changes performance or visibility lives here so a hard lap

    /// can be tuned from the menu instead of by restarting the game.</summary>

    [Serializable]

    public class GameSettings

    {

        const string PrefsKey = "ZalveZo.Settings";



        public static GameSettings Current { get => current ??= Load(); private set => current = value; } static GameSettings current; // loaded on first use: Load needs FrameCaps, RenderScales and SpareKeys, initialised below



        public float MasterVolume = 1f, EngineVolume = 1f, RainVolume = 1f, EffectsVolume = 1f, MusicVolume = 1f;

        public FullScreenMode ScreenMode = FullScreenMode.FullScreenWindow;

        public int ResolutionWidth;

        public int ResolutionHeight;

        public int FrameCapIndex;

        public bool VSync = true;

        public Difficulty Difficulty;

        public int QualityLevel = -1; // index into QualitySettings names

        public bool Dlss = true;

        public float RenderScale = 1f; // snapped to 100/85/70/55%

        public bool MotionBlur = true, ChromaticAberration = true;

        public float RainDensity = 1f;

        public bool Ghost = true, NameTags = true, CameraShake = true, UseMph = true;

        public float Vibration = 1f;

        public bool SpeedZoom = true;

        public float HudSize = 1f;

        /// <summary>Empty name = assign one next time multiplayer opens.</summary>

        public string OnlineName = "";

        /// <summary>Last address typed into Join, kept so a restart or a dropped

        /// link is one click to retry.</summary>

        public string JoinAddress = "";

        public bool CheckForUpdates = true;

        public RaceView RaceCamera;

        public int FovOffset;

        /// <summary>Action -> Key as int, indexed by BindAction.</summary>

        public int[] Keys = DefaultKeys();



        /// <summary>
        /// Frame caps in frames per second, picked by FrameCapIndex; the 0 entry means no cap.
        /// </summary>
        public static readonly int[] FrameCaps = { 0, 30, 60, 120, 144 };

        public static readonly float[] RenderScales = { 1f, 0.85f, 0.7f, 0.55f };

        /// <summary>
        /// Replacement keys, tried in order when a newly added action's default key is already
        /// taken by an older binding.
        /// </summary>
        static readonly Key[] SpareKeys =

            { Key.C, Key.V, Key.F, Key.G, Key.T, Key.X, Key.Z };



        /// <summary>
        /// A new array on every call, so callers can change it freely; its order must match
        /// BindAction.
        /// </summary>
        public static int[] DefaultKeys()

        {

            return new[]

            {

                (int)Key.W,

                (int)Key.S,

                (int)Key.A,

                (int)Key.D,

                (int)Key.Q,

                (int)Key.E,

                (int)Key.Space,

                (int)Key.R,

                (int)Key.C,

            };

        }



        /// <summary>
        /// Makes Keys exactly as long as DefaultKeys so indexing by BindAction cannot go out of
        /// range.
        /// </summary>
        void FitKeys()

        {

            var defaults = DefaultKeys();

            // A missing or over-long array cannot be mapped onto the actions, so every binding
            // goes back to default.
            if (Keys == null || Keys.Length > defaults.Length)

            {

                Keys = defaults;

                return;

            }

            if (Keys.Length == defaults.Length)

            {

                return;

            }

            // A shorter array comes from a save made before actions were added; its bindings are
            // kept and only the new slots are filled.
            var grown = new int[defaults.Length];

            Array.Copy(Keys, grown, Keys.Length);

            for (int i = Keys.Length; i < defaults.Length; i++)

            {

                grown[i] = defaults[i];

                // If the default was already bound earlier, the first spare not yet in use is
                // taken. Example: slot 2 holds C and new slot 8 defaults to C, so IndexOf returns
                // 2, not 8; C is taken, so V goes into slot 8. If every spare is in use, the
                // duplicate default stays.
                if (Array.IndexOf(grown, defaults[i]) != i)

                {

                    foreach (var key in SpareKeys)

                    {

                        if (Array.IndexOf(grown, (int)key) < 0)

                        {

                            grown[i] = (int)key;

                            break;

                        }

                    }

                }

            }

            Keys = grown;

        }



        /// <summary>
        /// Fits the array first, so the index is valid even for old saves.
        /// </summary>
        public Key KeyFor(BindAction a)

        {

            FitKeys();

            var key = (Key)Keys[(int)a];

            // An unusable stored key is covered by the default for this lookup only; Keys is not
            // changed.
            if (!IsUsableKey(key))

            {

                return (Key)DefaultKeys()[(int)a];

            }

            return key;

        }



        /// <summary>
        /// Binds k to a by swapping: any action that already had k takes a's old key, so one key
        /// never drives two actions.
        /// </summary>
        public void Bind(BindAction a, Key k)

        {

            // Called only for its FitKeys side effect, so Keys[(int)a] exists before the loop
            // reads it.
            KeyFor(a);

            for (int i = 0; i < Keys.Length; i++)

            {

                if (Keys[i] == (int)k)

                {

                    Keys[i] = Keys[(int)a];

                }

            }

            Keys[(int)a] = (int)k;

        }



        /// <summary>
        /// Uses the keyboard layout's display name when a keyboard is connected, falling back to
        /// the enum name if none is present or the name is blank.
        /// </summary>
        public static string KeyName(Key k)

        {

            var c = Keyboard.current != null ? Keyboard.current[k] : null;

            var name = c != null ? c.displayName : k.ToString();

            return string.IsNullOrWhiteSpace(name) ? k.ToString() : name.ToUpperInvariant();

        }



        public string KeyLabel(BindAction a) => KeyName(KeyFor(a));



        /// <summary>
        /// Any parse failure is logged and replaced by defaults, so a damaged save cannot stop the
        /// game from starting.
        /// </summary>
        static GameSettings Load()

        {

            try

            {

                var json = PlayerPrefs.GetString(PrefsKey, "");

                if (!string.IsNullOrEmpty(json))

                {

                    var s = new GameSettings();

                    // Overwriting a fresh instance means fields missing from older JSON keep their
                    // initializer defaults.
                    JsonUtility.FromJsonOverwrite(json, s);

                    return s.Sanitized();

                }

            }

            catch (Exception e)

            {

                Debug.LogWarning("[ZalveZo] Settings unreadable, using defaults: " + e.Message);

            }

            return Defaults();
        }



        public static bool OnSteamDeck

            => Environment.GetEnvironmentVariable("SteamDeck") == "1";



        /// <summary>
        /// On Steam Deck, picks the first quality level whose name contains "Performant" and a 70%
        /// render scale. FindIndex gives -1 when no name matches, and ApplyQuality then keeps the
        /// startup level.
        /// </summary>
        static GameSettings Defaults()
        {
            var s = new GameSettings();

            if (OnSteamDeck)

            {

                s.QualityLevel = Array.FindIndex(QualitySettings.names,

                    n => n.Contains("Performant"));

                s.RenderScale = 0.7f;

            }
            return s;
        }



        /// <summary>
        /// Brings every loaded value back into the range the menus and appliers expect, so
        /// hand-edited or outdated saves cannot break them.
        /// </summary>
        GameSettings Sanitized()

        {

            MasterVolume = Mathf.Clamp01(MasterVolume);

            EngineVolume = Mathf.Clamp01(EngineVolume);

            RainVolume = Mathf.Clamp01(RainVolume);

            EffectsVolume = Mathf.Clamp01(EffectsVolume);

            MusicVolume = Mathf.Clamp01(MusicVolume);

            // Density never drops below 0.1, so rain cannot be switched off completely here.
            RainDensity = Mathf.Clamp(RainDensity, 0.1f, 1f);

            Vibration = Mathf.Clamp01(Vibration);

            FovOffset = Mathf.Clamp(FovOffset, -10, 10);

            HudSize = Mathf.Clamp(HudSize, 1f, 1.3f);

            FrameCapIndex = Mathf.Clamp(FrameCapIndex, 0, FrameCaps.Length - 1);

            RenderScale = NearestRenderScale(RenderScale);

            if (!Enum.IsDefined(typeof(FullScreenMode), ScreenMode))

            {

                ScreenMode = FullScreenMode.FullScreenWindow;

            }

            if (!Enum.IsDefined(typeof(Difficulty), this.Difficulty))

            {

                this.Difficulty = Difficulty.Easy;

            }

            if (!Enum.IsDefined(typeof(RaceView), RaceCamera))

            {

                RaceCamera = RaceView.Chase;

            }

            OnlineName = NetSession.CleanName(OnlineName);

            JoinAddress = (JoinAddress ?? "").Trim();

            // Addresses longer than 64 characters are dropped rather than cut short.
            if (JoinAddress.Length > 64)

            {

                JoinAddress = "";

            }

            var defaults = DefaultKeys();

            // Fitting comes before the loop so that Keys and defaults have the same length for
            // indexing by i.
            FitKeys();

            for (int i = 0; i < Keys.Length; i++)

            {

                if (!IsUsableKey((Key)Keys[i]))

                {

                    Keys[i] = defaults[i];

                }

            }

            return this;

        }



        /// <summary>
        /// A key counts as usable when it is not None, is a defined Key value, and, if a keyboard
        /// is connected, that keyboard has a control for it.
        /// </summary>
        static bool IsUsableKey(Key k)

            => k != Key.None

               && Enum.IsDefined(typeof(Key), k)

               && (Keyboard.current == null || Keyboard.current[k] != null);



        /// <summary>Set when dev switches change settings for this run, so

        /// nothing is written back to the saved settings.</summary>

        public static bool RunOnly;



        /// <summary>
        /// RunOnly keeps dev-switch overrides from being written over the player's saved choices.
        /// </summary>
        public void Save()

        {

            if (RunOnly)

            {

                Debug.Log("[ZalveZo] Settings not saved: dev switches have changed them for this run");

                return;

            }

            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(this));

            PlayerPrefs.Save();

        }



        /// <summary>
        /// Defaults for everything except the display, which keeps the current screen mode and
        /// size; the forced ApplyAll then applies those same values, so the window does not change
        /// size.
        /// </summary>
        public static void ResetToDefaults()

        {

            Current = Defaults();

            Current.ScreenMode = Screen.fullScreenMode;

            Current.ResolutionWidth = Screen.width;

            Current.ResolutionHeight = Screen.height;

            Current.Save();

            Current.ApplyAll(true);

        }



        // ----------------------------------------------------------- applying

        static bool displayApplied;

        /// <summary>
        /// The display is applied once per run, or again when forced; the rest is reapplied on
        /// every call.
        /// </summary>
        public void ApplyAll(bool force = false)

        {
            // Passing force skips the command-line check, so an explicit reset or apply overrides
            // -screen-* arguments.
            if (!displayApplied | force)

            {

                // -screen-* passes win over the launcher's list; resetting would be

                // the same as ignoring them

                if (force || !ScreenSetOnCommandLine)

                {

                    ApplyDisplay();

                }

                displayApplied = true;

            }

            ApplyQuality();

            ApplyFrameRate();

            AudioMix.Refresh();

            ApplyCameraAndPost();

        }



        static bool ScreenSetOnCommandLine

            => Array.Exists(Environment.GetCommandLineArgs(), a =>

                a == "-screen-fullscreen" || a == "-screen-width" || a == "-window-mode");



        public void ApplyDisplay()

        {

            // A zero width or height means no resolution was chosen, so only the mode is changed.
            if (ResolutionWidth > 0 && ResolutionHeight > 0)

            {

                Screen.SetResolution(ResolutionWidth, ResolutionHeight, ScreenMode);

            }

            else

            {

                Screen.fullScreenMode = ScreenMode;

            }

        }



        /// <summary>
        /// The quality level active on the first ApplyQuality call, used when QualityLevel is -1 or
        /// out of range.
        /// </summary>
        static int defaultQuality = -1;
        public void ApplyQuality()

        {

            if (defaultQuality < 0)

            {

                defaultQuality = QualitySettings.GetQualityLevel();

            }

            int level = QualityLevel >= 0 && QualityLevel < QualitySettings.names.Length

                ? QualityLevel : defaultQuality;

            if (QualitySettings.GetQualityLevel() != level)

            {

                // Skipped when the level already matches, because the true argument also applies
                // expensive changes.
                QualitySettings.SetQualityLevel(level, true);

            }

        }



        public void ApplyFrameRate()

        {

            QualitySettings.vSyncCount = VSync ? 1 : 0;

            int cap = FrameCaps[Mathf.Clamp(FrameCapIndex, 0, FrameCaps.Length - 1)];

            // An index of 0 gives cap 0, which becomes -1, the platform default with no explicit
            // cap.
            Application.targetFrameRate = cap > 0 ? cap : -1;

        }



        /// <summary>
        /// Snaps any value to the closest entry in RenderScales. Example: 0.8 is 0.2, 0.05, 0.1 and
        /// 0.25 away from the four entries, so it becomes 0.85. On a tie the earlier, larger scale
        /// is kept.
        /// </summary>
        public static float NearestRenderScale(float v)

        {

            float best = RenderScales[0];

            foreach (var s in RenderScales)

            {

                if (Mathf.Abs(s - v) < Mathf.Abs(best - v))

                {

                    best = s;

                }

            }

            return best;

        }



        static bool scalerSet;

        public void ApplyCameraAndPost()

        {

            // The scaler is what the render scale setting drives: with it off the

            // handler returns early and RenderScale has no effect.

            if (!scalerSet)

            {

                // Registered only once; the lambda reads Current each time it runs, so later
                // changes to RenderScale take effect without registering again. A scale of 0.7
                // returns 70.
                DynamicResolutionHandler.SetDynamicResScaler(

                    () => Current.RenderScale * 100f, DynamicResScalePolicyType.ReturnsPercentage);

                scalerSet = true;

            }

            // DLSS is set on the main camera and on the split-screen second camera when one
            // exists.
            foreach (var cam in new[] { Camera.main, SplitScreen.Second })

            {

                if (cam != null && cam.TryGetComponent<HDAdditionalCameraData>(out var hd))

                {

                    hd.allowDeepLearningSuperSampling = Dlss;

                }

            }

            var volumes = UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None);

            foreach (var v in volumes)

            {

                // Only volumes that already have a profile are changed. Reading profile gives the
                // volume its own instance, so the shared profile asset is not edited.
                if (v.HasInstantiatedProfile() || v.sharedProfile != null)

                {

                    if (v.profile.TryGet<MotionBlur>(out var mb))

                    {

                        mb.active = MotionBlur;

                    }

                    if (v.profile.TryGet<ChromaticAberration>(out var ca))

                    {

                        ca.active = ChromaticAberration;

                    }

                }

            }

            // Inactive rain systems are included so they start at the chosen density when enabled.
            foreach (var rain in UnityEngine.Object.FindObjectsByType<ZalveZo.RainSystem>(

                         FindObjectsInactive.Include, FindObjectsSortMode.None))

            {

                rain.Intensity = RainDensity;

            }

        }

    }

}
