using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Place and name over the rivals ahead of you, when the setting is on: a tag floats
    /// above each craft in view, smaller and fainter the further off it is.
    /// </summary>
    public class NameTags : MonoBehaviour
    {
        /// <summary>Tags go at this range, metres, and fade out over the last part of it.</summary>
        const float Range = 220f, FadeFrom = 140f;
        /// <summary>How far above the craft the tag sits, metres.</summary>
        const float Above = 2.2f;

        RaceManager race;
        Camera view;
        GUIStyle tagStyle;

        public void Init(RaceManager race, Camera camera)
        {
            this.race = race;
            view = camera;
        }

        void OnGUI()
        {
            if (race == null || view == null || !GameSettings.Current.NameTags) return;
            if (race.Phase != RacePhase.Countdown && race.Phase != RacePhase.Racing) return;
            if (PhotoMode.Active || PauseMenu.Paused) return;
            var me = race.Player;
            if (me == null || me.Craft == null) return;

            tagStyle ??= NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.LowerCenter });
            GUI.depth = 1; // under the HUD
            float k = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            var eye = view.transform.position;

            foreach (var racer in race.Racers)
            {
                if (racer == me || racer.Craft == null || racer.Position >= me.Position) continue;
                var craft = racer.Craft.transform;
                var top = craft.position + craft.up * Above;
                float far = Vector3.Distance(eye, top);
                if (far > Range) continue;
                var sp = view.WorldToScreenPoint(top);
                if (sp.z <= 0f) continue;

                float alpha = 1f - Mathf.Clamp01((far - FadeFrom) / (Range - FadeFrom));
                int size = Mathf.RoundToInt(Mathf.Lerp(24f, 14f, Mathf.Clamp01(far / Range)));
                var style = NeonGui.Derive(tagStyle, size);
                string text = $"P{racer.Position}  {racer.Craft.DisplayName.ToUpperInvariant()}";
                var at = new Vector2(sp.x / k, (Screen.height - sp.y) / k);
                float w = style.CalcSize(new GUIContent(text)).x + 8f;
                var r = new Rect(at.x - w * 0.5f, at.y - size * 1.6f, w, size * 1.4f);
                var accent = racer.Craft.AccentColor;
                NeonGui.Text(r, text, style, new Color(1f, 1f, 1f, alpha * 0.9f));
                NeonGui.Box(new Rect(r.x + 4f, r.yMax + 1f, w - 8f, 2f), new Color(accent.r, accent.g, accent.b, alpha * 0.8f));
            }
        }
    }
}
