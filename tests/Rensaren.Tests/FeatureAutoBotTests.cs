using Xunit;

namespace Rensaren.Tests
{
    /// <summary>W27: the Auto Bot window's settings are kept, and combat assist is switched on from the HUD.</summary>
    public class FeatureAutoBotTests
    {
        [Fact]
        public void W27_AutoBotSettingsAreSavedAndCombatAssistTurnsOn()
        {
            string dataDir = GameSession.NewProfile(GameSession.Character("Hero", ",\"level\":30,\"hp\":200,\"inventory\":[{\"itemId\":201,\"count\":20}]"));
            using (var game = GameSession.Enter(dataDir, "Hero"))
            {
                Assert.Contains("Đã đặt phạm vi tự động tìm quái: 50m!", game.Run("click BtnHudAutoCfg", "click RcTab2", "click Rad_500", "screen"));
                Assert.Contains("Dưới 65%", game.Run("click RcTab1", "click PotHp/P", "screen"));
                string on = game.Run("click BtnHudAuto", "screen");
                Assert.Contains("Đã BẬT Auto Bot", on);
                Assert.Contains("button BtnHudAuto \"ON\"", on);
            }
            using (var again = GameSession.Enter(dataDir, "Hero"))
            {
                Assert.Contains("Phạm vi tự động tìm quái: 50m", again.Run("click BtnHudAutoCfg", "click RcTab2", "screen"));
                Assert.Contains("Dưới 65%", again.Run("click RcTab1", "screen"));
            }
        }
    }
}
