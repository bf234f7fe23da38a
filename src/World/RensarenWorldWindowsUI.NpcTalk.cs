/*
 * Builds the conversation window shown when the player talks to an NPC, and rebuilds it from
 * scratch on every call. A few fields act as a small state machine: _activeNpc, _npcTalkQuestId,
 * _npcTalkJobSubMode, _npcTalkFeedback and _activeShop. Every button callback changes one or more
 * of them and then calls RenderNpcTalkWindow again, or hands off to another window. A non-zero
 * quest id shows a quest detail pane. A non-zero job sub-mode on an association NPC shows a join,
 * leave or alias panel. Otherwise a greeting and a list of menu buttons are built, chosen by the
 * NPC's code, role and shop group and by the character's quest progress and job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.World;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The window's content depends only on the current field values and the character data, so
        /// any callback can change state and call this method to refresh. Both early-return views
        /// (quest detail and job sub-panel) skip the localization dirty mark at the end; only the
        /// full menu view reaches it.
        /// </summary>
        private void RenderNpcTalkWindow()
        {
            // Nothing can be drawn without an NPC and a body container. A null character is
            // allowed past this point, and each section that needs character data checks ch
            // itself.
            if (_activeNpc == null || _npcTalkBody == null) return;
            // ch is null when the world, its stats or the character data is missing. The quest,
            // job and menu-quest sections are then skipped, and the storage label shows 0 items.
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;

            // Every render starts from an empty body. Without this, each re-render would stack a
            // second frame and button list on top of the first.
            ClearChildren(_npcTalkBody);
            if (_npcTalkTitleText != null) _npcTalkTitleText.text = _activeNpc.name;

            // The frame fills the body with a 3px inset on each side. If the tile sprite loads,
            // the solid dark colour is replaced by a white-tinted tiled image; otherwise the flat
            // colour stays.
            RectTransform npcFrame = _hud.MakeBox(_npcTalkBody, "GDR_NW_NPCTALK", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.050f, 0.055f, 0.065f, 0.98f));
            npcFrame.offsetMin = new Vector2(3f, 3f); npcFrame.offsetMax = new Vector2(-3f, -3f);
            Sprite npcBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            if (npcBg != null) { Image im = npcFrame.GetComponent<Image>(); im.sprite = npcBg; im.type = Image.Type.Tiled; im.color = Color.white; }
            AddEdgeFrame(npcFrame, "interface/npc/npc_conversation_window_", 14, 14);

            // If in Quests mode, render quest details
            if (_npcTalkQuestId > 0 && ch != null)
            {
                // This is a linear search over every quest definition, and the first definition
                // with a matching id wins.
                RensarenQuestDef q = db.Quests.Find(delegate (RensarenQuestDef qd) { return qd.id == _npcTalkQuestId; });
                if (q != null)
                {
                    // A null entry means the character has no progress record for this quest,
                    // which is what canAccept requires.
                    RensarenQuestProgressEntry sQ = ch.quests.Find(delegate (RensarenQuestProgressEntry entry) { return entry.questId == _npcTalkQuestId; });
                    bool isTurnInNpc = string.Equals(q.deliverNpcCode, _activeNpc.code, StringComparison.OrdinalIgnoreCase);
                    // State 2 allows turn-in here whatever the NPC is. State 1 allows it only for
                    // "talk" quests and only at the delivering NPC. For example, a talk quest in
                    // state 1 opened at its giver gives no turn-in button.
                    bool canTurnIn = sQ != null && (sQ.state == 2 || (q.questType == "talk" && sQ.state == 1 && isTurnInNpc));
                    // sQ must be null here while canTurnIn needs it non-null, so at most one of
                    // the two flags is true. The action button label and callback therefore never
                    // conflict.
                    bool canAccept = sQ == null && RensarenWorldDatabase.IsQuestEligibleForRace(q, ch) && ch.level >= q.minLevel && RensarenWorldDatabase.IsQuestPrereqMet(q, ch);

                    // Premium parchment quest details pane
                    Sprite paper = UiSp("interface/guide/gd_paper_02.png");
                    // The pane is inset 10px inside the frame. It uses a white tint when the
                    // parchment sprite exists, so the sprite shows in its own colours, and a flat
                    // parchment colour otherwise.
                    RectTransform pBg = _hud.MakeBox(npcFrame, "GDR_NPCTALK_QUESTBG", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, (paper != null) ? Color.white : new Color(0.86f, 0.80f, 0.66f, 0.98f));
                    pBg.offsetMin = new Vector2(10f, 10f); pBg.offsetMax = new Vector2(-10f, -10f);
                    if (paper != null) pBg.GetComponent<Image>().sprite = paper;

                    Sprite titleSpr = UiSp("interface/quest/qst_subwindow_title.png");
                    // The later offsets override the anchored position: the strip runs from 14px
                    // to 42px below the pane's top edge, giving a 28px tall bar inset 14px at each
                    // side.
                    RectTransform qTitle = _hud.MakeBox(pBg, "GDR_NPCTALK_QUESTBG_TITLE", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -14f), new Vector2(0f, 28f), (titleSpr != null) ? Color.white : new Color(0.24f, 0.16f, 0.08f, 0.92f), 1f, true);
                    qTitle.offsetMin = new Vector2(14f, -42f); qTitle.offsetMax = new Vector2(-14f, -14f);
                    if (titleSpr != null) qTitle.GetComponent<Image>().sprite = titleSpr;

                    Text qH = _hud.MakeText(qTitle, "QT", Vector2.zero, Vector2.zero, 12, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f), true);
                    qH.rectTransform.anchorMin = Vector2.zero; qH.rectTransform.anchorMax = Vector2.one; qH.rectTransform.offsetMin = new Vector2(8f, 0f); qH.rectTransform.offsetMax = new Vector2(-8f, 0f);
                    qH.fontStyle = FontStyle.Bold; qH.text = q.title;

                    // The box has a fixed 304px width and wraps lines. Vertical overflow lets a
                    // long objective text run below the 250px box instead of being cut off.
                    Text qDescText = _hud.MakeText(pBg, "QDesc", new Vector2(18f, -52f), new Vector2(304f, 250f), 11, TextAnchor.UpperLeft, new Color(0.16f, 0.11f, 0.06f, 1f));
                    qDescText.horizontalOverflow = HorizontalWrapMode.Wrap; qDescText.verticalOverflow = VerticalWrapMode.Overflow;
                    qDescText.supportRichText = true;
                    // The N0 format inserts group separators using the current culture, so a
                    // reward of 12500 is shown like "12,500" with no decimals.
                    qDescText.text = string.Format("<b>Yêu cầu cấp độ:</b> Cấp {0}\n\n", q.minLevel)
                        + "<b>Mục tiêu:</b>\n" + q.objectiveText + "\n\n"
                        + string.Format("<b>Phần thưởng:</b>\n• Kinh nghiệm: <b>{0:N0}</b>\n• Điểm kỹ năng (SP): <b>{1:N0}</b>\n• Vàng: <b>{2:N0}</b>", q.expReward, q.spReward, q.goldReward);

                    // The id is copied into a local because the callback clears _npcTalkQuestId
                    // before it would otherwise be read.
                    int capQid = q.id;
                    // The action button appears only when the quest can be accepted or turned in.
                    // The back button always appears, so the pane can always be left.
                    if (canTurnIn || canAccept)
                        MakePk2ComButton(pBg, "BtnQuestAct", new Vector2(56f, -338f), new Vector2(106f, 26f), canTurnIn ? "Hoàn thành" : "Nhận nhiệm vụ", delegate {
                            if (canTurnIn) TurnInQuest(capQid);
                            else if (canAccept) AcceptQuest(capQid);
                            // Resetting the id before re-rendering returns the window to the
                            // normal menu, which now reflects the changed quest state.
                            _npcTalkQuestId = 0; RenderNpcTalkWindow();
                        });
                    MakePk2ComButton(pBg, "BtnQuestBack", new Vector2(174f, -338f), new Vector2(96f, 26f), "Quay lại", delegate { _npcTalkQuestId = 0; RenderNpcTalkWindow(); });
                    // The detail pane replaces the whole menu, so nothing below is built in this
                    // mode.
                    return;
                }
                // A stored id with no matching definition is cleared, and the normal menu is drawn
                // instead of an empty pane.
                _npcTalkQuestId = 0; // fallback if quest didn't resolve
            }

            // All rows that follow, from the greeting and buttons to feedback and sub-panels, are
            // placed under talkContent inside a 326x366 scroll area.
            Transform talkContent; MakeScrollList(npcFrame, new Vector2(18f, -18f), new Vector2(326f, 366f), out talkContent, false, new Vector2(), true);
            // A fresh state object is made on every render, holding this render's content
            // container and character.
            _npcTalk = new NpcTalkState { owner = this, talkContent = talkContent, ch = ch };
            // The viewport's image is made fully transparent so the tiled frame behind it shows
            // through.
            Image c = talkContent.parent.GetComponent<Image>(); // viewport
            if (c != null) c.color = new Color(0f, 0f, 0f, 0f);
            VerticalLayoutGroup lay = talkContent.GetComponent<VerticalLayoutGroup>();
            // The layout group stacks rows vertically with 3px spacing, and the padding keeps them
            // off the viewport edges.
            if (lay != null) { lay.padding = new RectOffset(4, 6, 4, 8); lay.spacing = 3f; }

            // ─── Prose greeting — wrapped to the viewport; fits + scrolls ───
            string city = _hud.World?.CurrentCity?.name ?? "Con Đường Tơ Lụa";
            // A custom greeting is converted to rich text. An empty or null greeting is replaced
            // by a default line that names the current city, or the fallback name when no city is
            // set.
            string greet = string.IsNullOrEmpty(_activeNpc.greeting) ? "Xin chào lữ khách! Ta có thể giúp gì cho ngươi tại " + city + "?" : SanitizeSml2ToRichText(_activeNpc.greeting);
            { GameObject gObj = new GameObject("GreetingProse"); gObj.transform.SetParent(talkContent, false);
              Text gt = gObj.AddComponent<Text>(); gt.font = _font; gt.fontSize = 11;
              gt.lineSpacing = 1.24f;
              gt.alignment = TextAnchor.UpperLeft; gt.horizontalOverflow = HorizontalWrapMode.Wrap; gt.verticalOverflow = VerticalWrapMode.Overflow;
              gt.supportRichText = true;
              gt.color = new Color(0.93f, 0.91f, 0.84f, 1f); gt.text = greet; gt.raycastTarget = false;
              gObj.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize; }
            { GameObject gThin = new GameObject("TalkGap"); gThin.transform.SetParent(talkContent, false);
              gThin.AddComponent<LayoutElement>().preferredHeight = 14f; }

            // ─── Dynamic Giver/Turn-in Quests & Storage Quest Indicators ───
            if (ch != null)
            {
                // The loop looks only at quests that this NPC gives or takes delivery of, and that
                // the character's race may take.
                foreach (RensarenQuestDef q in db.Quests)
                {
                    if (!RensarenWorldDatabase.IsQuestEligibleForRace(q, ch)) continue;
                    bool isGiver = string.Equals(q.giverNpcCode, _activeNpc.code, StringComparison.OrdinalIgnoreCase);
                    bool isTurnIn = string.Equals(q.deliverNpcCode, _activeNpc.code, StringComparison.OrdinalIgnoreCase);
                    if (!isGiver && !isTurnIn) continue;

                    int qid = q.id;
                    RensarenQuestProgressEntry sQ = ch.quests.Find(delegate (RensarenQuestProgressEntry entry) { return entry.questId == qid; });
                    // Unlike the detail pane, state 2 also requires this NPC to be the deliverer.
                    // A state-2 quest therefore lists a turn-in entry only at its delivering NPC.
                    bool canTurnIn = sQ != null && isTurnIn && (sQ.state == 2 || (q.questType == "talk" && sQ.state == 1));
                    // An entry to accept appears only at the giver, only for quests the character
                    // has not started, and only once the level and prerequisites are met.
                    bool canAccept = sQ == null && isGiver && ch.level >= q.minLevel && RensarenWorldDatabase.IsQuestPrereqMet(q, ch);

                    if (canTurnIn || canAccept)
                    {
                        // Turn-in entries are green with "[?]" and accept entries are yellow with
                        // "[!]". Clicking either one only stores the quest id and re-renders,
                        // which opens the detail pane where the actual action happens.
                        AddNpcMenuButton(canTurnIn ? "#6bff92" : "#ffe052", canTurnIn ? "<b>[?]</b>" : "<b>[!]</b>",
                            canTurnIn ? "Hoàn thành nhiệm vụ: " + q.title : string.Format("Nhiệm vụ (Cấp {0}): {1}", q.minLevel, q.title),
                            canTurnIn ? new Color(0.55f, 1f, 0.68f, 1f) : new Color(1f, 0.92f, 0.52f, 1f),
                            delegate { _npcTalkQuestId = qid; RenderNpcTalkWindow(); });
                    }
                }

                // Menu: inventory expansion quest link
                string npcCodeU = (_activeNpc.code ?? "").ToUpperInvariant();
                // The code is upper-cased first, so this substring test ignores case. An NPC whose
                // code contains either word gets the inventory expansion link.
                if (npcCodeU.Contains("WAREHOUSE") || npcCodeU.Contains("ADVICE"))
                {
                    // Race 1 uses quest 306 and every other race uses quest 304.
                    int expQid = (ch.race == 1) ? 306 : 304;
                    RensarenQuestProgressEntry expQP = ch.quests.Find(delegate (RensarenQuestProgressEntry entry) { return entry.questId == expQid; });
                    // The link stays listed while the quest is missing from progress or in any
                    // state below 3. If the database has no definition for the id, the detail pane
                    // falls back to the menu.
                    if (expQP == null || expQP.state < 3) // Not yet turned in
                    {
                        string storyDesc = (ch.race == 1) ? "Mở rộng Túi đồ (+10 ô): Tự đi gặp Chủ tiệm tạp hóa Bajel" : "Mở rộng Túi đồ (+10 ô): Tự đi gặp Chủ tiệm tạp hóa Jinjin";
                        AddNpcMenuButton("#ffe052", "<b>[!]</b>", storyDesc,
                            new Color(1f, 0.92f, 0.56f, 1f), delegate { _npcTalkQuestId = expQid; RenderNpcTalkWindow(); });
                    }
                }
            }

            // ─── Storage / Warehouse Interaction Button ───
            bool isStorageRole = _activeNpc.role == "storage" || _activeNpc.role == "warehouse";
            if (isStorageRole)
            {
                // The label counts stored entries against a fixed 150, and shows 0 when there is
                // no character or storage list.
                AddNpcMenuButton("#86e0ff", "◆", string.Format("Sử dụng Kho cá nhân ({0}/150 ô)", ch?.storageItems?.Count ?? 0),
                    new Color(0.76f, 0.95f, 1f, 1f), delegate { OpenNpcStorageMode(); });

                AddNpcMenuButton("#86e0ff", "◆", "Sử dụng Kho Bang hội",
                    new Color(0.76f, 0.95f, 1f, 1f), delegate { OpenInventoryMode(1); });
            }

            // ─── Job Association (Professional Association) Guild Control ───
            string npcCodeUpper = (_activeNpc.code ?? "").ToUpperInvariant();
            string sgUpper = (_activeNpc.shopGroup ?? "").ToUpperInvariant();
            // The upper-cased code and shop group are matched by substring, so these checks ignore
            // case.
            bool isMerchantGuild = npcCodeUpper.Contains("_DOCTOR") || npcCodeUpper.Contains("_MERCHANT") || npcCodeUpper.Contains("_DESIGNER") || sgUpper.Contains("_TRADER");
            bool isHunterGuild = npcCodeUpper.Contains("_GENARAL_SW") || npcCodeUpper.Contains("_HUNTER") || npcCodeUpper.Contains("_MINISTER") || sgUpper.Contains("_HUNTER");
            bool isThiefGuild = npcCodeUpper.Contains("_THIEF") || sgUpper.Contains("_THIEF");
            bool isTradingPostGuild = npcCodeUpper.Contains("_SPECIAL") || sgUpper.Contains("_SPECIAL");

            // Merchant is tested first, then hunter, then thief. A code containing both
            // "_MERCHANT" and "_HUNTER" resolves to 1. The trading post flag is kept out of this
            // value and is used only when no association matched.
            int assocJobType = isMerchantGuild ? 1 : (isHunterGuild ? 3 : (isThiefGuild ? 2 : 0));

            // The sub-panel is shown only for an association NPC with a sub-mode of 1, 2 or 3. It
            // ends with a return, so the regular menu is hidden while it is open.
            if (assocJobType != 0 && _npcTalkJobSubMode > 0 && ch != null)
            {
                string jnm = RensarenJobTradeSystem.GetJobNameVi(assocJobType);
                // The system may be null. The confirm callbacks then take their failure branch
                // with an empty message.
                var jtSys = _hud.World?.JobTrade;

                RectTransform subBox = _hud.MakeBox(talkContent, "JobSubPanel", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(0f, 226f), new Color(0.055f, 0.062f, 0.078f, 0.96f), 1f, true);
                // Explicit height so the layout group allocates the full 226px panel.
                subBox.gameObject.AddComponent<LayoutElement>().preferredHeight = 226f;
                // A gold border marks the panel as a separate block inside the scroll list.
                _hud.AddGoldBorder(subBox, new Color(0.76f, 0.65f, 0.34f, 0.9f));

                if (_npcTalkJobSubMode == 1)
                {
                    // The fee and the cooldown result are worked out once at render time and
                    // captured by the confirm callback. A level change after rendering does not
                    // change the fee charged.
                    long fee = RensarenJobTradeSystem.GetJobJoinFeeGold(ch.level);
                    bool inCd = RensarenJobTradeSystem.IsInJobLeaveCooldown(ch, out System.TimeSpan cdRem);
                    Text jhT = _hud.MakeText(subBox, "JH", new Vector2(10f, -10f), new Vector2(292f, 22f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.56f, 1f), true);
                    jhT.fontStyle = FontStyle.Bold; jhT.text = "Gia nhập Hiệp hội " + jnm;

                    Text jbT = _hud.MakeText(subBox, "JB", new Vector2(12f, -38f), new Vector2(288f, 118f), 10, TextAnchor.UpperLeft, new Color(0.94f, 0.92f, 0.86f, 1f));
                    jbT.supportRichText = true;
                    // While the leave cooldown is active, the body shows only the remaining time
                    // and no confirm button is made. Otherwise it lists the level requirement, the
                    // fee and the single-association rule.
                    jbT.text = inCd ? "<color=#ff8478>Không thể gia nhập Hiệp hội nghề nghiệp trong vòng 7 ngày sau khi rời nghề!</color>\n\nThời gian chờ còn lại: <color=#ffd866><b>" + RensarenJobTradeSystem.FormatDurationVi(cdRem) + "</b></color>" : 
                              "Bạn có muốn gia nhập <b>Hiệp hội " + jnm + "</b> không?\n\n" +
                              string.Format("• Yêu cầu tối thiểu: <b>Cấp 20</b> (Hiện tại: Cấp {0})\n", ch.level) +
                              string.Format("• Lệ phí gia nhập theo cấp: <color=#ffd866><b>{0:N0} Vàng</b></color>\n", fee) +
                              "• Chỉ có thể gia nhập một hiệp hội nghề nghiệp duy nhất.";

                    if (!inCd)
                    {
                        MakePk2ComButton(subBox, "BtnJobJoinOk", new Vector2(46f, -176f), new Vector2(106f, 26f), "Xác nhận", delegate {
                            string canMsg = "";
                            // Eligibility is checked before gold, so an ineligible character sees
                            // the system's reason even when short of gold.
                            if (jtSys != null && jtSys.IsEligibleToJoinJob(ch, out canMsg))
                            {
                                if (ch.gold >= fee)
                                {
                                    // Gold is deducted and every job counter is reset to zero, so
                                    // a new member starts with no activity or contribution carried
                                    // over.
                                    ch.gold -= fee;
                                    ch.jobType = assocJobType;
                                    ch.jobName = jnm;
                                    // Type 1 members start at grade 1 and the other types at grade
                                    // 0.
                                    ch.jobGrade = (assocJobType == 1) ? 1 : 0;
                                    ch.jobActivity = 0;
                                    ch.jobContributionPts = 0;
                                    ch.weeklyJobActivity = 0;
                                    ch.jobWeeklyContributionPts = 0;

                                    // Issue Professional Equipment & Mineral Collection Quiver
                                    int paySceneId = (assocJobType == 1) ? 24669 : (assocJobType == 2 ? 24709 : 24669);
                                    string payKr = (assocJobType == 1) ? "몬스터혼의 집 꾸러미" : (assocJobType == 2 ? "오리하르콘 주머니" : "비트 주머니");
                                    // Adds up to 15 single items but stops once the inventory
                                    // holds 45 entries; e.g. with 40 entries only 5 are added.
                                    for (int i = 0; i < 15; i++)
                                    {
                                        if (ch.inventory.Count >= 45) break;
                                        ch.inventory.Add(new RensarenInvItemEntry { itemId = paySceneId, count = 1 });
                                    }
                                    // Join, leave and the end of this block all turn movement
                                    // tracking off.
                                    ch.moveTrackingActive = false;
                                    bool isRealTrader = (assocJobType == 1);
                                    // Type 1 gets a longer welcome message that mentions the pack
                                    // animal and the M / J keys; the other types get a generic
                                    // one.
                                    _npcTalkFeedback = isRealTrader ? "<color=#88ff99><b>Chào mừng bạn! Đây là cờ 'Đi buôn' của tôi! Cầm lấy thú thồ và đặc sản đi trên đường dài nhé!</b>\n• Nhận được Thú Thồ Hàng (COS) và Đặc Sản Nội Địa.\n• Dùng Phím M / J để mở Sổ Nghề Nghiệp COS, gọi/trả COS và bắt đầu đi buôn giao thương kiếm tiền!</color>"
                                                                     : "<color=#88ff99><b>Chúc mừng bạn đã gia nhập thành công " + jnm + "!</b>\n• Nhận trang phục Nghề & Túi đá Mineral Collection Quiver.</color>";
                                } else {
                                    _npcTalkFeedback = string.Format("<color=#ff8478><b>Thất bại:</b> Không đủ Vàng để đóng lệ phí gia nhập (Cần {0:N0} Vàng).</color>", fee);
                                }
                            } else {
                                _npcTalkFeedback = string.Format("<color=#ff8478><b>Thất bại:</b> {0}</color>", canMsg);
                            }
                            // Every outcome returns to the menu. The feedback set above is then
                            // drawn at the top of the rebuilt menu, and the world view is
                            // refreshed after the window.
                            _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); _hud.RefreshWorldNow();
                        });
                    }
                    // The back button clears the sub-mode and re-renders without changing any
                    // character data.
                    MakePk2ComButton(subBox, "BtnJobJoinBack", new Vector2(164f, -176f), new Vector2(102f, 26f), "Quay lại", delegate { _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); });
                }
                else if (_npcTalkJobSubMode == 2)
                {
                    Text jhT = _hud.MakeText(subBox, "LH", new Vector2(10f, -10f), new Vector2(292f, 22f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.56f, 0.50f, 1f), true);
                    jhT.fontStyle = FontStyle.Bold; jhT.text = "Rời khỏi Hiệp hội " + jnm;

                    Text jbT = _hud.MakeText(subBox, "LB", new Vector2(12f, -38f), new Vector2(288f, 122f), 10, TextAnchor.UpperLeft, new Color(0.94f, 0.92f, 0.86f, 1f));
                    jbT.supportRichText = true;
                    jbT.text = "Bạn có chắc chắn muốn rời khỏi <b>Hiệp hội " + jnm + "</b>?\n\n" +
                               "<color=#ff9878>• Sau khi rời nghề, bạn KHÔNG THỂ gia nhập lại bất kỳ Hiệp hội nghề nghiệp nào trong vòng <b>7 ngày</b> (chuẩn Silkroad)!</color>\n" +
                               "• Cần tháo Trang phục Nghề và thu hồi Thú Thồ Hàng trước khi rời.";
                    MakePk2ComButton(subBox, "BtnJobLeaveOk", new Vector2(46f, -176f), new Vector2(106f, 26f), "Rời Hiệp hội", delegate {
                        string canMsg = "";
                        // The character is changed only when CanLeaveJob passes. Otherwise its
                        // message is shown as the failure reason.
                        if (jtSys != null && jtSys.CanLeaveJob(ch, out canMsg))
                        {
                            // Load base appearance human models from SceneID mapping
                            int bscene = (ch.gender == 1) ? 17375 : 17373; // European defaults
                            if (ch.race == 1) // Oriental Chinese
                                bscene = (ch.gender == 1) ? 17927 : 17437;

                            try
                            {
                                // The shared reader looks up the chosen scene id. On a match the
                                // body model becomes the upper-cased file name without extension,
                                // so a path ending in "char_base.bsr" gives "CHAR_BASE", and the
                                // id itself is kept as a string.
                                RENSARENTools.RensarenReader sr = RENSARENTools.Shared.GetReader();
                                if (sr.FindObjData(bscene) && sr.GetObjectScene(bscene, out RENSARENTools.SceneObjCommon com))
                                {
                                    ch.bodyModelCode = com.ObjectModel != null ? Path.GetFileNameWithoutExtension(com.ObjectModel).ToUpperInvariant() : "";
                                    ch.bodyModelCodeKr = bscene.ToString();
                                }
                            } catch {}

                            if (ch.slots.ContainsKey(3)) ch.slots.Remove(3); // chest
                            if (ch.slots.ContainsKey(6)) ch.slots.Remove(6); // legs
                            if (ch.slots.ContainsKey(7)) ch.slots.Remove(7); // feet

                            // The job fields are cleared in the same way as on joining, so a later
                            // join starts from zero.
                            ch.jobType = 0;
                            ch.jobName = "";
                            ch.jobGrade = 0;
                            ch.jobActivity = 0;
                            ch.jobContributionPts = 0;
                            ch.weeklyJobActivity = 0;
                            ch.jobWeeklyContributionPts = 0;
                            // The leave time is stored as UTC Unix milliseconds.
                            ch.lastJobLeaveMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            ch.moveTrackingActive = false;
                            _npcTalkFeedback = "<color=#ff8478><b>Bạn đã rời khỏi Hiệp hội nghề nghiệp. Giáp và thú thồ trang phục đã được tháo bỏ.</b></color>";
                        } else {
                            _npcTalkFeedback = string.Format("<color=#ff8478><b>Thất bại:</b> {0}</color>", canMsg);
                        }
                        _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); _hud.RefreshWorldNow();
                    });
                    MakePk2ComButton(subBox, "BtnJobLeaveBack", new Vector2(164f, -176f), new Vector2(102f, 26f), "Hủy bỏ", delegate { _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); });
                }
                else if (_npcTalkJobSubMode == 3)
                {
                    // An alias made only of whitespace counts as no alias. A first alias costs
                    // nothing and a change costs a level-based fee.
                    bool hasAlias = !string.IsNullOrWhiteSpace(ch.jobAlias);
                    long aliasFee = hasAlias ? RensarenJobTradeSystem.GetJobAliasModifyFeeGold(ch.level) : 0;

                    Text jhT = _hud.MakeText(subBox, "AH", new Vector2(10f, -10f), new Vector2(292f, 22f), 11, TextAnchor.MiddleCenter, new Color(0.76f, 0.94f, 1f, 1f), true);
                    jhT.fontStyle = FontStyle.Bold; jhT.text = hasAlias ? "Thay đổi Biệt danh " + jnm : "Tạo Biệt danh " + jnm;

                    Text jbT = _hud.MakeText(subBox, "AD", new Vector2(12f, -36f), new Vector2(288f, 62f), 9, TextAnchor.UpperLeft, new Color(0.92f, 0.90f, 0.84f, 1f));
                    jbT.supportRichText = true;
                    jbT.text = hasAlias ? string.Format("Biệt danh hiện tại: <color=#ffd866><b>{0}</b></color>\nBiệt danh chỉ hiển thị khi mặc Trang phục Nghề. Chi phí đổi: <color=#ffd866><b>{1:N0} Vàng</b></color>.", ch.jobAlias, aliasFee) : 
                                        "Nhập Biệt danh nghề nghiệp mới (2–20 ký tự). Biệt danh sẽ thay thế tên nhân vật khi bạn mặc Trang phục Nghề!";

                    // Native Input Field Box
                    RectTransform inpBox = _hud.MakeBox(subBox, "AliasInpBox", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -108f), new Vector2(264f, 26f), new Color(0.035f, 0.040f, 0.055f, 0.98f));
                    _hud.AddGoldBorder(inpBox, new Color(0.68f, 0.58f, 0.30f, 0.9f));
                    // A new InputField is created on each render and stored in the field, because
                    // the confirm callback reads the typed text from it at click time.
                    _npcTalkAliasInput = inpBox.gameObject.AddComponent<InputField>();
                    Text inpT = _hud.MakeText(inpBox, "Text", new Vector2(8f, -2f), new Vector2(248f, 22f), 11, TextAnchor.MiddleLeft, Color.white, false);
                    _npcTalkAliasInput.textComponent = inpT;
                    _npcTalkAliasInput.characterLimit = 20;
                    // The field is pre-filled with the current alias, or for a first alias with
                    // the character name followed by "_RENSAREN". A null name gives just the
                    // suffix.
                    _npcTalkAliasInput.text = hasAlias ? ch.jobAlias : ((ch.characterName ?? "") + "_RENSAREN");

                    MakePk2ComButton(subBox, "BtnAliasOk", new Vector2(46f, -166f), new Vector2(106f, 26f), hasAlias ? "Đổi Biệt danh" : "Tạo Biệt danh", delegate {
                        // The text is trimmed before validation. If the field is missing, an empty
                        // string is validated and fails with the validator's message.
                        string typedAlias = (_npcTalkAliasInput != null) ? _npcTalkAliasInput.text.Trim() : "";
                        string canMsg = "";
                        if (jtSys != null && jtSys.IsValidJobAlias(typedAlias, out canMsg))
                        {
                            // The gold check applies only when changing an existing alias, and the
                            // fee is deducted only in that case.
                            if (!hasAlias || ch.gold >= aliasFee)
                            {
                                if (hasAlias) ch.gold -= aliasFee;
                                ch.jobAlias = typedAlias;
                                ch.jobAliasChanged = true;
                                _npcTalkFeedback = "<color=#88ff99><b>" + (hasAlias ? "Đổi Biệt danh nghề nghiệp thành công!" : "Tạo Biệt danh nghề nghiệp thành công!") + "</b>\n• Đã lưu Biệt danh: <color=#ffd866><b>" + typedAlias + "</b></color>\n• Vui lòng khoác đồ mặc Trang phục Nghề (gõ /DRESS) để nhân vật xuất hiện Biệt danh nghề nghiệp.</color>";
                            } else {
                                _npcTalkFeedback = string.Format("<color=#ff8478><b>Thất bại:</b> Không đủ Vàng đổi Biệt danh (Cần {0:N0} Vàng).</color>", aliasFee);
                            }
                        } else {
                            _npcTalkFeedback = string.Format("<color=#ff8478><b>Thất bại:</b> {0}</color>", canMsg);
                        }
                        // This callback clears the sub-mode and refreshes the world but does not
                        // call RenderNpcTalkWindow itself.
                        _npcTalkJobSubMode = 0; _hud.RefreshWorldNow();
                    });
                    MakePk2ComButton(subBox, "BtnAliasBack", new Vector2(164f, -166f), new Vector2(102f, 26f), "Quay lại", delegate { _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); });
                }

                // In sub-panel mode the feedback is placed below the panel inside the same scroll
                // list.
                if (!string.IsNullOrEmpty(_npcTalkFeedback))
                {
                    GameObject fObj = new GameObject("JobFb"); fObj.transform.SetParent(talkContent, false);
                    Text fT = fObj.AddComponent<Text>(); fT.font = _font; fT.fontSize = 10; fT.supportRichText = true; fT.color = Color.white; fT.text = _npcTalkFeedback;
                    fObj.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }

                return;
            }

            // In menu mode the latest feedback, such as a join result or a ranking table, appears
            // above the menu buttons.
            if (!string.IsNullOrEmpty(_npcTalkFeedback))
            {
                GameObject fObj2 = new GameObject("JobFbTop"); fObj2.transform.SetParent(talkContent, false);
                Text fT2 = fObj2.AddComponent<Text>(); fT2.font = _font; fT2.fontSize = 10; fT2.supportRichText = true; fT2.color = Color.white; fT2.text = _npcTalkFeedback;
                fObj2.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            if (assocJobType != 0 && ch != null)
            {
                string jname = RensarenJobTradeSystem.GetJobNameVi(assocJobType);
                bool isMember = (ch.jobType == assocJobType);
                bool hasAlias = !string.IsNullOrWhiteSpace(ch.jobAlias);

                int rankSub = (assocJobType == 3) ? 1 : (assocJobType == 2 ? 2 : 0);

                // Members are offered leave and non-members join, judged only by whether the
                // character's job type equals this NPC's association. Each button clears the old
                // feedback before opening its sub-panel.
                if (!isMember) AddNpcMenuButton("#88ff99", "◆", "Gia nhập Hiệp hội " + jname, new Color(0.68f, 1f, 0.76f, 1f), delegate { _npcTalkJobSubMode = 1; _npcTalkFeedback = ""; RenderNpcTalkWindow(); });
                else AddNpcMenuButton("#ff9688", "◆", "Rời khỏi Hiệp hội " + jname, new Color(1f, 0.74f, 0.68f, 1f), delegate { _npcTalkJobSubMode = 2; _npcTalkFeedback = ""; RenderNpcTalkWindow(); });

                AddNpcMenuButton("#86e0ff", "◆", (hasAlias ? "Thay đổi biệt danh " : "Tạo biệt danh ") + jname, new Color(0.76f, 0.94f, 1f, 1f), delegate { _npcTalkJobSubMode = 3; _npcTalkFeedback = ""; RenderNpcTalkWindow(); });

                // The ranking is built into the feedback text when clicked. The sub-mode is reset
                // so the table shows at the top of the menu.
                AddNpcMenuButton("#ffe066", "★", "Bảng xếp hạng - Hoạt động " + jname, new Color(1f, 0.92f, 0.54f, 1f), delegate { 
                    var ranks = RensarenJobTradeSystem.GetJobActivityRanking();
                    _npcTalkFeedback = RensarenJobTradeSystem.BuildJobRankingText(ranks, "<b>Top Hoạt động Nghề nghiệp</b>");
                    _npcTalkJobSubMode = 0; RenderNpcTalkWindow();
                });

                // Only associations 1 and 3 get the weekly contribution ranking, and each has its
                // own label.
                if (assocJobType == 1 || assocJobType == 3)
                {
                    string lbl2 = (assocJobType == 1) ? "Bảng xếp hạng - Đóng góp tuần (Thương nhân)" : "Bảng xếp hạng - Cống hiến tuần (Bảo tiêu)";
                    AddNpcMenuButton("#ffe066", "★", lbl2, new Color(1f, 0.92f, 0.54f, 1f), delegate { 
                        var ranks = RensarenJobTradeSystem.GetJobContributionRanking();
                        _npcTalkFeedback = RensarenJobTradeSystem.BuildJobRankingText(ranks, "<b>Top Đóng góp Nghề nghiệp</b>");
                        _npcTalkJobSubMode = 0; RenderNpcTalkWindow();
                    });
                }

                if (assocJobType == 3)
                {
                    // The time until the next weekly reset is computed at render time, so the
                    // label does not update until the window is rebuilt.
                    var nextReset = RensarenJobTradeSystem.GetTimeUntilNextWeeklyReset();
                    AddNpcMenuButton("#7effa2", "✦", "Nhận phần thưởng hoạt động tuần này (Kỳ sau: " + RensarenJobTradeSystem.FormatDurationVi(nextReset) + ")", new Color(0.74f, 1f, 0.8f, 1f), delegate { 
                        var jtSys = _hud.World?.JobTrade;
                        string claimFeedback = "";
                        // Without the system, a default value is used whose JobType is zero. That
                        // sends the flow to the else branch, which shows claimFeedback, still
                        // empty in that case.
                        var stats = jtSys != null ? jtSys.PullAndResetWeeklyJobStats(ch, out claimFeedback) : default(RensarenJobTradeSystem.WeeklyRewardTiers);
                        if (stats.JobType != 0 && jtSys != null)
                        {
                            // The medal line adds the trader, hunter and ally medal counts into
                            // one number.
                            var rew = jtSys.CalculateWeeklyRewards(stats);
                            _npcTalkFeedback = "<color=#ffd866><b>Tổng kết Hoạt động Săn Bắn Tuần trước:</b></color>\n" +
                                               string.Format("• Thưởng Vàng: <color=#ffd866>{0:N0}</color>\n", rew.GrantedGold) +
                                               string.Format("• Thưởng Huy chương Hiệp hội: <color=#a8e8ff>{0:N0}</color>\n", rew.TraderMedals + rew.HunterMedals + rew.AllyMedals) +
                                               string.Format("• Thưởng Trang bị Nghề: <color=#66ddff>{0}</color>\n", rew.SpecialItemName);
                        } else {
                            _npcTalkFeedback = claimFeedback;
                        }
                        _npcTalkJobSubMode = 0; _hud.RefreshWorldNow(); RenderNpcTalkWindow(); 
                    });
                }

                AddNpcMenuButton("#c4d8f2", "◈", "Xem thông tin nghề nghiệp trước đây (Phím J)", new Color(0.84f, 0.92f, 1f, 1f), delegate { 
                    // A character with no active profession and an empty history gets a notice and
                    // the menu re-renders. Otherwise the window switches to the book view and
                    // returns before re-rendering this window.
                    if (!ch.profession.active && ch.profession.history.Count == 0) {
                        _npcTalkFeedback = "<b>Thông báo:</b> Bạn chưa từng có nghề nghiệp phụ nào."; 
                    } else {
                        _npcBookFeedbackNextMs = 0; _activeShop = null; _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; RenderNpcBookWindow();
                        return;
                    }
                    _npcTalkJobSubMode = 0; RenderNpcTalkWindow(); 
                });
            }
            else if (isTradingPostGuild)
            {
                // These trading post entries appear only when the NPC matched no association,
                // because this is the else branch of the association test.
                AddNpcMenuButton("#ffe066", "★", "Xem Bảng Giá & Lợi Nhuận Đặc Sản Liên Thành (1★–5★)", new Color(1f, 0.92f, 0.48f, 1f), delegate { _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; OpenTradingPostPrice1of2(); });
                AddNpcMenuButton("#8cf0b8", "◈", "Chế tạo Đá Quang Minh & Trang bị Nghề", new Color(0.76f, 0.98f, 0.84f, 1f), delegate { _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; OpenTradingPostCraft1of2(); });
                // The COS slot capture is reset to -1 before the list window opens.
                AddNpcMenuButton("#90dcff", "▸", "Quản lý & Triệu hồi Thú Thồ Hàng (COS)", new Color(0.78f, 0.94f, 1f, 1f), delegate { _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; _cosMgmtSlotCapture = -1; OpenCosListWindow(); });
            }

            // ─── Dynamic Teleport & World Map Travel Destinations ───
            bool isFerry = (_activeNpc.role == "ferry" || _activeNpc.role == "flyship");
            if (isFerry)
            {
                // A ferry NPC without a dock record gets no travel buttons at all.
                RensarenFerryDockDef srcDock = db.GetFerryDockByNpcObjId(_activeNpc.objId);
                if (srcDock != null)
                {
                    // Each outgoing link whose destination dock resolves becomes a button; links
                    // to unknown docks are skipped.
                    List<RensarenFerryLinkDef> links = db.GetFerryLinksFrom(srcDock.tpId);
                    string tripLabel = (srcDock.kind == "flyship") ? "Đi phi thuyền tới" : (srcDock.kind == "harbor" ? "Lên tàu biển tới" : "Đi đò / thuyền tới");
                    for (int j = 0; j < links.Count; j++)
                    {
                        RensarenFerryLinkDef cur = links[j];
                        RensarenFerryDockDef dstDock = db.GetFerryDockByTpId(cur.dstTpId);
                        if (dstDock != null)
                        {
                            // The copies are declared inside the loop body, so each button's
                            // callback keeps its own route instead of sharing the loop variable.
                            int capFee = cur.fee;
                            int capMinLv = cur.minLevel;
                            RensarenFerryDockDef capSrc = srcDock;
                            RensarenFerryDockDef capDst = dstDock;
                            // The level suffix appears only for a positive minimum. Fee 1500 with
                            // level 30 gives "(1,500 Vàng • Cấp 30+)", and level 0 gives "(1,500
                            // Vàng)".
                            string lvLbl = capMinLv > 0 ? string.Format(" • Cấp {0}+", capMinLv) : "";
                            AddNpcMenuButton("#7ae8ff", "⛵", string.Format("{0} {1} ({2:N0} Vàng{3})", tripLabel, dstDock.name, capFee, lvLbl),
                                new Color(0.74f, 0.96f, 1f, 1f), delegate { _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; OpenFerryRouteList(capSrc, capDst); });
                        }
                    }

                    string lbl = (srcDock.kind == "flyship") ? "Mở Bảng Vé Phi Thuyền (Xem tuyến & giá vé)" : (srcDock.kind == "harbor" ? "Mở Bảng Vé Bến Cảng Viễn Dương" : "Mở Bảng Vé Bến Đò / Bến Thuyền");
                    AddNpcMenuButton("#ffe070", "◈", lbl, new Color(1f, 0.93f, 0.62f, 1f), delegate { _npcTalkJobSubMode = 0; _npcTalkFeedback = ""; OpenFerryBook(); });
                }
            }
            else if ((_activeNpc.role == "teleport" || (_activeNpc.code != null && _activeNpc.code.StartsWith("GATE_", StringComparison.OrdinalIgnoreCase))) && _hud.World?.CurrentCity != null)
            {
                RensarenCityDef curCity = _hud.World.CurrentCity;
                // The bind button shows a saved marker when the character's resurrect city is
                // already this city.
                bool isBound = (ch != null && ch.resurrectCityId == curCity.id);
                AddNpcMenuButton("#7effa2", "✦", isBound ? "Chỉ định làm điểm hồi thành / hồi sinh <color=#88ffaa>(Đang lưu)</color>" : "Chỉ định làm điểm hồi thành / hồi sinh", new Color(0.78f, 1f, 0.84f, 1f), delegate { BindReturnScroll(); _npcTalkFeedback = ""; RenderNpcTalkWindow(); });
                List<RensarenTeleportLinkDef> links = db.GetTeleportDestinations(curCity.gateId);
                for (int j = 0; j < links.Count; j++)
                {
                    RensarenTeleportLinkDef cur = links[j];
                    RensarenCityDef dst = db.GetCityByGate(cur.dstGateId);
                    if (dst != null)
                    {
                        int capDstId = dst.id;
                        int capFee = cur.fee;
                        int capMinLv = cur.minLevel;
                        string lvLbl = capMinLv > 0 ? string.Format(" • Cấp {0}+", capMinLv) : "";
                        AddNpcMenuButton("#7ae8ff", "▸", string.Format("Di chuyển tới khu vực {0} ({1:N0} Vàng{2})", dst.name, capFee, lvLbl),
                            new Color(0.74f, 0.95f, 1f, 1f), delegate {
                                // The character is read again at click time rather than taken from
                                // the render, so the checks use current level and gold.
                                var cch = _hud.World?.Stats?.CharData;
                                // The level check comes before the gold check. With no character,
                                // the level check is skipped and the gold check fails, so the "not
                                // enough gold" message is shown.
                                if (cch != null && cch.level < capMinLv) {
                                    _npcTalkFeedback = string.Format("<color=#ff7c78><b>Thất bại:</b> Bạn cần đạt <color=#ffd751>Cấp {0}</color> trở lên mới được sử dụng Cánh cổng không gian này!</color>", capMinLv);
                                    RenderNpcTalkWindow(); return;
                                }
                                if (cch != null && cch.gold >= capFee) {
                                    cch.gold -= capFee;
                                    // After gold is deducted, the location changes and the NPC
                                    // list is synced to the new city before the window hides.
                                    if (_hud.World != null) _hud.World.SetLocation(capDstId, -1);
                                    SyncActiveNpcsForCurrentCity();
                                    _npcTalkFeedback = string.Format("<color=#88ff9c><b>Thành công:</b> Đã sử dụng Cánh cổng không gian, Dịch chuyển tới <color=#ffd751>{0}</color> thành công!</color>", dst.name);
                                    AddLocalChat("Hệ thống", "Đã Dịch chuyển tới " + dst.name + " thành công.", "notice", null);
                                    Hide();
                                } else {
                                    _npcTalkFeedback = string.Format("<color=#ff7c78><b>Thất bại:</b> Không đủ Vàng! Lệ phí: {0:N0} Vàng.</color>", capFee);
                                    RenderNpcTalkWindow();
                                }
                            });
                    }
                }
                AddNpcMenuButton("#ffe070", "◈", "Mở Bảng Dịch Chuyển Đầy Đủ (Cánh Cổng Không Gian)", new Color(1f, 0.93f, 0.62f, 1f), delegate { _npcTalkFeedback = ""; OpenGlobalTeleportRootWindow(); });
            }

            // Guild NPCs get a button that clears the body and writes a static info page directly
            // into it. It does not re-render this window, so the menu stays gone until another
            // render.
            if (_activeNpc.code != null && _activeNpc.code.IndexOf("_GUILD", StringComparison.OrdinalIgnoreCase) >= 0) AddNpcMenuButton("#ffe070", "◆", "Quản lý Bang hội & Hội quán", new Color(1f, 0.93f, 0.64f, 1f), delegate { _npcTalkFeedback = ""; _activeShop = null; if (_npcTalkShopLbl != null) _npcTalkShopLbl.text = "Bang hội & Kho hội"; if (_npcTalkBody != null) { ClearChildren(_npcTalkBody); _hud.MakeText(_npcTalkBody, "BD", new Vector2(16f, -20f), new Vector2(316f, 30f), 12, TextAnchor.MiddleLeft, new Color(1f, 0.90f, 0.54f, 1f)).text = "Thông tin Bang hội & Hội quán"; _hud.MakeText(_npcTalkBody, "BT", new Vector2(16f, -60f), new Vector2(316f, 296f), 10, TextAnchor.UpperLeft, Color.white).text = "Đăng ký tạo bang hội / Gia nhập bang hội (Subwindow Layout):\n- Thợ thủ công & Thương nhân (guild_m2): Bang hội Đồng minh Thương gia (Alliance Merchant Guild).\n- Thợ rèn trang bị & Chế phẩm (item_m2): Bang hội Những người Gìn giữ (Keepers).\n- Thợ dệt y phục & Trang sức (mall_m2_05): Đoàn thuyền buôn Golden Caravan Alliance.\n- Chung: Lệ phí 1,000,000 Vàng trường phái. Yêu cầu Cấp 10+.\n\nQuản lý Bang hội & Kho Bang hội:\n- Bật/Tắt quyền thêm và lấy vàng trong Kho Bang hội.\n- Lật/Chọn các slot nhiều trang (100 ô/trang) để chia sẻ hàng hóa dùng chung.\n- Khởi chiến Tổ chức chiến Bang hội (Guild War Spreadsheet lập cả tuần, tối đa 2 lần/tuần lúc 20:00 tối các ngày trong tuần)."; } });
            // Each shop group becomes a button. Clicking one selects that group, clears the buy
            // selection with -1 and resets the trade mode to 0 before re-rendering.
            var shopGroups = CollectShopGroups(_activeShop);
            for (int gi = 0; gi < shopGroups.Count; gi++)
            {
                int capGi = gi;
                AddNpcMenuButton("#ffdc66", "▸", shopGroups[gi].Item2, new Color(1f, 0.95f, 0.76f, 1f), delegate { _npcTalkShopGroupIndex = capGi; _npcBuySelected = -1; SetShopTradeMode(0); RenderNpcTalkWindow(); });
            }

            // The recipe button is offered when the shop group or code contains "ACCESSORY", the
            // code contains "GROCERY", or the role is "accessory" or "grocery", all compared
            // without regard to case.
            if (sgUpper.Contains("ACCESSORY") || npcCodeUpper.Contains("ACCESSORY") || npcCodeUpper.Contains("GROCERY") || string.Equals(_activeNpc.role, "accessory", StringComparison.OrdinalIgnoreCase) || string.Equals(_activeNpc.role, "grocery", StringComparison.OrdinalIgnoreCase))
                AddNpcMenuButton("#7effa8", "▸", "Học công thức (Giả Kim Thuật)", new Color(0.74f, 1f, 0.82f, 1f), OpenShopCraftMode);
            // The close button is always added last, so it sits at the bottom of every menu view.
            AddNpcMenuButton("#b8b4a6", "▪", "Kết thúc đối thoại.", new Color(0.84f, 0.82f, 0.76f, 1f), Hide);
            // The UI is marked for localization only after the full menu has been built. The
            // early-return views do not reach this line.
            RensarenLocalization.MarkUiDirty();
        }
    }
}
