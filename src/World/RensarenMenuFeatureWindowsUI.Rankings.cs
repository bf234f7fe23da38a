/*
 * Opens the ranking window on a chosen tab and sub-tab, and maps a player's rank or kill count to
 * honor badges, grade names and fortress-battle titles with icons.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI
    {

        public void OpenRankingTab(int tabIdx, int subIdx = 0)
        {
            // Out-of-range tabs are pulled into 0–4, so a request for tab 7 opens tab 4.
            _rankTab = Mathf.Clamp(tabIdx, 0, 4);
            // Tabs 1 and 2 share one job sub-index and tab 4 has its own; on any other tab both
            // sub-indices keep their previous values.
            if (_rankTab == 1 || _rankTab == 2)
                _rankJobSub = Mathf.Clamp(subIdx, 0, 2);
            else if (_rankTab == 4)
                _rankTopSub = Mathf.Clamp(subIdx, 0, 2);
            _rankPage = 0; // Reset page when switching tabs
            SetOpen("ranking", true);
        }

        /// <summary>
        /// Rank 0 or a negative rank also falls into the top tier because only upper bounds are
        /// checked.
        /// </summary>
        private static string GetHonorGradeBadge(int rank)
        {
            // Resolves honor grade badges by player ranking: Vua (1-5), Vàng (6-15), Bạc (16-30), Đồng (31-40), Sắt (41+)
            if (rank <= 5) return "interface/ifcommon/com_honor_level_1.png"; // Vua (King)
            if (rank <= 15) return "interface/ifcommon/com_honor_level_2.png"; // Vàng (Gold)
            if (rank <= 30) return "interface/ifcommon/com_honor_level_3.png"; // Bạc (Silver)
            if (rank <= 40) return "interface/ifcommon/com_honor_level_4.png"; // Đồng (Copper)
            return "interface/ifcommon/com_honor_level_5.png";                 // Sắt (Iron)
        }

        /// <summary>
        /// Uses the same bounds as the badge lookup, so the two must change together to keep names
        /// and badges matched.
        /// </summary>
        private static string GetHonorGradeName(int rank)
        {
            if (rank <= 5) return "Vua (King)";
            if (rank <= 15) return "Vàng (Gold)";
            if (rank <= 30) return "Bạc (Silver)";
            if (rank <= 40) return "Đồng (Copper)";
            return "Sắt (Bronze)";
        }

        /// <summary>
        /// Thresholds are checked from highest down, so 200 kills fails 450, 300 and 210, then
        /// matches 135 and gets the centurion title.
        /// </summary>
        private static (string label, string path) GetFortressBattleRankInfo(int kills)
        {
            if (kills >= 450) return ("Thống Lĩnh Chiến Trận", "icon/etc/rank_combat_commander.png");
            if (kills >= 300) return ("Cấm Vệ Tinh Nhuệ", "icon/etc/rank_elite_guard.png");
            if (kills >= 210) return ("Đội Trưởng Xung Kích", "icon/etc/rank_assault_leader.png");
            if (kills >= 135) return ("Bách Phu Trưởng", "icon/etc/rank_centurion.png");
            if (kills >= 75) return ("Tinh Binh Xung Kích", "icon/etc/rank_elite_assault_soilder.png");
            if (kills >= 45) return ("Chiến Binh Xung Kích", "icon/etc/rank_assault_soilder.png");
            return ("Tân Binh Công Thành", "icon/etc/rank_assault_soilder.png");
        }


    }
}
