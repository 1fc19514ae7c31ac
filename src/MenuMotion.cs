using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// One panel's motion, in unscaled time so it runs while the race is paused. The
    /// backdrop eases in when the panel is opened and the panel follows once the backdrop
    /// is half there; closing runs the same way back, so the backdrop lingers after the
    /// panel has gone. Highlights glide to the row they are put on, and the mouse takes
    /// a row only by moving onto it.
    /// </summary>
    public class MenuMotion
    {
        /// <summary>Seconds from shut to fully open, and back.</summary>
        const float Duration = 0.4f;
        /// <summary>How far below its place the panel starts, in layout pixels.</summary>
        const float Rise = 36f;
        /// <summary>How quickly a highlight closes on its row, per second.</summary>
        const float GlideRate = 18f;

        float fromLevel, toLevel, since = float.NegativeInfinity;
        float level;
        Matrix4x4 panelMatrix;
        Color panelColour;
        bool inPanel;

        int mouseFrame = -1;
        bool mouseKnown, mouseMoved;
        Vector2 lastMouse;

        class Slide { public Rect At; public float Time; }
        readonly Dictionary<int, Slide> slides = new Dictionary<int, Slide>();

        /// <summary>The panel has been put up.</summary>
        public void Opened()
        {
            Start(1f);
            slides.Clear();
            mouseKnown = false;
        }

        /// <summary>The panel is being taken down.</summary>
        public void Closed() => Start(0f);

        /// <summary>True while anything of the panel is still on screen.</summary>
        public bool Drawing => Level(Time.unscaledTime) > 0f;

        /// <summary>How far in the backdrop is, 0 to 1, eased; read after Begin.</summary>
        public float In => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(level * 1.5f));

        /// <summary>How far in the panel itself is: it starts once the backdrop is half in.</summary>
        float Panel => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((level - 1f / 3f) * 1.5f));

        /// <summary>Starts the frame's drawing: the motion is sampled once for the whole
        /// pass, and the mouse is checked for having moved since the last frame.</summary>
        public void Begin()
        {
            level = Level(Time.unscaledTime);
            var e = Event.current;
            if (e == null) return;
            // Measured on the screen, so the panel sliding under a still mouse isn't a move.
            Vector2 mouse = GUI.matrix.MultiplyPoint3x4(e.mousePosition);
            if (Time.frameCount != mouseFrame)
            {
                mouseFrame = Time.frameCount;
                mouseMoved = mouseKnown && (mouse - lastMouse).sqrMagnitude > 0.25f;
                lastMouse = mouse;
                mouseKnown = true;
            }
        }

        /// <summary>The panel's own part of the drawing: raised into place and faded in
        /// after the backdrop, on top of the colour already set. Ends with EndPanel.</summary>
        public void BeginPanel()
        {
            panelMatrix = GUI.matrix;
            panelColour = GUI.color;
            inPanel = true;
            float p = Panel;
            GUI.matrix = panelMatrix * Matrix4x4.Translate(new Vector3(0f, Rise * (1f - p), 0f));
            GUI.color = new Color(panelColour.r, panelColour.g, panelColour.b, panelColour.a * p);
        }

        /// <summary>Puts back the matrix and colour from before BeginPanel.</summary>
        public void EndPanel()
        {
            if (!inPanel) return;
            inPanel = false;
            GUI.matrix = panelMatrix;
            GUI.color = panelColour;
        }

        /// <summary>The highlight on channel `channel`, on its way to `target`. A channel
        /// not drawn for a while, or just opened, starts at its target.</summary>
        public Rect Glide(Rect target, int channel = 0)
        {
            float now = Time.unscaledTime;
            if (!slides.TryGetValue(channel, out var s) || now - s.Time > 0.5f)
            {
                slides[channel] = new Slide { At = target, Time = now };
                return target;
            }
            float dt = now - s.Time;
            if (dt <= 0f) return s.At;
            float k = 1f - Mathf.Exp(-GlideRate * dt);
            s.At = new Rect(Mathf.Lerp(s.At.x, target.x, k), Mathf.Lerp(s.At.y, target.y, k),
                            Mathf.Lerp(s.At.width, target.width, k), Mathf.Lerp(s.At.height, target.height, k));
            s.Time = now;
            return s.At;
        }

        /// <summary>True when the mouse moved this frame and is over `r`; a still mouse
        /// never takes the selection from the keys or the pad. Nothing is taken while closing.</summary>
        public bool MovedOnto(Rect r)
        {
            if (!mouseMoved || toLevel < fromLevel || Event.current == null) return false;
            return r.Contains(Event.current.mousePosition);
        }

        void Start(float target)
        {
            float now = Time.unscaledTime;
            fromLevel = Level(now);
            toLevel = target;
            since = now;
        }

        float Level(float now)
        {
            if (float.IsNegativeInfinity(since)) return toLevel;
            return Mathf.MoveTowards(fromLevel, toLevel, (now - since) / Duration);
        }
    }
}
