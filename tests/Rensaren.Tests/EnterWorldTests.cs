/*
 * Drives a game session through typed commands and checks the text dump that "screen" returns. The
 * tests cover entering the world from character select, the camera keys, and whether the walked-to
 * position is kept across sessions. MinimapCoordinates extracts the minimap position text so it
 * can be compared between steps. In the autosave test, the comparison spans two sessions opened on
 * the same profile directory.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Rensaren.Tests.GameSession;

namespace Rensaren.Tests
{
    /// <summary>Entering the world (F10), and the camera (W2) and autosave (W30) that are there at once.</summary>
    public class EnterWorldTests
    {
        /// <summary>
        /// Returns group 1, the whole "X:n  Y:n" text including the double space and any minus
        /// signs. For a dump line text "X:12  Y:-5" it yields "X:12  Y:-5", and an empty string
        /// when nothing matches.
        /// </summary>
        private static string MinimapCoordinates(string screen) => Regex.Match(screen, "text \"(X:-?\\d+  Y:-?\\d+)\"").Groups[1].Value;

        [Fact]
        public void F10_StartShowsTheLoadingScreenThenTheHudInTheCityOfTheRace()
        {
            using var game = new GameSession(NewProfile(Character("Lena", ",\"race\":1,\"gender\":1,\"cityId\":0,\"level\":3")));
            // The 2.5-second wait lets character select finish appearing before a character is
            // clicked.
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            game.ClickCharacter("Lena");
            // The screen is read 0.1 seconds after start, while the loading screen still shows the
            // city and the level from the profile fields above.
            Assert.Contains("text \"Constantinople  •  Lena (Cấp 3)\"", game.Run("click BtnStart", "wait 0.1", "screen"));

            // The world is read only after the entry message appears, so the loading canvas has
            // had time to go.
            game.Until("\\[Hệ thống\\] Đã vào");
            string world = game.Run("screen");
            Assert.DoesNotContain("Step6_LoadingCanvas", world);
            Assert.Contains("text \"Lena\"", world);
            Assert.Contains("text \"Lv.3\"", world);
            // Requires two current/max number texts on consecutive dump lines, with the second
            // indented by two spaces.
            Assert.Matches("text \"\\d+/\\d+\"[^\\n]*\\n  text \"\\d+/\\d+\"", world);
            Assert.Contains("text \"[Hệ thống] Đã vào Constantinople (Cấp 3).\"", world);
            Assert.Contains("Thành phố Constantinople • Khu vực bảo vệ tuyệt đối", world);
        }

        [Fact]
        public void W2_CameraZoomMovesTheViewAndHomeResetsIt()
        {
            using var game = EnterWorld();
            // Home right after entry keeps the view: the first NPC plate beside him stays.
            string npc = Regex.Match(game.Run("screen"), "(?<=text \"Hero\" @\\d+,\\d+\\s+)text \"[^\"]+\"").Value;
            Assert.Contains(npc, game.Run("key Home", "wait 1", "screen"));
            // The match keeps the "@x,y" position, so the DoesNotContain after three PageDowns
            // passes only when the plate has moved on screen.
            string plate = Regex.Match(game.Run("screen"), "text \"Hero\" @\\d+,\\d+").Value;
            Assert.DoesNotContain(plate, game.Run("key PageDown", "key PageDown", "key PageDown", "wait 1", "screen"));
            Assert.Contains(plate, game.Run("key Home", "wait 1", "screen"));

            // A click up the screen walks him one way; Home puts the camera behind him, so the next click up walks on that way.
            static int North(string screen) => int.Parse(Regex.Match(MinimapCoordinates(screen), "Y:(-?\\d+)").Groups[1].Value);
            int start = North(game.Run("screen"));
            // The click is below the screen centre, and the 3-second wait lets the walk finish
            // before Home turns the camera behind the character.
            int walked = North(game.Run("click 960 800", "wait 3", "key Home", "wait 1", "screen"));
            int on = North(game.Run("click 960 800", "wait 3", "screen"));
            Assert.NotEqual(start, walked);
            // The second walk must go the same way on Y as the first. For example, start 10 and
            // walked 14 require a final value above 14.
            Assert.Equal(walked > start, on > walked);
        }

        [Fact]
        public void W30_WalkingIsAutosavedAndTheNextStartEntersThere()
        {
            var dataDir = NewProfile(Character("Tay"));
            string walked;
            using (var game = Enter(dataDir, "Tay"))
            {
                // The position right after entry is the baseline that the walk must change.
                string arrived = MinimapCoordinates(game.Run("screen"));
                // The 10-second wait covers both the walk and the autosave that the second session
                // relies on.
                walked = MinimapCoordinates(game.Run("click 1300 500", "wait 10", "screen"));
                Assert.NotEqual(arrived, walked);
            }
            // The first session is disposed before this one starts on the same directory, so the
            // entry position comes from what that session saved.
            using var again = Enter(dataDir, "Tay");
            Assert.Equal(walked, MinimapCoordinates(again.Run("screen")));
        }
    }
}
