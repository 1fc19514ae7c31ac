/*
 * Declares the small value types, enums and interfaces shared across the game. These cover
 * per-frame craft controls, replay samples, race and menu states, track themes and zones, unlock
 * conditions, and the contract for network transports and their events. The structs are plain
 * field bags with no behaviour of their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    public struct BoostPadInfo
    {
        public float Distance;
        public float Lateral;
        public float HalfWidth;
        public float Length;
    }

    /// <summary>
    /// Holds one frame's controls: analog inputs as floats and boost as a single on/off flag.
    /// </summary>
    public struct CraftControls
    {
        public float Throttle;
        public float Brake;
        public float Steer;
        public float AirbrakeLeft;
        public float AirbrakeRight;
        public bool Boost;
    }

    public enum Difficulty
    {
        Easy,
        Medium,
        Hard,
    }

    public struct FlagMount
    {
        public Vector3 Hoist;
        public Vector3 Fly;
        public float Scale;
    }

    /// <summary>
    /// An implementation returns one set of controls for the craft it is handed each time Read is
    /// called.
    /// </summary>
    public interface ICraftInput
    {
        CraftControls Read(HoverCraft craft);
    }

    /// <summary>
    /// Poll appends pending events to a list the caller supplies, so the caller owns and reuses
    /// that list. Disposal comes through IDisposable.
    /// </summary>
    public interface INetTransport : System.IDisposable
    {
        bool IsHost { get; }
        void Poll(List<NetEvent> events);
        void Send(int peer, byte[] data, int length, bool reliable);
        void Disconnect(int peer, string reason);
    }

    public struct LobbySummary
    {
        public string Version;
        public string HostName;
        public string TrackId;
        public int Players;
    }

    public enum MenuSound
    {
        Move,
        Change,
        Confirm,
        Back,
        Denied,
        Tab,
        Start,
    }

    /// <summary>
    /// Carries one polled transport event, tagged by Kind, with the peer it concerns, any payload
    /// bytes and a reason string.
    /// </summary>
    public struct NetEvent
    {
        public NetEventKind Kind;
        public int Peer;
        public byte[] Data;
        public string Reason;
    }

    public enum NetEventKind
    {
        Connected,
        Disconnected,
        Data,
    }

    public enum PadStyle
    {
        Xbox,
        PlayStation,
        SteamDeck,
    }

    public enum RacePhase
    {
        Title,
        Countdown,
        Racing,
        Finished,
    }

    public enum RaceView
    {
        Chase,
        Drone,
        Cockpit,
    }

    /// <summary>
    /// Records one sample of a craft's pose, together with the speed, boost and control values it
    /// had at that moment.
    /// </summary>
    public struct ReplayFrame
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float Speed;
        public float Boost;
        public float Steer;
        public float Throttle;
        public bool Grounded;
    }

    public enum TrackSet
    {
        City,
        OffRoad,
        Space,
    }

    public enum TrackTheme
    {
        City,
        Coast,
        Miami,
        NewOrleans,
        Vegas,
        River,
        Snow,
        Lake,
        Mud,
        Titan,
        Moon,
        Mars,
        Ring,
        Asteroid,
        Ridge,
    }

    public enum TrackZone
    {
        Avenue,
        Alley,
        Skyway,
        Town,
        Highway,
        Bridge,
        Causeway,
        Beachfront,
        Riverfront,
        River,
        Rapids,
        Piste,
        Glade,
        Shore,
        Ice,
        Bog,
        Dune,
        Regolith,
        Dust,
        Deck,
        Tube,
        Loop,
        Crest,
        Scree,
    }

    /// <summary>
    /// Names the condition attached to an unlockable item, from Open to beating a rival.
    /// </summary>
    public enum Unlock
    {
        Open,
        FinishRace,
        WinRace,
        WinOnHard,
        Champion,
        BeatRival,
    }
}
