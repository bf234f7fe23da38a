using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>The online jobs O1–O4 and F11 against the stand-in game server, driven from the start.</summary>
    public class OnlineTests
    {
        private static string Plate(string screen, string label) => Regex.Match(screen, $"text \"{Regex.Escape(label)}\" @\\d+,\\d+").Value;

        [Fact]
        public void O1_FirstLoginCreatesTheAccountAnotherPasswordIsRefusedAndTheCreatedCharacterComesBack()
        {
            using var server = new OnlineServer();
            using (var game = server.NewGame())
            {
                OnlineServer.Login(game, "an", "pw1");
                OnlineServer.Create(game, "HeroA");
            }

            // A restart on a fresh data folder: the character can only come from the server.
            using var again = server.NewGame();
            again.Run("key Space", "click EditID", "type an", "click EditPW", "type pw", "click BtnConnect");
            Assert.Contains("Sai mật khẩu.", OnlineServer.WaitFor(again, "Đăng nhập thất bại"));
            again.Run("click BtnMsgOk", "click EditPW", "type 1", "click BtnConnect");
            OnlineServer.WaitFor(again, "text \"HeroA\"");
        }

        [Fact]
        public void O2_PlayersInOneCitySeeEachOtherAppearMoveAndChangeWeapon()
        {
            using var server = new OnlineServer();
            using var game = server.EnterWorld("an", "HeroA");
            using var other = new WsPlayer(server, "binh");
            other.Send("{\"type\":\"enter\",\"characterName\":\"HeroB\",\"cityId\":1,\"x\":10,\"y\":0,\"z\":10,\"level\":4,\"race\":0,\"weaponId\":101}");
            JsonNode heroA = other.Next(m => (string)m["type"] == "snapshot")["players"][0];
            Assert.Equal("HeroA", (string)heroA["characterName"]);
            Assert.NotEqual(0, (int)heroA["weaponId"]);

            string seen = OnlineServer.WaitFor(game, "[Lv.4] HeroB");
            other.Send("{\"type\":\"move\",\"cityId\":1,\"x\":60,\"y\":0,\"z\":10,\"yaw\":90,\"anim\":\"run\",\"level\":4,\"hp\":100,\"maxHp\":100}");
            string moved = game.Run("wait 1", "screen");
            Assert.NotEqual(Plate(seen, "[Lv.4] HeroB"), Plate(moved, "[Lv.4] HeroB"));

            game.Run("click 1500 600", "wait 2");
            other.Next(m => (string)m["type"] == "move" && (float)m["x"] != (float)heroA["x"]);
            game.Run("click TopBarV2_Inv", "click EquipSlot_weapon", "click EquipSlot_weapon");
            Assert.Equal(0, (int)other.Next(m => (string)m["type"] == "equip")["player"]["weaponId"]);
        }

        [Fact]
        public void O3_AllChatReachesTheOtherClientAndAWhisperOnlyItsTarget()
        {
            using var server = new OnlineServer();
            using var an = server.EnterWorld("an", "HeroA");
            using var binh = server.EnterWorld("binh", "HeroB");
            an.Run("click Input", "type xin chao", "click BtnSend");
            OnlineServer.WaitFor(binh, "HeroA: xin chao");

            an.Run("click Input", "type $Nobody bi mat", "click BtnSend", "click Input", "type $HeroB chi rieng ban", "click BtnSend");
            Assert.DoesNotContain("bi mat", OnlineServer.WaitFor(binh, "[Thì thầm ← HeroA]: chi rieng ban"));
        }

        [Fact]
        public void O4_ItemMallPurchaseIsRefusedByTheServerWhenItsBalanceIs0()
        {
            using var server = new OnlineServer();
            using var game = server.NewGame();
            OnlineServer.Login(game, "an", "pw");
            // Only the test sets a balance: the client hears of 1000 Silk when it syncs and enters,
            // then the server's balance is 0 again, so the purchase reaches the server.
            server.State.SetSilkBalance("an", 1000);
            OnlineServer.Create(game, "HeroA");
            OnlineServer.Start(game, "HeroA");
            server.State.SetSilkBalance("an", 0);

            game.Run("key F10", "wait 0.5", "click MCat_all", "click GAll", "click BtnBuy", "click BtnConfirmOk");
            string refused = OnlineServer.WaitFor(game, "Số dư Silk không đủ (0 Silk).");
            Assert.Contains("Ô Hành trang:  3 / 96", refused);
        }

        [Fact]
        public void F11_RatesReadAtStartFromThePatchBaseUrlScaleTheExpOfAKill()
        {
            using var server = new OnlineServer();
            server.State.Rates.ExpRate = 3f;
            using var game = server.EnterWorld("an", "HeroA");
            // Out of town to the field of the wild wolves (level 1, 20 EXP each), then attack.
            for (int i = 0; i < 12; i++)
                game.Run("click 1550 520", "wait 4");
            string screen = "";
            for (int i = 0; i < 8 && !screen.Contains("kinh nghiệm"); i++)
                screen = game.Run("click BtnMainAttack", "wait 2", "screen");
            Assert.Contains("Bạn nhận được 60 điểm kinh nghiệm", screen);
        }
    }
}
