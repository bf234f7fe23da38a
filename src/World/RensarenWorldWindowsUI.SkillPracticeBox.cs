/*
 * Builds three parts of the world windows: the skill practice confirmation box, the action window
 * with its command and emote buttons, and lookups that turn mastery IDs, quest codes and NPC codes
 * into display text or icons. RenderSkillPracticeBox clears and rebuilds the practice body on each
 * call, then shows the window and brings it to the front. Its confirm button passes control to the
 * caller's callback, and its cancel button only hides the window. RefreshActionWindow rebuilds
 * both grids from the player stats. The static helpers map codes to text or sprites and fall back
 * to a default for unknown input.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Children are laid out top to bottom at fixed negative y offsets: header strip at -4,
        /// description at -60, prompt at -188, SP row at -216, current SP at -241 and buttons at
        /// -262. Changing one block's height therefore means shifting every block below it.
        /// isMasteryMode picks between a framed, centered name and a plain left-aligned name beside
        /// the icon.
        /// </summary>
        private void RenderSkillPracticeBox(string winTitle, bool isMasteryMode, Sprite iconSp, string headerName, int targetLevel, string descRichText, string nextStatePrompt, int needSp, int curSp, Action onConfirm)
        {
            // Clearing first keeps widgets from piling up when the box is opened again for another
            // skill.
            ClearChildren(_skillPracticeBody);
            if (_skillPracticeTitleText != null) _skillPracticeTitleText.text = winTitle;
            // Before layout has run, the body's rect width can be zero or tiny, so any width of
            // 100 or less falls back to 292. bw then sets the level label x, the description and
            // prompt widths and the button centering.
            float bw = _skillPracticeBody.rect.width > 100 ? _skillPracticeBody.rect.width : 292f;

            // Dải ngang mờ phía trên chứa icon và name/mastery namebox (cao 52px, nằm dưới thanh tiêu đề 30px)
            RectTransform hdrStrip = _hud.MakeBox(_skillPracticeBody, "HdrStrip", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -4), new Vector2(-4, 52), new Color(0.08f,0.08f,0.09f,0.6f), 1f, true);

            // Ô icon vuông 44px có khung viền sẵn của game (msgbox_itemwindow.png)
            Sprite slotBorderSp = UiSp("interface/messagebox/msgbox_itemwindow.png");
            // The tint is white when the border sprite exists, so the sprite shows in its own
            // colors; otherwise a dark fill stands in.
            RectTransform iconFrame = _hud.MakeBox(hdrStrip, "GDR_SKLPB_SLOTDECO", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(44,44),
                slotBorderSp != null ? Color.white : new Color(0.06f,0.06f,0.08f,0.96f), 0.5f, false);
            // Without the sprite, a gold border replaces the drawn frame so the slot stays
            // visible.
            if (slotBorderSp != null) iconFrame.GetComponent<Image>().sprite = slotBorderSp;
            else _hud.AddGoldBorder(iconFrame, new Color(0.72f, 0.6f, 0.28f, 0.92f));

            // Ô icon item trống 32x32
            RectTransform iconSlot = _hud.MakeBox(iconFrame, "GDR_SKLPB_SLOT", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32,32), Color.white, 0.5f, false);
            // Turning off raycastTarget keeps the icon from catching pointer events meant for the
            // window.
            Image imgIcon = iconSlot.GetComponent<Image>();
            imgIcon.sprite = iconSp; imgIcon.preserveAspect = true; imgIcon.raycastTarget = false;

            // Tuyệt kỹ hiển thị trong khung tên riêng, còn Kỹ năng hiển thị bên phải Ô Icon
            if (isMasteryMode)
            {
                // The mastery name box is 180x36 and placed at x 54, just right of the 44px icon
                // frame that starts at x 6.
                Sprite masteryBg = UiSp("interface/npc/npc_mastery_namebox.png");
                RectTransform nameFrame = _hud.MakeBox(hdrStrip, "GDR_SKLPB_MNDECO", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(54, 0), new Vector2(180, 36),
                    masteryBg != null ? Color.white : new Color(0.14f,0.12f,0.08f,0.94f), 0.5f, false);
                if (masteryBg != null) nameFrame.GetComponent<Image>().sprite = masteryBg;

                // The text is 6 by 4 pixels smaller than its frame, so it sits inside the frame's
                // edges.
                Text tnMastery = _hud.MakeText(nameFrame, "GDR_SKLPB_MASTERYNAME", Vector2.zero, new Vector2(174, 32), 12, TextAnchor.MiddleCenter, Color.white);
                tnMastery.fontStyle = FontStyle.Bold;
                tnMastery.text = headerName;
            }
            else
            {
                // Best-fit between sizes 10 and 12 lets long skill names shrink instead of
                // overflowing the 174px width.
                Text tnSkill = _hud.MakeText(hdrStrip, "GDR_SKLPB_SKILLNAME", new Vector2(56f, -12), new Vector2(174, 28), 12, TextAnchor.MiddleLeft, Color.white);
                tnSkill.fontStyle = FontStyle.Bold; tnSkill.resizeTextForBestFit = true; tnSkill.resizeTextMinSize = 10; tnSkill.resizeTextMaxSize = 12;
                tnSkill.text = headerName;
            }

            // Cấp độ
            Text lv = _hud.MakeText(hdrStrip, "GDR_SKLPB_SKILLLEV", new Vector2(bw - 64f, -12), new Vector2(56, 28), 12, TextAnchor.MiddleRight, new Color(0.937f,0.855f,0.643f,1f));
            // The label x is bw - 64. With the fallback width 292 it starts at 228, and its 56px
            // width ends at 284, right-aligned inside the 288px strip.
            lv.fontStyle = FontStyle.Bold;
            lv.text = $"Lv {targetLevel}";

            // Khối hiển thị mô tả
            RectTransform descSlot = _hud.MakeBox(_skillPracticeBody, "GDR_SKLPB_SQUARE", new Vector2(0,1), new Vector2(1,1), new Vector2(0, -60), new Vector2(-4, 122), new Color(0.059f,0.059f,0.059f,0.98f), 1f, true);
            AddEdgeFrame(descSlot, "interface/inventory/int_window_", 11f, 11f);

            // The description sits in a scroll list 16px narrower than the body, so long rich text
            // stays inside the 122px block instead of pushing the rows below it down.
            MakeScrollList(descSlot, new Vector2(6, -6), new Vector2(bw-16, 110), out Transform descContent, false, default(Vector2), true);
            // The text is bw - 34 wide, narrower than the list's bw - 16, which leaves margin
            // inside the scroll area.
            Text tnDesc = _hud.MakeText(descContent, "GDR_SKLPB_DESCRIPTION", Vector2.zero, new Vector2(bw-34, 96), 10, TextAnchor.UpperLeft, new Color(0.94f, 0.94f, 0.92f, 1f), false);
            tnDesc.supportRichText = true; tnDesc.lineSpacing = 1.18f; tnDesc.horizontalOverflow = HorizontalWrapMode.Wrap; tnDesc.verticalOverflow = VerticalWrapMode.Overflow;
            tnDesc.text = descRichText;
            // Vertical overflow plus a preferred-size fitter makes the text element's height
            // follow its content; the 96 given here is only the starting height.
            tnDesc.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Dòng thông điệp trạng thái
            Text tnNext = _hud.MakeText(_skillPracticeBody, "GDR_SKLPB_NEXTSTATEMSG", new Vector2(2, -188), new Vector2(bw - 4, 22), 11, TextAnchor.MiddleCenter, new Color(0.937f,0.855f,0.643f,1f));
            // The prompt uses best-fit between sizes 9 and 11 so a long message fits the single
            // 22px row.
            tnNext.fontStyle = FontStyle.Bold; tnNext.resizeTextForBestFit = true; tnNext.resizeTextMinSize = 9; tnNext.resizeTextMaxSize = 11;
            tnNext.text = nextStatePrompt;

            // Dòng Yêu cầu SP và khối hiển thị số SP
            Text tnNeed = _hud.MakeText(_skillPracticeBody, "GDR_SKLPB_NEEDSP", new Vector2(8, -216), new Vector2(142, 24), 11, TextAnchor.MiddleRight, new Color(1f, 0.851f, 0.325f, 1f));
            tnNeed.fontStyle = FontStyle.Bold; tnNeed.text = "Điểm kỹ năng yêu cầu";

            Sprite blackBg = UiSp("interface/messagebox/msgbox_blackbox.png");
            RectTransform spBox = _hud.MakeBox(_skillPracticeBody, "GDR_SKLPB_BLACKBOX", new Vector2(0, 1), new Vector2(0, 1), new Vector2(156, -216), new Vector2(120, 24),
                blackBg != null ? Color.white : new Color(0.04f, 0.04f, 0.05f, 0.96f), 1f, false);
            // As with the icon frame, a missing black box sprite is replaced by a dark fill with a
            // gold border.
            if (blackBg != null) spBox.GetComponent<Image>().sprite = blackBg;
            else _hud.AddGoldBorder(spBox, new Color(0.55f, 0.48f, 0.24f, 0.9f));

            // Equal values count as enough: with needSp 500 and curSp 500 the amount is gold, and
            // with curSp 499 it turns red. Only the color changes; the confirm button is built
            // either way, and its callback decides what happens.
            bool spEnough = curSp >= needSp;
            Text spAmount = _hud.MakeText(spBox, "GDR_SKLPB_NEEDSP_AMOUNT", Vector2.zero, new Vector2(120, 24), 11, TextAnchor.MiddleCenter, spEnough ? new Color(1f, 0.851f, 0.325f, 1f) : new Color(1f, 0.42f, 0.42f, 1f));
            // N0 formats with the current culture's group separator and no decimals, so 12500
            // shows as 12,500 under an English culture.
            spAmount.fontStyle = FontStyle.Bold; spAmount.text = $"{needSp:N0} SP";

            // Điểm hiện có của nhân vật
            _hud.MakeText(_skillPracticeBody, "HaveSp", new Vector2(4, -241), new Vector2(bw-8, 16), 9, TextAnchor.MiddleCenter, new Color(0.76f, 0.82f, 0.9f, 0.95f), false).text = $"(Điểm kỹ năng hiện có: {curSp:N0} SP)";

            // Cụm nút bấm
            float bottomY = -262f;
            // Both buttons are 82 wide and sit around bw/2 with a 12px gap; with bw 292, confirm
            // starts at 58 and cancel at 152. Confirm does not hide the window itself, and a null
            // onConfirm makes the click do nothing.
            MakePk2ComButton(_skillPracticeBody, "GDR_SKLPB_BTN_PRACTICE", new Vector2(bw * 0.5f - 88, bottomY), new Vector2(82, 25), "Xác nhận", () => { onConfirm?.Invoke(); }, 11);
            // Cancel only hides the window; the built body stays until the next call clears it.
            MakePk2ComButton(_skillPracticeBody, "GDR_SKLPB_BTN_CANCEL", new Vector2(bw * 0.5f + 6, bottomY), new Vector2(82, 25), "Hủy bỏ", () => { _skillPracticeWin.SetActive(false); }, 11);

            _skillPracticeWin.SetActive(true);
            // Making the window the last sibling draws it above the other windows under the same
            // parent.
            _skillPracticeWin.transform.SetAsLastSibling();
            // The null-conditional lets the box open without sound when no audio manager instance
            // exists.
            RensarenAudioManager.Instance?.PlayUiOpen();
        }
        /// <summary>
        /// Known mastery IDs map to fixed titles. Any other ID uses the fallback, or a generic
        /// title when the fallback is null or empty.
        /// </summary>
        private static string GetLocalizedMasteryTitle(int masteryId, string fallback)
        {
            switch (masteryId)
            {
                case 257: return "Phi Thiên";
                case 258: return "Hắc Sát";
                case 259: return "Phá Thiên";
                case 273: return "Băng Hệ";
                case 274: return "Lôi Hệ";
                case 275: return "Hỏa Hệ";
                case 276: return "Nội Công";
                case 513: return "Chiến Binh";
                case 514: return "Pháp Sư";
                case 515: return "Đạo Tặc";
                case 516: return "Thuật Sĩ";
                case 517: return "Nhạc Công";
                case 518: return "Mục Sư";
                default: return string.IsNullOrEmpty(fallback) ? "Tuyệt kỹ" : fallback;
            }
        }
        private static Sprite GetMasterySprite(int masteryId, bool focus)
        {
            // The suffix picks the focused or normal icon; for example, 274 with focus true loads
            // mastery_lightning_focus.png. The cases cover the same IDs as
            // GetLocalizedMasteryTitle, and unknown IDs return null, so callers must handle a
            // missing sprite.
            string suffix = focus ? "_focus.png" : ".png";
            switch (masteryId)
            {
                case 257: return UiSp("icon/skillmastery/china/mastery_sword" + suffix); // Phi Thiên
                case 258: return UiSp("icon/skillmastery/china/mastery_spear" + suffix); // Hắc Sát
                case 259: return UiSp("icon/skillmastery/china/mastery_bow" + suffix); // Phá Thiên
                case 273: return UiSp("icon/skillmastery/china/mastery_cold" + suffix); // Băng Hệ
                case 274: return UiSp("icon/skillmastery/china/mastery_lightning" + suffix);
                case 275: return UiSp("icon/skillmastery/china/mastery_fire" + suffix);
                case 276: return UiSp("icon/skillmastery/china/mastery_water" + suffix); // Nội Công
                case 513: return UiSp("icon/skillmastery/europe/eu_warrior" + suffix); // Chiến binh
                case 514: return UiSp("icon/skillmastery/europe/eu_wizard" + suffix); // Pháp sư
                case 515: return UiSp("icon/skillmastery/europe/eu_rog" + suffix); // Đạo tặc
                case 516: return UiSp("icon/skillmastery/europe/eu_warlock" + suffix); // Thuật sĩ (Warlock)
                case 517: return UiSp("icon/skillmastery/europe/eu_bard" + suffix); // Nhạc công
                case 518: return UiSp("icon/skillmastery/europe/eu_cleric" + suffix); // Mục Sư
                default: return null;
            }
        }
        private void RefreshActionWindow()
        {
            RensarenWorldManager wm = _hud.World;
            RensarenPlayerStats st = wm?.Stats;
            // Returning here skips the clears below, so the previous grid contents stay in place
            // when the world or stats are missing.
            if (wm == null || st == null) return;

            ClearChildren(_actionCmdGrid);
            ClearChildren(_actionEmoteGrid);

            // Labels and icons for the toggles come from the stats at build time. The handlers
            // read the flag again when clicked, so each click flips whatever the state is at that
            // moment.
            var cmds = new (string, string, Action)[] {
                (st.IsWalkMode ? "Chạy" : "Đi bộ", st.IsWalkMode ? "icon/action/icon_cha_run.png" : "icon/action/icon_cha_walk.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    st.SetWalkMode(!st.IsWalkMode);
                    // RefreshAll runs after each toggle so the rest of the HUD reflects the new
                    // stat.
                    _hud.RefreshAll();
                }),
                (st.IsSitting ? "Đứng" : "Ngồi", st.IsSitting ? "icon/action/icon_cha_stand.png" : "icon/action/icon_cha_sit.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    st.SetSitting(!st.IsSitting);
                    _hud.RefreshAll();
                }),
                ("Tấn công", "icon/action/icon_cha_auto_attack.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    st.SetAutoAttack(!st.IsAutoAttack);
                    _hud.RefreshAll();
                }),
                ("Mục tiêu", "icon/action/icon_cha_autotarget.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    st.SetAutoTarget(!st.IsAutoTarget);
                    _hud.RefreshAll();
                }),
                ("Giao tiếp", "icon/action/icon_cha_follow.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _hud.AddChatMessage("[System] Vào chế độ tích tụ Nội công...", new Color(0.431f, 0.827f, 1f, 0.98f));
                }),
                ("Về thành", "icon/action/icon_cha_fortreturn.png", () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _hud.AddChatMessage("[System] Đang ghi hồi ngày, quay về thành...", new Color(1f, 0.843f, 0.471f, 0.98f));
                })
            };
            foreach (var cmd in cmds) {
                // Item1 is the label, Item2 the icon path loaded through UiSp, and Item3 the click
                // handler.
                MakeSlotCell(_actionCmdGrid, cmd.Item1, UiSp(cmd.Item2), Color.white, cmd.Item3);
            }

            // The first three items of each tuple are the label, the icon path and the animator
            // trigger name fired on click.
            var emotes = new (string, string, string, string)[] {
                ("Chào", "icon/action/emot_act_greeting.png", "idle", "emo_hi"),
                ("Cổ vũ", "icon/action/emot_act_cheer.png", "skill", "emo_ye"),
                ("Cười", "icon/action/emot_act_laugh.png", "idle", "emo_ok"),
                ("Vui", "icon/action/emot_act_joy.png", "skill", "emo_ye"),
                ("Khen", "icon/action/emot_act_praise.png", "idle", "emo_ok"),
                ("Cúi chào", "icon/action/emot_act_courtesy.png", "sit", "emo_down"),
                ("Giận", "icon/action/emot_act_angry.png", "attack", "emo_no"),
                ("Khóc", "icon/action/emot_act_cry.png", "sit", "moan"),
                ("Đồng ý", "icon/action/emot_act_yes.png", "idle", "emo_ok"),
                ("Từ chối", "icon/action/emot_act_no.png", "idle", "emo_no"),
                ("Xung phong", "icon/action/emot_act_rush.png", "attack", "emo_charge"),
                ("Nghi lễ", "icon/action/emot_act_pokun.png", "idle", "emo_down")
            };
            foreach (var emote in emotes) {
                // The lambda captures the foreach variable; since C# 5 each iteration has its own
                // copy, so each cell fires its own emote and not the last one's.
                MakeSlotCell(_actionEmoteGrid, emote.Item1, UiSp(emote.Item2), Color.white, () => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    // Any running motion is stopped and the animator speed is reset to 1 before
                    // the motion parameters and trigger are set, so the emote plays at normal
                    // speed even if an earlier motion changed it.
                    _hud.StopPlayerMotion();
                    wm.Player.Animator.speed = 1f;
                    wm.Player.Animator.SetInteger(_hud.MotionType, 1);
                    wm.Player.Animator.SetInteger(_hud.MotionId, 0);
                    wm.Player.Animator.SetTrigger(emote.Item3);
                    wm.Player.MarkSocialEmoteStarted();
                    _hud.AddChatMessage($"[System] Đang thực hiện động tác: {emote.Item1}", new Color(1f, 0.843f, 0.471f, 0.98f));
                });
            }
        }
        /// <summary>
        /// Checks run in order, so a code containing BOSS anywhere returns boss even when its
        /// prefix matches a region; QNO_CH_BOSS_01 gives boss, not jangan. Uppercasing makes the
        /// match case-insensitive. A null quest, an empty code or an unmatched prefix gives other.
        /// </summary>
        private static string GetQuestRegionKey(RensarenQuestDef q)
        {
            if (q == null || string.IsNullOrEmpty(q.code)) return "other";
            string code = q.code.ToUpperInvariant();
            if (code.Contains("BOSS")) return "boss";
            if (code.StartsWith("QNO_CH_") || code.StartsWith("QSP_CH_")) return "jangan";
            if (code.StartsWith("QNO_WC_") || code.StartsWith("QSP_WC_")) return "donwhang";
            if (code.StartsWith("QNO_KT_") || code.StartsWith("QNO_KK_") || code.StartsWith("QSP_KT_") || code.StartsWith("QSP_RM_")) return "hotan";
            if (code.StartsWith("QNO_CA_") || code.StartsWith("QSP_CA_")) return "samarkand";
            if (code.StartsWith("QNO_EU_") || code.StartsWith("QSP_EU_")) return "constantinople";
            return "other";
        }
        private static string GetQuestRegionNameVi(string regionKey)
        {
            // Keys with no case, including other, get the default name.
            switch (regionKey)
            {
                case "jangan": return "Trường An";
                case "donwhang": return "Đôn Hoàng";
                case "hotan": return "Hòa Điền";
                case "samarkand": return "Samarkand";
                case "constantinople": return "Constantinople";
                case "europe": return "Châu Âu";
                case "boss": return "Săn Boss";
                default: return "Tơ Lụa";
            }
        }
        /// <summary>
        /// Cities are searched in database order, and the first NPC whose code matches ignoring
        /// case is returned as its name followed by the city name in parentheses. If no city has
        /// the code, the raw code is returned. Null or empty input gets a generic label.
        /// </summary>
        private static string ResolveNpcDisplayName(string npcCode)
        {
            if (string.IsNullOrEmpty(npcCode)) return "NPC Thành thị";
            var db = RensarenWorldDatabase.Instance;
            foreach (var city in db.Cities)
            {
                // Find runs once per city, so the cost grows with the number of cities times the
                // NPCs in each.
                var npc = db.GetCityNpcs(city.id).Find(n => string.Equals(n.code, npcCode, StringComparison.OrdinalIgnoreCase));
                if (npc != null) return $"{npc.name} ({city.name})";
            }
            return npcCode;
        }
    }
}
