/*
 * Drives the front-door flow from a fresh start: intro, login, server choice, language, the
 * website and exit buttons, character select, deletion and restoring, race select, creation and
 * the name checks. Each test opens a game session, mostly on a directory from NewProfile or
 * NewDataDir, and asserts on the text dump from "screen". Several tests open a second session on
 * the same directory to check what the first one saved. ToCharSelect is the common path from the
 * intro to character select, and CaptureLog temporarily redirects standard error so a test can
 * read what the game logged.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>The front-door jobs F1–F9, driven from the start with typed commands.</summary>
    public class FrontDoorTests
    {
        private const string Login = "click BtnConnect";

        /// <summary>Skips the intro and logs in (local mode) with the given ID, then waits out the fly-in.</summary>
        private static string ToCharSelect(GameSession game, string id = "hero") =>
            game.Run("key Space", "click EditID", "type " + id, "click EditPW", "type secret", Login, "wait 2.5", "screen");

        /// <summary>Runs body with the game's log (standard error) captured; body may read the log so far.</summary>
        private static string CaptureLog(Action<Func<string>> body)
        {
            // The current error writer is kept so the finally block can put it back even when body
            // throws.
            var previous = Console.Error;
            var captured = new StringWriter();
            // The synchronized wrapper serializes writes. The reader locks that same wrapper, so a
            // snapshot is never taken in the middle of a write.
            var sync = TextWriter.Synchronized(captured);
            Func<string> log = () => { lock (sync) return captured.ToString(); };
            Console.SetError(sync);
            // The log is read once more after body returns, so it includes whatever body's last
            // commands logged.
            try { body(log); return log(); }
            finally { Console.SetError(previous); }
        }

        [Fact]
        public void F1_IntroPlaysAndSpaceSkipsToLogin()
        {
            using var game = new GameSession();
            // After 2 seconds the intro is still playing, so its skip hint shows and the connect
            // button does not yet exist.
            string intro = game.Run("wait 2", "screen");
            Assert.Contains("Nhấn chuột hoặc phím Space / Enter để bỏ qua đoạn mở đầu", intro);
            Assert.DoesNotContain("BtnConnect", intro);

            Assert.Contains("button BtnConnect \"Kết nối\"", game.Run("key Space", "screen"));
        }

        [Fact]
        public void F2_LoginRefusesEmptyFieldsEntersLocallyAndRemembersTheId()
        {
            // The directory starts with no profile, so the ID field is empty until this session
            // saves one.
            var dataDir = GameSession.NewDataDir();
            using (var game = new GameSession(dataDir))
            {
                Assert.Contains("Vui lòng nhập Tên tài khoản.", game.Run("key Space", Login, "screen"));
                // BtnMsgOk closes each refusal message before the next field is filled.
                Assert.Contains("Vui lòng nhập Mật khẩu.", game.Run("click BtnMsgOk", "click EditID", "type hero", Login, "screen"));
                string charSelect = game.Run("click BtnMsgOk", "click EditPW", "type secret", Login, "wait 2.5", "screen");
                Assert.Contains("button BtnCreate \"Tạo mới\"", charSelect);
                Assert.DoesNotContain("BtnConnect", charSelect);
            }
            using (var again = new GameSession(dataDir))
                Assert.Contains("input EditID \"hero\"", again.Run("key Space", "screen"));
        }

        [Fact]
        public void F2_AProfileThatCannotBeReadIsKeptWhenTheLoginSaves()
        {
            var dataDir = NewProfile(Character("Hero"));
            // The profile file is in a fixed-name folder beside the data directory, inside the
            // same parent folder.
            string file = Path.Combine(Path.GetDirectoryName(dataDir), "RENSAREN Mobile 3D Preview", "rensaren_profiles.json");
            // Cutting the last 10 characters leaves text that no longer parses as a profile.
            string cut = File.ReadAllText(file)[..^10];
            File.WriteAllText(file, cut);
            using (var game = new GameSession(dataDir))
                ToCharSelect(game);
            // Exactly one ".bak" file may exist in that folder, and it must hold the cut text byte
            // for byte. So the unreadable file was kept rather than overwritten.
            Assert.Equal(cut, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), "*.bak"))));
        }

        [Fact]
        public void F3_ChosenServerIsSavedAndFiltersCharacters()
        {
            // Only the second character is given a server, and the list below must offer both
            // servers.
            var dataDir = NewProfile(Character("Tay"), Character("Dong", server: "Bạch Hổ"));
            using var game = new GameSession(dataDir);
            string list = game.Run("key Space", "click BtnServer", "screen");
            Assert.Contains("button Srv_Thiên Bình", list);
            Assert.Contains("button Srv_Bạch Hổ", list);

            Assert.Contains("text \"Bạch Hổ\"", game.Run("click Srv_Bạch Hổ", "click BtnSrvSelect", "screen"));
            // After choosing the second server, login lists only that server's character.
            string charSelect = game.Run(Login, "wait 2.5", "screen");
            Assert.Contains("text \"Dong\"", charSelect);
            Assert.DoesNotContain("\"Tay\"", charSelect);
        }

        [Fact]
        public void F4_LanguageChoiceIsAppliedAndKept()
        {
            var dataDir = NewProfile(Character("Hero"));
            using (var game = new GameSession(dataDir))
            {
                string popup = game.Run("key Space", "click BtnPk2Language", "screen");
                // The popup must list all six language rows.
                foreach (var code in new[] { "KR", "CN", "TW", "JP", "EN", "VI" })
                    Assert.Contains("button LangRow_" + code, popup);
                string after = game.Run("click LangRow_EN", "screen");
                Assert.Contains("button BtnPk2Language \"EN • English ▾\"", after);
                Assert.Contains("button BtnConnect \"Connect\"", after);
                Assert.DoesNotContain("LangRow_", after);
                // Switching back restores the Vietnamese labels. Picking English again afterwards
                // makes English the choice that gets saved.
                Assert.Contains("button BtnConnect \"Kết nối\"", game.Run("click BtnPk2Language", "click LangRow_VI", "screen"));
                game.Run("click BtnPk2Language", "click LangRow_EN");
            }
            // The next start is still in English: the world's names come from the English pack.
            using (var again = Enter(dataDir, "Hero"))
                Assert.Contains("text \"[Hệ thống] Đã vào Chang'an (Cấp 7).\"", again.Run("screen"));
        }

        [Fact]
        public void F5_WebsiteOpensAndExitQuitsAfterConfirming()
        {
            using var game = new GameSession();
            game.Run("key Space");
            // Body ignores the log reader. Only the log after the website click is checked.
            string log = CaptureLog(_ => game.Run("click BtnOfficialWebsite"));
            Assert.Contains("Application.OpenURL: https://www.game-portal.example/", log);

            Assert.Contains("Bạn có muốn thoát Con Đường Tơ Lụa không?", game.Run("click BtnExit", "screen"));
            // Answering No keeps the application running, and only Yes on a second exit prompt
            // quits.
            Assert.DoesNotContain("Application quit.", game.Run("click BtnMsgNo"));
            Assert.Contains("Application quit.", game.Run("click BtnExit", "click BtnMsgYes"));
        }

        [Fact]
        public void F6_CharacterSelectShowsFourCharactersAndTheClickedOnesInfo()
        {
            // Five characters are stored, but the count below requires exactly four names on the
            // stage.
            var dataDir = NewProfile(Character("An"), Character("Binh"), Character("Chi"), Character("Dung"), Character("Em"));
            using var game = new GameSession(dataDir);
            string stage = game.Run("key Space", Login, "wait 2.5", "screen");
            Assert.Equal(4, Regex.Matches(stage, "text \"(An|Binh|Chi|Dung|Em)\"").Count);

            // The clicked character's info panel must show these values together with the start
            // button.
            string info = game.ClickCharacter("Binh");
            Assert.Contains("text \"25.00%\"", info);
            Assert.Contains("text \"42\"", info);
            Assert.Contains("text \"7\"", info);
            Assert.Contains("button BtnStart \"Vào game\"", info);
        }

        [Fact]
        public void F7_DeleteIsRefusedForGuildMembersAndCanBeRestored()
        {
            // The guild field alone makes deletion be refused for this character.
            var dataDir = NewProfile(Character("Hoi", more: ",\"guildName\":\"Long Môn\""), Character("Le"));
            using var game = new GameSession(dataDir);
            game.Run("key Space", Login, "wait 2.5");
            game.ClickCharacter("Hoi");
            Assert.Contains("hãy giải tán hội trước khi xóa nhân vật", game.Run("click BtnDelete", "screen"));

            // Going back and waiting out the fly-in again resets the stage before the second
            // character is picked.
            game.Run("click BtnMsgOk", "click BtnBack", "wait 2.5");
            game.ClickCharacter("Le");
            // An accepted deletion leaves the character pending with a countdown. Restore replaces
            // the start button.
            string pending = game.Run("click BtnDelete", "click BtnWAccept", "wait 1", "screen");
            Assert.Contains("trong 6 ngày 23 giờ", pending);
            Assert.Contains("button BtnRestore", pending);
            Assert.DoesNotContain("BtnStart", pending);

            // The close-up frames the kneeling pose, which a model-less character lacks, so its name
            // plate is above the screen; the wide view shows it, with the kneeling body lower under it.
            var plate = Regex.Match(game.Run("click BtnBack", "wait 2.5", "screen"), "text \"Le \\[Đang xóa]\" @(\\d+),(\\d+)");
            Assert.True(plate.Success, "no pending name plate");
            // Clicks at the plate's x and 200 pixels off its y to select the pending character. A
            // plate at 800,900 gives "click 800 700".
            game.Run($"click {plate.Groups[1].Value} {int.Parse(plate.Groups[2].Value) - 200}", "wait 1.2");
            string restored = game.Run("click BtnRestore", "click BtnWAccept", "wait 1", "screen");
            Assert.Contains("text \"Le\"", restored);
            Assert.Contains("button BtnDelete", restored);
        }

        [Fact]
        public void F8_RaceSelectIsClosedAtFourCharactersAndLeadsToCreation()
        {
            var fullDir = NewProfile(Character("An"), Character("Binh"), Character("Chi"), Character("Dung"));
            using (var full = new GameSession(fullDir))
                Assert.Matches("button BtnCreate \"Tạo mới\" @\\d+,\\d+ \\(disabled\\)", full.Run("key Space", Login, "wait 2.5", "screen"));

            using var game = new GameSession();
            ToCharSelect(game);
            // The 5.5-second wait lets the race-select scene appear before its cards are checked.
            string races = game.Run("click BtnCreate", "wait 5.5", "screen");
            Assert.Contains("button EuropeCard", races);
            Assert.Contains("button ChinaCard", races);
            string create = game.Run("click EuropeCard", "wait 1.5", "screen");
            Assert.Contains("button BtnConfirm \"Xác nhận\"", create);
            // The creation screen shows item text with the "ITEM_EU_" prefix, which ties it to the
            // chosen card.
            Assert.Contains("text \"ITEM_EU_", create);
        }

        [Fact]
        public void F9_CreatedCharacterFollowsTheNameRulesAndAppearsInCharacterSelect()
        {
            var dataDir = GameSession.NewDataDir();
            using (var game = new GameSession(dataDir))
            {
                ToCharSelect(game);
                // The race is picked by a click on the China idol's place on the stage, as by its card.
                game.Run("click BtnCreate", "wait 5.5", "click 1040 809", "wait 1.5");
                // A one-letter name is refused by the length rule.
                Assert.Contains("Tên nhân vật phải dài từ 2 đến 12 ký tự.", game.Run("click EditName", "type a", "click BtnConfirm", "screen"));

                // The field still holds the earlier "a", so typing "n_7" gives "an_7", which the
                // confirm prompt then shows.
                string asked = game.Run("click BtnMsgOk", "click EditName", "type n_7", "click BtnFemale", "click SliHeight/Next",
                    "click SliWeapon/Next", "click BtnConfirm", "screen");
                Assert.Contains("text \"an_7\"", asked);
                // BtnWCreate accepts the prompt and returns to character select with the new
                // character.
                string charSelect = game.Run("click BtnWCreate", "wait 0.5", "screen");
                Assert.Contains("text \"an_7\"", charSelect);
                Assert.Contains("button BtnCreate", charSelect);
            }
            // The profile keeps the new character with its fields for the next start.
            using (var again = new GameSession(dataDir))
            {
                ToCharSelect(again);
                string info = again.ClickCharacter("an_7");
                Assert.Contains("button BtnStart \"Vào game\"", info);
                // With the new character clicked, its name appears in two places on the screen.
                Assert.Equal(2, Regex.Matches(info, "text \"an_7\"").Count);
            }
        }

        [Fact]
        public void NameCheckRefusesATakenNameOnAnyServerAndOtherCharacters()
        {
            // The name is taken on a server other than the default one used for creation.
            var dataDir = NewProfile(Character("Taken", server: "Bạch Hổ"));
            using var game = new GameSession(dataDir);
            game.Run("key Space", Login, "wait 2.5", "click BtnCreate", "wait 5.5", "click ChinaCard", "wait 1.5");
            // Typing it in lower case is still refused, so the check ignores letter case as well
            // as the server.
            Assert.Contains("Tên nhân vật này đã được sử dụng.", game.Run("click EditName", "type taken", "click BtnOverlap", "screen"));
            // "!" breaks the allowed-character rule rather than the length or taken-name rules.
            Assert.Contains("Tên chỉ được chứa chữ cái, chữ số và dấu '_'.", game.Run("click BtnMsgOk", "click EditName", "type !", "click BtnOverlap", "screen"));
        }
    }
}
