using UnityEngine;

namespace ZalveZo {
    // One racer in an online session: the grid slot it holds, the
    // connection it came in on, and the craft it brings from its garage.
    public class NetPlayer {
        public int Slot = -1;

        // The transport's peer; -1 for this game's own racer, and on a
        // client for everyone (a client only talks to the host).
        public int Peer = -1;

        public string Name = "";
        public bool Demo;
        public string Chassis = "";

        // Indices into Garage.Paints, Glows and Liveries
        public int Paint;
        public int Glow;
        public int Livery;

        public Color GlowColour => Garage.Glows[Mathf.Clamp(Glow, 0, Garage.Glows.Length - 1)].Colour;
    }
}
