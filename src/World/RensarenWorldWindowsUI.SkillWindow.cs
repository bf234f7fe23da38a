/*
 * Rebuilds the skill and mastery window from the current character's saved data each time it runs,
 * emptying and refilling the tab bars and skill list. It keeps only the masteries of the
 * character's race, corrects the stored class-tab and mastery selection, then fills the left
 * mastery panel and the sub-tab bar. Skills of the selected mastery are grouped into level chains
 * by base code and placed on an eight-column grid with one row per group index. Each slot gets
 * state-based sprites, outlines, an UP strip and click handlers, and the tab and slot selection
 * handlers call RefreshSkillWindow again, so the view is redrawn rather than patched. While a drag
 * is in progress the rebuild is only flagged in _pendingRefreshSkill, and the detail panel and
 * preview stage finish by showing the selected skill or the first visible one.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // ── 6. Skill & Mastery Window ───────────────────────────────────────
        private void RefreshSkillWindow()
        {
            // Rebuilding mid-drag would replace the child objects under the pointer, including the
            // dragged slot, so the refresh is only marked as owed and the method returns without
            // touching the UI.
            if (RensarenUiDragManager.IsDragging)
            {
                _pendingRefreshSkill = true;
                return;
            }
            // Clearing the flag here means a refresh that actually runs also settles any earlier
            // deferred request.
            _pendingRefreshSkill = false;

            // Null-conditional access lets the method stop quietly when the world, stats or
            // character data are not ready yet; nothing is cleared in that case, so the old
            // contents stay on screen.
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            var db = RensarenWorldDatabase.Instance;
            if (ch == null) return;

            // All three containers are emptied before rebuilding, so each call produces one fresh
            // set of class tabs, sub-tabs and rows instead of appending to the previous ones.
            ClearChildren(_skillCatTabs);
            ClearChildren(_skillMasteryTabs);
            ClearChildren(_skillListParent);

            // Only masteries whose race equals the character's race are kept; this list drives
            // both the class-tab click target and the fallback sub-tab list.
            var raceMasteries = new List<RensarenMasteryDef>();
            foreach (var m in db.Masteries)
                if (m.race == ch.race) raceMasteries.Add(m);

            // A stored mastery id that no longer belongs to this race's list is dropped, and the
            // class tab is reset along with it so the two selections stay consistent.
            if (_selectedMasteryId != 0 && !raceMasteries.Exists(m => m.id == _selectedMasteryId))
            {
                _selectedMasteryId = 0;
                _selectedSkillTabId = 0;
            }

            // Race 0 gets two class tabs and every other race three; an out-of-range index, such
            // as tab 2 carried over to a race-0 character, falls back to tab 0.
            int displayTabCount = (ch.race == 0) ? 2 : 3;
            if (_selectedSkillTabId < 0 || _selectedSkillTabId >= displayTabCount)
                _selectedSkillTabId = 0;

            // Class sub-tab bar
            var tabOn = UiSp("interface/skill/skl_mastery_tab_on.png");
            var tabOff = UiSp("interface/skill/skl_mastery_tab_off.png");
            for (int t = 0; t < displayTabCount; t++)
            {
                // tabIdx copies the loop variable so each listener captures its own index;
                // capturing t directly would give every button the final loop value.
                int tabIdx = t;
                bool selT = (tabIdx == _selectedSkillTabId);
                string catName;
                // Tab labels come only from race and index, not from the mastery data, so they
                // must match the tabId values the masteries use.
                if (ch.race == 0)
                    catName = tabIdx == 0 ? "Vũ khí" : "Phép";
                else
                    catName = tabIdx == 0 ? "Cận chiến" : tabIdx == 1 ? "Phép thuật" : "Hỗ trợ";

                var catTabGo = new GameObject($"Cat_{t}");
                catTabGo.transform.SetParent(_skillCatTabs, false);
                var ci = catTabGo.AddComponent<Image>();
                ci.sprite = selT ? tabOn : tabOff;
                // A sprite with any nonzero border is drawn nine-sliced so it stretches to the
                // tab's size; when the sprite fails to load, the Image shows a flat colour
                // instead, blue when selected and dark brown otherwise.
                if (ci.sprite != null)
                {
                    Vector4 b = ci.sprite.border;
                    if (b.sqrMagnitude > 0.1f) ci.type = Image.Type.Sliced;
                }
                ci.color = (ci.sprite != null) ? Color.white : (selT ? new Color(0.24f, 0.42f, 0.65f, 1f) : new Color(0.14f, 0.12f, 0.10f, 0.95f));
                // The label is created with zero size and then stretched over the whole tab by
                // setting its anchors to span 0 to 1.
                var catLbl = _hud.MakeText(catTabGo.transform, "Lbl", Vector2.zero, Vector2.zero, 12, TextAnchor.MiddleCenter, selT ? Color.white : new Color(0.86f, 0.82f, 0.74f, 1f), true); catLbl.rectTransform.anchorMin = Vector2.zero; catLbl.rectTransform.anchorMax = Vector2.one;
                catLbl.fontStyle = selT ? FontStyle.Bold : FontStyle.Normal;
                catLbl.text = catName;
                var catBtn = catTabGo.AddComponent<Button>();
                // Choosing a class tab also jumps to the first race mastery with that tabId, when
                // one exists, clears the skill selection and scrolls the list to the top before
                // redrawing.
                catBtn.onClick.AddListener(() => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _selectedSkillTabId = tabIdx;
                    var firstMasteryInClass = raceMasteries.Find(mm => mm.tabId == tabIdx);
                    if (firstMasteryInClass != null) _selectedMasteryId = firstMasteryInClass.id;
                    _selectedSkillId = 0;
                    if (_skillScrollRect != null) _skillScrollRect.verticalNormalizedPosition = 1f;
                    RefreshSkillWindow();
                });
            }

            // Sub-tabs are the race masteries in the selected class tab; when none carry that
            // tabId, every race mastery is listed instead, so the bar is only empty when the race
            // has no masteries at all.
            var subTabs = raceMasteries.FindAll(m => m.tabId == _selectedSkillTabId);
            if (subTabs.Count == 0) subTabs = raceMasteries;

            // The selected mastery must be one of the shown sub-tabs; otherwise the first sub-tab
            // is taken, or 0 when the list is empty.
            if (_selectedMasteryId == 0 || !subTabs.Exists(m => m.id == _selectedMasteryId))
                _selectedMasteryId = subTabs.Count > 0 ? subTabs[0].id : 0;

            var selectedMasteryDef = subTabs.Find(m => m.id == _selectedMasteryId);
            // The current level is read from the character's learned masteries; a mastery never
            // learned counts as level 0.
            var selectedMasteryLearned = ch.masteries.Find(x => x.masteryId == _selectedMasteryId);
            int currentMasteryLv = selectedMasteryLearned != null ? selectedMasteryLearned.level : 0;

            // These two totals only feed the summary text below: the sum of levels across all
            // learned masteries and the cap for this character.
            int totalLevels = RensarenCombatSystem.GetTotalMasteryLevels(ch);
            int capTotal = RensarenCombatSystem.GetMasteryCap(ch);

            // Configure LEFT PANEL: Mastery Icon, Name, Level
            if (_skillMasteryIcon != null)
                _skillMasteryIcon.sprite = GetMasterySprite(_selectedMasteryId, true);
            if (_skillMasteryNameText != null)
                _skillMasteryNameText.text = selectedMasteryDef != null ? GetLocalizedMasteryTitle(_selectedMasteryId, selectedMasteryDef.name) + " Tuyệt kỹ" : "Tuyệt kỹ";
            if (_skillMasteryLvText != null)
                _skillMasteryLvText.text = $"Cấp {currentMasteryLv}";

            // Mastery Level Up Interface Controls
            bool canLevelUp = RensarenCombatSystem.GetMasteryUpgradeState(ch, _selectedMasteryId, out int reqSp, out int potentialPtSp, out int tpCap, out string masteryReason);
            // canLevelUp picks the enabled or disabled sprite, tint and outline; each sprite falls
            // back through ?? when its asset is missing, so the disabled look may reuse the
            // enabled sprite greyed by colour alone.
            if (_skillMasteryLvUpImg != null)
            {
                var colorOn = UiSp("interface/skill/skl_mastery_levelup.png") ?? UiSp("interface/ifcommon/com_button.png");
                var colorOff = UiSp("interface/skill/skl_levelup_disable.png") ?? colorOn;
                _skillMasteryLvUpImg.sprite = canLevelUp ? colorOn : colorOff;
                _skillMasteryLvUpImg.color = canLevelUp ? Color.white : new Color(0.45f, 0.45f, 0.48f, 0.85f);
            }
            if (_skillMasteryLvUpOutline != null)
                _skillMasteryLvUpOutline.enabled = canLevelUp;

            if (_skillSpText != null)
                _skillSpText.text = $"Điểm KN: {ch.sp:N0}";
            if (_skillTotalMasteryText != null)
            {
                // When the summed levels exceed the cap, a fixed note replaces the ratio, so the
                // text never shows something like 310 / 300.
                _skillTotalMasteryText.text = totalLevels > capTotal 
                    ? $"Tổng Tuyệt kỹ: {totalLevels} (Tối đa 3 nhánh Cấp 100)" 
                    : $"Tổng Tuyệt kỹ: {totalLevels} / {capTotal}";
            }

            // Configure Sub-Tabs
            foreach (var m in subTabs)
            {
                // mid is captured per iteration; sub-tabs reuse the class-tab sprites and change
                // only the selected mastery, leaving the class tab as it is.
                int mid = m.id;
                bool sel = (mid == _selectedMasteryId);
                var subTabGo = new GameObject($"Tab_{m.name}");
                subTabGo.transform.SetParent(_skillMasteryTabs, false);
                var si = subTabGo.AddComponent<Image>();
                si.sprite = sel ? tabOn : tabOff;
                if (si.sprite != null)
                {
                    Vector4 b = si.sprite.border;
                    if (b.sqrMagnitude > 0.1f) si.type = Image.Type.Sliced;
                }
                si.color = (si.sprite != null) ? Color.white : (sel ? new Color(0.24f, 0.36f, 0.52f, 1f) : new Color(0.14f, 0.12f, 0.10f, 0.95f));
                var subLbl = _hud.MakeText(subTabGo.transform, "Lbl", Vector2.zero, Vector2.zero, 12, TextAnchor.MiddleCenter, sel ? Color.white : new Color(0.86f, 0.82f, 0.74f, 1f), true); subLbl.rectTransform.anchorMin = Vector2.zero; subLbl.rectTransform.anchorMax = Vector2.one;
                subLbl.fontStyle = sel ? FontStyle.Bold : FontStyle.Normal;
                subLbl.text = GetLocalizedMasteryTitle(mid, m.name);
                var subBtn = subTabGo.AddComponent<Button>();
                subBtn.onClick.AddListener(() => {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _selectedMasteryId = mid;
                    _selectedSkillId = 0;
                    if (_skillScrollRect != null) _skillScrollRect.verticalNormalizedPosition = 1f;
                    RefreshSkillWindow();
                });
            }

            // Organize skill nodes
            var masterySkillMapRaw = new Dictionary<string, List<RensarenSkillDef>>();
            // Skills are gathered into level chains keyed by baseCode, or by their own code when
            // baseCode is empty; groupOrder keeps keys in first-seen order so filling the grid
            // below is deterministic.
            var groupOrder = new List<string>();
            foreach (var sk in db.Skills)
            {
                // Basic skills, skills with no SP cost, and skills placed off the grid (negative
                // row or column, or column 8 and above) never appear in the window.
                if (sk.masteryId != _selectedMasteryId || sk.isBasic || sk.spCost <= 0) continue;
                if (sk.uiRow < 0 || sk.uiCol < 0 || sk.uiCol >= 8) continue;

                string key = string.IsNullOrEmpty(sk.baseCode) ? sk.code : sk.baseCode;
                if (!masterySkillMapRaw.TryGetValue(key, out var lvChain))
                {
                    lvChain = new List<RensarenSkillDef>();
                    masterySkillMapRaw[key] = lvChain;
                    groupOrder.Add(key);
                }
                lvChain.Add(sk);
            }
            // Sorting by skillLevel makes index 0 the lowest tier, whose uiRow and uiCol place the
            // whole chain, and lets the learned/next scan walk tiers in order.
            foreach (var key in groupOrder)
                masterySkillMapRaw[key].Sort((a, b) => a.skillLevel.CompareTo(b.skillLevel));

            // Rows are this mastery's skill groups sorted by groupIdx; a row's icon is later
            // matched by groupIdx equal to the row index, not by position in this list.
            var orderedRows = new List<RensarenSkillGroupDef>();
            foreach (var g in db.SkillGroups)
                if (g.masteryId == _selectedMasteryId)
                    orderedRows.Add(g);
            orderedRows.Sort((a, b) => a.groupIdx.CompareTo(b.groupIdx));

            // The last row index is the larger of the group count minus one and the highest chain
            // row. Example: 4 groups give 3, a chain at uiRow 5 raises it to 5, so rows 0 to 5 are
            // drawn and rows 4 and 5 have no group icon.
            int totalDisplayRows = (orderedRows.Count > 0) ? orderedRows.Count - 1 : 0;
            foreach (var key in groupOrder)
            {
                var chain = masterySkillMapRaw[key];
                int topRow = chain[0].uiRow;
                if (topRow > totalDisplayRows) totalDisplayRows = topRow;
            }

            // Each cell holds at most one chain; when two chains claim the same cell, the one
            // earlier in groupOrder keeps it and the other is not drawn.
            var skillGrid = new List<RensarenSkillDef>[totalDisplayRows + 1, 8];
            foreach (var key in groupOrder)
            {
                var chain = masterySkillMapRaw[key];
                int r = chain[0].uiRow;
                int c = chain[0].uiCol;
                if (r >= 0 && r <= totalDisplayRows && c >= 0 && c < 8)
                {
                    if (skillGrid[r, c] == null)
                        skillGrid[r, c] = chain;
                }
            }

            // All slot sprites are loaded once per refresh; slotUp falls back to the add-button
            // sprite, and slotMax falls back to slotUp where it is used.
            var bgBar = UiSp("interface/skill/skl_mastery_bar.png");
            var slotNorm = UiSp("interface/skill/skl_mastery_nothing.png");
            var slotDis = UiSp("interface/skill/skl_mastery_disable.png");
            var slotClose = UiSp("interface/skill/skl_level_closed.png");
            var slotAdd = UiSp("interface/skill/skl_button_add.png");
            var slotUp = UiSp("interface/skill/skl_button_up.png") ?? slotAdd;
            var slotMax = UiSp("interface/skill/skl_level_max.png");
            var slotTab = UiSp("interface/skill/skl_level_tab.png");

            // etcPlus is the icon used whenever a skill's own icon path fails to load, both in
            // grid slots and in the detail icon.
            var etcPlus = UiSp("icon/item/etc/etc_redbook.ddj");

            // These track the detail panel's target across the whole grid: the first drawn skill,
            // and for the slot matching _selectedSkillId its displayed, learned and next tiers.
            RensarenSkillDef firstVisibleSkill = null;
            RensarenSkillDef selectedVisibleSkill = null;
            RensarenSkillDef firstLearnedOnSel = null;
            RensarenSkillDef firstNextOnSel = null;

            // Each row is a fixed 66-unit LayoutElement, so the parent's layout stacks rows in
            // rIdx order, including rows with no group and no skills.
            int rIdx = 0;
            while (rIdx <= totalDisplayRows)
            {
                var group = orderedRows.Find(g => g.groupIdx == rIdx);
                // A group icon appears only when a group with this exact index has a non-empty
                // icon path that loads.
                Sprite rowIconFromDDJ = (group != null && !string.IsNullOrEmpty(group.icon)) ? UiSp("icon/" + group.icon + ".ddj") : null;

                var rowGo = new GameObject($"SkillRow_{rIdx}");
                var rowRt = rowGo.AddComponent<RectTransform>();
                rowRt.SetParent(_skillListParent, false);
                var rowLe = rowGo.AddComponent<LayoutElement>();
                rowLe.minHeight = 66f; rowLe.preferredHeight = 66f;
                var rowImg = rowGo.AddComponent<Image>();
                rowImg.sprite = bgBar;
                rowImg.color = (bgBar != null) ? Color.white : new Color(0.10f, 0.08f, 0.06f, 0.95f);

                // Left Group Icon
                if (rowIconFromDDJ != null)
                {
                    var giGo = new GameObject("GroupIcon");
                    var gi = giGo.AddComponent<RectTransform>();
                    gi.SetParent(rowRt, false);
                    gi.anchorMin = new Vector2(0f, 1f); gi.anchorMax = new Vector2(0f, 1f); gi.pivot = new Vector2(0.5f, 0.5f);
                    gi.anchoredPosition = new Vector2(26.463415f, -19.58f);
                    gi.sizeDelta = new Vector2(35f, 35f);
                    var gii = giGo.AddComponent<Image>();
                    gii.sprite = rowIconFromDDJ;
                    gii.color = Color.white;
                    gii.raycastTarget = false;
                    _hud.AddGoldBorder(gi, new Color(0.45f, 0.36f, 0.18f, 0.85f));
                }

                // 8 Columns
                for (int cIdx = 0; cIdx < 8; cIdx++)
                {
                    // Column centres step 36 units and are then scaled; for example, column 0 sits
                    // at 52.5 × 1.5121951 ≈ 79.4 and column 1 at 88.5 × 1.5121951 ≈ 133.8 from the
                    // row's left edge.
                    float slotX = (52.5f + 36f * cIdx) * 1.5121951f;
                    float slotY = -19.58f;

                    var lst = skillGrid[rIdx, cIdx];
                    // Empty cells still get a non-clickable placeholder frame, so all eight
                    // columns keep a uniform look.
                    if (lst == null || lst.Count == 0)
                    {
                        var emptyGo = new GameObject($"Empty_{cIdx}");
                        var eri = emptyGo.AddComponent<RectTransform>();
                        eri.SetParent(rowRt, false);
                        eri.anchorMin = new Vector2(0f, 1f); eri.anchorMax = new Vector2(0f, 1f); eri.pivot = new Vector2(0.5f, 0.5f);
                        eri.anchoredPosition = new Vector2(slotX, slotY);
                        eri.sizeDelta = new Vector2(37f, 37f);
                        var eii = emptyGo.AddComponent<Image>();
                        eii.sprite = slotNorm;
                        eii.color = (slotNorm != null) ? Color.white : new Color(0.08f, 0.07f, 0.06f, 0.95f);
                        eii.raycastTarget = false;
                        continue;
                    }

                    RensarenSkillDef curLearned = null;
                    RensarenSkillDef nextLearnable = null;
                    // Walking the sorted chain, curLearned ends as the highest learned tier and
                    // nextLearnable as the lowest unlearned one. Example: tiers 1 to 5 with 1 and
                    // 2 learned give 2 and 3; if tier 4 is also learned, curLearned becomes 4
                    // while nextLearnable stays 3.
                    foreach (var skInc in lst)
                    {
                        if (ch.learnedSkillIds.Contains(skInc.id)) curLearned = skInc;
                        else if (nextLearnable == null) nextLearnable = skInc;
                    }

                    // A slot shows its highest learned tier, or else the first tier still to
                    // learn.
                    RensarenSkillDef displaySk = curLearned ?? nextLearnable;
                    if (displaySk == null) continue;

                    if (firstVisibleSkill == null) firstVisibleSkill = displaySk;
                    // With no selection yet, the first drawn slot becomes selected, so the outline
                    // and detail panel have a target when the window first opens.
                    if (_selectedSkillId == 0) _selectedSkillId = displaySk.id;

                    // A slot counts as selected when the id matches its displayed, learned or next
                    // tier, so an id set by the UP button, which is the next tier, still maps back
                    // to this slot.
                    if (_selectedSkillId == displaySk.id || 
                       (curLearned != null && _selectedSkillId == curLearned.id) || 
                       (nextLearnable != null && _selectedSkillId == nextLearnable.id))
                    {
                        selectedVisibleSkill = displaySk;
                        firstLearnedOnSel = curLearned;
                        firstNextOnSel = nextLearnable;
                    }

                    // Prerequisites are checked on the tier that would be learned next: the next
                    // tier of a learned chain, otherwise the displayed first tier; a fully learned
                    // chain passes.
                    var candidateNextCheck = curLearned != null ? nextLearnable : displaySk;
                    bool groupPrereqsMet = candidateNextCheck == null || RensarenCombatSystem.AreSkillGroupPrereqsMet(ch, candidateNextCheck, out _);
                    bool groupMasteryTooHigh = curLearned == null && displaySk.reqMasteryLevel > ch.level;
                    // A slot is locked only while nothing in it is learned, and then when the
                    // required mastery level exceeds the character level, group prerequisites
                    // fail, or this mastery's level is below the requirement. Example: a
                    // requirement of 20 with mastery level 15 locks the slot even for a level-30
                    // character.
                    bool grpIsLk = (curLearned == null) && (groupMasteryTooHigh || !groupPrereqsMet || currentMasteryLv < displaySk.reqMasteryLevel);

                    RensarenSkillDef upgradeCandidate = nextLearnable ?? curLearned ?? displaySk;
                    // The candidate is the next tier, else the learned one; the returned flag, not
                    // the out values, drives the icon tint and the cyan outline below.
                    bool upgradeCapReached = RensarenCombatSystem.GetSkillLearnOrUpgradeState(ch, upgradeCandidate, out bool upgCanLearn, out bool upgCanSp, out bool upgCanPt, out bool upgIsPtAdv, out _);

                    var slotGo = new GameObject($"Sk_{displaySk.id}");
                    var sri = slotGo.AddComponent<RectTransform>();
                    sri.SetParent(rowRt, false);
                    sri.anchorMin = new Vector2(0f, 1f); sri.anchorMax = new Vector2(0f, 1f); sri.pivot = new Vector2(0.5f, 0.5f);
                    sri.anchoredPosition = new Vector2(slotX, slotY);
                    sri.sizeDelta = new Vector2(36f, 36f);
                    var sii = slotGo.AddComponent<Image>();
                    // The disabled sprite is used for locked slots only when it loaded; otherwise
                    // a locked slot falls through to the normal icon path.
                    if (grpIsLk && slotDis != null)
                    {
                        sii.sprite = slotDis;
                        sii.color = Color.white;
                    }
                    else
                    {
                        sii.sprite = UiSp(displaySk.icon + ".ddj") ?? etcPlus;
                        // Unlearned slots whose state check returned false are slightly greyed;
                        // when both the skill icon and etcPlus fail to load, the slot is a flat
                        // blue square.
                        sii.color = (sii.sprite != null) ? ((curLearned != null) ? Color.white : (upgradeCapReached ? Color.white : new Color(0.82f, 0.82f, 0.82f, 1f))) : new Color(0.2f, 0.3f, 0.5f, 1f);
                    }

                    // Frame outlines
                    if (_selectedSkillId == displaySk.id || (curLearned != null && _selectedSkillId == curLearned.id))
                    {
                        var ol = slotGo.AddComponent<Outline>();
                        ol.effectColor = new Color(1f, 0.9f, 0.25f, 1f);
                        ol.effectDistance = new Vector2(2f, -2f);
                    }
                    else if (!grpIsLk && nextLearnable != null && upgradeCapReached)
                    {
                        var ol = slotGo.AddComponent<Outline>();
                        ol.effectColor = new Color(0.32f, 0.86f, 1f, 0.96f);
                        ol.effectDistance = new Vector2(1.6f, -1.6f);
                    }
                    else
                    {
                        var ol = slotGo.AddComponent<Outline>();
                        ol.effectColor = (curLearned != null) ? new Color(0.68f, 0.62f, 0.42f, 0.85f) : new Color(0.28f, 0.28f, 0.28f, 0.82f);
                        ol.effectDistance = new Vector2(1f, -1f);
                    }

                    // A click selects the learned tier when there is one, else the displayed tier;
                    // WasRecentlyDragged filters out the click that ends a drag.
                    int pickId = (curLearned ?? displaySk).id;
                    var dragSk = slotGo.AddComponent<RensarenDraggableSkillIcon>();
                    var clkSk = slotGo.AddComponent<Button>();
                    clkSk.onClick.AddListener(() => {
                        if (dragSk.WasRecentlyDragged()) return;
                        RensarenAudioManager.Instance?.PlayUiClick();
                        // A click on the selected slot keeps it, so a double click there can cast.
                        if (_selectedSkillId == pickId) return;
                        _selectedSkillId = pickId;
                        RefreshSkillWindow();
                    });

                    // Support quick binding and double click actions
                    if (curLearned != null && curLearned.skillType != "passive")
                    {
                        int actSid = curLearned.id;
                        var rcClk = slotGo.AddComponent<RensarenPointerRightClick>();
                        rcClk.OnRightClick = () => {
                            BindSkillToNextFreeQuickSlot(ch, curLearned);
                        };
                        rcClk.OnDoubleClick = () => {
                            RensarenAudioManager.Instance?.PlayUiClick();
                            _hud?.World?.Combat?.TryCastSkill(actSid, _hud.World.PlayerCtrl?.SelectedMonster, false);
                        };
                    }

                    string tipTitle, tipDesc;
                    // The tooltip and the draggable icon get the learned tier's id when one
                    // exists, the current slot sprite, and the passive flag of the learned or
                    // displayed tier.
                    BuildSkillTooltip(ch, displaySk, curLearned, nextLearnable, out tipTitle, out tipDesc);
                    int slotSkillId = curLearned?.id ?? displaySk.id;
                    dragSk.Configure(_hud, slotSkillId, sii.sprite, curLearned != null,
                        (curLearned ?? displaySk).skillType == "passive",
                        groupMasteryTooHigh, tipTitle, tipDesc);

                    // Level display
                    if (curLearned != null)
                    {
                        // Tab border sprite underneath the number
                        if (slotTab != null)
                        {
                            // The level badge is parented to the slot and anchored at its
                            // bottom-right corner, so it follows the icon; it appears only for
                            // learned chains.
                            var ltGo = new GameObject("LvTab");
                            var ltr = ltGo.AddComponent<RectTransform>();
                            ltr.SetParent(sri, false);
                            ltr.anchorMin = new Vector2(1f, 0f); ltr.anchorMax = new Vector2(1f, 0f); ltr.pivot = new Vector2(1f, 0f);
                            ltr.anchoredPosition = new Vector2(0f, 0f);
                            ltr.sizeDelta = new Vector2(18f, 15f);
                            var ltImg = ltGo.AddComponent<Image>();
                            ltImg.sprite = slotTab;
                            ltImg.raycastTarget = false;
                        }
                        var lvNum = _hud.MakeText(sri, "LvNum", Vector2.zero, new Vector2(34f, 15f), 10, TextAnchor.LowerRight, new Color(1f, 0.97f, 0.68f, 1f), true);
                        lvNum.fontStyle = FontStyle.Bold;
                        lvNum.rectTransform.anchorMin = new Vector2(1f, 0f); lvNum.rectTransform.anchorMax = new Vector2(1f, 0f); lvNum.rectTransform.pivot = new Vector2(1f, 0f);
                        lvNum.rectTransform.anchoredPosition = new Vector2(-1.5f, 0.5f);
                        lvNum.text = curLearned.skillLevel.ToString();
                    }

                    // Action key state
                    var actGo = new GameObject("ActBtn");
                    // Below each slot, a 40 by 18 strip at y −51.7 shows one state: closed when
                    // locked, max when maxed, an UP button when a next tier exists, or max
                    // otherwise.
                    var ari = actGo.AddComponent<RectTransform>();
                    ari.SetParent(rowRt, false);
                    ari.anchorMin = new Vector2(0f, 1f); ari.anchorMax = new Vector2(0f, 1f); ari.pivot = new Vector2(0.5f, 0.5f);
                    ari.anchoredPosition = new Vector2(slotX, -51.7f);
                    ari.sizeDelta = new Vector2(40f, 18f);
                    var aii = actGo.AddComponent<Image>();
                    // A learned chain counts as maxed with no next tier, or when the character is
                    // level 80 or below and the next tier needs mastery above 80. Example: level
                    // 75 with a next tier needing 81 shows max; at level 81 the same slot shows
                    // UP.
                    bool isMaxed = curLearned != null && (nextLearnable == null || (ch.level <= 80 && nextLearnable.reqMasteryLevel > 80));
                    if (grpIsLk)
                    {
                        aii.sprite = slotClose;
                        aii.color = (slotClose != null) ? Color.white : new Color(0.14f, 0.14f, 0.15f, 0.85f);
                        aii.raycastTarget = false;
                    }
                    else if (isMaxed)
                    {
                        aii.sprite = slotMax ?? slotUp;
                        aii.color = Color.white;
                        aii.raycastTarget = false;
                    }
                    else if (nextLearnable != null)
                    {
                        // Only the check's returned flag is used here: blue with a gold outline
                        // when it passes, grey otherwise, yet the Button is added either way, so
                        // the strip stays clickable.
                        bool isUpNow = RensarenCombatSystem.GetSkillLearnOrUpgradeState(ch, nextLearnable, out var upCanLearn, out var upCanSp, out var upCanPt, out var upIsPtAdv, out _);
                        aii.sprite = null;
                        aii.color = isUpNow
                            ? new Color(0.14f, 0.54f, 0.94f, 1f)
                            : new Color(0.17f, 0.18f, 0.2f, 0.92f);

                        var btnOutline = actGo.AddComponent<Outline>();
                        btnOutline.effectColor = isUpNow
                            ? new Color(1f, 0.88f, 0.34f, 1f)
                            : new Color(0.32f, 0.33f, 0.36f, 0.9f);
                        btnOutline.effectDistance = isUpNow ? new Vector2(1.4f, -1.4f) : new Vector2(1f, -1f);

                        var upLbl = _hud.MakeSharpText(actGo.transform, "UpLbl", Vector2.zero, new Vector2(40f, 18f), 10,
                            TextAnchor.MiddleCenter, isUpNow
                                ? new Color(1f, 0.99f, 0.88f, 1f)
                                : new Color(0.52f, 0.54f, 0.58f, 0.92f), true);
                        upLbl.text = "UP";
                        upLbl.raycastTarget = false;
                        upLbl.gameObject.AddComponent<RensarenSkipLocalizationTag>();
                        int upId = nextLearnable.id;
                        var upBtn = actGo.AddComponent<Button>();
                        upBtn.targetGraphic = aii;
                        // Pressing UP selects the next tier and opens the practice box for it; the
                        // window is not redrawn from this handler.
                        upBtn.onClick.AddListener(() => {
                            RensarenAudioManager.Instance?.PlayUiClick();
                            _selectedSkillId = upId;
                            OpenSkillPracticeBoxForSkill(upId);
                        });
                    }
                    else
                    {
                        aii.sprite = slotMax ?? slotUp;
                        aii.color = Color.white;
                        aii.raycastTarget = false;
                    }
                }
                rIdx++;
            }

            // Fill detail view with selected skill preview animation
            var detailDef = selectedVisibleSkill ?? firstVisibleSkill;
            if (detailDef != null && _skillDetailTitleText != null)
            {
                // viewLevel is the slot's learned tier and viewPrereq its next tier; the fallbacks
                // cover a detailDef taken from firstVisibleSkill, where those fields were never
                // set.
                var viewLevel = firstLearnedOnSel;
                if (viewLevel == null && ch.learnedSkillIds.Contains(detailDef.id)) viewLevel = detailDef;
                var viewPrereq = firstNextOnSel;
                if (viewPrereq == null && !ch.learnedSkillIds.Contains(detailDef.id)) viewPrereq = detailDef;

                var tier = viewLevel ?? detailDef;
                var groupList = db.GetSkillsByGroup(tier.groupId);
                // The shown maximum is the highest skillLevel among grid-placed skills with an SP
                // cost in the tier's group, never below the tier's own level. Example: levels 1 to
                // 7 where level 7 costs 0 SP gives a maximum of 6.
                int synthesizedMaxLvl = tier.skillLevel;
                if (groupList != null)
                {
                    for (int j = 0; j < groupList.Count; j++)
                    {
                        if (groupList[j].uiRow >= 0 && groupList[j].spCost > 0 && groupList[j].skillLevel > synthesizedMaxLvl)
                            synthesizedMaxLvl = groupList[j].skillLevel;
                    }
                }

                if (_skillDetailIcon != null)
                {
                    _skillDetailIcon.sprite = UiSp(tier.icon + ".ddj") ?? etcPlus;
                    _skillDetailIcon.color = (_skillDetailIcon.sprite != null) ? Color.white : new Color(0.25f, 0.35f, 0.55f, 1f);
                }

                string masName = GetLocalizedMasteryTitle(tier.masteryId, "");
                // A learned tier shows its level over the maximum; an unlearned skill shows 0 over
                // the maximum in a warning colour.
                _skillDetailTitleText.text = (viewLevel != null)
                    ? $"{viewLevel.name}  <color=#8ecaff>[Cấp {viewLevel.skillLevel}/{synthesizedMaxLvl}]</color>  <color=#b5ad98>• {masName}</color>"
                    : $"{detailDef.name}  <color=#ff9880>[Chưa học 0/{synthesizedMaxLvl}]</color>  <color=#b5ad98>• {masName}</color>";

                _skillDetailSubText.text = FormatSkillInspectorRichVi(ch, detailDef, viewLevel, viewPrereq, synthesizedMaxLvl);
                if (_skillDetailScrollRect != null)
                {
                    // Forcing a canvas update lays out the new text first, so resetting the scroll
                    // position to 1 leaves the details at the top.
                    Canvas.ForceUpdateCanvases();
                    _skillDetailScrollRect.verticalNormalizedPosition = 1f;
                }

                if (_skillDetailLearnBtn != null)
                {
                    // This button outlives each refresh, so old listeners are removed first;
                    // otherwise every redraw would stack one more handler.
                    _skillDetailLearnBtn.onClick.RemoveAllListeners();
                    if (viewPrereq != null)
                    {
                        // The label shows the next tier's SP cost; the flag only sets colours and
                        // outline, and the button opens the practice box even when the check
                        // fails.
                        bool canLvl = RensarenCombatSystem.GetSkillLearnOrUpgradeState(ch, viewPrereq, out var canLearn, out var canSp, out var canPt, out var isTpAdv, out _);
                        int learnSid = viewPrereq.id;
                        _skillDetailLearnLabel.text = $"UP ({viewPrereq.spCost})";
                        _skillDetailLearnLabel.color = canLvl
                            ? new Color(1f, 0.98f, 0.78f, 1f)
                            : new Color(0.58f, 0.6f, 0.64f, 0.9f);
                        _skillDetailLearnBtn.GetComponent<Image>().color = canLvl
                            ? new Color(0.32f, 0.76f, 1f, 1f)
                            : new Color(0.34f, 0.35f, 0.38f, 0.82f);
                        if (_skillDetailLearnOutline != null)
                            _skillDetailLearnOutline.enabled = canLvl;
                        _skillDetailLearnBtn.onClick.AddListener(() => {
                            RensarenAudioManager.Instance?.PlayUiClick();
                            OpenSkillPracticeBoxForSkill(learnSid);
                        });
                    }
                    else
                    {
                        // With no next tier the button reads MAX, and since the listeners were
                        // cleared, pressing it does nothing.
                        _skillDetailLearnLabel.text = "MAX";
                        _skillDetailLearnLabel.color = new Color(0.78f, 1f, 0.78f, 1f);
                        _skillDetailLearnBtn.GetComponent<Image>().color = new Color(0.36f, 0.56f, 0.36f, 0.85f);
                        if (_skillDetailLearnOutline != null)
                            _skillDetailLearnOutline.enabled = false;
                    }
                }

                _skillDetailActBtn.onClick.RemoveAllListeners();
                // Key binding is offered only for a learned, non-passive tier; otherwise the label
                // names passive or unlearned and the button has no listener.
                if (viewLevel != null && viewLevel.skillType != "passive")
                {
                    RensarenSkillDef bindSkillRef = viewLevel;
                    _skillDetailActLabel.text = "Gán Phím";
                    _skillDetailActBtn.GetComponent<Image>().color = Color.white;
                    _skillDetailActBtn.onClick.AddListener(() =>
                    {
                        RensarenAudioManager.Instance?.PlayUiClick();
                        BindSkillToNextFreeQuickSlot(ch, bindSkillRef);
                    });
                }
                else
                {
                    _skillDetailActLabel.text = detailDef.skillType == "passive" ? "Bị động" : "Chưa học";
                    _skillDetailActBtn.GetComponent<Image>().color = new Color(0.55f, 0.55f, 0.55f, 0.78f);
                }

                // Render preview
                if (_skillPreviewStage != null)
                {
                    // The stage is made visible only while the window is active, but ShowSkill
                    // runs either way; the render texture is handed to the raw image once, on the
                    // first refresh that finds it empty.
                    if (_skillWin != null && _skillWin.activeSelf)
                        _skillPreviewStage.SetVisible(true);
                    _skillPreviewStage.ShowSkill(ch, detailDef);
                    if (_skillPreviewRawImg != null && _skillPreviewRawImg.texture == null)
                        _skillPreviewRawImg.texture = _skillPreviewStage.PreviewTexture;
                }
                if (_skillPreviewCaption != null)
                    _skillPreviewCaption.text = $"{detailDef.name}  |  Xem lại";
            }
        }
    }
}
