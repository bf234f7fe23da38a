/*
 * Builds the window where the character learns alchemy recipes. Opening it picks a recipe to show.
 * Every render then clears the window body and rebuilds it from the recipe database and the
 * character's data. The left pane is a collapsible tree of recipes grouped by category. The upper
 * right shows the selected recipe's result and its four element costs, the lower right shows
 * level, gold and learned status, and a footer and a row of buttons sit below. State that must
 * survive a rebuild lives in fields: the selected recipe id, the feedback message, the tree's
 * scroll position and which root and categories are collapsed, and each click handler changes one
 * of these and then renders again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Does nothing without a character and the window object. Before the first render it
        /// resets per-opening state: the feedback message is cleared and the scroll position is set
        /// to 1, which in a Unity ScrollRect is the top of the list.
        /// </summary>
        private void OpenLearnRecipeWindow()
        {
            var ch = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            if (ch == null || _learnRecipeWin == null) return;
            
            // Close NPC window if open
            if (_npcWin != null) _npcWin.SetActive(false);
            
            _learnRecipeMsg = "";
            _learnTreeScrollNorm = 1.0f;
            
            // Auto select first unlearned recipe
            if (_learnSelectedRecipeId <= 0 || !wdb.CraftRecipes.Exists(r => r != null && r.requiresLearn && r.id == _learnSelectedRecipeId))
            {
                // A previous selection is kept only while it still names a recipe that requires
                // learning. Otherwise the first such recipe the character has not learned is
                // chosen, then any such recipe, then 0 when there are none. Example: with recipes
                // 5 (learned) and 9 (not learned) in that order, the id becomes 9; if both are
                // learned it becomes 5.
                var first = wdb.CraftRecipes.Find(r => r != null && r.requiresLearn && !RensarenWorldManager.IsRecipeLearned(ch, r));
                if (first == null) first = wdb.CraftRecipes.Find(r => r != null && r.requiresLearn);
                _learnSelectedRecipeId = first?.id ?? 0;
            }
            
            _learnRecipeWin.SetActive(true);
            // Moving the window to the end of its parent's children makes it draw above its
            // siblings.
            _learnRecipeWin.transform.SetAsLastSibling();
            RensarenAudioManager.Instance?.PlayUiOpen();
            RenderLearnRecipeWindow();
        }
        
        /// <summary>
        /// Rebuilds every child of the window body from scratch, which is why each click handler in
        /// the window can simply call it after changing state. The order matters: the old scroll
        /// position is read before the children are cleared, MakeScrollList creates the new
        /// ScrollRect, and the saved position is written back only after a forced layout update at
        /// the end.
        /// </summary>
        private void RenderLearnRecipeWindow()
        {
            var ch = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            if (ch == null || _learnRecipeBody == null) return;
            
            if (_learnRecipeScrollRect != null)
            {
                // Saving here, before ClearChildren removes the old ScrollRect, keeps the tree
                // from jumping back to the top whenever a node is clicked. The value is clamped
                // because a scroll rect can report values slightly outside 0..1 while
                // overscrolling.
                _learnTreeScrollNorm = Mathf.Clamp01(_learnRecipeScrollRect.verticalNormalizedPosition);
            }
            // The field is refilled through MakeScrollList's out parameter further down.
            _learnRecipeScrollRect = null;
            ClearChildren(_learnRecipeBody);
            
            // Some lookups fall back to a related sprite when a variant is missing. The others may
            // be null, and the code below checks them before use.
            Sprite spBlue = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            Sprite spGreen = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png") ?? spBlue;
            Sprite spTitleBlue = UiSp("interface/quest/qst_subwindow_title.png");
            Sprite spTitleYellow = UiSp("interface/quest/qst_subwindow_title02.png") ?? spTitleBlue;
            
            var spPlus = UiSp("interface/quest/qst_list_open_button.png");
            var spMinus = UiSp("interface/quest/qst_list_close_button.png");
            var spSelectorMid = UiSp("interface/ifcommon/com_bar01select_mid.png");
            
            var spSlot = UiSp("interface/make/make_slot.png");
            var spStuff = UiSp("interface/make/make_stuff.png");
            var spStuffDisable = UiSp("interface/make/make_stuff_disable.png") ?? spStuff;
            
            // Traced layout: the tree pane runs from x 2 to 208, and the right panes start at 214,
            // leaving a 6 px gap, and end at 514. The tree pane is 320 high from y -2, so it ends
            // at -322, the same place the 116 high condition panel starting at -206 ends.
            const float contentX = 2f;
            const float paneTop = -2f;
            const float paneH = 320f;
            const float treeW = 206f;
            const float materialX = 214f;
            const float materialW = 300f;
            
            // The four fixed names always come first in the tree, in this order. Any other
            // category found on a recipe is appended after them, in the order it is first seen.
            var categoryOrder = new List<string>
            {
                "Đá Khảm", "Đá Phép", "Đá Thuộc Tính", "Dược phẩm"
            };
            // Keys ignore case, so a recipe category that differs from a fixed name only in letter
            // case joins that fixed group and is shown under the fixed spelling.
            var recipesByCategory = new Dictionary<string, List<RensarenCraftRecipeDef>>(StringComparer.OrdinalIgnoreCase);
            foreach (var catName in categoryOrder)
            {
                recipesByCategory[catName] = new List<RensarenCraftRecipeDef>();
            }
            
            RensarenCraftRecipeDef selectedRecipe = null;
            
            // 1. Group recipes
            foreach (var r in wdb.CraftRecipes)
            {
                if (r == null || !r.requiresLearn) continue;
                // Recipes with a null or empty category go into a "Khác" group, which is created
                // on demand like any other unknown category.
                string category = string.IsNullOrEmpty(r.category) ? "Khác" : r.category;
                if (!recipesByCategory.TryGetValue(category, out var list))
                {
                    list = new List<RensarenCraftRecipeDef>();
                    recipesByCategory[category] = list;
                    categoryOrder.Add(category);
                }
                list.Add(r);
                // Matching during grouping shows whether the stored id still belongs to a recipe
                // that requires learning.
                if (r.id == _learnSelectedRecipeId) selectedRecipe = r;
            }
            
            // Fallback when the stored id is stale or 0: take the first recipe of the first
            // non-empty group in display order. This can differ from the pick in
            // OpenLearnRecipeWindow, which follows database order. Example: if the database lists
            // a "Dược phẩm" recipe before a "Đá Khảm" one, this path chooses the "Đá Khảm" recipe.
            if (selectedRecipe == null)
            {
                foreach (var catName in categoryOrder)
                {
                    if (recipesByCategory[catName].Count > 0)
                    {
                        selectedRecipe = recipesByCategory[catName][0];
                        break;
                    }
                }
                // Writing the id back makes the fallback choice stick for later rebuilds.
                _learnSelectedRecipeId = selectedRecipe != null ? selectedRecipe.id : 0;
            }
            
            // Left: Category tree panel
            var treePanel = MakeLearnPanel("LearnCatTreePanel", new Vector2(contentX, paneTop), new Vector2(treeW, paneH), spGreen);
            MakeLearnTitleBar(treePanel, "Chủng loại", treeW, spTitleBlue);
            
            // The out parameter gives _learnRecipeScrollRect this rebuild's scroll rect, which the
            // restore step at the end of the method relies on.
            var scrollHost = MakeScrollList(treePanel, new Vector2(4, -29), new Vector2(treeW - 8, paneH - 33), out Transform treeList, false, default, true, out _learnRecipeScrollRect);
            if (scrollHost.TryGetComponent<Image>(out var scrollBg))
            {
                scrollBg.color = new Color(0.025f, 0.028f, 0.034f, 0.78f);
            }
            // The layout group stacks the tree rows. Leaves set their own height through a
            // LayoutElement.
            var vlgTree = treeList.GetComponent<VerticalLayoutGroup>();
            if (vlgTree != null)
            {
                vlgTree.padding = new RectOffset(2, 2, 4, 6);
                vlgTree.spacing = 1f;
            }
            
            // Root node: Giả Kim Thuật
            MakeTreeNode(treeList, "TreeRoot", "Giả Kim Thuật", 4, _learnRootOpen, new Color(1.0f, 0.92f, 0.56f, 1f), () =>
            {
                // Toggling the root hides or shows all categories at once. The set of closed
                // categories is left alone, so each category keeps its own state when the root
                // reopens.
                _learnRootOpen = !_learnRootOpen;
                RenderLearnRecipeWindow();
            });
            
            if (_learnRootOpen)
            {
                foreach (var catName in categoryOrder)
                {
                    var list = recipesByCategory[catName];
                    if (list.Count == 0) continue;
                    string capCat = catName;
                    
                    // A category counts as open unless it is listed in _learnClosedCats, so each
                    // newly seen category starts expanded.
                    bool isOpen = !_learnClosedCats.Contains(capCat);
                    MakeTreeNode(treeList, "TreeCat_" + capCat, $"{capCat} ({list.Count})", 14, isOpen, new Color(0.92f, 0.89f, 0.78f, 1f), () =>
                    {
                        if (_learnClosedCats.Contains(capCat)) _learnClosedCats.Remove(capCat);
                        else _learnClosedCats.Add(capCat);
                        RenderLearnRecipeWindow();
                    });
                    
                    if (isOpen)
                    {
                        foreach (var rec in list)
                        {
                            var capRec = rec;
                            // Comparing ids against selectedRecipe also covers the fallback case,
                            // where _learnSelectedRecipeId was just rewritten.
                            bool selected = selectedRecipe != null && rec.id == selectedRecipe.id;
                            bool alreadyLearned = RensarenWorldManager.IsRecipeLearned(ch, rec);
                            // Only the level is checked here; gold is checked separately in the
                            // condition panel.
                            bool canLearn = ch.level >= rec.reqLevel;
                            
                            var leaf = new GameObject("Leaf_" + rec.id.ToString());
                            leaf.transform.SetParent(treeList, false);
                            var rowBg = leaf.AddComponent<Image>();
                            // There are three backgrounds: the selector sprite when the row is
                            // selected, a plain dark fill when that sprite is missing, and
                            // otherwise a white fill at alpha 0.002. That last fill is effectively
                            // invisible but keeps an Image on the row, which gives the Button
                            // added below an area to receive clicks.
                            if (selected && spSelectorMid != null)
                            {
                                rowBg.sprite = spSelectorMid;
                                rowBg.type = Image.Type.Simple;
                                rowBg.color = new Color(1.0f, 0.94f, 0.68f, 0.88f);
                            }
                            else if (selected)
                            {
                                rowBg.color = new Color(0.32f, 0.25f, 0.11f, 0.92f);
                            }
                            else
                            {
                                rowBg.color = new Color(1f, 1f, 1f, 0.002f);
                            }
                            
                            var leafLayout = leaf.AddComponent<LayoutElement>();
                            leafLayout.preferredHeight = 22f;
                            var leafRt = leaf.GetComponent<RectTransform>();
                            
                            // Colour priority is selected first, then learned (green), then level
                            // met (light), and otherwise reddish. A selected row that is also
                            // learned shows the selected colour but still keeps its "✓" mark.
                            var itemColor = selected ? new Color(1.0f, 0.96f, 0.66f, 1f) :
                                            (alreadyLearned ? new Color(0.56f, 0.94f, 0.64f, 1f) :
                                            (canLearn ? new Color(0.92f, 0.91f, 0.86f, 1f) : new Color(0.86f, 0.56f, 0.52f, 1f)));
                            string statusIcon = alreadyLearned ? "✓ " : "• ";
                            var recipeTxt = _hud.MakeText(leafRt, "Lbl", new Vector2(28, -1), new Vector2(154, 20), 10, TextAnchor.MiddleLeft, itemColor, selected);
                            recipeTxt.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
                            recipeTxt.resizeTextForBestFit = true;
                            recipeTxt.resizeTextMinSize = 8;
                            recipeTxt.resizeTextMaxSize = 10;
                            recipeTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
                            recipeTxt.verticalOverflow = VerticalWrapMode.Truncate;
                            recipeTxt.text = statusIcon + rec.name;
                            
                            var recBtn = leaf.AddComponent<Button>();
                            // Picking a leaf clears the old feedback message, so the result of
                            // learning one recipe is not shown beside another.
                            recBtn.onClick.AddListener(() =>
                            {
                                RensarenAudioManager.Instance?.PlayUiClick();
                                _learnSelectedRecipeId = capRec.id;
                                _learnRecipeMsg = "";
                                RenderLearnRecipeWindow();
                            });
                            
                            var tooltip = leaf.AddComponent<RensarenHudSimpleTooltip>();
                            // The tooltip text is given as delegates that read the recipe captured
                            // for this row.
                            tooltip.Configure(_hud, () => $"{capRec.name}", () => capRec.desc, null);
                        }
                    }
                }
            }
            AddEdgeFrame(treePanel, "interface/ifcommon/com_blacksquare_", 4f, 4f);
            
            // Right: Material Panel (Nguyên liệu chế tạo)
            var matPanel = MakeLearnPanel("LearnMaterialPanel", new Vector2(materialX, paneTop), new Vector2(materialW, 198f), spBlue);
            MakeLearnTitleBar(matPanel, "Nguyên liệu chế tạo", materialW, spTitleYellow);
            
            if (selectedRecipe != null)
            {
                // itemDef may be null. The slot, quantity and tooltip are still built, with no
                // icon and a generic name in the tooltip.
                var itemDef = wdb.GetItem(selectedRecipe.resultItemId);
                
                // Output Slot
                var outSlot = _hud.MakeBox(matPanel, "OutSlot", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -34), new Vector2(60, 44), Color.white, 1, false);
                // Without the slot sprite, a dark fill with a gold border stands in for it.
                if (spSlot != null) outSlot.GetComponent<Image>().sprite = spSlot;
                else
                {
                    outSlot.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.96f);
                    _hud.AddGoldBorder(outSlot, new Color(0.74f, 0.62f, 0.28f, 0.9f));
                }
                
                if (itemDef != null)
                {
                    var icImg = _hud.MakeBox(outSlot, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34, 34), Color.white, 0.5f, false).GetComponent<Image>();
                    // The item icon is looked up by the definition's icon name with ".ddj"
                    // appended.
                    icImg.sprite = UiSp(itemDef.icon + ".ddj");
                    icImg.preserveAspect = true;
                    icImg.raycastTarget = false;
                }
                var outQty = _hud.MakeText(outSlot, "Qty", new Vector2(0, -26), new Vector2(56, 16), 9, TextAnchor.LowerRight, new Color(0.6f, 1f, 0.7f, 1f), true);
                outQty.fontStyle = FontStyle.Bold;
                outQty.text = $"x{selectedRecipe.resultCount}";
                
                var outTip = outSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                outTip.Configure(_hud, () => itemDef != null ? $"{itemDef.name}" : "Vật phẩm chế tạo", () => itemDef != null ? $"{itemDef.quality} • Kg: 0.0\n{itemDef.desc ?? ""}" : "Vật phẩm chế tạo", null);
                
                var outName = _hud.MakeSharpText(matPanel, "OutName", new Vector2(76, -31), new Vector2(216, 18), 11, TextAnchor.MiddleLeft, new Color(1f, 0.88f, 0.46f, 1f), true);
                outName.horizontalOverflow = HorizontalWrapMode.Wrap;
                outName.verticalOverflow = VerticalWrapMode.Truncate;
                outName.text = selectedRecipe.name;
                
                var outMeta = _hud.MakeText(matPanel, "OutMeta", new Vector2(76, -49), new Vector2(216, 15), 9, TextAnchor.MiddleLeft, new Color(0.72f, 0.86f, 1f, 1f));
                // Only a lower bound of 1 is applied here. The element lookups below also cap the
                // degree at 12, so a degree 15 recipe shows "Bậc 15" here while its element names
                // use 12.
                outMeta.text = $"{selectedRecipe.category} • Bậc {Mathf.Max(1, selectedRecipe.degree)}";
                
                var outDesc = _hud.MakeText(matPanel, "OutDesc", new Vector2(76, -64), new Vector2(216, 26), 8, TextAnchor.UpperLeft, new Color(0.84f, 0.83f, 0.78f, 1f));
                outDesc.horizontalOverflow = HorizontalWrapMode.Wrap;
                outDesc.verticalOverflow = VerticalWrapMode.Truncate;
                outDesc.text = selectedRecipe.desc;
                
                // Separator line
                _hud.MakeBox(matPanel, "Sep", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -92), new Vector2(-18, 1), new Color(0.74f, 0.64f, 0.36f, 0.28f), 1, true).GetComponent<Image>().raycastTarget = false;
                
                var elementHdr = _hud.MakeText(matPanel, "ElemHdr", new Vector2(10, -95), new Vector2(280, 16), 9, TextAnchor.MiddleLeft, new Color(0.9f, 0.88f, 0.78f, 1f), true);
                elementHdr.fontStyle = FontStyle.Bold;
                elementHdr.text = "Nguyên tố yêu cầu:";
                
                // A degree of 0 or below becomes 1, and anything above 12 becomes 12. The ":00"
                // format pads to two digits, so degree 3 builds "..._EARTH_03" and degree 20
                // builds "..._EARTH_12".
                int degree = Mathf.Clamp(selectedRecipe.degree > 0 ? selectedRecipe.degree : 1, 1, 12);
                int earthItemId = ResolveReagentItemId($"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{degree:00}");
                int waterItemId = ResolveReagentItemId($"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{degree:00}");
                int fireItemId = ResolveReagentItemId($"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{degree:00}");
                int windItemId = ResolveReagentItemId($"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{degree:00}");
                // Each tuple holds, in order, the icon path, the display name, the value resolved
                // for that element's reagent and the recipe's cost for that element.
                var elements = new[]
                {
                    ("icon/item/etc/archemy_element_earth.png", "Đất", earthItemId, selectedRecipe.earthCost, new Color(0.94f, 0.8f, 0.44f, 1f)),
                    ("icon/item/etc/archemy_element_water.png", "Nước", waterItemId, selectedRecipe.waterCost, new Color(0.46f, 0.86f, 1f, 1f)),
                    ("icon/item/etc/archemy_element_fire.png", "Lửa", fireItemId, selectedRecipe.fireCost, new Color(1f, 0.5f, 0.36f, 1f)),
                    ("icon/item/etc/archemy_element_wind.png", "Gió", windItemId, selectedRecipe.windCost, new Color(0.62f, 1f, 0.74f, 1f))
                };
                for (int i = 0; i < 4; i++)
                {
                    var el = elements[i];
                    // Slots step 68 px from x 18, giving 18, 86, 154 and 222. The last 46 px slot
                    // ends at 268, inside the 300 px panel.
                    float ex = 18 + i * 68;
                    var slot = _hud.MakeBox(matPanel, "ElemSlot_" + i.ToString(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(ex, -114), new Vector2(46, 46), Color.white, 1, false);
                    // A zero cost selects the disabled slot sprite and, further down, a greyed
                    // icon and a grey caption, so elements the recipe does not need look inactive.
                    var bgImg = el.Item4 > 0 ? spStuff : spStuffDisable;
                    if (bgImg != null) slot.GetComponent<Image>().sprite = bgImg;
                    else
                    {
                        slot.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
                        _hud.AddGoldBorder(slot, new Color(0.55f, 0.48f, 0.30f, 0.75f));
                    }
                    
                    var icSpr = UiSp(el.Item1);
                    if (icSpr != null)
                    {
                        var icImg = _hud.MakeBox(slot, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, el.Item4 > 0 ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.72f), 1, false);
                        icImg.offsetMin = new Vector2(6, 6); icImg.offsetMax = new Vector2(-6, -6);
                        var icU = icImg.GetComponent<Image>();
                        icU.sprite = icSpr;
                        icU.preserveAspect = true;
                        icU.raycastTarget = false;
                    }
                    
                    // Item3 here is how many of the reagent the bag holds (ResolveReagentItemId
                    // returns the count), and it is what the label and tooltip show next to the cost.
                    string capQtyLabel = el.Item4 > 0 ? $"{el.Item3}/{el.Item4}" : "0";
                    // A zero cost shows just "0" in grey. Otherwise the label reads "have/need":
                    // for example 3 against a cost of 5 shows "3/5" in orange, and 5 or more
                    // against 5 shows green.
                    Color qtyColor = el.Item4 == 0 ? new Color(0.62f, 0.62f, 0.62f, 1f) : (el.Item3 >= el.Item4 ? new Color(0.56f, 1f, 0.68f, 1f) : new Color(1f, 0.8f, 0.48f, 1f));
                    // The caption starts 8 px left of the slot and is 62 px wide, so its centre
                    // (ex + 23) lines up with the centre of the 46 px slot.
                    var elemCap = _hud.MakeText(matPanel, "ElemCap_" + i.ToString(), new Vector2(ex - 8, -162), new Vector2(62, 28), 8, TextAnchor.UpperCenter, qtyColor, true);
                    elemCap.supportRichText = true;
                    elemCap.text = el.Item2 + "\n<b>" + capQtyLabel + "</b>";
                    
                    var elTip = slot.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    string capName = el.Item2;
                    // The lambdas capture this iteration's el and capName, so each slot's tooltip
                    // reports its own element and counts.
                    elTip.Configure(_hud, () => $"Nguyên tố {capName} (Bậc {degree})", () => $"• Cần khi chế tạo: {el.Item4}\n• Đang có trong túi: {el.Item3}", null);
                }
            }
            AddEdgeFrame(matPanel, "interface/ifcommon/com_blacksquare_", 4f, 4f);
            
            // Lower Right: Condition Panel (Điều kiện)
            var condBox = MakeLearnPanel("LearnConditionPanel", new Vector2(materialX, -206), new Vector2(materialW, 116), spGreen);
            MakeLearnTitleBar(condBox, "Điều kiện", materialW, spTitleBlue);
            
            // With no selection all three flags are false, and the learn button below stays
            // disabled.
            bool isLearned = selectedRecipe != null && RensarenWorldManager.IsRecipeLearned(ch, selectedRecipe);
            bool lvlOk = selectedRecipe != null && ch.level >= selectedRecipe.reqLevel;
            bool goldOk = selectedRecipe != null && ch.gold >= selectedRecipe.learnCostGold;
            
            if (selectedRecipe != null)
            {
                MakeLearnCondRow("CondLv", -32, "Cấp độ yêu cầu:", $"Cấp {selectedRecipe.reqLevel} (Hiện có: {ch.level})", lvlOk ? new Color(0.56f, 1f, 0.68f, 1f) : new Color(1f, 0.54f, 0.48f, 1f));
                MakeLearnCondRow("CondGold", -52, "Chi phí học:", $"{selectedRecipe.learnCostGold:N0} Vàng", goldOk ? new Color(1f, 0.88f, 0.42f, 1f) : new Color(1f, 0.54f, 0.48f, 1f));
                // Learned status wins; otherwise "Có thể học" requires both the level and the gold
                // condition.
                string status = isLearned ? "Đã học ✓" : (lvlOk && goldOk ? "Có thể học" : "Chưa đủ điều kiện");
                Color statusColor = isLearned ? new Color(0.56f, 1f, 0.68f, 1f) : (lvlOk && goldOk ? new Color(0.58f, 0.88f, 1f, 1f) : new Color(1f, 0.64f, 0.54f, 1f));
                MakeLearnCondRow("CondState", -72, "Trạng thái:", status, statusColor);
                
                // Rich text is enabled because the learn handler wraps its messages in colour
                // tags.
                if (!string.IsNullOrEmpty(_learnRecipeMsg))
                {
                    var msgTxt = _hud.MakeText(condBox, "Feedback", new Vector2(12, -92), new Vector2(276, 18), 9, TextAnchor.MiddleLeft, Color.white, true);
                    msgTxt.supportRichText = true;
                    msgTxt.text = _learnRecipeMsg;
                }
            }
            AddEdgeFrame(condBox, "interface/ifcommon/com_blacksquare_", 4f, 4f);
            
            // Footer info
            var footerPanel = MakeLearnPanel("LearnFooterInfo", new Vector2(contentX, -326), new Vector2(512, 28), spBlue);
            // The footer starts at y -326, 4 px below the -322 bottom shared by the upper panes,
            // and is 512 wide, so it ends at x 514 like the right panes.
            AddEdgeFrame(footerPanel, "interface/ifcommon/com_blacksquare_", 4f, 4f);
            
            var footerRt = footerPanel.GetComponent<RectTransform>();
            var tip = _hud.MakeText(footerRt, "Tip", new Vector2(10, -4), new Vector2(342, 20), 9, TextAnchor.MiddleLeft, new Color(0.88f, 0.87f, 0.82f, 1f));
            tip.resizeTextForBestFit = true;
            tip.resizeTextMinSize = 7;
            tip.resizeTextMaxSize = 9;
            tip.text = "Chọn công thức bên trái rồi nhấn \"Học\". Xem tại bảng Chế tạo (phím A).";
            var goldBal = _hud.MakeSharpText(footerRt, "GoldBal", new Vector2(354, -4), new Vector2(148, 20), 10, TextAnchor.MiddleRight, new Color(1f, 0.9f, 0.48f, 1f), true);
            goldBal.text = $"Vàng: {ch.gold:N0}";
            
            // Buttons row
            var openCraftBtn = MakePk2ComButton(_learnRecipeBody, "BtnOpenCraftFromLearn", new Vector2(contentX, -360), new Vector2(138, 27), "Chế tạo (Phím A)", () =>
            {
                RensarenWorldManager.Instance?.ToggleCraft();
            }, 10);
            
            // The learn handler uses the recipe selected when this render ran. Choosing another
            // recipe always rebuilds the window, and with it this button.
            var capSel = selectedRecipe;
            // The button row at y -360 sits below the footer, which ends at -354. The craft button
            // spans x 2 to 140, this one 302 to 404 and the close button 412 to 514, so the last
            // one lines up with the right edge of the panes.
            var learnBtn = MakePk2ComButton(_learnRecipeBody, "BtnLearnRecipeOk", new Vector2(302, -360), new Vector2(102, 27), "Học", () =>
            {
                // Each outcome sets _learnRecipeMsg and then rebuilds, so the message appears and
                // the learned state and gold are read again. Failure text from
                // TryLearnAlchemyRecipe is shown in red.
                if (capSel == null || ch == null) return;
                // An already learned recipe only produces a message; TryLearnAlchemyRecipe is not called.
                if (RensarenWorldManager.IsRecipeLearned(ch, capSel))
                {
                    _learnRecipeMsg = $"Đã học {capSel.name}.";
                }
                else if (!RensarenWorldManager.Instance.TryLearnAlchemyRecipe(capSel, out string err))
                {
                    _learnRecipeMsg = $"<color=#FF6F5F>{err}</color>";
                }
                else
                {
                    _learnRecipeMsg = $"<color=#72EA8C>Đã học {capSel.name}.</color> {wdb.GetTooltipSys(1875)}";
                }
                RenderLearnRecipeWindow();
            }, 10);
            if (learnBtn != null)
            {
                // The button is enabled for any unlearned selection, even when level or gold is
                // short. In that case the error returned by TryLearnAlchemyRecipe becomes the
                // feedback message.
                learnBtn.interactable = selectedRecipe != null && !isLearned;
            }
            
            MakePk2ComButton(_learnRecipeBody, "BtnLearnRecipeClose", new Vector2(412, -360), new Vector2(102, 27), "Đóng", () =>
            {
                // Closing only hides the window. Selection and collapse state stay for the next
                // opening, which again resets the scroll position to the top and clears the
                // message.
                _learnRecipeWin.SetActive(false);
            }, 10);
            
            // Forcing a canvas update lays out the new tree first, so the saved normalized
            // position is applied against the real content height rather than an unsized list.
            Canvas.ForceUpdateCanvases();
            if (_learnRecipeScrollRect != null)
            {
                _learnRecipeScrollRect.verticalNormalizedPosition = _learnTreeScrollNorm;
            }
            RensarenLocalization.MarkUiDirty();
        }
        
        /// <summary>
        /// Creates a button of the given size under parent, anchored top-left at pos, and returns
        /// its Button component. With com_button.png it uses a 6 px nine-slice copy of that sprite;
        /// without it, a dark fill with a gold border. Each click plays the UI click sound before
        /// calling onClick, which may be null.
        /// </summary>
        private Button MakePk2ComButton(Transform parent, string name, Vector2 pos, Vector2 size, string label, System.Action onClick, int fontSize = 10)
        {
            var btn = _hud.MakeBox(parent, name, new Vector2(0, 1), new Vector2(0, 1), pos, size, Color.white, 1, false);
            var btnImg = btn.GetComponent<Image>();
            Sprite comBtn = UiSp("interface/ifcommon/com_button.png");
            if (comBtn != null)
            {
                btnImg.sprite = MakeSlicedSprite(comBtn, 6f);
                btnImg.type = Image.Type.Sliced;
                btnImg.color = Color.white;
            }
            else
            {
                btnImg.color = new Color(0.24f, 0.20f, 0.13f, 0.98f);
                _hud.AddGoldBorder(btn, new Color(0.72f, 0.62f, 0.34f, 0.92f));
            }
            var b = btn.gameObject.AddComponent<Button>();
            b.targetGraphic = btnImg;
            RensarenUiFactory.ApplyButtonSpriteState(b, "interface/ifcommon/com_button.ddj");
            b.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
            
            // The label stretches over the whole button with 4 px insets on the left and right,
            // keeping long text off the edges.
            var txt = _hud.MakeText(btn, "Txt", Vector2.zero, Vector2.zero, fontSize, TextAnchor.MiddleCenter, new Color(1f, 0.96f, 0.82f, 1f), true);
            txt.rectTransform.anchorMin = Vector2.zero;
            txt.rectTransform.anchorMax = Vector2.one;
            txt.rectTransform.offsetMin = new Vector2(4, 0);
            txt.rectTransform.offsetMax = new Vector2(-4, 0);
            txt.fontStyle = FontStyle.Bold;
            txt.text = label;
            return b;
        }

        /// <summary>
        /// Returns the lattice sprite for cell (col, row) of a cols by rows grid. The four corners
        /// get their own corner sprites, each falling back to the left-up one when missing, and
        /// every other cell gets the left-up sprite. The top-left test runs first, so a one-cell
        /// grid gets left-up. In a 3 by 2 grid, cell (2, 1) is the bottom-right corner, while cell
        /// (1, 0) falls through to left-up.
        /// </summary>
        private static Sprite GetLatticeCellSprite(int col, int row, int cols, int rows)
        {
            if (row == 0 && col == 0) return UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            if (row == 0 && col == cols - 1) return UiSp("interface/ifcommon/lattice_window/com_lattice_right_up.png") ?? UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            if (row == rows - 1 && col == 0) return UiSp("interface/ifcommon/lattice_window/com_lattice_left_down.png") ?? UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            if (row == rows - 1 && col == cols - 1) return UiSp("interface/ifcommon/lattice_window/com_lattice_right_down.png") ?? UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            return UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
        }
    }
}
