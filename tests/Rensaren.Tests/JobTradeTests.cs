using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>The job and trade caravan (W12), played from the start with typed input.</summary>
    public class JobTradeTests
    {
        [Fact]
        public void W12_ATraderCarriesSilkToConstantinopleAndSellsItThere()
        {
            using var game = CombatTests.Enter(",\"level\":25,\"gold\":200000,\"inventory\":[{\"itemId\":404,\"count\":1}]");
            // The job window (J) lists the traders' guild first.
            var join = Regex.Match(game.Run("key J", "screen"), "button BtnJoin \"Gia nhập\" @(\\d+),(\\d+)");
            Assert.Contains("Đã gia nhập Hiệp hội [Thương Nhân] (Lệ phí 12,500 Vàng)",
                game.Run($"click {join.Groups[1].Value} {join.Groups[2].Value}", "screen"));
            // In the trader's suit, the specialty shop sells nothing until the camel is called.
            string refused = game.Run("click BtnToggleSuit", "click JobTab_1", "click BtnOpenSpecNpcShop",
                "click GDR_STORE_SLOT_100", "click GDR_SPECIALTY_DEAL_BTN_OK", "screen");
            Assert.Contains("Không thể mua đặc sản khi chưa triệu hồi Thú thồ hàng!", refused);
            Assert.Contains("Đã chất 40 [Kiện Lụa Phương Đông] lên xe buôn (-15,200 Vàng)", game.Run("click BtnTrSummon", "wait 6",
                "click GDR_STORE_SLOT_100", "click GDR_SPECIALTY_DEAL_BTN_OK", "screen"));

            // The gatekeeper (walked to from his pin on the city map) sends the caravan on to Constantinople.
            game.Run("click BtnClose", "click BtnClose", "click BtnClose");
            var pin = Regex.Match(game.Run("key M", "click BtnMapCityDetail", "screen"), "button Pin_NPC_CH_GATEKEEPER \"\" @(\\d+),(\\d+)");
            game.Run($"click {pin.Groups[1].Value} {int.Parse(pin.Groups[2].Value) + 13}", "key M", "wait 8");
            var plate = game.Until("text \"Người Giữ Cổng Văn Lĩnh\" @(\\d+),(\\d+)");
            game.Run($"click {plate.Groups[1].Value} {int.Parse(plate.Groups[2].Value) - 80}");
            var link = game.Until("button TalkLink \"[^\"]*Constantinople[^\"]*\" @(\\d+),(\\d+)");
            game.Run($"click {link.Groups[1].Value} {link.Groups[2].Value}");
            game.Until("Đã vào Constantinople");

            // There the silk sells for more than it cost.
            var sold = Regex.Match(game.Run("key J", "click JobTab_1", "click BtnSellAllSpec", "screen"), "Bán \\d+ hàng ở Constantinople thu ([\\d,]+) Vàng");
            Assert.True(sold.Success, "nothing sold");
            Assert.True(long.Parse(sold.Groups[1].Value.Replace(",", "")) > 15200, sold.Value);
        }
    }
}
