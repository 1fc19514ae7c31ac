// Stand-in for Unity's UnityEngine.Diagnostics: a forced crash leaves what Unity's crash handler leaves, then ends the process.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation = 0, FatalError = 1, Abort = 2, PureVirtualFunction = 3 }

    public static partial class Utils
    {
        /// <summary>
        /// Ends the process at once, as a native fault would. First, as Unity's crash handler does, writes
        /// TEMP/company/product/Crashes/Crash_date_time/ with error.log and a copy of the player log ending in the crash
        /// (what the game's reporter gathers on the next start).
        /// </summary>
        public static void ForceCrash(ForcedCrashCategory crashCategory)
        {
            string what = crashCategory switch
            {
                ForcedCrashCategory.AccessViolation => "caused an Access Violation (0xc0000005)",
                ForcedCrashCategory.FatalError => "caused a Fatal Error",
                ForcedCrashCategory.Abort => "caused an Abort",
                ForcedCrashCategory.PureVirtualFunction => "called a Pure Virtual Function",
                _ => "caused a Mono Abort",
            };
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes",
                    "Crash_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmssfff"));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "error.log"), Application.productName + " by " + Application.companyName
                    + " [version: Unity " + Application.unityVersion + "]\n\nUnityPlayer " + what + "\n  in UnityEngine.Diagnostics.Utils.ForceCrash\n");
                StringBuilder log = new StringBuilder();
                string player = Application.consoleLogPath;
                if (!string.IsNullOrEmpty(player) && File.Exists(player))
                {
                    using (StreamReader r = new StreamReader(new FileStream(player, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                        log.Append(r.ReadToEnd());
                }
                const string rule = "=================================================================";
                log.Append(rule).Append("\n\tNative Crash Reporting\n").Append(rule).Append('\n')
                    .Append("Forced crash (").Append(crashCategory).Append("): ").Append(what).Append('\n')
                    .Append(rule).Append("\n\tManaged Stacktrace:\n").Append(rule).Append('\n')
                    .Append(Environment.StackTrace.Replace("\r", "")).Append('\n').Append(rule).Append('\n');
                File.WriteAllText(Path.Combine(dir, "Player.log"), log.ToString());
            }
            catch (Exception) { }
            Environment.FailFast("Forced crash (" + crashCategory + "): " + what);
        }
    }
}
