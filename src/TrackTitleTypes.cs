using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The title's small types: a built letter, the sign's fault and a
    /// standing line.
    /// </summary>
    public partial class TrackTitle
    {
        /// <summary>
        /// One built letter. Home and Rest hold its pivot position and rotation as built; Face is
        /// its own material.
        /// </summary>
        private class Glyph
        {
            public char C;
            public Transform T;
            public Material Face;
            public Color Colour;
            public Vector3 Home;
            public Quaternion Rest;
            public float Phase;
        }
        /// <summary>
        /// Begin rolls only these four values, by number.
        /// </summary>
        private enum Fault { Stutter, Failing, Breathing, Dead }
        private struct Line
        {
            public Vector3 First, Along, Facing, Up;
        }
    }
}
