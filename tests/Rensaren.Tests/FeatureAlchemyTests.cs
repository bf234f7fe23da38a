using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>W28: reinforcing with an elixir, socketing, crafting and the item mall's silk refusal.</summary>
    public class FeatureAlchemyTests
    {
        [Fact]
        public void W28_ReinforceSocketCraftAndMallRefusal()
        {
            // A second sword stands in for the first should a failure at +4 or more destroy it.
            string bag = "{\"itemId\":101},{\"itemId\":111},{\"itemId\":301,\"count\":30},{\"itemId\":302,\"count\":1},{\"itemId\":303,\"count\":1}";
            using var game = GameSession.EnterWorld(",\"level\":30,\"gold\":1000,\"inventory\":[" + bag + "]");

            // Each strengthening spends an elixir and rolls; it is repeated until both outcomes were seen.
            game.Run("key Y", "click AlchIconTab_3");
            bool success = false, failure = false;
            for (int i = 0; i < 25 && !(success && failure); i++)
            {
                string result = game.Run("click BtnAlchFuse", "screen");
                // From +4 on, a strengthening without protection is confirmed first.
                if (result.Contains("Cảnh báo Cường hóa (+4 trở lên)")) game.Run("click BtnConfOk");
                result = game.Run("wait 1.5", "screen");
                success |= result.Contains("CƯỜNG HÓA THÀNH CÔNG! Kiếm Sắt Tân Binh đã lên");
                failure |= Regex.IsMatch(result, @"Cường hóa thất bại! Kiếm Sắt Tân Binh từ \(\+\d+\) trở về \(\+0\)|CƯỜNG HÓA THẤT BẠI! Kiếm Sắt Tân Binh .* PHÁ HỦY");
            }
            Assert.True(success && failure, "strengthening gave success " + success + ", failure " + failure);

            // With the first sword destroyed, the socket window asks for the equipment: the second sword is put in.
            if (game.Run("click AlchLeftBtn_1", "screen").Contains("button ActBtn \"Đặt vào\"")) game.Run("click ActBtn");
            Assert.Matches("TẠO LỖ THÀNH CÔNG! .+ đã mở Lỗ Khảm số 1/3!", game.Run("click BtnSockMake", "wait 1.5", "screen"));
            Assert.Matches(@"KHẢM ĐÁ THÀNH CÔNG! \[.+\] đạt Cấp \[\d\].* tại Lỗ 1!", game.Run("click BtnSockInsert", "click BtnConfOk", "wait 1.5", "screen"));

            Assert.Contains("Chế tạo thành công: Bình Sinh Lực (Nhỏ) ×5 x5 (-80 Vàng)!",
                game.Run("click AlchLeftBtn_0", "click AlchIconTab_2", "click BtnAlchToggleRecipe", "click AlchRCat_3", "click BtnCraftOne", "screen"));

            string mall = game.Run("key Escape", "key F10", "click MCat_support", "click BtnBuy", "screen");
            Assert.Contains("Không đủ Silk! (Hiện có: 0 Silk)", mall);
            Assert.Matches(@"button BtnConfirmOk ""Xác nhận mua"" @\d+,\d+ \(disabled\)", mall);
            string bagBefore = Regex.Match(mall, @"Ô Hành trang:  \d+ / \d+").Value;
            Assert.NotEmpty(bagBefore);
            Assert.Contains(bagBefore, game.Run("click BtnConfirmOk", "screen"));
        }

        [Fact]
        public void W28_ACraftWithAFullBagTakesNoGold()
        {
            // 32 swords fill the bag, so the crafted potions have no room.
            string bag = string.Join(",", System.Linq.Enumerable.Repeat("{\"itemId\":101}", 32));
            using var game = GameSession.EnterWorld(",\"gold\":1000,\"inventory\":[" + bag + "]");
            string craft = game.Run("key Y", "click AlchIconTab_2", "click BtnAlchToggleRecipe", "click AlchRCat_3", "click BtnCraftOne", "screen");
            Assert.Contains("Hành trang đã đầy (32/32), không thể chế tạo!", craft);
            Assert.DoesNotContain("Chế tạo thành công", craft);
            Assert.Contains("text \"1,000\"", game.Run("key Escape", "key Escape", "key I", "screen"));
        }
    }
}
