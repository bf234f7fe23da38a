using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static Rensaren.Tests.FrontDoorTests;

namespace Rensaren.Tests
{
    /// <summary>Entering the world (F10), and the camera (W2) and autosave (W30) that run there at once.</summary>
    public class EnterWorldTests
    {
        /// <summary>Logs in (local mode) to the seeded characters, starts the named one and waits out the loading screen.</summary>
        private static string EnterWorld(GameSession game, string name)
        {
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            ClickCharacter(game, name);
            return game.Run("click BtnStart", "wait 4", "screen");
        }

        private static string MinimapCoordinates(string screen) => Regex.Match(screen, "text \"(X:-?\\d+  Y:-?\\d+)\"").Groups[1].Value;

        [Fact]
        public void F10_StartShowsTheLoadingScreenThenTheHudInTheCityOfTheRace()
        {
            var dataDir = GameSession.NewDataDir();
            SeedProfile(dataDir, "Thiên Bình", Character("Xoa"), Character("Lena", more: ",\"race\":1,\"gender\":1,\"cityId\":0,\"level\":3"));
            using var game = new GameSession(dataDir);
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            ClickCharacter(game, "Xoa");
            string pending = game.Run("click BtnDelete", "click BtnWAccept", "wait 1", "screen");
            Assert.Contains("button BtnRestore", pending);
            Assert.DoesNotContain("BtnStart", pending);

            game.Run("click BtnBack", "wait 2.5");
            ClickCharacter(game, "Lena");
            Assert.Contains("text \"Constantinople  •  Lena (Cấp 3)\"", game.Run("click BtnStart", "wait 0.1", "screen"));

            string world = game.Run("wait 4", "screen");
            Assert.DoesNotContain("Step6_LoadingCanvas", world);
            Assert.Contains("text \"Lena\"", world);
            Assert.Contains("text \"Lv.3\"", world);
            Assert.Matches("text \"\\d+/\\d+\"[^\\n]*\\n  text \"\\d+/\\d+\"", world);
            Assert.Contains("text \"[Hệ thống] Đã vào Constantinople (Cấp 3).\"", world);
            Assert.Contains("Thành phố Constantinople • Khu vực bảo vệ tuyệt đối", world);
        }

        [Fact]
        public void W2_CameraZoomMovesTheViewAndHomeResetsIt()
        {
            var dataDir = GameSession.NewDataDir();
            SeedProfile(dataDir, "Thiên Bình", Character("Tay"));
            using var game = new GameSession(dataDir);
            string plate = Regex.Match(EnterWorld(game, "Tay"), "text \"Tay\" @\\d+,\\d+").Value;
            Assert.DoesNotContain(plate, game.Run("key PageDown", "key PageDown", "key PageDown", "wait 1", "screen"));
            Assert.Contains(plate, game.Run("key Home", "wait 1", "screen"));
        }

        [Fact]
        public void W30_WalkingIsAutosavedAndTheNextStartEntersThere()
        {
            var dataDir = GameSession.NewDataDir();
            SeedProfile(dataDir, "Thiên Bình", Character("Tay"));
            string walked;
            using (var game = new GameSession(dataDir))
            {
                string arrived = MinimapCoordinates(EnterWorld(game, "Tay"));
                walked = MinimapCoordinates(game.Run("click 1300 500", "wait 10", "screen"));
                Assert.NotEqual(arrived, walked);
            }
            // The autosave is written to disk by a background task.
            Thread.Sleep(1000);
            using var again = new GameSession(dataDir);
            Assert.Equal(walked, MinimapCoordinates(EnterWorld(again, "Tay")));
        }
    }
}
