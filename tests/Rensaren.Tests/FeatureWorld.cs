using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>A profile with the given characters, and a start that logs in and enters the world as one of them.</summary>
    internal static class FeatureWorld
    {
        public static string Character(string name, int level, long gold, string inventory = "") =>
            $"{{\"characterName\":\"{name}\",\"serverName\":\"Thiên Bình\",\"race\":0,\"gender\":0,\"cityId\":1,\"level\":{level},"
            + $"\"hp\":300,\"maxHp\":300,\"mp\":200,\"maxMp\":200,\"maxExp\":1000,\"gold\":{gold},\"inventory\":[{inventory}]}}";

        public static string NewProfile(params string[] characters)
        {
            string dataDir = GameSession.NewDataDir();
            string dir = Path.Combine(Path.GetDirectoryName(dataDir), "RENSAREN Mobile 3D Preview");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "rensaren_profiles.json"),
                $"{{\"lastLoginId\":\"hero\",\"lastPassword\":\"secret\",\"selectedServer\":\"Thiên Bình\",\"characters\":[{string.Join(",", characters)}]}}");
            return dataDir;
        }

        /// <summary>Skips the intro, logs in, clicks the character under its name plate and starts the game.</summary>
        public static GameSession Enter(string dataDir, string name)
        {
            var game = new GameSession(dataDir);
            var plate = Regex.Match(game.Run("key Space", "click BtnConnect", "wait 2.5", "screen"), $"text \"{Regex.Escape(name)}\" @(\\d+),(\\d+)");
            Assert.True(plate.Success, "no name plate for " + name);
            string world = game.Run($"click {plate.Groups[1].Value} {int.Parse(plate.Groups[2].Value) - 150}", "wait 1.2", "click BtnStart", "wait 10", "screen");
            Assert.Contains("button TopBarV2_Menu", world);
            return game;
        }
    }
}
