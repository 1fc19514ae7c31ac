using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalveZo
{
    /// <summary>
    /// Asks the game's website whether there's a newer build than this one: the site keeps a small file shaped
    /// <c>{"version":"x.y.z","page":"https://…"}</c>, and this reads it shortly after start and then every six hours. When the site
    /// names a higher version – <see cref="State"/> = <see cref="Status.Available"/> – the menu can take the player to
    /// <see cref="PageUrl"/>. A failure of any kind leaves the check as <see cref="Status.Unknown"/>.
    /// <see cref="GameSettings.CheckForUpdates"/> switches the check off.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>Where a player goes to download a build when there's no better link at hand.</summary>
        public const string DownloadUrl = "https://racing-downloads.example/download/";

        /// <summary>The host a remote <c>page</c> link must belong to, exactly or under <c>www.</c>. A page that isn't HTTPS on this
        /// host is ignored and <see cref="DownloadUrl"/> is used instead.</summary>
        const string SiteHost = "racing-downloads.example";

        const float FirstLookSeconds = 10.0f;   // wait a little before the first check
        const float RepeatSeconds = 21600f;     // then every six hours
        const int TimeoutSeconds = 15;

        static Runner runner;
        static bool busy;

        /// <summary>The version file to read; <c>-neonUpdateService &lt;url&gt;</c> on the command line points it elsewhere.</summary>
        static string VersionUrl => DevArgs.Value("-neonUpdateService") ?? "https://racing-downloads.example/downloads/version.json";

        /// <summary>The version the site says is current, once a read has answered; null before that.</summary>
        public static string Newest { get; private set; }

        /// <summary>What went wrong on the last read.</summary>
        public static string Problem { get; private set; }

        /// <summary>True when the last check heard that a newer build exists.</summary>
        public static bool Available => State == Status.Available;

        /// <summary>True when this build runs the update check at all.</summary>
        public static bool Applies { get; private set; }

        /// <summary>Only the directly licensed build checks for updates, and not in the editor or a run with <c>-neon</c> arguments,
        /// unless <c>-neonUpdateService</c> names a version file.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            // Worked out once, before the first scene. Because -neonUpdateService itself starts
            // with -neon, it is tested separately to switch the check on in the editor or a dev
            // run. DirectLicence.Offered is needed either way.
            Applies = DirectLicence.Offered
                && (DevArgs.Value("-neonUpdateService") != null
                    || (!Application.isEditor && !System.Array.Exists(DevArgs.All, arg => arg.StartsWith("-neon"))));

            // With Applies false, State stays at its initial Off and no runner exists, so CheckNow
            // and SettingChanged do nothing.
            if (!Applies) return;

            State = GameSettings.Current.CheckForUpdates ? Status.NotYet : Status.Off;
            var go = new GameObject("UpdateCheck");
            // Kept across scene loads so the six-hour loop keeps running.
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            runner.StartCoroutine(Every());
        }

        static IEnumerator Every()
        {
            // Real-time waits keep counting while timeScale is 0. The first look comes after 10 s,
            // then one every 21600 s.
            yield return new WaitForSecondsRealtime(FirstLookSeconds);

            while (true)
            {
                // With the setting off, the loop keeps ticking but sends nothing, so switching
                // back on resumes the schedule.
                if (GameSettings.Current.CheckForUpdates)
                    yield return Look();
                yield return new WaitForSecondsRealtime(RepeatSeconds);
            }
        }

        /// <summary>A player switched the check on or off on the settings screen.</summary>
        public static void SettingChanged()
        {
            if (!Applies) return;

            // While a read is out, State is left for that read to set.
            if (GameSettings.Current.CheckForUpdates) CheckNow();
            else if (!busy) State = Status.Off;
        }

        /// <summary>One check now; a check that's already running is left to answer.</summary>
        public static void CheckNow()
        {
            if (Applies && runner != null && !busy) runner.StartCoroutine(Look());
        }

        /// <summary>Sends the player to the download page.</summary>
        public static void OpenPage() => Application.OpenURL(PageUrl);

        static IEnumerator Look()
        {
            if (busy) yield break;          // one read at a time, whether it's the timer or the button asking
            busy = true;
            State = Status.Checking;

            UnityWebRequest r = UnityWebRequest.Get(VersionUrl);
            try
            {
                r.timeout = TimeoutSeconds;
                r.SetRequestHeader("User-Agent", "ZalveZo/" + Application.version);
                r.SetRequestHeader("Cache-Control", "no-cache");
                yield return r.SendWebRequest();

                try
                {
                    // Network and HTTP failures become FormatException, so the one catch below
                    // handles them alongside a bad file.
                    if (r.result != UnityWebRequest.Result.Success)
                        throw new FormatException(r.result == UnityWebRequest.Result.ProtocolError
                            ? $"the site answered {r.responseCode}"
                            : "couldn't reach racing-downloads.example");

                    (Version published, string page) = Read(r.downloadHandler.text);
                    // Newest is the trimmed form: a site saying "v1.4" shows as 1.4.0.
                    Newest = published.ToString();
                    PageUrl = page;
                    Problem = null;
                    State = IsNewer(published, Running) ? Status.Available : Status.Latest;
                    Debug.Log($"[ZalveZo] update check: {Newest} on the site, this is {Running} ({State})");
                }
                catch (Exception err) when (err is FormatException || err is ArgumentException || err is OverflowException)
                {
                    // JsonUtility reports malformed JSON as ArgumentException. Other exception
                    // types escape, but the inner finally still clears busy.
                    Problem = err.Message;
                    State = Status.Unknown;
                    Debug.Log("[ZalveZo] update check: no answer (" + err.Message + ")");
                }
                finally
                {
                    busy = false;
                }
            }
            finally
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// JsonUtility needs [Serializable] and public fields named exactly as the JSON keys.
        /// </summary>
        [Serializable]
        class VersionFile
        {
            public string version;
            public string page;   // the download page for this build
        }

        // An empty MonoBehaviour that only hosts the coroutines.
        class Runner : MonoBehaviour
        {
        }

        /// <summary>Where the check stands.</summary>
        public static Status State { get; private set; } = Status.Off;

        /// <summary>Where a player downloads the build the site names. Starts as <see cref="DownloadUrl"/> and stays on it whenever
        /// the remote page is missing or isn't on <see cref="SiteHost"/>.</summary>
        public static string PageUrl { get; private set; } = DownloadUrl;

        public enum Status
        {
            Off,        // switched off: no network
            NotYet,     // on, and the check hasn't heard back yet
            Checking,   // a request is out
            Latest,     // the site's latest isn't higher than this build
            Available,  // the site's latest is higher than this build
            Unknown,    // on, but the last check got no usable answer
        }

        /// <summary>This build's version, with negative parts taken as zero.</summary>
        public static Version Running
        {
            get
            {
                Version v;
                // A build version TryParse can't read, such as 1.2.3-beta, counts as 0.0.0, so any
                // published version is newer.
                return Trim(Version.TryParse(Application.version, out v) ? v : null);
            }
        }

        /// <summary>Parses the site's version file into the version it names and the page a player follows to it. A file that names
        /// no readable version is a <see cref="FormatException"/>. The page has to be HTTPS on <see cref="SiteHost"/> (exactly or
        /// <c>www.</c>), otherwise <see cref="DownloadUrl"/> is used.</summary>
        public static (Version newest, string downloadUrl) Read(string json)
        {
            // FromJson may give null, so file is only reached through ?. until a good version
            // proves it exists.
            var file = JsonUtility.FromJson<VersionFile>(json ?? "");
            // " v1.4.2 " becomes "1.4.2"; every leading v or V goes.
            string text = file?.version?.Trim().TrimStart('v', 'V');
            Version published;
            // TryParse needs at least major.minor, so a bare "2" is refused.
            if (string.IsNullOrEmpty(text) || !Version.TryParse(text, out published))
                throw new FormatException("the version file names no version the game can read (\"" + file?.version + "\")");

            string url = DownloadUrl;
            if (Uri.TryCreate(file.page, UriKind.Absolute, out Uri parsed)
                && parsed.Scheme == Uri.UriSchemeHttps
                && (parsed.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                    || parsed.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase)))
                url = parsed.ToString();

            return (Trim(published), url);
        }

        /// <summary>The site's version is newer only when it's greater in major.minor.build terms.</summary>
        public static bool IsNewer(Version published, Version running) => Trim(published) > Trim(running);

        static Version Trim(Version v) => v == null ? new Version(0, 0, 0) : new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
    }
}
