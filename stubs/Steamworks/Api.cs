// Stand-in for Steam: Steamworks.NET's SteamAPI, callback dispatch and callback structs, and the Steam backend
// shared by the copies running on this machine: a folder under the temp directory with a file per signed-in user
// and per lobby.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Steamworks
{
    public static partial class SteamAPI
    {
        /// <summary>True when the Steam client started the game (it sets SteamAppId) or a steam_appid.txt
        /// stands in the working folder, as Steam's own Init answers; otherwise the game runs without Steam.</summary>
        public static bool Init()
        {
            if (System.Environment.GetEnvironmentVariable("SteamAppId") == null && !System.IO.File.Exists("steam_appid.txt")) return false;
            Backend.SignIn();
            return true;
        }

        public static void Shutdown()
        {
            Dispatch.Clear();
            Backend.SignOut();
        }

        /// <summary>Takes in what the P2P connections brought, then delivers the callbacks and call results posted before this call.</summary>
        public static void RunCallbacks()
        {
            SteamNetworkingSockets.Pump();
            Dispatch.Run();
        }
    }

    /// <summary>The Steam backend of this machine: under the temp directory, users/ID holds a signed-in user's
    /// entry and lobbies/ID a lobby's, as key=value lines. A user counts while its process runs.</summary>
    internal static class Backend
    {
        static readonly string folder = Path.Combine(Path.GetTempPath(), "steam-stand-in");

        /// <summary>This user's entry: persona name, app, P2P port, process start, lobby and rich presence (rp.KEY).</summary>
        internal static readonly Dictionary<string, string> Me = new Dictionary<string, string>();

        internal static string PathOf(string kind, ulong id)
        {
            string dir = Path.Combine(folder, kind);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, id.ToString());
        }

        internal static IEnumerable<ulong> Users()
        {
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(PathOf("users", 0))))
                if (ulong.TryParse(Path.GetFileName(f), out var id)) yield return id;
        }

        static long Started(Process p) { return p.StartTime.ToUniversalTime().Ticks; }

        internal static void SignIn()
        {
            // Each copy is its own user, numbered (SteamUser) and named by its process.
            Me["name"] = Environment.UserName + "-" + Environment.ProcessId;
            Me["app"] = SteamUtils.GetAppID().m_AppId.ToString();
            Me["port"] = SteamNetworkingSockets.Open().ToString();
            using (var p = Process.GetCurrentProcess()) Me["started"] = Started(p).ToString();
            Publish();
        }

        internal static void Publish()
        {
            if (Me.ContainsKey("started")) Edit(PathOf("users", SteamUser.GetSteamID().m_SteamID), d =>
            {
                d.Clear();
                foreach (var kv in Me) d[kv.Key] = kv.Value;
            });
        }

        internal static void SignOut()
        {
            if (Me.Count > 0) File.Delete(PathOf("users", SteamUser.GetSteamID().m_SteamID));
            Me.Clear();
        }

        /// <summary>A user's entry while its copy runs (the process its id numbers, started when the entry says); else null.</summary>
        internal static Dictionary<string, string> User(CSteamID id)
        {
            var d = Edit(PathOf("users", id.m_SteamID), null);
            try
            {
                using var p = Process.GetProcessById((int)(uint)id.m_SteamID);
                return d != null && long.TryParse(d.GetValueOrDefault("started"), out var t)
                    && Math.Abs(Started(p) - t) < TimeSpan.TicksPerSecond ? d : null;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>Reads a file's lines under an exclusive lock shared with the other copies, and writes back what
        /// change leaves; a file left empty is removed. Without a change, only reads (null when there is no file).</summary>
        internal static Dictionary<string, string> Edit(string path, Action<Dictionary<string, string>> change)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var f = new FileStream(path, change == null ? FileMode.Open : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var d = new Dictionary<string, string>();
                    var reader = new StreamReader(f);
                    for (string line; (line = reader.ReadLine()) != null;)
                        if (line.IndexOf('=') is int eq && eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                    if (change == null) return d;
                    change(d);
                    if (d.Count == 0) File.Delete(path);
                    f.SetLength(0);
                    f.Position = 0;
                    var writer = new StreamWriter(f);
                    foreach (var kv in d) writer.WriteLine(kv.Key + "=" + kv.Value.Replace('\n', ' '));
                    writer.Flush();
                    return d;
                }
                catch (FileNotFoundException) { return null; }
                catch (IOException) when (tries < 2000) { Thread.Sleep(1); } // another copy holds the lock
            }
        }
    }

    public static partial class Packsize
    {
        public static bool Test() { return true; }
    }

    public static partial class DllCheck
    {
        public static bool Test() { return true; }
    }

    public static partial class Constants
    {
        public const int k_nSteamNetworkingSend_Unreliable = 0;
        public const int k_nSteamNetworkingSend_NoNagle = 1;
        public const int k_nSteamNetworkingSend_UnreliableNoNagle = k_nSteamNetworkingSend_Unreliable | k_nSteamNetworkingSend_NoNagle;
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_ReliableNoNagle = k_nSteamNetworkingSend_Reliable | k_nSteamNetworkingSend_NoNagle;
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultInvalidState = 11,
    }

    /// <summary>The queue of posted callbacks and call results, emptied by SteamAPI.RunCallbacks.</summary>
    internal static class Dispatch
    {
        static readonly Queue<Action> pending = new Queue<Action>();
        static ulong lastCall;

        internal static void Post<T>(T data) { pending.Enqueue(() => Callback<T>.Raise(data)); }

        internal static SteamAPICall_t Call<T>(T result)
        {
            var call = new SteamAPICall_t(++lastCall);
            pending.Enqueue(() => CallResult<T>.Complete(call, result));
            return call;
        }

        internal static void Run()
        {
            for (int n = pending.Count; n > 0 && pending.Count > 0; n--) pending.Dequeue()();
        }

        internal static void Clear() { pending.Clear(); }
    }

    public sealed partial class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<Callback<T>> live = new List<Callback<T>>();
        DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T> { func = func };
            live.Add(c);
            return c;
        }

        public void Dispose() { live.Remove(this); }

        internal static void Raise(T data)
        {
            foreach (var c in live.ToArray())
                if (live.Contains(c)) c.func?.Invoke(data);
        }
    }

    public sealed partial class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
        SteamAPICall_t call = SteamAPICall_t.Invalid;
        APIDispatchDelegate func;

        public static CallResult<T> Create(APIDispatchDelegate func = null) { return new CallResult<T> { func = func }; }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            call = hAPICall;
            if (!waiting.Contains(this)) waiting.Add(this);
        }

        public void Dispose()
        {
            waiting.Remove(this);
            call = SteamAPICall_t.Invalid;
        }

        internal static void Complete(SteamAPICall_t call, T result)
        {
            foreach (var r in waiting.ToArray())
            {
                if (r.call != call) continue;
                waiting.Remove(r);
                r.call = SteamAPICall_t.Invalid;
                r.func?.Invoke(result, false);
            }
        }
    }

    // ---- callback structs --------------------------------------------------------

    public partial struct GameOverlayActivated_t
    {
        public byte m_bActive;
        public bool m_bUserInitiated;
        public AppId_t m_nAppID;
    }

    public partial struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public partial struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    public partial struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public partial struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public partial struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public partial struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public byte m_bLeaderboardFound;
    }

    public partial struct LeaderboardScoreUploaded_t
    {
        public byte m_bSuccess;
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public int m_nScore;
        public byte m_bScoreChanged;
        public int m_nGlobalRankNew;
        public int m_nGlobalRankPrevious;
    }

    public partial struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
        public ESteamNetworkingConnectionState m_eOldState;
    }

    public partial struct SteamRelayNetworkStatus_t
    {
        public ESteamNetworkingAvailability m_eAvail;
        public int m_bPingMeasurementInProgress;
        public ESteamNetworkingAvailability m_eAvailNetworkConfig;
        public ESteamNetworkingAvailability m_eAvailAnyRelay;
        public string m_debugMsg;
    }
}
