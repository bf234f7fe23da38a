using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>The player's stats jobs W20 and W29, played in the world from the start.</summary>
    public class PlayerStatsJobTests
    {
        /// <summary>The HUD's HP value (the first "n/max" gauge).</summary>
        private static int Hp(string screen) => int.Parse(Regex.Match(screen, "text \"(\\d+)/\\d+\" @").Groups[1].Value);

        [Fact]
        public void W20_AnItemBuffIsPausedAndRunsOutAPotionHealsAndAPillCuresTheLizardsPoisonThenCoolsDown()
        {
            using var game = EnterWorld(",\"race\":1,\"cityId\":20,\"inventory\":[{\"itemId\":201,\"count\":5},{\"itemId\":206,\"count\":5},{\"itemId\":207,\"count\":5}],"
                + "\"quickSlotsLayoutVersion\":1204,\"quickSlots\":[{\"slot\":8,\"kind\":\"item\",\"refId\":201},"
                + "{\"slot\":9,\"kind\":\"item\",\"refId\":206},{\"slot\":10,\"kind\":\"item\",\"refId\":207}]");
            Assert.Contains("Bột Dò Tàng Hình: Kích hoạt dò tàng hình (15 giây)!", game.Run("click MobSlot_10", "screen"));
            // The buff strip looks for new buffs every fifth of a second.
            Assert.Contains("button Sq \"15s\"", game.Run("wait 0.2", "screen"));
            Assert.Contains("Đã tạm dừng hiệu lực Bột Dò Tàng Hình.", game.Run("click BuffIcon/Sq", "screen"));
            Assert.Contains("button Sq \"15s\"", game.Run("wait 20", "screen"));
            Assert.Contains("Đã kích hoạt lại hiệu lực Bột Dò Tàng Hình.", game.Run("click BuffIcon/Sq", "screen"));
            Assert.DoesNotContain("button Sq", game.Run("wait 16", "screen"));

            string town = game.Run("screen");
            int hp = Hp(town);
            Assert.Contains("button MobSlot_8 \"4", game.Run("click MobSlot_8", "click MobSlot_8", "screen"));
            Assert.True(Hp(game.Run("wait 5", "screen")) >= hp + 100, "the potion heals over time");

            // The marsh lizards live north-west of the town; the minimap's centre is the player,
            // under the coordinate line.
            var coords = Regex.Match(town, "text \"X:-?\\d+  Y:-?\\d+\" @(\\d+),(\\d+)");
            int x = int.Parse(coords.Groups[1].Value), y = int.Parse(coords.Groups[2].Value) - 125;
            for (int i = 0; i < 3; i++) game.Run($"click {x - 43} {y + 43}", "wait 18");
            game.Run("key Tab", "wait 0.3", "key Space");
            // The spit's poison shows as a second timed badge on the buff strip, after the combat lock's.
            var badge = game.Until("text \"(?:CD|\\d+s)\" @\\d+,(\\d+)\n  text \"\\d+s\" @(\\d+),\\1\n", 60f);
            Assert.Contains("Trúng Độc", game.Run($"click {badge.Groups[2].Value} {badge.Groups[1].Value}", "screen"));
            Assert.Contains("Thuốc Giải Dị Trạng: Đã hóa giải 1 dị trạng bất lợi!", game.Run("click MobSlot_9", "screen"));
            Assert.Matches("Thuốc Giải Dị Trạng đang hồi \\(\\d+\\.\\ds\\)", game.Run("wait 1", "click MobSlot_9", "screen"));
        }

        [Fact]
        public void W29_WolfKillsGiveExpUntilTheLevelUpBannerAndFullRecovery()
        {
            // A level 1 character saved among the wolves east of Trường An, 60 of 100 EXP on.
            using var game = EnterWorld(",\"level\":1,\"exp\":60,\"maxExp\":100,\"hasWorldPos\":true,\"posX\":850,\"posY\":0,\"posZ\":300");
            game.Until("text \"Sói Hoang");
            game.Run("key Tab", "wait 0.3", "key Space");
            game.Until("Bạn nhận được 20 điểm kinh nghiệm", 20f);
            Assert.Contains("text \"80.00%\"", game.Run("screen"));

            game.Run("key Tab", "wait 0.3", "key Space");
            game.Until("★ CHÚC MỪNG! Bạn đã thăng lên Cấp 2! \\(\\+1 Sức mạnh, \\+1 Trí tuệ, \\+3 Điểm tiềm năng\\) ★", 20f);
            string after = game.Run("screen");
            Assert.Contains("text \"Lv.2\"", after);
            Assert.Matches("text \"(\\d+)/\\1\" @", after);
        }
    }
}
