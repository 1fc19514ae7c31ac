using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>The copies race in real time, so they run alone, after the rest, with the machine to themselves.</summary>
    [CollectionDefinition("RealTime", DisableParallelization = true)]
    public class RealTimeCollection { }

    /// <summary>Online play by IP address (the transport's own test, and two copies of the game on loopback), and a race on Steam between two copies.</summary>
    [Collection("RealTime")]
    public class NetTests
    {
        [Fact]
        public void TheTransportPassesItsOwnTestUnderLoss()
        {
            var game = new Game();
            string folder = Path.Combine(game.Home, "net");
            // -neonTestNet hosts on the session port + 7 and expects no answer on the one after.
            game.Run($"{Game.LanHere} -neonTestNet {folder} -neonNetPort {FreeUdpPort() - 7}", 90);
            string[] lines = File.ReadAllLines(Path.Combine(folder, "net_test.txt"));
            Assert.True(lines.Length == 12 && lines.Take(11).All(l => l.StartsWith("PASS: ")), string.Join("\n", lines));
            Assert.Equal("ALL PASSED", lines[11]);
        }

        [Fact]
        public void AClientSeesTheHostsTrackInTheLobbyAndTheHostSeesItLeave()
        {
            var (host, client) = Pair("-neonTestLobby", 60);
            Passes(host, "host: someone joined", "host: track stepped from ", "host: the other racer left");
            Passes(client, "client: in the lobby", "client: saw the host's change to ", "client: left");

            string track = Regex.Match(host.Output, @"track stepped from .+ to (.+), \d+ laps").Groups[1].Value;
            string seen = File.ReadAllText(Path.Combine(client.Home, "out", "client_2_changed.png.txt"));
            Assert.Contains("CONNECTED TO 127.0.0.1:", seen);
            Assert.Contains(track, seen);
            Assert.DoesNotContain("RACER-2", File.ReadAllText(Path.Combine(host.Home, "out", "host_3_alone.png.txt")));
        }

        [Fact]
        public void HostAndClientRaceToTheSameResults()
        {
            // The first race of the driver's rematch scenario; both quit once its results are shown.
            var (host, client) = Pair("-neonTestNetRace", 150, "wait 95", "quit");
            foreach (var (game, me) in new[] { (host, "host"), (client, "client") })
                Passes(game, me + ": lobby with 2 racers", me + ": countdown began",
                    me + ": remote craft were carried on", me + ": results in at ");

            string hostResults = Standings(host, "host"), clientResults = Standings(client, "client");
            Assert.Contains("RACER-1", hostResults);
            Assert.Contains("RACER-2", hostResults);
            Assert.Equal(hostResults, clientResults);
        }

        [Fact]
        public async Task AFriendJoinsARaceHostedOnSteamFromTheFriendsListAndBothRaceToTheSameResults()
        {
            // Two copies started as Steam starts them, each its own user; the joiner picks the host's race from its
            // FRIENDS RACING ON STEAM (the fifth row) and both quit once the first race's results are shown.
            var host = new Game { Paced = true };
            var client = new Game { Paced = true };
            host.Env["SteamAppId"] = client.Env["SteamAppId"] = "480";
            var hosting = Task.Run(() => host.Run($"-neonNetSteamHost -neonTestNetRace {Path.Combine(host.Home, "out")}", 150, "wait 82", "quit"));
            await Task.Delay(3000);
            client.Run($"-neonNetSteamJoin -neonTestNetRace {Path.Combine(client.Home, "out")}", 150, "wait 6",
                "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2",
                "press Enter", "wait 72", "quit");
            await hosting;
            Assert.Contains("client: scenario rematch, over Steam", client.Output);
            foreach (var (game, me) in new[] { (host, "host"), (client, "client") })
                Passes(game, me + ": lobby with 2 racers", me + ": results in at ");
            Assert.Equal(Standings(host, "host"), Standings(client, "client"));
        }

        // A client and a host on a free port of 127.0.0.1, both paced in real time as a user's copies are. The
        // client goes first: the drivers expect it in the lobby before the host acts, and it calls for ten seconds.
        static (Game host, Game client) Pair(string driver, int seconds, params string[] commands)
        {
            int port = FreeUdpPort();
            var host = new Game { Paced = true };
            var client = new Game { Paced = true };
            var joining = Task.Run(() => client.Run($"{Game.LanHere} -neonNetJoin 127.0.0.1:{port} {driver} {Path.Combine(client.Home, "out")}", seconds, commands));
            Thread.Sleep(2000);
            var hosting = Task.Run(() => host.Run($"{Game.LanHere} -neonNetHost -neonNetPort {port} {driver} {Path.Combine(host.Home, "out")}", seconds, commands));
            Task.WhenAll(joining, hosting).GetAwaiter().GetResult();
            return (host, client);
        }

        static void Passes(Game game, params string[] steps)
        {
            Assert.DoesNotContain("TEST FAIL:", game.Output);
            foreach (string step in steps) Assert.True(game.Output.Contains("TEST PASS: " + step), step + " in:\n" + game);
        }

        // The standings on the first results screen, without the lines that differ by copy (records, options). A
        // dead heat (two racers over the line in the same step) may stand in either order, so each racer's row is
        // kept without its place and the rows go by time, then by name.
        static string Standings(Game game, string me)
        {
            string file = Directory.GetFiles(Path.Combine(game.Home, "out"), me + "_*_results.png.txt")
                .OrderBy(f => int.Parse(Path.GetFileName(f).Split('_')[1])).First();
            var lines = File.ReadAllLines(file).TakeWhile(l => !l.StartsWith("★") && !l.StartsWith("FL ="));
            var head = new List<string>();
            var rows = new List<List<string>>();
            foreach (string line in lines)
                if (Regex.IsMatch(line, @"^\d+(ST|ND|RD|TH)$")) rows.Add(new List<string>());
                else (rows.Count == 0 ? head : rows[^1]).Add(line);
            var racers = rows.OrderBy(r => r.ElementAtOrDefault(1)).ThenBy(r => r[0]).Select(r => string.Join(" ", r));
            return string.Join("\n", head.Concat(racers));
        }

        static int FreeUdpPort()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
    }
}
