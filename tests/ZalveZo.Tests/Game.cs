using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>
    /// Starts the game as a user does (the Player, -batchmode, the typed commands on standard input), each run
    /// with a home folder of its own so that saves and settings start fresh.
    /// </summary>
    public sealed class Game
    {
        public string Output { get; private set; }
        public string Home { get; } = Directory.CreateTempSubdirectory("zalvezo-home-").FullName;
        /// <summary>Environment variables set for the game's process, beside HOME.</summary>
        public System.Collections.Generic.Dictionary<string, string> Env { get; } = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>The LAN search's flag: it asks this machine rather than the network's broadcast address.</summary>
        public const string LanHere = "-neonLanBroadcast 127.0.0.1";
        /// <summary>Frames paced at 60 a second (no -batchmode), for copies of the game that talk to each other in real time.</summary>
        public bool Paced { get; set; }

        /// <summary>Runs the game to its end: the typed commands in order (the last a quit, unless the game ends itself).</summary>
        public Game Run(string args, params string[] commands) => Run(args, 120, commands);

        public Game Run(string args, int timeoutSeconds, params string[] commands)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = Home
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            if (!Paced) info.ArgumentList.Add("-batchmode");
            foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.ArgumentList.Add(a);
            info.Environment["HOME"] = Home;
            foreach (var e in Env) info.Environment[e.Key] = e.Value;
            using var process = Process.Start(info);
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                process.Kill(true);
                Assert.Fail("the game did not end in " + timeoutSeconds + " s:\n" + Tail(stdout.Result));
            }
            Output = stdout.Result + stderr.Result;
            return this;
        }

        /// <summary>The text of the n-th `screen` command's print (0 = first).</summary>
        public string Screen(int n)
        {
            string[] parts = Output.Split("--- screen ---");
            Assert.True(parts.Length > n + 1, "no screen print " + n + " in:\n" + Tail(Output));
            return parts[n + 1].Split("--- end ---")[0];
        }

        static string Tail(string text) => text.Length > 4000 ? text.Substring(text.Length - 4000) : text;

        public override string ToString() => Tail(Output ?? "");
    }
}
