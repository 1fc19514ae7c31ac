/*
 * Drives the start gantry lamps from the RaceManager's phase. Init stores the lamps, the original
 * Light intensities and three material copies. Update finds the race lazily, records the moment
 * Countdown turns into Racing, and maps the time left to a lamp state. Show runs only when that
 * state changes.
 */
using UnityEngine;

namespace ZalveZo
{
    // 起跑燈:倒數最後三秒每秒多亮一顆紅燈,開賽時全部轉綠並維持 GreenHold 秒
    public class StartLights : MonoBehaviour
    {
        const float GreenHold = 2.5f;
        static readonly Color Red = new Color(1f, 0.06f, 0.04f);
        static readonly Color Green = new Color(0.15f, 1f, 0.25f);

        Renderer[] lamps;
        Light[] glows;
        /// <summary>
        /// Show indexes glows and lumens by lamp index, so glows must have at least as many entries
        /// as lamps.
        /// </summary>
        float[] lumens;         // 每盞燈原本的亮度
        Material off, red, green;
        RaceManager race;
        RacePhase lastPhase;
        /// <summary>
        /// Starting far in the past keeps Time.time - goTime above GreenHold, so the lamps aren't
        /// green before any race starts.
        /// </summary>
        float goTime = -100f;
        int shown = -1;

        public void Init(Renderer[] lamps, Light[] glows, Material source)
        {
            this.lamps = lamps;
            this.glows = glows;
            lumens = new float[glows.Length];
            for (int i = 0; i < glows.Length; i++) lumens[i] = glows[i].intensity;
            off = Lamp(source, new Color(0.3f, 0.03f, 0.03f), "StartLampOff");
            // The colours are multiplied by 40 for HDR emissive brightness, while the off material
            // keeps a dim unscaled red.
            red = Lamp(source, Red * 40f, "StartLampRed");
            green = Lamp(source, Green * 40f, "StartLampGreen");
            Show(0);
        }

        static Material Lamp(Material source, Color emissive, string name)
        {
            var m = new Material(source) { name = name };
            m.SetColor("_EmissiveColor", emissive);
            return m;
        }

        void Update()
        {
            if (race == null) race = FindFirstObjectByType<RaceManager>();
            if (race == null) return;

            // Green starts only on a direct Countdown-to-Racing change; entering Racing from any
            // other phase leaves goTime unchanged.
            if (lastPhase == RacePhase.Countdown && race.Phase == RacePhase.Racing) goTime = Time.time;
            lastPhase = race.Phase;

            int state = 0;                                  // 0關燈
            if (race.Phase == RacePhase.Countdown)
            {
                float t = race.CountdownRemaining;
                // For example, 2.4 seconds left lights 2 reds, 0.5 lights all 3, and more than 3
                // lights none.
                state = t > 3f ? 0 : t > 2f ? 1 : t > 1f ? 2 : 3;
            }
            else if (Time.time - goTime < GreenHold) state = 4;

            if (state != shown) Show(state);
        }

        // 0 全暗,1-3 亮幾顆紅燈,4 全綠
        void Show(int state)
        {
            shown = state;
            for (int i = 0; i < lamps.Length; i++)
            {
                bool on = state == 4 || i < state;
                lamps[i].sharedMaterial = state == 4 ? green : on ? red : off;
                // The glow colour is set even for unlit lamps; their intensity of 0 keeps them
                // dark.
                glows[i].color = state == 4 ? Green : Red;
                // Lit lamps go back to the intensity recorded in Init rather than a fixed value.
                glows[i].intensity = on ? lumens[i] : 0f;
            }
        }
    }
}
