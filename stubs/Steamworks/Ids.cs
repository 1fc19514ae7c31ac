// Stand-in for Steam: Steamworks.NET's id and handle types.
using System;

namespace Steamworks
{
    public partial struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        /// <summary>A known universe, a known account type and an account number.</summary>
        public bool IsValid()
        {
            uint universe = (uint)(m_SteamID >> 56), type = (uint)(m_SteamID >> 52) & 0xF;
            return universe >= 1 && universe <= 4 && type >= 1 && type <= 10 && (uint)m_SteamID != 0;
        }

        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object other) { return other is CSteamID id && Equals(id); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID x, CSteamID y) { return x.m_SteamID == y.m_SteamID; }
        public static bool operator !=(CSteamID x, CSteamID y) { return x.m_SteamID != y.m_SteamID; }
    }

    public partial struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
        public override bool Equals(object other) { return other is AppId_t id && Equals(id); }
        public override int GetHashCode() { return m_AppId.GetHashCode(); }
        public override string ToString() { return m_AppId.ToString(); }
        public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
        public static bool operator !=(AppId_t x, AppId_t y) { return x.m_AppId != y.m_AppId; }
    }

    public partial struct CGameID
    {
        public ulong m_GameID;

        public CGameID(AppId_t nAppID) { m_GameID = nAppID.m_AppId; }

        public AppId_t AppID() { return new AppId_t((uint)(m_GameID & 0xFFFFFF)); }
    }

    public partial struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public bool Equals(SteamAPICall_t other) { return m_SteamAPICall == other.m_SteamAPICall; }
        public override bool Equals(object other) { return other is SteamAPICall_t c && Equals(c); }
        public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
        public override string ToString() { return m_SteamAPICall.ToString(); }
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall == y.m_SteamAPICall; }
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) { return x.m_SteamAPICall != y.m_SteamAPICall; }
    }

    public partial struct SteamLeaderboard_t : IEquatable<SteamLeaderboard_t>
    {
        public ulong m_SteamLeaderboard;

        public SteamLeaderboard_t(ulong value) { m_SteamLeaderboard = value; }

        public bool Equals(SteamLeaderboard_t other) { return m_SteamLeaderboard == other.m_SteamLeaderboard; }
        public override bool Equals(object other) { return other is SteamLeaderboard_t b && Equals(b); }
        public override int GetHashCode() { return m_SteamLeaderboard.GetHashCode(); }
        public override string ToString() { return m_SteamLeaderboard.ToString(); }
    }

    public partial struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }

        public bool Equals(HSteamNetConnection other) { return m_HSteamNetConnection == other.m_HSteamNetConnection; }
        public override bool Equals(object other) { return other is HSteamNetConnection h && Equals(h); }
        public override int GetHashCode() { return m_HSteamNetConnection.GetHashCode(); }
        public override string ToString() { return m_HSteamNetConnection.ToString(); }
        public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) { return x.m_HSteamNetConnection == y.m_HSteamNetConnection; }
        public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) { return x.m_HSteamNetConnection != y.m_HSteamNetConnection; }
    }

    public partial struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);
        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value) { m_HSteamListenSocket = value; }

        public bool Equals(HSteamListenSocket other) { return m_HSteamListenSocket == other.m_HSteamListenSocket; }
        public override bool Equals(object other) { return other is HSteamListenSocket h && Equals(h); }
        public override int GetHashCode() { return m_HSteamListenSocket.GetHashCode(); }
        public override string ToString() { return m_HSteamListenSocket.ToString(); }
        public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) { return x.m_HSteamListenSocket == y.m_HSteamListenSocket; }
        public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) { return x.m_HSteamListenSocket != y.m_HSteamListenSocket; }
    }

    public partial struct HSteamNetPollGroup : IEquatable<HSteamNetPollGroup>
    {
        public static readonly HSteamNetPollGroup Invalid = new HSteamNetPollGroup(0);
        public uint m_HSteamNetPollGroup;

        public HSteamNetPollGroup(uint value) { m_HSteamNetPollGroup = value; }

        public bool Equals(HSteamNetPollGroup other) { return m_HSteamNetPollGroup == other.m_HSteamNetPollGroup; }
        public override bool Equals(object other) { return other is HSteamNetPollGroup h && Equals(h); }
        public override int GetHashCode() { return m_HSteamNetPollGroup.GetHashCode(); }
        public override string ToString() { return m_HSteamNetPollGroup.ToString(); }
        public static bool operator ==(HSteamNetPollGroup x, HSteamNetPollGroup y) { return x.m_HSteamNetPollGroup == y.m_HSteamNetPollGroup; }
        public static bool operator !=(HSteamNetPollGroup x, HSteamNetPollGroup y) { return x.m_HSteamNetPollGroup != y.m_HSteamNetPollGroup; }
    }
}
