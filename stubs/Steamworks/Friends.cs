// Stand-in for Steam: SteamFriends. Every other copy running with Steam on this machine is a friend (the backend's
// users, Api.cs), with its persona name, the game it plays, the lobby it is in and its rich presence.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0x00,
        k_EFriendFlagImmediate = 0x04,
    }

    public partial struct FriendGameInfo_t
    {
        public CGameID m_gameID;
        public uint m_unGameIP;
        public ushort m_usGamePort;
        public ushort m_usQueryPort;
        public CSteamID m_steamIDLobby;
    }

    public static partial class SteamFriends
    {
        public static string GetPersonaName() { return Backend.Me.GetValueOrDefault("name", Environment.UserName); }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return Backend.User(steamIDFriend)?.GetValueOrDefault("name") ?? "[unknown]";
        }

        static List<CSteamID> Friends()
        {
            var list = new List<CSteamID>();
            foreach (ulong id in Backend.Users())
                if (id != SteamUser.GetSteamID().m_SteamID && Backend.User(new CSteamID(id)) != null) list.Add(new CSteamID(id));
            list.Sort((a, b) => a.m_SteamID.CompareTo(b.m_SteamID));
            return list;
        }

        public static int GetFriendCount(EFriendFlags iFriendFlags) { return Friends().Count; }

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            var list = Friends();
            return iFriend >= 0 && iFriend < list.Count ? list[iFriend] : CSteamID.Nil;
        }

        /// <summary>The game a running friend plays, and the lobby it is in.</summary>
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = default;
            var d = Backend.User(steamIDFriend);
            if (d == null || !uint.TryParse(d.GetValueOrDefault("app"), out var app)) return false;
            pFriendGameInfo.m_gameID = new CGameID(new AppId_t(app));
            pFriendGameInfo.m_steamIDLobby = new CSteamID(ulong.TryParse(d.GetValueOrDefault("lobby"), out var lobby) ? lobby : 0);
            return true;
        }

        /// <summary>Sets a key of this user's rich presence; an empty value removes it.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey) || pchKey.Length > 64 || (pchValue != null && pchValue.Length > 256)) return false;
            if (string.IsNullOrEmpty(pchValue)) Backend.Me.Remove("rp." + pchKey);
            else Backend.Me["rp." + pchKey] = pchValue;
            Backend.Publish();
            return true;
        }

        public static void ClearRichPresence()
        {
            foreach (string key in new List<string>(Backend.Me.Keys)) if (key.StartsWith("rp.")) Backend.Me.Remove(key);
            Backend.Publish();
        }

        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey)
        {
            return pchKey != null ? Backend.User(steamIDFriend)?.GetValueOrDefault("rp." + pchKey) ?? "" : "";
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }
}
