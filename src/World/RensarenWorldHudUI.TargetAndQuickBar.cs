/*
 * Builds and refreshes three parts of the world HUD: the status-effect badges, the target window
 * for the selected monster or NPC, and the quick bar with its weapon slots. A status key is turned
 * into an icon path, a title, a description and an accent colour. CreateAuthenticStateOddBadge
 * uses these to build one badge with a timer gauge and a hover tooltip. RefreshTargetWindow reads
 * the player controller's selection, fills the window from it, and then calls RefreshTargetDebuffs
 * to rebuild the badge strip. SetQuickPage stores a wrapped page index and then calls
 * RefreshQuickBar, which maps each button to an absolute slot on that page and redraws the weapon
 * slots from the character data.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    // ============================================================
    // RENSAREN WORLD HUD UI
    // ============================================================
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Gives the display data for one status key through four out parameters. Every branch,
        /// including the default, assigns all four, so callers can use them without checks.
        /// </summary>
        static void GetStateOddInfo(string k, out string iconPath, out string titleVi, out string descVi, out Color accentCol)
        {
            // The key is trimmed and lower-cased before matching, so " Burn " and "BURN" both hit
            // the "burn" case, and null becomes an empty string that falls through to the default.
            string kn = (k ?? "").Trim().ToLowerInvariant();
            switch (kn)
            {
                case "freeze":
                    iconPath = "icon/stateodd/s_freeze_icon.png";
                    titleVi = "Đóng Băng";
                    descVi = "Đông cứng hoàn toàn, không thể di chuyển hay tấn công.";
                    accentCol = new Color(0.28f, 0.78f, 1f, 1f);
                    break;
                case "frostbite":
                    iconPath = "icon/stateodd/s_frostbite_icon.png";
                    titleVi = "Băng Giá";
                    descVi = "Tê cóng làm giảm tốc độ di chuyển & tốc độ ra đòn.";
                    accentCol = new Color(0.42f, 0.84f, 1f, 1f);
                    break;
                case "burn":
                    iconPath = "icon/stateodd/s_burn_icon.png";
                    titleVi = "Thiêu Đốt";
                    descVi = "Bị lửa đốt cháy, mất Sinh lực liên tục mỗi giây.";
                    accentCol = new Color(1f, 0.45f, 0.14f, 1f);
                    break;
                case "shock":
                    iconPath = "icon/stateodd/s_electricshock_icon.png";
                    titleVi = "Tê Liệt";
                    descVi = "Sốc điện làm giảm Né tránh và sát thương gây ra.";
                    accentCol = new Color(0.36f, 0.82f, 1f, 1f);
                    break;
                case "poison":
                    iconPath = "icon/stateodd/s_poisoning_icon.png";
                    titleVi = "Trúng Độc";
                    descVi = "Nhiễm kịch độc, rút Sinh lực liên tục theo thời gian.";
                    accentCol = new Color(0.35f, 0.92f, 0.28f, 1f);
                    break;
                case "bleed":
                    iconPath = "icon/stateodd/s_bleeding_icon.png";
                    titleVi = "Xuất Huyết";
                    descVi = "Vết thương chảy máu, mất Sinh lực liên tục mỗi giây.";
                    accentCol = new Color(0.95f, 0.18f, 0.24f, 1f);
                    break;
                case "stun":
                    iconPath = "icon/stateodd/s_stun_icon.png";
                    titleVi = "Choáng";
                    descVi = "Bị choáng váng, mất khả năng hành động tạm thời.";
                    accentCol = new Color(1f, 0.84f, 0.24f, 1f);
                    break;
                case "knockdown":
                    // Knockdown has no icon of its own here and reuses the stun icon, with a
                    // different title and accent colour.
                    iconPath = "icon/stateodd/s_stun_icon.png";
                    titleVi = "Ngã Quỵ";
                    descVi = "Bị đánh ngã xuống đất, không thể di chuyển hay phản công.";
                    accentCol = new Color(1f, 0.56f, 0.22f, 1f);
                    break;
                case "sleep":
                    iconPath = "icon/stateodd/s_sleep_icon.png";
                    titleVi = "Ngủ Mê";
                    descVi = "Chìm vào giấc ngủ; sẽ tỉnh dậy nếu chịu sát thương.";
                    accentCol = new Color(0.55f, 0.62f, 1f, 1f);
                    break;
                case "root":
                    iconPath = "icon/stateodd/s_root_icon.png";
                    titleVi = "Trói Chân";
                    descVi = "Bị khóa chặt tại chỗ, không thể di chuyển.";
                    accentCol = new Color(0.84f, 0.64f, 0.24f, 1f);
                    break;
                // Stacked case labels make aliases: "slow" and "dull" share one entry, and so do
                // "confusion"/"charm" and "myopia"/"blind" below.
                case "slow":
                case "dull":
                    iconPath = "icon/stateodd/s_blunting_icon.png";
                    titleVi = "Trì Độn";
                    descVi = "Chậm chạp, giảm tốc độ di chuyển và đánh.";
                    accentCol = new Color(0.75f, 0.62f, 0.4f, 1f);
                    break;
                case "fear":
                    iconPath = "icon/stateodd/s_fear_icon.png";
                    titleVi = "Hoảng Loạn";
                    descVi = "Mất kiểm soát và bỏ chạy trong sợ hãi.";
                    accentCol = new Color(0.72f, 0.34f, 0.96f, 1f);
                    break;
                case "panic":
                    iconPath = "icon/stateodd/s_panic_icon.png";
                    titleVi = "Nhiễu Loạn";
                    descVi = "Tinh thần rối loạn, giảm khả năng tập trung.";
                    accentCol = new Color(0.4f, 0.56f, 0.98f, 1f);
                    break;
                case "confusion":
                case "charm":
                    iconPath = "icon/stateodd/s_confusion_icon.png";
                    titleVi = "Hỗn Loạn";
                    descVi = "Bị mê hoặc, tấn công mục tiêu xung quanh.";
                    accentCol = new Color(0.96f, 0.42f, 0.78f, 1f);
                    break;
                case "myopia":
                case "blind":
                    iconPath = "icon/stateodd/s_myopia_icon.png";
                    titleVi = "Loạn Thị";
                    descVi = "Giảm mạnh độ Chính xác và tầm nhìn.";
                    accentCol = new Color(0.62f, 0.45f, 0.88f, 1f);
                    break;
                case "darkness":
                    iconPath = "icon/stateodd/s_dark_icon.png";
                    titleVi = "Ám Hắc";
                    descVi = "Bị bóng tối bao phủ, tăng tỷ lệ đánh trượt.";
                    accentCol = new Color(0.48f, 0.32f, 0.78f, 1f);
                    break;
                case "decay":
                    iconPath = "icon/stateodd/s_decay_icon.png";
                    titleVi = "Mục Nát";
                    descVi = "Suy giảm mạnh Phòng thủ Vật lý.";
                    accentCol = new Color(0.92f, 0.4f, 0.24f, 1f);
                    break;
                case "weaken":
                    iconPath = "icon/stateodd/s_weakness_icon.png";
                    titleVi = "Suy Yếu";
                    descVi = "Suy giảm mạnh Phòng thủ Phép thuật.";
                    accentCol = new Color(0.36f, 0.58f, 0.98f, 1f);
                    break;
                case "impotent":
                    iconPath = "icon/stateodd/s_powerless_icon.png";
                    titleVi = "Liệt Sức";
                    descVi = "Suy giảm sức tấn công Vật lý & Phép thuật.";
                    accentCol = new Color(0.66f, 0.42f, 0.96f, 1f);
                    break;
                case "division":
                    iconPath = "icon/stateodd/s_dissociation_icon.png";
                    titleVi = "Phân Rã";
                    descVi = "Phá giáp: giảm mạnh cả Thủ Vật lý & Thủ Phép.";
                    accentCol = new Color(0.86f, 0.32f, 0.92f, 1f);
                    break;
                case "combust":
                    iconPath = "icon/stateodd/s_combustion_icon.png";
                    titleVi = "Thiêu Hủy";
                    descVi = "Hạn chế hồi phục và thiêu hao năng lượng.";
                    accentCol = new Color(1f, 0.36f, 0.22f, 1f);
                    break;
                case "disease":
                    iconPath = "icon/stateodd/s_disease_icon.png";
                    titleVi = "Dịch Bệnh";
                    descVi = "Suy nhược cơ thể, dễ chịu thêm dị trạng.";
                    accentCol = new Color(0.54f, 0.78f, 0.26f, 1f);
                    break;
                case "zombie":
                    iconPath = "icon/stateodd/s_zombi_icon.png";
                    titleVi = "Xác Sống";
                    descVi = "Hiệu ứng hồi máu chuyển thành sát thương.";
                    accentCol = new Color(0.6f, 0.34f, 0.84f, 1f);
                    break;
                case "stone":
                    iconPath = "icon/stateodd/s_stonecurse_icon.png";
                    titleVi = "Hóa Đá";
                    descVi = "Bị hóa đá bất động hoàn toàn.";
                    accentCol = new Color(0.74f, 0.72f, 0.66f, 1f);
                    break;
                // Any key not listed falls back to the disease icon and a generic description. The
                // title is the caller's original key, untrimmed and with its case kept, or a
                // generic label when the key is null.
                default:
                    iconPath = "icon/stateodd/s_disease_icon.png";
                    titleVi = k ?? "Dị trạng";
                    descVi = "Trạng thái bất lợi đang có hiệu lực.";
                    accentCol = new Color(0.88f, 0.42f, 0.28f, 1f);
                    break;
            }
        }

        (Image fillImg, Text timerText) CreateAuthenticStateOddBadge(
            Transform parent,
            string statusKey,
            float remSec,
            float maxSec,
            float iconSz,
            bool isPlayerBadStatus,
            RensarenActiveBadStatus livePlayerStatus = null)
        {
            // Creates one badge under parent and returns its gauge Image and seconds Text so the
            // caller can update them later. For non-player badges the Text is null, because only
            // player badges get a seconds label.
            GetStateOddInfo(statusKey, out var iconPath, out var titleVi, out var descVi, out var accentCol);
            var wrap = new GameObject("StateOdd_" + statusKey);
            wrap.transform.SetParent(parent, false);
            var wrapRt = wrap.AddComponent<RectTransform>();
            // Player badges get a 4-unit timer bar and other badges a 3-unit bar. The wrapper
            // height is always iconSz + 5 (19 → 24), so it does not follow timerH.
            float timerH = isPlayerBadStatus ? 4f : 3f;
            float badgeH = iconSz + 5f;
            wrapRt.sizeDelta = new Vector2(iconSz, badgeH);
            var le = wrap.AddComponent<LayoutElement>();
            // Min and preferred sizes are pinned to the same values so a parent layout group
            // cannot stretch or squeeze the badge.
            le.minWidth = iconSz; le.preferredWidth = iconSz; le.minHeight = badgeH; le.preferredHeight = badgeH;

            var iconRt = CreateChildRect(wrapRt, "Icon", 0, 0, iconSz, iconSz);
            var icImg = iconRt.gameObject.AddComponent<Image>();
            icImg.sprite = UiSp(iconPath);
            // When the icon sprite fails to load, the image is tinted with the accent colour, so a
            // plain coloured square still tells the effects apart.
            icImg.color = icImg.sprite != null ? Color.white : accentCol;
            // The icon is the only raycast target on the badge, so hovering the icon is what
            // drives the tooltip added below.
            icImg.raycastTarget = true;
            AddGoldBorder(iconRt, isPlayerBadStatus
                ? new Color(0.95f, 0.22f, 0.24f, 0.96f)
                : new Color(0.14f, 0.14f, 0.16f, 0.92f));

            var timerBgRt = CreateChildRect(wrapRt, "TimerBg", 0, iconSz, iconSz, timerH);
            var timeBg = timerBgRt.gameObject.AddComponent<Image>();
            timeBg.sprite = UiSp("icon/stateodd/s_stateodd_time.png");
            timeBg.color = timeBg.sprite != null ? Color.white : new Color(0.06f, 0.06f, 0.08f, 0.94f);
            // The timer background and gauge ignore raycasts so they never block hover on the
            // icon.
            timeBg.raycastTarget = false;

            var gaugeRt = CreateChildRect(timerBgRt, "TimerFill", 0, 0, iconSz, timerH);
            var gauge = gaugeRt.gameObject.AddComponent<Image>();
            gauge.sprite = UiSp("icon/stateodd/s_stateodd_time_gauge.png");
            gauge.type = Image.Type.Filled;
            gauge.fillMethod = Image.FillMethod.Horizontal;
            gauge.fillOrigin = 0;
            // The fill is the remaining share of the full duration. For example, 3s left of 12s
            // gives 0.25. The divisor is floored at 0.1, so a maxSec of 0 or less divides by 0.1
            // and any remSec of 0.1s or more fills the whole gauge.
            gauge.fillAmount = Mathf.Clamp01(remSec / Mathf.Max(0.1f, maxSec));
            gauge.color = gauge.sprite != null ? Color.white : accentCol;
            gauge.raycastTarget = false;

            Text secText = null;
            // Player badges show a compact seconds label stretched over the icon with 1-unit
            // insets and anchored to the lower right.
            if (isPlayerBadStatus)
            {
                secText = MakeText(iconRt, "Sec", Vector2.zero, new Vector2(iconSz, 11), 8, TextAnchor.LowerRight,
                    new Color(1f, 0.96f, 0.65f, 1f), true);
                var sr = secText.GetComponent<RectTransform>();
                sr.anchorMin = Vector2.zero;
                sr.anchorMax = Vector2.one;
                sr.offsetMin = new Vector2(1, 1);
                sr.offsetMax = new Vector2(-1, -1);
                secText.text = FormatCompactSec(remSec);
            }
            else
            {
                // Non-player badges with less than 3s left get a faded icon instead. The alpha is
                // taken once from Time.time when the badge is built, so it moves between 0.55 and
                // 1.0 only when the strip is rebuilt.
                if (remSec < 3f)
                {
                    float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 7.5f));
                    icImg.color = new Color(1f, 1f, 1f, pulse);
                }
            }

            // The title is copied into a local so the tooltip lambda captures that string and not
            // the out variable.
            var tipTitle = titleVi;
            var hover = iconRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
            hover.Configure(this,
                () => tipTitle,
                () =>
                {
                    // Each time the tooltip text is asked for, it reads the live remaining time
                    // from livePlayerStatus when one was passed. Otherwise it shows the remSec
                    // captured at build time, which does not count down. Negative values are shown
                    // as 0.0s.
                    float displayRem = livePlayerStatus != null ? livePlayerStatus.remainingSec : remSec;
                    return $"{descVi}\n<color=#FF9988>Còn lại: {Mathf.Max(0f, displayRem):0.0}s</color>";
                });

            return (gauge, secText);
        }

        /// <summary>
        /// Rebuilds the target's debuff strip from scratch on each call. Passing null or a dead
        /// monster just empties it.
        /// </summary>
        void RefreshTargetDebuffs(RensarenMonsterAI m)
        {
            // Children are destroyed from last to first. Destroy is deferred by Unity until the
            // end of the frame, so new badges are added next to objects that still exist during
            // this frame.
            if (_targetDebuffStrip == null) return;
            for (int i = _targetDebuffStrip.childCount - 1; i >= 0; i--)
                Destroy(_targetDebuffStrip.GetChild(i).gameObject);
            if (m == null || m.IsDead) return;
            var list = new List<(string key, float rem, float maxS)>(8);
            // The monster's main status effect goes first, and only if more than 0.05s remains. It
            // therefore wins any duplicate with the timer dictionary and keeps the first place in
            // the strip.
            if (!string.IsNullOrEmpty(m.ActiveStatusEffect) && m.ActiveStatusRemainingSec > 0.05f)
            {
                float mx = m.GetDebuffFill01(m.ActiveStatusEffect);
                list.Add((m.ActiveStatusEffect, m.ActiveStatusRemainingSec, mx));
            }
            if (m.ActiveDebuffTimers != null)
            {
                // Timers at 0.05s or less are skipped as finished. Keys already in the list are
                // skipped with a case-insensitive compare, so "Burn" and "burn" make only one
                // badge.
                foreach (var kv in m.ActiveDebuffTimers)
                {
                    if (kv.Value <= 0.05f) continue;
                    if (list.Exists(x => string.Equals(x.key, kv.Key, System.StringComparison.OrdinalIgnoreCase))) continue;
                    float mx = m.GetDebuffFill01(kv.Key);
                    list.Add((kv.Key, kv.Value, mx));
                }
            }

            // Badges are 19 units square, and at most 8 are drawn. Any entries past the eighth are
            // dropped in list order.
            const int sz = 19;
            int shown = 0;
            foreach (var e in list)
            {
                if (shown >= 8) break;
                // The gauge's full duration is worked back from the fill fraction GetDebuffFill01
                // gives: for example, 6s left at fill 0.5 gives 12s, and the badge then shows 6/12
                // = 0.5. When the fraction is 0.01 or less, the remaining time itself is used as
                // the maximum, which draws a full gauge.
                float maxS = e.maxS > 0.01f ? e.rem / e.maxS : e.rem;
                // Target badges are built as non-player badges with no live status, so they get no
                // seconds label and their tooltip shows the time from build.
                CreateAuthenticStateOddBadge(_targetDebuffStrip, e.key, e.rem, maxS, sz, false);
                shown++;
            }
        }

        // ===================== TARGET =====================
        public void RefreshTargetWindow()
        {
            // Shows the target window for the current selection, or hides it when there is no
            // controller or nothing is selected. A selected monster wins when a monster and an NPC
            // are both set.
            var pc = World?.PlayerCtrl;
            if (pc == null || (pc.SelectedMonster == null && pc.SelectedNpc == null)) { _targetWin?.SetActive(false); return; }
            _targetWin.SetActive(true);
            // The window is marked for the localization pass on each call that shows it, because
            // its texts are rewritten below.
            RensarenLocalization.MarkUiDirty();
            var winRt = _targetWin.GetComponent<RectTransform>();
            // The player level used to colour the name and pick the gem falls back to 1 when
            // character data is missing.
            int pL = World?.Stats?.CharData != null ? World.Stats.CharData.level : 1;

            if (pc.SelectedMonster != null)
            {
                var m = pc.SelectedMonster;
                bool specialMob = true;
                // The window height and the debuff strip offset both follow from specialMob, so
                // the strip sits just under the larger frame.
                float hUnit = specialMob ? 81.899994f : 53.55f;
                float wix = 247.79999f;
                if (winRt != null) winRt.sizeDelta = new Vector2(wix, hUnit);
                if (_targetFrameRt != null) _targetFrameRt.sizeDelta = new Vector2(wix, hUnit);
                if (_targetFrameImg != null)
                {
                    // Each sprite lookup first tries the factory's named target-window sprite and,
                    // if that returns null, loads the file path through UiSp. The same fallback is
                    // used for the gem and HP bar below.
                    _targetFrameImg.sprite = RensarenUiFactory.GetTargetWindowSprite(specialMob ? "tw_special_2009" : "tw_common_2009")
                        ?? UiSp(specialMob ? "interface/targetwindow/tw_type2.png" : "interface/targetwindow/tw_type1.png");
                }
                if (_targetDebuffRt != null)
                    _targetDebuffRt.anchoredPosition = new Vector2(8.4f, specialMob ? -84f : -55.649998f);

                _targetNameText.text = m.Def.name;
                // The name colour and gem key both come from comparing the monster's level with
                // the player's level pL.
                _targetNameText.color = RensarenUiFactory.GetMonsterLevelColor(m.Def.level, pL);
                if (_targetGemImg != null)
                {
                    string gemKey = RensarenUiFactory.GetMonsterGemKey(m.Def.level, pL);
                    _targetGemImg.sprite = RensarenUiFactory.GetTargetWindowSprite(gemKey)
                        ?? UiSp("interface/targetwindow/" + gemKey + ".png");
                }

                if (_targetHpFill != null)
                {
                    float hpW = specialMob ? 208f : 194f;
                    // The HP bar width is scaled by TargetWinScale, while its 4.2 height is not
                    // scaled.
                    _targetHpFill.rectTransform.sizeDelta = new Vector2(hpW * TargetWinScale, 4.2f);
                    _targetHpFill.gameObject.SetActive(true);
                    _targetHpFill.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_hp_208") ?? UiSp("interface/targetwindow/tw_hp.png");
                    // The fill is current HP over effective max HP, floored at 1 to avoid dividing
                    // by zero. For example, 450 / 1200 gives 0.375.
                    _targetHpFill.fillAmount = Mathf.Clamp01((float)m.CurrentHp / Mathf.Max(1, m.EffectiveMaxHp));
                }

                if (_targetSpecialRowGo != null)
                {
                    _targetSpecialRowGo.SetActive(specialMob);
                    if (specialMob)
                    {
                        if (_targetLevelText != null)
                            _targetLevelText.text = $"Lv {m.Def.level}";
                        if (_targetGradeIconImg != null)
                        {
                            // A positive JobNpcRole shows a job icon in place of the grade icon.
                            // Roles 1 and 2 try two thief sprites, 3 and 5 try two hunter sprites,
                            // and any other positive role uses the merchant sprite.
                            if (m.JobNpcRole > 0)
                            {
                                var jobSp = m.JobNpcRole == 1 || m.JobNpcRole == 2
                                    ? (UiSp("interface/ifcommon/com_job_thief.png") ?? UiSp("interface/ifcommon/com_thief_icon.png"))
                                    : m.JobNpcRole == 3 || m.JobNpcRole == 5
                                        ? (UiSp("interface/ifcommon/com_job_hunter.png") ?? UiSp("interface/ifcommon/com_hunter_icon.png"))
                                        : UiSp("interface/ifcommon/com_job_merchant.png");
                                // If the job sprite fails to load, the grade icon stands in, as
                                // champion when IsChampion is set and normal otherwise.
                                _targetGradeIconImg.sprite = jobSp ?? RensarenUiFactory.GetMobGradeIcon(
                                    m.IsChampion ? "mob_icon_champion" : "mob_icon_normal");
                            }
                            else
                            {
                                // The grade checks run in priority order, so a monster with
                                // several flags shows the first match: unique boss, then giant,
                                // champion, elite, sub-boss, and finally normal.
                                string gradeKey = m.IsUniqueBoss ? "mob_icon_unique"
                                    : (m.IsGiant || m.IsPartyGiant) ? "mob_icon_giant"
                                    : (m.IsChampion || m.IsPartyChampion) ? "mob_icon_champion"
                                    : m.IsElite ? "mob_icon_elite"
                                    : m.IsSubBoss ? "mob_icon_titan"
                                    : "mob_icon_normal";
                                _targetGradeIconImg.sprite = RensarenUiFactory.GetMobGradeIcon(gradeKey);
                            }
                        }
                        if (_targetSubText != null)
                        {
                            _targetSubText.color = Color.white;
                            _targetSubText.text = m.TargetGradeLabelVi;
                            var subParentRt = _targetSubText.transform.parent as RectTransform;
                            var subParentLe = subParentRt != null ? subParentRt.GetComponent<LayoutElement>() : null;
                            if (subParentRt != null && subParentLe != null)
                            {
                                float minW = 42f;
                                float maxW = 157.5f;
                                const float subScale = 0.5f;
                                const float rowH = 16.8f;
                                // The label box is half the text's preferred width plus 4, clamped
                                // to 42–157.5. A preferred width of 120 gives 64, and 400 gives
                                // 204, which is clamped to 157.5.
                                float pw = Mathf.Clamp(_targetSubText.preferredWidth * subScale + 4f, minW, maxW);
                                subParentRt.sizeDelta = new Vector2(pw, rowH);
                                subParentLe.preferredWidth = pw;
                            }
                            if (_targetGradeCenterRowRt != null)
                                LayoutRebuilder.ForceRebuildLayoutImmediate(_targetGradeCenterRowRt);
                        }
                    }
                }

                RefreshTargetDebuffs(m);
            }
            else if (pc.SelectedNpc != null)
            {
                // NPCs get the common-size frame, no special row, a white name, a full HP bar and
                // the NPC gem. Their HP bar uses a fixed 203.7 width that is not scaled by
                // TargetWinScale.
                var npc = pc.SelectedNpc;
                if (winRt != null) winRt.sizeDelta = new Vector2(247.79999f, 53.55f);
                if (_targetFrameRt != null) _targetFrameRt.sizeDelta = new Vector2(247.79999f, 53.55f);
                if (_targetFrameImg != null)
                    _targetFrameImg.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_common_2009") ?? UiSp("interface/targetwindow/tw_type1.png");
                if (_targetDebuffRt != null) _targetDebuffRt.anchoredPosition = new Vector2(8.4f, -55.649998f);
                if (_targetSpecialRowGo != null) _targetSpecialRowGo.SetActive(false);
                _targetNameText.text = npc.NpcDef.name;
                _targetNameText.color = Color.white;
                if (_targetHpFill != null)
                {
                    _targetHpFill.rectTransform.sizeDelta = new Vector2(203.7f, 4.2f);
                    _targetHpFill.gameObject.SetActive(true);
                    _targetHpFill.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_hp_208") ?? UiSp("interface/targetwindow/tw_hp.png");
                    _targetHpFill.fillAmount = 1f;
                }
                if (_targetGemImg != null)
                    _targetGemImg.sprite = RensarenUiFactory.GetTargetWindowSprite("tw_gem_npc") ?? UiSp("interface/targetwindow/tw_gem_npc.png");
                // Passing null makes RefreshTargetDebuffs clear any badges left from a monster
                // target and then return.
                RefreshTargetDebuffs(null);
            }
        }

        // ===================== QUICK BAR =====================
        public void SetQuickPage(int page) { _quickPage = ((page % 3) + 3) % 3; if (_pageCycleText != null) _pageCycleText.text = $"{_quickPage + 1}"; RefreshQuickBar(); }

        public void RefreshQuickBar()
        {
            // Redraws the main attack icon, every quick button for the current page, and the
            // weapon quick slots. Nothing is redrawn when there is no character data.
            var d = World?.Stats?.CharData; if (d == null) return;
            RefreshMainAttackWeaponIcon(d);
            foreach (var (_, frame, icon, longPress, lv, amount, cdOverlay, slot) in _quickBtns)
            {
                // Each button holds a per-page index, mapped to an absolute slot in the character
                // data. Page 2, button 3 gives 2 × QuickSlotsPerPage + 3.
                int realSlot = _quickPage * RensarenWorldManager.QuickSlotsPerPage + slot;
                SyncSlotVisual(d, realSlot, frame, icon, longPress, lv, amount, cdOverlay);
            }

            // The world manager is asked to prepare the character's weapon quick slots before they
            // are read. The index is still checked against the array length, and an out-of-range
            // or missing entry counts as an empty slot (id 0).
            World?.EnsureWeaponQuickSlots(d);
            for (int wi = 0; wi < _weaponQuickSlots.Count; wi++)
            {
                var (_, frameImg, iconImg, overlay, amountText, _) = _weaponQuickSlots[wi];
                int itemId = d.weaponQuickSlots != null && wi < d.weaponQuickSlots.Length ? d.weaponQuickSlots[wi] : 0;
                var def = itemId > 0 ? RensarenWorldDatabase.Instance.GetItem(itemId) : null;
                if (def == null)
                {
                    // An empty slot or an unknown item hides the icon and frame, clears the count,
                    // and shows a pale overlay in place of them.
                    if (iconImg != null) { iconImg.sprite = null; iconImg.color = Color.clear; }
                    if (frameImg != null) frameImg.color = Color.clear;
                    if (overlay != null) { overlay.enabled = true; overlay.color = new Color(1f, 0.94f, 0.72f, 0.76f); }
                    if (amountText != null) amountText.text = "";
                    continue;
                }

                // An item counts as equipped only when its slot type matches: a weapon must be the
                // equipped weapon, and a shield the equipped shield.
                bool equipped = (def.slot == "weapon" && d.weaponId == itemId) || (def.slot == "shield" && d.shieldId == itemId);
                // The count adds one for the equipped copy to the inventory total. An item that is
                // equipped but not held elsewhere therefore counts as 1 and is not greyed out.
                int inv = CountInventoryItemTotal(d, itemId) + (equipped ? 1 : 0);
                if (iconImg != null)
                {
                    iconImg.sprite = UiSp(def.icon + ".ddj");
                    // When the sprite loads, the icon is white if at least one copy is owned and a
                    // faded grey otherwise. When no sprite is found, the icon is fully
                    // transparent.
                    iconImg.color = iconImg.sprite != null ? (inv > 0 ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.65f)) : Color.clear;
                }
                if (frameImg != null)
                {
                    frameImg.color = equipped ? new Color(1f, 0.88f, 0.32f, 0.95f) : Color.clear;
                }
                if (overlay != null) overlay.enabled = false;
                // A number is shown only for stackable items or when more than one copy is owned,
                // so a single non-stackable weapon shows no count.
                if (amountText != null) amountText.text = (def.maxStack > 1 || inv > 1) ? inv.ToString() : "";
            }
        }
    }
}
