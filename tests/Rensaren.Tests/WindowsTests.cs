using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>The in-world windows' jobs, each from the start with typed commands.</summary>
    public class WindowsTests
    {
        /// <summary>Enters the world as Hero with 5000 gold; more JSON fields go into the character.</summary>
        private static GameSession EnterWorld(string more = "") => GameSession.EnterWorld(",\"gold\":5000" + more);

        /// <summary>Clicks the NPC standing under its name plate and waits for the walk and the talk window.</summary>
        private static string TalkTo(GameSession game, string name)
        {
            var plate = game.Until($"text \"{Regex.Escape(name)}\" @(\\d+),(\\d+)");
            game.Run($"click {plate.Groups[1].Value} {int.Parse(plate.Groups[2].Value) - 80}");
            game.Until("button TalkLink");
            return game.Run("screen");
        }

        /// <summary>Walks to a point of the city map just north of the gatekeeper's pin, then talks to him.</summary>
        private static string TalkToGatekeeper(GameSession game, string name)
        {
            var pin = Regex.Match(game.Run("key M", "click BtnMapCityDetail", "screen"), "button Pin_NPC_\\w+_GATEKEEPER \"\" @(\\d+),(\\d+)");
            game.Run($"click {pin.Groups[1].Value} {int.Parse(pin.Groups[2].Value) + 13}", "key M", "wait 8");
            return TalkTo(game, name);
        }

        /// <summary>Clicks the talk window's menu entry holding the label.</summary>
        private static string ClickLink(GameSession game, string screen, string label)
        {
            var link = Regex.Match(screen, $"button TalkLink \"[^\"]*{Regex.Escape(label)}[^\"]*\" @(\\d+),(\\d+)");
            Assert.True(link.Success, "no talk menu entry " + label);
            return game.Run($"click {link.Groups[1].Value} {link.Groups[2].Value}", "wait 0.5", "screen");
        }

        [Fact]
        public void W7_InventoryUseEquipRefuseUnequipDiscard()
        {
            using var game = EnterWorld(",\"inventory\":[{\"itemId\":101,\"count\":1},{\"itemId\":111,\"count\":1},{\"itemId\":201,\"count\":5}]");
            // A click on the selected slot (or a double click) opens the item's menu.
            Assert.Contains("button BagSlot_2 \"4\"", game.Run("key I", "click BagSlot_2", "click BagSlot_2", "click BtnItemUse", "wait 1.5", "screen"));
            string menu = game.Run("click BagSlot_0", "click BagSlot_0", "screen");
            Assert.Contains("button BtnItemUse \"Trang bị\"", menu);
            Assert.Contains("text \"Kiếm Sắt Tân Binh\"", game.Run("click BtnItemUse", "click EquipSlot_weapon", "screen"));
            Assert.Contains("Nhân vật Trung Hoa không thể mặc trang bị Châu Âu!", game.Run("click BagSlot_0", "click BtnItemUse", "screen"));
            string off = game.Run("click EquipSlot_weapon", "screen");
            Assert.Contains("Đã tháo Kiếm Sắt Tân Binh về hành trang.", off);
            Assert.Contains("button BagSlot_2 \"\"", off);
            string ask = game.Run("click BagSlot_0", "click BtnItemDiscard", "screen");
            Assert.Contains("Kiếm Thép Tập Sự", ask);
            Assert.Contains("button BagSlot_0 \"4\"", game.Run("click BtnDelOne", "screen"));
        }

        [Fact]
        public void W7_ATwoHandedWeaponIsRefusedWhileTheBagHasNoRoomForTheShield()
        {
            // Sword and shield worn and a full bag: the spear (two-handed) would send both back for one slot.
            string bag = string.Join(",", Enumerable.Repeat("{\"itemId\":106,\"count\":1}", 31));
            using var game = EnterWorld(",\"weaponId\":101,\"shieldId\":105,\"inventory\":[{\"itemId\":103,\"count\":1}," + bag + "]");
            Assert.Contains("Hành trang đã đầy, không thể tháo trang bị!", game.Run("key I", "click BagSlot_0", "click BagSlot_0", "click BtnItemUse", "screen"));
        }

        [Fact]
        public void W8_CharacterWindowSpendsStatPointsAndFollowsEquipment()
        {
            using var game = EnterWorld(",\"statPoints\":1,\"inventory\":[{\"itemId\":101,\"count\":1}]");
            string before = game.Run("key C", "screen");
            Assert.Contains("text \"Điểm tiềm năng\"", before);
            string after = game.Run("click PlusBtn", "screen");
            Assert.Matches("text \"Trí tuệ\" @\\d+,\\d+\\n  button PlusBtn \"\" @\\d+,\\d+\\n  text \"21\"", after);
            Assert.Contains("Không còn Điểm tiềm năng!", game.Run("click PlusBtn", "screen"));
            // With the window open, the sword's attack shows as it goes on and goes again as it comes off.
            Assert.Contains("Công Vật lý  24 ~ 29", game.Run("key I", "click BagSlot_0", "click BagSlot_0", "click BtnItemUse", "screen"));
            Assert.Contains("Công Vật lý  17 ~ 18", game.Run("click EquipSlot_weapon", "click EquipSlot_weapon", "screen"));
        }

        [Fact]
        public void W9_SkillWindowLearnsAndRefusesWithoutSp()
        {
            using var game = EnterWorld(",\"sp\":12");
            string learned = game.Run("key K", "click BtnMasteryLvUp", "click GDR_SKLPB_BTN_PRACTICE",
                "click BtnSkillLearn", "click GDR_SKLPB_BTN_PRACTICE", "screen");
            Assert.Contains("Phong Vân Trảm  [Cấp 1/1]", learned);
            Assert.Contains("text \"Điểm KN: 1\"", learned);
            Assert.Contains("thiếu điểm kỹ năng (Cần 3 SP)", game.Run("click BtnMasteryLvUp", "screen"));
        }

        [Fact]
        public void W11_NpcTalkStoreAndWarehouse()
        {
            using var game = EnterWorld(",\"inventory\":[{\"itemId\":111,\"count\":1},{\"itemId\":201,\"count\":5}]");
            string talk = game.Run("key M", "click BtnMapCityDetail", "click Pin_NPC_CH_SMITH", "key M", "wait 8", "screen");
            Assert.Contains("text \"Vũ khí tốt, giáp chắc, giá phải chăng!\"", talk);
            Assert.Contains("button TalkLink \"▪ Kết thúc đối thoại.\"", talk);
            ClickLink(game, talk, "vũ khí và giáp");
            Assert.Contains("Đã mua Kiếm Sắt Tân Binh (-120 Vàng)!", game.Run("click GDR_STORE_SLOT_100", "screen"));
            // With the store open, the bag's item menu sells, and the sold item can be bought back.
            Assert.Contains("Đã bán Kiếm Thép Tập Sự x1 (+30 Vàng)", game.Run("click BagSlot_0", "click BagSlot_0", "click BtnItemToNpc", "screen"));
            Assert.Contains("Đã mua lại Kiếm Thép Tập Sự x1", game.Run("click GDR_STORE_ICON_SLOT_01", "screen"));
            Assert.Contains("Đã sửa toàn bộ trang bị đang mặc", game.Run("click GDR_STORE_BTN_REPAIRALL", "screen"));
            // An amount typed into the buy dialog is bought by the first click on Xác nhận.
            ClickLink(game, game.Run("click BtnStoreTalk", "screen"), "thuốc và vật dụng");
            Assert.Contains("Đã mua Bình Sinh Lực (Nhỏ) x3", game.Run("click GDR_STORE_SLOT_100", "click GDR_MBS_EDIT_AMOUNT", "key Backspace", "key Backspace", "type 3", "click GDR_MBS_BTN_OK", "screen"));
            game.Run("key Escape", "key Escape");
            // The storekeeper too stands out of sight: her pin on the city map walks there and talks.
            ClickLink(game, game.Run("key M", "click BtnMapCityDetail", "click Pin_NPC_CH_STORAGE", "key M", "wait 8", "screen"), "Kho cá nhân");
            Assert.Contains("Kho Chứa (1/150)", game.Run("click BagSlot_0", "click BagSlot_0", "click BtnItemToNpc", "screen"));
            Assert.Contains("Kho Chứa (0/150)", game.Run("click WhSlot_0", "screen"));
        }

        [Fact]
        public void W22_WorldMapCityViewWalkAndGuide()
        {
            using var game = EnterWorld();
            string city = game.Run("key M", "click BtnMapCityDetail", "screen");
            Assert.Contains("Trường An — Toàn khu vực", city);
            Assert.Contains("button Pin_NPC_CH_SMITH", city);
            // A click on open ground of the map, beside the gate's pin, walks there.
            var gate = Regex.Match(city, "button Pin_Gate \"\" @(\\d+),(\\d+)");
            string walk = game.Run($"click {int.Parse(gate.Groups[1].Value) + 40} {gate.Groups[2].Value}", "wait 3", "screen");
            Assert.Contains("Đang tự chạy tới (X:", walk);
            Assert.NotEqual(Coords(city), Coords(walk));
            // Showing the bosses again opens the guide drawer.
            string guide = game.Run("click BtnMapMobs", "click BtnMapMobs", "click TabGuideMob", "screen");
            Assert.Contains("button BtnGuideRegionFilter \"Vùng: Tất cả", guide);
            Assert.Contains("button BtnGuideWalk \"Tự đi tới bãi\"", guide);
            Assert.Contains("button GuideMob_1001 \"Lv.1 Sói Hoang Gò Cát\"", guide);
        }

        private static string Coords(string screen) => Regex.Match(screen, "text \"(X:[^\"]*)\" @1782").Groups[1].Value;

        [Fact]
        public void W23_GatekeeperTeleportRefusalsAndReturnScroll()
        {
            string dataDir = NewProfile(Character("Hero", ",\"gold\":1500,\"inventory\":[{\"itemId\":203,\"count\":2},{\"itemId\":208,\"count\":2}]"),
                Character("Nho", ",\"level\":4,\"gold\":5000"));
            using (var low = Enter(dataDir, "Nho"))
            {
                Assert.Contains("Bạn cần đạt Cấp 5 trở lên", ClickLink(low, TalkToGatekeeper(low, "Người Giữ Cổng Văn Lĩnh"), "Constantinople"));
                // The quest's way to its NPC opens the world map with the reverse-return flags; the city's asks level 5.
                Assert.Contains("Yêu cầu Cấp 5+", low.Run("key Escape", "key Q", "click BtnNavNpc", "click RevPin_1", "screen"));
            }
            using var game = Enter(dataDir, "Hero");
            // The gatekeeper's city becomes the return point, then the gate takes the fee.
            string bound = ClickLink(game, TalkToGatekeeper(game, "Người Giữ Cổng Văn Lĩnh"), "điểm hồi thành");
            ClickLink(game, bound, "Constantinople");
            game.Until("Đã vào Constantinople");
            game.Run("key I", "click BagSlot_0", "click BagSlot_0", "click BtnItemUse", "key I");
            game.Until("Đã hồi thành về Trường An!");
            Assert.Contains("Không đủ Vàng! Lệ phí: 1,000 Vàng.", ClickLink(game, TalkToGatekeeper(game, "Người Giữ Cổng Văn Lĩnh"), "Constantinople"));
            // The reverse-return scroll takes the player back to where the return scroll was read.
            game.Run("key Escape", "key I", "click BagSlot_1", "click BagSlot_1", "click BtnItemUse", "click BtnLastReturn");
            game.Until("text \"Constantinople\" @1782,1050");
            // A reverse-return flag on the world map takes him to its point in Trường An.
            game.Run("key Q", "click BtnNavNpc", "click RevPin_1");
            game.Until("Dịch Chuyển Ngược thành công tới Trường An!");
            Assert.Contains("text \"X:-6700  Y:1526\"", game.Run("screen"));
            // Thoát kẹt warps him within the city; the camera lands behind him, as Home puts it (the plates in view match).
            static string Plates(string screen) => Regex.Match(screen, "text \"Hero\" @\\d+,\\d+\\n(  text [^\\n]*\\n)+").Value;
            string arrived = Plates(game.Run("key Escape", "click BtnSysHelp", "click HelpTab1", "click BtnSupUnstuck", "wait 0.1", "screen"));
            Assert.Equal(Plates(game.Run("key Home", "wait 1", "screen")), arrived);
        }

        [Fact]
        public void W24_QuestAcceptKillProgressAndHandIn()
        {
            using var game = EnterWorld();
            Assert.Contains("Trừ Hại Sói Hoang (0/5)", game.Run("key Q", "click BtnAcceptQ", "key Q", "screen"));
            // The tracker leads to the wolves and targets one; the attack kills it. Where the pack
            // has not come back yet, the player asks the tracker again.
            for (int k = 1; k <= 5; k++)
            {
                string want = "Trừ Hại Sói Hoang " + (k < 5 ? $"\\({k}/5\\)" : "\\[Trả NV!\\]");
                for (int round = 0; round < 8 && !game.Watch(want, 0f, 0, out _).Success; round++)
                {
                    game.Run("click BtnQtAction");
                    game.Until("button TwFrame \"Sói Hoang");
                    game.Run("wait 0.5", "click BtnMainAttack");
                    game.Watch(want, 20f, 0, out _);
                }
                game.Until(want);
            }
            string done = game.Run("key Q", "click QTab_0", "click BtnCompleteQ", "screen");
            Assert.Contains("Chúc mừng! Đã hoàn thành Nhiệm vụ: Trừ Hại Sói Hoang", done);
            Assert.Contains("button QTab_2 \"Hoàn thành (1)\"", done);
        }

        [Fact]
        public void W24_AHandInWithoutRoomForTheRewardIsRefused()
        {
            // The wolf quest is ready to hand in, but its potions find no room in a bag of 32 swords.
            string bag = string.Join(",", Enumerable.Repeat("{\"itemId\":101,\"count\":1}", 32));
            using var game = EnterWorld(",\"inventory\":[" + bag + "],\"trackedQuestId\":1,\"quests\":[{\"questId\":1,\"state\":2,\"progress\":5}]");
            Assert.Contains("Hành trang đã đầy (32/32), không thể nhận thưởng nhiệm vụ!", game.Run("click BtnQtAction", "screen"));
            Assert.Contains("button QTab_2 \"Hoàn thành (0)\"", game.Run("key Q", "click QTab_0", "click BtnCompleteQ", "screen"));
        }

        [Fact]
        public void W26_OptionsSavedAndAppliedKeysRebound()
        {
            string dataDir = NewProfile(Character("Hero")), menu;
            using (var game = Enter(dataDir, "Hero"))
            {
                string audio = game.Run("key Escape", "click BtnSysOption", "click OptMainTab_1", "click Aud_16/BtnVolUp", "click Aud_16/BtnVolUp", "screen");
                Assert.Contains("text \"70%\"", audio);
                game.Run("click BtnOptConfirm");
                // The resolution picked lays the screen out on 1280 x 720, and is the window's at the next start.
                menu = Regex.Match(game.Run("key Escape", "click BtnSysOption", "click OptMainTab_0", "click Combo_res", "click O_0", "click ChkCam_1", "click BtnOptConfirm", "screen"), "button TopBarV2_Menu .*").Value;
                Assert.DoesNotContain(menu, audio);
                // Rebinding: the inventory goes on B.
                game.Run("key Escape", "click BtnSysOption", "click OptMainTab_2", "click KeySlot_inv", "key B", "click BtnOptConfirm");
                Assert.Contains("Hành trang & Trang bị (I)", game.Run("key B", "screen"));
                Assert.Contains("Đã lưu toàn bộ dữ liệu nhân vật", game.Run("key B", "key Escape", "click BtnSysHelp", "click HelpTab1", "click BtnSupSave", "screen"));
            }
            using (var again = Enter(dataDir, "Hero"))
            {
                // "Góc nhìn thứ 3" is in effect: the camera turns behind him on a walk to the screen's left, so a second such walk
                // goes some 65° off the first (a free camera sends both the same way).
                static Vector2 At(string screen) { var m = Regex.Match(screen, "X:(-?\\d+)  Y:(-?\\d+)"); return new(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)); }
                Vector2 start = At(again.Run("screen")), one = At(again.Run("click 200 373", "wait 4", "screen")), two = At(again.Run("click 200 373", "wait 4", "screen"));
                Assert.True(Vector2.Dot(Vector2.Normalize(one - start), Vector2.Normalize(two - one)) < 0.87f);
                Assert.Contains("text \"70%\"", again.Run("key Escape", "click BtnSysOption", "click OptMainTab_1", "screen"));
                string video = again.Run("click OptMainTab_0", "screen");
                Assert.Contains("button Combo_res \"1280 x 720 (HD) ▾\"", video);
                Assert.Contains(menu, video);
            }
        }

        [Fact]
        public void W30_SystemWindowLogoutCharSelectExit()
        {
            using var game = EnterWorld();
            Assert.Contains("Đăng xuất và trở về màn hình đăng nhập?", game.Run("key Escape", "click BtnSysLogout", "screen"));
            Assert.Contains("button BtnConnect", game.Run("click BtnSysConfirm", "wait 1", "screen"));
            game.Run("click BtnConnect", "wait 2.5");
            game.Start("Hero");
            string select = game.Run("key Escape", "click BtnSysCharSelect", "click BtnSysConfirm", "wait 1", "screen");
            Assert.Contains("[Step2_CharSelectCanvas]", select);
            Assert.Contains("text \"Hero\"", select);
            game.Start("Hero");
            Assert.Contains("Application quit.", game.Run("key Escape", "click BtnSysExit", "click BtnSysConfirm"));
        }
    }
}
