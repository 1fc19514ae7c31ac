using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ZalveZo
{
    // Whether Windows firewall will let other people reach this game over
    // UDP.
    //
    // Checked with powershell in the background. A check that fails reads as
    // "unknown".
    public static class FirewallCheck
    {
        public enum State { Unknown, Checking, Allowed, Blocked, NotAllowed, Off }

        public static State Current { get; private set; } = State.Unknown;
        public static bool Fixing { get; private set; }
        public static string Network { get; private set; } = "";
        public static float CheckedAt { get; private set; } = -100;

        private static Task<string> running;
        private static string lastSaid;

        private static string Exe
        {
            get { try { return Process.GetCurrentProcess().MainModule?.FileName ?? ""; } catch (Exception) { return ""; } }
        }

        // Asked of the network profile the connection is actually on rather
        // than of all three, because a rule aimed at one profile does nothing
        // for a machine on another.
        public static void Check()
        {
            if (running != null || Application.platform != RuntimePlatform.WindowsPlayer) return;
            if (Current == State.Unknown) Current = State.Checking;
            string exe = Quote(Exe);
            string script =
                $"$exe='{exe}';" +
                "$c=(Get-NetConnectionProfile | Where-Object { $_.IPv4Connectivity -ne 'Disconnected' } | Select-Object -First 1).NetworkCategory;" +
                "'NETWORK ' + $c;" +
                "if ($c) { 'ENABLED ' + (Get-NetFirewallProfile -Name ($c -replace 'DomainAuthenticated','Domain')).Enabled };" +
                // Every enabled inbound rule for this executable, whoever
                // added it.
                "Get-NetFirewallApplicationFilter | Where-Object { $_.Program -ieq $exe } | Get-NetFirewallRule | Where-Object { $_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' } | ForEach-Object { 'RULE ' + $_.Action + ' ' + (($_ | Get-NetFirewallPortFilter).Protocol) + ' ' + ($_.Profile -replace ' ','') }";
            running = Task.Run(() => Run(script));
        }

        public static void Poll()
        {
            if (running == null || !running.IsCompleted) return;
            string output = running.IsFaulted ? null : running.Result;
            running = null;
            CheckedAt = Time.realtimeSinceStartup;
            Current = Read(output, out string network);
            Network = network;
            string line = $"{Current}, network {network}" + (output == null ? " (check failed)" : "");
            if (line != lastSaid) Debug.Log($"[ZalveZo] Firewall for {Exe}: {line}");
            lastSaid = line;
        }

        // Doubles every character powershell takes for a single quote, so a
        // path can sit inside a single quoted string.
        private static string Quote(string value)
            => value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");

        private static string Run(string script)
        {
            // -EncodedCommand sidesteps Windows PowerShell's own re-quoting
            // of command line arguments.
            var info = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass " +
                "-EncodedCommand " + Encode(script))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process process = Process.Start(info);
            if (process == null) return null;
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(20000);
            return output;
        }

        private static string Encode(string script)
            => Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));

        // Reads the lines the check script printed. Only UDP rules for the
        // current network count.
        public static State Read(string output, out string network)
        {
            network = "";
            if (output == null) return State.Unknown;
            bool enabled = true, allowed = false, blocked = false;
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("NETWORK ")) network = line.Substring(8).Trim();
                else if (line.StartsWith("ENABLED ")) enabled = !line.EndsWith("False", StringComparison.OrdinalIgnoreCase);
                else if (line.StartsWith("RULE "))
                {
                    // RULE <action> <protocol> <profile>. A rule aimed at one
                    // profile does nothing for a machine on another, which is
                    // the point of asking which network this is on at all.
                    string[] parts = line.Split(' ');
                    if (parts.Length < 4) continue;
                    string profile = network == "DomainAuthenticated" ? "Domain" : network;
                    bool udp = parts[2] == "UDP" || parts[2] == "Any";
                    bool forThisNetwork = parts[3] == "Any" || profile.Length == 0 ||
                        parts[3].IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!udp || !forThisNetwork) continue;
                    // A Block outranks any Allow.
                    if (parts[1] == "Block") blocked = true;
                    else if (parts[1] == "Allow") allowed = true;
                }
            }
            if (!enabled) return State.Off;
            if (blocked) return State.Blocked;
            return allowed ? State.Allowed : State.NotAllowed;
        }

        // Runs elevated, so Windows asks the player first; a refusal is
        // logged and the fix reported as failed.
        public static async Task<bool> Fix(int port)
        {
            if (Fixing) return false;
            Fixing = true;
            string exe = Quote(Exe);
            // Every rule for this executable is removed first, so a stale
            // Block cannot outrank the new Allow.
            string script =
                $"$exe='{exe}';" +
                "Get-NetFirewallApplicationFilter | Where-Object { $_.Program -ieq $exe } | Get-NetFirewallRule | Remove-NetFirewallRule;" +
                $"New-NetFirewallRule -DisplayName 'ZalveZo (network races)' -Direction Inbound -Action Allow -Program $exe -Protocol UDP -LocalPort {port} -Profile Any | Out-Null";
            bool ok = false;
            try
            {
                var info = new ProcessStartInfo(
                    "powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden " +
                    "-EncodedCommand " + Encode(script))
                {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                };
                await Task.Run(() =>
                {
                    using Process p = Process.Start(info);
                    p?.WaitForExit(30000);
                    ok = p != null && p.HasExited && p.ExitCode == 0;
                });
            }
            catch (Exception e) { Debug.Log($"[ZalveZo] Firewall fix not made: {e.Message}"); }
            Fixing = false;
            Debug.Log($"[ZalveZo] Firewall fix {(ok ? "made" : "failed")}");
            Check();
            return ok;
        }
    }
}
