// Stand-in for Unity: Gradient and its keys.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1 }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set
            {
                m_Color = (GradientColorKey[])value.Clone();
                Array.Sort(m_Color, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set
            {
                m_Alpha = (GradientAlphaKey[])value.Clone();
                Array.Sort(m_Alpha, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>Blend: linear between keys; Fixed: the value of the first key at or after time.</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_Color.Length > 0)
            {
                int i = Segment(m_Color.Length, k => m_Color[k].time, time, out float f);
                c = f <= 0f ? m_Color[i].color : Color.LerpUnclamped(m_Color[i - 1].color, m_Color[i].color, f);
            }
            if (m_Alpha.Length > 0)
            {
                int i = Segment(m_Alpha.Length, k => m_Alpha[k].time, time, out float f);
                c.a = f <= 0f ? m_Alpha[i].alpha : Mathf.LerpUnclamped(m_Alpha[i - 1].alpha, m_Alpha[i].alpha, f);
            }
            else c.a = 1f;
            return c;
        }

        /// <summary>Index of the first key at or after time (last if none); f is the blend from the key before.</summary>
        int Segment(int n, Func<int, float> timeOf, float time, out float f)
        {
            f = 0f;
            int i = 0;
            while (i < n && timeOf(i) < time) i++;
            if (i == n) return n - 1;
            if (i == 0 || mode == GradientMode.Fixed) return i;
            float t0 = timeOf(i - 1), t1 = timeOf(i);
            f = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
            if (f >= 1f) f = 0f;
            return i;
        }
    }
}
