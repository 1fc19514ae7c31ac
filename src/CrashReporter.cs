/*
 * Collects unhandled-exception and native-crash reports, then either hands them to a prompt window
 * or posts them as JSON to a crash endpoint. A bootstrap creates one persistent object before the
 * first scene. Log callbacks from any thread append to a shared buffer of the last 200 lines and
 * queue exceptions under a lock, and Update on the main thread turns them into reports. Each
 * report is sent at once when the player chose "always send", is dropped, or is parked in Asking
 * until the window calls Answer. Reports still waiting at quit, and uploads that fail with a
 * connection or server error, are written to disk and are resent or asked about again at the next
 * start, where the newest native crash folder is also turned into one report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ZalveZo
{
    /// <summary>
    /// Gathers a crash report when the game dies (or on request). It is sent once
    /// the player agrees, or at once if they chose "always send"; the window that
    /// asks is drawn by <c>CrashPrompt</c>.
    /// </summary>
    public sealed class CrashReporter : MonoBehaviour
    {
        public CrashReporter()
        {
        }
        /// <summary>
        /// Goes into every report's product field; LoadPending treats a saved file with an empty
        /// product as invalid and skips it.
        /// </summary>
        public const string Product = "zalvezo";
        private const string DefaultEndpoint = "https://mivira.com/api/crash/";
        /// <summary>
        /// Set once by Boot and not cleared in OnDestroy.
        /// </summary>
        public static CrashReporter Instance { get; private set; }

        /// <summary>null = ask before each one; true = always send; false = never ask again.</summary>
        public static bool? AutoSend
        {
            // Stored as an int: the default -1 (key missing) reads as null, 1 as true, and any
            // other non-negative value as false, e.g. 2 gives false.
            get { int v = PlayerPrefs.GetInt(AutoSendKey, -1); return v < 0 ? (bool?)null : v == 1; }
            // Saved immediately, so the choice survives a crash that follows soon after.
            set { PlayerPrefs.SetInt(AutoSendKey, value == null ? -1 : value.Value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static string Endpoint
        {
            // An unset or empty environment variable falls back to the default; the same variable
            // being set also forces reporting on in editor and debug builds.
            get { string e = Environment.GetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT"); return string.IsNullOrEmpty(e) ? DefaultEndpoint : e; }
        }

        // On in release builds of the player, off in the editor and debug builds.
        // CALVINIX_CRASH_ENDPOINT overrides.
        static bool Enabled
            => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT")) || (!Application.isEditor && !Debug.isDebugBuild);

        public static string LogFolder
        {
            // Falls back to persistent data when the log path has no directory part or reading it
            // throws.
            get { try { return Path.GetDirectoryName(Application.consoleLogPath) ?? Application.persistentDataPath; } catch (Exception) { return Application.persistentDataPath; } }
        }
        /// <summary>
        /// Pending reports live in their own subfolder of persistent data, apart from the log
        /// folder.
        /// </summary>
        static string PendingFolder => Path.Combine(Application.persistentDataPath, "CrashReports");

        /// <summary>
        /// MostPerSession caps the exceptions OnLog accepts in one run; MostPending caps how many
        /// saved files may exist, checked before each save.
        /// </summary>
        const int MostPerSession = 5, MostPending = 5;
        const string AutoSendKey = "calvinix.crash.autoSend", InstallKey = "calvinix.crash.installId", SeenCrashKey = "calvinix.crash.lastNativeCrash";

        /// <summary>
        /// Built reports waiting to be sent or asked about; touched only from main-thread code
        /// (Start, Update, LoadPending, OnApplicationQuit).
        /// </summary>
        readonly Queue<Report> queue = new Queue<Report>();
        /// <summary>
        /// Filled by OnLog on any thread and drained by Update, so it is only touched under gate.
        /// </summary>
        readonly Queue<(string cond, string stack)> raw = new Queue<(string, string)>();
        /// <summary>
        /// Dedupe keys of exceptions already accepted this run; never cleared.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Rolling copy of the last 200 log lines, attached to every report by Build.
        /// </summary>
        readonly Queue<string> recent = new Queue<string>();
        /// <summary>
        /// Guards raw, seen, recent and reported, which OnLog writes from other threads.
        /// </summary>
        readonly object gate = new object();
        string version = "", installId = "";
        /// <summary>
        /// Counts accepted exceptions this run and is never reset, so at most five are reported per
        /// session.
        /// </summary>
        int reported;

        /// <summary>The report the prompt is currently asking about, if any.</summary>
        public Report Asking { get; private set; }

        /// <summary>
        /// Runs before the first scene loads; the Instance check keeps a repeated call from
        /// creating a second object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("CrashReporter");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CrashReporter>();
            // The prompt shares this object, so it also survives scene loads.
            go.AddComponent<CrashPrompt>();
        }

        void Awake()
        {
            // If reading the version or PlayerPrefs throws, the version falls back to
            // Application.version and installId may stay empty.
            try
            {
                version = Edition.Version;
                installId = PlayerPrefs.GetString(InstallKey, "");
                if (installId.Length == 0)
                {
                    // A random GUID made on first run and kept in PlayerPrefs, so reports from one
                    // install share an id.
                    installId = Guid.NewGuid().ToString();
                    PlayerPrefs.SetString(InstallKey, installId);
                    PlayerPrefs.Save();
                }
            }
            catch (Exception) { version = Application.version; }
            // The threaded event also delivers messages logged from worker threads; both handlers
            // are removed in OnDestroy.
            Application.logMessageReceivedThreaded += OnLog;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Debug.Log("[ZalveZo] " + Application.productName + " " + version + " starting on " + SystemInfo.operatingSystem
                + ", Unity " + Application.unityVersion + ", " + SystemInfo.graphicsDeviceName + ", " + SystemInfo.systemMemorySize
                + " MB; crash reports " + (Enabled ? "on" : "off") + " (" + AutoSendText + ")");
            // Test hook: exercise the report path without playing the game long
            // enough to crash it. "--test-crash" throws a managed exception,
            // "--test-crash=native" forces a native crash, both after startup.
            var arg = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--test-crash", StringComparison.OrdinalIgnoreCase));
            // Any argument starting with "--test-crash" in any case triggers this; only an
            // "=native" suffix picks the native path, so "--test-crash=foo" throws a managed
            // exception.
            if (arg != null) StartCoroutine(ThrowSoon(arg.EndsWith("=native", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Used only in the startup log line.
        /// </summary>
        static string AutoSendText => AutoSend == null ? "ask first" : AutoSend.Value ? "always send" : "don't send";

        IEnumerator Start()
        {
            // The disk work runs one frame after startup instead of inside it; when reporting is
            // off, saved files are left untouched for a later run.
            yield return null;
            if (!Enabled) yield break;
            LoadPending();
            // Failures while looking for a native crash are ignored, so startup is never blocked
            // by it.
            try { var native = FindNativeCrash(); if (native != null) queue.Enqueue(native); } catch (Exception) { }
        }

        void OnDestroy()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // No per-frame work; this only marks the run on the Unity player log so a
        // crash log shows how far the game had got.
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { Debug.Log("[ZalveZo] scene " + scene.name + " loaded"); }

        // Test hook wired up in Awake. Runs on the main thread.
        static IEnumerator ThrowSoon(bool native)
        {
            // Real time, so the wait still ends if the game sets timeScale to 0.
            yield return new WaitForSecondsRealtime(2f);
            // The managed throw below runs only if the process survives the forced crash.
            if (native) UnityEngine.Diagnostics.Utils.ForceCrash(UnityEngine.Diagnostics.ForcedCrashCategory.AccessViolation);
            throw new InvalidOperationException("Test crash (--test-crash), not a real problem.");
        }

        // The game's own Debug.Log* calls arrive on whatever thread logged them,
        // so this only buffers the text; the rest happens on the main thread in
        // Update. Player.log also carries Unity's own errors, which is why every
        // log type goes in the log but only exceptions are reported.
        void OnLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                lock (gate)
                {
                    // Every log type is stamped and kept before any filtering; the trim keeps at
                    // most 200 lines for Build to attach.
                    recent.Enqueue(string.Format("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, type, condition));
                    while (recent.Count > 200) recent.Dequeue();
                    // Returning here also releases the lock, so non-exception messages cost only
                    // the append.
                    if (type != LogType.Exception || !Enabled) return;
                    // The message plus the first three stack lines: the same exception from the
                    // same place is counted once, while the same message from another place counts
                    // again.
                    var key = condition + "\n" + FirstLines(stackTrace, 3);
                    // The cap is tested before seen.Add, so once five are taken no further keys
                    // are recorded, and a duplicate never uses up a slot.
                    if (reported >= MostPerSession || !seen.Add(key)) return;
                    reported++;
                    raw.Enqueue((condition, stackTrace));
                }
            }
            catch (Exception) { }
        }

        void Update()
        {
            try
            {
                while (true)
                {
                    (string cond, string stack) item;
                    // The lock is held only to take one item; building the report happens outside
                    // it, so logging threads wait briefly.
                    lock (gate) { if (raw.Count == 0) break; item = raw.Dequeue(); }
                    // "System.InvalidOperationException: message"; the class name is enough here.
                    var colon = item.cond.IndexOf(':');
                    // "System.InvalidOperationException: bad" gives the type
                    // "System.InvalidOperationException"; with no colon, or one at position 0, the
                    // whole text becomes the type.
                    queue.Enqueue(Build("error", colon > 0 ? item.cond.Substring(0, colon) : item.cond, item.cond, item.stack));
                }
                // One window at a time; a second error waits its turn.
                if (Asking != null || queue.Count == 0) return;
                var always = AutoSend;
                // With "always send", reports are uploaded one per frame and kept on disk if the
                // server can't be reached.
                if (always == true) { StartCoroutine(Send(queue.Dequeue(), null, true)); return; }
                // "Never ask again" drops only reports of kind "error"; native crashes and reports
                // reloaded from disk still reach the prompt.
                if (always == false && queue.Peek().kind == "error") { queue.Dequeue(); return; }   // "We will not ask again"
                // The report stays at the head of the queue until the prompt says asking is
                // possible.
                if (!CrashPrompt.SafeToAsk) return;                                                  // wait for the menu
                Asking = queue.Dequeue();                                                            // the prompt window picks this up
            }
            catch (Exception) { }
        }

        /// <summary>Called by the window. <paramref name="always"/> also records "always send".</summary>
        public void Answer(bool send, string note, string contact, bool always)
        {
            // Asking is cleared first, so Update can move to the next report on the next frame
            // even if the rest throws.
            var report = Asking;
            Asking = null;
            if (report == null) return;
            try
            {
                // Declining while nothing is stored turns into "never ask"; declining while
                // "always send" is stored leaves that choice alone.
                if (always) AutoSend = true;                 // per the wording: remember but send now
                else if (!send) { if (AutoSend == null) AutoSend = false; }
                Debug.Log("[ZalveZo] crash report " + (send ? "sent by the player" : "not sent") + " (" + report.kind + ")" + (always ? ", always send from now on" : ""));
                if (!send) return;
                report.userNote = note ?? "";
                report.contact = contact ?? "";
                StartCoroutine(Send(report, null, true));
            }
            catch (Exception) { }
        }

        /// <summary>A report of the recent log alone, for the player to send from Settings.</summary>
        public Report LogsReport() => Build("report", "", "Logs sent from Settings", "");

        /// <summary>
        /// Unlike prompt answers, a failed upload here is not saved; done gets success and the
        /// server's id, or 0.
        /// </summary>
        public void SendLogs(Report r, string note, string contact, Action<bool, int> done)
        {
            r.userNote = note ?? "";
            r.contact = contact ?? "";
            StartCoroutine(Send(r, done, false));
        }

        /// <summary>
        /// Builds the text the player sees before sending and returns an empty string if anything
        /// throws; the log is appended without further trimming.
        /// </summary>
        public static string Preview(Report r)
        {
            try
            {
                var b = new StringBuilder();
                b.AppendLine("Game: " + r.product + " " + r.version + " (" + r.platform + ")   Kind: " + r.kind + "   When: " + r.occurredAt);
                b.AppendLine("Windows: " + r.os);
                b.AppendLine("Engine and PC: " + r.runtime);
                b.AppendLine("Install id (random): " + r.installId);
                if (!string.IsNullOrEmpty(r.exceptionType)) b.AppendLine("Error: " + r.exceptionType);
                if (!string.IsNullOrEmpty(r.message)) b.AppendLine("Message: " + r.message);
                if (!string.IsNullOrEmpty(r.stack)) b.AppendLine().AppendLine("Where it happened:").AppendLine(r.stack.TrimEnd());
                b.AppendLine().AppendLine("The game's recent log:").Append(r.log);
                return b.ToString();
            }
            catch (Exception) { return ""; }
        }

        // ---------- building ----------

        Report Build(string kind, string type, string message, string stack)
        {
            string log;
            // Snapshot taken under gate because OnLog may append at the same moment.
            lock (gate) log = string.Join("\n", recent);
            return new Report
            {
                product = Product,
                version = version,
                kind = kind,
                occurredAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                os = SystemInfo.operatingSystem,
                runtime = "Unity " + Application.unityVersion + ", " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceVersion + "), " + SystemInfo.systemMemorySize + " MB"
                          + (Edition.Store ? ", Microsoft Store" : SteamPlatform.Running ? ", Steam" : ", website"),
                installId = installId,
                exceptionType = Scrub(type),
                message = Scrub(message),
                stack = Scrub(stack),
                log = Scrub(log),
            };
        }

        // ---------- sending ----------

        IEnumerator Send(Report r, Action<bool, int> done, bool keepIfUnsent)
        {
            UnityWebRequest request = null;
            try
            {
                // JsonUtility writes the public fields of Report, so their names are the JSON
                // keys.
                var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(r));
                request = new UnityWebRequest(Endpoint, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(body),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 15,
                };
                request.SetRequestHeader("Content-Type", "application/json");
            }
            catch (Exception) { if (request != null) request.Dispose(); done?.Invoke(false, 0); yield break; }
            using (request)
            {
                yield return request.SendWebRequest();
                var sent = false; var id = 0;
                try
                {
                    sent = request.result == UnityWebRequest.Result.Success;
                    if (sent)
                    {
                        // Takes the number after "id" in the reply, e.g. {"id": 42} gives 42; no
                        // match or a value too large for int leaves 0.
                        var m = Regex.Match(request.downloadHandler.text ?? "", "\"id\"\\s*:\\s*(\\d+)");
                        if (m.Success) int.TryParse(m.Groups[1].Value, out id);
                        Debug.Log("[ZalveZo] report sent (#" + id + ")");
                    }
                    else
                    {
                        // Only unreachable servers and 5xx replies are kept: a 503 is saved for
                        // retry, a 400 is dropped.
                        var savable = request.result == UnityWebRequest.Result.ConnectionError || request.responseCode >= 500;
                        Debug.LogWarning("[ZalveZo] report not sent: " + request.result + " " + request.responseCode + " " + request.error + (savable && keepIfUnsent ? "; kept for the next start" : ""));
                        // Saved as consented, so the next start resends it without asking; a
                        // report that keeps failing is saved again each time, bounded by
                        // MostPending.
                        if (savable && keepIfUnsent) SavePending(r, true);
                    }
                }
                catch (Exception) { }
                // done is called once, after the request has finished, whatever the outcome.
                try { done?.Invoke(sent, id); } catch (Exception) { }
            }
        }

        void OnApplicationQuit()
        {
            try
            {
                // The report on screen is saved unconsented so it is asked about again; queued
                // ones count as consented only if "always send" is set now.
                if (Asking != null) SavePending(Asking, false);
                Asking = null;
                while (queue.Count > 0)
                {
                    var r = queue.Dequeue();
                    SavePending(r, AutoSend == true);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Serializable so JsonUtility can write it for upload and for pending files; platform,
        /// userNote and contact start filled in.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string product, platform = "unity", version, kind, occurredAt, os, runtime, installId;
            public string exceptionType, message, stack, log;
            public string userNote = "", contact = "";
        }
        /// <summary>
        /// Wraps a report with whether the player already agreed, which decides between sending and
        /// asking on reload.
        /// </summary>
        [Serializable] sealed class Pending { public bool consented; public Report report; }

        static void SavePending(Report r, bool consented)
        {
            try
            {
                Directory.CreateDirectory(PendingFolder);
                // At five saved files, new reports are dropped; the UTC timestamp makes names sort
                // by time, and the random suffix keeps names distinct within the same millisecond.
                if (Directory.GetFiles(PendingFolder, "pending-*.json").Length >= MostPending) return;
                File.WriteAllText(Path.Combine(PendingFolder, "pending-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"),
                                  JsonUtility.ToJson(new Pending { report = r, consented = consented }));
            }
            catch (Exception) { }
        }

        void LoadPending()
        {
            try
            {
                if (!Directory.Exists(PendingFolder)) return;
                // Sorting by name processes the oldest files first because of the timestamp
                // format.
                foreach (var f in Directory.GetFiles(PendingFolder, "pending-*.json").OrderBy(f => f))
                {
                    try
                    {
                        var p = JsonUtility.FromJson<Pending>(File.ReadAllText(f));
                        // Deleted before use, so a file that fails to parse isn't retried forever;
                        // a failed resend is saved again by Send.
                        File.Delete(f);
                        // A file without a report or product is skipped; it has already been
                        // deleted.
                        if (p?.report == null || string.IsNullOrEmpty(p.report.product)) continue;
                        Debug.Log("[ZalveZo] a report (" + p.report.kind + ") from " + p.report.occurredAt + " was waiting to be " + (p.consented ? "sent" : "asked about"));
                        if (p.consented) StartCoroutine(Send(p.report, null, true));
                        else queue.Enqueue(p.report);     // asked about at the next suitable moment
                    }
                    catch (Exception) { try { File.Delete(f); } catch (Exception) { } }
                }
            }
            catch (Exception) { }
        }

        // A crash that didn't reach the game's own code (an out-of-memory kill, a
        // native fault): the crash handler left its data in the temp folder. Turned
        // into one report, checked once at startup.
        Report FindNativeCrash()
        {
            // The crash handler's folder sits under the temp path, named by company and product.
            var dir = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
            if (!Directory.Exists(dir)) return null;
            // Only the newest folder by creation time is considered.
            var crash = new DirectoryInfo(dir).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).FirstOrDefault();
            // The name is stored before reading, so each folder is reported at most once even if
            // parsing fails; folders older than seven days are marked seen and skipped.
            if (crash == null || crash.Name == PlayerPrefs.GetString(SeenCrashKey, "")) return null;
            PlayerPrefs.SetString(SeenCrashKey, crash.Name);
            PlayerPrefs.Save();
            if ((DateTime.UtcNow - crash.CreationTimeUtc).TotalDays > 7) return null;
            var error = Path.Combine(crash.FullName, "error.log");
            var player = Path.Combine(crash.FullName, "Player.log");
            var headline = File.Exists(error) ? File.ReadAllText(error) : "";
            // The stacks from the crash onward, and the lines before it as context.
            var lines = File.Exists(player) ? File.ReadAllLines(player) : new string[0];
            // If no crash marker is found, the whole file is context and no stacks are collected.
            var at = Array.FindIndex(lines, l => l.Contains("Native Crash Reporting") || l.StartsWith("Crash!!!"));
            if (at < 0) at = lines.Length;
            var before = at;
            while (before > 0 && (lines[before - 1].StartsWith("=====") || lines[before - 1].Trim().Length == 0)) before--;
            // The last 200 lines before that point, e.g. before = 500 keeps indexes 300 to 499.
            var tail = string.Join("\n", lines.Take(before).Reverse().Take(200).Reverse());
            var after = new StringBuilder(headline);
            bool managed = false, native = false;
            // Managed lines are kept from "Managed Stacktrace:" until the next "Crash!!!"; native
            // lines from "OUTPUTTING STACK TRACE" until "END OF STACKTRACE", and only those
            // starting with "0x".
            for (int i = at; i < lines.Length; i++)
            {
                var l = lines[i];
                if (l.Contains("Managed Stacktrace:")) { managed = true; after.AppendLine("Managed stack:"); continue; }
                if (l.Contains("OUTPUTTING STACK TRACE")) { native = true; after.AppendLine().AppendLine("Native stack:"); continue; }
                if (l.StartsWith("Crash!!!")) managed = false;
                if (l.Contains("END OF STACKTRACE")) native = false;
                if (managed && !l.StartsWith("=====") && l.Trim().Length > 0) after.AppendLine(l.TrimEnd());
                if (native && l.StartsWith("0x")) after.AppendLine(l.TrimEnd());
            }
            // The first line of error.log, else the last context line, else empty.
            var message = headline.Length > 0 ? FirstLines(headline, 1) : (before > 0 ? lines[before - 1] : "");
            Debug.Log("[ZalveZo] the game closed unexpectedly last time (" + crash.Name + ")");
            var r = Build("native", "Native crash", message, after.ToString());
            // Replaces this run's log, which Build attached, with the crashed run's Player.log
            // context.
            r.log = Scrub(tail);
            return r;
        }

        /// <summary>
        /// Null counts as empty; splitting on '\n' alone leaves any '\r' at line ends.
        /// </summary>
        static string FirstLines(string s, int n) => string.Join("\n", (s ?? "").Split('\n').Take(n));

        static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            try
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Escaped backslashes become a class matching either slash, so the profile path is
                // found in both slash styles; paths of three characters or fewer, such as a drive
                // root, are skipped.
                if (home.Length > 3) text = Regex.Replace(text, Regex.Escape(home).Replace("\\\\", "[\\\\/]"), "%USERPROFILE%", RegexOptions.IgnoreCase);
                var user = Environment.UserName;
                // The user name is replaced only as a whole word and only if it has at least three
                // characters, so short names don't mangle ordinary text.
                if (user.Length >= 3) text = Regex.Replace(text, @"(?<!\w)" + Regex.Escape(user) + @"(?!\w)", "<user>", RegexOptions.IgnoreCase);
            }
            catch (Exception) { }
            return text;
        }
    }
}
