/*
 * Runs the job side of the game for the bound player character: joining and leaving the trader,
 * thief and hunter jobs, aliases, wearing the job suit, buying and selling route cargo, job
 * experience and levels, and the job NPC waves that appear outside safe zones. Static helpers hold
 * the pure rules (star tiers, carrying capacity, route multipliers, weekly keys, titles). The
 * instance methods apply those rules to the character data reached through the world manager
 * passed to Bind, and save the profile after each change. Update does nothing until Bind has run.
 * After that it drives the timed parts: the 20-minute special sale cycle, wanted-point decay, aura
 * effects, safe-zone cleanup of job NPCs, and the ambush, counter-patrol and raid waves, whose
 * kills come back through OnJobMobKilled to pay gold, experience and stolen cargo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Hệ Thống Nghề Nghiệp (Job System) chuẩn Silkroad.
    ///
    /// Dân thường và 3 nhánh nghề:
    ///   • JobType 0 — Dân Thường (không nghề)
    ///   • JobType 1 — Thương Nhân (Trader)  : Buôn hàng đặc sản xuyên thành phố chuẩn Silkroad + NPC Bảo tiêu hộ tống
    ///   • JobType 2 — Đạo Tặc (Thief)       : Cướp đường thương đội bằng NPC Đạo Tặc, sống ở Làng Đạo Tặc
    ///   • JobType 3 — Bảo Tiêu (Hunter)     : NPC Bảo tiêu hộ tống, truy quét NPC Đạo Tặc để nhận tiền thưởng
    ///
    /// Trang phục Nghề nghiệp (Job Suit) ẩn tên nhân vật khi mặc.
    /// </summary>
    public partial class RensarenJobTradeSystem : MonoBehaviour
    {
        /// <summary>
        /// Job ids stored in the character's jobType and passed as job kinds. The NPC role numbers
        /// given to SpawnDynamicJobNpc and read by OnJobMobKilled reuse 2 and 3 for thief and
        /// hunter NPCs, while roles 1, 4 and 5 mark ambush thieves, caravan merchants and allied
        /// escorts.
        /// </summary>
        public const int JobNone = 0;
        public const int JobTrader = 1;
        public const int JobThief = 2;
        public const int JobHunter = 3;

        /// <summary>
        /// World manager set by Bind; nearly every instance method returns early or fails while it
        /// is null.
        /// </summary>
        private RensarenWorldManager _wm;

        /// <summary>
        /// Absolute Time.time deadlines for the next automatic ambush check (trader suit), hunter
        /// counter patrol (thief suit) and bandit raid (hunter suit). Update pushes them forward
        /// while the player stays in a safe zone.
        /// </summary>
        private float _nextAmbushCheckAt;
        private float _nextHunterCounterAt;
        private float _nextHunterRaidEventAt;
        /// <summary>
        /// Shared cooldown for the manual hunter patrol and thief ambush missions, so starting
        /// either one delays both.
        /// </summary>
        private float _nextMissionCooldownAt;
        /// <summary>
        /// No automatic wave can start before this time. It is set 30 seconds ahead on Bind, on
        /// every safe-zone frame and on the frame the player leaves the zone.
        /// </summary>
        private float _safeExitGraceUntil;

        /// <summary>
        /// Starts true so the first frame outside a safe zone after Bind is treated as a fresh
        /// exit.
        /// </summary>
        private bool _wasInSafeZone = true;
        /// <summary>
        /// Last sampled player position for travel tracking. While _hasTradeTrackPos is false, the
        /// next Update only records a position and adds no distance.
        /// </summary>
        private Vector3 _lastTradeTrackPos;
        private bool _hasTradeTrackPos;
        /// <summary>
        /// Planar distance walked outside safe zones since the last wave check, one accumulator per
        /// worn suit type. Reaching a threshold can bring the next wave forward.
        /// </summary>
        private float _tradeTravelDistAccum;
        private float _thiefTravelDistAccum;
        private float _hunterTravelDistAccum;

        /// <summary>
        /// Throttle deadlines for repeated messages and decay: transport-distance feed at most
        /// every 12 seconds, thief-in-town banner every 15 seconds, and one wanted point removed
        /// per 60 seconds.
        /// </summary>
        private float _nextCartDistWarnAt;
        private float _nextThiefTownWarnAt;
        private float _nextWantedDecayAt;

        /// <summary>
        /// Queued wave data read by Update. A kind of JobNone means nothing is queued;
        /// ClearPendingWave resets kind and tier and destroys any portal effect.
        /// </summary>
        private int _pendingWaveKind;
        private int _pendingWaveTier;
        private float _pendingWaveSpawnAt;
        private Vector3 _pendingWaveAnchor;
        private GameObject _pendingWavePortalVfx;

        /// <summary>
        /// Currently shown job aura and the key it was spawned for, so UpdateJobAuraVfx only
        /// respawns when the wanted aura changes.
        /// </summary>
        private GameObject _activeJobAuraVfx;
        private string _activeJobAuraKey = "";

        // -------------------------------------------------------------------------
        // Hàng Đặc Sản tự động buôn bán liên tục chu kỳ 20 phút:
        // Đã xuất hiện (13') → Sắp bán (2') → Đang bán giá lợi nhuận cực cao (5')
        // -------------------------------------------------------------------------
        private float _specialSaleCycleAnchor;
        /// <summary>
        /// A value of -1 means no phase has been seen yet, so the first TickSpecialGoodsSchedule
        /// call records the phase without a banner. Phases 0, 1 and 2 are measured from
        /// _specialSaleCycleAnchor, which Bind sets only while it is still unset.
        /// </summary>
        private int _specialSalePhase = -1;

        /// <summary>Đang trong chu kỳ bán hàng đặc sản giá cực đại (Special Sale Active - 5 phút).</summary>
        public bool IsSpecialSaleActive => _specialSalePhase == 2;

        /// <summary>Số giây còn lại của đợt bán hàng đặc sản giá đặc biệt hiện tại.</summary>
        public float SpecialSaleRemainingSec
        {
            get
            {
                // Outside the selling phase there is nothing to count down.
                if (_specialSalePhase != 2) return 0f;
                // Position within the 1200-second cycle. Phase 2 covers 900 to 1200, so the result
                // runs from 300 down to 0; for example, 1000 seconds into the cycle leaves 200.
                float t = (Time.time - _specialSaleCycleAnchor) % 1200f;
                return Mathf.Max(0f, 1200f - t);
            }
        }

        /// <summary>
        /// Live counters for the raid and manual missions. They are set to the number of NPCs
        /// actually spawned and decremented in OnJobMobKilled, floored at zero.
        /// </summary>
        public int ActiveMissionThievesRemaining { get; private set; }
        public int ActiveMissionCaravanRemaining { get; private set; }

        // Đổi nghề tức thì, không cần chờ 10 phút sau khi tháo đồ nghề cũ
        public const bool InstantJobSwitchForTesting = true;

        // Số kiện hàng tối đa cho mỗi cấp sao thương đoàn (1★–5★)
        public static readonly int[] MaxTradeScale = { 0, 510, 918, 1428, 2142, 2856 };

        // Tuyến Silk Road Định tuyến vàng: Trường An → Đôn Hoàng → Hòa Điền → Samarkand → Constantinople
        public static readonly int[] SilkRoadCityOrder = { 1, 2, 5, 25, 20 };

        /// <summary>
        /// Resets all per-session timers relative to now and drops queued waves and aura effects.
        /// The special sale anchor is only written while it is still zero or less, so rebinding
        /// keeps the running sale cycle.
        /// </summary>
        public void Bind(RensarenWorldManager wm)
        {
            _wm = wm;
            // The 30, 35 and 55 second offsets stagger the first trader, thief and hunter checks
            // after binding.
            _nextAmbushCheckAt = Time.time + 30f;
            _nextHunterCounterAt = Time.time + 35f;
            _nextHunterRaidEventAt = Time.time + 55f;
            _safeExitGraceUntil = Time.time + 30f;
            _wasInSafeZone = true;
            _hasTradeTrackPos = false;
            _tradeTravelDistAccum = 0f;
            _thiefTravelDistAccum = 0f;
            _hunterTravelDistAccum = 0f;
            _nextWantedDecayAt = Time.time + 60f;
            if (_specialSaleCycleAnchor <= 0f)
                _specialSaleCycleAnchor = Time.time;
            ClearPendingWave();
            ClearJobAuraVfx();
        }

        /// <summary>
        /// Called before spawning a new wave, on every safe-zone frame and on disable, so a stale
        /// portal effect never outlives its wave.
        /// </summary>
        private void ClearPendingWave()
        {
            _pendingWaveKind = JobNone;
            _pendingWaveTier = 0;
            if (_pendingWavePortalVfx != null)
            {
                Destroy(_pendingWavePortalVfx);
                _pendingWavePortalVfx = null;
            }
        }

        private void ClearJobAuraVfx()
        {
            if (_activeJobAuraVfx != null)
            {
                Destroy(_activeJobAuraVfx);
                _activeJobAuraVfx = null;
            }
            _activeJobAuraKey = "";
        }

        /// <summary>
        /// Destroys effect objects this component created so they don't linger after it is
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            ClearPendingWave();
            ClearJobAuraVfx();
        }

        // -------------------------------------------------------------------------
        // Luật & Hằng số Nghề nghiệp (Job Rules & Constants)
        // -------------------------------------------------------------------------
        public static string GetJobNameVi(int jobType)
        {
            // Any id other than 1–3, including JobNone, gives the "not joined" label.
            switch (jobType)
            {
                case JobTrader: return "Thương Nhân";
                case JobThief: return "Đạo Tặc";
                case JobHunter: return "Bảo Tiêu";
                default: return "Chưa gia nhập";
            }
        }

        // -------------------------------------------------------------------------
        // Cấu hình Danh hiệu Thương Nhân / Bảo Tiêu / Đạo Tặc Silkroad chuẩn Việt hóa
        // Phân biệt theo Tộc (Trung Quốc: race 0, Châu Âu: race 1), cấp 1–7
        // -------------------------------------------------------------------------
        public static string GetJobTitleVi(int jobType, int jobLv, int race = 0)
        {
            // Levels outside 1–7 are clamped, so level 0 reads as level 1 and anything above 7
            // uses the level-7 title in each default case.
            int lv = Mathf.Clamp(jobLv, 1, 7);
            // Only race 1 picks the European tables; every other race value uses the tables below.
            // Unknown job types return the commoner title in both branches.
            if (race == 1) // Châu Âu
            {
                switch (jobType)
                {
                    case JobTrader:
                        switch (lv)
                        {
                            case 1: return "Thương nhân sơ cấp";
                            case 2: return "Tiểu doanh nhân";
                            case 3: return "Thương nhân tập sự";
                            case 4: return "Thương nhân";
                            case 5: return "Thương nhân bách phú";
                            case 6: return "Thương nhân vạn phú";
                            default: return "Thương nhân kỳ phú";
                        }
                    case JobHunter:
                        switch (lv)
                        {
                            case 1: return "Sơ cấp bảo tiêu";
                            case 2: return "Bảo tiêu trung cấp";
                            case 3: return "Bảo tiêu";
                            case 4: return "Bảo tiêu đầu mục";
                            case 5: return "Chuyên gia bảo tiêu";
                            case 6: return "Bảo tiêu vương giả";
                            default: return "Bảo tiêu sứ";
                        }
                    case JobThief:
                        switch (lv)
                        {
                            case 1: return "Đạo chích sơ cấp";
                            case 2: return "Đạo chích";
                            case 3: return "Đại đạo chích";
                            case 4: return "Lưu danh đạo chích";
                            case 5: return "Phong lưu đạo chích";
                            case 6: return "Vương giả đạo chích";
                            default: return "Đạo chích thần vương";
                        }
                }
                return "Dân Thường";
            }

            switch (jobType)
            {
                case JobTrader:
                    switch (lv)
                    {
                        case 1: return "Thương nhân sơ cấp";
                        case 2: return "Thương nhân học nghề";
                        case 3: return "Thương nhân thành danh";
                        case 4: return "Thương nhân bách nghệ";
                        case 5: return "Đại phú thương";
                        case 6: return "Phú thương kỳ lụa";
                        default: return "Thiên địa kỳ thương";
                    }
                case JobHunter:
                    switch (lv)
                    {
                        case 1: return "Bảo tiêu tập sự";
                        case 2: return "Bảo tiêu nhập môn";
                        case 3: return "Bảo tiêu trung cấp";
                        case 4: return "Bảo tiêu vương giả";
                        case 5: return "Bảo tiêu thánh giả";
                        case 6: return "Huyền thoại kỳ vương";
                        default: return "Thiên địa kỳ tiêu";
                    }
                case JobThief:
                    switch (lv)
                    {
                        case 1: return "Đạo tặc sơ cấp";
                        case 2: return "Đạo tặc trung cấp";
                        case 3: return "Đạo tặc danh ác";
                        case 4: return "Đạo tặc cao cấp";
                        case 5: return "Đạo tặc vương giả";
                        case 6: return "Đạo tặc kỳ vương";
                        default: return "Thiên địa đạo tặc";
                    }
            }
            return "Dân Thường";
        }

        public static int GetSuitJobType(RensarenGameItemDef def)
        {
            // Only items in the job_suit slot count. The upper-cased code's job marker decides
            // first, and typeId4 is the fallback when no marker is found.
            if (def == null || def.slot != "job_suit") return JobNone;
            string c = (def.code ?? "").ToUpperInvariant();
            if (c.Contains("_TRADER_")) return JobTrader;
            if (c.Contains("_THIEF_")) return JobThief;
            if (c.Contains("_HUNTER_")) return JobHunter;
            switch (def.typeId4)
            {
                case 1: return JobTrader;
                case 2: return JobThief;
                case 3: return JobHunter;
            }
            return JobNone;
        }

        public static int GetEquippedJobSuitType(RensarenSavedCharacter ch)
        {
            // A character with no suit id, or with a suit id the database cannot resolve, counts
            // as wearing none.
            if (ch == null || ch.jobSuitId <= 0) return JobNone;
            return GetSuitJobType(RensarenWorldDatabase.Instance?.GetItem(ch.jobSuitId));
        }

        public static bool IsWearingJobSuit(RensarenSavedCharacter ch, int requiredJobType = JobNone)
        {
            // With requiredJobType left at JobNone any worn suit matches; otherwise the suit's job
            // must equal it.
            int worn = GetEquippedJobSuitType(ch);
            if (worn == JobNone) return false;
            return requiredJobType == JobNone || worn == requiredJobType;
        }

        // -------------------------------------------------------------------------
        // Hệ Quy Mô Chở Hàng & Sao Thương Đoàn (Trade Scale & Capacity)
        // -------------------------------------------------------------------------
        public static int GetTradeStarRating(int totalUnits)
        {
            // Tiers follow MaxTradeScale. 1–510 units is 1 star, 511–918 is 2, 919–1428 is 3, and
            // 1429–2142 is 4. Every count above 2142 is 5, including counts past the 2856 table
            // cap.
            if (totalUnits <= 0) return 0;
            for (int s = 1; s <= 5; s++)
            {
                if (totalUnits <= MaxTradeScale[s]) return s;
            }
            return 5;
        }

        public static string FormatStars(int stars)
        {
            // Zero or negative shows as "0★"; larger values are capped at five star characters.
            if (stars <= 0) return "0★";
            return new string('★', Mathf.Clamp(stars, 1, 5));
        }

        /// <summary>
        /// A null stolenFilter sums all entries; true or false sums only stolen or only bought
        /// cargo. Null entries and non-positive counts are skipped.
        /// </summary>
        public static int GetTotalCargoUnits(RensarenSavedCharacter ch, bool? stolenFilter = null)
        {
            if (ch?.tradeCargo == null) return 0;
            int tot = 0;
            for (int i = 0; i < ch.tradeCargo.Count; i++)
            {
                RensarenTradeCargoEntry e = ch.tradeCargo[i];
                if (e == null || e.count <= 0) continue;
                if (stolenFilter.HasValue && e.isStolen != stolenFilter.Value) continue;
                tot += e.count;
            }
            return tot;
        }

        public static int GetTransportCargoCapacity(RensarenSavedCharacter ch)
        {
            // With no character the capacity is 400. With no transport anywhere it is 510, the
            // 1-star cap.
            if (ch == null) return 400;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            int itemId = ch.activeTransportItemId;
            // When no transport is active, the inventory item with the ITEM_COS_T_ prefix and the
            // highest capacity is used. Ties keep the first one found.
            if (itemId <= 0 && ch.inventory != null)
            {
                int best = 0;
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    RensarenGameItemDef item = wdb?.GetItem(ch.inventory[i].itemId);
                    if (item == null || item.code == null || !item.code.StartsWith("ITEM_COS_T_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    int cap = GetTransportItemCapacity(item.code);
                    if (cap > best) { best = cap; itemId = item.id; }
                }
            }
            if (itemId <= 0) return 510;

            // An active transport id that the database cannot resolve also falls back to 510.
            RensarenGameItemDef d = wdb?.GetItem(itemId);
            if (d == null) return 510;
            return GetTransportItemCapacity(d.code);
        }

        public static int GetTransportItemCapacity(string code)
        {
            // Checks are ordered so that longer names win over substrings they contain. For
            // example, ITEM_COS_T_DHORSE3 contains "HORSE3" but returns 4040 rather than 2400. A
            // code with no known animal, including null, gets 1760.
            string c = (code ?? "").ToUpperInvariant();
            if (c.Contains("BUFFALO") || c.Contains("RHINOCEROS") || c.Contains("ELEPHANT")) return 4200;
            if (c.Contains("COW3")) return 5400;
            if (c.Contains("COW2") || c.Contains("BEHEMOTH")) return 4680;
            if (c.Contains("DHORSE3")) return 4040;
            if (c.Contains("COW1")) return 3960;
            if (c.Contains("LIZARD") || c.Contains("DHORSE2")) return 3520;
            if (c.Contains("CAMEL3")) return 3240;
            if (c.Contains("DHORSE1")) return 2960;
            if (c.Contains("CAMEL2")) return 2480;
            if (c.Contains("HORSE3")) return 2400;
            if (c.Contains("CAMEL1")) return 1760;
            if (c.Contains("HORSE2")) return 1880;
            if (c.Contains("HORSE1")) return 1320;
            if (c.Contains("DONKEY")) return 1280;
            return 1760;
        }

        /// <summary>
        /// One slot per 40 capacity units with a floor of 16; for example, a 1760 capacity gives 44
        /// slots and 1280 gives 32.
        /// </summary>
        public static int GetTransportItemSlots(string code) => Mathf.Max(16, GetTransportItemCapacity(code) / 40);

        /// <summary>
        /// 500 gold per character level with a 2000 floor. Since joining needs level 20, the join
        /// fee is at least 10,000.
        /// </summary>
        public static long GetJobJoinFeeGold(int charLevel) => Math.Max(2000L, charLevel * 500L);

        /// <summary>
        /// 1000 gold per level with a 5000 floor; for example, level 30 pays 30,000 to rename.
        /// </summary>
        public static long GetJobAliasModifyFeeGold(int charLevel) => Math.Max(5000L, charLevel * 1000L);

        // -------------------------------------------------------------------------
        // Chu kỳ tuần (UTC+7, bắt đầu thứ Hai)
        // -------------------------------------------------------------------------
        public static int GetCurrentWeeklyKey()
        {
            // The clock is shifted to UTC+7 before the week is computed, so the key rolls over at
            // that zone's Monday midnight.
            DateTime now = DateTime.UtcNow.AddHours(7);
            int week = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            // Packs year and week as year*100+week, so week 7 of year Y becomes Y*100+7. Stored
            // claims are compared to it by equality only.
            return now.Year * 100 + week;
        }

        public static TimeSpan GetTimeUntilNextWeeklyReset()
        {
            DateTime now = DateTime.UtcNow.AddHours(7);
            // Days from the shifted weekday to Monday: Sunday (0) gives 1, Wednesday (3) gives 5,
            // and Monday gives 0, which is bumped to a full 7 days.
            int daysUntilNextMonday = (1 - (int)now.DayOfWeek + 7) % 7;
            if (daysUntilNextMonday == 0) daysUntilNextMonday = 7;
            // The reset falls at midnight of that Monday in the shifted clock.
            DateTime nextReset = now.Date.AddDays(daysUntilNextMonday);
            return nextReset - now;
        }

        public static bool IsInJobLeaveCooldown(RensarenSavedCharacter ch, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            if (ch == null) return false;
            // Đổi nghề tức thì hoàn toàn theo yêu cầu (không dùng cooldown 10p)
            ch.jobLeaveCooldownEndUtcTicks = 0L;
            return false;
        }

        public static bool IsInJobPenalty(RensarenSavedCharacter ch, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            // A zero or negative end tick means no penalty was set.
            if (ch == null || ch.jobPenaltyEndUtcTicks <= 0L) return false;

            long nowTicks = DateTime.UtcNow.Ticks;
            // An expired penalty is cleared on read, together with the remembered detached job, so
            // later checks see a clean state.
            if (ch.jobPenaltyEndUtcTicks <= nowTicks)
            {
                ch.jobPenaltyEndUtcTicks = 0L;
                ch.lastDetachedJobType = 0;
                return false;
            }
            remaining = new TimeSpan(ch.jobPenaltyEndUtcTicks - nowTicks);
            return true;
        }

        public static bool IsInOppositeJobPenalty(RensarenSavedCharacter ch, int targetJobType, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            // Outside a penalty nothing blocks. During a penalty, targeting the same job that was
            // last taken off is allowed and remaining is reset to zero. Any other target stays
            // blocked, including every target when no detached job is remembered.
            if (!IsInJobPenalty(ch, out remaining)) return false;
            if (ch.lastDetachedJobType > 0 && targetJobType == ch.lastDetachedJobType)
            {
                remaining = TimeSpan.Zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a worn trader suit carrying 1 to 510 units of bought cargo; stolen units
        /// are ignored. This drives the trader safe aura and matches the 1-star band that Update
        /// leaves out of ambush checks.
        /// </summary>
        public static bool Is1StarSafeTrader(RensarenSavedCharacter ch)
        {
            if (!IsWearingJobSuit(ch, JobTrader)) return false;
            int unitsSafe = GetTotalCargoUnits(ch, stolenFilter: false);
            return unitsSafe > 0 && GetTradeStarRating(unitsSafe) == 1;
        }

        public static string FormatDurationVi(TimeSpan ts)
        {
            // Shows the two largest non-zero units; for example, 90 seconds gives "1 phút 30
            // giây". Any positive span under one second is shown as 1 second rather than 0.
            if (ts.TotalSeconds <= 0) return "0 phút";
            if (ts.Days > 0) return $"{ts.Days} ngày {ts.Hours} giờ {ts.Minutes} phút";
            if (ts.Hours > 0) return $"{ts.Hours} giờ {ts.Minutes} phút";
            if (ts.Minutes > 0) return $"{ts.Minutes} phút {ts.Seconds} giây";
            return $"{Mathf.Max(1, ts.Seconds)} giây";
        }

        // -------------------------------------------------------------------------
        // Kinh nghiệm thăng cấp Nghề nghiệp chuẩn Silkroad Online
        // -------------------------------------------------------------------------
        public static long GetJobExpRequired(int jobLv)
        {
            // Levels are clamped to 1–7. A database level entry's trader column, when positive, is
            // used for every job type; otherwise the built-in table applies.
            int lv = Mathf.Clamp(jobLv, 1, 7);
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (wdb != null)
            {
                RensarenLevelEntry entry = wdb.GetLevelEntry(lv);
                if (entry != null && entry.jobExpTrader > 0L)
                    return entry.jobExpTrader;
            }

            switch (lv)
            {
                case 1: return 70875L;
                case 2: return 2388750L;
                case 3: return 8793750L;
                case 4: return 38745000L;
                case 5: return 91665000L;
                case 6: return 240187500L;
                // Level 7 returns int.MaxValue as a cap, but AddJobExp stops levelling at 7 and
                // never asks for it.
                default: return 2147483647L;
            }
        }

        // -------------------------------------------------------------------------
        // Định giá thương mại theo tuyến Silk Road
        // -------------------------------------------------------------------------
        public static int GetCityRouteIndex(int cityId)
        {
            // The index is the city's position in SilkRoadCityOrder (0–4), and route distance is
            // the difference of two indices.
            for (int i = 0; i < SilkRoadCityOrder.Length; i++)
            {
                if (SilkRoadCityOrder[i] == cityId) return i;
            }
            // Taklamakan (30) and Núi Roc (35) lie past Hòa Điền on the way to Samarkand and take
            // Hòa Điền's place; Alexandria (40) lies one leg past Constantinople.
            if (cityId == 30 || cityId == 35) return GetCityRouteIndex(5);
            // Both lookups go through the table, so cities 30 and 35 get index 2 and city 40 gets
            // index 5, one past the last listed route city.
            if (cityId == 40) return GetCityRouteIndex(20) + 1;
            // Unknown cities map to index 0, the same index as the first route city.
            return 0;
        }

        /// <summary>
        /// Unknown ids show a generic city label.
        /// </summary>
        public static string GetCityShortName(int cityId)
        {
            switch (cityId)
            {
                case 1: return "Trường An";
                case 2: return "Đôn Hoàng";
                case 5: return "Hòa Điền";
                case 30: return "Taklamakan";
                case 35: return "Núi Roc";
                case 25: return "Samarkand";
                case 20: return "Constantinople";
                case 40: return "Alexandria";
                default: return "Thành";
            }
        }

        /// <summary>
        /// Each route city maps to the item code prefix of its specialty goods. Unknown ids reuse
        /// the first city's prefix and so list that city's goods.
        /// </summary>
        public static string GetSpecialtyPrefixForCity(int cityId)
        {
            switch (cityId)
            {
                case 1: return "ITEM_ETC_TRADE_CH_";
                case 2: return "ITEM_ETC_TRADE_WC_";
                case 5: return "ITEM_ETC_TRADE_KT_";
                case 30: return "ITEM_ETC_TRADE_TK_";
                case 35: return "ITEM_ETC_TRADE_RM_";
                case 25: return "ITEM_ETC_TRADE_CA_";
                case 20: return "ITEM_ETC_TRADE_EU_";
                case 40: return "ITEM_ETC_TRADE_SD_";
                default: return "ITEM_ETC_TRADE_CH_";
            }
        }

        /// <summary>
        /// Scans every database item for the city's prefix, case-insensitively. An empty list comes
        /// back when the database is missing or nothing matches.
        /// </summary>
        public static List<RensarenGameItemDef> GetCitySpecialtyGoods(int cityId)
        {
            List<RensarenGameItemDef> list = new List<RensarenGameItemDef>();
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (wdb == null) return list;
            string prefix = GetSpecialtyPrefixForCity(cityId);
            foreach (KeyValuePair<int, RensarenGameItemDef> kv in wdb.ItemsById)
            {
                RensarenGameItemDef def = kv.Value;
                if (def == null || string.IsNullOrEmpty(def.code)) continue;
                if (def.code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    list.Add(def);
            }
            // An ordinal sort by code gives a fixed order whatever the dictionary's enumeration
            // order is.
            list.Sort((a, b) => string.CompareOrdinal(a.code, b.code));
            return list;
        }

        public static float GetRouteProfitMultiplier(int originCityId, int destCityId, int starRating, int jobLv, bool isStolen)
        {
            // Stolen goods ignore route and star tier and get 2.4 times the job-level bonus; for
            // example, thief level 5 gives 2.4 × 1.24 = 2.976.
            if (isStolen)
            {
                return 2.4f * (1f + Mathf.Max(0, jobLv - 1) * 0.06f);
            }

            // For example, origin 1 (index 0) to 25 (index 3) is 3 legs, giving 3.8. Times 1.15
            // for 2 stars and 1.12 for job level 3, that is about 4.89.
            int dist = Mathf.Abs(GetCityRouteIndex(originCityId) - GetCityRouteIndex(destCityId));
            // Two different cities that share a route place are still one leg apart.
            if (dist == 0 && originCityId != destCityId) dist = 1;
            // Only a sale in the city of purchase reaches this branch, and it returns a flat 0.9
            // with no star or level bonus.
            if (dist == 0)
            {
                return 0.9f; // Giao tại chỗ lỗ 10%
            }

            float distMul;
            switch (dist)
            {
                case 1: distMul = 1.75f; break;
                case 2: distMul = 2.65f; break;
                case 3: distMul = 3.8f; break;
                // Four or more legs, including the extended index 5, use the top multiplier.
                default: distMul = 5.25f; break; // Xuyên Silk road từ Trường An → Constantinople
            }

            float starMul;
            switch (starRating)
            {
                case 1: starMul = 1.0f; break;
                case 2: starMul = 1.15f; break;
                case 3: starMul = 1.35f; break;
                case 4: starMul = 1.6f; break;
                // 5 stars and any unexpected rating use 1.95.
                default: starMul = 1.95f; break;
            }

            // Each job level past 1 adds 6%, so level 7 gives 1.36.
            float jobMul = 1f + Mathf.Max(0, jobLv - 1) * 0.06f;
            return distMul * starMul * jobMul;
        }

        public static string GetStarterSuitCode(int race, int gender, int jobType)
        {
            // Race 1 uses European item codes with suit number 01; every other race uses the other
            // codes with suit number 04. Gender 1 is treated as female.
            bool isEu = race == 1;
            bool isFem = gender == 1;
            string gBase = isFem ? "W" : "M";
            if (isEu)
            {
                // European female suits carry an F marker instead of W. The switch below serves
                // European males and any unknown job type, which falls back to the hunter suit.
                if (isFem)
                {
                    if (jobType == JobHunter) return "ITEM_EU_F_TRADE_HUNTER_01";
                    if (jobType == JobTrader) return "ITEM_EU_F_TRADE_TRADER_01";
                    if (jobType == JobThief) return "ITEM_EU_F_TRADE_THIEF_01";
                }
                switch (jobType)
                {
                    case JobTrader: return "ITEM_EU_" + gBase + "_TRADE_TRADER_01";
                    case JobThief: return "ITEM_EU_" + gBase + "_TRADE_THIEF_01";
                    default: return "ITEM_EU_" + gBase + "_TRADE_HUNTER_01";
                }
            }
            // Unknown job types get the hunter suit here too.
            string fBase = isFem ? "W" : "M";
            switch (jobType)
            {
                case JobTrader: return "ITEM_CH_" + fBase + "_TRADE_TRADER_04";
                case JobThief: return "ITEM_CH_" + fBase + "_TRADE_THIEF_04";
                default: return "ITEM_CH_" + fBase + "_TRADE_HUNTER_04";
            }
        }

        // -------------------------------------------------------------------------
        // Gia nhập Hiệp hội Nghề nghiệp theo chuẩn Silkroad
        // -------------------------------------------------------------------------
        public bool TryJoinJob(int newJobType, string alias, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (ch == null || wdb == null) { msg = "Chưa sẵn sàng dữ liệu nhân vật."; return false; }

            // Level 20 is the minimum to join.
            if (ch.level < 20)
            {
                msg = "Chỉ có thể gia nhập Hiệp hội từ Cấp 20 trở lên (chuẩn Silkroad)!";
                return false;
            }

            if (newJobType < JobTrader || newJobType > JobHunter)
            {
                msg = "Nghề nghiệp không hợp lệ.";
                return false;
            }

            if (IsInJobLeaveCooldown(ch, out TimeSpan rem))
            {
                msg = "Không thể gia nhập Hiệp hội trong vòng 7 ngày sau khi rời nghề! (Còn " + FormatDurationVi(rem) + ")";
                return false;
            }

            // A character can re-join the job it already holds, free of charge, but must leave
            // before switching to another job.
            if (ch.jobType != JobNone && ch.jobType != newJobType)
            {
                msg = "Chỉ được gia nhập một Hiệp hội nghề nghiệp (" + GetJobNameVi(ch.jobType) + "). Hãy rời hiệp hội cũ trước!";
                return false;
            }

            // A worn suit of another job blocks joining, which keeps suit and job consistent.
            if (ch.jobSuitId > 0 && GetEquippedJobSuitType(ch) != newJobType)
            {
                msg = "Hãy tháo Trang phục Nghề nghiệp đang mặc trước!";
                return false;
            }

            // Only a first join from no job pays the fee. Gold is checked before anything is
            // changed, so a failed payment leaves the character untouched.
            long feeGold = ch.jobType == JobNone ? GetJobJoinFeeGold(ch.level) : 0L;
            if (feeGold > 0 && ch.gold < feeGold)
            {
                msg = $"Không đủ Vàng để gia nhập Hiệp hội (Cần {feeGold:N0} Vàng theo Cấp {ch.level})!";
                return false;
            }
            if (feeGold > 0)
                ch.gold -= feeGold;

            ch.jobType = newJobType;

            // A supplied alias is trimmed and cut to 20 characters. Without one, an existing alias
            // is kept, or else a default of job name plus character name is built and also cut to
            // 20.
            if (!string.IsNullOrWhiteSpace(alias))
            {
                string a = alias.Trim();
                if (a.Length > 20) a = a.Substring(0, 20);
                ch.jobAlias = a;
            }
            else if (string.IsNullOrWhiteSpace(ch.jobAlias))
            {
                string ca = GetJobNameVi(newJobType) + "_" + ch.characterName;
                if (ca.Length > 20) ca = ca.Substring(0, 20);
                ch.jobAlias = ca;
            }

            // All three job level tracks are raised to at least 1, whichever job is joined.
            if (ch.traderLevel < 1) ch.traderLevel = 1;
            if (ch.hunterLevel < 1) ch.hunterLevel = 1;
            if (ch.thiefLevel < 1) ch.thiefLevel = 1;

            string starterCode = GetStarterSuitCode(ch.race, ch.gender, newJobType);
            // If the starter code is missing from the database, the first job_suit item of the
            // right job in dictionary enumeration order is used instead.
            RensarenGameItemDef suitDef = wdb.GetItemByCode(starterCode);
            if (suitDef == null)
            {
                foreach (KeyValuePair<int, RensarenGameItemDef> kv in wdb.ItemsById)
                {
                    if (kv.Value == null || kv.Value.slot != "job_suit") continue;
                    if (GetSuitJobType(kv.Value) == newJobType)
                    {
                        suitDef = kv.Value;
                        break;
                    }
                }
            }

            string giftMsg = "";
            // The suit is gifted only when it is neither worn nor already in the inventory, so
            // re-joining never duplicates it.
            if (suitDef != null && ch.jobSuitId != suitDef.id && !ch.inventory.Exists(x => x.itemId == suitDef.id))
            {
                _wm.AddInventoryItem(suitDef.id, 1);
                giftMsg = $" (Tặng kèm {suitDef.name})";
            }

            if (newJobType == JobTrader)
            {
                // Traders also get a starter transport (camel first, horse as fallback) unless
                // they already own it; thieves get three return scrolls on the same rule.
                RensarenGameItemDef trDef = wdb.GetItemByCode("ITEM_COS_T_CAMEL1") ?? wdb.GetItemByCode("ITEM_COS_T_HORSE1");
                if (trDef != null && !ch.inventory.Exists(x => x.itemId == trDef.id))
                {
                    _wm.AddInventoryItem(trDef.id, 1);
                    giftMsg += " + " + trDef.name;
                }
            }
            else if (newJobType == JobThief)
            {
                RensarenGameItemDef tdScr = wdb.GetItemByCode("ITEM_ETC_SCROLL_RETURN_THIEFDEN_01");
                if (tdScr != null && !ch.inventory.Exists(x => x.itemId == tdScr.id))
                {
                    _wm.AddInventoryItem(tdScr.id, 3);
                    giftMsg += " + 3 Cuộn về Sào Huyệt";
                }
            }

            RensarenAudioManager.Instance?.PlayLevelUp();
            RensarenSaveProfileStore.Save();

            string feeNote = feeGold > 0 ? $" (Lệ phí {feeGold:N0} Vàng)" : "";
            msg = "Đã gia nhập Hiệp hội [" + GetJobNameVi(newJobType) + "]" + feeNote + " với bí danh [" + ch.jobAlias + "]!" + giftMsg;
            _wm.Hud?.ShowNoticeBanner(msg, "job", true);
            return true;
        }

        /// <summary>
        /// Aliases can only change while a job is held and the suit is off. The first alias is
        /// free; changing an existing one costs GetJobAliasModifyFeeGold.
        /// </summary>
        public bool TryCreateOrModifyAlias(string newAlias, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null) return false;
            if (ch.jobType == JobNone) { msg = "Cần gia nhập một Hiệp hội nghề nghiệp trước khi tạo/đổi Biệt danh!"; return false; }
            if (ch.jobSuitId > 0) { msg = "Không thể thay đổi Biệt danh khi đang mặc Trang phục Nghề nghiệp!"; return false; }

            string a = (newAlias ?? "").Trim();
            // Length is checked after trimming, so "  a  " counts as one character and fails.
            if (a.Length < 2 || a.Length > 20)
            {
                msg = "Biệt danh nghề nghiệp phải dài từ 2 đến 20 ký tự!";
                return false;
            }

            bool isModifying = !string.IsNullOrWhiteSpace(ch.jobAlias);
            long feeGold = isModifying ? GetJobAliasModifyFeeGold(ch.level) : 0L;
            if (feeGold > 0 && ch.gold < feeGold)
            {
                msg = $"Không đủ Vàng để thay đổi Biệt danh (Cần {feeGold:N0} Vàng)!";
                return false;
            }

            if (feeGold > 0)
                ch.gold -= feeGold;

            string oldAlias = ch.jobAlias;
            ch.jobAlias = a;
            RensarenSaveProfileStore.Save();

            _wm?.CompanionCtrl?.RefreshPetNameplateText();
            msg = isModifying
                ? $"Đã đổi Biệt danh nghề nghiệp từ [{oldAlias}] thành [{a}] (Tốn {feeGold:N0} Vàng)."
                : "Đã tạo Biệt danh nghề nghiệp mới [" + a + "] thành công!";
            _wm?.Hud?.ShowToast(msg, true);
            return true;
        }

        /// <summary>Bảo tiêu nhận thưởng hoạt động tuần.</summary>
        public bool TryClaimHunterWeeklyReward(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null) return false;
            if (ch.jobType != JobHunter)
            {
                msg = "Chỉ thành viên Hiệp hội Bảo tiêu mới có thể nhận phần thưởng hoạt động tuần!";
                return false;
            }
            // One claim per weekly key. The stored key is compared to the current one, so skipped
            // weeks do not stack rewards.
            int currentWeek = GetCurrentWeeklyKey();
            if (ch.jobWeeklyRewardClaimedWeek == currentWeek)
            {
                msg = $"Bạn đã nhận phần thưởng tuần này! Kỳ kết toán tiếp theo sau {FormatDurationVi(GetTimeUntilNextWeeklyReset())}.";
                return false;
            }

            // For example, hunter level 2, 3 thieves killed and 100 contribution points give
            // 50,000 + 45,000 + 5,000 = 100,000 gold. This method resets neither the kill count
            // nor the contribution points.
            long rw = 25000L * Mathf.Max(1, ch.hunterLevel) + ch.jobThievesKilled * 15000L + ch.jobWeeklyContributionPts * 50L;
            ch.gold += rw;
            ch.jobWeeklyRewardClaimedWeek = currentWeek;
            RensarenSaveProfileStore.Save();
            RensarenAudioManager.Instance?.PlayLevelUp();
            msg = $"Đã nhận thưởng hoạt động Bảo tiêu tuần này: +{rw:N0} Vàng!";
            _wm?.Hud?.ShowToast(msg, true);
            return true;
        }

        /// <summary>
        /// Leaving requires the suit off, no active transport and no cargo of either kind; job
        /// levels and experience are kept.
        /// </summary>
        public bool TryLeaveJob(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null) return false;
            if (ch.jobType == JobNone)
            {
                msg = "Bạn chưa gia nhập nghề nào.";
                return false;
            }

            if (ch.jobSuitId > 0)
            {
                msg = "Chưa tháo Trang phục Nghề nghiệp ra khỏi người!";
                return false;
            }

            if (ch.activeTransportItemId > 0)
            {
                msg = "Hãy thu hồi Thú Thồ Hàng trước khi rời Hiệp hội nghề nghiệp!";
                return false;
            }

            if (GetTotalCargoUnits(ch) > 0)
            {
                msg = "Hãy bán hoặc xử lý hết hàng buôn trên xe trước khi rời nghề!";
                return false;
            }

            string oldJobName = GetJobNameVi(ch.jobType);
            ch.jobType = JobNone;
            // Rời nghề chuẩn Silkroad theo yêu cầu: Gia nhập lại ngay tức thì (không chờ 7 ngày)
            ch.jobLeaveCooldownEndUtcTicks = 0L;
            RensarenSaveProfileStore.Save();
            msg = $"Bạn đã rời khỏi Hiệp hội " + oldJobName + ". Có thể gia nhập nghề khác ngay lập tức!";
            _wm.Hud?.ShowToast(msg, true);
            return true;
        }

        // -------------------------------------------------------------------------
        // Mặc/Tháo Trang phục Nghề nghiệp (Equip/Unequip Job Suit) hợp nhất
        // -------------------------------------------------------------------------
        public bool TryToggleJobSuitEquip(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (ch == null || wdb == null) return false;

            // A worn suit means this call takes it off; otherwise it tries to put one on.
            if (ch.jobSuitId > 0)
            {
                // Tháo trang phục nghề
                if (ch.activeTransportItemId > 0)
                {
                    msg = "Không thể tháo Trang phục Nghề khi đang triệu hồi Thú Thồ Hàng!";
                    return false;
                }

                // Cấm cởi ngay sau trận chiến hoặc ngay sau khi mặc đồ
                if (_wm.CombatLockRemaining > 0.05f)
                {
                    // The remaining lock is rounded up and shown as at least one second.
                    int cdSec = Mathf.Max(1, Mathf.CeilToInt(_wm.CombatLockRemaining));
                    msg = $"Bạn chỉ có thể bỏ trang bị nghề nghiệp sau 20 giây kể từ trận chiến cuối cùng! (Còn {cdSec} giây)";
                    return false;
                }
                if (_wm.IsJobSuitActivationLocked)
                {
                    int cdSec = Mathf.Max(1, Mathf.CeilToInt(_wm.JobSuitActivationLockRemaining));
                    msg = $"Không thể cởi trang bị nghề nghiệp trong vòng 10 giây kể từ lúc đeo vào! (Còn {cdSec} giây)";
                    return false;
                }

                // Carrying any cargo, stolen or bought, keeps the suit on outside the safe zone.
                if (GetTotalCargoUnits(ch) > 0 && !RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, _wm.PlayerCtrl.transform.position))
                {
                    msg = "Không thể tháo Trang phục Nghề ngoài thành khi đang chở hàng buôn!";
                    return false;
                }

                // The manager's unequip result decides success, and the profile is only saved when
                // it succeeded.
                if (!_wm.UnequipSlot("job_suit"))
                {
                    msg = "Không thể tháo Trang phục Nghề vào lúc này.";
                    return false;
                }
                RensarenSaveProfileStore.Save();
                msg = "Đã tháo Trang phục Nghề nghiệp (hiện lại tên nhân vật • Thời gian chờ đổi sang nghề khác: 10 phút).";
                return true;
            }

            // Mặc trang phục nghề
            if (ch.jobType == JobNone)
            {
                msg = "Hãy gia nhập 1 trong 3 Nghề trước!";
                return false;
            }

            // Equip checks run in this order, and the first failing one sets the message.
            if (!_wm.IsInSafeZoneNow)
            {
                msg = "Chỉ có thể mang đồ nghề khi ở trong thành!";
                return false;
            }

            if (ch.activeMountItemId > 0)
            {
                msg = "Không thể mang đồ nghề khi đang sử dụng thú di chuyển!";
                return false;
            }

            if (_wm.PlayerCtrl != null && _wm.PlayerCtrl.IsMurderModeActive)
            {
                msg = "Không thể mang đồ nghề khi ở trong tình trạng sát nhân!";
                return false;
            }

            if (_wm.PlayerCtrl != null && _wm.PlayerCtrl.IsInPersonalStall)
            {
                msg = "Không thể mặc Trang phục Nghề khi đang mở Gian hàng cá nhân!";
                return false;
            }

            if (_wm.PlayerCtrl != null && _wm.PlayerCtrl.IsFreePvpActive)
            {
                msg = "Không thể tham gia nghề nghiệp khi đang đeo khăn chiến đấu tự do!";
                return false;
            }

            // While wanted points remain, only a thief can put the suit on.
            if (ch.jobWantedPoints > 0 && ch.jobType != JobThief)
            {
                msg = "Chỉ có thể làm Đạo tặc vì bạn đang trong tình trạng bị truy nã!";
                return false;
            }

            // The character's current job is passed as the target, so during a penalty this only
            // passes when that job was the one last taken off.
            if (IsInOppositeJobPenalty(ch, ch.jobType, out TimeSpan pRem))
            {
                msg = "Không thể đeo trang bị nghề nghiệp khác trong 10 phút kể từ lúc tháo ra! (Còn " + FormatDurationVi(pRem) + ")";
                return false;
            }

            if (string.IsNullOrWhiteSpace(ch.jobAlias))
            {
                msg = "Cần tạo Biệt danh nghề nghiệp trước khi mặc Trang phục Nghề!";
                return false;
            }

            // Finds the first inventory item whose suit type matches the current job. If none is
            // found, the starter suit is added and searched for again by id.
            int idx = ch.inventory.FindIndex(x => GetSuitJobType(wdb.GetItem(x.itemId)) == ch.jobType);
            if (idx < 0)
            {
                string starterCode = GetStarterSuitCode(ch.race, ch.gender, ch.jobType);
                RensarenGameItemDef sd = wdb.GetItemByCode(starterCode);
                if (sd != null)
                {
                    _wm.AddInventoryItem(sd.id, 1);
                    idx = ch.inventory.FindIndex(x => x.itemId == sd.id);
                }
            }

            if (idx < 0)
            {
                msg = "Không tìm thấy Trang phục Nghề trong Hành trang!";
                return false;
            }

            // Equipping goes through the manager's generic inventory path.
            _wm.UseOrEquipInventoryIndex(idx);
            msg = "Đã mặc Trang phục " + GetJobNameVi(ch.jobType) + "! Bí danh hiện tại: [" + ch.jobAlias + "]";
            return true;
        }

        // -------------------------------------------------------------------------
        // Mua Đặc sản & Bán chuyến buôn Silk Road (Chỉ tại thành an toàn)
        // -------------------------------------------------------------------------
        private bool IsAtSafeOrSpecialtyNpc()
        {
            // Without a world, city or player, nothing counts as a trading spot.
            if (_wm == null || _wm.CurrentCity == null || _wm.PlayerCtrl == null) return false;
            Vector3 pPos = _wm.PlayerCtrl.transform.position;
            if (RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, pPos)) return true;
            // An open specialty shop window also counts, so trading keeps working while that
            // window is open.
            if (_wm.Hud?.Windows != null && _wm.Hud.Windows.IsSpecialtyShopOpen()) return true;

            if (_wm.ActiveNpcs != null)
            {
                for (int i = 0; i < _wm.ActiveNpcs.Count; i++)
                {
                    RensarenNpcInteractable nIt = _wm.ActiveNpcs[i];
                    if (nIt == null || nIt.NpcDef == null || string.IsNullOrEmpty(nIt.NpcDef.code)) continue;
                    // NPCs whose code contains "_SPECIAL" count when the player is within 180
                    // units.
                    if (nIt.NpcDef.code.IndexOf("_SPECIAL", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (Vector3.Distance(pPos, nIt.transform.position) <= 180f)
                            return true;
                    }
                }
            }
            return false;
        }

        public bool TryBuyTradeGood(int itemId, int qty, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (ch == null || wdb == null || _wm.CurrentCity == null) return false;

            // Buying needs the trader job, the trader suit and an active transport.
            if (ch.jobType != JobTrader || !IsWearingJobSuit(ch, JobTrader))
            {
                msg = "Hãy gia nhập Thương Nhân và mặc Trang phục Thương Nhân trước khi mua hàng buôn!";
                return false;
            }

            if (ch.activeTransportItemId <= 0)
            {
                msg = "Không thể mua đặc sản khi chưa triệu hồi Thú thồ hàng! Hãy triệu hồi Thú thồ hàng trước.";
                return false;
            }

            if (!IsAtSafeOrSpecialtyNpc())
            {
                msg = "Chỉ có thể mua Hàng Đặc Sản khi đang ở trong khu an toàn Thành phố hoặc cạnh Thương nhân đặc sản!";
                return false;
            }

            RensarenGameItemDef def = wdb.GetItem(itemId);
            if (def == null) { msg = "Vật phẩm đặc sản không hợp lệ."; return false; }

            // Free space is capacity minus all carried cargo, stolen included.
            int totalCap = GetTransportCargoCapacity(ch);
            int currCargo = GetTotalCargoUnits(ch);
            int freeCap = Mathf.Max(0, totalCap - currCargo);
            if (freeCap <= 0)
            {
                msg = $"Khoang hàng Thú Thồ đã đầy ({currCargo:N0}/{totalCap:N0})!";
                return false;
            }

            // Quantity is clamped to between 1 and the free space, so 0 or a negative amount buys
            // one unit and oversize orders are cut. For example, capacity 1760 with 1500 carried
            // and an order of 500 buys 260.
            int buyQty = Mathf.Clamp(qty, 1, freeCap);
            // Items without a positive price cost 383 each.
            int buyPrice = def.price > 0 ? def.price : 383;
            long totalCost = (long)buyPrice * buyQty;

            if (ch.gold < totalCost)
            {
                msg = $"Không đủ Vàng! Cần {totalCost:N0} Vàng (hiện có {ch.gold:N0}).";
                return false;
            }

            ch.gold -= totalCost;
            if (ch.tradeCargo == null) ch.tradeCargo = new List<RensarenTradeCargoEntry>();

            // Purchases stack only with bought cargo of the same item and origin city, and the
            // stack keeps the unit price it was created with.
            RensarenTradeCargoEntry stack = ch.tradeCargo.Find(c => c.itemId == itemId && c.originCityId == _wm.CurrentCity.id && !c.isStolen);
            if (stack != null)
                stack.count += buyQty;
            else
            {
                ch.tradeCargo.Add(new RensarenTradeCargoEntry
                {
                    itemId = itemId,
                    originCityId = _wm.CurrentCity.id,
                    count = buyQty,
                    unitBuyPrice = buyPrice,
                    isStolen = false
                });
            }

            int newTotal = GetTotalCargoUnits(ch);
            int newStars = GetTradeStarRating(newTotal);

            RensarenAudioManager.Instance?.PlayItemDrop(true, false, false, false);
            RensarenSaveProfileStore.Save();

            msg = $"Đã chất {buyQty} [{def.name}] lên xe buôn (-{totalCost:N0} Vàng). Quy mô: {FormatStars(newStars)} ({newTotal:N0}/{totalCap:N0})!";
            // The 5-star banner fires on every purchase that leaves the load at 5 stars, not only
            // when the load first reaches that tier.
            if (newStars >= 5)
            {
                _wm.Hud?.ShowNoticeBanner($"THƯƠNG ĐOÀN 5 SAO! Thương Nhân [{ch.jobAlias}] đang khởi hành từ {_wm.CurrentCity.name} với {newTotal:N0} kiện hàng!", "trade", true);
            }
            return true;
        }

        /// <summary>
        /// Sells one cargo entry at its whole count and returns the gold and job experience through
        /// the out values.
        /// </summary>
        public bool TrySellSingleCargoEntry(int cargoIdx, bool atThiefDen, out long goldEarned, out long jobExpEarned, out string msg)
        {
            goldEarned = 0L;
            jobExpEarned = 0L;
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || _wm.CurrentCity == null || ch.tradeCargo == null || cargoIdx < 0 || cargoIdx >= ch.tradeCargo.Count)
            {
                msg = "Kiện hàng không hợp lệ.";
                return false;
            }

            if (!IsAtSafeOrSpecialtyNpc())
            {
                msg = "Hãy đưa xe hàng vào khu an toàn Thành phố hoặc cạnh Thương nhân đặc sản để bán!";
                return false;
            }

            RensarenTradeCargoEntry ce = ch.tradeCargo[cargoIdx];
            // The entry's stolen flag must match the place: stolen cargo only when atThiefDen is
            // true, bought cargo only when it is false.
            if (ce.isStolen != atThiefDen)
            {
                msg = atThiefDen ? "Chỉ tiêu thụ Hàng Cướp tại Chợ Đen!" : "Hàng Cướp chỉ có thể bán tại Sào Huyệt Đạo Tặc!";
                return false;
            }

            int destCityId = _wm.CurrentCity.id;
            // The star tier comes from all carried cargo of the same kind, not just this entry, so
            // a small entry sold from a large load gets the large load's bonus.
            int currentCarrySc = GetTotalCargoUnits(ch, stolenFilter: atThiefDen);
            int cStars = GetTradeStarRating(currentCarrySc);
            int jobLvGuld = atThiefDen ? Mathf.Max(1, ch.thiefLevel) : Mathf.Max(1, ch.traderLevel);

            // The unit price is floored at 100 before multiplying by the count.
            long buyPriceRaw = (long)Mathf.Max(100, ce.unitBuyPrice) * ce.count;
            float rawMulGuld = GetRouteProfitMultiplier(ce.originCityId, destCityId, cStars, jobLvGuld, atThiefDen);

            // Chu kỳ Bán đặc biệt (20 phút): Giá giao dịch chuyên chở bán cực cao (+35% doanh thu)
            if (!atThiefDen && ce.originCityId != destCityId && IsSpecialSaleActive)
                rawMulGuld *= 1.35f;

            // Selling back in the purchase city gives no job experience; stolen goods always do.
            bool grantsJobExp = atThiefDen || ce.originCityId != destCityId;
            // For example, 100 units bought at 383 (38,300) and sold one leg away at 1 star and
            // job level 1 give 38,300 × 1.75 = 67,025 gold. That is a profit of 28,725, and the
            // trader gets 28,725 + 4,000 = 32,725 experience.
            goldEarned = (long)Math.Round(buyPriceRaw * rawMulGuld);
            int unitsYield = ce.count;
            string itemName = RensarenWorldDatabase.Instance?.GetItem(ce.itemId)?.name ?? "Đặc sản";

            // The entry is removed before paying out.
            ch.tradeCargo.RemoveAt(cargoIdx);
            ch.gold += goldEarned;

            long profit = Math.Max(0L, goldEarned - buyPriceRaw);
            if (grantsJobExp)
            {
                // Thieves get half the gold, with a 2,000 floor. Traders get the profit plus 4,000
                // per star, with a 1,500 floor.
                jobExpEarned = atThiefDen
                    ? Math.Max(2000L, goldEarned / 2L)
                    : Math.Max(1500L, profit + (cStars * 4000L));
                AddJobExp(atThiefDen ? JobThief : JobTrader, jobExpEarned);
            }

            RensarenAudioManager.Instance?.PlayItemDrop(true, false, false, false);
            RensarenSaveProfileStore.Save();

            msg = grantsJobExp
                ? $"Đã bán {unitsYield} [{itemName}] thu +{goldEarned:N0} Vàng (Lãi +{profit:N0}) & +{jobExpEarned:N0} EXP Nghề!"
                : $"Đã hoàn trả {unitsYield} [{itemName}] tại thành mua (90% giá gốc): +{goldEarned:N0} Vàng.";
            return true;
        }

        /// <summary>
        /// Sells every entry of the chosen kind in one pass and pays experience once for the whole
        /// batch.
        /// </summary>
        public bool TrySellAllCargo(bool atThiefDen, out long goldEarned, out long jobExpEarned, out string msg)
        {
            goldEarned = 0L;
            jobExpEarned = 0L;
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || _wm.CurrentCity == null) return false;

            if (ch.tradeCargo == null || ch.tradeCargo.Count == 0)
            {
                msg = "Xe hàng hiện đang trống!";
                return false;
            }

            int destCityId = _wm.CurrentCity.id;
            // The star tier is taken once, before any removal, from the full load of that kind.
            int currentCarrySc = GetTotalCargoUnits(ch, stolenFilter: atThiefDen);
            if (currentCarrySc <= 0)
            {
                msg = atThiefDen ? "Bạn không có Hàng Cướp nào để tiêu thụ tại Chợ Đen!" : "Bạn không có Hàng Buôn Thương Nhân nào để bán!";
                return false;
            }

            if (!IsAtSafeOrSpecialtyNpc())
            {
                msg = atThiefDen ? "Hãy quay về nơi an toàn hoặc Sào Huyệt Đạo Tặc để tiêu thụ hàng cướp!" : "Hãy đưa xe hàng vào khu an toàn Thành phố đích hoặc cạnh Thương nhân đặc sản để bán hàng!";
                return false;
            }

            int cStars = GetTradeStarRating(currentCarrySc);
            int jobLvGuld = atThiefDen ? Mathf.Max(1, ch.thiefLevel) : Mathf.Max(1, ch.traderLevel);

            long totalBuyPrice = 0L;
            bool grantsJobExp = false;

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = ch.tradeCargo.Count - 1; i >= 0; i--)
            {
                RensarenTradeCargoEntry ce = ch.tradeCargo[i];
                if (ce.isStolen != atThiefDen) continue;

                long buyPriceRaw = (long)Mathf.Max(100, ce.unitBuyPrice) * ce.count;
                totalBuyPrice += buyPriceRaw;
                float rawMulGuld = GetRouteProfitMultiplier(ce.originCityId, destCityId, cStars, jobLvGuld, atThiefDen);

                // Chu kỳ Bán đặc biệt (20 phút): Giá giao dịch chuyên chở bán cực cao (+35% doanh thu)
                if (!atThiefDen && ce.originCityId != destCityId && IsSpecialSaleActive)
                    rawMulGuld *= 1.35f;

                // One qualifying entry is enough to pay experience for the whole batch, with
                // profit measured over all sold entries.
                if (atThiefDen || ce.originCityId != destCityId)
                    grantsJobExp = true;

                goldEarned += (long)Math.Round(buyPriceRaw * rawMulGuld);
                ch.tradeCargo.RemoveAt(i);
            }

            ch.gold += goldEarned;

            long profit = Math.Max(0L, goldEarned - totalBuyPrice);
            if (grantsJobExp)
            {
                // Batch floors and star bonuses are larger than for single sales: 5,000 for
                // thieves, and 4,000 plus 18,000 per star for traders. Only trader batches count
                // as a completed run.
                jobExpEarned = atThiefDen
                    ? Math.Max(5000L, goldEarned / 2L)
                    : Math.Max(4000L, profit + (cStars * 18000L));
                if (!atThiefDen) ch.jobTradeRunsCompleted++;
                AddJobExp(atThiefDen ? JobThief : JobTrader, jobExpEarned);
            }

            RensarenAudioManager.Instance?.PlayLevelUp();
            RensarenSaveProfileStore.Save();

            if (atThiefDen)
            {
                msg = $"TẨU TÁN HÀNG CƯỚP THÀNH CÔNG! Bán {currentCarrySc:N0} kiện hàng cướp thu +{goldEarned:N0} Vàng & +{jobExpEarned:N0} EXP Đạo Tặc!";
                _wm.Hud?.ShowNoticeBanner(msg, "job", true);
            }
            else
            {
                if (grantsJobExp)
                {
                    // Runs of 4 or 5 stars use the trade banner style.
                    msg = $"HOÀN THÀNH CHUYẾN BUÔN {FormatStars(cStars)} tại {_wm.CurrentCity.name}! Thu +{goldEarned:N0} Vàng (Lãi +{profit:N0}) & +{jobExpEarned:N0} EXP Thương Nhân!";
                    _wm.Hud?.ShowNoticeBanner(msg, cStars >= 4 ? "trade" : "job", true);
                }
                else
                {
                    msg = $"Đã hoàn trả {currentCarrySc:N0} kiện hàng tại thành mua (90% giá gốc): +{goldEarned:N0} Vàng. Hãy đưa sang thành khác để thu lợi nhuận lớn!";
                    _wm.Hud?.ShowToast(msg, true);
                }
            }
            return true;
        }

        // -------------------------------------------------------------------------
        // Thăng cấp Kinh nghiệm Nghề Nghiệp
        // -------------------------------------------------------------------------
        public void AddJobExp(int jobType, long gain)
        {
            // Gains of zero or less and job types outside 1–3 are ignored.
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || gain <= 0L) return;

            int currentLv;
            long currentExp;
            if (jobType == JobTrader)
            {
                // The stored level is clamped to 1–7 before the gain is added to that job's stored
                // experience.
                currentLv = Mathf.Clamp(ch.traderLevel, 1, 7);
                currentExp = ch.traderExp + gain;
            }
            else if (jobType == JobHunter)
            {
                currentLv = Mathf.Clamp(ch.hunterLevel, 1, 7);
                currentExp = ch.hunterExp + gain;
            }
            else if (jobType == JobThief)
            {
                currentLv = Mathf.Clamp(ch.thiefLevel, 1, 7);
                currentExp = ch.thiefExp + gain;
            }
            else return;

            int gainsCount = 0;
            // Levels are taken while experience covers the requirement, and the rest carries over,
            // so one large gain can pass several levels. For example, with the built-in table,
            // level 1 with 0 experience gaining 100,000 ends at level 2 with 29,125. At level 7
            // experience keeps growing without a cap.
            while (currentLv < 7)
            {
                long req = GetJobExpRequired(currentLv);
                if (currentExp < req) break;
                currentExp -= req;
                currentLv++;
                gainsCount++;
            }

            if (jobType == JobTrader)
            {
                ch.traderLevel = currentLv;
                ch.traderExp = currentExp;
            }
            else if (jobType == JobHunter)
            {
                ch.hunterLevel = currentLv;
                ch.hunterExp = currentExp;
            }
            else if (jobType == JobThief)
            {
                ch.thiefLevel = currentLv;
                ch.thiefExp = currentExp;
            }

            // The pillar, sound and banner appear only when at least one level was gained. The
            // profile is saved and open windows are refreshed on every call.
            if (gainsCount > 0)
            {
                string title = GetJobTitleVi(jobType, currentLv, ch.race);
                if (_wm?.PlayerCtrl != null)
                {
                    RensarenVfxPlayer.SpawnLevelUpPillar(_wm.PlayerCtrl.transform, 1f);
                }
                RensarenAudioManager.Instance?.PlayLevelUp();
                string msg = jobType == JobTrader
                    ? $"Cấp độ thương nhân tăng lên cấp [{title}] (Cấp {currentLv})!"
                    : jobType == JobHunter
                    ? $"Cấp độ bảo tiêu tăng lên cấp [{title}] (Cấp {currentLv})!"
                    : $"Cấp độ đạo tặc tăng lên cấp [{title}] (Cấp {currentLv})!";
                _wm?.Hud?.ShowNoticeBanner(msg, "job", true);
            }

            RensarenSaveProfileStore.Save();
            _wm?.Hud?.Windows?.RefreshOpenWindows();
        }

        // -------------------------------------------------------------------------
        // Chu kỳ Special Goods Auto-Sell Schedule (Mỗi 20 phút lặp lại liên tục)
        // Đã xuất hiện (13') → Sắp bán (2') → Đang bán hàng đắt đỏ nhất (5')
        // -------------------------------------------------------------------------
        private void TickSpecialGoodsSchedule()
        {
            if (_wm == null || _wm.Hud == null) return;
            // Phase 0 runs from 0 to 780 seconds of the 1200-second cycle, phase 1 from 780 to
            // 900, and phase 2 from 900 to 1200.
            float elapsed = (Time.time - _specialSaleCycleAnchor) % 1200f;
            int ph = elapsed >= 900f ? 2 : (elapsed >= 780f ? 1 : 0);
            if (ph == _specialSalePhase) return;

            // The first observed phase is only recorded, so no banner fires on the first tick,
            // even when that tick lands mid-cycle.
            bool cycleDone = _specialSalePhase >= 0;
            _specialSalePhase = ph;
            if (!cycleDone) return;

            if (ph == 1)
            {
                _wm.Hud.ShowNoticeBanner("Hàng hóa đặc biệt sẽ được bán với giá đặc biệt (+35% lợi nhuận) sau 2 phút nữa!", "trade", true);
            }
            else if (ph == 2)
            {
                _wm.Hud.ShowNoticeBanner("Hàng hóa đặc biệt đã bắt đầu được bán với giá đặc biệt! (+35% doanh thu trong 5 phút)", "trade", true);
            }
            else if (ph == 0)
            {
                _wm.Hud.ShowNoticeBanner("Việc bán đồ vật đặc biệt đã kết thúc.", "trade", true);
            }
            // State icons are refreshed on each announced phase change.
            _wm.Hud.RequestStateIconsRefresh();
        }

        private void UpdateJobAuraVfx(RensarenSavedCharacter ch, bool inSafe)
        {
            if (_wm == null || _wm.PlayerCtrl == null || ch == null)
            {
                ClearJobAuraVfx();
                return;
            }
            int worn = GetEquippedJobSuitType(ch);
            string desiredKey = "";
            string efpPath = "";
            Color tint = Color.white;

            // The trader aura shows for a 1-star safe trader wherever the player is. The thief
            // aura shows only outside safe zones and only when the thief is wanted or carries
            // stolen cargo. Every other case wants no aura.
            if (worn == JobTrader && Is1StarSafeTrader(ch))
            {
                desiredKey = "trader_safe";
                efpPath = "system/system_trade_safemode.efp";
                tint = new Color(0.28f, 0.78f, 1.00f);
            }
            else if (worn == JobThief && !inSafe)
            {
                bool redMark = ch.jobWantedPoints > 0 || GetTotalCargoUnits(ch, stolenFilter: true) > 0;
                if (redMark)
                {
                    desiredKey = "thief_off";
                    efpPath = "system/system_trade_offensive.efp";
                    tint = new Color(1.00f, 0.25f, 0.22f);
                }
            }

            // The same key normally means nothing to do. When the effect object was destroyed
            // elsewhere, the key is cleared so the aura is respawned below.
            if (string.Equals(desiredKey, _activeJobAuraKey, StringComparison.Ordinal))
            {
                if (!string.IsNullOrEmpty(desiredKey) && _activeJobAuraVfx == null)
                {
                    _activeJobAuraKey = "";
                }
                else return;
            }

            ClearJobAuraVfx();
            if (string.IsNullOrEmpty(desiredKey)) return;

            _activeJobAuraKey = desiredKey;
            Transform pPose = _wm.PlayerCtrl.transform;
            // The aura follows the player transform and sits 26.5 units above it.
            _activeJobAuraVfx = RensarenEfpRuntime.SpawnPhaseEfpHandle(efpPath, pPose.position + Vector3.up * 26.5f, pPose.rotation, tint, 240f, pPose, 0.55f, 0f, 1f, false, true);
        }

        /// <summary>
        /// Places a wave 48 units ahead of the player's flat heading and spawns it at once through
        /// the matching spawn method. warnMsg is only shown for the hunter raid, since the other
        /// two spawners show their own banners.
        /// </summary>
        private void BeginPendingJobWave(int kind, int tier, string warnMsg, string countdownTitle)
        {
            if (_wm == null || _wm.PlayerCtrl == null) return;

            Transform pPose = _wm.PlayerCtrl.transform;
            Vector3 fwd = pPose.forward;
            fwd.y = 0f;
            // A facing almost straight up or down has no usable flat direction, so world forward
            // is used.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            Vector3 anchor = pPose.position + fwd * 48f;
            // The anchor height comes from terrain sampling, with the player's height passed in.
            anchor.y = RensarenWorldManager.SampleTerrainY(anchor, pPose.position.y);

            ClearPendingWave();
            // Both appear effects play before the spawn; thief-kind waves get the blue tint, and
            // the others magenta.
            RensarenEfpRuntime.SpawnPhaseEfp("system/system_tk_appear_summon.efp", anchor + Vector3.up * 2f, Quaternion.identity, kind == JobThief ? new Color(0.38f, 0.72f, 1.00f) : new Color(0.95f, 0.30f, 0.85f), 2.2f, null, 1.15f);
            RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", anchor + Vector3.up * 1.5f, Quaternion.identity, new Color(1f, 0.94f, 0.55f), 1.6f);

            if (kind == JobTrader) { SpawnAmbushThiefWave(tier); return; }
            if (kind == JobThief) { SpawnHunterCounterPatrolWave(tier); return; }
            if (kind == JobHunter)
            {
                SpawnDynamicHunterBanditRaid();
                if (!string.IsNullOrEmpty(warnMsg)) _wm.Hud?.ShowNoticeBanner(warnMsg, "ambush", true);
            }
        }

        // -------------------------------------------------------------------------
        // Logic Per-Frame Phục Kích & Điều Tra (Ambush & Hunter Counters)
        // -------------------------------------------------------------------------
        private void Update()
        {
            // Nothing runs while the player is dead or the world is not fully bound.
            if (_wm == null || _wm.Stats == null || _wm.Stats.IsDead || _wm.PlayerCtrl == null || _wm.CurrentCity == null) return;
            RensarenSavedCharacter ch = _wm.Stats.CharData;
            if (ch == null) return;

            TickSpecialGoodsSchedule();

            // Wanted points drop by one every 60 seconds wherever the player is, and a banner
            // fires on reaching zero.
            if (ch.jobWantedPoints > 0 && Time.time >= _nextWantedDecayAt)
            {
                _nextWantedDecayAt = Time.time + 60f;
                ch.jobWantedPoints = Mathf.Max(0, ch.jobWantedPoints - 1);
                if (ch.jobWantedPoints == 0)
                {
                    _wm.Hud?.ShowNoticeBanner("Điểm Truy nã đã giảm về 0 — Bạn đã thoát khỏi danh sách Truy nã Bảo Tiêu!", "state", true);
                    _wm.Hud?.RequestStateIconsRefresh();
                }
            }

            Vector3 pPos = _wm.PlayerCtrl.transform.position;
            bool inSafe = RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, pPos);

            UpdateJobAuraVfx(ch, inSafe);

            // Dọn NPC Đạo Tặc / Bảo Tiêu đuổi vào thành
            if (_wm.ActiveMobs != null && _wm.ActiveMobs.Count > 0)
            {
                for (int i = _wm.ActiveMobs.Count - 1; i >= 0; i--)
                {
                    RensarenMonsterAI m = _wm.ActiveMobs[i];
                    // Job NPCs that walk into the safe zone are removed, except allied escorts
                    // (role 5) and ordinary mobs (role 0 or less).
                    if (m == null || m.IsDead || m.JobNpcRole <= 0 || m.JobNpcRole == 5) continue;
                    if (RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, m.transform.position))
                    {
                        _wm.ActiveMobs.RemoveAt(i);
                        Destroy(m.gameObject);
                    }
                }
            }

            // A thief carrying stolen goods in any safe zone except city 75 gets a repeating
            // warning every 15 seconds.
            if (inSafe && _wm.CurrentCity.id != 75 && IsWearingJobSuit(ch, JobThief))
            {
                int cargUnits = GetTotalCargoUnits(ch, true);
                if (cargUnits > 0 && Time.time >= _nextThiefTownWarnAt)
                {
                    _nextThiefTownWarnAt = Time.time + 15f;
                    _wm.Hud?.ShowNoticeBanner("Trong vai Đạo tặc, bạn không được phép giao dịch hàng cướp tại thành thường! Hãy dùng Cuộn về Sào Huyệt để về Làng Đạo Tặc!", "warning", true);
                }
            }

            // Inside a safe zone all travel tracking is reset, queued waves are dropped, and every
            // wave timer is pushed at least 30–35 seconds ahead. Leaving town therefore always
            // starts with a quiet period.
            if (inSafe)
            {
                _wasInSafeZone = true;
                _hasTradeTrackPos = false;
                _tradeTravelDistAccum = 0f;
                _thiefTravelDistAccum = 0f;
                _hunterTravelDistAccum = 0f;
                ClearPendingWave();
                _safeExitGraceUntil = Time.time + 30f;
                if (_nextAmbushCheckAt < Time.time + 30f) _nextAmbushCheckAt = Time.time + 30f;
                if (_nextHunterCounterAt < Time.time + 30f) _nextHunterCounterAt = Time.time + 30f;
                if (_nextHunterRaidEventAt < Time.time + 35f) _nextHunterRaidEventAt = Time.time + 35f;
                return;
            }

            // On the first frame outside, a fresh 30-second grace begins, and traders carrying 2
            // stars or more of bought cargo are warned.
            if (_wasInSafeZone)
            {
                _wasInSafeZone = false;
                _safeExitGraceUntil = Time.time + 30f;
                if (IsWearingJobSuit(ch, JobTrader) && GetTradeStarRating(GetTotalCargoUnits(ch, stolenFilter: false)) >= 2)
                {
                    _wm.Hud?.ShowSystemFeed("Đã rời Khu vực An Toàn! Đạo Tặc có thể phục kích sau 30 giây — hãy cảnh giác!", "warn", true);
                }
            }

            // A queued wave whose time has come is cleared first and then spawned with the same
            // appear effects used by BeginPendingJobWave.
            if (_pendingWaveKind != JobNone && Time.time >= _pendingWaveSpawnAt)
            {
                int pk = _pendingWaveKind;
                int pt = _pendingWaveTier;
                Vector3 pa = _pendingWaveAnchor;
                ClearPendingWave();
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_tk_appear_summon.efp", pa + Vector3.up * 2f, Quaternion.identity, pk == JobThief ? new Color(0.38f, 0.72f, 1.00f) : new Color(0.95f, 0.30f, 0.85f), 2.2f, null, 1.15f);
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", pa + Vector3.up * 1.5f, Quaternion.identity, new Color(1f, 0.94f, 0.55f), 1.6f);
                if (pk == JobTrader) SpawnAmbushThiefWave(pt);
                else if (pk == JobThief) SpawnHunterCounterPatrolWave(pt);
                else if (pk == JobHunter) SpawnDynamicHunterBanditRaid();
            }

            // Warns at most every 12 seconds while the active transport is more than 280 units
            // away. A transport position within one unit of the world origin is skipped.
            if (ch.activeTransportItemId > 0 && _wm.CompanionCtrl != null && _wm.CompanionCtrl.HasTransportPet && Time.time >= _nextCartDistWarnAt)
            {
                Vector3 peTPos = _wm.CompanionCtrl.TransportWorldPos;
                if (peTPos.sqrMagnitude > 1f && Vector3.Distance(pPos, peTPos) > 280f)
                {
                    _nextCartDistWarnAt = Time.time + 12f;
                    _wm.Hud?.ShowSystemFeed("Một nhân vật không thể cách xa quá thú vận chuyển 30 m! Hãy quay lại gần thú thồ hàng.", "warn", true);
                }
            }

            if (!_hasTradeTrackPos)
            {
                _lastTradeTrackPos = pPos;
                _hasTradeTrackPos = true;
            }
            else
            {
                // This is the planar distance since the last frame. Steps under 0.5 are treated as
                // jitter and steps of 120 or more as teleports, and neither is counted.
                float dSq = Vector2.Distance(new Vector2(pPos.x, pPos.z), new Vector2(_lastTradeTrackPos.x, _lastTradeTrackPos.z));
                if (dSq > 0.5f && dSq < 120f)
                {
                    // Only the accumulator for the suit currently worn grows.
                    if (IsWearingJobSuit(ch, JobTrader)) _tradeTravelDistAccum += dSq;
                    else if (IsWearingJobSuit(ch, JobThief)) _thiefTravelDistAccum += dSq;
                    else if (IsWearingJobSuit(ch, JobHunter)) _hunterTravelDistAccum += dSq;
                }
                _lastTradeTrackPos = pPos;
            }

            // No new automatic wave starts during the exit grace or while one is queued.
            if (Time.time < _safeExitGraceUntil || _pendingWaveKind != JobNone) return;

            if (IsWearingJobSuit(ch, JobTrader))
            {
                int cUnits = GetTotalCargoUnits(ch, stolenFilter: false);
                int cStars = GetTradeStarRating(cUnits);
                // Empty carts and 1-star loads never draw ambushes.
                if (cStars >= 2)
                {
                    // Quãng đường và chu kỳ phục kích giảm dần theo số sao thương đoàn.
                    float minTravelM;
                    switch (cStars)
                    {
                        case 2: minTravelM = 550f; break;
                        case 3: minTravelM = 460f; break;
                        case 4: minTravelM = 380f; break;
                        default: minTravelM = 320f; break;
                    }
                    float ambushCycleSec;
                    switch (cStars)
                    {
                        case 2: ambushCycleSec = 75f; break;
                        case 3: ambushCycleSec = 60f; break;
                        case 4: ambushCycleSec = 48f; break;
                        default: ambushCycleSec = 38f; break;
                    }

                    // A check fires when the cycle timer runs out, or earlier once the distance
                    // threshold is walked and at least 35% of the cycle has passed. For example,
                    // at 3 stars the cycle is 60 seconds, so after 460 units walked a check can
                    // fire 21 seconds after the last one.
                    bool cycleElapsed = Time.time >= _nextAmbushCheckAt;
                    bool distanceElapsed = _tradeTravelDistAccum >= minTravelM
                                           && Time.time >= _nextAmbushCheckAt - ambushCycleSec * 0.65f;
                    if (cycleElapsed || distanceElapsed)
                    {
                        // Timer and distance reset even when no wave follows because role-1
                        // thieves are still alive.
                        _nextAmbushCheckAt = Time.time + ambushCycleSec;
                        _tradeTravelDistAccum = 0f;

                        int existingJobMobs = CountActiveJobMobs(1);
                        if (existingJobMobs == 0)
                        {
                            BeginPendingJobWave(JobTrader, cStars,
                                "Đạo tặc đã xuất hiện chặn đánh thương đoàn " + FormatStars(cStars) + ". Hãy đánh bại họ!",
                                "ĐẠO TẶC PHỤC KÍCH (" + FormatStars(cStars) + ")");
                        }
                    }
                }
            }

            if (IsWearingJobSuit(ch, JobThief))
            {
                int stolenU = GetTotalCargoUnits(ch, stolenFilter: true);
                // Stolen cargo sets the threat tier. With none, 50 or more wanted points count as
                // 3 stars and anything less as 1.
                int estimStars = stolenU > 0 ? Mathf.Clamp(GetTradeStarRating(stolenU), 1, 5) : (ch.jobWantedPoints >= 50 ? 3 : 1);

                float counterPeriod;
                switch (estimStars)
                {
                    case 5: counterPeriod = 42f; break;
                    case 4: counterPeriod = 50f; break;
                    default: counterPeriod = 65f; break;
                }
                float thiefTripM;
                switch (estimStars)
                {
                    case 5: thiefTripM = 360f; break;
                    case 4: thiefTripM = 440f; break;
                    default: thiefTripM = 560f; break;
                }

                // Same pattern as the trader check, with the distance path opening after 45% of
                // the period. A wave only starts while no hunter NPCs are alive.
                if (Time.time >= _nextHunterCounterAt || (_thiefTravelDistAccum >= thiefTripM && Time.time >= _nextHunterCounterAt - counterPeriod * 0.55f))
                {
                    _nextHunterCounterAt = Time.time + counterPeriod;
                    _thiefTravelDistAccum = 0f;

                    int existingHunterNpcs = CountActiveJobMobs(JobHunter);
                    if (existingHunterNpcs == 0)
                    {
                        BeginPendingJobWave(JobThief, estimStars,
                            "BÁO ĐỘNG BẢO TIÊU! Toán Bảo Tiêu tuần tra (" + FormatStars(estimStars) + ") đã phát hiện Đạo Tặc [" + ch.jobAlias + "]!",
                            "BẢO TIÊU TRUY BẮT!");
                    }
                }
            }

            if (IsWearingJobSuit(ch, JobHunter))
            {
                // Hunters get a raid every 72 seconds, or after 520 units walked once 37 seconds
                // have passed. The raid needs no living thief NPCs, and its tier is the hunter
                // level clamped to 1–5.
                if (Time.time >= _nextHunterRaidEventAt || (_hunterTravelDistAccum >= 520f && Time.time >= _nextHunterRaidEventAt - 35f))
                {
                    _nextHunterRaidEventAt = Time.time + 72f;
                    _hunterTravelDistAccum = 0f;

                    int existingThievesCount = CountActiveJobMobs(JobThief);
                    if (existingThievesCount == 0)
                    {
                        BeginPendingJobWave(JobHunter, Mathf.Clamp(ch.hunterLevel, 1, 5),
                            "CẢNH BÁO HỘ TỐNG! Phát hiện toán Đạo Tặc đang cướp hàng ngoài thành — Hãy tiêu diệt để nhận tiền thưởng Bảo Tiêu!",
                            "TRUY QUÉT ĐẠO TẶC!");
                    }
                }
            }
        }

        /// <summary>
        /// Spawns 3 or 4 role-2 thieves, since the integer Random.Range excludes its upper bound.
        /// The first is a boss two levels above the player and the rest one below, all clamped to
        /// 20–80. The mission counter is set to the number actually spawned.
        /// </summary>
        private void SpawnDynamicHunterBanditRaid()
        {
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null) return;

            int thievesCount = UnityEngine.Random.Range(3, 5);
            int spawnedCount = 0;
            int mItem = UnityEngine.Random.Range(0, 10);

            for (int i = 0; i < thievesCount; i++)
            {
                bool isBoss = i == 0;
                string thName = isBoss ? "[Đầu Mục Đạo Tặc Truy Nã]" : "[Đạo Tặc Cướp Thương Đoàn]";
                int tLv = Mathf.Clamp(ch.level + (isBoss ? 2 : -1), 20, 80);
                var spawned = _wm.SpawnDynamicJobNpc(2412, thName, tLv, isBoss ? 1 : 0, JobThief, 3, isHostile: true, poseIdx: (mItem + i * 2) % 10);
                if (spawned != null) spawnedCount++;
            }
            ActiveMissionThievesRemaining = spawnedCount;
        }

        /// <summary>
        /// Counts living job NPCs carrying the given role number.
        /// </summary>
        private int CountActiveJobMobs(int role)
        {
            if (_wm?.ActiveMobs == null) return 0;
            int c = 0;
            for (int i = 0; i < _wm.ActiveMobs.Count; i++)
            {
                if (_wm.ActiveMobs[i] != null && !_wm.ActiveMobs[i].IsDead && _wm.ActiveMobs[i].JobNpcRole == role)
                {
                    c++;
                }
            }
            return c;
        }

        private void SpawnAmbushThiefWave(int stars)
        {
            // Loads of 1 star or less get no thieves.
            if (stars <= 1) return;

            RensarenSavedCharacter ch = _wm.Stats.CharData;
            // 1–7 NPC Đạo Tặc chặn đánh thương đoàn (nặng sao hơn → đông hơn).
            int thievesCount;
            // Counts per tier are 1–2, 2–3, 4–5 and 5–7, the upper Random.Range bound being
            // exclusive.
            switch (stars)
            {
                case 2: thievesCount = UnityEngine.Random.Range(1, 3); break;
                case 3: thievesCount = UnityEngine.Random.Range(2, 4); break;
                case 4: thievesCount = UnityEngine.Random.Range(4, 6); break;
                default: thievesCount = UnityEngine.Random.Range(5, 8); break;
            }
            // 5 stars gets 2 bosses and 4 stars gets 1. 3 stars gets 1 only when at least 3
            // thieves were rolled, and 2 stars gets none. Bosses take the first slots.
            int bossesCount = stars >= 5 ? 2 : (stars >= 4 ? 1 : ((stars >= 3 && thievesCount >= 3) ? 1 : 0));
            int mItem = UnityEngine.Random.Range(0, 10);
            int spawnedCount = 0;

            for (int i = 0; i < thievesCount; i++)
            {
                bool isBoss = i < bossesCount;
                string thName = isBoss ? "[Thủ Lĩnh Đạo Tặc " + FormatStars(stars) + "]" : "[Đạo Tặc " + FormatStars(stars) + "]";
                // Bosses are 2 levels above the player. Grunts are 1 above at 5 stars, 2 below at
                // 2 stars and 1 below otherwise. All levels are clamped to 20–80.
                int tLv = Mathf.Clamp(ch.level + (isBoss ? 2 : (stars >= 5 ? 1 : (stars <= 2 ? -2 : -1))), 20, 80);
                // Poses step by 2 from a random start and wrap at 10.
                int poseIdx = (mItem + i * 2) % 10;
                var spawned = _wm.SpawnDynamicJobNpc(2412, thName, tLv, isBoss ? 1 : 0, 1, starTier: stars, isHostile: true, poseIdx: poseIdx);
                if (spawned != null) spawnedCount++;
            }

            // Sound and banner play only when at least one NPC appeared.
            if (spawnedCount > 0)
            {
                RensarenAudioManager.Instance?.PlayBerserkReady();
                _wm.Hud?.ShowNoticeBanner($"CẢNH BÁO PHỤC KÍCH! {spawnedCount} NPC Đạo Tặc xuất hiện chặn đánh thương đoàn {FormatStars(stars)}!", "warning", true);
            }
        }

        private void SpawnHunterCounterPatrolWave(int threatTier)
        {
            RensarenSavedCharacter ch = _wm.Stats.CharData;
            // The tier is clamped to 1–5. Pack sizes are 1–2, 2, 3, 4–5 and 5–7, with one boss
            // from tier 3 and two at tier 5.
            int tier = Mathf.Clamp(threatTier, 1, 5);
            // Silkroad-style raid: small band of Bảo Tiêu NPC hunts after theft; scales with thief star threat.
            int packSize;
            switch (tier)
            {
                case 1: packSize = UnityEngine.Random.Range(1, 3); break;
                case 2: packSize = 2; break;
                case 3: packSize = 3; break;
                case 4: packSize = UnityEngine.Random.Range(4, 6); break;
                default: packSize = UnityEngine.Random.Range(5, 8); break;
            }
            int bossCount = tier >= 5 ? 2 : (tier >= 3 ? 1 : 0);
            int mItem = UnityEngine.Random.Range(0, 10);
            int spawnedHTs = 0;

            for (int i = 0; i < packSize; i++)
            {
                bool isBoss = i < bossCount;
                string hName = isBoss ? "[Đội Trưởng Bảo Tiêu " + FormatStars(tier) + "]" : "[Bảo Tiêu Truy Bắt " + FormatStars(tier) + "]";
                int hLv = Mathf.Clamp(ch.level + (isBoss ? 2 : (tier >= 5 ? 1 : 0)), 20, 80);
                // These hunters are spawned with role 3, which OnJobMobKilled pays through its
                // caravan branch, so killing them adds stolen cargo and wanted points.
                var spawnedHT = _wm.SpawnDynamicJobNpc(7775, hName, hLv, isBoss ? 1 : 0, JobHunter, tier, true, (mItem + i * 2) % 10);
                if (spawnedHT != null) spawnedHTs++;
            }

            if (spawnedHTs > 0)
            {
                RensarenAudioManager.Instance?.PlayBerserkReady();
                _wm.Hud?.ShowNoticeBanner($"BÁO ĐỘNG BẢO TIÊU! {spawnedHTs} NPC Bảo Tiêu tuần tra ({FormatStars(tier)}) đã phát hiện Đạo Tặc [{ch.jobAlias}]!", "job", true);
            }
        }

        /// <summary>
        /// Hires allied escorts (role 5) outside the safe zone. The number needed follows the star
        /// tier of bought cargo: 1 up to 2 stars, then 2, 3 and 4 for 3, 4 and 5 stars.
        /// </summary>
        public bool TryHireAlliedHunterEscort(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || _wm.PlayerCtrl == null || _wm.CurrentCity == null) return false;
            if (!IsWearingJobSuit(ch, JobTrader) && !IsWearingJobSuit(ch, JobHunter))
            {
                msg = "Chỉ Thương Nhân hoặc Bảo Tiêu đang mặc Trang phục Nghề mới có thể gọi Bảo Tiêu NPC Hộ Tống!";
                return false;
            }

            if (RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, _wm.PlayerCtrl.transform.position))
            {
                msg = "Hãy ra khỏi khu an toàn ngoài cổng thành để triệu hồi Bảo Tiêu NPC Hộ Tống!";
                return false;
            }

            int cUnits = GetTotalCargoUnits(ch, stolenFilter: false);
            int cStars = GetTradeStarRating(cUnits);
            int needEscorts = cStars >= 5 ? 4 : (cStars == 4 ? 3 : (cStars == 3 ? 2 : 1));

            int existingEscorts = CountActiveJobMobs(5);
            if (existingEscorts >= needEscorts)
            {
                msg = $"Đã có đủ {needEscorts} Bảo Tiêu NPC đang hộ tống thương đoàn ({Mathf.Max(1, cStars)}★)!";
                return false;
            }

            // Only the missing escorts are paid for, at 400 per character level each, with a 5,000
            // floor. For example, level 40 at 3 stars with none present pays 40 × 400 × 2 =
            // 32,000.
            long hireCost = Math.Max(5000L, ch.level * 400L * Math.Max(1, needEscorts - existingEscorts));
            if (ch.gold < hireCost)
            {
                msg = $"Không đủ Vàng thuê Bảo Tiêu Hộ Tống (Cần {hireCost:N0} Vàng)!";
                return false;
            }

            // Gold is taken for every missing escort before spawning, and the message reports only
            // those that actually appeared.
            ch.gold -= hireCost;
            int countToSpawn = needEscorts - existingEscorts;
            int spawned = 0;
            for (int i = 0; i < countToSpawn; i++)
            {
                // European cities are race 1 or ids 20, 25, 40 and 50. The flag picks the pose
                // index for each escort slot, and the pattern repeats every four escorts.
                bool isEU = _wm.CurrentCity != null && (_wm.CurrentCity.race == 1 || _wm.CurrentCity.id == 20 || _wm.CurrentCity.id == 25 || _wm.CurrentCity.id == 40 || _wm.CurrentCity.id == 50);
                int eItem = (i % 4) switch { 0 => isEU ? 1 : 3, 1 => isEU ? 4 : 2, 2 => isEU ? 0 : 1, _ => isEU ? 7 : 4 };
                string eName = i == 0 ? "[Đội Trưởng Hộ Tống]" : "[Bảo Tiêu Hộ Tống]";
                int eLv = Mathf.Clamp(ch.level + (i == 0 ? 2 : 1), 20, 80);
                // Only the first escort is a boss, and only when 3 or more escorts are needed.
                var spawnedE = _wm.SpawnDynamicJobNpc(7775, eName, eLv, i == 0 && needEscorts >= 3 ? 1 : 0, 5, Mathf.Max(1, cStars), isHostile: false, poseIdx: eItem);
                if (spawnedE != null)
                {
                    spawned++;
                }
            }

            RensarenSaveProfileStore.Save();
            if (_wm.PlayerCtrl != null)
            {
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_trade_hunt_shield.efp", _wm.PlayerCtrl.transform.position + Vector3.up * 8f, Quaternion.identity, new Color(0.38f, 0.68f, 1.00f), 2.2f, _wm.PlayerCtrl.transform);
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", _wm.PlayerCtrl.transform.position + Vector3.up * 2f, Quaternion.identity, new Color(0.95f, 0.96f, 0.56f), 1.5f);
            }
            RensarenAudioManager.Instance?.PlayLevelUp();
            msg = $"Đã điều động {spawned} NPC Bảo Tiêu Hộ Tống (-{hireCost:N0} Vàng) bảo vệ thương đoàn {Mathf.Max(1, cStars)}★ trong 5 phút!";
            _wm.Hud?.ShowNoticeBanner(msg, "job", true);
            return true;
        }

        /// <summary>
        /// Starts a manual thief-hunting mission for a hunter outside the safe zone: four role-2
        /// thieves, the first a boss.
        /// </summary>
        public bool TryStartHunterPatrol(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || _wm.PlayerCtrl == null || _wm.CurrentCity == null) return false;
            if (ch.jobType != JobHunter || !IsWearingJobSuit(ch, JobHunter))
            {
                msg = "Hãy gia nhập Bảo Tiêu và mặc Trang phục Bảo Tiêu trước!";
                return false;
            }

            if (RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, _wm.PlayerCtrl.transform.position))
            {
                msg = "Hãy ra khỏi khu an toàn ngoài cổng thành để tuần tra truy quét Đạo Tặc!";
                return false;
            }

            if (Time.time < _nextMissionCooldownAt)
            {
                msg = $"Vui lòng chờ {Mathf.CeilToInt(_nextMissionCooldownAt - Time.time)} giây trước đợt tuần tra tiếp theo!";
                return false;
            }

            // The shared cooldown is set before spawning, so the 20-second wait applies even if
            // spawns fail.
            _nextMissionCooldownAt = Time.time + 20f;

            int thievesCount = 4;
            int spawnedThieves = 0;
            int mItemB = UnityEngine.Random.Range(0, 10);

            for (int i = 0; i < thievesCount; i++)
            {
                bool isBoss = i == 0;
                string thName = isBoss ? "[Đầu Mục Đạo Tặc Truy Nã]" : "[Đạo Tặc Cướp Thương Đoàn]";
                int tLv = Mathf.Clamp(ch.level + (isBoss ? 2 : -1), 20, 80);
                var spawnedT = _wm.SpawnDynamicJobNpc(2412, thName, tLv, isBoss ? 1 : 0, JobThief, 3, isHostile: true, poseIdx: (mItemB + i * 2) % 10);
                if (spawnedT != null) spawnedThieves++;
            }

            ActiveMissionThievesRemaining = spawnedThieves;
            RensarenAudioManager.Instance?.PlayBerserkReady();
            msg = $"Phát hiện {spawnedThieves} NPC Đạo Tặc đang cướp hàng ngoài thành! Hãy tiêu diệt chúng để nhận thưởng Bảo Tiêu!";
            _wm.Hud?.ShowNoticeBanner(msg, "job", true);
            return true;
        }
        /// <summary>
        /// Starts a manual caravan robbery for a thief outside the safe zone: one role-4 merchant
        /// and three role-3 guards, all hostile, under a 22-second shared cooldown.
        /// </summary>
        public bool TryStartThiefAmbush(out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || _wm.PlayerCtrl == null || _wm.CurrentCity == null) return false;
            if (ch.jobType != JobThief || !IsWearingJobSuit(ch, JobThief))
            {
                msg = "Hãy gia nhập Đạo Tặc và mặc Trang phục Đạo Tặc trước!";
                return false;
            }

            if (RensarenWorldDatabase.IsInsideSafeZone(_wm.CurrentCity, _wm.PlayerCtrl.transform.position))
            {
                msg = "Hãy ra khỏi khu an toàn ngoài cổng thành để phục kích Thương Đoàn!";
                return false;
            }

            if (Time.time < _nextMissionCooldownAt)
            {
                msg = $"Vui lòng chờ {Mathf.CeilToInt(_nextMissionCooldownAt - Time.time)} giây trước đợt phục kích tiếp theo!";
                return false;
            }

            _nextMissionCooldownAt = Time.time + 22f;
            int spawnedC = 0;
            var merchNpc = _wm.SpawnDynamicJobNpc(2412, "[Thương Nhân Hộ Tống Xe Hàng]", Mathf.Clamp(ch.level, 20, 80), 1, 4, 3, isHostile: true, poseIdx: 0);
            if (merchNpc != null) spawnedC++;

            int mItemA = UnityEngine.Random.Range(0, 10);
            for (int i = 0; i < 3; i++)
            {
                bool isBoss = i == 0;
                string hName = isBoss ? "[Đội Trưởng Bảo Tiêu Hộ Vệ]" : "[Bảo Tiêu Hộ Vệ Thương Đoàn]";
                // Guard poses step by 3 from a random start and wrap at 10.
                int itemVariant = (mItemA + i * 3) % 10;
                var hNpc = _wm.SpawnDynamicJobNpc(7775, hName, Mathf.Clamp(ch.level + (isBoss ? 1 : 0), 20, 80), isBoss ? 1 : 0, 3, 3, isHostile: true, poseIdx: itemVariant);
                if (hNpc != null) spawnedC++;
            }

            ActiveMissionCaravanRemaining = spawnedC;
            RensarenAudioManager.Instance?.PlayBerserkReady();
            msg = "Phát hiện Thương Đoàn Đặc Sản đi ngang qua cùng 3 NPC Bảo Tiêu! Hạ gục chúng để cướp hàng về Chợ Đen!";
            _wm.Hud?.ShowNoticeBanner(msg, "warning", true);
            return true;
        }

        // -------------------------------------------------------------------------
        // Trả thưởng khi tiêu diệt NPC Nghề nghiệp
        // -------------------------------------------------------------------------
        public void OnJobMobKilled(RensarenMonsterAI mob)
        {
            // Non-job mobs (role 0 or less) are ignored.
            if (mob == null || mob.JobNpcRole <= 0) return;
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null) return;

            // Rewards scale with character level, floored at 20.
            int lvBase = Mathf.Max(20, ch.level);

            if (mob.JobNpcRole == 1)
            {
                // Role-1 ambush thieves pay trader rewards scaled by the wave's star tier; for
                // example, level 30 at 3 stars gives 58,500 gold and 85,500 trader experience.
                long gGld = lvBase * 650L * Mathf.Max(1, mob.JobStarTier);
                long gXp = lvBase * 950L * Mathf.Max(1, mob.JobStarTier);
                ch.gold += gGld;
                ch.jobThievesKilled++;
                AddJobExp(JobTrader, gXp);
                _wm.Hud?.ShowToast($"[Bảo vệ hàng] Hạ gục {mob.Def.name}! +{gGld:N0} Vàng • +{gXp:N0} EXP Thương Nhân", true);
            }
            else if (mob.JobNpcRole == 2)
            {
                // Role-2 thieves pay a hunter bounty of 1,450 gold and 2,600 experience per level,
                // plus 5 honor and 25 weekly contribution points.
                ActiveMissionThievesRemaining = Mathf.Max(0, ActiveMissionThievesRemaining - 1);
                long bounty = lvBase * 1450L;
                long gXp = lvBase * 2600L;
                ch.gold += bounty;
                ch.jobThievesKilled++;
                ch.honorPoints += 5;
                ch.jobWeeklyContributionPts += 25L;
                AddJobExp(JobHunter, gXp);
                _wm.Hud?.ShowToast($"Được thưởng [{bounty:N0}] Vàng vì bạn đã bắt được kẻ bị truy nã ({mob.Def.name}) • +{gXp:N0} EXP Bảo Tiêu • +25 Cống hiến!", true);

                // Because the counter floors at zero, the completion banner also shows for a
                // role-2 kill after the counter has already reached zero.
                if (ActiveMissionThievesRemaining == 0)
                {
                    _wm.Hud?.ShowNoticeBanner("HỘ TỐNG HOÀN TẤT! Bảo Tiêu [" + ch.jobAlias + "] đã quét sạch toán Đạo Tặc ngoài " + _wm.CurrentCity?.name + "!", "job", true);
                }
            }
            else if (mob.JobNpcRole == 3 || mob.JobNpcRole == 4)
            {
                ActiveMissionCaravanRemaining = Mathf.Max(0, ActiveMissionCaravanRemaining - 1);
                // Role-4 merchants yield 220 units and role-3 guards 90, cut to the free capacity;
                // for example, capacity 1760 with 1700 carried adds only 60.
                int unitsMis = mob.JobNpcRole == 4 ? 220 : 90;
                int capMax = GetTransportCargoCapacity(ch);
                int cargUnits = GetTotalCargoUnits(ch);
                int canAdd = Mathf.Min(unitsMis, Mathf.Max(0, capMax - cargUnits));
                var specList = GetCitySpecialtyGoods(_wm.CurrentCity != null ? _wm.CurrentCity.id : 1);
                // The loot is a random specialty of the current city, falling back to item 2147
                // when the city has none.
                RensarenGameItemDef sg = specList.Count > 0 ? specList[UnityEngine.Random.Range(0, specList.Count)] : RensarenWorldDatabase.Instance?.GetItem(2147);
                int goodId = sg != null ? sg.id : 2147;
                // Merchants also drop 80 stolen units on the ground, separate from the units added
                // to the cart.
                if (mob.JobNpcRole == 4 && sg != null)
                {
                    _wm.SpawnTradeCargoDropOnGround(mob.transform.position, sg, 80, _wm.CurrentCity?.id ?? 1, sg.price > 0 ? sg.price : 383, true);
                }
                if (canAdd > 0)
                {
                    if (ch.tradeCargo == null) ch.tradeCargo = new List<RensarenTradeCargoEntry>();
                    // Stolen cargo stacks by item alone, whatever the origin. A new stack gets the
                    // current city as origin and a unit price of 383.
                    RensarenTradeCargoEntry stack = ch.tradeCargo.Find(x => x.itemId == goodId && x.isStolen);
                    if (stack != null) stack.count += canAdd;
                    else ch.tradeCargo.Add(new RensarenTradeCargoEntry { itemId = goodId, originCityId = (_wm.CurrentCity?.id ?? 1), count = canAdd, unitBuyPrice = 383, isStolen = true });
                }

                // Wanted points rise by 25 per merchant and 10 per guard, capped at 500, and decay
                // again in Update.
                ch.jobWantedPoints = Mathf.Min(500, ch.jobWantedPoints + (mob.JobNpcRole == 4 ? 25 : 10));
                if (mob.JobNpcRole == 4) ch.jobCaravansRobbed++;
                long gXp = lvBase * (mob.JobNpcRole == 4 ? 3200L : 1400L);
                AddJobExp(JobThief, gXp);

                _wm.Hud?.RequestStateIconsRefresh();
                _wm.Hud?.ShowToast($"[Cướp Hàng] Cướp được +{canAdd} kiện Đặc Sản (+{gXp:N0} EXP Đạo Tặc, Truy nã {ch.jobWantedPoints})! Mang về Làng Đạo Tặc tiêu thụ!", true);
                if (mob.JobNpcRole == 4)
                {
                    _wm.Hud?.ShowNoticeBanner("CƯỚP THƯƠNG ĐOÀN! Đạo Tặc [" + ch.jobAlias + "] đã đánh chiếm xe hàng tại " + _wm.CurrentCity?.name + "!", "ambush", true);
                }
            }

            RensarenSaveProfileStore.Save();
        }

        /// <summary>
        /// Drops part of the cargo when the player dies with a load of 2 stars or more, counting
        /// stolen and bought cargo together.
        /// </summary>
        public void OnPlayerDiedWithCargo()
        {
            RensarenSavedCharacter ch = _wm?.Stats?.CharData;
            if (ch == null || ch.tradeCargo == null || ch.tradeCargo.Count == 0) return;
            int stars = GetTradeStarRating(GetTotalCargoUnits(ch));
            if (stars <= 1) return;

            int totalLost = 0;
            Vector3 deathPos = _wm.PlayerCtrl != null ? _wm.PlayerCtrl.transform.position : Vector3.zero;
            for (int i = ch.tradeCargo.Count - 1; i >= 0; i--)
            {
                RensarenTradeCargoEntry ce = ch.tradeCargo[i];
                // Each entry loses 40% rounded, at least one unit. For example, 7 units lose 3,
                // and a single unit is lost entirely, which removes the entry.
                int dropQty = Mathf.Max(1, Mathf.RoundToInt(ce.count * 0.40f));
                RensarenGameItemDef itemDef = RensarenWorldDatabase.Instance?.GetItem(ce.itemId);
                // Ground drops need the item definition and the player, but the count is reduced
                // either way.
                if (itemDef != null && _wm.PlayerCtrl != null)
                {
                    _wm.SpawnTradeCargoDropOnGround(deathPos, itemDef, dropQty, ce.originCityId, ce.unitBuyPrice, ce.isStolen);
                }
                ce.count -= dropQty;
                totalLost += dropQty;
                if (ce.count <= 0) ch.tradeCargo.RemoveAt(i);
            }

            if (totalLost > 0)
            {
                RensarenSaveProfileStore.Save();
                _wm.Hud?.ShowNoticeBanner($"THƯƠNG ĐOÀN BỊ TỔN THẤT! Rơi {totalLost:N0} kiện hàng buôn ra đất do tử trận trên đường {FormatStars(stars)}!", "warning", true);
            }
        }
    }
}
