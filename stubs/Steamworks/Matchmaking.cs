// Stand-in for Steam: SteamMatchmaking, with the lobbies in the backend the copies on this machine share (Api.cs).
using System;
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
        const ulong LobbyIdBase = 0x0186000000000000UL; // public universe, chat account, lobby instance
        static uint lastLobby;

        static ulong Me => SteamUser.GetSteamID().m_SteamID;

        /// <summary>Lets use read or change a lobby's entry (key=value: owner, max, joinable, data.KEY) and its members,
        /// those whose copies have exited left out. A lobby without members is gone; when its owner goes, the first
        /// member left owns it.</summary>
        static void Lobby(CSteamID steamIDLobby, Action<Dictionary<string, string>, List<ulong>> use)
        {
            Backend.Edit(Backend.PathOf("lobbies", steamIDLobby.m_SteamID), d =>
            {
                var members = new List<ulong>();
                foreach (string m in d.GetValueOrDefault("members", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (ulong.TryParse(m, out var id) && Backend.User(new CSteamID(id)) != null) members.Add(id);
                if (members.Count > 0 && !members.Contains(Owner(d))) d["owner"] = members[0].ToString();
                use(d, members);
                if (members.Count == 0) d.Clear();
                else if (!members.Contains(Owner(d))) d["owner"] = members[0].ToString();
                if (members.Count > 0) d["members"] = string.Join(",", members);
            });
        }

        static ulong Owner(Dictionary<string, string> d) { return ulong.TryParse(d.GetValueOrDefault("owner"), out var id) ? id : 0; }

        /// <summary>The lobby friends see this user in (SteamFriends.GetFriendGamePlayed).</summary>
        static void InLobby(ulong id)
        {
            if (id == 0) Backend.Me.Remove("lobby");
            else Backend.Me["lobby"] = id.ToString();
            Backend.Publish();
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (cMaxMembers < 1 || cMaxMembers > 250)
                return Dispatch.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultInvalidParam });
            ulong id = LobbyIdBase | (uint)Environment.ProcessId << 8 | (++lastLobby & 0xFF);
            Backend.Edit(Backend.PathOf("lobbies", id), d =>
            {
                d.Clear();
                d["owner"] = d["members"] = Me.ToString();
                d["max"] = cMaxMembers.ToString();
                d["joinable"] = "1";
            });
            InLobby(id);
            var call = Dispatch.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            Dispatch.Post(new LobbyEnter_t { m_ulSteamIDLobby = id,
                m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            Lobby(steamIDLobby, (d, members) =>
            {
                if (members.Count == 0) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                else if (!members.Contains(Me))
                {
                    if (d.GetValueOrDefault("joinable") != "1") response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                    else if (members.Count >= int.Parse(d.GetValueOrDefault("max", "0"))) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    else members.Add(Me);
                }
            });
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) InLobby(steamIDLobby.m_SteamID);
            var entered = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };
            var call = Dispatch.Call(entered);
            Dispatch.Post(entered);
            return call;
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Lobby(steamIDLobby, (d, members) => members.Remove(Me));
            if (Backend.Me.GetValueOrDefault("lobby") == steamIDLobby.m_SteamID.ToString()) InLobby(0);
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            var owner = CSteamID.Nil;
            Lobby(steamIDLobby, (d, members) => { if (members.Count > 0) owner = new CSteamID(Owner(d)); });
            return owner;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            string value = "";
            Lobby(steamIDLobby, (d, members) => { if (members.Count > 0 && pchKey != null) value = d.GetValueOrDefault("data." + pchKey, ""); });
            return value;
        }

        /// <summary>Only the owner sets lobby data; it hears of it through LobbyDataUpdate_t.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            bool set = false;
            if (!string.IsNullOrEmpty(pchKey))
                Lobby(steamIDLobby, (d, members) =>
                {
                    if (members.Count == 0 || Owner(d) != Me) return;
                    d["data." + pchKey] = pchValue ?? "";
                    set = true;
                });
            if (set) Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 1 });
            return set;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            bool set = false;
            Lobby(steamIDLobby, (d, members) =>
            {
                if (members.Count == 0 || Owner(d) != Me) return;
                d["joinable"] = bLobbyJoinable ? "1" : "0";
                set = true;
            });
            return set;
        }

        /// <summary>Answers with LobbyDataUpdate_t: m_bSuccess 0 when the lobby no longer exists.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            if (!steamIDLobby.IsValid()) return false;
            bool exists = false;
            Lobby(steamIDLobby, (d, members) => exists = members.Count > 0);
            Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = (byte)(exists ? 1 : 0) });
            return true;
        }
    }
}
