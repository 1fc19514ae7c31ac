// Stand-in for Steam: SteamUtils and SteamUser for this process.
using System;
using System.IO;

namespace Steamworks
{
    public enum ESteamHardwareType
    {
        k_ESteamHardwareType_Unknown = 0,
        k_ESteamHardwareType_SteamDeck = 1,
    }

    public static partial class SteamUtils
    {
        const uint SpacewarAppId = 480;
        static readonly AppId_t appId = new AppId_t(ReadAppId());

        // The id the Steam client started the game with, else, as Steam does for a copy not started by Steam,
        // the id in steam_appid.txt in the working directory.
        static uint ReadAppId()
        {
            if (uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out var started) && started != 0) return started;
            try { return uint.TryParse(File.ReadAllText("steam_appid.txt").Trim(), out var id) && id != 0 ? id : SpacewarAppId; }
            catch (IOException) { return SpacewarAppId; }
            catch (UnauthorizedAccessException) { return SpacewarAppId; }
        }

        public static AppId_t GetAppID() { return appId; }

        public static ESteamHardwareType IsRunningOnSteamHardware() { return ESteamHardwareType.k_ESteamHardwareType_Unknown; }
    }

    public static partial class SteamUser
    {
        // An individual account in the public universe, numbered by this process.
        static readonly CSteamID me = new CSteamID(0x0110000100000000UL | (uint)Environment.ProcessId);

        public static CSteamID GetSteamID() { return me; }
    }
}
