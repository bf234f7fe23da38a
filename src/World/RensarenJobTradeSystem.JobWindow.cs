using System;
using System.Collections.Generic;
using System.Text;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// The job window's entry points (key J and the association NPCs). The actions hand on to the
    /// job system of the world; where the window credits gold and EXP itself, the amounts come back
    /// through the out values instead of being paid twice.
    /// </summary>
    public partial class RensarenJobTradeSystem : MonoBehaviour
    {
        /// <summary>Cargo quality from which goods are shown as fine ("Cận phẩm").</summary>
        public const int TRADE_QUALITY_FINE = 1;

        static RensarenJobTradeSystem Live => RensarenWorldManager.Instance?.JobTrade;

        public static bool HasActiveJob(int jobType) => jobType >= JobTrader && jobType <= JobHunter;

        public static string GetCityFullName(int cityId) => RensarenWorldDatabase.Instance?.GetCity(cityId)?.name ?? GetCityShortName(cityId);

        /// <summary>Patrols, escorts and ambushes are not run from inside a city's safe zone.</summary>
        public static bool IsJobHomeActivityForbidden(RensarenSavedCharacter ch)
        {
            var wm = RensarenWorldManager.Instance;
            return ch == null || wm == null || wm.IsInSafeZoneNow;
        }

        public static string JoinJobGuild(RensarenSavedCharacter ch, int jobType)
        {
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryJoinJob(jobType, null, out msg);
            return msg;
        }

        public static string LeaveJobGuild(RensarenSavedCharacter ch)
        {
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryLeaveJob(out msg);
            return msg;
        }

        public static string ToggleJobSuit(RensarenSavedCharacter ch)
        {
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryToggleJobSuitEquip(out msg);
            return msg;
        }

        /// <summary>Sells the trade cargo here; the window credits the gold, so it is taken back out of the sale.</summary>
        public static void SellTransportCargo(RensarenSavedCharacter ch, out long gold, out int exp)
        {
            SellCargoForWindow(ch, false, out gold, out long jobExp, out _);
            exp = (int)Math.Min(int.MaxValue, jobExp);
        }

        /// <summary>Fences stolen goods at the black market; the window credits gold and EXP.</summary>
        public static string FenceStolenLoot(RensarenSavedCharacter ch, out long gold, out long exp)
        {
            SellCargoForWindow(ch, true, out gold, out exp, out string msg);
            return msg;
        }

        static void SellCargoForWindow(RensarenSavedCharacter ch, bool stolen, out long gold, out long exp, out string msg)
        {
            gold = 0L;
            exp = 0L;
            msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            var live = Live;
            if (ch == null || live == null) return;
            long before = ch.gold;
            if (live.TrySellAllCargo(stolen, out gold, out exp, out msg))
                ch.gold = before;
        }

        /// <summary>Starts a patrol; the kills, EXP and gold come as the thieves it calls up are beaten.</summary>
        public static string ResolveHunterPatrolAttempt(RensarenSavedCharacter ch, out int kills, out long exp, out long gold)
        {
            kills = 0;
            exp = 0L;
            gold = 0L;
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryStartHunterPatrol(out msg);
            return msg;
        }

        /// <summary>Starts an ambush on a caravan; the loot comes as its guards are beaten.</summary>
        public static string ResolveThiefAmbushAttempt(RensarenSavedCharacter ch, out long exp, out long gold)
        {
            exp = 0L;
            gold = 0L;
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryStartThiefAmbush(out msg);
            return msg;
        }

        public static string HireHunterNpcEscort(RensarenSavedCharacter ch, int option)
        {
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryHireAlliedHunterEscort(out msg);
            return msg;
        }

        /// <summary>The hunter's weekly reward; it is paid by the claim itself, so no gold comes back.</summary>
        public static string CompleteHunterWeeklyOutcome(RensarenSavedCharacter ch, out long exp, out long gold)
        {
            exp = 0L;
            gold = 0L;
            string msg = "Chưa sẵn sàng dữ liệu nhân vật.";
            Live?.TryClaimHunterWeeklyReward(out msg);
            return msg;
        }

        // ── The association NPC's checks ──

        public bool IsEligibleToJoinJob(RensarenSavedCharacter ch, out string msg)
        {
            msg = "";
            if (ch == null) { msg = "Chưa sẵn sàng dữ liệu nhân vật."; return false; }
            if (ch.level < 20) { msg = "Chỉ có thể gia nhập Hiệp hội từ Cấp 20 trở lên!"; return false; }
            if (ch.jobType != JobNone) { msg = "Chỉ được gia nhập một Hiệp hội nghề nghiệp (" + GetJobNameVi(ch.jobType) + "). Hãy rời hiệp hội cũ trước!"; return false; }
            if (ch.jobSuitId > 0) { msg = "Hãy tháo Trang phục Nghề nghiệp đang mặc trước!"; return false; }
            return true;
        }

        public bool CanLeaveJob(RensarenSavedCharacter ch, out string msg)
        {
            msg = "";
            if (ch == null || ch.jobType == JobNone) { msg = "Bạn chưa gia nhập nghề nào."; return false; }
            if (ch.jobSuitId > 0) { msg = "Chưa tháo Trang phục Nghề nghiệp ra khỏi người!"; return false; }
            if (ch.activeTransportItemId > 0) { msg = "Hãy thu hồi Thú Thồ Hàng trước khi rời Hiệp hội nghề nghiệp!"; return false; }
            if (GetTotalCargoUnits(ch) > 0) { msg = "Hãy bán hoặc xử lý hết hàng buôn trên xe trước khi rời nghề!"; return false; }
            return true;
        }

        public bool IsValidJobAlias(string alias, out string msg)
        {
            msg = "";
            string a = (alias ?? "").Trim();
            if (a.Length < 2 || a.Length > 20) { msg = "Biệt danh nghề nghiệp phải dài từ 2 đến 20 ký tự!"; return false; }
            return true;
        }

        // ── Rankings over the characters of this profile ──

        public static List<(string name, long value)> GetJobActivityRanking() => RankCharacters(c => c.jobActivity);

        public static List<(string name, long value)> GetJobContributionRanking() => RankCharacters(c => c.jobContributionPts);

        static List<(string name, long value)> RankCharacters(Func<RensarenSavedCharacter, long> value)
        {
            var list = new List<(string name, long value)>();
            foreach (var c in RensarenSaveProfileStore.Store.characters)
                if (c != null && c.jobType != JobNone)
                    list.Add((string.IsNullOrWhiteSpace(c.jobAlias) ? c.characterName : c.jobAlias, value(c)));
            list.Sort((a, b) => b.value.CompareTo(a.value));
            return list;
        }

        /// <summary>The top ten under a title, one "n. name - value" line each.</summary>
        public static string BuildJobRankingText(List<(string name, long value)> ranks, string title)
        {
            var sb = new StringBuilder(title);
            if (ranks == null || ranks.Count == 0) return sb.Append("\nChưa có dữ liệu xếp hạng.").ToString();
            for (int i = 0; i < ranks.Count && i < 10; i++)
                sb.Append($"\n{i + 1}. {ranks[i].name} - {ranks[i].value:N0}");
            return sb.ToString();
        }

        // ── Weekly settlement at the association NPC ──

        public struct WeeklyRewardTiers
        {
            public int JobType;
            public int JobLevel;
            public int Activity;
            public long Contribution;
        }

        public struct WeeklyRewards
        {
            public long GrantedGold;
            public int TraderMedals;
            public int HunterMedals;
            public int AllyMedals;
            public string SpecialItemName;
        }

        /// <summary>
        /// Takes last week's activity and contribution out of the character (once a week); a zero
        /// JobType means nothing to settle, with the reason in msg.
        /// </summary>
        public WeeklyRewardTiers PullAndResetWeeklyJobStats(RensarenSavedCharacter ch, out string msg)
        {
            msg = "";
            if (ch == null || ch.jobType == JobNone) { msg = "Bạn chưa gia nhập nghề nào."; return default; }
            int week = GetCurrentWeeklyKey();
            if (ch.jobWeeklyRewardClaimedWeek == week)
            {
                msg = $"Bạn đã nhận phần thưởng tuần này! Kỳ kết toán tiếp theo sau {FormatDurationVi(GetTimeUntilNextWeeklyReset())}.";
                return default;
            }
            var stats = new WeeklyRewardTiers
            {
                JobType = ch.jobType,
                JobLevel = Mathf.Max(1, ch.jobType == JobTrader ? ch.traderLevel : ch.jobType == JobThief ? ch.thiefLevel : ch.hunterLevel),
                Activity = ch.weeklyJobActivity,
                Contribution = ch.jobWeeklyContributionPts
            };
            ch.weeklyJobActivity = 0;
            ch.jobWeeklyContributionPts = 0;
            ch.jobWeeklyRewardClaimedWeek = week;
            return stats;
        }

        /// <summary>
        /// Pays the weekly reward on the hunter claim's scale: 25,000 gold a job level plus 50 a
        /// contribution point; one medal of the job's kind per 10 activity.
        /// </summary>
        public WeeklyRewards CalculateWeeklyRewards(WeeklyRewardTiers stats)
        {
            var rew = new WeeklyRewards
            {
                GrantedGold = 25000L * Mathf.Max(1, stats.JobLevel) + stats.Contribution * 50L,
                SpecialItemName = "Không có"
            };
            int medals = stats.Activity / 10;
            if (stats.JobType == JobTrader) rew.TraderMedals = medals;
            else if (stats.JobType == JobHunter) rew.HunterMedals = medals;
            else rew.AllyMedals = medals;
            var ch = _wm?.Stats?.CharData;
            if (ch != null && stats.JobType != JobNone)
            {
                ch.gold += rew.GrantedGold;
                RensarenSaveProfileStore.Save();
            }
            return rew;
        }
    }
}
