using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>
    /// What the copy may do: a licence key refused by the shop's stand-in, the game's own licence and Store trial
    /// drivers, the update check against a version file here, and a crash report posted here once agreed.
    /// </summary>
    public class EditionTests
    {
        static string[] Presses(string key, int n) =>
            Enumerable.Range(0, n).SelectMany(_ => new[] { "press " + key, "wait 0.2" }).ToArray();

        /// <summary>From the title menu: SETTINGS, then back one tab to ABOUT.</summary>
        static readonly string[] ToAbout =
            Presses("DownArrow", 5).Concat(new[] { "press Enter", "wait 1", "press PageUp", "wait 1" }).ToArray();

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void AKeyTypedInTheSettingsIsRefusedByTheShopAndTheLockedTracksStayLocked()
        {
            using var shop = new ShopStandIn();
            var game = new Game().Run("-neonLicenceService " + shop.Url, new[] { "wait 8" }.Concat(ToAbout).Concat(new[]
            {
                "press Enter", "wait 0.5", "type abcde-12345-FGHIJ-67890", "wait 0.5", "press Enter", "wait 3", "screen",
                "press Escape", "wait 1",
            }).Concat(Presses("UpArrow", 5)).Concat(new[]
            {
                "press Enter", "wait 1", "press Enter", "wait 1", "press RightArrow", "wait 0.5", "screen", "quit",
            }).ToArray());
            string about = game.Screen(0);
            Assert.Contains("FULL GAME", about);
            Assert.Contains("ENTER KEY", about);
            Assert.Contains("THAT KEY IS NOT ONE THIS SHOP HAS SOLD.", about);
            Assert.Contains("\"Key\":\"ABCDE12345FGHIJ67890\"", shop.Log);
            string track = game.Screen(1);
            Assert.Contains("PACIFIC BLUE", track);
            Assert.Contains("FULL GAME ONLY", track);
        }

        [Fact]
        public void TheLicenceDriverPassesEveryCheckItCanWithoutAKeyTheShopIssued()
        {
            using var shop = new ShopStandIn();
            var game = new Game();
            string folder = Path.Combine(game.Home, "licence-test");
            game.Run("-neonTestLicence " + folder + " -neonLicenceService " + shop.Url, "wait 60", "quit");
            string[] results = File.ReadAllLines(Path.Combine(folder, "licence_test.txt"));
            Assert.Contains("PASS: the key box is offered (not under Steam, not the Store or QA player)", results);
            Assert.Contains("PASS: with no licence.json it runs as the demo", results);
            Assert.Contains("PASS: PACIFIC BLUE needs the full game", results);
            Assert.Contains("PASS: a licence not signed by the shop is refused", results);
            Assert.Contains("PASS: a wrong key is refused: THAT KEY IS NOT ONE THIS SHOP HAS SOLD.", results);
            // No key passes here, so the driver stops at the key it was not given.
            Assert.Equal(new[] { "FAIL: no -neonLicenceKey given: nothing to activate" },
                results.Where(r => r.StartsWith("FAIL")).ToArray());
            Assert.False(File.Exists(Path.Combine(folder, "licence.json")));
        }

        [Fact]
        public void TheStoreTrialDriverRunsToItsPassLines()
        {
            var game = new Game();
            string folder = Path.Combine(game.Home, "store-test");
            game.Run("-neonStoreTrial -neonTestStoreTrial " + folder, "wait 60", "quit");
            Assert.Contains("[ZalveZo] TEST store trial done: no failures", game.Output);
            string[] results = File.ReadAllLines(Path.Combine(folder, "store_trial_test.txt"));
            Assert.Contains("PASS: the Store edition starts as the trial", results);
            Assert.Contains("PASS: LIBERTY LOOP can be raced, PACIFIC BLUE needs the full game", results);
            Assert.Contains("PASS: PACIFIC BLUE no longer needs the full game", results);
            Assert.Equal("NO FAILURES", results.Last());
        }

        [Fact]
        public void TheUpdateCheckReportsANewerVersionFromTheVersionFile()
        {
            using var site = new LocalServer(_ => "{\"version\":\"1.2.0\",\"page\":\"https://racing-downloads.example/download/\"}");
            var game = new Game().Run("-neonUpdateService " + site.Url + "version.json",
                new[] { "wait 12" }.Concat(ToAbout).Concat(new[] { "press UpArrow", "wait 0.5", "screen", "quit" }).ToArray());
            string about = game.Screen(0);
            Assert.Contains("1.0.0  ·  1.2.0 IS OUT", about);
            Assert.Contains("UPDATE AVAILABLE  ·  v1.2.0", about);
            Assert.Contains(site.Received, r => r.StartsWith("GET /version.json"));
        }

        [Fact]
        public void AForcedCrashIsOfferedAtTheNextStartAndPostedOnceAgreed()
        {
            using var endpoint = new LocalServer(_ => "{\"id\":7}");
            var game = new Game();
            game.Env["CALVINIX_CRASH_ENDPOINT"] = endpoint.Url + "crash/";
            game.Run("--test-crash", "wait 10", "screen", "quit");
            Assert.Contains("ZALVEZO HIT A PROBLEM", game.Screen(0));
            Assert.Contains("Test crash (--test-crash)", game.Screen(0));
            Assert.Empty(endpoint.Received);

            game.Run("", "wait 10", "screen", "press Enter", "wait 3", "quit");
            Assert.Contains("ZALVEZO HIT A PROBLEM", game.Screen(0));
            Assert.Contains("[ZalveZo] report sent (#7)", game.Output);
            string post = Assert.Single(endpoint.Received);
            Assert.StartsWith("POST /crash/", post);
            Assert.Contains("\"kind\":\"error\"", post);
            Assert.Contains("Test crash (--test-crash), not a real problem.", post);
        }

        /// <summary>stubs/LicenceShop on a free port of 127.0.0.1 (built beside the tests).</summary>
        sealed class ShopStandIn : IDisposable
        {
            readonly Process process;
            readonly StringBuilder log = new StringBuilder();
            public string Url { get; }
            public string Log { get { lock (log) return log.ToString(); } }

            public ShopStandIn()
            {
                int port = FreePort();
                Url = "http://127.0.0.1:" + port + "/api/activate";
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LicenceShop.dll"));
                info.ArgumentList.Add(port.ToString());
                process = Process.Start(info);
                var up = new ManualResetEventSlim();
                process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    lock (log) log.AppendLine(e.Data);
                    if (e.Data.StartsWith("licence shop stand-in on")) up.Set();
                };
                process.BeginOutputReadLine();
                Assert.True(up.Wait(TimeSpan.FromSeconds(90)), "the shop stand-in did not start:\n" + Log);
            }

            public void Dispose()
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                process.Dispose();
            }
        }

        /// <summary>An HttpListener on a free port of 127.0.0.1: answers every request, keeps "METHOD /path\nbody".</summary>
        sealed class LocalServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
            public string Url { get; }
            public List<string> Received => received.ToList();

            public LocalServer(Func<string, string> answer)
            {
                Url = "http://127.0.0.1:" + FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        received.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + "\n" + body);
                        byte[] data = Encoding.UTF8.GetBytes(answer(body));
                        c.Response.ContentType = "application/json";
                        c.Response.ContentLength64 = data.Length;
                        c.Response.OutputStream.Write(data, 0, data.Length);
                        c.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }
    }
}
