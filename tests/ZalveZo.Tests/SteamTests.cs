using System.IO;
using System.Linq;
using Xunit;

namespace ZalveZo.Tests
{
    /// <summary>Online over Steam (on the Steam stand-in): the game's own SteamTest, and a Steam race hosted from the menus.</summary>
    public class SteamTests
    {
        /// <summary>The game as the Steam client starts it: Steam sets the app id in its environment.</summary>
        static Game SteamGame()
        {
            var game = new Game();
            game.Env["SteamAppId"] = "480";
            return game;
        }

        [Fact]
        public void SteamTestConnectsTwoHandlesAndHostsAndReadsBackALobby()
        {
            string folder = Directory.CreateTempSubdirectory("zalvezo-steam-").FullName;
            try
            {
                var game = SteamGame().Run("-neonTestSteam " + folder);
                string[] lines = File.ReadAllLines(Path.Combine(folder, "steam_test.txt"));
                Assert.DoesNotContain(lines, l => l.StartsWith("FAIL") || l.StartsWith("SKIP"));
                foreach (string pass in new[]
                {
                    "PASS: Steam is running: app ",
                    "PASS: Steam's relay network: k_ESteamNetworkingAvailability_Current",
                    "PASS: connected to this account's own Steam ID",
                    "PASS: reliable: 400 of 400 in order",
                    "PASS: the host heard the client go in",
                    "PASS: Steam lobby ",
                    "PASS: lobby data: game zalvezo, version 1.0.0",
                    "PASS: rich presence points friends at the lobby (\"+connect_lobby ",
                    "PASS: left: the session is gone",
                })
                    Assert.True(lines.Any(l => l.StartsWith(pass)), "no line starting \"" + pass + "\" in:\n" + string.Join("\n", lines));
                Assert.Contains("unreliable 200 of 200", string.Join("\n", lines));
                Assert.Equal("NO FAILURES", lines.Last());
                Assert.Contains("TEST the left lobby's data, asked again: no such lobby", game.Output);
                Assert.Contains("TEST steam done: no failures", game.Output);
                Assert.Contains("HOST A RACE", File.ReadAllText(Path.Combine(folder, "1_online_page.png.txt")));
                Assert.Contains("HOSTING ON STEAM", File.ReadAllText(Path.Combine(folder, "2_steam_lobby.png.txt")));
                Assert.True(new FileInfo(Path.Combine(folder, "2_steam_lobby.png")).Length > 0);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ARaceHostedOnSteamFromTheOnlineMenuStarts()
        {
            var game = SteamGame().Run(Game.LanHere + " -neonOnline", "wait 8", "press Enter", "wait 1",
                "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2",
                "press Enter", "wait 1", "press Enter", "wait 1", "screen",
                "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2", "press DownArrow", "wait 0.2",
                "press Enter", "wait 8", "screen", "quit");
            string lobby = game.Screen(0);
            Assert.Contains("HOSTING ON STEAM", lobby);
            Assert.Contains("INVITE FRIENDS", lobby);
            Assert.Contains("START RACE", lobby);
            Assert.Matches(@"Online: Steam lobby \d+ up", game.Output);
            Assert.Contains("LAP 1/3", game.Screen(1));
        }
    }
}
