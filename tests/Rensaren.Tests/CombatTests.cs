using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>The in-world combat jobs, played from the start with typed input.</summary>
    public class CombatTests
    {
        private const string Wolf = "Sói Hoang Gò Cát";

        /// <summary>Enters the world as a level 7 character of Trường An at full HP and MP (320 each), with more JSON fields.</summary>
        internal static GameSession Enter(string more = "") => EnterWorld(",\"hp\":320,\"maxHp\":320,\"mp\":320,\"maxMp\":320" + more);

        /// <summary>A saved spot of the city, facing north (the town square is -400..400 × -400..440 around the origin).</summary>
        private static string At(float x, float z) => $",\"hasWorldPos\":true,\"posX\":{x},\"posY\":0,\"posZ\":{z},\"yawDeg\":180";

        /// <summary>The HUD's map coordinates line, e.g. "X:-6540  Y:1656".</summary>
        private static string Coords(string screen) => Regex.Match(screen, "text \"(X:-?\\d+  Y:-?\\d+)\"").Groups[1].Value;

        /// <summary>The HUD's MP value (the second "n/max" gauge).</summary>
        private static int Mp(string screen) => int.Parse(Regex.Matches(screen, "text \"(\\d+)/\\d+\" @")[1].Groups[1].Value);

        [Fact]
        public void W1_ClickAndWasdMoveTheOakLordsRootsHoldThePlayer()
        {
            // Beside the Oak Lord's camp in Constantinople (city 20); the boss waits to be struck.
            using var game = Enter(",\"cityId\":20" + At(1400, -1470));
            string start = Coords(game.Run("screen"));
            string clicked = Coords(game.Run("click 300 500", "wait 3", "screen"));
            Assert.NotEqual(start, clicked);
            // Each W press steps forward (north, the game's Y); forty of them add up.
            for (int i = 0; i < 40; i++) game.Run("key W");
            string walked = Coords(game.Run("screen"));
            Assert.True(Y(walked) > Y(clicked), $"{clicked} -> {walked}");
            // Struck, the Oak Lord casts its roots; a rooted player cannot walk away.
            game.Run("key Space", "wait 3");
            string held = "";
            for (int t = 0; t < 40 && !held.Contains("Đang bị Trói chân, không thể di chuyển!"); t++)
                held = game.Run("wait 0.5", "key W", "screen");
            Assert.Contains("Đang bị Trói chân, không thể di chuyển!", held);
        }

        private static int Y(string coords) => int.Parse(Regex.Match(coords, "Y:(-?\\d+)").Groups[1].Value);

        [Fact]
        public void W3_NoAttackFromTheTownThenAWolfIsFoughtToDeath()
        {
            // Two wolves stray just outside the square's east edge (x 400).
            using var game = Enter(",\"weaponId\":101" + At(390, 300));
            Assert.Contains("Không thể tấn công trong khu vực an toàn!", game.Run("key Space", "wait 0.5", "screen"));
            // Out of the square the same wolf can be fought until it dies.
            Assert.Contains($"button TwFrame \"{Wolf} Lv 1", game.Run("click 1300 800", "wait 3", "key Tab", "wait 0.2", "screen"));
            game.Run("key Space");
            game.Until("Bạn nhận được 20 điểm kinh nghiệm");
        }

        [Fact]
        public void W4_SkillFromAQuickSlotHitsThenCooldownAndManaRefuse()
        {
            using var game = Enter(",\"mp\":10,\"strPoints\":60,\"weaponId\":101,\"learnedSkillIds\":[101,104],"
                + "\"masteries\":[{\"masteryId\":257,\"level\":5},{\"masteryId\":275,\"level\":5}],"
                + "\"quickSlots\":[{\"slot\":0,\"kind\":\"skill\",\"refId\":101},{\"slot\":1,\"kind\":\"skill\",\"refId\":104}]"
                + At(880, 300));
            string refused = game.Run("click MobSlot_1", "screen");
            Assert.Contains("Không đủ Nội lực (cần 20", refused);
            // The skill alone fells the wolf (the player walks up to it first) and spends its 8 MP;
            // right after, the slot is refused while it cools down.
            game.Run("key Tab", "click MobSlot_0");
            game.Until("Bạn nhận được \\d+ điểm kinh nghiệm", 6f);
            Assert.True(Mp(game.Run("screen")) < Mp(refused) + 5, "the skill spends MP");
            Assert.Contains("Phong Vân Trảm đang hồi chiêu", game.Run("click MobSlot_0", "screen"));
        }

        [Fact]
        public void W5_BoarsFightBackDieRespawnAndGiveUpTheChase()
        {
            const string Boar = "Lợn Rừng Nanh Đá";
            using var game = Enter(",\"level\":20,\"hp\":99999,\"strPoints\":60,\"weaponId\":106" + At(-1200, 1080));
            // Entered at full HP (the saved value is above the maximum).
            int maxHp = Hp(game.Run("screen"), 2);
            // The camp holds three boars; they die one after another, each for its EXP and SP,
            // striking back meanwhile, and a fourth kill there needs one of them back.
            const string Kill = "Bạn nhận được \\d+ điểm kinh nghiệm và \\d+ điểm kinh nghiệm kỹ năng";
            bool hurt = false;
            string screen = "";
            for (int t = 0; t < 160 && Regex.Matches(screen, Kill).Count < 4; t++)
            {
                screen = game.Run("key Space", "wait 0.5", "screen");
                hurt |= Hp(screen, 1) < maxHp;
            }
            Assert.Equal(4, Regex.Matches(screen, Kill).Count);
            Assert.True(hurt, "the boars strike back");
            for (int t = 0; t < 30 && !screen.Contains($"TwFrame \"{Boar}"); t++)
                screen = game.Run("wait 0.5", "key Tab", "screen");
            Assert.Contains($"button TwFrame \"{Boar} Lv 3", screen);
            // Struck and then run from, a boar chases only to its leash and goes home: the
            // player is no longer hit and regains HP.
            game.Run("key Space", "wait 1");
            for (int i = 0; i < 4; i++) game.Run("click 1300 800", "wait 3");
            int hp = Hp(game.Run("screen"), 1);
            for (int i = 0; i < 6; i++)
            {
                int now = Hp(game.Run("wait 0.5", "screen"), 1);
                Assert.True(now >= hp, "hit after running off");
                hp = now;
            }
        }

        [Fact]
        public void W18_HiddenTheLizardsLetThePlayerPassAndTheFirstStrikeIsAnAmbush()
        {
            // A European thief outside the lizard camp of Constantinople (city 20, around -1200, 1200).
            using var game = Enter(",\"race\":1,\"cityId\":20,\"hp\":99999,\"learnedSkillIds\":[505],\"masteries\":[{\"masteryId\":515,\"level\":5}],"
                + "\"quickSlots\":[{\"slot\":0,\"kind\":\"skill\",\"refId\":505}]" + At(-1200, 1050));
            Assert.Contains("Ẩn Thân: Tàng hình bậc 1 (30s)!", game.Run("click MobSlot_0", "wait 0.5", "screen"));
            // Hidden, the player warps beside the nearest lizard (F8); the aggressive lizards do
            // not notice.
            game.Run("key F8", "wait 3");
            int maxHp = Hp(game.Run("screen"), 2);
            for (int i = 0; i < 12; i++)
                Assert.Equal(maxHp, Hp(game.Run("wait 0.5", "screen"), 1));
            // The first strike out of stealth is an ambush. Any strike may miss, and a miss spends
            // the stealth: then the player hides again once the skill has cooled down.
            bool ambush = false;
            for (int i = 0; i < 3 && !ambush; i++)
            {
                if (i > 0) game.Run("wait 30", "click MobSlot_0", "wait 0.5");
                game.Run("key Space");
                ambush = game.Watch("text \"Ám Sát!\"", 6f, 0, out _).Success;
            }
            Assert.True(ambush, "no ambush out of stealth");
        }

        [Fact]
        public void W19_AFireTrapAtTheBoarCampFellsTheBoarThatChargesIn()
        {
            using var game = Enter(",\"intPoints\":300,\"learnedSkillIds\":[104],\"masteries\":[{\"masteryId\":275,\"level\":5}],"
                + "\"quickSlots\":[{\"slot\":1,\"kind\":\"skill\",\"refId\":104}]" + At(-1200, 1200));
            // The player never strikes: once a boar comes at the player, the trap laid at the
            // player's feet springs under it and the burst kills it.
            string screen = game.Run("screen");
            for (int i = 0; i < 120 && Hp(screen, 1) == Hp(screen, 2); i++) screen = game.Run("wait 0.5", "screen");
            game.Run("click MobSlot_1");
            game.Until("Bạn nhận được \\d+ điểm kinh nghiệm", 12f);
        }

        [Fact]
        public void W27_AutoHuntFightsTheWolvesAroundOnItsOwn()
        {
            using var game = Enter(",\"weaponId\":101" + At(880, 300));
            // In the Auto Bot settings the bot is allowed basic attacks (it has no skills set).
            Assert.Contains("button ChkBasicAtk \"Đánh thường\"", game.Run("click BtnHudAutoCfg", "screen"));
            game.Run("click ChkBasicAtk", "click BtnClose", "click BtnHudAuto");
            // No further input: the combat assist picks the wolves and fights them one by one.
            game.Until("(Bạn nhận được 20 điểm kinh nghiệm[^\"]*){2}", 40f);
        }

        [Fact]
        public void W27_TheBotKeepsSwordAndShieldWhenTheBagHasNoRoomToSwapToItsSpear()
        {
            // Sword and shield worn, the spear (two-handed) the bot's weapon, and a full bag.
            string bag = string.Join(",", Enumerable.Repeat("{\"itemId\":106,\"count\":1}", 31));
            using var game = Enter(",\"weaponId\":101,\"shieldId\":105,\"autoHuntBasicAttack\":true,\"autoPrimaryWeaponItemId\":103,"
                + "\"inventory\":[{\"itemId\":103,\"count\":1}," + bag + "]" + At(880, 300));
            game.Run("click BtnHudAuto");
            game.Until("Bạn nhận được 20 điểm kinh nghiệm", 40f);
            string stats = game.Run("key C", "screen");
            Assert.DoesNotContain("Hành trang đã đầy", stats);
            Assert.Contains("Công Vật lý  24 ~ 29", stats);
        }

        /// <summary>The HUD's HP gauge: 1 the current value, 2 the maximum.</summary>
        private static int Hp(string screen, int group) => int.Parse(Regex.Match(screen, "text \"(\\d+)/(\\d+)\" @").Groups[group].Value);

        /// <summary>Clicks the first loot label matching the pattern, then lets the player walk there.</summary>
        private static string ClickLabel(GameSession game, string label)
        {
            var m = Regex.Match(game.Run("screen"), $"text \"{label}\" @(?<x>\\d+),(?<y>\\d+)");
            Assert.True(m.Success, "no loot label " + label);
            return game.Run($"click {m.Groups["x"].Value} {m.Groups["y"].Value}", "wait 3", "screen");
        }

        [Fact]
        public void W6_PickUpGoldAndAnItemRefusedWhileTheBagIsFull()
        {
            // A full bag: 31 swords and a chest piece the quick slot can put on.
            string bag = string.Join(",", Enumerable.Repeat("{\"itemId\":101,\"count\":1}", 31)) + ",{\"itemId\":123,\"count\":1}";
            using var game = Enter(",\"level\":60,\"strPoints\":200,\"weaponId\":106,\"inventory\":[" + bag + "],"
                + "\"quickSlots\":[{\"slot\":8,\"kind\":\"item\",\"refId\":123}]" + At(1300, -1500));
            game.Run("key Space");
            // The unique tiger always drops gold and potions.
            game.Until("đã tiêu diệt \\[Hắc Hổ Vương\\]", 40f);
            // The drops fly out and land, their labels over them.
            game.Run("wait 1");
            // A click on a drop's label walks over and picks it up.
            Assert.Matches("Đã nhặt \\d+ Vàng\\.", ClickLabel(game, "\\d+ Vàng"));
            Assert.Contains("Hành trang đã đầy (32/32)!", ClickLabel(game, "Bình (Sinh|Nội) Lực \\(Nhỏ\\)"));
            // With the chest piece worn from the quick slot there is room for the potion.
            game.Run("click MobSlot_8", "wait 0.5");
            Assert.Matches("Đã nhặt: Bình (Sinh|Nội) Lực", ClickLabel(game, "Bình (Sinh|Nội) Lực \\(Nhỏ\\)"));
        }
    }
}
