using Xunit;

namespace ZalveZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartReachesTheTitleMenuAndPlayOpensTheModes()
        {
            var game = new Game().Run("", "wait 8", "screen", "press Enter", "wait 1", "screen", "quit");
            string title = game.Screen(0);
            Assert.Contains("PLAY", title);
            Assert.Contains("SETTINGS", title);
            Assert.Contains("QUIT", title);
            Assert.Contains("SINGLE PLAYER", game.Screen(1));
        }
    }
}
