// Stand-in for Steam: SteamFriends. The persona is the machine's user, with no friends; rich presence is kept.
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
        static readonly Dictionary<string, string> presence = new Dictionary<string, string>();

        public static string GetPersonaName() { return Environment.UserName; }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return steamIDFriend == SteamUser.GetSteamID() ? GetPersonaName() : "[unknown]";
        }

        public static int GetFriendCount(EFriendFlags iFriendFlags) { return 0; }

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) { return CSteamID.Nil; }

        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = default;
            return false;
        }

        /// <summary>Sets a key of this user's rich presence; an empty value removes it.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey) || pchKey.Length > 64 || (pchValue != null && pchValue.Length > 256)) return false;
            if (string.IsNullOrEmpty(pchValue)) presence.Remove(pchKey);
            else presence[pchKey] = pchValue;
            return true;
        }

        public static void ClearRichPresence() { presence.Clear(); }

        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey)
        {
            return steamIDFriend == SteamUser.GetSteamID() && pchKey != null && presence.TryGetValue(pchKey, out var v) ? v : "";
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }
}
