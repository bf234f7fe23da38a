using Xunit;

namespace Rensaren.Tests
{
    /// <summary>W15: the social windows, from the start with typed input.</summary>
    public class FeatureSocialTests
    {
        [Fact]
        public void W15_PartyGuildAcademyRankingCommunityMailboxFortressTradeAndCollection()
        {
            string dataDir = GameSession.NewProfile(GameSession.Character("Hero", ",\"level\":30,\"gold\":400000,\"inventory\":[{\"itemId\":101}]"),
                GameSession.Character("Alt", ",\"level\":10,\"gold\":5000000"));
            using (var game = GameSession.Enter(dataDir, "Hero"))
            {
                Assert.Contains("Đã gia nhập Tổ đội [Train Lăng Tần Thủy Hoàng", game.Run("key E", "click Row_0", "click BtnJoin", "screen"));
                string full = game.Run("key Escape", "key P", "click BtnPtInvite", "click BtnPtInvite", "click BtnPtInvite", "click BtnPtInvite", "click BtnPtInvite", "screen");
                Assert.Contains("[SeraCleric] đã gia nhập Tổ đội (8/8)!", full);
                Assert.Contains("Tổ đội này đã đủ 8/8 thành viên!", full);
                Assert.Contains("Bạn chưa tham gia Tổ đội nào.", game.Run("click BtnPtLeave", "screen"));
                // Gathering a party of another city brings its members beside the player.
                Assert.Contains("button PtMem_0 \"★ ThiênSát_EU  Lv.80 Chiến Binh\"", game.Run("key Escape", "key E", "click Row_2", "click BtnJoin",
                    "key Escape", "key P", "click BtnPtGather", "screen"));

                Assert.Contains("Cần 500,000 Vàng để lập Bang hội!", game.Run("key Escape", "key U", "click BtnCreateGuild", "screen"));
                Assert.Contains("TânThủ_TrườngAn  (Cấp 32)", game.Run("key Escape", "key L", "screen"));
                Assert.Contains("Hạng hiện tại của bạn:", game.Run("key Escape", "click TopBarV2_Menu", "click Row_fn_ranking", "screen"));
                Assert.Contains("Đã thêm [BanHien] vào Bạn bè!", game.Run("key Escape", "click TopBarV2_Menu", "click Row_fn_commu", "click CommuInp", "type BanHien", "click BtnAddCommu", "screen"));
                Assert.Contains("Hành Trang Tân Thủ (Bậc 1)", game.Run("click CTab2", "click ActBtn", "screen"));

                Assert.Contains("Bức thư đã gửi đến Alt.", game.Run("key Escape", "key Escape", "click BtnHudMailbox", "click BtnMailSend",
                    "click MailToInp", "type Alt", "click MailTitleInp", "type Hen gap", "click MailBodyInp", "type O Truong An", "click BtnDoSend", "screen"));
                Assert.Contains("Không tìm thấy người chơi", game.Run("click BtnMailSend", "click MailToInp", "type Nobody", "click MailTitleInp", "type Hi", "click BtnDoSend", "screen"));

                Assert.Contains("button FortRow_0 \"Pháo Đài Đông Môn Hủy đăng ký\"", game.Run("key Escape", "click TopBarV2_Menu", "click Row_fn_fortress", "click BtnApply", "screen"));
                // The trade window locks the offer; with no partner, agreeing is refused.
                Assert.Contains("Chưa có người chơi đối tác trực tuyến", game.Run("key Escape", "click TopBarV2_Menu", "click Row_fn_trade",
                    "click BtnExConfirm", "click BtnExConfirm", "screen"));

                Assert.Contains("Successfully purchased Quyển Hồi Thành.", game.Run("key Escape", "key F", "click SNSlot_3", "click BtnBuy", "screen"));

                // The stall opens with the sword on its counter; then the character cannot walk.
                Assert.Contains("Đã mở Gian hàng: [Gian hàng của Hero]!", game.Run("key Escape", "click Input", "type /stall", "click BtnSend",
                    "click BagSlot_0", "click BagSlot_0", "click BtnItemToStall", "click BtnRegStall", "click BtnTradingState", "screen"));
                Assert.Contains("Không thể di chuyển khi đang mở Gian hàng!", game.Run("key I", "click 1300 600", "key W", "screen"));
            }
            using (var alt = GameSession.Enter(dataDir, "Alt"))
            {
                Assert.Contains("Hen gap", alt.Run("click BtnHudMailbox", "screen"));
                // Gold gives no right to a fortress's tax: only its holding guild collects it.
                Assert.Contains("Bạn không đủ điều kiện thu thuế", alt.Run("key Escape", "click TopBarV2_Menu", "click Row_fn_fortress",
                    "click FTab2", "click BtnCollectTax", "screen"));
            }
        }

        [Fact]
        public void W15_StallNetworkBuyKeepsWholeCountAndOwnListing()
        {
            // The bag is full: Quyển Hồi Thành x95, Bình Sinh Lực (Nhỏ) x10 and 30 swords.
            string bag = "{\"itemId\":203,\"count\":95},{\"itemId\":201,\"count\":10}" + string.Concat(System.Linq.Enumerable.Repeat(",{\"itemId\":101}", 30));
            using (var game = GameSession.EnterWorld(",\"level\":30,\"gold\":400000,\"inventory\":[" + bag + "]"))
            {
                // Ten more scrolls do not fit beside the stack of 95, so the buy is refused before paying.
                string buy = game.Run("key F", "click SNSlot_3", "click BtnBuy", "screen");
                Assert.Contains("Your inventory is full!", buy);
                Assert.DoesNotContain("Successfully purchased", buy);
                Assert.Contains("text \"400,000\"", buy);

                // Buying a market lot of the same item and price as the player's own open listing keeps that listing.
                string own = game.Run("key Escape", "click Input", "type /stall", "click BtnSend", "click BagSlot_1", "click BagSlot_1", "click BtnItemToStall",
                    "click PriceInp", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type 3680", "click BtnRegStall", "click BtnTradingState",
                    "key F", "click SNSlot_2", "click BtnBuy", "screen");
                Assert.Contains("Successfully purchased Bình Sinh Lực (Nhỏ).", own);
                Assert.Contains("Bình Sinh Lực (Nhỏ) [Của bạn] 1 3,680", own);

                // Selling the own listing of all 95 scrolls takes them out of the bag, and the flask listing behind
                // them still holds its flasks; selling it takes its ten of the 60 flasks.
                string sold = game.Run("key Escape", "click BtnTradingState", "click BagSlot_0", "click BagSlot_0", "click BtnItemToStall", "click BtnRegStall",
                    "click BtnTradingState", "key F", "click SNSlot_1", "click BtnBuy", "screen");
                Assert.Contains("BagSlot_0 \"60\"", sold);
                Assert.Contains("Bình Sinh Lực (Nhỏ) [Của bạn] 1 3,680", sold);
                Assert.Contains("BagSlot_0 \"50\"", game.Run("click SNSlot_0", "click BtnBuy", "screen"));
            }
        }

        [Fact]
        public void W15_StallNetworkBuyDeliversEveryUnitOfANonStackingLot()
        {
            // 27 swords leave five free slots: the lot of five elixirs fills them, and nothing more fits.
            using (var game = GameSession.EnterWorld(",\"level\":30,\"gold\":1000000,\"inventory\":[" + string.Join(",", System.Linq.Enumerable.Repeat("{\"itemId\":101}", 27)) + "]"))
            {
                Assert.Contains("Successfully purchased Luyện Kim Dược Vũ Khí (B).", game.Run("key F", "click SNSlot_0", "click BtnBuy", "screen"));
                string more = game.Run("click SNSlot_10", "click BtnBuy", "screen");
                Assert.Contains("Your inventory is full!", more);
                Assert.DoesNotContain("Successfully purchased Bùa Tân Thủ 1.", more);
            }
        }

        [Fact]
        public void W15_ATalismanHuntWithAFullBagTakesNoGold()
        {
            // 32 swords fill the bag, so a found talisman has no room.
            string bag = string.Join(",", System.Linq.Enumerable.Repeat("{\"itemId\":101}", 32));
            using var game = GameSession.EnterWorld(",\"gold\":60000,\"inventory\":[" + bag + "]");
            string hunt = game.Run("click TopBarV2_Menu", "click Row_fn_commu", "click CTab2", "click ActBtn", "click BtnHuntTal", "screen");
            Assert.Contains("Hành trang đã đầy (32/32)!", hunt);
            Assert.DoesNotContain("Tìm thấy Bùa", hunt);
            Assert.Contains("text \"60,000\"", game.Run("key Escape", "key Escape", "key I", "screen"));
        }
    }
}
