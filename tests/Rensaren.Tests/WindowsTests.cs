using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>The in-world windows' jobs, each from the start with typed commands.</summary>
    public class WindowsTests
    {
        /// <summary>
        /// Starts the game with one level 7 Chinese character in Trường An (more JSON fields go into
        /// the character), logs in, picks the character on its podium and enters the world.
        /// </summary>
        private static GameSession EnterWorld(string more = "", string dataDir = null)
        {
            dataDir ??= GameSession.NewDataDir();
            string dir = Path.Combine(Path.GetDirectoryName(dataDir), "RENSAREN Mobile 3D Preview");
            Directory.CreateDirectory(dir);
            if (!File.Exists(Path.Combine(dir, "rensaren_profiles.json")))
                File.WriteAllText(Path.Combine(dir, "rensaren_profiles.json"),
                    "{\"lastLoginId\":\"hero\",\"lastPassword\":\"secret\",\"selectedServer\":\"Thiên Bình\",\"characters\":[{\"characterName\":\"Hero\","
                    + "\"serverName\":\"Thiên Bình\",\"race\":0,\"gender\":0,\"cityId\":1,\"level\":7,\"hp\":100,\"maxHp\":200,\"mp\":50,\"maxMp\":100,"
                    + "\"exp\":250,\"maxExp\":1000,\"gold\":5000" + more + "}]}");
            var game = new GameSession(dataDir);
            game.Run("key Space", "click EditID", "type hero", "click EditPW", "type secret", "click BtnConnect", "wait 2.5",
                "click 950 598", "wait 1.2", "click BtnStart", "wait 8");
            return game;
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
        public void W8_CharacterWindowSpendsStatPoints()
        {
            using var game = EnterWorld(",\"statPoints\":1");
            string before = game.Run("key C", "screen");
            Assert.Contains("text \"Điểm tiềm năng\"", before);
            string after = game.Run("click PlusBtn", "screen");
            Assert.Matches("text \"Trí tuệ\" @\\d+,\\d+\\n  button PlusBtn \"\" @\\d+,\\d+\\n  text \"21\"", after);
            Assert.Contains("Không còn Điểm tiềm năng!", game.Run("click PlusBtn", "screen"));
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
        }

        private static string Coords(string screen) => Regex.Match(screen, "text \"(X:[^\"]*)\" @1782").Groups[1].Value;

        [Fact]
        public void W26_OptionsSavedAndAppliedKeysRebound()
        {
            string dataDir = GameSession.NewDataDir();
            using (var game = EnterWorld("", dataDir))
            {
                string audio = game.Run("key Escape", "click BtnSysOption", "click OptMainTab_1", "click Aud_16/BtnVolUp", "click Aud_16/BtnVolUp", "screen");
                Assert.Contains("text \"70%\"", audio);
                game.Run("click BtnOptConfirm");
                // Rebinding: the inventory goes on B.
                game.Run("key Escape", "click BtnSysOption", "click OptMainTab_2", "click KeySlot_inv", "key B", "click BtnOptConfirm");
                Assert.Contains("Hành trang & Trang bị (I)", game.Run("key B", "screen"));
                Assert.Contains("Đã lưu toàn bộ dữ liệu nhân vật", game.Run("key B", "key Escape", "click BtnSysHelp", "click HelpTab1", "click BtnSupSave", "screen"));
            }
            using (var again = EnterWorld("", dataDir))
                Assert.Contains("text \"70%\"", again.Run("key Escape", "click BtnSysOption", "click OptMainTab_1", "screen"));
        }

        [Fact]
        public void W30_SystemWindowLogoutCharSelectExit()
        {
            using var game = EnterWorld();
            Assert.Contains("Đăng xuất và trở về màn hình đăng nhập?", game.Run("key Escape", "click BtnSysLogout", "screen"));
            Assert.Contains("button BtnConnect", game.Run("click BtnSysConfirm", "wait 1", "screen"));
            game.Run("click BtnConnect", "wait 2.5", "click 950 598", "wait 1.2", "click BtnStart", "wait 8");
            string select = game.Run("key Escape", "click BtnSysCharSelect", "click BtnSysConfirm", "wait 1", "screen");
            Assert.Contains("[Step2_CharSelectCanvas]", select);
            Assert.Contains("text \"Hero\"", select);
            game.Run("click 950 598", "wait 1.2", "click BtnStart", "wait 8");
            Assert.Contains("Application quit.", game.Run("key Escape", "click BtnSysExit", "click BtnSysConfirm"));
        }
    }
}
