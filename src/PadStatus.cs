/*
 * Makes one persistent object after the first scene loads and subscribes it to Input System device
 * changes. A gamepad connecting or dropping goes through Show into static notice fields, which
 * OnGUI draws as a banner that fades in and out over ShowFor seconds. A connect also starts a
 * short rumble on that pad, which Update stops once PulseFor seconds have passed. Summary builds a
 * pad-count line from the current device list, separate from the banner.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    // Announces controllers being plugged in or dropped with a short banner at
    // the top of the screen, and gives a newly connected pad a brief rumble.

    public class PadStatus : MonoBehaviour
    {
        const float ShowFor = 3f;
        const float PulseFor = 0.25f;

        /// <summary>
        /// Runs once; DontDestroyOnLoad keeps this single instance and its event subscription
        /// across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("PadStatus");
            DontDestroyOnLoad(go);
            InputSystem.onDeviceChange += go.AddComponent<PadStatus>().OnDeviceChange;

            // A dev flag shows the banner without a pad to unplug, and holds it
            // on screen.
            if (DevArgs.Has("-neonPadNotice"))
                Show($"{InputPrompts.NameOf(Gamepad.current)} CONNECTED", true);
        }

        static float noticeAt = -10f;
        static string notice;
        static bool noticeGood;

        public static string Summary()
        {
            // One pad gives its name plus CONNECTED, none gives NO PAD CONNECTED, three give "3
            // PADS CONNECTED".
            int n = Gamepad.all.Count;
            return n == 1 ? $"{InputPrompts.NameOf(Gamepad.all[0])} CONNECTED"
                 : n == 0 ? "NO PAD CONNECTED"
                 : $"{n} PADS CONNECTED";
        }

        /// <summary>
        /// When set, OnGUI pins age at 1 second, inside the fade window, so the banner Create shows
        /// never fades out.
        /// </summary>
        static readonly bool holdNotice = DevArgs.Has("-neonPadNotice");

        void OnDestroy() => InputSystem.onDeviceChange -= OnDeviceChange;

        void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Keyboards, mice and other non-gamepad devices are ignored.
            if (device is not Gamepad pad) return;

            if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
            {
                Show($"{InputPrompts.NameOf(pad)} CONNECTED", true);
                if (GameSettings.Current.Vibration > 0f)
                {
                    // Only one pad rumbles at a time: an earlier pad still attached is stopped
                    // before the new one takes over.
                    if (pulsing != null && pulsing != pad && pulsing.added) pulsing.SetMotorSpeeds(0f, 0f);
                    pad.SetMotorSpeeds(0.45f, 0.45f);
                    pulsing = pad;
                    // Unscaled time keeps the rumble and the banner running for real seconds even
                    // while game time is paused or slowed.
                    pulseUntil = Time.unscaledTime + PulseFor;
                }
                Debug.Log($"[ZalveZo] Pad connected: {pad.displayName} ({Gamepad.all.Count} now)");
            }
            else if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
            {
                Show($"{InputPrompts.NameOf(pad)} DISCONNECTED", false);
                // Dropping the reference keeps Update from driving motors on a removed pad.
                if (pulsing == pad) pulsing = null;
                Debug.Log($"[ZalveZo] Pad disconnected: {pad.displayName} ({Gamepad.all.Count} left)");
            }
        }

        void Update()
        {
            if (pulsing != null && Time.unscaledTime >= pulseUntil)
            {
                if (pulsing.added) pulsing.SetMotorSpeeds(0f, 0f);
                pulsing = null;
            }
        }

        static void Show(string text, bool good)
        {
            notice = text;
            noticeGood = good;
            noticeAt = Time.unscaledTime;
        }

        Gamepad pulsing;
        float pulseUntil;

        GUIStyle style;

        void OnGUI()
        {
            float age = holdNotice ? 1f : Time.unscaledTime - noticeAt;
            if (notice == null || age > ShowFor) return;
            if (style == null)
                style = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleCenter });
            GUI.depth = -20;      // over the race and menus

            // Laid out against a 1080-line reference screen.
            float ui = Screen.height / 1080f;
            // Drawing happens in 1080-line units; on a 3840x2160 screen ui is 2 and w is 1920.
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            float w = Screen.width / ui;

            // life ramps from 0 to 1 over the first 0.15s and back to 0 over the last 0.4s, so at
            // age 0.075 or 2.8 it is 0.5; rise slides the band down 12 units into place over that
            // same first 0.15s.
            float life = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((ShowFor - age) / 0.4f);
            float rise = 12f * (1f - Mathf.Clamp01(age / 0.15f));

            float width = style.CalcSize(new GUIContent(notice)).x + 80f;
            var band = new Rect((w - width) * 0.5f, 24f - rise, width, 52f);
            // Cyan edges mark a connect, pink a disconnect.
            var edge = noticeGood ? NeonTheme.BrandCyan : NeonTheme.BrandPink;

            NeonGui.Box(band, new Color(0.02f, 0.01f, 0.05f, 0.85f * life));
            NeonGui.Box(new Rect(band.x, band.yMax - 3f, band.width, 3f), new Color(edge.r, edge.g, edge.b, life));
            NeonGui.Glow(band, notice, style, new Color(edge.r, edge.g, edge.b, life));
        }
    }
}
