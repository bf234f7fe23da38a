using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.FrontDoorTests;

namespace Rensaren.Tests
{
    /// <summary>The player's stats jobs W20 and W29, played in the world from the start.</summary>
    public class PlayerStatsJobTests
    {
        /// <summary>Logs in (local mode) to one seeded level 7 character of Trường An (plus the given JSON fields) and enters the world.</summary>
        private static GameSession EnterWorld(string more)
        {
            var dataDir = GameSession.NewDataDir();
            SeedProfile(dataDir, "Thiên Bình", Character("Hero", more: more));
            var game = new GameSession(dataDir);
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            ClickCharacter(game, "Hero");
            game.Run("click BtnStart", "wait 10");
            return game;
        }

        /// <summary>The HUD's HP value (the first "n/max" gauge).</summary>
        private static int Hp(string screen) => int.Parse(Regex.Match(screen, "text \"(\\d+)/\\d+\" @").Groups[1].Value);

        [Fact]
        public void W20_AnItemBuffIsPausedResumedAndRunsOutAPotionHealsAndThePillCoolsDown()
        {
            using var game = EnterWorld(",\"inventory\":[{\"itemId\":201,\"count\":5},{\"itemId\":206,\"count\":5},{\"itemId\":207,\"count\":5}],"
                + "\"quickSlotsLayoutVersion\":1204,\"quickSlots\":[{\"slot\":8,\"kind\":\"item\",\"refId\":201},"
                + "{\"slot\":9,\"kind\":\"item\",\"refId\":206},{\"slot\":10,\"kind\":\"item\",\"refId\":207}]");
            string applied = game.Run("click MobSlot_10", "screen");
            Assert.Contains("Bột Dò Tàng Hình: Kích hoạt dò tàng hình (15 giây)!", applied);
            Assert.Contains("button Sq \"15s\"", applied);

            Assert.Contains("Đã tạm dừng hiệu lực Bột Dò Tàng Hình.", game.Run("click BuffIcon/Sq", "screen"));
            Assert.Contains("button Sq \"15s\"", game.Run("wait 20", "screen"));
            Assert.Contains("Đã kích hoạt lại hiệu lực Bột Dò Tàng Hình.", game.Run("click BuffIcon/Sq", "screen"));
            Assert.DoesNotContain("button Sq", game.Run("wait 16", "screen"));

            int hp = Hp(game.Run("screen"));
            Assert.Contains("button MobSlot_8 \"4", game.Run("click MobSlot_8", "click MobSlot_8", "screen"));
            Assert.True(Hp(game.Run("wait 5", "screen")) >= hp + 100, "the potion heals over time");

            Assert.Contains("Thuốc Giải Dị Trạng: Đã thanh lọc trạng thái bất lợi!", game.Run("click MobSlot_9", "screen"));
            Assert.Matches("Thuốc Giải Dị Trạng đang hồi \\(\\d+\\.\\ds\\)", game.Run("wait 1", "click MobSlot_9", "screen"));
        }
    }
}
