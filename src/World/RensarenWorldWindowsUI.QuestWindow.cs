/*
 * Builds the quest window inside the world windows UI and opens the world map in reverse-return
 * mode. RefreshQuests reads the character's quest progress and the quest database, and sorts every
 * quest the race may take into an active, available or completed list. It then renders the tabs,
 * the region filters, a quest list on the left and a detail panel on the right for the selected
 * quest. Three fields persist between renders: _questTab, _questRegion and _selectedQuestId. Every
 * button changes one of these or the character's quest data, and then calls RefreshQuests again to
 * redraw the window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the entire quest body on every call and keeps no widgets between calls. Each
        /// click handler in it ends by calling this method again, so it is the only render path for
        /// the window.
        /// </summary>
        private void RefreshQuests()
        {
            // Returns early with nothing drawn when there is no loaded character or no body
            // container. The database instance is not checked here and is used directly below.
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            if (ch == null || _questBody == null) return;
            // Every call creates all children again, so the old ones must be removed first.
            // Without this, each refresh would stack a second copy of the tabs and rows.
            ClearChildren(_questBody);

            List<RensarenQuestDef> active = new List<RensarenQuestDef>();
            List<RensarenQuestDef> available = new List<RensarenQuestDef>();
            List<RensarenQuestDef> completed = new List<RensarenQuestDef>();

            // A quest with no progress entry is listed only when its prerequisites are met. State
            // 3 counts as completed. Every other state, including the ready-to-turn-in state 2,
            // goes to the active list. For example, a quest with progress state 2 appears under
            // the first tab.
            foreach (var q in db.Quests)
            {
                if (!RensarenWorldDatabase.IsQuestEligibleForRace(q, ch)) continue;
                var progress = ch.quests.Find(x => x.questId == q.id);
                if (progress == null)
                {
                    if (RensarenWorldDatabase.IsQuestPrereqMet(q, ch)) available.Add(q);
                }
                else if (progress.state == 3) completed.Add(q);
                else active.Add(q);
            }

            // Default to 'Có thể nhận' if nothing active and we have available quests
            if (_questTab == 0 && active.Count == 0 && _selectedQuestId <= 0 && available.Count > 0)
                _questTab = 1;

            Sprite tabOn = UiSp("interface/ifcommon/com_tab_on.png");
            Sprite tabOff = UiSp("interface/ifcommon/com_tab_off.png");
            // The tab indices 0, 1 and 2 are the _questTab values that pick active, available or
            // completed lists below. The x offsets 2, 127 and 266 line the three tabs up side by
            // side.
            MakeTab(_questBody, 0, 2f, 122f, string.Format("Đang làm ({0})", active.Count));
            MakeTab(_questBody, 1, 127f, 136f, string.Format("Có thể nhận ({0})", available.Count));
            MakeTab(_questBody, 2, 266f, 126f, string.Format("Hoàn thành ({0})", completed.Count));

            // The region filter set depends on the character's race: race 1 gets one list and
            // every other race gets the other. Both lists start with "all" and end with "boss",
            // and each entry carries its own button width.
            var regions = ch.race == 1
                ? new (string Key, string Label, float W)[]
                {
                    ("all", "Tất cả", 52f),
                    ("constantinople", "Constantinople", 92f),
                    ("samarkand", "Samarkand", 74f),
                    ("hotan", "Hòa Điền", 64f),
                    ("boss", "Săn Boss", 64f),
                }
                : new (string Key, string Label, float W)[]
                {
                    ("all", "Tất cả", 54f),
                    ("jangan", "Trường An", 74f),
                    ("donwhang", "Đôn Hoàng", 76f),
                    ("hotan", "Hòa Điền", 68f),
                    ("boss", "Săn Boss", 66f),
                };
            // A stored region key that is missing from this race's list is reset to "all". For
            // example, "jangan" is kept for a non-1 race but reset for race 1.
            bool validRegion = false;
            for (int i = 0; i < regions.Length; i++)
            {
                if (regions[i].Key == _questRegion) { validRegion = true; break; }
            }
            if (!validRegion) _questRegion = "all";

            // The filter buttons are laid out from x = 400, each advancing by its width plus a
            // 3-pixel gap. For race 1 that gives 400, 455, 550, 627 and 694.
            float rx = 400f;
            foreach (var region in regions)
            {
                // The key is copied into a local so each button's click handler sets its own
                // region and then redraws.
                string key = region.Key;
                bool on = _questRegion == key;
                MakeSysPk2Btn(_questBody, "QReg_" + key, new Vector2(rx, -3f), new Vector2(region.W, 23f), region.Label, () =>
                {
                    _questRegion = key;
                    RefreshQuests();
                }, on ? new Color(1f, 0.92f, 0.56f, 1f) : new Color(0.76f, 0.78f, 0.82f, 0.94f), 9);
                rx += region.W + 3f;
            }

            // Any _questTab value other than 0 or 1 falls through to the completed list.
            List<RensarenQuestDef> currentLs = _questTab == 0 ? active : (_questTab == 1 ? available : completed);
            List<RensarenQuestDef> filtered = new List<RensarenQuestDef>();
            foreach (var q in currentLs)
            {
                // The "boss" key is compared like any other region key, so only "all" skips the
                // filter.
                if (_questRegion == "all" || GetQuestRegionKey(q) == _questRegion)
                    filtered.Add(q);
            }
            // Sorts by minimum level, ascending. List.Sort is not stable, so quests with equal
            // levels may not keep database order.
            filtered.Sort((a, b) => a.minLevel.CompareTo(b.minLevel));

            // If the selection is unset or is not in the visible list, the first listed quest is
            // chosen. With an empty list the selection becomes 0, and the detail lookup below then
            // handles it.
            if (_selectedQuestId <= 0 || !filtered.Exists(q => q.id == _selectedQuestId))
                _selectedQuestId = filtered.Count > 0 ? filtered[0].id : 0;

            // ============================================================
            // LEFT COLUMN - Quest list
            // ============================================================
            RectTransform leftCol = _hud.MakeBox(_questBody, "QLeftBox", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2f, -34f), new Vector2(314f, 456f), new Color(0.055f, 0.058f, 0.068f, 0.96f), 1f, false);
            AddEdgeFrame(leftCol, "interface/inventory/int_window_", 11f, 11f);

            RectTransform lHeader = _hud.MakeBox(leftCol, "LeftHdr", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -3f), new Vector2(-6f, 28f), Color.white, 1f, true);
            Image lhImg = lHeader.GetComponent<Image>();
            lhImg.sprite = UiSp("interface/quest/qst_subwindow_title.png");
            // If the header sprite cannot be loaded, a solid tint is used instead, so the header
            // stays visible.
            if (lhImg.sprite == null) lhImg.color = new Color(0.32f, 0.24f, 0.12f, 0.95f);
            UnityEngine.UI.Text lhLab = _hud.MakeText(lHeader, "T", new Vector2(10f, -2f), new Vector2(288f, 24f), 11, TextAnchor.UpperLeft, new Color(1f, 0.96f, 0.8f, 1f), true);
            lhLab.fontStyle = FontStyle.Bold;
            lhLab.text = string.Format("Nhật ký Nhiệm vụ ({0})", filtered.Count);

            Transform leftViewport;
            // Rows are parented to the returned viewport. Each row sets a LayoutElement preferred
            // height: 40 for quest rows, 58 for the empty message.
            MakeScrollList(leftCol, new Vector2(4f, -34f), new Vector2(306f, 416f), out leftViewport);

            Sprite rowBg = UiSp("interface/quest/qst_list_background.png");
            Sprite rowSelBg = UiSp("interface/quest/qst_subjectwindo_select.png");
            Sprite iconMi = UiSp("icon/etc/qstinfoic_1.png");
            Sprite iconTo = UiSp("icon/etc/qstinfoic_2.png");
            Sprite iconDn = UiSp("icon/etc/qstinfoic_3.png");

            // The empty message on the active tab points the player to the available tab. The
            // other tabs show a generic message.
            if (filtered.Count == 0)
            {
                UnityEngine.UI.Text none = _hud.MakeText(leftViewport, "Empty", Vector2.zero, new Vector2(274f, 56f), 11, TextAnchor.MiddleCenter,
                    new Color(0.78f, 0.78f, 0.74f, 1f), false);
                none.text = _questTab == 0 ? "Chưa có nhiệm vụ đang làm.\nChọn tab 'Có thể nhận' để nhận nhiệm vụ!" : "Không có nhiệm vụ nào trong mục này.";
                none.gameObject.AddComponent<LayoutElement>().preferredHeight = 58f;
            }
            else
            {
                foreach (var qRef in filtered)
                {
                    int qid = qRef.id;
                    bool sel = qid == _selectedQuestId;
                    // The progress entry is looked up again per row, because the three lists hold
                    // only definitions.
                    var prg = ch.quests.Find(x => x.questId == qid);
                    // State 2 is treated as ready to turn in and state 3 as completed. These
                    // literals must stay in step with RensarenQuestState, which the detail panel uses.
                    bool isT = prg != null && prg.state == 2;
                    bool isC = prg != null && prg.state == 3;

                    GameObject row = new GameObject("QRow_" + qid);
                    row.transform.SetParent(leftViewport, false);
                    Image rowImg = row.AddComponent<Image>();
                    // A selected row uses the selection sprite, or the normal sprite if that one
                    // is missing. It is also brightened by a warmer tint.
                    rowImg.sprite = sel ? (rowSelBg ?? rowBg) : rowBg;
                    rowImg.color = sel ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.85f, 0.85f, 0.88f, 0.92f);
                    row.AddComponent<LayoutElement>().preferredHeight = 40f;

                    RectTransform iRect = _hud.MakeBox(row.transform, "Ic", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(22f, 22f), Color.white, 0.5f, false);
                    Image iImg = iRect.GetComponent<Image>();
                    // Completed or ready-to-turn-in quests use the third icon, falling back to the
                    // first. Quests in progress use the first icon, and quests not started use the
                    // second.
                    iImg.sprite = (isC || isT) ? (iconDn ?? iconMi) : (prg != null ? iconMi : iconTo);
                    iImg.preserveAspect = true;

                    string locReg = GetQuestRegionNameVi(GetQuestRegionKey(qRef));
                    // The status shows, in order of priority: done, ready to turn in, progress
                    // against target (for example "(3/10)"), or else the required level for quests
                    // not started.
                    string statusTxt = isC ? "<color=#90e890>[Xong]</color>" : (isT ? "<color=#7cff8a>[Trả NV!]</color>" : (prg != null ? string.Format("<color=#78dcff>({0}/{1})</color>", prg.progress, qRef.targetCount) : string.Format("<color=#ffd866>Lv.{0}</color>", qRef.minLevel)));

                    UnityEngine.UI.Text rLab = _hud.MakeText(row.transform, "T", new Vector2(32f, -3f), new Vector2(248f, 34f), 10, TextAnchor.UpperLeft, sel ? Color.white : new Color(0.9f, 0.9f, 0.88f, 1f), true);
                    rLab.supportRichText = true;
                    rLab.text = string.Format("<b>{0}</b>\n<color=#b6bcc8>{1}</color>  •  {2}", qRef.title, locReg, statusTxt);

                    Button rBtn = row.AddComponent<Button>();
                    // A row click only changes the selection and redraws. It does not touch the
                    // character's quest data.
                    rBtn.onClick.AddListener(() => { _selectedQuestId = qid; RefreshQuests(); });
                }
            }

            // ============================================================
            // RIGHT COLUMN - Quest Details & Lore
            // ============================================================
            RectTransform rightCol = _hud.MakeBox(_questBody, "QRightBox", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(322f, -34f), new Vector2(468f, 456f), new Color(0.055f, 0.058f, 0.068f, 0.96f), 1f, false);
            AddEdgeFrame(rightCol, "interface/inventory/int_window_", 11f, 11f);

            // When no quest definition matches the selection, including the id 0 set for an empty
            // list, a hint is shown and the method returns before any action buttons are built.
            RensarenQuestDef selQ = db.GetQuest(_selectedQuestId);
            if (selQ == null)
            {
                _hud.MakeText(rightCol, "NoSel", new Vector2(24f, -180f), new Vector2(420f, 60f), 12, TextAnchor.MiddleCenter, new Color(0.75f, 0.76f, 0.78f, 1f), true).text = "Chọn một nhiệm vụ bên trái để xem chi tiết cốt truyện và phần thưởng.";
                return;
            }

            var selPrg = ch.quests.Find(x => x.questId == selQ.id);
            // A quest with no progress entry is treated as Available. That state selects the
            // accept branch of the footer buttons.
            int state = selPrg != null ? selPrg.state : (int)RensarenQuestState.Available;
            int kills = selPrg != null ? selPrg.progress : 0;

            // 1. Quest Title Header
            RectTransform thdr = _hud.MakeBox(rightCol, "QDetailHdr", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -4f), new Vector2(-8f, 56f), Color.white, 1f, true);
            Image thdrImg = thdr.GetComponent<Image>();
            thdrImg.sprite = UiSp("interface/quest/qst_window.png");
            if (thdrImg.sprite == null) thdrImg.color = new Color(0.16f, 0.13f, 0.09f, 0.96f);
            UnityEngine.UI.Text tlab = _hud.MakeText(thdr, "Title", new Vector2(14f, -4f), new Vector2(434f, 22f), 13, TextAnchor.UpperLeft, new Color(1f, 0.96f, 0.72f, 1f), true);
            tlab.fontStyle = FontStyle.Bold;
            tlab.text = selQ.title;

            // The status label is checked from Completed, through Turn and Active, down to
            // Available. Any other state value also gets the available label.
            string statusFull = state == (int)RensarenQuestState.Completed ? "<color=#90ff90>Đã hoàn thành</color>" :
                              (state == (int)RensarenQuestState.Turn) ? "<color=#7cff8a>Sẵn sàng trả nhiệm vụ!</color>" :
                              (state == (int)RensarenQuestState.Active) ? "<color=#78dcff>Đang thực hiện</color>" :
                              "<color=#ffd866>Có thể tiếp nhận</color>";
            UnityEngine.UI.Text slab = _hud.MakeText(thdr, "Sub", new Vector2(14f, -31f), new Vector2(434f, 20f), 11, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.88f, 1f), true);
            slab.supportRichText = true;
            slab.text = string.Format("Cấp {0}  •  {1}  •  {2}", selQ.minLevel, GetQuestRegionNameVi(GetQuestRegionKey(selQ)), statusFull);

            // 2. Lore/Description Box
            RectTransform dBox = _hud.MakeBox(rightCol, "LoreBox", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -66f), new Vector2(-12f, 158f), new Color(0.075f, 0.075f, 0.082f, 0.95f), 1f, true);
            _hud.AddGoldBorder(dBox, new Color(0.42f, 0.36f, 0.22f, 0.72f));

            Transform loreVp; MakeScrollList(dBox, new Vector2(4f, -4f), new Vector2(448f, 150f), out loreVp);
            GameObject dtxtGo = new GameObject("LoreTxt"); dtxtGo.transform.SetParent(loreVp, false);
            UnityEngine.UI.Text dtxt = dtxtGo.AddComponent<UnityEngine.UI.Text>();
            dtxt.font = _font; dtxt.fontSize = 11; dtxt.lineSpacing = 1.22f; dtxt.alignment = TextAnchor.UpperLeft; dtxt.color = new Color(0.94f, 0.92f, 0.86f, 1f);
            dtxt.supportRichText = true; dtxt.horizontalOverflow = HorizontalWrapMode.Wrap; dtxt.verticalOverflow = VerticalWrapMode.Overflow;
            // When the offer dialogue is empty, the objective text takes its place under the two
            // NPC lines.
            dtxt.text = string.Format("<color=#ffd870><b>NPC Giao:</b></color> {0}\n<color=#88e8ff><b>NPC Trả:</b></color> {1}\n\n{2}",
                ResolveNpcDisplayName(selQ.giverNpcCode),
                ResolveNpcDisplayName(selQ.deliverNpcCode),
                string.IsNullOrEmpty(selQ.offerDialogue) ? selQ.objectiveText : selQ.offerDialogue);

            // 3. Objectives & Progress Header
            RectTransform oHdrBox = _hud.MakeBox(rightCol, "ObjHdr", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -230f), new Vector2(-12f, 24f), Color.white, 1f, true);
            Image oImg = oHdrBox.GetComponent<Image>();
            oImg.sprite = UiSp("interface/quest/qst_subwindow_title02.png");
            if (oImg.sprite == null) oImg.color = new Color(0.14f, 0.24f, 0.18f, 0.95f);
            UnityEngine.UI.Text objLab = _hud.MakeText(oHdrBox, "L", new Vector2(12f, -2f), new Vector2(432f, 20f), 11, TextAnchor.UpperLeft, Color.white, true);
            objLab.fontStyle = FontStyle.Bold;
            objLab.text = "Mục tiêu & Tiến độ";

            // 4. Objective text & Progress Bar
            RectTransform oBody = _hud.MakeBox(rightCol, "ObjBody", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -256f), new Vector2(-12f, 56f), new Color(0.07f, 0.075f, 0.085f, 0.95f), 1f, true);
            UnityEngine.UI.Text otxt = _hud.MakeText(oBody, "ObjT", new Vector2(12f, -4f), new Vector2(432f, 24f), 11, TextAnchor.UpperLeft, new Color(0.96f, 0.95f, 0.88f, 1f), true);
            otxt.text = selQ.objectiveText;

            // A completed quest always shows a full bar. Otherwise the fill is kills divided by
            // the target, with the target raised to at least 1 and the result clamped to 0..1.
            // Example: 3 of 10 gives 0.3, a 129-pixel fill out of 430, and "3 / 10 (30%)". A
            // target of 0 with 0 kills gives 0%.
            float pct = state == (int)RensarenQuestState.Completed ? 1f : Mathf.Clamp01((float)kills / Mathf.Max(1, selQ.targetCount));
            RectTransform barBg = _hud.MakeBox(oBody, "BarBg", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -31f), new Vector2(432f, 18f), new Color(0.04f, 0.045f, 0.055f, 1f), 1f, false);
            _hud.AddGoldBorder(barBg, new Color(0.45f, 0.4f, 0.24f, 0.85f));
            // The fill turns green once the bar is full and is blue before that.
            RectTransform barFill = _hud.MakeBox(barBg, "Fill", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(1f, 0f), new Vector2(Mathf.Max(0f, 430f * pct), 16f), pct >= 1f ? new Color(0.24f, 0.78f, 0.4f, 0.95f) : new Color(0.2f, 0.58f, 0.9f, 0.95f), 0.5f, false);
            ((Image)barFill.GetComponent<Image>()).raycastTarget = false;
            UnityEngine.UI.Text pctTxt = _hud.MakeText(barBg, "Pct", Vector2.zero, new Vector2(432f, 18f), 10, TextAnchor.MiddleCenter, Color.white, true);
            pctTxt.fontStyle = FontStyle.Bold;
            pctTxt.text = state == (int)RensarenQuestState.Completed ? "Hoàn thành (100%)" : string.Format("{0} / {1} ({2}%)", kills, selQ.targetCount, Mathf.RoundToInt(pct * 100f));

            // 5. Rewards Header & Info
            RectTransform rHdr = _hud.MakeBox(rightCol, "RewHdr", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -318f), new Vector2(-12f, 24f), Color.white, 1f, true);
            Image rImg = rHdr.GetComponent<Image>();
            rImg.sprite = UiSp("interface/quest/qst_repay_window.png");
            if (rImg.sprite == null) rImg.color = new Color(0.32f, 0.28f, 0.16f, 0.95f);
            UnityEngine.UI.Text rL = _hud.MakeText(rHdr, "L", new Vector2(12f, -2f), new Vector2(432f, 20f), 11, TextAnchor.UpperLeft, Color.white, true);
            rL.fontStyle = FontStyle.Bold;
            rL.text = "Phần thưởng Nhiệm vụ";

            RectTransform rBody = _hud.MakeBox(rightCol, "RewBody", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -344f), new Vector2(-12f, 66f), new Color(0.075f, 0.08f, 0.085f, 0.95f), 1f, true);
            UnityEngine.UI.Text rnum = _hud.MakeText(rBody, "RNum", new Vector2(12f, -3f), new Vector2(266f, 60f), 11, TextAnchor.UpperLeft, Color.white, true);
            rnum.supportRichText = true;
            rnum.lineSpacing = 1.14f;
            // The inventory-expansion line is added only when the quest grants more than zero
            // slots. Otherwise it adds an empty string.
            string invExpStr = selQ.invSlotExpansion > 0 ? string.Format("\n• Mở rộng Túi đồ: <color=#ffe066><b>+{0} ô Hành trang</b></color>", selQ.invSlotExpansion) : "";
            // The N0 format prints each amount as a whole number with group separators, such as
            // 12,500.
            rnum.text = string.Format("• Kinh nghiệm: <color=#88ff99><b>{0:N0}</b></color>\n• Điểm KN (SXP): <color=#78dcff><b>{1:N0}</b></color>   • Vàng: <color=#ffd866><b>{2:N0}</b></color>{3}", selQ.expReward, selQ.spReward, selQ.goldReward, invExpStr);

            if (selQ.itemRewards != null && selQ.itemRewards.Length > 0)
            {
                float ix = 286f;
                // At most the first three item rewards are shown. The x position advances by 50
                // only when the item definition is found, so missing items leave no gap. Three
                // found items sit at 286, 336 and 386.
                for (int i = 0; i < selQ.itemRewards.Length && i < 3; i++)
                {
                    var itRe = selQ.itemRewards[i];
                    RensarenGameItemDef def = db.GetItem(itRe.itemId);
                    if (def != null)
                    {
                        RectTransform iFrame = _hud.MakeBox(rBody, "RewItem_" + i, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(ix, 0f), new Vector2(44f, 44f), new Color(0.05f, 0.055f, 0.065f, 1f), 0.5f, false);
                        _hud.AddGoldBorder(iFrame, new Color(0.76f, 0.64f, 0.3f, 0.92f));
                        RectTransform iIcon = _hud.MakeBox(iFrame, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false);
                        iIcon.offsetMin = new Vector2(3f, 3f); iIcon.offsetMax = new Vector2(-3f, -3f);
                        iIcon.GetComponent<Image>().sprite = UiSp(def.icon + ".ddj");
                        UnityEngine.UI.Text iqt = _hud.MakeText(iFrame, "Q", new Vector2(0f, -26f), new Vector2(41f, 16f), 10, TextAnchor.UpperRight, new Color(1f, 0.95f, 0.65f, 1f), true);
                        iqt.fontStyle = FontStyle.Bold;
                        iqt.text = string.Format("x{0}", itRe.count);
                        
                        // The name and description are copied into locals, which the tooltip's
                        // callbacks capture. When the item has no description, the tooltip shows
                        // the reward count instead.
                        string rName = def.name;
                        string rDesc = string.IsNullOrEmpty(def.desc) ? string.Format("Phần thưởng nhiệm vụ (x{0})", itRe.count) : def.desc;
                        iFrame.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => rName, () => rDesc);
                        ix += 50f;
                    }
                }
            }

            // 6. Action Buttons Footer
            bool isTracked = ch.trackedQuestId == selQ.id;
            // The tracking toggle is built for every state, including completed quests, before the
            // state-specific buttons.
            RectTransform trBtnBox = _hud.MakeBox(rightCol, "BtnTrack", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -415f), new Vector2(130f, 30f), new Color(0.08f, 0.085f, 0.1f, 0.95f), 1f, false);
            RectTransform trIcon = _hud.MakeBox(trBtnBox, "Ic", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(18f, 18f), Color.white, 0.5f, false);
            trIcon.GetComponent<Image>().sprite = UiSp(isTracked ? "interface/quest/qst_checkbutton_on.png" : "interface/quest/qst_checkbutton_off.png");
            UnityEngine.UI.Text trLab = _hud.MakeText(trBtnBox, "T", new Vector2(28f, -3f), new Vector2(98f, 24f), 11, TextAnchor.UpperLeft, isTracked ? new Color(1, 0.94f, 0.56f, 1) : new Color(0.82f, 0.84f, 0.88f, 1), true);
            trLab.text = "Theo dõi HUD";
            // Tracking is toggled through the stats object, and then the window is redrawn so the
            // checkbox sprite and label color show the new value.
            trBtnBox.gameObject.AddComponent<Button>().onClick.AddListener(() => { _hud.World.Stats.ToggleTrackQuest(selQ.id); RefreshQuests(); });

            int curQid = selQ.id;

            // The footer depends on the quest's state. Available quests get accept and go-to-NPC
            // buttons. Turn quests, and Active quests of type "talk", get turn-in and go-to-NPC
            // buttons. Other Active quests get go-to-target and abandon buttons. Any remaining
            // state gets only a done label.
            if (state == (int)RensarenQuestState.Available)
            {
                // The level check sets only the button's label and tint. The click handler calls
                // AcceptQuest without reading canAccept.
                bool canAccept = ch.level >= selQ.minLevel;
                MakeSysPk2Btn(rightCol, "BtnAcceptQ", new Vector2(154f, -415f), new Vector2(150f, 30f), canAccept ? "Nhận nhiệm vụ" : string.Format("Yêu cầu Cấp {0}", selQ.minLevel), () =>
                {
                    _hud.World.Stats.AcceptQuest(selQ.id);
                    // After accepting, the summon list and quest markers are rebuilt before the
                    // window is redrawn. The order matches the turn-in and abandon handlers.
                    ApplyQuestSummonListToWalkers(); SpawnQuestMarkers(); RefreshQuests();
                }, canAccept ? new Color(0.76f, 1f, 0.82f, 1f) : new Color(0.72f, 0.64f, 0.56f, 0.85f));
                MakeSysPk2Btn(rightCol, "BtnNavNpc", new Vector2(312f, -415f), new Vector2(144f, 30f), "Đi gặp NPC", () => {
                    // The reverse-return flag is set before the map opens. The quest is marked
                    // only when the map window exists.
                    _mapReverseReturnMode = true;
                    OpenWorldMap(true, null, CurrentCityTag());
                    if (_mapWin != null) MarkQuestOnMap(selQ);
                    _hud.ShowToast("Quá trình Dẫn đường: Xem bản đồ thế giới để đi tới vị trí NPC nhiệm vụ!", true);
                }, new Color(0.84f, 0.94f, 1f, 1f));
            }
            else if (state == (int)RensarenQuestState.Turn || (state == (int)RensarenQuestState.Active && selQ.questType == "talk"))
            {
                MakeSysPk2Btn(rightCol, "BtnCompleteQ", new Vector2(154f, -415f), new Vector2(154f, 30f), "Trả nhiệm vụ ngay", () =>
                {
                    // The inventory check runs before any reward is granted. On failure the
                    // handler returns with the quest unchanged, so the player can free space and
                    // try again.
                    if (!_hud.World.QuestItemRewardsFit(ch, selQ))
                    {
                        _hud.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{RensarenWorldManager.GetEffectiveMaxInventorySlots(ch)}), không thể nhận thưởng nhiệm vụ!");
                        return;
                    }
                    // Rewards are granted first. Then the progress entry is removed and the
                    // completion chain is applied, before the next recommended quest is chosen,
                    // stats are reapplied and the character is saved.
                    GrantQuestCompletionRewards(ch, selQ);
                    ch.quests.RemoveAll(x => x.questId == selQ.id);
                    db.ApplyQuestCompletionChain(ch, selQ.id);
                    int nt = db.GetRecommendedAvailableQuestId(ch);
                    // A recommended quest, if there is one, becomes both tracked and selected.
                    // Otherwise tracking is cleared and the finished quest stays selected.
                    if (nt > 0) { ch.trackedQuestId = nt; _selectedQuestId = nt; }
                    else { ch.trackedQuestId = 0; _selectedQuestId = selQ.id; }
                    _hud.World.Stats.ApplyAll(); _hud.World.Stats.PersistCharacter();
                    ApplyQuestSummonListToWalkers(); SpawnQuestMarkers(); PlayLevelUpFx(); RefreshQuests();
                    _hud.ShowToast("Chúc mừng! Đã hoàn thành Nhiệm vụ: " + selQ.title);
                }, new Color(1f, 0.92f, 0.56f, 1f));
                // This handler does nothing when the quest has no deliver NPC name. Otherwise it
                // opens the map on that NPC's city, or on the current city if the name maps to
                // none.
                MakeSysPk2Btn(rightCol, "BtnNavTurn", new Vector2(316f, -415f), new Vector2(140f, 30f), "Đi gặp NPC", () => {
                    string tN = selQ.deliverNpcName;
                    if (!string.IsNullOrEmpty(tN)) { _mapReverseReturnMode = true; OpenWorldMap(true, null, CityTagForNpcName(tN) ?? CurrentCityTag()); if (_mapWin != null) MarkQuestOnMap(selQ); _hud.ShowToast("Quá trình Dẫn đường: Xem bản đồ thế giới để đi nộp nhiệm vụ!", true); }
                }, new Color(0.82f, 0.94f, 1f, 1f));
            }
            else if (state == (int)RensarenQuestState.Active)
            {
                MakeSysPk2Btn(rightCol, "BtnNavMob", new Vector2(154f, -415f), new Vector2(158f, 30f), "Đi tới mục tiêu", () =>
                {
                    // The handler looks up a scene instance of this window class and starts
                    // auto-navigation to the quest's target map key, or the current city tag when
                    // the key is null. It passes -1 for both coordinates. The toast is shown even
                    // when no instance is found.
                    RensarenWorldWindowsUI mapUi = FindObjectOfType<RensarenWorldWindowsUI>();
                    if (mapUi != null) mapUi.StartAutoNavigate(selQ.targetMapKey ?? CurrentCityTag(), -1f, -1f, false);
                    _hud.ShowToast("Quá trình Dẫn đường: Điểm đen trên Radar tọa độ di chuyển tới vị trí mục tiêu!", true);
                }, new Color(0.8f, 0.96f, 1f, 1f));
                MakeSysPk2Btn(rightCol, "BtnAbandonQ", new Vector2(320f, -415f), new Vector2(136f, 30f), "Hủy nhiệm vụ", () =>
                {
                    // Abandoning only removes the progress entry. On the next refresh the quest is
                    // sorted as available again if its prerequisites are met. Selection and
                    // tracking then move to the recommended quest, as after a turn-in.
                    ch.quests.RemoveAll(x => x.questId == selQ.id);
                    int nt = db.GetRecommendedAvailableQuestId(ch);
                    if (nt > 0) { ch.trackedQuestId = nt; _selectedQuestId = nt; }
                    else { ch.trackedQuestId = 0; _selectedQuestId = selQ.id; }
                    _hud.World.Stats.ApplyAll(); _hud.World.Stats.PersistCharacter();
                    ApplyQuestSummonListToWalkers(); SpawnQuestMarkers(); RefreshQuests();
                }, new Color(1f, 0.72f, 0.7f, 1f));
            }
            else
            {
                // This branch is reached for Completed and for any state value not handled above.
                UnityEngine.UI.Text doneTag = _hud.MakeText(rightCol, "DoneTag", new Vector2(160f, -415f), new Vector2(294f, 30f), 12, TextAnchor.MiddleCenter, new Color(0.55f, 1f, 0.65f, 1f), true);
                doneTag.fontStyle = FontStyle.Bold;
                doneTag.text = "✓ Nhiệm vụ đã hoàn tất";
            }
        }

        /// <summary>
        /// Does nothing when the map window is missing. Otherwise it resets the map to the world
        /// view: the dungeon group is closed, city detail and the guide are off, and the current
        /// city is inspected. It then shows the window on top and redraws it.
        /// </summary>
        private void OpenWorldMapReverseReturnMode()
        {
            if (_mapWin == null) return;
            _mapReverseReturnMode = true;
            _mapRevDungeonGroupOpen = -1;
            _mapWorldMode = true;
            _mapCityDetailMode = false;
            _mapGuideOpen = false;
            // City id 1 is used when there is no world or no current city.
            _mapInspectCityId = _hud.World?.CurrentCity?.id ?? 1;
            _mapWin.SetActive(true);
            // Moving the window to the last sibling draws it above the other windows under the
            // same parent.
            _mapWin.transform.SetAsLastSibling();
            RensarenAudioManager.Instance?.PlayUiOpen();
            RefreshMap(true, null, 1.55f);
            _hud?.ShowToast("Hãy nhấn vào biểu tượng Dịch Chuyển Ngược trên Bản đồ Thế giới để dịch chuyển!", true);
        }
    }
}
