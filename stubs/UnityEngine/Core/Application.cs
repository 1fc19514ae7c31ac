// Stand-in for Unity: Application, Debug and LogType (the log goes to standard output and Player.log).
using System;
using System.Collections.Concurrent;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform
    {
        OSXEditor = 0, WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        static bool quitAsked;

        public static string persistentDataPath
        {
            get { var p = Host.PersistentDataPath; try { Directory.CreateDirectory(p); } catch (Exception) { } return p; }
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory.TrimEnd('/'), Host.ProductName + "_Data").Replace('\\', '/');
        public static string consoleLogPath => Path.Combine(Host.PersistentDataPath, "Player.log");
        public static string version => Host.Version;
        public static string unityVersion => "6000.0.0f1";
        public static string productName => Host.ProductName;
        public static string companyName => Host.CompanyName;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() => quitAsked = true;
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        internal static void Reset() { quitAsked = false; targetFrameRate = -1; runInBackground = false; }

        /// <summary>A quit asked for this frame that no wantsToQuit handler refuses.</summary>
        internal static bool TakeQuit()
        {
            if (!quitAsked) return false;
            quitAsked = false;
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    try { if (!f()) return false; } catch (Exception e) { Debug.LogException(e); }
            return true;
        }
        internal static void RaiseQuitting()
        {
            if (quitting == null) return;
            foreach (Action a in quitting.GetInvocationList())
                try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Log(string condition, string stackTrace, LogType type, bool mainThread)
            => Raise(mainThread ? logMessageReceived : logMessageReceivedThreaded, condition, stackTrace, type);
        static void Raise(LogCallback handlers, string condition, string stackTrace, LogType type)
        {
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
                try { h(condition, stackTrace, type); } catch (Exception) { }
        }
        internal static bool Listening => logMessageReceived != null || logMessageReceivedThreaded != null;
    }

    public partial class Debug
    {
        static readonly ConcurrentQueue<(string, string, LogType)> queued = new ConcurrentQueue<(string, string, LogType)>();

        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            var e = exception is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : exception;
            Emit(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Emit(type, text, Application.Listening ? new System.Diagnostics.StackTrace(2, false).ToString() : "");
        }

        static StreamWriter playerLog;

        static void Emit(LogType type, string condition, string stackTrace)
        {
            string line = type == LogType.Exception && stackTrace.Length > 0 ? condition + "\n" + stackTrace : condition;
            Console.WriteLine(line);
            // Player.log, as the player writes it: the last run's moved to Player-prev.log at the first line.
            lock (queued)
                try
                {
                    if (playerLog == null)
                    {
                        string path = Application.consoleLogPath;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (File.Exists(path)) File.Move(path, Path.Combine(Path.GetDirectoryName(path), "Player-prev.log"), true);
                        playerLog = new StreamWriter(path) { AutoFlush = true };
                    }
                    playerLog.WriteLine(line);
                }
                catch (IOException) { }
            bool main = System.Threading.Thread.CurrentThread == Engine.mainThread;
            Application.Log(condition, stackTrace, type, false);
            if (main) Application.Log(condition, stackTrace, type, true);
            else queued.Enqueue((condition, stackTrace, type));
        }

        /// <summary>Delivers logMessageReceived on the main thread for messages logged elsewhere.</summary>
        internal static void DispatchQueued()
        {
            while (queued.TryDequeue(out var m)) Application.Log(m.Item1, m.Item2, m.Item3, true);
        }
    }
}
