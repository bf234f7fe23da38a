/*
 * Plays the HUD in the world through GameSession. Each test seeds a profile by passing extra JSON
 * fields (inventory, quick slots, position, hp) to EnterWorld, types commands with Run, and checks
 * the text that "screen" prints. Screen lines read as button Name "label" or text "..." @x,y, and
 * the regular expressions match those lines. Until waits for a line that is still to come. Each
 * game is its own start of the player and closes at the end of its using.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>The HUD's jobs W10, W14, W16, W21, W22, W25 and its main menu, played in the world from the start.</summary>
    public class HudTests
    {
        [Fact]
        public void W10_QuickSlotsAreUsedClearedAssignedAndSwappedThePageCyclesAndF1SwapsTheWeapon()
        {
            // Twenty of item 201 start on quick slot 8, and item 106 sits on the first weapon
            // slot, which F1 uses below.
            using var game = EnterWorld(",\"inventory\":[{\"itemId\":201,\"count\":20},{\"itemId\":106}],\"quickSlotsLayoutVersion\":1204,"
                + "\"quickSlots\":[{\"slot\":8,\"kind\":\"item\",\"refId\":201}],\"weaponQuickSlots\":[106,0,0,0]");
            Assert.Contains("button MobSlot_8 \"20\"", game.Run("screen"));
            // A click uses one potion, so 20 becomes 19. The count may be followed by a space or
            // the closing quote, so a longer label still matches.
            Assert.Matches("button MobSlot_8 \"19[ \"]", game.Run("click MobSlot_8", "screen"));
            // After two game seconds, the Digit9 key uses the same slot again, so 19 becomes 18.
            Assert.Matches("button MobSlot_8 \"18[ \"]", game.Run("wait 2", "key Digit9", "screen"));
            // A right click empties the slot to "+". The potions stay in the bag, which is why the
            // drag below shows 18 again.
            Assert.Contains("button MobSlot_8 \"+\"", game.Run("rclick MobSlot_8", "screen"));
            // A potion dragged from the bag fills the slot again; a drag to the next slot swaps the two.
            Assert.Matches("button MobSlot_8 \"18[ \"]", game.Run("key I", "drag BagSlot_0 MobSlot_8", "key Escape", "screen"));
            // Slot 8 starts the swap full and slot 9 starts it empty, so the swap leaves "+" on 8
            // and the count on 9.
            string swapped = game.Run("drag MobSlot_8 MobSlot_9", "screen");
            Assert.Contains("button MobSlot_8 \"+\"", swapped);
            Assert.Matches("button MobSlot_9 \"18[ \"]", swapped);

            // The second page has its own slots, so slot 8 shows "+" there.
            string page2 = game.Run("click BtnPageCycle", "screen");
            Assert.Contains("button BtnPageCycle \"2\"", page2);
            Assert.Contains("button MobSlot_8 \"+\"", page2);

            Assert.Contains("[F1] Đã chuyển nhanh sang [Kiếm Lá Liễu]!", game.Run("click WeaponSlot_F1", "screen"));
        }

        [Fact]
        public void W13_TheBottomBarShowsTheWeatherAndItsChange()
        {
            using var game = EnterWorld();
            // Matches any one of the seven weather labels, so before and after can be compared by
            // value.
            const string badge = "text \"(☀ Nắng đẹp|🌙 Đêm quang|⛅ Nhiều mây|🌧 Mưa rào|⛈ Mưa bão|❄ Tuyết rơi|🌪 Bão cát)\"";
            var before = Regex.Match(game.Run("screen"), badge);
            Assert.True(before.Success, "no weather on the bottom bar");
            // The option window's weather button steps the weather to the next kind.
            var after = Regex.Match(game.Run("key Escape", "click BtnSysOption", "click OptMainTab_3", "click GSub_3", "click BtnOptCycleWeather", "screen"), badge);
            Assert.True(after.Success, "no weather after the change");
            Assert.NotEqual(before.Value, after.Value);
        }

        [Fact]
        public void W14_HelpCommandAnswersAndAPartyMessageWithoutAPartyIsRefusedThenIOpensTheBag()
        {
            using var game = EnterWorld();
            Assert.Contains("[Trợ giúp] Kênh: #Tổ đội", game.Run("key Enter", "type /help", "key Enter", "screen"));
            // The /help answer lists # as the party channel. With no party the line is refused and
            // is never echoed into the chat.
            string party = game.Run("key Enter", "type #xin chao", "key Enter", "screen");
            Assert.Contains("Bạn chưa tham gia Tổ đội nào!", party);
            Assert.DoesNotContain("xin chao", party);
            // Enter sent the line and left the box, so the next key is the game's.
            Assert.Contains("Hành trang & Trang bị (I)", game.Run("key I", "screen"));
        }

        [Fact]
        public void W16_PkModePickerSetsFreePvpAndPeace()
        {
            using var game = EnterWorld();
            string picker = game.Run("click BtnHudPkMode", "screen");
            Assert.Contains("button BtnHudPkMode \"PK Tắt PK Đối kháng Đồ sát\"", picker);

            string pvp = game.Run("click PkOpt_FreePvp", "screen");
            Assert.Contains("Đã bật chế độ Đối kháng", pvp);
            Assert.Contains("button BtnHudPkMode \"Đ.Kháng\"", pvp);

            Assert.Contains("button BtnHudPkMode \"PK\"", game.Run("click BtnHudPkMode", "click PkOpt_Peace", "screen"));
        }

        [Fact]
        public void W21_AttackingAWolfShowsDamageNumbers()
        {
            // Saved among the wolves east of Trường An; the attack button targets the nearest.
            using var game = EnterWorld(",\"hasWorldPos\":true,\"posX\":850,\"posY\":0,\"posZ\":300");
            game.Until("text \"Sói Hoang");
            game.Run("click BtnMainAttack");
            // The 10 seconds bound only the game time. Until still plays on until 20 real seconds
            // have passed or the number shows.
            game.Until("text \"(CHÍ MẠNG )?-\\d+\" @", 10f);
        }

        [Fact]
        public void W21_ADamageNumberStruckBehindTheCameraShowsOnceTheCameraTurnsToIt()
        {
            // East of the wolves with a bow, the camera zoomed in west of the player and looking
            // east: the wolf shot lies behind the camera until Home turns the camera behind the
            // player, towards the wolf, while the felling shot's number still floats.
            using var game = EnterWorld(",\"level\":20,\"strPoints\":60,\"weaponId\":104,\"hasWorldPos\":true,\"posX\":1050,\"posY\":0,\"posZ\":300,\"yawDeg\":270");
            // The scroll zooms the camera in before the attack.
            game.Run("scroll 960 700 3", "click BtnMainAttack");
            game.Until("Bạn nhận được \\d+ điểm kinh nghiệm", 10f);
            game.Run("key Home");
            // The half second of game time keeps the check close to the Home key, while the
            // felling shot's number is still floating.
            game.Until("text \"(CHÍ MẠNG )?-\\d+\" @", 0.5f);
        }

        [Fact]
        public void W22_AMinimapClickEastOfThePlayerWalksThere()
        {
            using var game = EnterWorld();
            // Group 1 is X, group 2 is Y, and groups 3 and 4 are where the coordinate line sits on
            // screen.
            var coords = Regex.Match(game.Run("screen"), "text \"X:(-?\\d+)  Y:(-?\\d+)\" @(\\d+),(\\d+)");
            Assert.True(coords.Success);
            // The minimap's round map sits under the coordinate line; its centre is the player.
            int x = int.Parse(coords.Groups[3].Value), y = int.Parse(coords.Groups[4].Value) - 125;
            string walking = game.Run($"click {x + 60} {y}", "wait 3", "screen");
            Assert.Contains("Đang tự chạy tới", walking);
            var moved = Regex.Match(walking, "text \"X:(-?\\d+)  Y:(-?\\d+)\"");
            // Walking east must raise X above its value before the click.
            Assert.True(int.Parse(moved.Groups[1].Value) > int.Parse(coords.Groups[1].Value));
        }

        [Fact]
        public void W25_TheDeathDialogRevivesHereOrInTown()
        {
            // A saved hp of 0 enters the world dead, with the death dialog open.
            using (var game = EnterWorld(",\"hp\":0"))
            {
                string dead = game.Run("screen");
                Assert.Contains("button BtnRebirthHere \"Hồi sinh tại vị trí hiện tại\"", dead);
                // Waiting closes the dialog and leaves a button that reopens it.
                string waiting = game.Run("click BtnRebirthWait", "screen");
                Assert.DoesNotContain("BtnRebirthHere", waiting);
                Assert.Contains("button DeathWaitReopenBtn \"Mở bảng Hồi sinh\"", waiting);
                string here = game.Run("click DeathWaitReopenBtn", "click BtnRebirthHere", "screen");
                Assert.Contains("Đã hồi sinh tại vị trí hiện tại", here);
                Assert.DoesNotContain("BtnRebirthHere", here);
            }
            // The second start tests the other way out, a revive at the town point. The three
            // seconds let the move to Trường An finish.
            using (var game = EnterWorld(",\"hp\":0"))
                Assert.Contains("Đã hồi sinh tại Trường An", game.Run("click BtnRebirthPoint", "wait 3", "screen"));
        }

        [Fact]
        public void MainMenu_EachRowOpensItsWindowAndClosesTheMenu()
        {
            using var game = EnterWorld();
            // The windows field counts the Escapes each row needs. Titles ending with a quote must
            // end there; the others match as prefixes.
            var rows = new (string row, string title, int windows)[]
            {
                ("ranking", "Bảng Xếp Hạng", 1), ("action", "Hành động & Biểu cảm (H)", 1), ("quest", "Nhiệm vụ (Q)", 1),
                ("party", "Tổ đội\"", 1), ("ptm", "Ghép tổ đội\"", 1), ("commu", "Cộng đồng (Bạn bè & Danh sách chặn)", 1),
                ("trade", "Giao dịch", 1), ("guild", "Bang hội (U)", 1), ("academy", "Học viện (L)", 1),
                ("job", "Nghề Nghiệp & Con Đường Tơ Lụa (J)", 1), ("fortress", "Quản lý Pháo Đài & Công Thành Chiến", 1),
                ("alchemy", "Giả Kim Thuật", 2), ("stall", "Gian hàng cá nhân", 2), ("stallnet", "Tìm gian hàng (F)", 1),
                ("pet_atk", "Thú chiến đấu", 1), ("pet_grab", "Thú nhặt đồ", 1), ("recover", "Auto Bot", 1),
                ("mall", "Cửa hàng vật phẩm (Item Mall", 1), ("settings", "Tùy chọn", 1),
            };
            foreach (var r in rows)
            {
                // The menu is opened again for every row, because opening a row closes it.
                game.Run("click TopBarV2_Menu");
                // The rows below the menu's fold are reached with the wheel.
                if (r.row == "alchemy") game.Run("scroll Row_fn_ranking -5");
                string opened = game.Run("click Row_fn_" + r.row, "screen");
                Assert.Contains("text \"" + r.title, opened);
                // No Row_fn_ button left on the screen means the menu closed.
                Assert.DoesNotContain("button Row_fn_", opened);
                for (int i = 0; i < r.windows; i++) game.Run("key Escape");
                // The Escapes must have closed every window the row opened.
                Assert.DoesNotContain("text \"" + r.title, game.Run("screen"));
            }
        }
    }
}
