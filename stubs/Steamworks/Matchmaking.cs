// Stand-in for Steam: SteamMatchmaking, with the lobbies in a registry inside this process.
using System.Collections.Generic;

namespace Steamworks
{
    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
    }

    public static partial class SteamMatchmaking
    {
        sealed class Lobby
        {
            public int Max;
            public bool Joinable = true;
            public CSteamID Owner;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        const ulong LobbyIdBase = 0x0186000000000000UL; // public universe, chat account, lobby instance
        static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
        static uint lastLobby;

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (cMaxMembers < 1 || cMaxMembers > 250)
                return Dispatch.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultInvalidParam });
            var me = SteamUser.GetSteamID();
            ulong id = LobbyIdBase | ++lastLobby;
            var lobby = new Lobby { Max = cMaxMembers, Owner = me };
            lobby.Members.Add(me);
            lobbies[id] = lobby;
            var call = Dispatch.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            Dispatch.Post(new LobbyEnter_t { m_ulSteamIDLobby = id,
                m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            var me = SteamUser.GetSteamID();
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (!lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby))
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            else if (!lobby.Members.Contains(me))
            {
                if (!lobby.Joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                else if (lobby.Members.Count >= lobby.Max) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                else lobby.Members.Add(me);
            }
            var entered = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };
            var call = Dispatch.Call(entered);
            Dispatch.Post(entered);
            return call;
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            if (!lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby)) return;
            var me = SteamUser.GetSteamID();
            lobby.Members.Remove(me);
            if (lobby.Members.Count == 0) lobbies.Remove(steamIDLobby.m_SteamID);
            else if (lobby.Owner == me) lobby.Owner = lobby.Members[0];
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            return lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.Owner : CSteamID.Nil;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) && pchKey != null
                && lobby.Data.TryGetValue(pchKey, out var value) ? value : "";
        }

        /// <summary>Only the owner sets lobby data; members hear of it through LobbyDataUpdate_t.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) || lobby.Owner != SteamUser.GetSteamID()
                || string.IsNullOrEmpty(pchKey)) return false;
            lobby.Data[pchKey] = pchValue ?? "";
            Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 1 });
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            if (!lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) || lobby.Owner != SteamUser.GetSteamID()) return false;
            lobby.Joinable = bLobbyJoinable;
            return true;
        }

        /// <summary>Answers with LobbyDataUpdate_t: m_bSuccess 0 when the lobby no longer exists.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            if (!steamIDLobby.IsValid()) return false;
            Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = (byte)(lobbies.ContainsKey(steamIDLobby.m_SteamID) ? 1 : 0) });
            return true;
        }
    }
}
