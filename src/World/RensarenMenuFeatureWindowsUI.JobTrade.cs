/*
 * Builds the job and trade window as part of the feature-windows UI. RefreshJobTrade clears
 * _jobContent and recreates every widget from the character's saved data each time it runs. It
 * reads the world manager's current city, the character and RensarenJobTradeSystem's queries, then
 * draws a tab row, a career strip, one of three tab bodies chosen by _jobTab, and a footer. Most
 * button handlers call RensarenJobTradeSystem or the stats object, request a manual save, store a
 * message in _jobLastMsg and call RefreshJobTrade again, so the window is rebuilt after each
 * action. _jobTab, _jobTradeSelectedCityId and _jobLastMsg keep state between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole job window from scratch. Handlers created here capture locals such as
        /// ch, wm, cargoUnits and equippedSuit as they were at build time. The rebuild each handler
        /// triggers keeps those captured values from going stale.
        /// </summary>
        private void RefreshJobTrade()
        {
            RensarenWorldManager wm = _hud.World;
            RensarenSavedCharacter ch = wm?.Stats?.CharData;
            // Nothing is drawn without a saved character or a content root. Any widgets from a
            // previous build stay in place in that case, because the Clear below is skipped.
            if (ch == null || _jobContent == null) return;

            // Clearing first matters because every build adds fresh children with fixed names and
            // positions. Without it, each refresh would stack a new copy of the window over the
            // old one.
            Clear(_jobContent);

            var city = wm.CurrentCity;
            // With no current city, the window acts as if the player were in city 1 under the
            // fallback name. The safe-zone flag below stays false in that case.
            int cityId = city?.id ?? 1;
            string cityName = city?.name ?? "Trường An";
            // The selected city is seeded only while it is zero or negative. After that, a city
            // picked in the specialty tab survives rebuilds, even when the player moves to another
            // city.
            if (_jobTradeSelectedCityId <= 0) _jobTradeSelectedCityId = cityId;
            // Requires both a current city and a player controller. The player's world position
            // must also lie inside that city's safe zone. The flag gates the specialty shop
            // button, and the strip shows it as safe or outside.
            bool atSafeCity = city != null && wm.PlayerCtrl != null
                && RensarenWorldDatabase.IsInsideSafeZone(city, wm.PlayerCtrl.transform.position);

            int equippedSuit = RensarenJobTradeSystem.GetEquippedJobSuitType(ch);
            // The boolean argument splits the cargo count. With false it feeds the trade value and
            // star rating; with true it counts the loot that the thief card shows and fences. The
            // strip shows their sum against the transport capacity.
            int cargoUnits = RensarenJobTradeSystem.GetTotalCargoUnits(ch, false);
            int specUnits = RensarenJobTradeSystem.GetTotalCargoUnits(ch, true);
            int totalHaulUnits = cargoUnits + specUnits;
            int capacity = RensarenJobTradeSystem.GetTransportCargoCapacity(ch);
            // The star rating is derived from normal cargo units only, not from the combined haul.
            int stars = RensarenJobTradeSystem.GetTradeStarRating(cargoUnits);

            // Both checks return their remaining time through out parameters. The strip text
            // further down shows the leave cooldown in preference to the penalty when both are
            // active.
            bool leaveCooldown = RensarenJobTradeSystem.IsInJobLeaveCooldown(ch, out TimeSpan leaveRemain);
            bool jobPenalty = RensarenJobTradeSystem.IsInJobPenalty(ch, out TimeSpan penRemain);

            // Each sprite may come back null. Every use below has a coloured fallback, so a
            // missing asset changes the look but not the layout.
            Sprite bgMid = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            Sprite bgAlias = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");
            Sprite winFrame = UiSp("interface/character/chr_job_window.png");
            Sprite winExpFrame = UiSp("interface/character/chr_stat_window02.png");
            Sprite bgMerchant = UiSp("interface/character/chr_merchant_bar.png");
            Sprite bgHunter = UiSp("interface/character/chr_hunter_bar.png");
            Sprite bgThief = UiSp("interface/character/chr_thief_bar.png");
            Sprite bar02Mid = UiSp("interface/ifcommon/com_bar02_mid.png");
            Sprite bar01Mid = UiSp("interface/ifcommon/com_bar01_mid.png");
            Sprite mallBox = UiSp("interface/mall/mall_blackbox01.png");

            // --- Top Tab Row ---
            string[] tabs = { "Hồ sơ Nghề (Tri-Job)", "Buôn Đặc Sản (1★–5★)", "Bảo Tiêu & Đạo Tặc" };
            // The tab widths and the 3-pixel gaps place the tabs at x = 6, 165 and 324. The last
            // tab ends at 470, just before the rank button at 476.
            float[] tabW = { 156f, 156f, 146f };
            float tx = 6f;
            for (int i = 0; i < tabs.Length; i++)
            {
                // The copy is needed because a C# for-loop variable is shared across iterations. A
                // lambda that captured i directly would see 3 after the loop and select a
                // non-existent tab.
                int capTi = i;
                // A tab is drawn active when its index equals _jobTab. Clicking it stores the
                // index and rebuilds, which switches the body branch below.
                MakeTabBtn(_jobContent, $"JobTab_{i}", new Vector2(tx, -2f), new Vector2(tabW[i], 24f), tabs[i], _jobTab == i,
                    () => { _jobTab = capTi; RefreshJobTrade(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png");
                tx += tabW[i] + 3f;
            }

            Button rankBtn = MakePk2Btn(_jobContent, "BtnOpenJobRank", new Vector2(476f, -2f), new Vector2(106f, 24f),
                "   BXH Nghề", () => OpenFeature("rank", "rank"), new Color(1f, .90f, .54f, 1f), 9, "interface/ifcommon/com_button.png");
            // The trophy icon is optional. It is added only when both the button and the sprite
            // exist, and it sits 12 pixels from the button's left edge, which the leading spaces
            // in the label leave room for.
            if (rankBtn != null)
            {
                Sprite tIc = UiSp("icon/item/etc/e070919_trophy.png");
                if (tIc != null)
                {
                    RectTransform iar = _hud.MakeBox(rankBtn.transform, "TrIc", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(12f, 0f), new Vector2(16f, 16f), Color.white, 1f, false);
                    iar.pivot = new Vector2(0.5f, 0.5f);
                    Image imar = iar.GetComponent<Image>();
                    imar.sprite = tIc;
                    imar.preserveAspect = true;
                    // Turning off raycasts keeps the icon from swallowing clicks meant for the
                    // button underneath.
                    imar.raycastTarget = false;
                }
            }

            // --- Compact Career Dashboard ---
            RectTransform stripCard = _hud.MakeBox(_jobContent, "JobStrip", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -28f), new Vector2(0, 64f), Color.white, 1f, true);
            // The offsets override the size passed to MakeBox. They stretch the strip between the
            // content's left and right edges with 6-pixel insets, from 28 to 92 pixels below the
            // top.
            stripCard.offsetMin = new Vector2(6f, -92f); stripCard.offsetMax = new Vector2(-6f, -28f);
            Image stripImg = stripCard.GetComponent<Image>();
            if (winFrame != null) { stripImg.sprite = winFrame; stripImg.color = Color.white; }
            else { stripImg.color = new Color(.08f, .085f, .1f, .96f); _hud.AddGoldBorder(stripCard, new Color(.58f, .5f, .28f, .85f)); }

            // jobType 1, 3 and 2 map to the merchant, hunter and thief icons. Any other value,
            // including 0 for no job, shows the generic job slot icon.
            string headJob = ch.jobType == 1 ? "interface/ifcommon/com_job_merchant.png" : ch.jobType == 3 ? "interface/ifcommon/com_job_hunter.png" : ch.jobType == 2 ? "interface/ifcommon/com_job_thief.png" : "interface/equipment/equip_slot_job_button.png";
            Image headIc = _hud.MakeBox(stripCard, "ActiveJobIc", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14f, -8f), new Vector2(24f, 24f), Color.white, 1f, false).GetComponent<Image>();
            headIc.sprite = UiSp(headJob); headIc.preserveAspect = true; headIc.raycastTarget = false;

            int jt = ch.jobType;
            // Levels are clamped to at least 1, so a fresh save with level 0 still looks up a
            // valid requirement. Without a job, the level is 1 and the EXP is 0.
            int jobLvl = jt == 1 ? Mathf.Max(1, ch.traderLevel) : jt == 3 ? Mathf.Max(1, ch.hunterLevel) : jt == 2 ? Mathf.Max(1, ch.thiefLevel) : 1;
            long curJobExp = jt == 1 ? ch.traderExp : jt == 3 ? ch.hunterExp : jt == 2 ? ch.thiefExp : 0L;
            long reqJob = RensarenJobTradeSystem.GetJobExpRequired(jobLvl);
            // Level 7 or higher always shows a full bar. Below that, EXP is divided by the
            // requirement, with the divisor clamped to at least 1. Example: 500 EXP against a
            // requirement of 2,000 gives 0.25. A zero requirement divides by 1, and Clamp01 caps
            // the result at 1.
            float jobPct = jobLvl >= 7 ? 1f : Mathf.Clamp01((float)((double)curJobExp / Math.Max(1L, reqJob)));

            string jobCol = ch.jobType == 1 ? "#8eff7a" : ch.jobType == 3 ? "#66d2ff" : ch.jobType == 2 ? "#d888ff" : "#d0d4dc";
            string suitStat = equippedSuit > 0 ? "<color=#7cff98>Đang mặc Áo Nghề</color>" : "<color=#ffb878>Chưa mặc Áo Nghề</color>";
            // The cooldown and penalty segments are mutually exclusive. The cooldown wins when
            // both are active, and the text is empty when neither is.
            string penTxt = leaveCooldown ? $" • <color=#ff8870>Chờ đổi nghề: {RensarenJobTradeSystem.FormatDurationVi(leaveRemain)}</color>" : jobPenalty ? $" • <color=#ffd866>Giới hạn nghề: {RensarenJobTradeSystem.FormatDurationVi(penRemain)}</color>" : "";

            Text stLbl = _hud.MakeText(stripCard, "St", new Vector2(44f, -4f), new Vector2(400f, 34f), 10, TextAnchor.MiddleLeft, Color.white, true);
            stLbl.supportRichText = true;
            stLbl.text = $"<color={jobCol}><b>{RensarenJobTradeSystem.GetJobNameVi(ch.jobType)}</b></color> (Cấp {jobLvl} • {RensarenJobTradeSystem.GetJobTitleVi(ch.jobType, jobLvl, 0)}) • {suitStat}\n" +
                         $"Vị trí: <b>{cityName}</b> ({(atSafeCity ? "<color=#7cff98>An toàn</color>" : "<color=#ff8870>Ngoài thành</color>")}) • Hàng: <b>{totalHaulUnits:N0}/{capacity:N0}</b> ({RensarenJobTradeSystem.FormatStars(stars)}){penTxt}";

            // The percentage is truncated, not rounded. At jobPct 0.256 the label reads 25%.
            _hud.MakeText(stripCard, "HdrExpLbl", new Vector2(14f, -42f), new Vector2(194f, 16f), 9, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1f), true).text =
                jobLvl >= 7 ? "EXP Nghề: Tối đa (100%)" : $"EXP Nghề: {(int)(jobPct * 100f)}% ({curJobExp:N0}/{reqJob:N0})";

            // The track is built by hand with anchors only, and no Image is added to it. Only its
            // child fill is visible, spanning roughly 37.6% to 94.6% of the strip's width.
            GameObject trHdrTrack = new GameObject("HdrExpSlot");
            trHdrTrack.transform.SetParent(stripCard, false);
            RectTransform htr = trHdrTrack.AddComponent<RectTransform>();
            htr.anchorMin = new Vector2(0.376f, 0.18f); htr.anchorMax = new Vector2(0.946f, 0.34f);
            htr.offsetMin = Vector2.zero; htr.offsetMax = Vector2.zero;
            GameObject htf = new GameObject("Fill");
            htf.transform.SetParent(htr, false);
            RectTransform htfRt = htf.AddComponent<RectTransform>();
            // The fill's right anchor equals the progress fraction, so its width scales with EXP.
            // At 0.25 it covers a quarter of the track.
            htfRt.anchorMin = Vector2.zero; htfRt.anchorMax = new Vector2(Mathf.Clamp01(jobPct), 1f); htfRt.offsetMin = Vector2.zero; htfRt.offsetMax = Vector2.zero;
            Image htfImg = htf.AddComponent<Image>();
            // The merchant and hunter bars are picked by jobType 1 and 3. Every other value,
            // including no job, uses the thief bar sprite or the purple fallback colour.
            Sprite trJobBar = ch.jobType == 1 ? bgMerchant : ch.jobType == 3 ? bgHunter : bgThief;
            if (trJobBar != null) { htfImg.sprite = trJobBar; htfImg.color = Color.white; }
            else htfImg.color = ch.jobType == 1 ? new Color(.35f, .85f, .35f, 1f) : ch.jobType == 3 ? new Color(.28f, .72f, 1f, 1f) : new Color(.76f, .36f, .96f, 1f);
            htfImg.raycastTarget = false;

            // The label is fixed at build time from equippedSuit. The handler re-reads the suit
            // before toggling, so it knows which item was worn.
            MakePk2Btn(stripCard, "BtnToggleSuit", new Vector2(450f, -8f), new Vector2(118f, 24f),
                equippedSuit > 0 ? "Tháo Áo Nghề" : "Mặc Áo Nghề", () => {
                    int cur = RensarenJobTradeSystem.GetEquippedJobSuitType(ch);
                    string m = RensarenJobTradeSystem.ToggleJobSuit(ch);
                    // The branch uses equippedSuit from build time. If no suit was worn and the
                    // job is active, the visual is equipped. Otherwise the visual is removed only
                    // when equipment slot 5 still holds the suit that was worn before the toggle.
                    if (equippedSuit == 0 && RensarenJobTradeSystem.HasActiveJob(ch.jobType)) wm.Stats?.EquipJobSuitVisual(ch.jobType);
                    else if (cur > 0 && ch.equippedItems.ContainsKey(5) && cur == ch.equippedItems[5]) wm.Stats?.UnequipJobSuitVisual();
                    // This save, message and rebuild sequence recurs in the handlers below. The
                    // message set here is shown by the footer of the new build.
                    wm.RequestManualSave(); _jobLastMsg = m; RefreshJobTrade();
                }, equippedSuit > 0 ? new Color(1f, .80f, .72f, 1f) : new Color(.75f, 1f, .82f, 1f));

            // --- Content Body ---
            RectTransform bodyCard = _hud.MakeBox(_jobContent, "JobBody", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -96f), new Vector2(0, 336f), Color.white, 1f, true);
            // The body spans from 96 to 432 pixels below the top, 336 pixels tall. All three tab
            // layouts use coordinates inside this card.
            bodyCard.offsetMin = new Vector2(6f, -432f); bodyCard.offsetMax = new Vector2(-6f, -96f);
            Image bodyImg = bodyCard.GetComponent<Image>();
            if (bgMid != null) { bodyImg.sprite = bgMid; bodyImg.type = Image.Type.Tiled; bodyImg.color = Color.white; }
            else bodyImg.color = new Color(.07f, .075f, .088f, .96f);
            AddInnerFrame(bodyCard, "interface/inventory/int_window_");

            // Tab 0 shows the alias editor, the leave button and a three-row table comparing all
            // jobs.
            if (_jobTab == 0)
            {
                RectTransform aliasCard = _hud.MakeBox(bodyCard, "AliasBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -10f), new Vector2(0, 52f), Color.white, 1f, true);
                aliasCard.offsetMin = new Vector2(10f, -62f); aliasCard.offsetMax = new Vector2(-10f, -10f);
                Image aliasImg = aliasCard.GetComponent<Image>();
                if (bgAlias != null) { aliasImg.sprite = bgAlias; aliasImg.type = Image.Type.Tiled; aliasImg.color = Color.white; }
                else aliasImg.color = new Color(.055f, .06f, .072f, .96f);
                AddInnerFrame(aliasCard, "interface/frame/frameg_wnd_");

                _hud.MakeText(aliasCard, "ALbl", new Vector2(12f, -6f), new Vector2(114f, 22f), 10, TextAnchor.MiddleLeft, new Color(.95f, .9f, .66f, 1f), true).text = "Biệt danh Nghề:";
                // When no alias is saved, the input is pre-filled with the character name plus
                // "_RENSAREN", and the button reads "create" instead of "change".
                _jobAliasInput = MakeInput(aliasCard, "AliasInp", new Vector2(126f, -6f), new Vector2(174f, 22f), "Nhập biệt danh...", string.IsNullOrWhiteSpace(ch.jobAlias) ? ch.characterName + "_RENSAREN" : ch.jobAlias, "interface/pet/pt_messagebox.png");
                // The 20-character limit applies to typing in the field. The save handler trims
                // the text but does not re-check its length.
                _jobAliasInput.characterLimit = 20;
                // hasAlias only changes the button caption. The save path is the same either way.
                bool hasAlias = !string.IsNullOrWhiteSpace(ch.jobAlias);
                MakePk2Btn(aliasCard, "BtnSaveAlias", new Vector2(306f, -5f), new Vector2(112f, 24f), hasAlias ? "Đổi Biệt danh" : "Tạo Biệt danh", () => {
                    // Whitespace is trimmed before saving. If the input is missing or the text
                    // ends up empty, the name plus "_RENSAREN" fallback is stored instead, so the saved
                    // alias is never empty.
                    ch.jobAlias = _jobAliasInput?.text?.Trim() ?? ch.characterName + "_RENSAREN"; if (string.IsNullOrEmpty(ch.jobAlias)) ch.jobAlias = ch.characterName + "_RENSAREN";
                    wm.RequestManualSave(); _jobLastMsg = $"Lưu Biệt danh Nghề nghiệp: '{ch.jobAlias}' thành công!"; RefreshJobTrade();
                }, new Color(.86f, .94f, 1f, 1f));

                // The leave button appears only for a character with a job. jobType 0 gets no
                // button.
                if (ch.jobType != 0)
                {
                    string lveTxt = "Rời Hiệp hội (Đổi ngay)";
                    MakePk2Btn(aliasCard, "BtnLeaveJob", new Vector2(424f, -5f), new Vector2(126f, 24f), lveTxt, () => {
                        string msg = RensarenJobTradeSystem.LeaveJobGuild(ch);
                        // The suit visual is removed only when the returned message contains
                        // neither of the two substrings checked here. The decision rests entirely
                        // on the wording of LeaveJobGuild's result.
                        if (!msg.Contains("còn") && !msg.Contains("sẵn sàng")) wm.Stats?.UnequipJobSuitVisual();
                        wm.RequestManualSave(); _jobLastMsg = msg; RefreshJobTrade();
                    }, new Color(1f, .72f, .68f, 1f));
                }

                Text ruleNote = _hud.MakeText(aliasCard, "RuleNote", new Vector2(12f, -31f), new Vector2(536f, 16f), 8, TextAnchor.MiddleLeft, new Color(.76f, .84f, .92f, 1f), false);
                ruleNote.supportRichText = true;
                // The displayed fee is computed from the character's overall level, the same call
                // the join handler later uses to deduct gold.
                ruleNote.text = $"<color=#7cff98>Chế độ thử nghiệm: Cho phép rời & đổi nghề ngay lập tức (không cần chờ 7 ngày)</color> • Gia nhập từ Cấp 20 (Phí {RensarenJobTradeSystem.GetJobJoinFeeGold(ch.level):N0} Vàng).";

                RectTransform jCard = _hud.MakeBox(bodyCard, "TriJobTable", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -68f), new Vector2(0, 258f), new Color(.045f, .05f, .06f, .96f), 1f, true);
                // The table fills the body from 68 to 326 pixels down, leaving the bottom strip of
                // the body empty on this tab.
                jCard.offsetMin = new Vector2(10f, -326f); jCard.offsetMax = new Vector2(-10f, -68f);
                AddInnerFrame(jCard, "interface/ifcommon/com_blacksquare_");

                RectTransform tHdr = _hud.MakeBox(jCard, "TableHdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -6f), new Vector2(0, 22f), Color.white, 1f, true);
                tHdr.offsetMin = new Vector2(6f, -28f); tHdr.offsetMax = new Vector2(-6f, -6f);
                Image tHdrImg = tHdr.GetComponent<Image>();
                if (bar02Mid != null) { tHdrImg.sprite = bar02Mid; tHdrImg.type = Image.Type.Sliced; }
                else tHdrImg.color = new Color(.14f, .16f, .20f, .96f);
                _hud.MakeText(tHdr, "H1", new Vector2(10f, -2f), new Vector2(166f, 18f), 9, TextAnchor.MiddleLeft, new Color(1f, .93f, .64f, 1f), true).text = "Nghề nghiệp & Cấp bậc";
                _hud.MakeText(tHdr, "H2", new Vector2(180f, -2f), new Vector2(240f, 18f), 9, TextAnchor.MiddleCenter, new Color(1f, .93f, .64f, 1f), true).text = "Kinh nghiệm & Thành tích";
                _hud.MakeText(tHdr, "H3", new Vector2(428f, -2f), new Vector2(110f, 18f), 9, TextAnchor.MiddleCenter, new Color(1f, .93f, .64f, 1f), true).text = "Hiệp hội";

                // Tuple fields by position: job id, display name, icon path, bar sprite, stats
                // line, level clamped to at least 1, current EXP and accent colour. Rows are
                // ordered merchant (1), hunter (3), thief (2), so row order does not follow job
                // id.
                var jobs = new[]{
                    (1, "Thương Nhân", "interface/ifcommon/com_job_merchant.png", bgMerchant, $"Chuyến buôn: {ch.jobTradeRunsCompleted:N0} • Đóng góp tuần: {ch.jobWeeklyDonationGold:N0} Vàng", Mathf.Max(1, ch.traderLevel), ch.traderExp, new Color(.62f, .96f, .44f, 1f)),
                    (3, "Bảo Tiêu", "interface/ifcommon/com_job_hunter.png", bgHunter, $"Diệt Đạo tặc: {ch.jobThievesKilled:N0} • Điểm Danh dự: {ch.honorPoints:N0}", Mathf.Max(1, ch.hunterLevel), ch.hunterExp, new Color(.42f, .84f, 1f, 1f)),
                    (2, "Đạo Tặc", "interface/ifcommon/com_job_thief.png", bgThief, $"Cướp đoàn: {ch.jobCaravansRobbed:N0} • Điểm Truy nã: {ch.jobWantedPoints:N0}", Mathf.Max(1, ch.thiefLevel), ch.thiefExp, new Color(.86f, .52f, 1f, 1f))
                };
                for (int ji = 0; ji < jobs.Length; ji++)
                {
                    var j = jobs[ji];
                    // Rows start 34 pixels down and step by 72 for a 66-pixel row with a 6-pixel
                    // gap. Rows sit at -34, -106 and -178, and the last ends at -244 inside the
                    // 258-pixel table.
                    float ry = -34f - (ji * 72f);
                    RectTransform row = _hud.MakeBox(jCard, $"JobRow_{ji}", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, ry), new Vector2(0, 66f), Color.white, 1f, true);
                    row.offsetMin = new Vector2(8f, ry - 66f); row.offsetMax = new Vector2(-8f, ry);
                    Image rowImg = row.GetComponent<Image>();
                    // The row matching the character's current job gets a brighter tint and a
                    // border in that job's accent colour. The other rows get a muted gold border.
                    bool isCur = ch.jobType == j.Item1;
                    if (bar01Mid != null) { rowImg.sprite = bar01Mid; rowImg.type = Image.Type.Sliced; rowImg.color = isCur ? new Color(1.08f, 1.06f, .96f, 1f) : new Color(.84f, .86f, .9f, .92f); }
                    else rowImg.color = isCur ? new Color(.11f, .13f, .16f, .96f) : new Color(.065f, .072f, .086f, .94f);
                    _hud.AddGoldBorder(row, isCur ? j.Item8 : new Color(.42f, .38f, .26f, .72f));

                    RectTransform icBox = _hud.MakeBox(row, "IcBox", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(10f, 0), new Vector2(36f, 36f), new Color(.04f, .045f, .055f, .96f), .5f, false);
                    _hud.AddGoldBorder(icBox, isCur ? j.Item8 : new Color(.56f, .48f, .28f, .85f));
                    RectTransform icRt = _hud.MakeBox(icBox, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false);
                    icRt.offsetMin = new Vector2(4f, 4f); icRt.offsetMax = new Vector2(-4f, -4f);
                    Image icImg = icRt.GetComponent<Image>(); icImg.sprite = UiSp(j.Item3); icImg.preserveAspect = true;

                    // This matches the strip's formula but uses each row's own level and EXP.
                    // Every job shows its progress, not just the active one.
                    long rexp = RensarenJobTradeSystem.GetJobExpRequired(j.Item6); float pct = j.Item6 >= 7 ? 1f : Mathf.Clamp01((float)((double)j.Item7 / Math.Max(1L, rexp)));
                    string nmt = RensarenJobTradeSystem.GetJobTitleVi(j.Item1, j.Item6, 0);
                    Text lHead = _hud.MakeText(row, "Head", new Vector2(54f, -6f), new Vector2(138f, 20f), 11, TextAnchor.MiddleLeft, j.Item8, true);
                    lHead.fontStyle = FontStyle.Bold; lHead.text = $"{j.Item2} (C.{j.Item6})";
                    _hud.MakeText(row, "Title", new Vector2(54f, -26f), new Vector2(142f, 16f), 9, TextAnchor.MiddleLeft, new Color(.94f, .9f, .76f, 1f), false).text = nmt;
                    _hud.MakeText(row, "StLine", new Vector2(54f, -44f), new Vector2(366f, 16f), 8, TextAnchor.MiddleLeft, new Color(.8f, .86f, .92f, 1f), false).text = j.Item5;

                    RectTransform expTr = _hud.MakeBox(row, "ExpTrack", new Vector2(0, 1), new Vector2(0, 1), new Vector2(198f, -12f), new Vector2(218f, 14f), Color.white, 1f, false);
                    Image expTrImg = expTr.GetComponent<Image>();
                    if (winExpFrame != null) { expTrImg.sprite = winExpFrame; expTrImg.type = Image.Type.Sliced; }
                    else { expTrImg.color = new Color(.03f, .035f, .045f, .96f); _hud.AddGoldBorder(expTr, new Color(.42f, .38f, .26f, .82f)); }
                    RectTransform expFl = _hud.MakeBox(expTr, "Fill", Vector2.zero, new Vector2(Mathf.Clamp01(pct), 1f), Vector2.zero, Vector2.zero, Color.white, 1f, false);
                    expFl.offsetMin = new Vector2(3f, 3f); expFl.offsetMax = new Vector2(-3f, -3f);
                    Image expFlImg = expFl.GetComponent<Image>();
                    if (j.Item4 != null) { expFlImg.sprite = j.Item4; expFlImg.color = Color.white; }
                    else expFlImg.color = j.Rest.Item1;
                    _hud.MakeText(row, "Exp", new Vector2(198f, -28f), new Vector2(218f, 14f), 8, TextAnchor.MiddleCenter, new Color(.86f, .94f, 1f, 1f), true).text =
                        j.Item6 >= 7 ? "Tối đa (Cấp 7 • 100%)" : $"{j.Item7:N0} / {rexp:N0} ({(int)(pct * 100f)}%)";

                    // Copying the job id gives each row's lambda its own value rather than the
                    // loop's tuple variable.
                    int capJob = j.Item1;
                    MakePk2Btn(row, "BtnJoin", new Vector2(428f, -19f), new Vector2(104f, 26f), isCur ? "Đang gia nhập" : "Gia nhập", () => {
                        string m = RensarenJobTradeSystem.JoinJobGuild(ch, capJob);
                        // The suit visual is equipped only if the join actually changed jobType to
                        // this row's job. A refused join leaves the visual alone.
                        if (ch.jobType == capJob) wm.Stats?.EquipJobSuitVisual(capJob);
                        // The fee is taken from the stats money only when the join message
                        // contains that substring. The amount is recomputed from the current
                        // level, so it matches the figure shown in the rule note.
                        if (m.Contains("trừ")) wm.Stats?.AddMoney(-RensarenJobTradeSystem.GetJobJoinFeeGold(ch.level));
                        wm.RequestManualSave(); _jobLastMsg = m; RefreshJobTrade();
                    }, isCur ? new Color(.75f, 1f, .82f, 1f) : new Color(1f, .92f, .62f, 1f));
                }
            }
            else if (_jobTab == 1)
            {
                // The table shows the city picked in the list. It falls back to the current city
                // when nothing has been picked.
                int viewCityId = _jobTradeSelectedCityId > 0 ? _jobTradeSelectedCityId : cityId;
                // Stars and trader level are clamped to at least 1 before feeding the profit
                // multiplier, so an empty hold is priced as 1 star.
                int starTier = Mathf.Max(1, stars);
                int traderLvlAct = Mathf.Max(1, ch.traderLevel);
                Sprite shapeSp = UiSp("interface/guild/gil_shape.png");

                // The left list offers exactly these five city ids, in this order, no matter which
                // city the player is in.
                var routes = new (int cid, string s, bool held)[] {
                    (1, "Đặc sản Trường An", false), (2, "Đặc sản Đôn Hoàng", false),
                    (5, "Đặc sản Hòa Điền", false), (25, "Đặc sản Samarkand", false),
                    (20, "Đặc sản Constantinople", false)
                };
                RectTransform left = _hud.MakeBox(bodyCard, "GDR_TRADEINFO_BLACKSQUARE_STORENAME", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -10), new Vector2(184, 272), new Color(.045f, .05f, .06f, .96f), 1f, false);
                AddInnerFrame(left, "interface/ifcommon/com_blacksquare_");
                RectTransform lHdr = _hud.MakeBox(left, "GDR_TRADEINFO_STORE_NAME", new Vector2(0, 1), new Vector2(0, 1), new Vector2(5, -5), new Vector2(158, 23), Color.white, 1f, false);
                Image lHdrImg = lHdr.GetComponent<Image>();
                if (bar02Mid != null) { lHdrImg.sprite = bar02Mid; lHdrImg.type = Image.Type.Sliced; }
                else lHdrImg.color = new Color(.14f, .16f, .20f, .96f);
                _hud.MakeText(lHdr, "LT", new Vector2(4, -2), new Vector2(150, 19), 9, TextAnchor.MiddleCenter, new Color(1f, .93f, .64f, 1f), true).text = "Cửa hàng đặc sản";
                RectTransform lHdrDummy = _hud.MakeBox(left, "GDR_TRADEINFO_STORE_NAME_DUMMY", new Vector2(0, 1), new Vector2(0, 1), new Vector2(163, -5), new Vector2(16, 23), Color.white, 1f, false);
                if (shapeSp != null) lHdrDummy.GetComponent<Image>().sprite = shapeSp;
                else lHdrDummy.GetComponent<Image>().color = new Color(.12f, .13f, .16f, .96f);

                for (int i = 0; i < routes.Length; i++)
                {
                    var rt = routes[i];
                    // A row can be both held and selected. The held check is done first for text
                    // colour, so the current city shows green with a star prefix even when
                    // selected.
                    bool isHold = rt.cid == cityId;
                    bool isSel = rt.cid == viewCityId;
                    // Rows start 30 pixels below the list top and step by 25. The five rows occupy
                    // -30 to -154, just above the cargo box at -162.
                    RectTransform rowBox = _hud.MakeBox(left, $"GDR_TRADEINFO_STORE_NAME_SLOT_0{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(5, -30f - (i * 25f)), new Vector2(174, 24), Color.white, 1f, false);
                    Image rowImg = rowBox.GetComponent<Image>();
                    if (bar01Mid != null) { rowImg.sprite = bar01Mid; rowImg.type = Image.Type.Sliced; rowImg.color = isSel ? new Color(1.16f, 1.08f, .84f, 1f) : new Color(.84f, .86f, .9f, .92f); }
                    else rowImg.color = isSel ? new Color(.20f, .18f, .10f, .96f) : new Color(.07f, .08f, .10f, .92f);
                    if (isSel) _hud.AddGoldBorder(rowBox, new Color(.95f, .82f, .36f, .92f));

                    _hud.MakeText(rowBox, "CN", new Vector2(8, -2), new Vector2(158, 19), 9, TextAnchor.MiddleLeft, isHold ? new Color(.55f, 1f, .68f, 1f) : isSel ? new Color(1f, .94f, .66f, 1f) : Color.white, true).text = isHold ? "★ " + rt.s : rt.s;
                    int capCid = rt.cid;
                    // Picking a row only changes which city's goods the table shows and sets a
                    // footer message. It does not move the player or change cargo.
                    rowBox.gameObject.AddComponent<Button>().onClick.AddListener(() => { _jobTradeSelectedCityId = capCid; _jobLastMsg = "Đã chọn hiển thị cửa hàng: " + RensarenJobTradeSystem.GetCityFullName(capCid); RefreshJobTrade(); });
                }

                RectTransform cargoMini = _hud.MakeBox(left, "CargoMiniBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(5, -162f), new Vector2(174, 104), Color.white, 1f, false);
                Image cargoMiniImg = cargoMini.GetComponent<Image>();
                if (mallBox != null) { cargoMiniImg.sprite = mallBox; cargoMiniImg.type = Image.Type.Sliced; }
                else { cargoMiniImg.color = new Color(.03f, .035f, .045f, .96f); _hud.AddGoldBorder(cargoMini, new Color(.52f, .46f, .28f, .85f)); }
                RensarenGameItemDef cargoDef = ch.activeTransportItemId > 0 ? RensarenWorldDatabase.Instance?.GetItem(ch.activeTransportItemId) : null;
                // The sale is priced from the origin city of the first non-stolen cargo entry. If
                // there is no such entry or no cargo list, the current city is used as both ends
                // of the route.
                int pickupCityForTable = ch.tradeCargo != null && ch.tradeCargo.Exists(x => !x.isStolen) ? ch.tradeCargo.Find(x => !x.isStolen).originCityId : cityId;
                float camSpot = RensarenJobTradeSystem.GetRouteProfitMultiplier(pickupCityForTable, cityId, starTier, traderLvlAct, false);
                // The estimate multiplies normal cargo units by 383 and by the route multiplier,
                // then rounds. Example: 100 units at a multiplier of 1.5 gives 57,450 gold, shown
                // beside 150%.
                long camValue = (long)Math.Round(cargoUnits * 383.0 * camSpot);
                Text camLbl = _hud.MakeText(cargoMini, "DealInfo", new Vector2(7, -6), new Vector2(160, 92), 8, TextAnchor.UpperLeft, new Color(.92f, .92f, .88f, 1f), false);
                camLbl.supportRichText = true;
                camLbl.text = $"<b>Thú Thồ:</b> {(cargoDef != null ? $"<color=#7cff98>{cargoDef.name}</color>" : "<color=#ffb878>Chưa triệu hồi</color>")}\n" +
                              $"<b>Khoang:</b> <color=#ffd866>{cargoUnits:N0}/{capacity:N0}</color> ({RensarenJobTradeSystem.FormatStars(stars)})\n" +
                              $"<b>Giá bán tại {cityName}:</b>\n<color=#88ff99>≈ {camValue:N0} Vàng ({Mathf.RoundToInt(camSpot * 100)}%)</color>\n" +
                              "<color=#9ec8e8>Quy mô: 1★≤510 • 3★≤1428 • 5★>2142</color>";

                RectTransform right = _hud.MakeBox(bodyCard, "GDR_TRADEINFO_BLACKSQUARE_QUOTATION", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -10), new Vector2(0, 272), new Color(.045f, .05f, .06f, .96f), 1f, true);
                // The quotation panel starts 200 pixels from the body's left edge, just past the
                // 184-pixel list at x = 10. It stretches to 10 pixels from the right edge.
                right.offsetMin = new Vector2(200f, -282f); right.offsetMax = new Vector2(-10f, -10f);
                AddInnerFrame(right, "interface/ifcommon/com_blacksquare_");
                // The header cells are placed edge to edge: 5 + 140 = 145, 145 + 146 = 291, and
                // 291 + 62 = 353. The 16-pixel end piece then reaches 369, the same right edge as
                // the 364-pixel scroll list that starts at x = 5.
                Action<string, float, float, string> buildTableHeader = (objName, xPos, width, txt) => {
                    RectTransform cell = _hud.MakeBox(right, objName, new Vector2(0, 1), new Vector2(0, 1), new Vector2(xPos, -5f), new Vector2(width, 23f), Color.white, 1f, false);
                    Image cellImg = cell.GetComponent<Image>();
                    if (bar02Mid != null) { cellImg.sprite = bar02Mid; cellImg.type = Image.Type.Tiled; }
                    else cellImg.color = new Color(.14f, .16f, .20f, .96f);
                    _hud.MakeText(cell, "TxtCell", new Vector2(4, -2), new Vector2(width - 12f, 19), 9, TextAnchor.UpperLeft, new Color(1f, .94f, .66f, 1f), true).text = txt;
                };
                buildTableHeader("GDR_TRADEINFO_SPECIALTY_NAME", 5f, 140f, "Hàng đặc sản");
                buildTableHeader("GDR_TRADEINFO_STORE_NAME_SELL", 145f, 146f, "Nơi bán đặc sản");
                buildTableHeader("GDR_TRADEINFO_STORE_CONDITION", 291f, 62f, "Thị trường");
                RectTransform rDummy = _hud.MakeBox(right, "GDR_TRADEINFO_SLOT_DUMMY", new Vector2(0, 1), new Vector2(0, 1), new Vector2(353f, -5f), new Vector2(16f, 23f), Color.white, 1f, false);
                if (shapeSp != null) rDummy.GetComponent<Image>().sprite = shapeSp;
                else rDummy.GetComponent<Image>().color = new Color(.12f, .13f, .16f, .96f);

                // The scroll list returns its content transform through an out parameter. Each
                // quotation row is created under it and sets a LayoutElement preferred height of
                // 26 pixels.
                _owner.CreateSharedScrollList(right, new Vector2(5f, -30f), new Vector2(364f, 236f), out Transform quotationContent, true);
                List<RensarenGameItemDef> specials = RensarenJobTradeSystem.GetCitySpecialtyGoods(viewCityId);
                // The destination list is every city on the route except the viewed city; a city
                // off the route order (Taklamakan, Núi Roc, Alexandria) has every route city.
                int[] targets = new int[RensarenJobTradeSystem.SilkRoadCityOrder.Length - (Array.IndexOf(RensarenJobTradeSystem.SilkRoadCityOrder, viewCityId) >= 0 ? 1 : 0)];
                int targetIdx = 0;
                for (int x = 0; x < RensarenJobTradeSystem.SilkRoadCityOrder.Length; x++)
                    if (RensarenJobTradeSystem.SilkRoadCityOrder[x] != viewCityId) targets[targetIdx++] = RensarenJobTradeSystem.SilkRoadCityOrder[x];

                for (int s = 0; s < specials.Count; s++)
                {
                    var itm = specials[s];
                    // Goods are assigned destinations round-robin. With 7 targets, good 0 goes to
                    // the first target and good 8 wraps back to the second.
                    int targetCityIdx = targets[s % targets.Length];
                    string destName = RensarenJobTradeSystem.GetCityShortName(targetCityIdx);
                    string specialDesc = $"Đặc sản {destName}";
                    // The multiplier runs from the viewed city, not the current city, to the
                    // assigned destination. It uses the same star tier and trader level as the
                    // cargo estimate.
                    float mul = RensarenJobTradeSystem.GetRouteProfitMultiplier(viewCityId, targetCityIdx, starTier, traderLvlAct, false);
                    int pctVal = Mathf.RoundToInt(mul * 100f);

                    RectTransform rowBox = _hud.MakeBox(quotationContent, $"GDR_TRADEINFO_QUOTATION_SLOT_{s:00}", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 26f), Color.white, 1f, true);
                    rowBox.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
                    Image rowImg = rowBox.GetComponent<Image>();
                    if (bar01Mid != null) { rowImg.sprite = bar01Mid; rowImg.type = Image.Type.Sliced; rowImg.color = new Color(.9f, .92f, .95f, .94f); }
                    else rowImg.color = new Color(.08f, .085f, .105f, .96f);
                    Image sIc = _hud.MakeBox(rowBox, "Ic", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(4f, 0f), new Vector2(20, 20), Color.white, .5f, false).GetComponent<Image>();
                    sIc.sprite = UiSp(itm.icon + ".ddj"); sIc.preserveAspect = true; sIc.raycastTarget = false;
                    _hud.MakeText(rowBox, "GDR_TRADEINFO_SLOT_SPECIALTY_NAME", new Vector2(27, -3), new Vector2(114, 20), 9, TextAnchor.MiddleLeft, new Color(1f, .95f, .72f, 1f), true).text = itm.name;
                    _hud.MakeText(rowBox, "GDR_TRADEINFO_SLOT_STORE_NAME_SELL", new Vector2(142, -3), new Vector2(142, 20), 9, TextAnchor.MiddleLeft, new Color(.86f, .92f, .98f, 1f), false).text = specialDesc;
                    // Percentages of 260 or more are drawn green and anything lower yellow. The
                    // value is the multiplier times 100, rounded.
                    Text condTxt = _hud.MakeText(rowBox, "GDR_TRADEINFO_SLOT_STORE_CONDITION", new Vector2(286, -3), new Vector2(56, 20), 9, TextAnchor.MiddleRight, pctVal >= 260 ? new Color(.55f, 1f, .65f, 1f) : new Color(1f, .9f, .48f, 1f), true);
                    condTxt.text = $"{pctVal}%";
                    string cityShort = RensarenJobTradeSystem.GetCityShortName(viewCityId);
                    // Items with no positive price are quoted at 383 per unit. The sale figure is
                    // that price times the multiplier, rounded. For example, 383 at 2.6 gives 996.
                    int spBuyPrice = itm.price > 0 ? itm.price : 383;
                    string capNm = itm.name; string capTip = $"Xuất xứ: <color=#82dcff>{cityShort}</color>  •  Đơn giá mua: <color=#ffe46b>{spBuyPrice:N0} Vàng/kiện</color> ({itm.maxStack}/ô)\n" +
                                   $"Bán tại <b>{specialDesc}</b>: <color=#7cff98><b>{pctVal}%</b> ({Mathf.RoundToInt(spBuyPrice * mul):N0} Vàng/kiện)</color>\n\n" +
                                   (viewCityId == cityId ? "<color=#ffe46b>Nhấp để mở Cửa hàng Đặc sản (ifstore + ifspecialtydeal) mua/bán ngay!</color>" : $"<color=#d0d8e4>Hãy di chuyển sang {cityShort} để mua đặc sản này.</color>");
                    // The tooltip receives delegates that return the strings captured for this
                    // row. Each row shows its own name and text even though the loop reuses
                    // variables.
                    rowBox.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => capNm, () => capTip, null);

                    // Rows get a click handler only when the viewed city is the current one. Other
                    // cities' rows stay non-interactive.
                    if (viewCityId == cityId) rowBox.gameObject.AddComponent<Button>().onClick.AddListener(OnOpenSpecialtyShopClicked);
                }

                MakePk2Btn(bodyCard, "GDR_TRADEINFO_UPDATE_BTN", new Vector2(14f, -294f), new Vector2(114f, 26f), "Làm mới", () => RefreshJobTrade(), Color.white);
                MakePk2Btn(bodyCard, "BtnOpenSpecNpcShop", new Vector2(138f, -294f), new Vector2(184f, 26f), $"Mở Cửa hàng Đặc sản ({cityName})", () => {
                    // Uses atSafeCity from build time. Outside a safe zone, only a message is
                    // stored, without a rebuild, so it appears on the footer the next time the
                    // window is built.
                    if (!atSafeCity) _jobLastMsg = "Thương nhân phải đánh xe hàng tới Thành phố.";
                    else { OnOpenSpecialtyShopClicked(); RefreshJobTrade(); }
                }, new Color(1f, .92f, .50f, 1f));

                MakePk2Btn(bodyCard, "BtnOpenTrCargo", new Vector2(332f, -294f), new Vector2(124f, 26f), "Khoang Thú Thồ", () => {
                    var invHand = wm.Inventory;
                    // The non-public inventory method is found by reflection and invoked with no
                    // arguments. If it is not found, the call is skipped and the transport window
                    // opens anyway.
                    if (invHand != null) { var mi = invHand.GetType().GetMethod("SyncReturnTransportCargoItemsToBackpack", BindingFlags.NonPublic | BindingFlags.Instance); mi?.Invoke(invHand, null); }
                    SetOpen("pet_transport", true); RefreshJobTrade();
                }, new Color(.82f, .94f, 1f, 1f));
                MakePk2Btn(bodyCard, "BtnSellAllSpec", new Vector2(464f, -294f), new Vector2(104f, 26f), cargoUnits > 0 ? "Bán tất cả" : "Bán tất cả", () => {
                    // cargoUnits is the count captured at build time, so the check reflects the
                    // hold as last drawn.
                    if (cargoUnits <= 0) { _jobLastMsg = "Thương nhân phải đánh xe hàng tới Thành phố khác để bán hàng."; RefreshJobTrade(); return; }
                    // The unit count for the message is taken before the sale. It uses the true
                    // variant of the cargo count, while the gold and EXP come from
                    // SellTransportCargo's out values.
                    int snd = RensarenJobTradeSystem.GetTotalCargoUnits(ch, true);
                    RensarenJobTradeSystem.SellTransportCargo(ch, out long goldGain, out int exp);
                    wm.Stats?.AddMoney(goldGain); wm.Stats?.AddExp(exp); wm.RequestManualSave();
                    _jobLastMsg = $"Bán {snd:N0} hàng ở {cityName} thu {goldGain:N0} Vàng (EXP {exp:N0})!"; RefreshJobTrade();
                }, cargoUnits > 0 ? new Color(.76f, 1f, .82f, 1f) : new Color(.72f, .74f, .78f, 1f));
            }
            else
            {
                // The third tab shows hunter and thief cards side by side, each 272 pixels wide,
                // at x = 12 and x = 296.
                TimeSpan tsResetH = RensarenJobTradeSystem.GetTimeUntilNextWeeklyReset();
                RectTransform hunterCard = _hud.MakeBox(bodyCard, "HunterCard", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -12), new Vector2(272, 314), new Color(.05f, .068f, .095f, .96f), 1f, false);
                AddInnerFrame(hunterCard, "interface/ifcommon/com_blacksquare_");
                RectTransform hdr1 = _hud.MakeBox(hunterCard, "HHdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -6f), new Vector2(0, 24f), Color.white, 1f, true);
                hdr1.offsetMin = new Vector2(6f, -30f); hdr1.offsetMax = new Vector2(-6f, -6f);
                if (bar02Mid != null) { var hImg = hdr1.GetComponent<Image>(); hImg.sprite = bar02Mid; hImg.type = Image.Type.Sliced; }
                Text hTitle = _hud.MakeText(hdr1, "HT", new Vector2(8, -2), new Vector2(244, 20), 11, TextAnchor.MiddleCenter, new Color(.48f, .88f, 1f, 1f), true);
                hTitle.fontStyle = FontStyle.Bold; hTitle.text = $"BẢO TIÊU • Cấp {Mathf.Max(1, ch.hunterLevel)}";
                _hud.MakeText(hunterCard, "HB", new Vector2(12f, -38f), new Vector2(248f, 186f), 9, TextAnchor.UpperLeft, new Color(.9f, .94f, .98f, 1f), false).supportRichText = true;
                // Find looks up the direct child named HB created on the previous line, so the two
                // names must stay in step. Titles here pass the character's race as the third
                // argument, while the other tabs pass 0.
                hunterCard.Find("HB").GetComponent<Text>().text = $"Danh hiệu: <color=#88e2ff><b>{RensarenJobTradeSystem.GetJobTitleVi(3, ch.hunterLevel, ch.race)}</b></color>\n" +
                                                                   $"Đạo Tặc đã tiêu diệt: <b>{ch.jobThievesKilled:N0}</b>\n" +
                                                                   $"Điểm Danh dự: <b>{ch.honorPoints:N0}</b>\n" +
                                                                   $"Kết toán tuần sau: <color=#ffd866>{RensarenJobTradeSystem.FormatDurationVi(tsResetH)}</color>\n\n" +
                                                                   "• Mặc Trang phục Bảo Tiêu ra ngoài thành để truy quét toán NPC Đạo Tặc.\n• Thương Nhân có thể thuê 2 NPC Bảo Tiêu hộ tống đánh đuổi cướp!";
                MakePk2Btn(hunterCard, "BtnHunterPatrol", new Vector2(22f, -206f), new Vector2(228f, 28f), "Tuần Tra Diệt Cướp (Ngoài thành)", () => {
                    // Patrol requires jobType 3 and fails the home-activity check when that
                    // activity is forbidden. Each refusal stores a message and rebuilds without
                    // calling the patrol logic.
                    if (ch.jobType != 3) { _jobLastMsg = "Bạn phải gia nhập Hiệp hội Bảo Tiêu để tuần tra!"; RefreshJobTrade(); return; }
                    if (RensarenJobTradeSystem.IsJobHomeActivityForbidden(ch)) { _jobLastMsg = "Tuần tra cứu Đạo tặc bị cấm trong Thành (Ái Hương Lâu / Phòng Giao Dịch Nghề)."; RefreshJobTrade(); return; }
                    // The patrol result reports kills, EXP and gold through out parameters. Only
                    // EXP and gold are applied here; the kill count is not read.
                    string m = RensarenJobTradeSystem.ResolveHunterPatrolAttempt(ch, out int kills, out long exp, out long gold);
                    wm.Stats?.AddExp(exp); wm.Stats?.AddMoney(gold); wm.RequestManualSave();
                    _jobLastMsg = m; RefreshJobTrade();
                }, new Color(.48f, .88f, 1f, 1f));
                MakePk2Btn(hunterCard, "BtnHireHunterEscort", new Vector2(22f, -240f), new Vector2(228f, 28f), "Thuê 2 NPC Bảo Tiêu Hộ Tống", () => {
                    // Only a merchant (jobType 1) can hire the escort, and the home-activity check
                    // is applied as for patrols. The hire call's message is shown, and this
                    // handler does no save.
                    if (ch.jobType != 1) { _jobLastMsg = "Chỉ Thương Nhân mới có quyền gọi Hỗ trợ NPC!"; RefreshJobTrade(); return; }
                    if (RensarenJobTradeSystem.IsJobHomeActivityForbidden(ch)) { _jobLastMsg = "Thuê NPC Bảo tiêu bị cấm trong Thành (Ái Hương Lâu / Phòng Giao Dịch Nghề)."; RefreshJobTrade(); return; }
                    _jobLastMsg = RensarenJobTradeSystem.HireHunterNpcEscort(ch, 0); RefreshJobTrade();
                }, new Color(.45f, 1f, .78f, 1f));
                MakePk2Btn(hunterCard, "BtnHunterOutcome", new Vector2(22f, -274f), new Vector2(228f, 28f), "Nhận Thưởng Hoạt Động Tuần Này", () => {
                    // A character who is not a hunter gets no message and no rebuild. The click
                    // simply has no effect.
                    if (ch.jobType != 3) return;
                    _jobLastMsg = RensarenJobTradeSystem.CompleteHunterWeeklyOutcome(ch, out long exp, out long gold);
                    wm.Stats?.AddExp(exp); wm.Stats?.AddMoney(gold); wm.RequestManualSave(); RefreshJobTrade();
                }, new Color(1f, .92f, .56f, 1f));

                RectTransform thiefCard = _hud.MakeBox(bodyCard, "ThiefCard", new Vector2(0, 1), new Vector2(0, 1), new Vector2(296, -12), new Vector2(272, 314), new Color(.095f, .052f, .062f, .96f), 1f, false);
                AddInnerFrame(thiefCard, "interface/ifcommon/com_blacksquare_");
                RectTransform hdr2 = _hud.MakeBox(thiefCard, "THdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -6f), new Vector2(0, 24f), Color.white, 1f, true);
                hdr2.offsetMin = new Vector2(6f, -30f); hdr2.offsetMax = new Vector2(-6f, -6f);
                if (bar02Mid != null) { var tImg = hdr2.GetComponent<Image>(); tImg.sprite = bar02Mid; tImg.type = Image.Type.Sliced; }
                Text tTitle = _hud.MakeText(hdr2, "TT", new Vector2(8, -2), new Vector2(244, 20), 11, TextAnchor.MiddleCenter, new Color(1f, .48f, .52f, 1f), true);
                tTitle.fontStyle = FontStyle.Bold; tTitle.text = $"ĐẠO TẶC • Cấp {Mathf.Max(1, ch.thiefLevel)}";
                _hud.MakeText(thiefCard, "TB", new Vector2(12f, -38f), new Vector2(248f, 186f), 9, TextAnchor.UpperLeft, new Color(.96f, .9f, .9f, 1f), false).supportRichText = true;
                thiefCard.Find("TB").GetComponent<Text>().text = $"Danh hiệu: <color=#ff7878><b>{RensarenJobTradeSystem.GetJobTitleVi(2, ch.thiefLevel, ch.race)}</b></color>\n" +
                                                                  $"Thương đoàn đã cướp: <b>{ch.jobCaravansRobbed:N0}</b>\n" +
                                                                  $"Điểm Truy Nã: <color=#ff8866><b>{ch.jobWantedPoints}</b></color>\n" +
                                                                  $"Hàng cướp đang giữ: <color=#ffd866><b>{specUnits:N0} kiện</b></color>\n\n" +
                                                                  "• Mặc Trang phục Đạo Tặc ra ngoài thành để phục kích Thương Đoàn NPC.\n• Mang hàng cướp về Chợ Đen / Sào Huyệt tẩu tán lấy Vàng & EXP Đạo Tặc!";
                MakePk2Btn(thiefCard, "BtnThiefAmbush", new Vector2(22f, -236f), new Vector2(228f, 30f), "Săn Thương Đoàn (Ngoài thành)", () => {
                    if (ch.jobType != 2) { _jobLastMsg = "Bạn phải gia nhập Đạo Tặc mới có thể san phẳng thương đoàn!"; RefreshJobTrade(); return; }
                    if (RensarenJobTradeSystem.IsJobHomeActivityForbidden(ch)) { _jobLastMsg = "Cướp thương đoàn bị cấm trong Thành (Ái Hương Lâu / Phòng Giao Dịch Nghề)."; RefreshJobTrade(); return; }
                    string m = RensarenJobTradeSystem.ResolveThiefAmbushAttempt(ch, out long exp, out long gold);
                    wm.Stats?.AddExp(exp); wm.Stats?.AddMoney(gold); wm.RequestManualSave(); _jobLastMsg = m; RefreshJobTrade();
                }, new Color(1f, .56f, .52f, 1f));
                // The caption shows the loot count captured at build time. The handler rechecks
                // that count and requires jobType 2 before fencing.
                MakePk2Btn(thiefCard, "BtnFenceLoot", new Vector2(22f, -272f), new Vector2(228f, 28f), specUnits > 0 ? $"Tiêu thụ {specUnits:N0} Hàng Cướp" : "Chưa có Hàng Cướp", () => {
                    if (specUnits <= 0 || ch.jobType != 2) { _jobLastMsg = "Chợ Đen tiêu thụ: Cần mang Hàng Cướp trong Khoang Thú Thồ!"; RefreshJobTrade(); return; }
                    // Fencing returns gold before EXP in its out parameters, the reverse of the
                    // ambush call above. Both values go to the stats object before the save.
                    string m = RensarenJobTradeSystem.FenceStolenLoot(ch, out long gold, out long exp); wm.Stats?.AddMoney(gold); wm.Stats?.AddExp(exp); wm.RequestManualSave(); _jobLastMsg = m; RefreshJobTrade();
                }, specUnits > 0 ? new Color(1f, .88f, .42f, 1f) : new Color(.66f, .66f, .7f, 1f));
            }

            // The footer sits at -435, just below the body card, which ends at -432. It is drawn
            // on every tab.
            Text jFoot = _hud.MakeText(_jobContent, "JobFootMsg", new Vector2(10f, -435f), new Vector2(568f, 24f), 9, TextAnchor.MiddleLeft, new Color(.95f, .92f, .78f, 1f), true);
            jFoot.supportRichText = true;
            // _jobLastMsg is never cleared here, so the last action's message stays on the footer
            // across tab switches until another action replaces it. The tip shows only while it is
            // null or empty.
            jFoot.text = string.IsNullOrEmpty(_jobLastMsg) ? "<color=#b8c4d4>Mẹo: Bấm phím J hoặc gặp Hiệp Hội Thương Nhân / Bảo Tiêu / Đặc Sản tại 5 Thành lớn để giao thương.</color>" : _jobLastMsg;
        }
    }
}
