/*
 * Runs the online jobs end to end against a game server started in this process. Each test builds
 * its own OnlineServer, points clients at it through NewGame or EnterWorld, plays typed input and
 * checks the screen text. WsPlayer acts as a second player over /ws, so a test can send and await
 * raw protocol messages. Server state such as Silk balances and rates is changed directly through
 * server.State between client steps, so when those changes land relative to the client's sync
 * matters.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>The online jobs O1–O4 and F11 against the stand-in game server, driven from the start.</summary>
    public class OnlineTests
    {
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
            again.Until("Sai mật khẩu\\.");
            // EditPW still holds "pw", so typing "1" makes "pw1", the first login's password;
            // because the data folder is new, HeroA can only appear if the server kept it.
            again.Run("click BtnMsgOk", "click EditPW", "type 1", "click BtnConnect");
            again.Until("text \"HeroA\"");
        }

        [Fact]
        public void O1_AServerAddressEndingInItsRensarenPathLogsIn()
        {
            using var server = new OnlineServer();
            // The suffix goes only into gameServerApiUrl; patchBaseUrl stays the bare server URL.
            // Reaching BtnCreate inside Login is the whole check.
            using var game = server.NewGame("/rensaren");
            OnlineServer.Login(game, "an", "pw");
        }

        [Fact]
        public void O2_PlayersInOneCitySeeEachOtherAppearMoveAndChangeWeapon()
        {
            using var server = new OnlineServer();
            using var game = server.EnterWorld("an", "HeroA");
            using var other = new WsPlayer(server, "binh");
            other.Send("{\"type\":\"enter\",\"characterName\":\"HeroB\",\"cityId\":1,\"x\":10,\"y\":0,\"z\":10,\"level\":4,\"race\":0,\"weaponId\":101}");
            // HeroA is the only other player in the city, so it is the first entry of the
            // snapshot; its x is used later to tell its moves apart.
            JsonNode heroA = other.Next(m => (string)m["type"] == "snapshot")["players"][0];
            Assert.Equal("HeroA", (string)heroA["characterName"]);
            Assert.NotEqual(0, (int)heroA["weaponId"]);

            const string plate = "text \"\\[Lv\\.4\\] HeroB\" @";
            string seen = game.Until(plate + "(\\d+,\\d+)").Groups[1].Value;
            other.Send("{\"type\":\"move\",\"cityId\":1,\"x\":60,\"y\":0,\"z\":10,\"yaw\":90,\"anim\":\"run\",\"level\":4,\"hp\":100,\"maxHp\":100}");
            // The lookahead waits until the plate stands somewhere other than the captured "x,y".
            // The \b keeps a new position such as "12,345" from being rejected just because it
            // starts with "12,34".
            game.Until(plate + $"(?!{seen}\\b)");

            game.Run("click 1500 600", "wait 2");
            // The ground click makes HeroA walk, so a move message with an x different from the
            // snapshot's shows the walk reached the other player.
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
            binh.Until("HeroA: xin chao");

            // A "$Name text" line is a whisper. Nobody is not in the world, so "bi mat" must never
            // reach binh, while the whisper to HeroB must.
            an.Run("click Input", "type $Nobody bi mat", "click BtnSend", "click Input", "type $HeroB chi rieng ban", "click BtnSend");
            binh.Until("\\[Thì thầm ← HeroA\\]: chi rieng ban");
            Assert.DoesNotContain("bi mat", binh.Run("screen"));
        }

        [Fact]
        public void O4_ItemMallPurchaseIsRefusedByTheServerWhenItsBalanceIs0()
        {
            using var server = new OnlineServer();
            using var game = server.NewGame();
            OnlineServer.Login(game, "an", "pw");
            // Only the test sets a balance: the client hears of 1000 Silk when it syncs and enters,
            // as the purchase dialog shows once heard; then the server's balance is 0 again, so
            // the purchase reaches the server.
            server.State.SetSilkBalance("an", 1000);
            OnlineServer.Create(game, "HeroA");
            OnlineServer.Start(game, "HeroA");
            string ask = game.Run("key F10", "wait 0.5", "click MCat_all", "click GAll", "click BtnBuy", "screen");
            // The dialog is reopened up to 300 times, 0.1 s apart, until the balance heard from
            // the server shows.
            for (int i = 0; i < 300 && !ask.Contains("(Hiện có: 1,000)"); i++)
                ask = game.Run("click BtnConfirmCancel", "wait 0.1", "click BtnBuy", "screen");
            Assert.Contains("(Hiện có: 1,000)", ask);
            // The client still believes it holds 1,000, so only the server can refuse the
            // purchase.
            server.State.SetSilkBalance("an", 0);

            game.Run("click BtnConfirmOk");
            game.Until("Số dư Silk không đủ \\(0 Silk\\)\\.");
            Assert.Contains("Ô Hành trang:  3 / 96", game.Run("screen"));
            // A negative spend with the player's own token is refused, and the next login still finds 0.
            const string login = "{\"username\":\"an\",\"password\":\"pw\"}";
            // A fresh token is fetched for the spend; the login after it must still report 0,
            // which shows the negative amount added nothing.
            Assert.False((bool)server.Post("/api/silk/spend", "{\"amount\":-1000}", (string)server.Post("/api/auth/login", login)["token"])["ok"]);
            Assert.Equal(0, (int)server.Post("/api/auth/login", login)["silkBalance"]);
        }

        [Fact]
        public void F11_RatesReadAtStartFromThePatchBaseUrlScaleTheExpOfAKillAndNewRatesArePushed()
        {
            using var server = new OnlineServer();
            // The rate is set before the client starts so that it is read then: a level 1 wolf's
            // 20 EXP times 3 gives the 60 checked below.
            server.State.Rates.ExpRate = 3f;
            using var game = server.EnterWorld("an", "HeroA");
            // Out of town to the field of the wild wolves (level 1, 20 EXP each), then attack.
            for (int i = 0; i < 12; i++)
                game.Run("click 150 380", "wait 4");
            string screen = "";
            // Attacks up to 8 times, 2 s apart, stopping at the first EXP message.
            for (int i = 0; i < 8 && !screen.Contains("kinh nghiệm"); i++)
                screen = game.Run("click BtnMainAttack", "wait 2", "screen");
            Assert.Contains("Bạn nhận được 60 điểm kinh nghiệm", screen);
            // New rates on the server reach the playing client as rates_update.
            server.State.SetRates(new RENSAREN.GameServer.ServerRates { ExpRate = 2f });
            game.Until("Tỉ lệ mới: EXP 2\\.0x");
        }
    }
}
