using Xunit;
using static Rensaren.Tests.FrontDoorTests;

namespace Rensaren.Tests
{
    /// <summary>A profile with the given characters, and a start that enters the world as one of them.</summary>
    internal static class FeatureWorld
    {
        public static string Character(string name, int level, long gold, string inventory = "") =>
            $"{{\"characterName\":\"{name}\",\"serverName\":\"Thiên Bình\",\"race\":0,\"gender\":0,\"cityId\":1,\"level\":{level},"
            + $"\"hp\":300,\"maxHp\":300,\"mp\":200,\"maxMp\":200,\"maxExp\":1000,\"gold\":{gold},\"inventory\":[{inventory}]}}";

        public static string NewProfile(params string[] characters)
        {
            string dataDir = GameSession.NewDataDir();
            SeedProfile(dataDir, "Thiên Bình", characters);
            return dataDir;
        }

        /// <summary>Logs in, clicks the character on its podium and starts the game.</summary>
        public static GameSession Enter(string dataDir, string name)
        {
            var game = new GameSession(dataDir);
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            ClickCharacter(game, name);
            Assert.Contains("button TopBarV2_Menu", game.Run("click BtnStart", "wait 10", "screen"));
            return game;
        }
    }
}
