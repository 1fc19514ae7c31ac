using System;
using UnityEngine;

namespace ZalveZo
{
    [Serializable]
    public class GarageData
    {
        /// <summary>
        /// Paint, Glow and Livery index Garage's option arrays.
        /// </summary>
        public int Paint;
        public int Glow;
        // Name of the chosen chassis preset.
        public string Chassis = "BALANCED";
        public int Livery;
    }
}
