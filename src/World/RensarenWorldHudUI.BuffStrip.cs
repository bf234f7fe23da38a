/*
 * Rebuilds the HUD status strip from scratch each time it is called. It clears the timer lists and
 * destroys the old icons, then adds system-state badges read from World and the character data,
 * one icon with a timer text and a bar for each active buff, and one badge for each live bad
 * status. The timer lists store each created text and bar together with the object it came from.
 * Tooltip text is passed as delegates, so it is built from current values each time it is invoked,
 * not fixed when the strip is built. Clicking a pauseable buff toggles its pause and runs this
 * whole rebuild again.
 */
using System;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        public void RefreshBuffStrip()
        {
            // With no strip or no stats, the method returns before clearing anything, so the
            // tracked timer lists keep whatever they held from the last build.
            if (_buffStrip == null || World?.Stats == null) return;
            // The tracked lists are emptied before the children are destroyed, so no entry is left
            // pointing at an icon that is about to be destroyed.
            _buffTimerItems.Clear();
            _badStatusTimerItems.Clear();
            _sysStateTimers.Clear();
            // Records the system-state signature as the baseline for this build and clears the
            // forced-refresh flag, so the state icons count as current from here on.
            _lastSysStateSignature = ComputeSystemStateSignature();
            _forceStateIconsRefresh = false;
            // Object.Destroy is deferred until the end of the frame, so the old children stay
            // under the strip while the new ones are added below them during this call.
            for (int i = _buffStrip.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_buffStrip.GetChild(i).gameObject);

            // Without character data, every system badge is skipped, but buffs and bad statuses
            // are still drawn.
            var ch = World.Stats.CharData;
            if (ch != null)
            {
                // System statuses: revive protection, combat lock, job suit lock, job change wait, pet fatigue, job role, wanted, special sale, murder / free PvP mode, safe zone
                if (World.IsReviveUntouchable)
                {
                    // The title is fixed text. The tooltip and the remaining-time getter are
                    // lambdas, so they read World.ReviveUntouchableRemaining live each time they
                    // are called.
                    AddSystemStateBadge("icon/skill/etc/tc_reserve_buff.png", "5s", new UnityEngine.Color(0.32f, 0.85f, 1.00f, 0.98f), new UnityEngine.Color(0.75f, 0.96f, 1.00f, 1f),
                        "Bất Khả Xâm Phạm (Vừa Hồi Sinh)", () => $"Bất khả xâm phạm — Không thể tấn công hoặc bị tấn công trong 5 giây.\n<color=#78e8ff>Còn lại: {World.ReviveUntouchableRemaining:0.0} giây</color>",
                        () => World.ReviveUntouchableRemaining, 2f, 5f);
                }

                // The 0.05 s threshold stops a badge being built for a lock that has all but
                // expired.
                if (World.CombatLockRemaining > 0.05f)
                {
                    // The tooltip shows both the combat lock and the transport lock countdowns,
                    // but only CombatLockRemaining decides whether this badge appears.
                    AddSystemStateBadge("icon/etc/icon_trade_timer.png", "CD", new UnityEngine.Color(1f, 0.42f, 0.3f, 0.96f), new UnityEngine.Color(1f, 0.72f, 0.65f, 1f),
                        "Trạng Thái Chiến Đấu — Khóa Triệu Hồi Thú", () => $"Đang trong thời gian khóa sau chiến đấu / dính sát thương:\n• Thú cưỡi / Thú chiến đấu / Tháo đồ nghề: chờ đủ 20 giây (còn {Mathf.CeilToInt(World.CombatLockRemaining)}s)\n• Thú thồ hàng vận chuyển: chờ đủ 21 giây (còn {Mathf.CeilToInt(World.TransportCombatLockRemaining)}s)\n<color=#88ff99>Vào Khu vực An Toàn để mở khóa ngay lập tức!</color>",
                        () => World.CombatLockRemaining, 4f, 20f);
                }

                if (World.IsJobSuitActivationLocked)
                {
                    AddSystemStateBadge("icon/skill/etc/tc_amends_buff.png", "10s", new UnityEngine.Color(1f, 0.82f, 0.28f, 0.96f), Color.white,
                        "Kích Hoạt Trang Phục Nghề (10 giây)", () => $"Không thể tấn công hoặc tháo trang phục nghề nghiệp trong vòng 10 giây kể từ lúc đeo vào.\n<color=#ffd866>Còn lại: {World.JobSuitActivationLockRemaining:0.0} giây</color>",
                        () => World.JobSuitActivationLockRemaining, 3f, 10f);
                }

                // The out value penTsBuff is not read here. The tooltip and getter lambdas call
                // IsInJobPenalty again, so they report the current remainder, and once the penalty
                // ends they fall back to the expiry text and 0 seconds.
                if (RensarenJobTradeSystem.IsInJobPenalty(ch, out var penTsBuff))
                {
                    AddSystemStateBadge("icon/icon_item_warning.png", "10p", new UnityEngine.Color(0.92f, 0.42f, 0.42f, 0.94f), Color.white,
                        "Thời Gian Chờ Đổi Nghề Khác (10 phút)", () => RensarenJobTradeSystem.IsInJobPenalty(ch, out var remS) ? $"Không thể đeo trang bị nghề nghiệp khác trong 10 phút kể từ lúc tháo ra.\n<color=#ff9888>Còn lại: {RensarenJobTradeSystem.FormatDurationVi(remS)}</color>\n<color=#88ff99>(Vẫn có thể mặc lại đúng đồ nghề cũ của bạn!)</color>" : "Đã hết thời gian chờ đổi nghề.",
                        () => RensarenJobTradeSystem.IsInJobPenalty(ch, out var remS) ? (float)remS.TotalSeconds : 0f, 10f, 600f);
                }

                if (World.AttackPetFatigueRemaining > 0.05f)
                {
                    AddSystemStateBadge("icon/icon_item_warning.png", "30s", new UnityEngine.Color(0.95f, 0.6f, 0.28f, 0.95f), new UnityEngine.Color(1f, 0.85f, 0.65f, 1f),
                        "Thú Triệu Hồi Đang Bị Mệt (30 giây)", () => $"Thú triệu hồi đang bị mệt sau khi bị hạ gục. Không thể triệu hồi lại trong vòng 30 giây.\n<color=#ffd866>Còn lại: {Mathf.CeilToInt(World.AttackPetFatigueRemaining)} giây</color>",
                        () => World.AttackPetFatigueRemaining, 5f, 30f);
                }

                // The value 1, 3 or 2 each adds its own job badge, and any other value adds none.
                // The wanted, sale, PvP and safe-zone checks further down run whatever the job is.
                int eqJob = RensarenJobTradeSystem.GetEquippedJobSuitType(ch);
                if (eqJob == 1)
                {
                    // The cargo units and the star rating are worked out once, when the strip is
                    // built. The tooltip closure captures them, so it shows these build-time
                    // numbers until the next rebuild.
                    int units = RensarenJobTradeSystem.GetTotalCargoUnits(ch, false);
                    int stars = RensarenJobTradeSystem.GetTradeStarRating(units);
                    // Only a rating of exactly 1 counts as safe trade. With 0 stars, the title
                    // reads "Chưa chất hàng" and the tooltip shows "0★".
                    bool safeTrade = stars == 1;
                    AddSystemStateBadge("interface/ifcommon/com_job_merchant.png", "TN", safeTrade ? new UnityEngine.Color(0.32f, 0.92f, 1.00f, 0.96f) : new UnityEngine.Color(1f, 0.82f, 0.3f, 0.96f), Color.white,
                        safeTrade ? "Thương Nhân — Buôn An Toàn 1★" : "Thương Nhân — Thương Đoàn " + (stars > 0 ? RensarenJobTradeSystem.FormatStars(stars) : "Chưa chất hàng"), () => safeTrade
                        ? $"Đang trong Chế độ Buôn An Toàn 1★ ({units:N0}/510 kiện):\n• Miễn nhiễm phục kích NPC Đạo Tặc!\n• Bảo vệ an toàn trong suốt lộ trình vận chuyển."
                        : $"Đang hành nghề Thương Nhân [{ch.jobAlias}] • {RensarenJobTradeSystem.GetJobTitleVi(eqJob, ch.traderLevel, ch.race)}\n• Hàng trên xe: {units:N0} kiện ({(stars > 0 ? RensarenJobTradeSystem.FormatStars(stars) : "0★")})\n• 2★–5★ có nguy cơ bị NPC Đạo Tặc phục kích ngoài thành!",
                        null, 3f);
                }
                else if (eqJob == 3)
                {
                    AddSystemStateBadge("interface/ifcommon/com_job_hunter.png", "BT", new UnityEngine.Color(0.36f, 0.72f, 1.00f, 0.96f), Color.white,
                        "Bảo Tiêu Đang Hoạt Động", () => $"Đang hành nghề Bảo Tiêu [{ch.jobAlias}] • {RensarenJobTradeSystem.GetJobTitleVi(eqJob, ch.hunterLevel, ch.race)}\n• Bảo vệ Thương Nhân & truy quét Đạo Tặc ngoài thành để nhận tiền thưởng + Điểm Cống hiến!", null, 3f);
                }
                else if (eqJob == 2)
                {
                    // Unlike the branch for value 1, this tooltip calls GetTotalCargoUnits with
                    // true on every invocation, so its cargo count stays live.
                    AddSystemStateBadge("interface/ifcommon/com_job_thief.png", "ĐT", new UnityEngine.Color(0.84f, 0.36f, 1.00f, 0.96f), Color.white,
                        "Đạo Tặc Đang Hoạt Động", () => $"Đang hành nghề Đạo Tặc [{ch.jobAlias}] • {RensarenJobTradeSystem.GetJobTitleVi(eqJob, ch.thiefLevel, ch.race)}\n• Hàng cướp: {RensarenJobTradeSystem.GetTotalCargoUnits(ch, true):N0} kiện • Điểm Truy nã: {ch.jobWantedPoints}/500\n• Dùng Cuộn về Sào Huyệt để mang hàng về Làng Đạo Tặc tiêu thụ!", null, 3f);
                }

                // This badge does not depend on the equipped job. Its title captures the point
                // count when the strip is built, while the tooltip reads ch.jobWantedPoints again
                // each time.
                if (ch.jobWantedPoints > 0)
                {
                    AddSystemStateBadge("interface/ifcommon/com_job_wanted_rank.png", "TN", new UnityEngine.Color(1f, 0.28f, 0.28f, 0.98f), Color.white,
                        $"Đang Bị Truy Nã ({ch.jobWantedPoints} điểm)", () => $"Bạn đang nằm trong danh sách Truy nã của Hiệp hội Bảo Tiêu ({ch.jobWantedPoints}/500 điểm).\n• Chỉ có thể hành nghề Đạo Tặc cho đến khi hết điểm Truy nã!\n• NPC Bảo Tiêu tuần tra sẽ truy bắt bạn ngoài thành.", null, 3f);
                }

                if (World.JobTrade != null && World.JobTrade.IsSpecialSaleActive)
                {
                    // The remaining-time getter checks JobTrade for null on its own, because the
                    // delegate can run after this build has finished.
                    AddSystemStateBadge("icon/etc/icon_trade_timer.png", "ĐS", new UnityEngine.Color(1f, 0.86f, 0.25f, 0.98f), new UnityEngine.Color(1f, 0.96f, 0.55f, 1f),
                        "Giờ Vàng Đặc Sản (+35% Lợi Nhuận)", () => $"Hàng hóa đặc biệt đang được bán với giá đặc biệt (+35% doanh thu & EXP Thương Nhân)!\n<color=#ffd866>Còn lại: {FormatDurationVerbose(World.JobTrade.SpecialSaleRemainingSec)}</color>",
                        () => World.JobTrade != null ? World.JobTrade.SpecialSaleRemainingSec : 0f, 30f, 300f);
                }

                // Murder mode is checked first, so when both states are active only the PK badge
                // appears.
                if (World.PlayerCtrl != null && World.PlayerCtrl.IsMurderModeActive)
                {
                    AddSystemStateBadge("icon/action/icon_cha_frpvp_on.png", "PK", new UnityEngine.Color(1f, 0.18f, 0.18f, 0.98f), new UnityEngine.Color(1f, 0.45f, 0.45f, 1f),
                        "Trạng Thái Sát Nhân (Đồ Sát)", () => $"Đang ở trạng thái Sát nhân (PK Đỏ):\n• Không thể dùng Bùa Dịch Chuyển, Cổng Dịch Chuyển, Thú vận chuyển, mở Gian hàng hay mặc Đồ nghề!", null, 3f);
                }
                else if (World.PlayerCtrl != null && World.PlayerCtrl.IsFreePvpActive)
                {
                    AddSystemStateBadge("icon/action/icon_cha_frpvp_on.png", "PVP", new UnityEngine.Color(0.95f, 0.52f, 0.24f, 0.95f), Color.white,
                        "Chiến Đấu Tự Do (Free PvP)", () => $"Đang đeo khăn Chiến đấu Tự do — Không thể mặc Trang phục Nghề hoặc gọi Thú chiến đấu.", null, 3f);
                }

                // Safe zone badge
                if (World.IsInSafeZoneNow)
                {
                    // This badge adds no remaining-time getter, so it has no countdown, like the
                    // other badges that pass null here.
                    AddSystemStateBadge("icon/skill/etc/tc_reserve_buff.png", "AT", new UnityEngine.Color(0.38f, 0.92f, 0.52f, 0.92f), new UnityEngine.Color(0.66f, 1.00f, 0.74f, 1f),
                        "Khu Vực An Toàn", () => $"Đang ở trong Khu vực An Toàn của Thành phố:\n• Miễn nhiễm tấn công từ Quái vật & Đạo Tặc\n• Không bị khóa 20s chiến đấu — có thể mặc/tháo Đồ nghề & triệu hồi Thú ngay lập tức!", null, 3f);
                }
            }

            foreach (var b in World.Stats.ActiveBuffs)
            {
                // Each buff icon is a 22×27 cell: a 22×22 square pinned to the top-left, which
                // leaves the lower 5 px for the timer bar built below.
                var go = new GameObject("BuffIcon"); go.transform.SetParent(_buffStrip, false);
                var rt = go.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(22, 27);
                var le = go.AddComponent<LayoutElement>();
                le.minWidth = 22f; le.minHeight = 27f; le.preferredWidth = 22f; le.preferredHeight = 27f;
                var sqGo = new GameObject("Sq"); sqGo.transform.SetParent(rt, false);
                var sqRt = sqGo.AddComponent<RectTransform>(); sqRt.anchorMin = new Vector2(0, 1); sqRt.anchorMax = new Vector2(0, 1); sqRt.pivot = new Vector2(0, 1);
                sqRt.anchoredPosition = Vector2.zero; sqRt.sizeDelta = new Vector2(22, 22);
                var img = sqGo.AddComponent<Image>();
                // A buff is drawn as paused only if it can be toggled and its isPaused flag is
                // set. A paused flag on a buff that cannot be toggled is ignored here.
                bool pauseableBuff = RensarenPlayerStats.CanTogglePause(b);
                bool showPausedVisual = pauseableBuff && b.isPaused;
                Sprite onSprite = UiSp(b.icon + ".ddj");
                // A paused buff looks for a separate "_off" sprite and falls back to the normal
                // sprite if none loads.
                Sprite offSprite = showPausedVisual ? UiSp(b.icon + "_off.ddj") : null;
                img.sprite = showPausedVisual ? (offSprite ?? onSprite) : onSprite;
                img.raycastTarget = true;
                // There are three tints. A paused buff with no off sprite is greyed, darker still
                // if no sprite exists at all. A missing sprite otherwise gets a plain blue fill.
                // Everything else is drawn untinted.
                if (showPausedVisual && offSprite == null)
                    img.color = img.sprite != null ? new Color(0.56f, 0.58f, 0.64f, 0.92f) : new Color(0.24f, 0.34f, 0.44f, 0.65f);
                else if (img.sprite == null) img.color = new Color(0.3f, 0.7f, 1, 0.9f);
                else img.color = Color.white;
                AddGoldBorder(sqRt, showPausedVisual ? new Color(0.45f, 0.46f, 0.52f, 0.85f) : new Color(0.62f, 0.52f, 0.26f, 0.92f));
                var timer = MakeText(sqRt, "Cd", new Vector2(0, 0), new Vector2(22, 10), 7, TextAnchor.LowerRight, showPausedVisual ? new Color(0.76f, 0.78f, 0.82f, 0.92f) : new Color(1f, 0.96f, 0.55f, 1f), true);
                timer.raycastTarget = false;
                var tRt = timer.GetComponent<RectTransform>(); tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one;
                tRt.offsetMin = new Vector2(1f, 0.5f); tRt.offsetMax = new Vector2(-1.5f, -0.5f);
                // The text is set once here from remainingSec. The tuple added below keeps the
                // text, the bar and the buff together.
                timer.text = FormatCompactSec(b.remainingSec);
                // Worked example: 30 s left of 120 s gives a fill of 0.25. A total of 0.1 s or
                // less shows a full bar instead of dividing by a near-zero total.
                float bf = b.totalSec > 0.1f ? Mathf.Clamp01(b.remainingSec / b.totalSec) : 1f;
                // A paused buff gets a grey bar. Otherwise a negative skillId gets a gold bar and
                // any other id a green one.
                var barCol = showPausedVisual
                    ? new Color(0.50f, 0.54f, 0.62f, 0.92f)
                    : (b.skillId < 0 ? new Color(1f, 0.82f, 0.32f, 0.96f) : new Color(0.28f, 0.92f, 0.68f, 0.96f));
                var strip = CreateBuffUnderTimerBar(rt, 22f, barCol, bf);
                _buffTimerItems.Add((timer, strip, b));

                // The click handler and the tooltip delegates below capture capB, the buff of this
                // iteration.
                var capB = b;
                // Only buffs that CanTogglePause accepts get a click button. The rest still get a
                // tooltip.
                if (pauseableBuff)
                {
                    var hb = sqGo.AddComponent<Button>();
                    hb.targetGraphic = img;
                    hb.transition = Selectable.Transition.None;
                    hb.onClick.AddListener(() =>
                    {
                        // Nothing is refreshed unless ToggleBuffPaused reports success. The toast
                        // reads capB.isPaused after the toggle, so it describes the new state.
                        if (World?.Stats != null && World.Stats.ToggleBuffPaused(capB))
                        {
                            // Rebuilding the strip destroys this button too, but because Destroy
                            // is deferred, the rest of the handler still runs.
                            RefreshBuffStrip(); RefreshPlayerMiniInfo(); _windows?.RefreshCharWindowIfOpen();
                            ShowToast(RensarenLocalization.TranslateUiText(capB.isPaused ? "Đã tạm dừng hiệu lực " + capB.name + "." : "Đã kích hoạt lại hiệu lực " + capB.name + "."), true);
                        }
                    });
                }
                var sk = RensarenWorldDatabase.Instance?.GetSkill(b.skillId);
                // The skill's description wins over the buff's own desc, and an empty string is
                // used when neither has text.
                string body = sk != null && !string.IsNullOrEmpty(sk.desc) ? sk.desc : (!string.IsNullOrEmpty(b.desc) ? b.desc : "");
                sqGo.AddComponent<RensarenHudSimpleTooltip>().Configure(this, () => capB.name, () => FormatActiveBuffTooltip(capB, sk, body), null);
            }

            if (World.Stats.ActiveBadStatuses != null)
            {
                for (int i = 0; i < World.Stats.ActiveBadStatuses.Count; i++)
                {
                    var bs = World.Stats.ActiveBadStatuses[i];
                    // Null entries and statuses with 0.05 s or less left are skipped and not
                    // tracked.
                    if (bs == null || bs.remainingSec <= 0.05f) continue;
                    var badgeRefs = CreateAuthenticStateOddBadge(_buffStrip, bs.key, bs.remainingSec, bs.maxSec, 22f, true, bs);
                    // The first two items returned by the badge builder are stored with the
                    // status, in the same tuple shape as the buff timers.
                    _badStatusTimerItems.Add((badgeRefs.Item1, badgeRefs.Item2, bs));
                }
            }
        }

        /// <summary>
        /// Negative input is clamped to 0. From 60 s up, the value is floored to whole seconds and
        /// split into units. Worked example: 93784 s gives 1 day, 2 h, 3 m, 4 s, which is "1d 02h
        /// 03m 04s" in the compact form. Below 60 s, the unfloored value is shown with one decimal,
        /// so 42.37 gives "42.4s". Language id 5 picks the word-based format, and any other id
        /// picks the compact one.
        /// </summary>
        private static string FormatDurationVerbose(float sec)
        {
            float s = Mathf.Max(0f, sec);
            int total = Mathf.FloorToInt(s);
            if (total >= 86400)
            {
                int d = total / 86400;
                // In the day branch, the minutes come from total % 3600, because whole hours are
                // already removed by the modulo.
                int h = (total % 86400) / 3600;
                int m = (total % 3600) / 60;
                int r = total % 60;
                return RensarenLocalization.CurrentLanguageId == 5
                    ? string.Format("{0} ngày {1:00} giờ {2:00} phút {3:00} giây", d, h, m, r)
                    : string.Format("{0}d {1:00}h {2:00}m {3:00}s", d, h, m, r);
            }
            if (total >= 3600)
            {
                int h = total / 3600;
                int m = (total % 3600) / 60;
                int r = total % 60;
                return RensarenLocalization.CurrentLanguageId == 5
                    ? string.Format("{0} giờ {1:00} phút {2:00} giây", h, m, r)
                    : string.Format("{0}h {1:00}m {2:00}s", h, m, r);
            }
            if (total >= 60)
            {
                int m = total / 60;
                int r = total % 60;
                return RensarenLocalization.CurrentLanguageId == 5
                    ? string.Format("{0} phút {1:00} giây", m, r)
                    : string.Format("{0}m {1:00}s", m, r);
            }
            return RensarenLocalization.CurrentLanguageId == 5
                ? string.Format("{0:0.0} giây", s)
                : string.Format("{0:0.0}s", s);
        }

        /// <summary>
        /// Builds a buff's tooltip. The description comes first, then exactly one effect section,
        /// then a remaining-time line and a footer. The effect section is chosen in order: wall
        /// shield, the branch where hpPctPenalty and magDmgBonusPct are both positive, a stealth
        /// skill, a detect skill, and otherwise the general stat list. A null buff gives an empty
        /// string.
        /// </summary>
        private static string FormatActiveBuffTooltip(RensarenActiveBuff b, RENSAREN.Core.RensarenSkillDef sk, string body)
        {
            if (b == null) return "";
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(body))
            {
                // The body is trimmed so stray leading or trailing whitespace does not leave blank
                // lines in the tooltip.
                sb.AppendLine(body.Trim());
            }

            if (b.isWallShield)
            {
                sb.AppendLine($"<color=#5CE6FF>Độ bền Tường: {b.wallShieldHp}/{b.wallShieldMaxHp} | Thủ Vật lý +{b.defBonus}</color>");
                sb.AppendLine($"<color=#FFD966>Tiêu hao: -{b.wallMpDrainPerTick} Nội lực / {b.wallUpkeepIntervalSec:0.#}s (Di chuyển hoặc nhấn lại để hủy)</color>");
            }
            else if (b.hpPctPenalty > 0 && b.magDmgBonusPct > 0)
            {
                sb.AppendLine($"<color=#FF8877>Công Phép +{b.magDmgBonusPct}% (+{b.magAtkBonus}) | Sinh lực tối đa -{b.hpPctPenalty}% (Cần giữ Quyền trượng 2 tay)</color>");
            }
            else if (sk != null && string.Equals(sk.subKind, "stealth", StringComparison.OrdinalIgnoreCase))
            {
                // The tier shown is never below 1, even when the skill's cureDegree is 0 or
                // negative.
                sb.AppendLine($"<color=#6BE0FF>Tàng hình bậc {Mathf.Max(1, sk.cureDegree)} | Tốc chạy {b.speedBonusPct}%{(sk.reqWeaponStay ? " | Cần giữ Quyền trượng 2 tay" : "")}</color>");
            }
            else if (sk != null && string.Equals(sk.subKind, "detect", StringComparison.OrdinalIgnoreCase))
            {
                // The radius is aoeRadius scaled by 0.1. For example, 150 is shown as "15m".
                sb.AppendLine($"<color=#FF8855>Dò tàng hình bậc {Mathf.Max(1, sk.cureDegree)} | Bán kính {sk.aoeRadius * 0.1f:0.#}m{(sk.reqWeaponStay ? " | Cần giữ Quyền trượng 2 tay" : "")}</color>");
            }
            else
            {
                // Paired stats share one line when they are equal and positive. For example, EXP
                // 20 and SP 20 give one combined line, while EXP 20 and SP 10 give two separate
                // lines.
                if (b.expBonusPct > 0 && b.spBonusPct == b.expBonusPct)
                    sb.AppendLine($"<color=#ffea70>• Kinh nghiệm & Điểm KN (EXP/SP): +{b.expBonusPct}%</color>");
                else
                {
                    if (b.expBonusPct > 0) sb.AppendLine($"<color=#ffea70>• Kinh nghiệm (EXP): +{b.expBonusPct}%</color>");
                    if (b.spBonusPct > 0) sb.AppendLine($"<color=#78e6ff>• Điểm Kỹ năng (SP): +{b.spBonusPct}%</color>");
                }

                if (b.strBonus > 0 && b.intBonus == b.strBonus)
                    sb.AppendLine($"<color=#ffb878>• Sức mạnh & Trí tuệ (STR/INT): +{b.strBonus}</color>");
                else
                {
                    if (b.strBonus > 0) sb.AppendLine($"<color=#ffaa66>• Sức mạnh (STR): +{b.strBonus}</color>");
                    if (b.intBonus > 0) sb.AppendLine($"<color=#9ec4ff>• Trí tuệ (INT): +{b.intBonus}</color>");
                }

                if (b.phyDmgBonusPct > 0 && b.magDmgBonusPct == b.phyDmgBonusPct)
                    sb.AppendLine($"<color=#ffd866>• Sát thương Vật lý & Phép: +{b.phyDmgBonusPct}%</color>");
                else
                {
                    if (b.phyDmgBonusPct > 0) sb.AppendLine($"<color=#ffd866>• Sát thương Vật lý: +{b.phyDmgBonusPct}%</color>");
                    if (b.magDmgBonusPct > 0) sb.AppendLine($"<color=#c89eff>• Sát thương Phép: +{b.magDmgBonusPct}%</color>");
                }

                // One combined absorb line appears when both values match and are positive.
                // Otherwise only the physical value is listed, and only if it is positive.
                if (b.phyAbsorbPct > 0 && b.magAbsorbPct == b.phyAbsorbPct)
                    sb.AppendLine($"<color=#78e6ff>• Hấp thụ Sát thương (Vật lý & Phép): +{b.phyAbsorbPct}%</color>");
                else if (b.phyAbsorbPct > 0)
                    sb.AppendLine($"<color=#78e6ff>• Hấp thụ Sát thương: +{b.phyAbsorbPct}%</color>");

                if (b.hpBonus > 0) sb.AppendLine($"<color=#80ff9a>• Sinh lực tối đa: +{b.hpBonus:N0}</color>");
                if (b.mpBonus > 0) sb.AppendLine($"<color=#74c8ff>• Nội lực tối đa: +{b.mpBonus:N0}</color>");
                if (b.dmgBonus > 0) sb.AppendLine($"<color=#ffba66>• Công Vật lý: +{b.dmgBonus:N0}</color>");
                if (b.magAtkBonus > 0) sb.AppendLine($"<color=#d4a6ff>• Công Phép: +{b.magAtkBonus:N0}</color>");

                if (b.defBonus > 0 && b.magDefBonus == b.defBonus)
                    sb.AppendLine($"<color=#96d6ff>• Thủ Vật lý & Phép: +{b.defBonus:N0}</color>");
                else
                {
                    if (b.defBonus > 0) sb.AppendLine($"<color=#96d6ff>• Thủ Vật lý: +{b.defBonus:N0}</color>");
                    if (b.magDefBonus > 0) sb.AppendLine($"<color=#a8c8ff>• Thủ Phép: +{b.magDefBonus:N0}</color>");
                }

                // Speed is the one stat listed when negative. A "+" is added only for positive
                // values, since negative numbers already format with a minus sign.
                if (b.speedBonusPct != 0) sb.AppendLine($"<color=#88ffbe>• Tốc độ di chuyển: {(b.speedBonusPct > 0 ? "+" : "")}{b.speedBonusPct}%</color>");
                if (b.blockBonus > 0) sb.AppendLine($"<color=#b6e2ff>• Tỷ lệ Đỡ đòn: +{b.blockBonus}%</color>");
                if (b.critBonus > 0) sb.AppendLine($"<color=#ffe078>• Tỷ lệ Chí mạng: +{b.critBonus}%</color>");
                if (b.hitRateBonus > 0) sb.AppendLine($"<color=#e0f0ff>• Chính xác: +{b.hitRateBonus}</color>");
                if (b.evadeBonus > 0) sb.AppendLine($"<color=#b4ffd6>• Né tránh: +{b.evadeBonus}</color>");
                if (b.mpShieldPct > 0) sb.AppendLine($"<color=#78c8ff>• Khiên Nội lực hấp thụ: {b.mpShieldPct}%</color>");
                if (b.reflectDmgPct > 0) sb.AppendLine($"<color=#ff9e78>• Phản sát thương: {b.reflectDmgPct}%</color>");
                if (b.manaReducePct > 0) sb.AppendLine($"<color=#88d4ff>• Giảm tiêu hao Nội lực: {b.manaReducePct}%</color>");
                if (b.statusResistPct > 0) sb.AppendLine($"<color=#9effb4>• Kháng Dị trạng: +{b.statusResistPct}%</color>");
                if (b.regenSpeedBonusPct > 0) sb.AppendLine($"<color=#98ffaa>• Tốc độ hồi phục: +{b.regenSpeedBonusPct}%</color>");
                if (b.hasNoise) sb.AppendLine($"<color=#a8e8ff>• Chống quái chủ động (≤ Cấp {b.noiseProtectMaxLv})</color>");
                if (b.hwanTimeBonusSec > 0) sb.AppendLine($"<color=#ff98d4>• Thời gian Cuồng Nộ: +{b.hwanTimeBonusSec}s</color>");
            }

            // The "Remaining" label is switched by language id, while the status words and the
            // footer go through TranslateUiText.
            string rem = RensarenLocalization.CurrentLanguageId == 5 ? "Còn lại" : "Remaining";
            // CanTogglePause is checked again here, so the footer offers the click-to-pause hint
            // only for buffs that got a button in RefreshBuffStrip.
            bool pauseable = RensarenPlayerStats.CanTogglePause(b);
            if (pauseable)
            {
                string statusL = RensarenLocalization.TranslateUiText(b.isPaused ? "Đang tạm dừng" : "Đang kích hoạt");
                string statusCol = b.isPaused ? "#c8d0dc" : "#80ff9a";
                sb.AppendLine($"<color=#8BE8FF>{rem}: {FormatDurationVerbose(b.remainingSec)}</color>  <color={statusCol}>[{statusL}]</color>");
                // The last line uses Append instead of AppendLine, so the tooltip does not end
                // with a trailing newline.
                sb.Append($"<color=#b8d4e8>{RensarenLocalization.TranslateUiText("Nhấp biểu tượng để Tạm dừng / Kích hoạt lại • Tự lưu khi thoát game")}</color>");
            }
            else
            {
                sb.AppendLine($"<color=#8BE8FF>{rem}: {FormatDurationVerbose(b.remainingSec)}</color>");
                sb.Append($"<color=#b8d4e8>{RensarenLocalization.TranslateUiText("Tự động bảo toàn thời gian khi thoát game")}</color>");
            }
            return sb.ToString();
        }
    }
}
