using Xunit;

namespace Rensaren.Tests
{
    /// <summary>W17: the pet windows (attack, grab through the companion bar, mount, transport).</summary>
    public class FeaturePetTests
    {
        private const string Pets = "{\"itemId\":401},{\"itemId\":402},{\"itemId\":403},{\"itemId\":404}";

        [Fact]
        public void W17_PetWindowsSummonAndDismissEachPet()
        {
            using (var none = GameSession.EnterWorld(",\"level\":10"))
                Assert.Contains("Chưa sở hữu Thú chiến đấu", none.Run("key T", "screen"));

            using var game = GameSession.EnterWorld(",\"level\":30,\"inventory\":[" + Pets + "]");
            Assert.Contains("0 / 4,634 (Chưa triệu hồi)", game.Run("key T", "screen"));
            Assert.Contains("Đã triệu hồi Thú chiến đấu Sói Chiến", game.Run("click BtnAtkSummon", "wait 0.5", "screen"));
            Assert.Contains("button BtnAtkSummon \"Triệu hồi\"", game.Run("click BtnAtkSummon", "wait 0.5", "key Escape", "key T", "screen"));

            // The grab pet is used from the bag; its companion-bar portrait opens its window and the
            // bar's toggle switches its pickup.
            string grab = game.Run("key Escape", "key I", "click BagSlot_1", "click BagSlot_1", "click BtnItemUse", "key I", "click CosHudSlot_0", "screen");
            Assert.Contains("Trạng thái: Đang triệu hồi  •  Tự nhặt: Đang Bật", grab);
            Assert.Contains("Tự nhặt: Đang Tắt", game.Run("click CosHudTog_0", "screen"));
            Assert.Contains("Trạng thái: Trong hành trang", game.Run("click GrabCmdSum", "screen"));

            // Mount and transport are called with a cast, then shown in their windows.
            string mount = game.Run("key Escape", "key I", "click BagSlot_2", "click BagSlot_2", "click BtnItemUse", "wait 3.5", "key I", "key T", "screen");
            Assert.Contains("Đã triệu hồi & cưỡi Ngựa Ô", mount);
            Assert.Contains("button BtnRideToggle \"Cưỡi thú ngay\"", game.Run("click BtnRideToggle", "screen"));
            string transport = game.Run("key Escape", "key I", "click BagSlot_3", "click BagSlot_3", "click BtnItemUse", "wait 5.5", "key I", "key T", "screen");
            Assert.Contains("button BtnTrSummon \"Thu hồi Thú thồ\"", transport);
            Assert.Contains("button CosHudTog_0 \"Dừng\"", game.Run("click CosHudTog_0", "screen"));
        }
    }
}
