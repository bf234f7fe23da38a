/*
 * Rebuilds the whole alchemy window body each time RefreshAlchemy runs, working only from the
 * window's selection and mode fields and the character's inventory. It first checks the stored
 * inventory index for each slot kind and auto-picks the first fitting item where needed. It then
 * lays out the title, sub-tabs, main panel, slots and texts for the current module and tab, the
 * progress gauge and the action buttons. Any picker, confirm or guide overlay is built last so it
 * draws on top. Most click handlers wired here change a field and call RefreshAlchemy again, so
 * the screen is redrawn from state rather than patched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Called again by most handlers it creates, so every call must rebuild from fields alone.
        /// Nothing built by an earlier call is reused; only the fields assigned here (progress
        /// fill, aura, outcome burst, button label, scope) link later code to the new objects.
        /// </summary>
        private void RefreshAlchemy()
        {
            var db = RensarenWorldDatabase.Instance;
            // The character data is reached through a null-conditional chain, so a HUD with no
            // world or stats yields null here and the method draws nothing.
            var ch = _hud.World?.Stats?.CharData;
            // Without a character or a content root there is nothing to read or draw into, so the
            // method stops before touching any cached UI references.
            if (ch == null || _alchContent == null) return;
            Clear(_alchContent);
            // These fields point at objects in the content that was just cleared. Each is set back
            // to null, or emptied, so a build that doesn't recreate one (for example the recipe
            // view, which has no progress bar) leaves null rather than a reference to a discarded
            // object.
            _alchProgressFill = null; _alchAuraRaw = null; _alchOutcomeRaw = null; _alchStuffRaws.Clear(); _alchFuseBtnLabel = null;

            // Local test for the items that can go in the catalyst slot. The subType must start
            // with one of three prefixes, and that check is case-sensitive. The item code is
            // upper-cased before the substring test, so a lower-case code still matches. A null
            // definition, which GetItem may return for an unknown id, counts as not a catalyst.
            bool IsAlchemyCatalyst(RensarenGameItemDef d)
            {
                if (d == null) return false;
                if (!string.IsNullOrEmpty(d.subType) && (d.subType.StartsWith("stone_") || d.subType.StartsWith("attr_") || d.subType.StartsWith("adv_elixir_"))) return true;
                string c = (d.code ?? "").ToUpperInvariant();
                return c.Contains("MAGICSTONE_") || c.Contains("ATTRSTONE_") || c.Contains("UPPER_REINFORCE_RECIPE_");
            }

            // Any module value other than the socket module is turned into the alchemy module
            // before anything below reads it.
            _alchModule = _alchModule == ALCHEMY_MODULE_SOCKET ? ALCHEMY_MODULE_SOCKET : ALCHEMY_MODULE_ALCHEMY;

            // Update Window Header
            if (_alchWinTitleText != null) {
                // Picks the untranslated title from module, tab and recipe mode, with the socket
                // module first. Inside the alchemy module each tab has its own suffix, and the
                // tablet tab has two depending on whether the recipe list is shown. Any other tab
                // value falls through to the strengthening title. The result goes through
                // TranslateUiText before display.
                string fullTitleVi = _alchModule == ALCHEMY_MODULE_SOCKET ? "Khảm Kim Thuật" :
                                     (_alchTab == ALCHEMY_TAB_MATERIAL ? "Giả Kim Thuật — Dỡ bỏ" :
                                      (_alchTab == ALCHEMY_TAB_EQUIP ? "Giả Kim Thuật — Tháo rời" : 
                                      (_alchTab == ALCHEMY_TAB_TABLET ? (_alchCraftRecipeMode ? "Giả Kim Thuật — Công thức" : "Giả Kim Thuật — Sản xuất") : "Giả Kim Thuật — Tăng cường")));
                _alchWinTitleText.text = RensarenLocalization.TranslateUiText(fullTitleVi);
            }

            // Validate selected inventory slots
            bool needSocketGear = (_alchModule == ALCHEMY_MODULE_SOCKET);
            // Socket and upgrade work both accept gear by IsSocketableGear, while the other tabs
            // use IsFuseableGear. The same choice is repeated in the auto-pick loop and in picker
            // mode 1, so changing one means changing all three.
            bool needUpgradeGear = (_alchModule == ALCHEMY_MODULE_UPGRADE);
            // Drops the stored equipment index when it points past the end of the inventory (for
            // example after items were removed) or at an item that no longer passes the gear test
            // for this module. Negative indices skip the item check entirely.
            if (_alchEquipInvIdx >= ch.inventory.Count || (_alchEquipInvIdx >= 0 && !(needSocketGear || needUpgradeGear ? IsSocketableGear(db.GetItem(ch.inventory[_alchEquipInvIdx].itemId)) : IsFuseableGear(db.GetItem(ch.inventory[_alchEquipInvIdx].itemId)))))
            {
                _alchEquipInvIdx = -1;
            }
            // After a reset the first fitting inventory entry is chosen automatically, unless the
            // keep-empty flag is set. That flag lets a slot the player cleared stay cleared
            // instead of being refilled on the next refresh. Example: inventory holds a potion at
            // index 0 and a sword at index 1, so the index becomes 1.
            if (_alchEquipInvIdx < 0 && !_alchKeepEquipSlotEmpty)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (needSocketGear || needUpgradeGear ? IsSocketableGear(db.GetItem(ch.inventory[i].itemId)) : IsFuseableGear(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchEquipInvIdx = i;
                        break;
                    }
                }
            }
            // The catalyst index is checked and refilled the same way, but with no keep-empty
            // flag. Whenever the inventory holds any catalyst, one is selected after this step.
            if (_alchStoneInvIdx >= ch.inventory.Count || (_alchStoneInvIdx >= 0 && !IsAlchemyCatalyst(db.GetItem(ch.inventory[_alchStoneInvIdx].itemId))))
            {
                _alchStoneInvIdx = -1;
            }
            if (_alchStoneInvIdx < 0)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (IsAlchemyCatalyst(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchStoneInvIdx = i;
                        break;
                    }
                }
            }
            // Material slot for disjoining. It uses the same validate-then-auto-pick pattern and,
            // like the equipment slot, honours a keep-empty flag.
            if (_alchMatInvIdx >= ch.inventory.Count || (_alchMatInvIdx >= 0 && !RensarenWorldManager.IsDisjointableMaterial(db.GetItem(ch.inventory[_alchMatInvIdx].itemId))))
            {
                _alchMatInvIdx = -1;
            }
            if (_alchMatInvIdx < 0 && !_alchKeepMatSlotEmpty)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (RensarenWorldManager.IsDisjointableMaterial(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchMatInvIdx = i;
                        break;
                    }
                }
            }
            // Tablet slot for manufacture. There is no keep-empty flag, so the first tablet in the
            // inventory is always picked when the current index is invalid.
            if (_alchTabletInvIdx >= ch.inventory.Count || (_alchTabletInvIdx >= 0 && !RensarenWorldManager.IsManufactureTablet(db.GetItem(ch.inventory[_alchTabletInvIdx].itemId))))
            {
                _alchTabletInvIdx = -1;
            }
            if (_alchTabletInvIdx < 0)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (RensarenWorldManager.IsManufactureTablet(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchTabletInvIdx = i;
                        break;
                    }
                }
            }
            // Socket stone slot. The stored index is kept only while it still points at an item
            // that IsSocketStoneItem accepts. Otherwise the first such item is taken.
            if (_alchSocketStoneInvIdx >= ch.inventory.Count || (_alchSocketStoneInvIdx >= 0 && !RensarenWorldManager.IsSocketStoneItem(db.GetItem(ch.inventory[_alchSocketStoneInvIdx].itemId))))
            {
                _alchSocketStoneInvIdx = -1;
            }
            if (_alchSocketStoneInvIdx < 0)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (RensarenWorldManager.IsSocketStoneItem(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchSocketStoneInvIdx = i;
                        break;
                    }
                }
            }
            // Fallback: auto-select first owned Awaken / Class-Up Stone if current selection is invalid
            if (_alchUpgradeStoneInvIdx >= ch.inventory.Count || (_alchUpgradeStoneInvIdx >= 0 && !RensarenWorldManager.IsAwakenOrClassUpStone(db.GetItem(ch.inventory[_alchUpgradeStoneInvIdx].itemId))))
            {
                _alchUpgradeStoneInvIdx = -1;
            }
            if (_alchUpgradeStoneInvIdx < 0)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (RensarenWorldManager.IsAwakenOrClassUpStone(db.GetItem(ch.inventory[i].itemId)))
                    {
                        _alchUpgradeStoneInvIdx = i;
                        break;
                    }
                }
            }
            // Resolves each stored index into its inventory entry and definition. Each index is
            // bounds-checked again, so a negative index gives a null entry and a null definition.
            // Every later step treats null as an empty slot.
            var selEnt = _alchEquipInvIdx >= 0 && _alchEquipInvIdx < ch.inventory.Count ? ch.inventory[_alchEquipInvIdx] : null;
            var selDef = selEnt != null ? db.GetItem(selEnt.itemId) : null;
            var selStoneEnt = _alchStoneInvIdx >= 0 && _alchStoneInvIdx < ch.inventory.Count ? ch.inventory[_alchStoneInvIdx] : null;
            var selStoneDef = selStoneEnt != null ? db.GetItem(selStoneEnt.itemId) : null;
            var selMatEnt = _alchMatInvIdx >= 0 && _alchMatInvIdx < ch.inventory.Count ? ch.inventory[_alchMatInvIdx] : null;
            var selMatDef = selMatEnt != null ? db.GetItem(selMatEnt.itemId) : null;
            var selTabletEnt = _alchTabletInvIdx >= 0 && _alchTabletInvIdx < ch.inventory.Count ? ch.inventory[_alchTabletInvIdx] : null;
            var selTabletDef = selTabletEnt != null ? db.GetItem(selTabletEnt.itemId) : null;
            var selSockStEnt = _alchSocketStoneInvIdx >= 0 && _alchSocketStoneInvIdx < ch.inventory.Count ? ch.inventory[_alchSocketStoneInvIdx] : null;
            var selSockStDef = selSockStEnt != null ? db.GetItem(selSockStEnt.itemId) : null;
            var selUpgStEnt = _alchUpgradeStoneInvIdx >= 0 && _alchUpgradeStoneInvIdx < ch.inventory.Count ? ch.inventory[_alchUpgradeStoneInvIdx] : null;
            var selUpgStDef = selUpgStEnt != null ? db.GetItem(selUpgStEnt.itemId) : null;

            // Update side medallion tab highlight
            for (int si = 0; si < _alchSideMedallionImgs.Length; si++)
            {
                if (_alchSideMedallionImgs[si] != null)
                {
                    bool first = (_alchModule == _alchSideMedallionModules[si]);
                    _alchSideMedallionImgs[si].color = first ? Color.white : new Color(0.66f, 0.66f, 0.72f, 0.92f);
                }
            }

            // Sub-tabs header
            if (_alchModule == ALCHEMY_MODULE_ALCHEMY)
            {
                // Each tuple holds the tab id, the sprite paths for the active and inactive
                // states, a short label, and the tooltip title and body. Only the id, the sprites
                // and the tooltip texts are read below.
                var icTabs = new (int, string, string, string, string, string)[]
                {
                    (ALCHEMY_TAB_MATERIAL, "interface/alchemy/alcm_tabbutton1_on.png", "interface/alchemy/alcm_tabbutton1_off.png", "Dỡ bỏ", "Dỡ bỏ / Phân tách (Disjoint)", "Dùng Đơn dược trừ tà (Void Rondo) tách phụ phẩm quái vật thành 4 Nguyên Tố (Đất, Nước, Lửa, Gió)."),
                    (ALCHEMY_TAB_EQUIP, "interface/alchemy/alcm_tabbutton2_on.png", "interface/alchemy/alcm_tabbutton2_off.png", "Tháo rời", "Tháo rời / Phân giải (Dismantle)", "• Trang bị: Dùng Đơn dược phân ly thu hồi 4 Nguyên Tố + Đá/Tấm lót cùng bậc."),
                    (ALCHEMY_TAB_TABLET, "interface/alchemy/alcm_tabbutton3_on.png", "interface/alchemy/alcm_tabbutton3_off.png", "Sản xuất", "Sản xuất Đá từ Tấm lót (Manufacture)", "Kết hợp Tấm Lót Bích Ngọc / Hồng Ngọc cùng đủ 4 Nguyên Tố (Đất, Nước, Lửa, Gió) để luyện thành Đá Luyện Kim / Đá Thuộc Tính (100%)."),
                    (ALCHEMY_TAB_UPGRADE, "interface/alchemy/alcm_tabbutton4_on.png", "interface/alchemy/alcm_tabbutton4_off.png", "Tăng cường", "Tăng cường (Strengthening)", "• Cấp 1–8: LKD B • Cấp 8–11: LKD chuyên cấp (có số 8/9/10/11) • Cấp 12–15: LKD Enhancer (+15)\n• Hỗ trợ: Bột May Mắn / Bột Hảo Hạng (+30%) / Chất Xúc Tác 100% / Đá Bảo Hộ D12+ / Đá Luyện Kim / Đá Thuộc Tính / LKD Cao Cấp (+1/+2).")
                };

                // Tabs start 6 px from the left and advance 50 px per button, so the 48 px buttons
                // land at x = 6, 56, 106 and 156 with a 2 px gap between them.
                float tx = 6f;
                for (int i = 0; i < icTabs.Length; i++)
                {
                    var tIc = icTabs[i];
                    bool active = (_alchTab == tIc.Item1);
                    var btnObj = _hud.MakeBox(_alchContent, "AlchIconTab_" + tIc.Item1, new Vector2(0, 1), new Vector2(0, 1), new Vector2(tx, -2f), new Vector2(48f, 24f), Color.white, 1f, false);
                    var btnImg = btnObj.GetComponent<Image>();
                    btnImg.sprite = UiSp(active ? tIc.Item2 : tIc.Item3);
                    btnImg.preserveAspect = false;
                    // The tab id and the tooltip strings are copied into locals created inside the
                    // loop body, so each click and tooltip closure keeps its own tab's values.
                    int capIdx = tIc.Item1;
                    btnObj.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                    {
                        // Switching tab also leaves recipe mode, so arriving on the tablet tab
                        // always shows the tablet view first.
                        _alchTab = capIdx;
                        _alchCraftRecipeMode = false;
                        RefreshAlchemy();
                    });
                    string capTT = tIc.Item5;
                    string capTD = tIc.Item6;
                    // Tooltip text is passed as functions, so translation happens when the tooltip
                    // is shown rather than when the tab is built.
                    btnObj.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => RensarenLocalization.TranslateUiText(capTT), () => RensarenLocalization.TranslateUiText(capTD));

                    tx += 50f;
                }

                // The recipe-mode toggle exists only on the tablet tab, and its label shows which
                // view the next click leads to.
                if (_alchTab == ALCHEMY_TAB_TABLET)
                {
                    MakePk2Btn(_alchContent, "BtnAlchToggleRecipe", new Vector2(210f, -3f), new Vector2(150f, 22f),
                        _alchCraftRecipeMode ? "◀ Tấm lót PK2" : "Công thức MK ▶",
                        () =>
                        {
                            _alchCraftRecipeMode = !_alchCraftRecipeMode;
                            RefreshAlchemy();
                        },
                        new Color(1f, 0.94f, 0.66f, 1f), 9, "interface/ifcommon/com_button.png");
                }

                _alchShowGuidePopup = false;
            }

            // Main panel layout depends on module/tab context
            float alMainY = _alchModule == ALCHEMY_MODULE_SOCKET ? -2f : -26f;
            float alMainH = _alchModule == ALCHEMY_MODULE_SOCKET ? 370f : 346f;
            var mainPanel = _hud.MakeBox(_alchContent, "AlchMainBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, alMainY), new Vector2(0f, alMainH), new Color(0.082f, 0.082f, 0.086f, 0.98f), 1f, true);

            // Stone tile texture background
            var bgTileSp = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png") ?? UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            if (bgTileSp != null)
            {
                var tilePanel = _hud.MakeBox(mainPanel, "StoneTile", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, 0.96f), 0.5f, false);
                // Offsets are zeroed after creation so the tile stretches exactly over the panel's
                // anchors instead of keeping the size given to MakeBox.
                tilePanel.offsetMin = Vector2.zero; tilePanel.offsetMax = Vector2.zero;
                var tileImg = tilePanel.GetComponent<Image>();
                tileImg.sprite = bgTileSp;
                tileImg.type = Image.Type.Tiled;
                tileImg.raycastTarget = false;
            }

            // Outer Metallic Border (PK2 window frame)
            _hud.AddGoldBorder(mainPanel, new Color(0.56f, 0.52f, 0.42f, 0.94f));

            float pTopY = -12f;
            // Main panel accepts item drags from the inventory window.
            mainPanel.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 0);

            // Craft recipe mode
            if (_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_TABLET && _alchCraftRecipeMode)
            {
                // Recipe view of the tablet tab. It draws category buttons, a recipe list and a
                // craft bench, then returns early. None of the slots, the progress bar, the action
                // buttons or the overlays below are built in this mode.
                var db2 = RensarenWorldDatabase.Instance;
                string[] rcCats = new[] { "Đá Khảm", "Đá Phép", "Đá Thuộc Tính", "Dược phẩm" };
                for (int ci = 0; ci < rcCats.Length; ci++)
                {
                    string cc = rcCats[ci];
                    // Category buttons are 82 px wide and spaced 86 px apart from x = 8, giving x
                    // = 8, 94, 180 and 266. The active category (an exact string match) gets a
                    // warmer fill, a brighter border and bold text.
                    var btnObj = _hud.MakeBox(mainPanel, "AlchRCat_" + ci, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8f + (ci * 86f), -8f), new Vector2(82f, 22f), (_alchRecipeCat == cc) ? new Color(0.28f, 0.22f, 0.11f, 0.98f) : new Color(0.11f, 0.115f, 0.135f, 0.94f), 1f, false);
                    _hud.AddGoldBorder(btnObj, (_alchRecipeCat == cc) ? new Color(0.92f, 0.78f, 0.36f, 0.95f) : new Color(0.42f, 0.4f, 0.34f, 0.78f));
                    btnObj.gameObject.AddComponent<Button>().onClick.AddListener(() => { _alchRecipeCat = cc; RefreshAlchemy(); });
                    var t = _hud.MakeSharpText(btnObj, "T", Vector2.zero, new Vector2(82f, 22f), 9, TextAnchor.MiddleCenter, (_alchRecipeCat == cc) ? new Color(1f, 0.95f, 0.64f, 1f) : new Color(0.86f, 0.86f, 0.84f, 1f), _alchRecipeCat == cc);
                    t.text = cc;
                }

                _owner.CreateSharedScrollList(mainPanel, new Vector2(8f, -35f), new Vector2(344f, 174f), out var rcList, true);
                RensarenCraftRecipeDef selRec = null;
                // Only recipes whose category matches the chosen one ignoring case are listed. A
                // null entry or another category is skipped before any row is made.
                foreach (var r in db2.CraftRecipes)
                {
                    if (r == null || !string.Equals(r.category, _alchRecipeCat, StringComparison.OrdinalIgnoreCase)) continue;
                    // Selection rule: the recipe whose id equals the stored id wins. If none does,
                    // the first listed recipe of the category is used. Example: the category lists
                    // recipes 4, 7 and 9 and the stored id is 7, so selRec becomes 7. With a
                    // stored id of 2, selRec is 4.
                    if (r.id == _alchRecipeSelectedId || selRec == null)
                    {
                        if (r.id == _alchRecipeSelectedId) selRec = r;
                        else if (selRec == null) selRec = r;
                    }

                    var capR = r;
                    bool sel = (r.id == _alchRecipeSelectedId);
                    // Learned state controls the row's subtitle. Learned recipes show degree and
                    // element costs, unlearned ones show the required level. The degree is shown
                    // as at least 1 even when it is zero or less.
                    bool learned = RensarenWorldManager.IsRecipeLearned(ch, r);
                    var it = db2.GetItem(r.resultItemId);
                    Sprite ic = it != null ? UiSp(it.icon + ".ddj") : null;
                    string subt = learned ? $"<color=#78ff98>Đã học</color> • B{Mathf.Max(1, r.degree)} (Đ:{r.earthCost} N:{r.waterCost} L:{r.fireCost} G:{r.windCost})" : $"<color=#ff9880>Chưa học (Tiệm Tạp Hóa • Lv.{r.reqLevel})</color>";
                    // The recipe is captured in capR so each row's click stores its own recipe id
                    // before redrawing.
                    _owner.CreateSharedRowAction(rcList, ic, r.name, subt, sel ? "Chọn ✓" : "Chọn", () => { _alchRecipeSelectedId = capR.id; RefreshAlchemy(); }, true, sel);
                }

                // Writes the resolved recipe back. A stored id from another category, or one that
                // no longer exists, is replaced by the first recipe shown.
                if (selRec != null) _alchRecipeSelectedId = selRec.id;

                // Craft Bench panel at the bottom
                var craftPanel = _hud.MakeBox(mainPanel, "AlchCraftBench", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -214f), new Vector2(-16f, 116f), new Color(0.06f, 0.062f, 0.072f, 0.96f), 1f, true);
                _hud.AddGoldBorder(craftPanel, new Color(0.56f, 0.5f, 0.34f, 0.9f));
                if (selRec != null)
                {
                    bool learned = RensarenWorldManager.IsRecipeLearned(ch, selRec);
                    // Element degree is the recipe degree clamped to 1..12, with 0 or less treated
                    // as 1. It is formatted as two digits in the element item codes. Example:
                    // degree 3 looks up ..._EARTH_03, and degree 14 looks up ..._EARTH_12.
                    int q = Mathf.Clamp(selRec.degree > 0 ? selRec.degree : 1, 1, 12);
                    int cEarth = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{q:00}");
                    int cWater = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{q:00}");
                    int cFire = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{q:00}");
                    int cWind = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{q:00}");
                    // Elements count as met only when the recipe costs at least one element in
                    // total and every one of the four owned counts covers its cost. A recipe with
                    // all four costs at zero therefore shows the gold line, never the free line.
                    bool metElem = (selRec.earthCost + selRec.waterCost + selRec.fireCost + selRec.windCost > 0) && cEarth >= selRec.earthCost && cWater >= selRec.waterCost && cFire >= selRec.fireCost && cWind >= selRec.windCost;

                    var acInfo = _hud.MakeSharpText(craftPanel, "I", new Vector2(8f, -6f), new Vector2(328f, 68f), 9, TextAnchor.UpperLeft, new Color(0.92f, 0.91f, 0.86f, 1f), false);
                    acInfo.supportRichText = true;
                    acInfo.lineSpacing = 1.18f;
                    // Each element count is coloured green when it covers its cost and red
                    // otherwise, for example 'Earth 3/5' in red.
                    string line2 = $"Nguyên Tố B{q}: <color={(cEarth >= selRec.earthCost ? "#78ff98" : "#ff9880")}>Đất {cEarth}/{selRec.earthCost}</color> • <color={(cWater >= selRec.waterCost ? "#78ff98" : "#ff9880")}>Nước {cWater}/{selRec.waterCost}</color> • <color={(cFire >= selRec.fireCost ? "#78ff98" : "#ff9880")}>Lửa {cFire}/{selRec.fireCost}</color> • <color={(cWind >= selRec.windCost ? "#78ff98" : "#ff9880")}>Gió {cWind}/{selRec.windCost}</color>";
                    // The third line depends on two checks. An unlearned recipe shows the learning
                    // requirement (level and learn cost). A learned one shows the free-crafting
                    // note when elements are met, and otherwise the gold cost.
                    string line3 = !learned ? $"<color=#ff8a7e><b>Chưa học công thức!</b> Gặp Chủ Tiệm Tạp Hóa → [Học công thức] (Lv.{selRec.reqLevel}, {selRec.learnCostGold:N0} V).</color>" :
                                   (metElem ? "<color=#78ff98>Đủ 4 Nguyên Tố (Tỷ lệ 100% • Miễn phí Vàng!)</color>" : $"<color=#ffd866>Hoặc tinh luyện nhanh: {selRec.goldCost:N0} Vàng (Tỷ lệ 100%)</color>");
                    acInfo.text = $"<color=#ffd866><b>{selRec.name}</b></color>\n{selRec.desc}\n{line2}\n{line3}";

                    // Both craft buttons stay clickable even for unlearned recipes. Only the tint
                    // changes to grey, and the id and a count of 1 or 5 go to
                    // IssueCraftRecipeInit.
                    MakePk2Btn(craftPanel, "BtnCraftOne", new Vector2(34f, -80f), new Vector2(128f, 26f), "Chế tạo (x1)",
                        () => IssueCraftRecipeInit(selRec.id, 1),
                        learned ? new Color(1f, 0.94f, 0.68f, 1f) : new Color(0.62f, 0.62f, 0.62f, 1f), 10, "interface/ifcommon/com_button.png");
                    MakePk2Btn(craftPanel, "BtnCraftFive", new Vector2(182f, -80f), new Vector2(128f, 26f), "Chế tạo (x5)",
                        () => IssueCraftRecipeInit(selRec.id, 5),
                        learned ? new Color(0.76f, 1f, 0.84f, 1f) : new Color(0.62f, 0.62f, 0.62f, 1f), 10, "interface/ifcommon/com_button.png");
                }

                // Marks the UI for translation refresh before the early return, mirroring the call
                // at the end of the normal path.
                RensarenLocalization.MarkUiDirty();
                return;
            }

            // The material and equipment tabs of the alchemy module use a compact layout. The top
            // box is shorter, a rondo count badge replaces the large primary slot, and an
            // eight-cell grid holds the target item.
            bool miniMat = (_alchModule == ALCHEMY_MODULE_ALCHEMY && (_alchTab == ALCHEMY_TAB_MATERIAL || _alchTab == ALCHEMY_TAB_EQUIP));
            // Top box height is 98 px for the compact tabs, 104 px for the socket module, and 142
            // px otherwise.
            float topH = miniMat ? 98f : (_alchModule == ALCHEMY_MODULE_SOCKET ? 104f : 142f);

            // In the socket module the box is nearly transparent (alpha 0.001) and is given no
            // tile, border or rim, so only its children show.
            var topInstr = _hud.MakeBox(mainPanel, "TopInstrBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, pTopY), new Vector2(-22f, topH), (_alchModule == ALCHEMY_MODULE_SOCKET) ? new Color(0f, 0f, 0f, 0.001f) : new Color(0.072f, 0.072f, 0.076f, 0.96f), 1f, true);
            if (_alchModule != ALCHEMY_MODULE_SOCKET)
            {
                // Inner stone tile fill
                if (bgTileSp != null)
                {
                    var tilePanel = _hud.MakeBox(topInstr, "SubTile", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.82f, 0.82f, 0.84f, 0.85f), 0.5f, false);
                    tilePanel.offsetMin = new Vector2(3f, 3f); tilePanel.offsetMax = new Vector2(-3f, -3f);
                    var tileImg = tilePanel.GetComponent<Image>();
                    tileImg.sprite = bgTileSp;
                    tileImg.type = Image.Type.Tiled;
                    tileImg.raycastTarget = false;
                }
                _hud.AddGoldBorder(topInstr, new Color(0.56f, 0.54f, 0.48f, 0.94f));
                // Lớp viền trong (Inner Rim)
                var tilePanel2 = _hud.MakeBox(topInstr, "InnerRim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.001f), 0.5f, false);
                tilePanel2.offsetMin = new Vector2(3, 3);
                tilePanel2.offsetMax = new Vector2(-3, -3);
                tilePanel2.GetComponent<Image>().raycastTarget = false;
                _hud.AddGoldBorder(tilePanel2, new Color(0.32f, 0.31f, 0.28f, 0.85f));
            }
            else
            {
                // Socketing: transparent background.
                topInstr.GetComponent<Image>().raycastTarget = false;
            }

            // PK2 Textures for empty slots and highlight
            var slotOpenSp = UiSp("interface/alchemy/alcm_slot_open.png");
            var slotEquipSp = UiSp("interface/messagebox/msgbox_itemwindow.png") ?? slotOpenSp;
            var slotTitleSp = UiSp("interface/messagebox/msgbox_stall_title.png");
            var slotClosedSp = UiSp("interface/alchemy/alcm_slot_closed.png");
            var slotCharmSp = UiSp("interface/skill/skl_mastery_nothing.png") ?? slotClosedSp;
            // May be null. Each use below checks it and keeps the default material when it is
            // missing.
            var addMat = RensarenWorldWindowsUI.GetUiAdditiveMaterial();

            // Equipment degree, powders, catalysts and charms
            int eqD = (selDef != null) ? Mathf.Clamp(selDef.degree > 0 ? selDef.degree : 1, 1, 15) : 9;
            // Gear whose slot is exactly "avatar_spirit" takes no lucky powder, no 100% catalyst
            // and no protection charm. All three lookups below are skipped for it and their counts
            // stay 0.
            bool isNasrunEquip = selDef != null && selDef.slot == "avatar_spirit";
            int pTier = 0;
            RensarenGameItemDef selPow = null, selC100 = null, selCharm = null;
            // The powder lookup returns its tier through pTier. Tier 3 is later shown as the flat
            // +30% powder, and any other tier is shown with the gear degree.
            bool hasPow = !isNasrunEquip && RensarenWorldManager.FindLuckyPowderForDegree(ch, eqD, out _, out pTier, out selPow);
            int lPow = hasPow && selPow != null ? CountItemByCode(ch, selPow.code) : 0;
            bool hasC100 = !isNasrunEquip && RensarenWorldManager.FindRatio100Catalyst(ch, out _, out selC100);
            int c100 = hasC100 && selC100 != null ? CountItemByCode(ch, selC100.code) : 0;
            // Protection charms are only looked up for degree 12 and above. The gear's sealTier is
            // passed when gear is selected, and 0 when it isn't.
            bool hasCharm = !isNasrunEquip && eqD >= 12 && RensarenWorldManager.FindD12ProtectionCharm(ch, eqD, selDef != null ? selDef.sealTier : 0, out _, out selCharm);
            int charmCnt = hasCharm && selCharm != null ? CountItemByCode(ch, selCharm.code) : 0;

            // Update new module-based elements
            int rondo01Cnt = CountItemByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_01");
            int rondo02Cnt = CountItemByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_02");
            int rondo03Cnt = CountItemByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_03");
            int rondo04Cnt = CountItemByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_04");
            int socketDrillCnt = CountItemByCode(ch, "ITEM_ETC_ARCHEMY_ETC_02");

            // Equip existing magic options check
            int immCntOnEq = 0; int hasAstral = 0; int hasSolid = 0; int hasLuck = 0;
            // Sums option values by stat key. Several lines with the same key add up, so two
            // immortal lines of 1 give immCntOnEq = 2. Keys other than the four listed are
            // ignored.
            if (selEnt?.magicOpts != null)
            {
                foreach (var opt in selEnt.magicOpts)
                {
                    if (opt.statKey == "luck") hasLuck += opt.value;
                    else if (opt.statKey == "immortal") immCntOnEq += opt.value;
                    else if (opt.statKey == "astral") hasAstral += opt.value;
                    else if (opt.statKey == "solid") hasSolid += opt.value;
                }
            }

            // Set primary target fields for active tab
            RensarenInvItemEntry primaryEnt = (_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_MATERIAL) ? selMatEnt : ((_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_TABLET) ? selTabletEnt : selEnt);
            RensarenGameItemDef primaryDef = (_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_MATERIAL) ? selMatDef : ((_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_TABLET) ? selTabletDef : selDef);
            int primaryPickerKind = (_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_MATERIAL) ? 3 : ((_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_TABLET) ? 4 : 1);

            // The full layout gets a large primary slot with an aura behind it and a result burst
            // over it. The compact layout gets only a rondo count badge in that corner.
            if (!miniMat)
            {
                // Aura behind the equipment slot
                var auraObj = new GameObject("EquipAura");
                auraObj.transform.SetParent(topInstr, false);
                var auraRt = auraObj.AddComponent<RectTransform>();
                // Centre of the 86 px aura at (36, -36), which is also the centre of the 48 px
                // slot placed at (12, -12): 12 + 24 = 36.
                auraRt.anchorMin = new Vector2(0, 1); auraRt.anchorMax = new Vector2(0, 1); auraRt.pivot = new Vector2(0.5f, 0.5f); auraRt.anchoredPosition = new Vector2(36f, -36f); auraRt.sizeDelta = new Vector2(86f, 86f);
                _alchAuraRaw = auraObj.AddComponent<RawImage>();
                // A different aura sprite and tint are used while an action is running, so the
                // slot glows warmer during the operation.
                var auraSp = UiSp(_alchFusing ? "interface/alchemy/alcm_effect_prepare.png" : "interface/alchemy/alcm_effect_prepare_pre.png");
                if (auraSp != null)
                {
                    _alchAuraRaw.texture = auraSp.texture;
                    // Shows only the top-left cell of a 4 x 4 sprite sheet. UV origin is
                    // bottom-left, so y = 3/4 with height 1/4 selects the top row.
                    _alchAuraRaw.uvRect = new Rect(0f, 3f / 4f, 1f / 4f, 1f / 4f);
                    if (addMat != null) _alchAuraRaw.material = addMat;
                    _alchAuraRaw.color = _alchFusing ? new Color(1f, 0.94f, 0.72f, 0.96f) : new Color(0.74f, 0.92f, 1f, 0.44f);
                }
                else _alchAuraRaw.color = Color.clear;
                _alchAuraRaw.raycastTarget = false;
                // The aura is hidden while the primary slot is empty.
                auraObj.SetActive(primaryDef != null);

                // equip slot with PK2 item border
                var eqSlot = _hud.MakeBox(topInstr, "EquipSlot", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12f, -12f), new Vector2(48f, 48f), Color.white, 1f, false);
                if (slotEquipSp != null)
                {
                    eqSlot.GetComponent<Image>().sprite = slotEquipSp;
                    eqSlot.GetComponent<Image>().color = Color.white;
                }
                else
                {
                    eqSlot.GetComponent<Image>().color = new Color(0.04f, 0.042f, 0.048f, 1f);
                    _hud.AddGoldBorder(eqSlot, new Color(0.66f, 0.6f, 0.44f, 0.94f));
                }

                // A non-null primary definition comes from a non-null entry, so the entry can be
                // read safely in this branch. Gear shows its +level when above zero. Other items
                // show their stack count when above 1.
                if (primaryDef != null)
                {
                    var iconRT = _hud.MakeBox(eqSlot, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f), Color.white, 0.5f, false);
                    var icImg = iconRT.GetComponent<Image>(); icImg.sprite = UiSp(primaryDef.icon + ".ddj"); icImg.preserveAspect = true; icImg.raycastTarget = false;
                    // Sealed items (sealTier above zero) get the seal highlight on their icon.
                    if (primaryDef.sealTier > 0) _owner.AttachSealSlotEffect(iconRT, primaryDef);

                    if (primaryPickerKind == 1 && primaryEnt.optLevel > 0)
                        _hud.MakeSharpText(eqSlot, "Opt", new Vector2(-1f, -29f), new Vector2(44f, 15f), 10, TextAnchor.LowerRight, new Color(0.55f, 0.96f, 1f, 1f), true).text = $"+{primaryEnt.optLevel}";
                    else if (primaryPickerKind != 1 && primaryEnt.count > 1)
                        _hud.MakeSharpText(eqSlot, "Cnt", new Vector2(4f, -3f), new Vector2(40f, 13f), 9, TextAnchor.UpperLeft, Color.white, true).text = primaryEnt.count.ToString();
                }
                else
                {
                    var pTxt = _hud.MakeSharpText(eqSlot, "Plus", Vector2.zero, new Vector2(48f, 48f), 16, TextAnchor.MiddleCenter, new Color(0.75f, 0.73f, 0.65f, 0.72f), false);
                    pTxt.text = "+";
                }

                // Accept item drags from the inventory window
                eqSlot.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 1, eqSlot.GetComponent<Image>());

                var btnClick = eqSlot.gameObject.AddComponent<Button>();
                btnClick.onClick.AddListener(() =>
                {
                    // Opens the picker that fits the slot. The mode is 1 in the socket and upgrade
                    // modules. In the alchemy module it is 3 on the material tab, 4 on the tablet
                    // tab, and 1 otherwise.
                    _alchPickerMode = primaryPickerKind;
                    if (_alchModule == ALCHEMY_MODULE_SOCKET) _alchPickerMode = 1;
                    else if (_alchModule == ALCHEMY_MODULE_UPGRADE) _alchPickerMode = 1;
                    else _alchPickerMode = (_alchTab == ALCHEMY_TAB_MATERIAL) ? 3 : ((_alchTab == ALCHEMY_TAB_TABLET) ? 4 : 1);
                    RefreshAlchemy();
                });

                // Right-click on the slot
                eqSlot.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                {
                    // The right-click handler ends with the same picker mode as a left click,
                    // since the value set first is replaced on every branch below it.
                    _alchPickerMode = 0;
                    if (_alchModule == ALCHEMY_MODULE_SOCKET) _alchPickerMode = 1;
                    else if (_alchModule == ALCHEMY_MODULE_UPGRADE) _alchPickerMode = 1;
                    else _alchPickerMode = (_alchTab == ALCHEMY_TAB_MATERIAL) ? 3 : ((_alchTab == ALCHEMY_TAB_TABLET) ? 4 : 1);
                    RefreshAlchemy();
                };

                // PK2 instant slot hover explanation (Tooltip)
                eqSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => 
                    RensarenLocalization.TranslateUiText(primaryDef != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(primaryDef, primaryEnt.optLevel, primaryEnt.count) : "Fuse Slot")
                , () => 
                    RensarenLocalization.TranslateUiText(primaryDef != null ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, primaryDef) : "Select an item from your inventory to place in this slot.")
                , () => 
                    RensarenLocalization.TranslateUiText(primaryDef != null ? $"Slot {(_alchModule == ALCHEMY_MODULE_SOCKET ? "Socket" : (_alchModule == ALCHEMY_MODULE_UPGRADE ? "Optimization" : "Fusion"))} • {(_alchModule == ALCHEMY_MODULE_ALCHEMY && _alchTab == ALCHEMY_TAB_MATERIAL ? "Unique Material" : "Gear Item")}" : "Fusion Staging Slot")
                );

                // Outcome burst effect over the slot
                var burstObj = new GameObject("OutcomeBurstVfx");
                burstObj.transform.SetParent(topInstr, false);
                var burstRt = burstObj.AddComponent<RectTransform>();
                burstRt.anchorMin = new Vector2(0, 1); burstRt.anchorMax = new Vector2(0, 1);
                burstRt.pivot = new Vector2(0.5f, 0.5f); burstRt.anchoredPosition = new Vector2(36f, -36f); burstRt.sizeDelta = new Vector2(102f, 102f);
                _alchOutcomeRaw = burstObj.AddComponent<RawImage>();
                // Sprite choice depends on two fields. The socket flag picks the socket effect
                // set, and a negative outcome kind picks the failure image over the success one.
                var bSp = UiSp(_alchOutcomeIsSocket
                    ? (_alchOutcomeVfxKind < 0 ? "interface/alchemy/alcm_socket_fx02.png" : "interface/alchemy/alcm_socket_fx01.png")
                    : (_alchOutcomeVfxKind < 0 ? "interface/alchemy/alcm_effect_fail_1.png" : "interface/alchemy/alcm_effect_success.png"));
                if (bSp != null)
                {
                    _alchOutcomeRaw.texture = bSp.texture;
                    // Socket effects use a sheet of 4 columns by 6 rows and other effects use 4 by
                    // 4. Each rect selects the top-left cell of its sheet.
                    _alchOutcomeRaw.uvRect = _alchOutcomeIsSocket ? new Rect(0f, 5f / 6f, 1f / 4f, 1f / 6f) : new Rect(0f, 3f / 4f, 1f / 4f, 1f / 4f);
                    if (addMat != null) _alchOutcomeRaw.material = addMat;
                }
                _alchOutcomeRaw.raycastTarget = false;
                // The burst shows only while an outcome kind is set and unscaled time is still
                // before the end time. A refresh after that moment builds it hidden.
                burstObj.SetActive(_alchOutcomeVfxKind != 0 && Time.unscaledTime < _alchOutcomeVfxUntil);
            }
            else
            {
                // Rondo badge
                string searchCode = (_alchTab == ALCHEMY_TAB_MATERIAL) ? "ITEM_ETC_ARCHEMY_RONDO_01" : "ITEM_ETC_ARCHEMY_RONDO_02";
                var rDef = db.GetItemByCode(searchCode);
                int rCnt = (_alchTab == ALCHEMY_TAB_MATERIAL) ? rondo01Cnt : rondo02Cnt;

                var rondoBg = _hud.MakeBox(topInstr, "RondoBadge", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12f, -12f), new Vector2(38f, 38f), Color.white, 1f, false);
                if (slotOpenSp != null)
                {
                    rondoBg.GetComponent<Image>().sprite = slotOpenSp;
                    rondoBg.GetComponent<Image>().color = Color.white;
                }
                else
                {
                    rondoBg.GetComponent<Image>().color = new Color(0.06f, 0.065f, 0.075f, 1f);
                    _hud.AddGoldBorder(rondoBg, new Color(0.58f, 0.54f, 0.42f, 0.92f));
                }
                if (rDef != null)
                {
                    var icImg = _hud.MakeBox(rondoBg, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30f, 30f), Color.white, 0.5f, false).GetComponent<Image>();
                    icImg.sprite = UiSp(rDef.icon + ".ddj"); icImg.preserveAspect = true; icImg.raycastTarget = false;
                }
                // The count turns red at zero so a missing consumable is visible without hovering.
                _hud.MakeSharpText(rondoBg, "Cnt", new Vector2(2f, -2f), new Vector2(34f, 13f), 9, TextAnchor.UpperLeft, rCnt > 0 ? Color.white : new Color(1f, 0.55f, 0.52f, 1f), true).text = rCnt.ToString();

                // Hover tooltip
                string capRT = (_alchTab == ALCHEMY_TAB_MATERIAL) ? "Đơn Dược Phân Ly (Void Rondo)" : "Đơn Dược Phá Hủy (Destroyer Rondo)";
                string capRB = (_alchTab == ALCHEMY_TAB_MATERIAL)
                    ? $"Hiện có trong hành trang: {rondo01Cnt}\nCần 1 viên cho mỗi đơn vị phụ phẩm.\nMua tại Chủ Tiệm Tạp Hóa → Tab Giả kim."
                    : $"Hiện có trong hành trang: {rondo02Cnt}\nDùng để phân giải trang bị Bậc 1–11.\nMua tại Chủ Tiệm Tạp Hóa → Tab Giả kim.";
                rondoBg.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => capRT, () => capRB);
            }

            // Selected material slot and total Rondo needed for all materials
            List<int> selectedMatInvIdxs = new List<int>(1);
            int bulkRondoTotal = 0;
            if (miniMat)
            {
                if (_alchTab == ALCHEMY_TAB_MATERIAL)
                {
                    if (_alchMatInvIdx >= 0 && _alchMatInvIdx < ch.inventory.Count && RensarenWorldManager.IsDisjointableMaterial(db.GetItem(ch.inventory[_alchMatInvIdx].itemId)))
                    {
                        selectedMatInvIdxs.Add(_alchMatInvIdx);
                    }
                    // Adds up the Void Rondo needed to disjoin every disjoinable stack in the
                    // inventory. Each stack counts as at least one item, and the total appears
                    // next to the selected stack's requirement.
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var def = db.GetItem(ch.inventory[i].itemId);
                        if (RensarenWorldManager.IsDisjointableMaterial(def))
                        {
                            bulkRondoTotal += RensarenWorldManager.GetRequiredVoidRondoForMaterial(def, Mathf.Max(1, ch.inventory[i].count));
                        }
                    }
                }
                else // ALCHEMY_TAB_EQUIP
                {
                    // The equipment tab reuses the equipment index, checked with IsFuseableGear
                    // even if a socket-module selection was made earlier.
                    if (_alchEquipInvIdx >= 0 && _alchEquipInvIdx < ch.inventory.Count && IsFuseableGear(db.GetItem(ch.inventory[_alchEquipInvIdx].itemId)))
                    {
                        selectedMatInvIdxs.Add(_alchEquipInvIdx);
                    }
                }
            }

            string instrText = "";
            string detailText = "";

            // Awakening name plate
            if (_alchModule == ALCHEMY_MODULE_UPGRADE)
            {
                if (slotTitleSp != null)
                {
                    var namePlate = _hud.MakeBox(topInstr, "UpgNamePlate", new Vector2(0, 1), new Vector2(0, 1), new Vector2(68f, -18f), new Vector2(260f, 28f), Color.white, 1f, false);
                    namePlate.GetComponent<Image>().sprite = slotTitleSp;
                    namePlate.GetComponent<Image>().raycastTarget = false;
                    var pTxt = _hud.MakeSharpText(namePlate, "N", new Vector2(8f, 0f), new Vector2(244f, 28f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.62f, 1f), true);
                    // The plate shows the gear's name, +level and degree (at least 1), or a prompt
                    // when nothing is chosen.
                    pTxt.text = selDef != null ? $"{selDef.name} (+{selEnt.optLevel} • Cấp {Mathf.Max(1, selDef.degree)})" : "Chọn trang bị (+7 trở lên)";
                }

                instrText = "";
                detailText = "Hãy dùng Đá Thức Tỉnh cùng cấp hoặc Đá Quý Tăng Hạng cho trang bị đạt từ <color=#78ff98><b>(+7)</b></color> trở lên.\n• Tỉ lệ thành công: <color=#ffd866><b>30%</b></color> (Thất bại giữ nguyên trang bị!)";
            }
            else if (_alchModule == ALCHEMY_MODULE_SOCKET)
            {
                if (slotTitleSp != null)
                {
                    var namePlate = _hud.MakeBox(topInstr, "SockNamePlate", new Vector2(0, 1), new Vector2(0, 1), new Vector2(66f, -14f), new Vector2(204f, 26f), Color.white, 1f, false);
                    namePlate.GetComponent<Image>().sprite = slotTitleSp;
                    namePlate.GetComponent<Image>().raycastTarget = false;
                    var pTxt = _hud.MakeSharpText(namePlate, "N", new Vector2(6f, 0f), new Vector2(192f, 26f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.62f, 1f), true);
                    // The plate shows the socket count over the fixed maximum of 3.
                    pTxt.text = selDef != null ? $"{selDef.name} ({selEnt.socketSlotCount}/3 lỗ)" : "Chọn Vũ khí / Giáp trụ";
                }

                instrText = "\n\nTạo lỗ (100/75/50%) • Khảm Đá • Xóa bỏ lỗ";

                if (selDef != null)
                {
                    string eqTypeTxt = selDef.slot == "weapon" ? "Vũ khí" : "Giáp trụ";
                    // Open holes are clamped to 0..3, and the rate shown is for opening the next
                    // hole. At 3 holes the text says the maximum is reached instead of a rate.
                    // Example: 1 open hole shows the rate for hole 2.
                    int curSh = Mathf.Clamp(selEnt.socketSlotCount, 0, 3);
                    int rateSh = RensarenWorldManager.GetMakeSocketSuccessRatePct(curSh);
                    string holeTxt = curSh < 3 ? $"Tạo lỗ {curSh + 1}: {rateSh}%" : "Đã tối đa 3/3 lỗ";
                    // The drill and socket-rondo counts are coloured green when at least one is
                    // owned and red at zero.
                    detailText = $"Loại: <color=#88e8ff>{eqTypeTxt}</color> • {holeTxt} • Đá Khắc Lỗ: <color={(socketDrillCnt > 0 ? "#78ff98" : "#ff8a7e")}>{socketDrillCnt}</color> • Đơn Khảm Đá: <color={(rondo03Cnt > 0 ? "#78ff98" : "#ff8a7e")}>{rondo03Cnt}</color>";
                }

                // Socket stone slot anchored to the top-right corner. It is filled from the
                // resolved socket stone selection, and clicking it opens picker 5.
                var pSlotBg = _hud.MakeBox(topInstr, "SocketStonePickSlot", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-58f, -12f), new Vector2(46f, 46f), Color.white, 1f, false);
                if (slotEquipSp != null)
                {
                    pSlotBg.GetComponent<Image>().sprite = slotEquipSp;
                    pSlotBg.GetComponent<Image>().color = Color.white;
                }
                else
                {
                    pSlotBg.GetComponent<Image>().color = new Color(0.06f, 0.065f, 0.075f, 1f);
                    _hud.AddGoldBorder(pSlotBg, new Color(0.58f, 0.54f, 0.42f, 0.92f));
                }

                if (selSockStDef != null)
                {
                    var icImg = _hud.MakeBox(pSlotBg, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f), Color.white, 0.5f, false).GetComponent<Image>();
                    icImg.sprite = UiSp(selSockStDef.icon + ".ddj"); icImg.preserveAspect = true; icImg.raycastTarget = false;
                    _hud.MakeSharpText(pSlotBg, "Cnt", new Vector2(4f, -3f), new Vector2(38f, 13f), 9, TextAnchor.UpperLeft, Color.white, true).text = selSockStEnt.count.ToString();
                    _hud.AddGoldBorder(pSlotBg, new Color(0.92f, 0.78f, 0.34f, 0.94f));
                }
                else
                {
                    _hud.MakeSharpText(pSlotBg, "Plus", Vector2.zero, new Vector2(46f, 46f), 9, TextAnchor.MiddleCenter, new Color(0.82f, 0.8f, 0.72f, 0.85f), false).text = "Đá\nKhảm";
                }

                pSlotBg.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 3, pSlotBg.GetComponent<Image>());
                pSlotBg.gameObject.AddComponent<Button>().onClick.AddListener(() => { _alchPickerMode = 5; RefreshAlchemy(); });
                pSlotBg.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => selSockStDef != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(selSockStDef, 0, selSockStEnt.count) : "Đá Khảm (Socket Stone)", () => selSockStDef != null ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, selSockStDef) : "Chọn Đá Khảm (Socket Stone) trong Hành trang bên phải để khảm vào lỗ đục trang bị.");
            }
            else if (_alchTab == ALCHEMY_TAB_MATERIAL)
            {
                // The requirement for the selected stack comes from its count. The total over all
                // stacks was computed earlier, and both are shown side by side.
                int bulkRequired = selMatDef != null ? RensarenWorldManager.GetRequiredVoidRondoForMaterial(selMatDef, selMatEnt.count) : 0;
                // Element degree of the output is the material degree clamped to 1..15, with 0 or
                // less treated as 1.
                int matDegRond = selMatDef != null ? Mathf.Clamp(selMatDef.degree > 0 ? selMatDef.degree : 1, 1, 15) : 1;
                instrText = $"Đơn dược trừ tà hiện có: <color={(rondo01Cnt > 0 ? "#78ff98" : "#ff8a7e")}><b>{rondo01Cnt}</b></color>\nCần dùng (ô chọn / tất cả): <color=#ffd866><b>{bulkRequired}</b></color> / <color=#88e8ff><b>{bulkRondoTotal}</b></color>";
                detailText = selMatDef != null ? $"Đang chọn: <color=#88e8ff><b>{selMatDef.name} (x{selMatEnt.count})</b></color> → 4 Nguyên Tố Cấp {matDegRond}" : "Kéo phụ phẩm quái vật từ Túi đồ vào ô đầu tiên bên dưới hoặc nhấp vào ô để chọn.";
            }
            else if (_alchTab == ALCHEMY_TAB_EQUIP)
            {
                // Gear of degree 12 and above uses the high-grade rondo and a local formula. Lower
                // degrees ask RensarenWorldManager for the destroyer rondo count.
                bool useD12 = (selDef != null && selDef.degree >= 12);
                // For degree 12 and above the count is (degree - 10) * 2 + optLevel, clamped to
                // 2..20. Example: degree 12 at +3 gives 4 + 3 = 7. Degree 15 at +12 gives 10 + 12
                // = 22, shown as 20.
                int reqRond = (selDef != null) ? (useD12 ? Mathf.Clamp((selDef.degree - 10) * 2 + (selEnt?.optLevel ?? 0), 2, 20) : RensarenWorldManager.GetRequiredDestroyerRondoCount(selDef, selEnt)) : 0;
                int curRond = useD12 ? rondo04Cnt : rondo02Cnt;
                string capL = useD12 ? "Rondo Cao Cấp (D12+)" : "Đơn dược phân ly";
                // The owned count is green only when it covers the requirement, taken as at least
                // 1, so a requirement of 0 still needs one rondo to show green.
                instrText = $"{capL}: <color={(curRond >= Mathf.Max(1, reqRond) ? "#78ff98" : "#ff8a7e")}><b>{curRond}</b></color>  •  Cần dùng: <color=#ffd866><b>{reqRond}</b></color>\n<color=#c8c6be>(D1–D11 dùng Rondo 02 • D12–D15 dùng Rondo Cao Cấp)</color>";
                detailText = selDef != null ? (useD12 ? $"Đang chọn: <color=#ff9880><b>{selDef.name} (Cấp {selDef.degree})</b></color> → LKD Enhancer + Nguyên Tố Cấp {selDef.degree}" : $"Đang chọn: <color=#ff9880><b>{selDef.name} (Cấp {Mathf.Max(1, selDef.degree)})</b></color> → 4 Nguyên Tố + Đá/Tấm lót") : "Kéo trang bị (D1–D15) từ Túi đồ vào ô đầu tiên bên dưới hoặc nhấp vào ô để chọn.";
            }
            else if (_alchTab == ALCHEMY_TAB_TABLET)
            {
                instrText = "Kết hợp Tấm Lót Bích Ngọc / Hồng Ngọc với đủ\n4 Nguyên Tố cùng cấp để luyện thành Đá Luyện Kim\nhoặc Đá Thuộc Tính (Tỉ lệ 100%)";
                // The tablet formula is found by the tablet's item code. The result item name
                // falls back to a fixed label when its definition is missing.
                var tabletForm = (selTabletDef != null) ? db.GetTabletFormula(selTabletDef.code) : null;
                var tabletRes = (tabletForm != null) ? db.GetItem(tabletForm.resultItemId) : null;
                if (selTabletDef != null && tabletForm != null)
                {
                    detailText = $"<color=#ffd866><b>{selTabletDef.name}</b></color> → <color=#78ff98><b>{(tabletRes?.name ?? "Đá Giả Kim")}</b></color>\nCần Cấp {tabletForm.degree}: Đất {tabletForm.earthCost} • Nước {tabletForm.waterCost} • Lửa {tabletForm.fireCost} • Gió {tabletForm.windCost}";
                }
                else
                {
                    detailText = "<color=#c4c4bc>Đặt Tấm Lót Bích Ngọc / Hồng Ngọc vào ô trên-trái để xem công thức.</color>";
                }
            }
            else if (selDef != null)
            {
                // Protection stones and options on the selected equipment
                List<string> activeT = new(5);
                // For degree 12 and above the charm line always appears, green with the owned
                // count or red when no charm is owned. Other option lines appear only when their
                // summed value is above zero.
                if (eqD >= 12) activeT.Add(charmCnt > 0 ? $"<color=#78ff98>Đá Bảo Hộ Cấp {eqD} (x{charmCnt})</color>" : $"<color=#ff7b73>Thiếu Đá Bảo Hộ Cấp {eqD}</color>");
                if (immCntOnEq > 0) activeT.Add($"<color=#78ff98>Bất Diệt x{immCntOnEq}</color>");
                if (hasAstral > 0) activeT.Add($"<color=#88e8ff>Tinh Thạch x{hasAstral}</color>");
                if (hasLuck > 0) activeT.Add($"<color=#ffe678>May Mắn +{hasLuck}%</color>");
                if (hasSolid > 0) activeT.Add($"<color=#c8d4ff>Kiên Cố x{hasSolid}</color>");
                string stInfo = activeT.Count > 0 ? string.Join(" • ", activeT) : "<color=#b8b6ae>Chưa khảm Đá Bảo Hộ</color>";

                // Stone mode needs both the flag and a resolved catalyst. If the catalyst index
                // was reset, the strengthening preview is shown instead.
                if (_alchUseStoneMode && selStoneDef != null)
                {
                    instrText = $"<color=#ffd866><b>{selDef.name} (Cấp {eqD})</b></color>\nXúc tác: <color=#78e8ff><b>{selStoneDef.name}</b></color>";
                    detailText = stInfo ?? "";
                }
                else
                {
                    int eqRawLevel = (selEnt != null ? selEnt.optLevel : 0);
                    // The level cap is 10 for spirit gear, 15 for degree 12 and above, and 12
                    // otherwise. The target is one above the current level, held at the cap.
                    // Example: degree 9 gear at +12 shows +12→+12.
                    int eqMaxCap = isNasrunEquip ? 10 : (eqD >= 12 ? 15 : 12);
                    int eqTarget = Mathf.Min(eqMaxCap, eqRawLevel + 1);
                    // Guarding depends on degree. Degree 12 and above needs an owned protection
                    // charm. Lower degrees need an immortal option on the gear. The fragile
                    // warning appears from +4 upward on unguarded gear that is not spirit gear.
                    bool isGuarded = (eqD >= 12) ? (charmCnt > 0) : (immCntOnEq > 0);
                    string fragT = (eqRawLevel >= 4 && !isGuarded && !isNasrunEquip) ? " <color=#ff7b73><b>[!] Dễ VỠ</b></color>" : "";

                    instrText = $"<color=#ffd866><b>{selDef.name} (+{eqRawLevel}→+{eqTarget})</b></color>{fragT}\n{RensarenWorldManager.GetAlchemyGlowTierLabel(eqTarget)}";
                    string statLine = RensarenWorldManager.BuildAlchemyStatPreviewLine(selDef, selEnt);
                    // The stat preview line is placed above the protection summary only when it is
                    // not empty.
                    detailText = (!string.IsNullOrEmpty(statLine) ? statLine + "\n" : "") + stInfo;
                }
            }
            else
            {
                // Shown when the strengthening tab has no gear. The upper degree comes from the
                // database's active maximum.
                instrText = $"Bạn có thể nâng cấp trang bị với\nLuyện Kim Dược (D1–D{RensarenWorldDatabase.ActiveMaxDegree}), Đá Luyện Kim,\nĐá Thuộc Tính hoặc LKD Cao Cấp (+1/+2).";
            }

            // instruction text box
            float instrX = miniMat ? 58f : 64f;
            // The instruction text is 214 px wide in the socket module, narrowed to leave room for
            // the socket stone slot on the right.
            float instrW = (_alchModule == ALCHEMY_MODULE_SOCKET) ? 214f : (miniMat ? 268f : 262f);
            float instrH = miniMat ? 38f : 52f;

            var instrTxt = _hud.MakeSharpText(topInstr, "InstrTxt", new Vector2(instrX, -11f), new Vector2(instrW, instrH), 10, TextAnchor.UpperLeft, new Color(0.92f, 0.91f, 0.87f, 1f), false);
            instrTxt.supportRichText = true;
            instrTxt.lineSpacing = 1.18f;
            instrTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
            instrTxt.text = instrText;

            string finalDetail = detailText;
            // The last action result is appended under the detail text, so it stays visible across
            // refreshes until that field changes.
            if (!string.IsNullOrEmpty(_alchLastResult))
            {
                finalDetail = string.IsNullOrEmpty(finalDetail) ? _alchLastResult : (finalDetail + "\n" + _alchLastResult);
            }

            if (!string.IsNullOrEmpty(finalDetail))
            {
                // The detail block sits lower and is taller in the full layout (-66 and 60 px)
                // than in the compact one (-52 and 40 px). In the socket module it sits at -62.
                float detY = miniMat ? -52f : ((_alchModule == ALCHEMY_MODULE_SOCKET) ? -62f : -66f);
                float detH = miniMat ? 40f : 60f;
                var detailTxt = _hud.MakeSharpText(topInstr, "DetailTxt", new Vector2(14f, detY), new Vector2(310f, detH), 10, TextAnchor.UpperLeft, new Color(0.86f, 0.88f, 0.92f, 1f), false);
                detailTxt.supportRichText = true;
                detailTxt.lineSpacing = 1.15f;
                detailTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
                detailTxt.text = finalDetail;
            }

            // Stuff effect texture for the grid slots
            _alchStuffFxSp = UiSp("interface/alchemy/alcm_effect_stuff.png");

            // Four column centres 79 px apart are shared by the grid slots, the element slots and
            // the catalyst row. The shared row height is -170.
            float[] sockX = { 42f, 121f, 200f, 279f };
            float sockY = -170f;
            // The slots below and the buttons' handlers act through the scope of this build.
            _alchScope = new AlchemyScope
            {
                window = this, ch = ch, mainPanel = mainPanel, slotOpenSp = slotOpenSp, slotClosedSp = slotClosedSp, addMat = addMat, stuffFxSp = _alchStuffFxSp,
                sockX = sockX, sockY = sockY, selEnt = selEnt, selDef = selDef, selStoneDef = selStoneDef, selMatDef = selMatDef, selSockStDef = selSockStDef,
                selUpgStDef = selUpgStDef, primaryDef = primaryDef, primaryPickerKind = primaryPickerKind, eqDegForPow = eqD, lPow = lPow,
                immCntOnEq = immCntOnEq, ownD12Charm = charmCnt, isNasrunEquip = isNasrunEquip
            };

            if (miniMat)
            {
                // Row heights for the compact eight-cell grid: row 0 at -122 and row 1 at -180.
                float[] mx = { -122f, -180f };
                int tgtInvIdx = (selectedMatInvIdxs.Count > 0) ? selectedMatInvIdxs[0] : -1;
                var tgtEnt = (tgtInvIdx >= 0) ? ch.inventory[tgtInvIdx] : null;
                var tgtDef = (tgtEnt != null) ? db.GetItem(tgtEnt.itemId) : null;
                // The cell is marked selected only when its index equals the active tab's stored
                // index, material or equipment.
                bool tgtSel = (tgtInvIdx >= 0 && ((_alchTab == ALCHEMY_TAB_MATERIAL && tgtInvIdx == _alchMatInvIdx) || (_alchTab == ALCHEMY_TAB_EQUIP && tgtInvIdx == _alchEquipInvIdx)));
                int capInvS = tgtInvIdx;

                // The material tab shows the stack count. The equipment tab shows +level, or
                // nothing at +0.
                string tCnt = (tgtEnt != null) ? (_alchTab == ALCHEMY_TAB_MATERIAL ? tgtEnt.count.ToString() : (tgtEnt.optLevel > 0 ? $"+{tgtEnt.optLevel}" : "")) : "";
                string slotLv = tgtDef != null ? $"B{Mathf.Max(1, tgtDef.degree)}" : "";

                // Tooltip for the selected slot
                string tgtTitle = tgtDef != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(tgtDef, tgtEnt.optLevel, tgtEnt.count, tgtEnt.magicOpts != null && tgtEnt.magicOpts.Count > 0) : (_alchTab == ALCHEMY_TAB_MATERIAL ? "Ô Chọn Phụ phẩm (Trống)" : "Ô Chọn Trang bị (Trống)");
                string tgtBody = tgtDef != null
                        ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, tgtDef, false, tgtEnt.optLevel, tgtEnt.whitePct, tgtEnt.whiteStats, tgtEnt.magicOpts, tgtEnt.socketSlotCount, tgtEnt.socketStones) + "\n<color=#88ff99>Nhấp trái: Đổi vật phẩm • Kéo thả từ Túi đồ • Nhấp phải: Tháo ra</color>"
                        : (_alchTab == ALCHEMY_TAB_MATERIAL ? "Kéo phụ phẩm Giả Kim từ Túi đồ vào đây hoặc nhấp để chọn." : "Kéo trang bị từ Túi đồ vào đây hoặc nhấp để chọn.");

                var sListObj = H_AddGridSocket("AlchGrid_0", sockX[0], mx[0], false, null,
                    tgtDef != null ? UiSp(tgtDef.icon + ".ddj") : null,
                    tCnt,
                    slotLv,
                    tgtSel,
                    () => { _alchPickerMode = (_alchTab == ALCHEMY_TAB_MATERIAL) ? 3 : ((_alchTab == ALCHEMY_TAB_TABLET) ? 4 : 1); RefreshAlchemy(); },
                    () => { _alchPickerMode = 0; RefreshAlchemy(); },
                    tgtTitle,
                    tgtBody,
                    "",
                    true
                );
                // The target cell accepts the same drop kind (1) as the large primary slot of the
                // full layout.
                sListObj.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 1, sListObj.GetComponent<Image>());

                if (tgtDef != null && tgtDef.sealTier > 0)
                {
                    // The seal effect goes on the cell's child named "Ic" when that child exists.
                    var sealIcon = sListObj.Find("Ic");
                    if (sealIcon != null) _owner.AttachSealSlotEffect(sealIcon, tgtDef);
                }

                // Cells 1 to 7 are locked placeholders placed by i / 4 for the row and i % 4 for
                // the column. Example: i = 5 goes to row 1, column 1, at (121, -180).
                for (int i = 1; i < 8; i++)
                {
                    int r = i / 4;
                    int cc = i % 4;
                    H_AddGridSocket("AlchGrid_" + i, sockX[cc], mx[r], true, slotCharmSp, null, "", "", false, null, null, "", "", "", false);
                }
            }
            else if (_alchModule == ALCHEMY_MODULE_UPGRADE)
            {
                // Giao diện nâng cấp PK2 (Thức Tỉnh)
                var inner = _hud.MakeBox(mainPanel, "RatingUpgInnerFrame", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -144f), new Vector2(-22f, 94f), new Color(0.064f, 0.066f, 0.074f, 0.94f), 1f, true);
                _hud.AddGoldBorder(inner, new Color(0.5f, 0.46f, 0.36f, 0.9f));

                _hud.MakeSharpText(inner, "UpgCap", new Vector2(0f, -4f), new Vector2(342f, 20f), 9, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.68f, 1f), true).text =
                    selUpgStDef != null ? $"Xúc tác: {selUpgStDef.name} (x{selUpgStEnt.count})" : "Đặt Đá Thức Tỉnh hoặc Đá Quý Tăng Hạng vào ô bên dưới";

                // Ô trung tâm chứa xúc tác (Đá Thức Tỉnh / Đá Quý Tăng Hạng)
                var cSlot = _hud.MakeBox(inner, "UpgStoneSlot", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -54f), new Vector2(48f, 48f), Color.white, 0.5f, false);
                if (slotEquipSp != null)
                {
                    cSlot.GetComponent<Image>().sprite = slotEquipSp;
                    cSlot.GetComponent<Image>().color = Color.white;
                }
                else
                {
                    cSlot.GetComponent<Image>().color = new Color(0.05f, 0.055f, 0.065f, 1f);
                    _hud.AddGoldBorder(cSlot, new Color(0.66f, 0.58f, 0.36f, 0.94f));
                }

                if (selUpgStDef != null)
                {
                    var icImg = _hud.MakeBox(cSlot, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f), Color.white, 0.5f, false).GetComponent<Image>();
                    icImg.sprite = UiSp(selUpgStDef.icon + ".ddj"); icImg.preserveAspect = true; icImg.raycastTarget = false;
                    _hud.MakeSharpText(cSlot, "Cnt", new Vector2(4f, -3f), new Vector2(40f, 13f), 9, TextAnchor.UpperLeft, Color.white, true).text = selUpgStEnt.count.ToString();
                    _hud.AddGoldBorder(cSlot, new Color(0.92f, 0.78f, 0.34f, 0.94f));
                }
                else
                {
                    _hud.MakeSharpText(cSlot, "Plus", Vector2.zero, new Vector2(48f, 48f), 15, TextAnchor.MiddleCenter, new Color(0.78f, 0.76f, 0.68f, 0.75f), false).text = "+";
                }

                cSlot.gameObject.AddComponent<Button>().onClick.AddListener(() => { _alchPickerMode = 6; RefreshAlchemy(); });
                cSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => selUpgStDef != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(selUpgStDef, 0, selUpgStEnt.count) : "Đặt Xúc Tác Nâng Cấp", () => selUpgStDef != null ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, selUpgStDef) : "Chọn Đá Thức Tỉnh (Awaken Stone) hoặc Đá Quý Tăng Hạng (Class-Up Stone) trong Hành trang để tiến hành thức tỉnh.");
            }
            else if (_alchModule == ALCHEMY_MODULE_SOCKET)
            {
                // Socket hole grid
                var sockInner = _hud.MakeBox(mainPanel, "SocketInnerFrame", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -112f), new Vector2(-22f, 148f), new Color(0.064f, 0.066f, 0.074f, 0.86f), 1f, true);
                if (bgTileSp != null)
                {
                    var tilePanel = _hud.MakeBox(sockInner, "SockTile", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.88f, 0.88f, 0.9f, 0.88f), 0.5f, false);
                    tilePanel.offsetMin = new Vector2(3f, 3f); tilePanel.offsetMax = new Vector2(-3f, -3f);
                    tilePanel.GetComponent<Image>().sprite = bgTileSp;
                    tilePanel.GetComponent<Image>().type = Image.Type.Tiled;
                    tilePanel.GetComponent<Image>().raycastTarget = false;
                }

                _hud.AddGoldBorder(sockInner, new Color(0.56f, 0.54f, 0.48f, 0.94f));
                // Lớp viền trong (Inner Rim) cho bảng lỗ khảm
                var sockTilePanel2 = _hud.MakeBox(sockInner, "SockInnerRim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.001f), 0.5f, false);
                sockTilePanel2.offsetMin = new Vector2(3, 3);
                sockTilePanel2.offsetMax = new Vector2(-3, -3);
                sockTilePanel2.GetComponent<Image>().raycastTarget = false;
                _hud.AddGoldBorder(sockTilePanel2, new Color(0.32f, 0.31f, 0.28f, 0.85f));
                _hud.MakeSharpText(sockInner, "SockCap", new Vector2(8f, -12f), new Vector2(326f, 20f), 10, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.68f, 1f), true).text = 
                    "Chọn lỗ khảm bên dưới (Tối đa 3 lỗ trên Vũ khí / Giáp trụ)";

                float[] sockX2 = { 62f, 159f, 256f };
                // Holds the gear's socketSlotCount clamped to 0..3. Slots with an index below it
                // are open and the rest are drawn locked.
                int emptyHoles = (selEnt != null) ? Mathf.Clamp(selEnt.socketSlotCount, 0, 3) : 0;

                // Render 3 socket slots directly
                for (int i = 0; i < 3; i++)
                {
                    int capSi = i;
                    bool isOpenHole = (i < emptyHoles);
                    // The stone for an open hole is found by its slotIndex, not by list position.
                    // A null list or no match leaves the hole empty.
                    var sEntry = isOpenHole ? (_alchEquipInvIdx >= 0 ? (selEnt?.socketStones?.Find(s => s != null && s.slotIndex == capSi)) : null) : null;
                    var sDef = sEntry != null ? db.GetItem(sEntry.stoneItemId) : null;
                    bool isSel = (_alchSelectedSocketSlot == capSi);

                    // Three texts per hole: a short label, a tooltip title and a tooltip hint,
                    // each chosen by closed, filled or empty. The hint tells the player which
                    // button applies next.
                    string dLv = (!isOpenHole) ? $"Lỗ {capSi + 1} (Chưa mở)" : (sEntry != null ? $"Lỗ {capSi + 1} (Lv.{sEntry.skillLevel})" : $"Lỗ {capSi + 1} (Trống)");
                    string tt = (!isOpenHole) ? $"Lỗ Khảm {capSi + 1} — Chưa mở" : (sEntry != null ? $"Lỗ Khảm {capSi + 1}: {sEntry.nameVi} (Cấp {sEntry.skillLevel})" : $"Lỗ Khảm {capSi + 1} — Ô trống");
                    string ttip = (!isOpenHole) ? "Nhấn [Tạo lỗ] (cần 1 Đá Khắc Lỗ Trang Bị) để mở lỗ khảm này." : (sEntry != null ? sEntry.effectVi + "\nNhấp để chọn lỗ này nếu muốn [Xóa bỏ lỗ] bằng Đơn dược khảm đá." : "Lỗ khảm đã mở! Chọn Đá Khảm ở góc trên phải rồi nhấn [Khảm đá].");

                    // Clicking any hole, open or not, stores it as the selected socket slot for
                    // later socket actions.
                    this.H_AddGridSocket("AlchSocket3_" + capSi, sockX2[capSi], -164f, !isOpenHole, slotCharmSp, sDef != null ? UiSp(sDef.icon + ".ddj") : null, sEntry != null ? $"Lv.{sEntry.skillLevel}" : "", "", isSel, () => { _alchSelectedSocketSlot = capSi; RefreshAlchemy(); }, null, tt, ttip, dLv, false);
                }
            }
            else
            {
                if (_alchTab == ALCHEMY_TAB_TABLET)
                {
                    var formula = (selTabletDef != null) ? db.GetTabletFormula(selTabletDef.code) : null;
                    // With no formula the element lookup uses degree 1 and every cost is 0. The
                    // four element slots are then drawn locked with empty counts.
                    int lookupDegree = (formula != null) ? Mathf.Clamp(formula.degree, 1, 12) : 1;

                    int cEarth = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{lookupDegree:00}");
                    int cWater = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{lookupDegree:00}");
                    int cFire = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{lookupDegree:00}");
                    int cWind = CountItemByCode(ch, $"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{lookupDegree:00}");

                    int costEarth = (formula != null) ? formula.earthCost : 0;
                    int costWater = (formula != null) ? formula.waterCost : 0;
                    int costFire = (formula != null) ? formula.fireCost : 0;
                    int costWind = (formula != null) ? formula.windCost : 0;

                    // Earth
                    H_AddGridSocket("Elem_0", sockX[0], sockY, formula == null, null,
                        UiSp($"icon/item/etc/archemy_element_earth.png"),
                        formula != null ? $"{cEarth}" : "",
                        formula != null ? $"/{costEarth}" : "",
                        (formula != null && cEarth >= costEarth), null, null,
                        $"Nguyên Tố Đất Bậc {lookupDegree}", $"Hiện có: {cEarth} • Yêu cầu chuẩn PK2: {costEarth}", $"Đất {cEarth}/{costEarth}");

                    // Water
                    H_AddGridSocket("Elem_1", sockX[1], sockY, formula == null, null,
                        UiSp($"icon/item/etc/archemy_element_water.png"),
                        formula != null ? $"{cWater}" : "",
                        formula != null ? $"/{costWater}" : "",
                        (formula != null && cWater >= costWater), null, null,
                        $"Nguyên Tố Nước Bậc {lookupDegree}", $"Hiện có: {cWater} • Yêu cầu chuẩn PK2: {costWater}", $"Nước {cWater}/{costWater}");

                    // Fire
                    H_AddGridSocket("Elem_2", sockX[2], sockY, formula == null, null,
                        UiSp($"icon/item/etc/archemy_element_fire.png"),
                        formula != null ? $"{cFire}" : "",
                        formula != null ? $"/{costFire}" : "",
                        (formula != null && cFire >= costFire), null, null,
                        $"Nguyên Tố Lửa Bậc {lookupDegree}", $"Hiện có: {cFire} • Yêu cầu chuẩn PK2: {costFire}", $"Lửa {cFire}/{costFire}");

                    // Wind
                    H_AddGridSocket("Elem_3", sockX[3], sockY, formula == null, null,
                        UiSp($"icon/item/etc/archemy_element_wind.png"),
                        formula != null ? $"{cWind}" : "",
                        formula != null ? $"/{costWind}" : "",
                        (formula != null && cWind >= costWind), null, null,
                        $"Nguyên Tố Gió Bậc {lookupDegree}", $"Hiện có: {cWind} • Yêu cầu chuẩn PK2: {costWind}", $"Gió {cWind}/{costWind}");
                }
                else
                {
                    // Slot 0 normally holds the elixir that GetElixirCodeForEquip returns for the
                    // selected gear. The icon comes from that code's definition and the count from
                    // the inventory.
                    string mainCode = GetElixirCodeForEquip(selDef, ch);
                    var mainDef = db.GetItemByCode(mainCode);
                    int mainCnt = CountItemByCode(ch, mainCode);

                    // In stone mode slot 0 shows the chosen catalyst. Right click leaves stone
                    // mode and brings the elixir back.
                    if (_alchUseStoneMode && selStoneDef != null)
                    {
                        var sS = H_AddGridSocket("AlchSock_0", sockX[0], sockY, false, slotCharmSp, UiSp(selStoneDef.icon + ".ddj"), selStoneEnt.count.ToString(), $"B{Mathf.Max(1, selStoneDef.degree)}", true, () => { _alchPickerMode = 2; RefreshAlchemy(); }, () => { _alchUseStoneMode = false; RefreshAlchemy(); }, RensarenWorldWindowsUI.BuildItemTooltipTitle(selStoneDef, 0, selStoneEnt.count, false), RensarenWorldWindowsUI.BuildItemTooltipBody(ch, selStoneDef, false) + "\n<color=#88ff99>Nhấp trái: Đổi Đá / Luyện Kim Dược • Nhấp phải: Trả về Luyện Kim Dược</color>", "", false);
                        sS.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 2, sS.GetComponent<Image>());
                    }
                    else
                    {
                        // Sub-label rules: spirit gear gets none. Codes containing ENHANCER_ show
                        // C and the degree. LEVEL_REINFORCE_RECIPE_ codes show C and the degree
                        // from degree 8 up. Otherwise codes ending in _A show A and the rest show
                        // B. Example: an ENHANCER_ code on degree 13 gear shows C13.
                        string eSubLv = isNasrunEquip ? "" : ((mainCode.IndexOf("ENHANCER_", StringComparison.OrdinalIgnoreCase) >= 0) ? $"C{eqD}" : ((mainCode.IndexOf("LEVEL_REINFORCE_RECIPE_", StringComparison.OrdinalIgnoreCase) >= 0 && eqD >= 8) ? $"C{eqD}" : (mainCode.EndsWith("_A", StringComparison.OrdinalIgnoreCase) ? "A" : "B")));
                        var sS = H_AddGridSocket("AlchSock_0", sockX[0], sockY, false, slotCharmSp, mainDef != null ? UiSp(mainDef.icon + ".ddj") : null, mainCnt > 0 ? mainCnt.ToString() : "0", eSubLv, mainCnt > 0, () => { _alchPickerMode = 2; RefreshAlchemy(); }, null,
                            mainDef != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(mainDef, 0, mainCnt, false) : "Luyện Kim Dược",
                            (mainDef != null ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, mainDef, false) + "\n" : "") + $"Hiện có trong hành trang: <color=#ffd866>{mainCnt}</color>\n<color=#88ff99>Nhấp hoặc kéo Luyện Kim Dược / Đá Luyện Kim / Đá Thuộc Tính / LKD Cao Cấp vào đây</color>",
                            "",
                            false
                        );
                        sS.gameObject.AddComponent<RensarenAlchemySlotDropTarget>().Configure(this, 2, sS.GetComponent<Image>());
                    }

                    // The second box displays the Enhancement Powder.
                    if (isNasrunEquip || _alchUseStoneMode)
                    {
                        H_AddGridSocket("AlchSock_1", sockX[1], sockY, true, slotCharmSp, null, "", "", false, null, null, "Ô phụ trợ (Đã khóa)", isNasrunEquip ? "Hồn Ma Quỷ sử dụng Đá quý của Spakun ở Ô 1, không dùng Bột May Mắn." : "Khảm Đá Luyện Kim / Đá Thuộc Tính / LKD Cao Cấp không sử dụng Bột May Mắn.", "", false);
                    }
                    else
                    {
                        // The powder shows as placed only when the player enabled it, a powder was
                        // found and at least one is owned. Right click turns the flag off.
                        bool hPow = _alchUsePowder && selPow != null && lPow > 0;
                        string pLv = (pTier == 3) ? "+30%" : $"C{eqD}";
                        H_AddGridSocket("AlchSock_1", sockX[1], sockY, false, slotClosedSp, hPow ? UiSp(selPow.icon + ".ddj") : null, hPow ? lPow.ToString() : "", hPow ? pLv : "", hPow, () => { _alchPickerMode = 1; RefreshAlchemy(); }, () => { _alchUsePowder = false; RefreshAlchemy(); },
                            selPow != null ? RensarenWorldWindowsUI.BuildItemTooltipTitle(selPow, 0, lPow, false) : "Bột May Mắn (Tùy chọn)",
                            (selPow != null ? RensarenWorldWindowsUI.BuildItemTooltipBody(ch, selPow, false) + "\n" : "") + (_alchUsePowder ? $"<color=#78ff98>Đang đặt {(pTier == 3 ? "Bột Hảo Hạng (+30%)" : $"Bột May Mắn Cấp {eqD}")} (còn {lPow}). Nhấp trái/phải để tháo ra.</color>" : $"<color=#ffd866>Ô trống — Nhấp để đặt Bột May Mắn (còn {lPow}).</color>"),
                            "",
                            false
                        );
                    }

                    // Slot 3: 100% catalyst or D12+ protection charm
                    if (!isNasrunEquip && !_alchUseStoneMode && (hasC100 || eqD >= 12))
                    {
                        if (hasC100)
                        {
                            bool h100 = _alchUseRatio100 && c100 > 0;
                            H_AddGridSocket("AlchSock_2", sockX[2], sockY, false, slotClosedSp, h100 ? UiSp(selC100.icon + ".ddj") : null, h100 ? c100.ToString() : "", h100 ? "100%" : "", h100, () => { _alchPickerMode = 1; RefreshAlchemy(); }, () => { _alchUseRatio100 = false; RefreshAlchemy(); }, selC100.name, selC100.desc + "\n" + (_alchUseRatio100 ? $"<color=#78ff98>Đang kích hoạt 100% (còn {c100}). Nhấp để tháo ra.</color>" : $"<color=#ffd866>Nhấp để đặt Chất Xúc Tác 100% (còn {c100}).</color>"), h100 ? "Xúc tác 100%" : "Xúc tác", false);
                        }
                        else
                        {
                            // The charm slot has no click handlers. Per the tooltip, the charm
                            // applies by itself when owned.
                            H_AddGridSocket("AlchSock_2", sockX[2], sockY, false, slotClosedSp, hasCharm ? UiSp(selCharm.icon + ".ddj") : null, hasCharm ? charmCnt.ToString() : "0", $"C{eqD}", hasCharm, null, null, hasCharm ? selCharm.name : $"Đá Bảo Hộ Cấp {eqD}", hasCharm ? $"Tự động kích hoạt bảo toàn trang bị Cấp {eqD} nếu cường hóa thất bại (còn {charmCnt})." : $"Trang bị Cấp {eqD} cần Đá Bảo Hộ tương ứng khi cường hóa +4 trở lên (mua ở Item Mall F10 → Giả Kim Thuật).", hasCharm ? "Bảo hộ D12+" : "Thiếu Bảo hộ", false);
                        }
                    }
                    else
                    {
                        H_AddGridSocket("AlchSock_2", sockX[2], sockY, true, slotCharmSp, null, "", "", false, null, null, "Ô hỗ trợ (Đã khóa)", "Hướng dẫn ô hỗ trợ:\n• Ô 1: Luyện Kim Dược, Đá Luyện Kim, Đá Thuộc Tính hoặc LKD Cao Cấp\n• Ô 2: Bột May Mắn cùng cấp hoặc Bột May Mắn Hảo Hạng (+30%)\n• Ô 3: Mở tự động khi có Chất Xúc Tác 100% hoặc Đá Bảo Hộ.", "", false);
                    }

                    // The last cell is always locked on this path. Its tooltip sends stone options
                    // to slot 1.
                    H_AddGridSocket("AlchSock_3", sockX[3], sockY, true, slotCharmSp, null, "", "", false, null, null, "Ô không sử dụng (Tăng cường)", "Để khảm Đá Bất Diệt 99%, Tinh Thạch (Astral), Đá Kiên Cố hoặc Đá May Mắn lên trang bị, hãy nhấp vào Ô 1 và chọn viên Đá tương ứng trong Hành trang.", "", false);
                }
            }

            // The socket module's taller panel moves the gauge and buttons down by 26 and 24 px.
            float progY = _alchModule == ALCHEMY_MODULE_SOCKET ? -274f : -248f;
            float buttonY = _alchModule == ALCHEMY_MODULE_SOCKET ? -318f : -294f;

            // Progress bar block — PK2 white/yellow progress gauge
            var lbgObj = _hud.MakeBox(mainPanel, "AlchProgBg", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, progY), new Vector2(-24f, 22f), Color.white, 1f, true);
            var bgImg = lbgObj.GetComponent<Image>();
            var gageSp = UiSp("interface/party/pt_progress_window.png");
            if (gageSp != null)
            {
                bgImg.sprite = gageSp;
                bgImg.color = Color.white;
            }
            else
            {
                bgImg.color = new Color(0.04f, 0.04f, 0.05f, 1f);
                _hud.AddGoldBorder(lbgObj, new Color(0.55f, 0.5f, 0.36f, 0.92f));
            }

            var fObj = new GameObject("ProgFill");
            fObj.transform.SetParent(lbgObj, false);
            var fRT = fObj.AddComponent<RectTransform>();
            // Inset 6 px sideways and 5 px vertically so the fill sits inside the frame drawn by
            // the background sprite.
            fRT.anchorMin = Vector2.zero; fRT.anchorMax = Vector2.one; fRT.offsetMin = new Vector2(6f, 5f); fRT.offsetMax = new Vector2(-6f, -5f);
            _alchProgressFill = fObj.AddComponent<Image>();
            _alchProgressFill.sprite = UiSp("interface/party/pt_progress.png");
            _alchProgressFill.type = Image.Type.Filled;
            _alchProgressFill.fillMethod = Image.FillMethod.Horizontal;
            _alchProgressFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _alchProgressFill.color = _alchProgressFill.sprite != null ? Color.white : new Color(0.96f, 0.72f, 0.16f, 1f);
            // While an action runs, the fill is elapsed time over AlchFuseDuration clamped to
            // 0..1; for example 1.5 s of 3 s gives 0.5. When idle it is full after a positive last
            // outcome and empty otherwise.
            _alchProgressFill.fillAmount = _alchFusing ? Mathf.Clamp01(_alchFuseElapsed / AlchFuseDuration) : (_alchLastOutcome > 0 ? 1f : 0f);
            _alchProgressFill.raycastTarget = false;

            if (_alchModule == ALCHEMY_MODULE_UPGRADE)
            {
                // Action kind 8. The label reads cancel only while an action is running and the
                // pending kind is 8.
                var rfgBtn = MakePk2Btn(mainPanel, "BtnRatingUpg", new Vector2(46f, -294f), new Vector2(124f, 26f), (_alchFusing && _alchPendingActionKind == 8) ? "Hủy bỏ" : "Thức tỉnh / Tăng hạng", () => { ToggleAlchemyRefine(8); }, Color.white, 9, "interface/ifcommon/com_button.png");
                RensarenUiFactory.ApplyButtonSpriteState(rfgBtn, "interface/ifcommon/com_button.ddj");
                _alchFuseBtnLabel = rfgBtn.GetComponentInChildren<Text>();

                // The close button stops any running action directly: it clears the fusing flag
                // and dot count, shows a status line and interrupts the entity's chant before
                // redrawing.
                var cclBtn = MakePk2Btn(mainPanel, "BtnRatingCancel", new Vector2(194f, -294f), new Vector2(118f, 26f), "Đóng lại", () => { _alchFusing = false; _alchChanterDots = 0; _hud.SetStatus("Đã hủy giả kim.", 1.0f); _alchEntity?.InterruptChanting(); RefreshAlchemy(); }, Color.white, 10, "interface/ifcommon/com_button.png");
                RensarenUiFactory.ApplyButtonSpriteState(cclBtn, "interface/ifcommon/com_button.ddj");
            }
            else if (_alchModule == ALCHEMY_MODULE_SOCKET)
            {
                // Action kinds 5, 6 and 7 map to making a hole, inserting a stone and removing
                // one. Each button switches to cancel only when its own kind is pending.
                var mkBtn = MakePk2Btn(mainPanel, "BtnSockMake", new Vector2(20f, buttonY), new Vector2(102f, 26f), (_alchFusing && _alchPendingActionKind == 5) ? "Hủy bỏ" : "Tạo lỗ", () => { ToggleSocketing(5); }, Color.white, 10, "interface/ifcommon/com_mid_button02.png");
                RensarenUiFactory.ApplyButtonSpriteState(mkBtn, "interface/ifcommon/com_mid_button02.ddj");

                var inBtn = MakePk2Btn(mainPanel, "BtnSockInsert", new Vector2(130f, buttonY), new Vector2(102f, 26f), (_alchFusing && _alchPendingActionKind == 6) ? "Hủy bỏ" : "Khảm đá", () => { ToggleSocketing(6); }, Color.white, 10, "interface/ifcommon/com_mid_button02.png");
                RensarenUiFactory.ApplyButtonSpriteState(inBtn, "interface/ifcommon/com_mid_button02.ddj");

                var rmBtn = MakePk2Btn(mainPanel, "BtnSockRemove", new Vector2(240f, buttonY), new Vector2(102f, 26f), (_alchFusing && _alchPendingActionKind == 7) ? "Hủy bỏ" : "Xóa bỏ lỗ", () => { ToggleSocketing(7); }, Color.white, 10, "interface/ifcommon/com_mid_button02.png");
                RensarenUiFactory.ApplyButtonSpriteState(rmBtn, "interface/ifcommon/com_mid_button02.ddj");
            }
            else if (_alchTab == ALCHEMY_TAB_MATERIAL)
            {
                // Single and bulk disjoin share one toggle with a mode flag. Each button reads
                // cancel only when an action runs in its own mode.
                var dOBtn = MakePk2Btn(mainPanel, "BtnDisjointOne", new Vector2(44f, -294f), new Vector2(130f, 26f), (_alchFusing && !_alchDisjointAllMode) ? "Hủy bỏ" : "Dỡ bỏ ô chọn", () => { ToggleDisjoint(false); }, Color.white, 10, "interface/ifcommon/com_mid_button02.png");
                RensarenUiFactory.ApplyButtonSpriteState(dOBtn, "interface/ifcommon/com_mid_button02.ddj");

                var dABtn = MakePk2Btn(mainPanel, "BtnDisjointAll", new Vector2(188f, -294f), new Vector2(130f, 26f), (_alchFusing && _alchDisjointAllMode) ? "Hủy bỏ" : "Dỡ bỏ tất cả", () => { ToggleDisjoint(true); }, Color.white, 10, "interface/ifcommon/com_mid_button02.png");
                RensarenUiFactory.ApplyButtonSpriteState(dABtn, "interface/ifcommon/com_mid_button02.ddj");

                // The stored label is the button for the current mode, so code that updates the
                // label reaches the right one.
                _alchFuseBtnLabel = (_alchDisjointAllMode ? dABtn : dOBtn).GetComponentInChildren<Text>();
            }
            else
            {
                // Dismantle (Tháo rời), manufacture (Sản xuất) or strengthening (Tăng cường)
                bool fuseActive = (primaryDef != null || _alchFusing);
                string fuseStyle = fuseActive ? "interface/ifcommon/com_mid_button02.png" : "interface/ifcommon/com_button_disable.png";
                string idleBtnLabel = _alchTab == ALCHEMY_TAB_UPGRADE ? "Tăng cường" : (_alchTab == ALCHEMY_TAB_TABLET ? "Sản xuất" : "Tháo rời");
                // Action kind per tab: 1 for strengthening, 4 for manufacture, 3 for dismantling.
                int targetActKind = (_alchTab == ALCHEMY_TAB_UPGRADE) ? 1 : (_alchTab == ALCHEMY_TAB_TABLET ? 4 : 3);
                string firBtnLabel = _alchFusing ? "Hủy bỏ" : idleBtnLabel;
                var fuseBtn = MakePk2Btn(mainPanel, "BtnAlchFuse", new Vector2(124f, -294f), new Vector2(114f, 26f), firBtnLabel, () => { ToggleFuseInit(targetActKind); }, Color.white, 11, fuseStyle);
                if (fuseActive)
                {
                    RensarenUiFactory.ApplyButtonSpriteState(fuseBtn, "interface/ifcommon/com_mid_button02.ddj");
                }
                _alchFuseBtnLabel = fuseBtn.GetComponentInChildren<Text>();
                if (_alchFuseBtnLabel != null)
                {
                    _alchFuseBtnLabel.color = fuseActive ? new Color(0.96f, 0.95f, 0.92f, 1f) : new Color(0.76f, 0.76f, 0.74f, 1f);
                }
            }

            // Pop-up Picker Modal Icon Grid List module
            if (_alchPickerMode > 0)
            {
                // The dim layer covers the whole content root, so the dialog sits above both the
                // tabs and the main panel.
                var pass = _hud.MakeBox(_alchContent, "PickDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.56f), 0.5f, false);
                pass.offsetMin = Vector2.zero; pass.offsetMax = Vector2.zero;

                var dlg = _hud.MakeBox(pass, "PickDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(326f, 294f), new Color(0.06f, 0.065f, 0.078f, 0.99f), 0.5f, false);
                _hud.AddGoldBorder(dlg, new Color(0.72f, 0.62f, 0.3f, 0.95f));

                // Header per picker mode. Mode 1 changes its wording by module, and unknown modes
                // get a generic header.
                string pHead = _alchPickerMode switch
                {
                    1 => needSocketGear ? "Chọn Vũ khí / Giáp trụ (Khảm Kim Thuật)" : (needUpgradeGear ? "Chọn Trang bị (+7) để Thức Tỉnh / Tăng Hạng" : "Chọn Trang bị trong Hành trang"),
                    2 => "Chọn Luyện Kim Dược / Đá Luyện Kim / Đá Thuộc Tính",
                    3 => "Chọn Phụ phẩm Giả Kim (Dỡ bỏ)",
                    4 => "Chọn Tấm Lót Bích Ngọc / Hồng Ngọc (Sản xuất)",
                    5 => "Chọn Đá Khảm trong Hành trang",
                    6 => "Chọn Đá Thức Tỉnh / Đá Quý Tăng Hạng",
                    _ => "Chọn vật phẩm"
                };

                var pHeader = _hud.MakeBox(dlg, "PHdr", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 26f), new Color(0.11f, 0.12f, 0.15f, 1f), 1f, true);
                _hud.MakeText(pHeader, "T", new Vector2(10f, 0f), new Vector2(276f, 26f), 10, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = pHead;
                MakePk2Btn(pHeader, "CloseP", new Vector2(294f, -3f), new Vector2(26f, 20f), "X", () => { _alchPickerMode = 0; RefreshAlchemy(); }, new Color(1f, 0.78f, 0.76f, 1f), 9, "interface/ifcommon/com_button.png");
                _owner.CreateSharedScrollList(dlg, new Vector2(6f, -32f), new Vector2(314f, 254f), out var pList, true);

                // Counts the rows added. A count of zero shows an explanatory message instead of
                // an empty list.
                int offOk = 0;

                if (_alchPickerMode == 1) // Select GEAR (Apparel & Accessories)
                {
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        // Uses the same gear test as the slot validation above, so only items that
                        // would survive validation are offered.
                        if (needSocketGear || needUpgradeGear ? IsSocketableGear(capDef) : IsFuseableGear(capDef))
                        {
                            offOk++;
                            // Row tooltip preview
                            var rowObj = _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), capDef.name + (capEnt.optLevel > 0 ? $" (+{capEnt.optLevel})" : ""), needSocketGear ? $"Bậc {Mathf.Max(1, capDef.degree)} • Lỗ khảm: {capEnt.socketSlotCount}/3 ({(capEnt.socketStones?.Count ?? 0)} đá)" : $"Bậc {Mathf.Max(1, capDef.degree)} • {(capEnt.magicOpts?.Count ?? 0)} dòng xanh", (capIdx == _alchEquipInvIdx) ? "Đang đặt" : "Đặt vào", () => { SetAlchPickerTarget(1, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, capIdx == _alchEquipInvIdx);
                            if (rowObj != null)
                            {
                                rowObj.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud,
                                    () => RensarenLocalization.TranslateUiText(RensarenWorldWindowsUI.BuildItemTooltipTitle(capDef, capEnt.optLevel, capEnt.count)),
                                    () => RensarenLocalization.TranslateUiText(RensarenWorldWindowsUI.BuildItemTooltipBody(ch, capDef, false, capEnt.optLevel, capEnt.whitePct, capEnt.whiteStats, capEnt.magicOpts, capEnt.socketSlotCount, capEnt.socketStones) + "\n<color=#88ff99>Nhấp chuột để chọn trang bị này</color>")
                                );
                            }
                        }
                    }

                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 48f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có trang bị phù hợp trong Hành trang.\nHãy mở Túi đồ (I) và chuột phải tháo trang bị muốn thao tác!";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
                    }
                }
                else if (_alchPickerMode == 2) // Select MAIN ELIXIR, MAIN STONE & SPECIAL STONES
                {
                    // The first row is the elixir for the selected gear, shown only when its
                    // definition exists. Its target index of -1 leaves stone mode, so the row
                    // reads as chosen whenever stone mode is off.
                    var eCode = GetElixirCodeForEquip(selDef, ch);
                    var eDef = db.GetItemByCode(eCode);
                    int eCnt = CountItemByCode(ch, eCode);
                    if (eDef != null)
                    {
                        offOk++;
                        _owner.CreateSharedRowAction(pList, UiSp(eDef.icon + ".ddj"), $"{eDef.name} (x{eCnt})", $"Cường hóa trang bị (+1..+12)", !_alchUseStoneMode ? "Đang chọn" : "Chọn", () => { SetAlchPickerTarget(2, -1); _alchPickerMode = 0; RefreshAlchemy(); }, true, !_alchUseStoneMode);
                    }

                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        // Catalyst rows use the same local test as the catalyst slot validation. A
                        // row reads as chosen only in stone mode with a matching index.
                        bool isS = IsAlchemyCatalyst(capDef);
                        if (!isS) continue;
                        offOk++;
                        var capStoneDef = capDef;
                        // Row tooltip preview
                        var rowObj = _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), $"{capDef.name} (x{capEnt.count})", string.IsNullOrEmpty(capDef.desc) ? "Đá Phép / Đá Thuộc Tính / LKD Cao Cấp" : capDef.desc, (_alchUseStoneMode && capIdx == _alchStoneInvIdx) ? "Đang chọn" : "Chọn", () => { SetAlchPickerTarget(2, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, (_alchUseStoneMode && capIdx == _alchStoneInvIdx));
                        if (rowObj != null)
                        {
                            rowObj.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud,
                                () => RensarenLocalization.TranslateUiText(RensarenWorldWindowsUI.BuildItemTooltipTitle(capStoneDef, 0, capEnt.count)),
                                () => RensarenLocalization.TranslateUiText(RensarenWorldWindowsUI.BuildItemTooltipBody(ch, capStoneDef, false) + "\n<color=#88ff99>Nhấp chuột để chọn Đá Luyện Kim Dược này.</color>")
                            );
                        }
                    }

                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 48f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có Luyện Kim Dược hoặc Đá Phép trong Hành trang.";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
                    }
                }
                else if (_alchPickerMode == 3) // Select MATERIAL items for Disjoint (Dỡ bỏ)
                {
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        if (!RensarenWorldManager.IsDisjointableMaterial(capDef)) continue;

                        offOk++;
                        // The subtitle shows the stack count as the rondo needed, one per item.
                        _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), $"{capDef.name} (x{capEnt.count})", $"Bậc {Mathf.Max(1, capDef.degree)} • Cần {capEnt.count} Đơn Dược Phân Ly", (capIdx == _alchMatInvIdx) ? "Đang đặt" : "Đặt vào", () => { SetAlchPickerTarget(3, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, (capIdx == _alchMatInvIdx));
                    }
                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 48f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có phụ phẩm Giả Kim trong Hành trang.\nHãy đánh quái vật để thu thập phụ phẩm!";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
                    }
                }
                else if (_alchPickerMode == 4) // Select TABLET items for Manufacture (Sản xuất)
                {
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        if (!RensarenWorldManager.IsManufactureTablet(capDef)) continue;

                        offOk++;
                        // When a tablet has a formula the row shows its degree and the four
                        // element costs. Otherwise it falls back to the item's degree, at least 1.
                        var form = db.GetTabletFormula(capDef.code);
                        string formT = (form != null) ? $"Bậc {form.degree} • Đất:{form.earthCost} Nước:{form.waterCost} Lửa:{form.fireCost} Gió:{form.windCost}" : $"Bậc {Mathf.Max(1, capDef.degree)}";
                        _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), $"{capDef.name} (x{capEnt.count})", formT, (capIdx == _alchTabletInvIdx) ? "Đang đặt" : "Đặt vào", () => { SetAlchPickerTarget(4, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, (capIdx == _alchTabletInvIdx));
                    }
                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 48f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có Bảng Khắc Ngọc / Hồng Ngọc trong Hành trang.\nThu được khi săn quái vật hoặc Phân giải trang bị!";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
                    }
                }
                else if (_alchPickerMode == 5) // Select SOCKET STONE for Slot (Khảm Kim Thuật)
                {
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        if (!RensarenWorldManager.IsSocketStoneItem(capDef)) continue;

                        offOk++;
                        var capCd = capDef;
                        // The slot group label is "weapon" for that exact group value and the
                        // armour label for anything else.
                        string slotLb = RensarenWorldManager.GetSocketStoneTargetSlotGroup(capDef) == "weapon" ? "Vũ khí" : "Giáp trụ";
                        var btnObj = _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), $"{capDef.name} (x{capEnt.count})", "Loại: " + slotLb + " • " + capDef.desc, (capIdx == _alchSocketStoneInvIdx) ? "Đang chọn" : "Chọn", () => { SetAlchPickerTarget(5, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, (capIdx == _alchSocketStoneInvIdx));
                        if (btnObj != null)
                        {
                            btnObj.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => RensarenLocalization.TranslateUiText(capDef.name), () => RensarenLocalization.TranslateUiText(capCd.desc + "\nLoại: " + slotLb + (!string.IsNullOrWhiteSpace(capCd.subType) ? " • VND:" + capCd.subType : "")));
                        }
                    }

                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 54f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có Đá Khảm trong Hành trang.\nMua tại Chủ Tiệm Tạp Hóa → Tab Giả kim hoặc học Công thức để chế tạo!";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 58f;
                    }
                }
                else if (_alchPickerMode == 6) // Select AWAKEN STONE / CLASS-UP STONE for Slot (Thức Tỉnh)
                {
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        var capIdx = i;
                        var capEnt = ch.inventory[i];
                        var capDef = db.GetItem(capEnt.itemId);
                        // Only awaken or class-up stones are listed. The row subtitle and tooltip
                        // fall back to a fixed text when the item has no description.
                        if (!RensarenWorldManager.IsAwakenOrClassUpStone(capDef)) continue;

                        offOk++;
                        var capCd = capDef;
                        var btnObj = _owner.CreateSharedRowAction(pList, UiSp(capDef.icon + ".ddj"), $"{capDef.name} (x{capEnt.count})", string.IsNullOrEmpty(capDef.desc) ? "Đá Thức Tỉnh / Đá Quý Tăng Hạng (Tỉ lệ 30%)" : capDef.desc, (capIdx == _alchUpgradeStoneInvIdx) ? "Đang chọn" : "Chọn", () => { SetAlchPickerTarget(6, capIdx); _alchPickerMode = 0; RefreshAlchemy(); }, true, (capIdx == _alchUpgradeStoneInvIdx));
                        if (btnObj != null)
                        {
                            btnObj.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => RensarenLocalization.TranslateUiText(capDef.name), () => RensarenLocalization.TranslateUiText((string.IsNullOrEmpty(capCd.desc) ? "Đá Thức Tỉnh / Đá Quý Tăng Hạng (Tỉ lệ 30%)" : capCd.desc) + "\nVND: " + capCd.subType));
                        }
                    }

                    if (offOk == 0)
                    {
                        var pEmp = _hud.MakeText(pList, "Emp", Vector2.zero, new Vector2(270f, 54f), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f));
                        pEmp.text = "Chưa có Đá Thức Tỉnh hoặc Đá Quý Tăng Hạng.\nMua tại Item Mall (F10) → Tab Giả Kim Thuật!";
                        pEmp.gameObject.AddComponent<LayoutElement>().preferredHeight = 58f;
                    }
                }
            }

            // Confirm dialog Modal box overlay with Item Portrait
            if (_alchConfirmActionKind > 0)
            {
                var pass = _hud.MakeBox(_alchContent, "ConfirmDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.64f), 0.5f, false);
                pass.offsetMin = Vector2.zero; pass.offsetMax = Vector2.zero;

                var dlg = _hud.MakeBox(pass, "ConfirmDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(342f, 178f), new Color(0.06f, 0.064f, 0.078f, 0.99f), 0.5f, false);
                var dlgBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png") ?? bgTileSp;
                if (dlgBg != null)
                {
                    var dlgTile = _hud.MakeBox(dlg, "CTile", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, 0.92f), 0.5f, false);
                    dlgTile.offsetMin = Vector2.zero; dlgTile.offsetMax = Vector2.zero;
                    dlgTile.GetComponent<Image>().sprite = dlgBg;
                    dlgTile.GetComponent<Image>().type = Image.Type.Tiled;
                    dlgTile.GetComponent<Image>().raycastTarget = false;
                }
                _hud.AddGoldBorder(dlg, new Color(0.82f, 0.68f, 0.3f, 0.96f));

                var dlgHdr = _hud.MakeBox(dlg, "CHdr", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 26f), new Color(0.12f, 0.11f, 0.09f, 0.96f), 1f, true);
                _hud.MakeSharpText(dlgHdr, "T", new Vector2(10f, 0f), new Vector2(322f, 26f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.58f, 1f), true).text = _alchConfirmTitle;

                // Highlight item icon/portrait box at left
                if (selDef != null)
                {
                    var iBox = _hud.MakeBox(dlg, "CIconBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14f, -48f), new Vector2(48f, 48f), Color.white, 1f, false);
                    if (slotEquipSp != null) iBox.GetComponent<Image>().sprite = slotEquipSp;
                    var icImg = _hud.MakeBox(iBox, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f), Color.white, 0.5f, false).GetComponent<Image>();
                    icImg.sprite = UiSp(selDef.icon + ".ddj"); icImg.preserveAspect = true; icImg.raycastTarget = false;
                }

                // With gear selected, a portrait takes the left 58 px and the body starts at x =
                // 72 with width 256. Without gear the body uses the full width from x = 14.
                float cConX = selDef != null ? 72f : 14f;
                float cConW = selDef != null ? 256f : 314f;
                var dBody = _hud.MakeSharpText(dlg, "Body", new Vector2(cConX, -34f), new Vector2(cConW, 92f), 10, TextAnchor.MiddleLeft, new Color(0.93f, 0.92f, 0.88f, 1f), false);
                dBody.supportRichText = true;
                dBody.lineSpacing = 1.22f;
                dBody.horizontalOverflow = HorizontalWrapMode.Wrap;
                dBody.text = _alchConfirmBody;

                // The pending kind is copied into a local so confirming commits the kind shown in
                // this dialog.
                int capConfKind = _alchConfirmActionKind;
                var okActBtn = MakePk2Btn(dlg, "BtnConfOk", new Vector2(50f, -138f), new Vector2(110f, 26f), "Xác nhận", () => { CommitAlchAction(capConfKind); }, new Color(1f, 0.94f, 0.64f, 1f), 10, "interface/ifcommon/com_button.png");
                RensarenUiFactory.ApplyButtonSpriteState(okActBtn, "interface/ifcommon/com_button.ddj");
                // Cancel clears the pending kind and also the bulk disjoin flag, so a cancelled
                // bulk request doesn't leave the next disjoin in bulk mode.
                var cnlActBtn = MakePk2Btn(dlg, "BtnConfCancel", new Vector2(182f, -138f), new Vector2(110f, 26f), "Hủy bỏ", () => { _alchConfirmActionKind = 0; _alchDisjointAllMode = false; RefreshAlchemy(); }, Color.white, 10, "interface/ifcommon/com_button.png");
                RensarenUiFactory.ApplyButtonSpriteState(cnlActBtn, "interface/ifcommon/com_button.ddj");
            }

            // Rates & formula guide popup
            if (_alchShowGuidePopup)
            {
                var pass = _hud.MakeBox(_alchContent, "GuideDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.66f), 0.5f, false);
                pass.offsetMin = Vector2.zero; pass.offsetMax = Vector2.zero;

                var dlg = _hud.MakeBox(pass, "GuideDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(348f, 344f), new Color(0.055f, 0.058f, 0.07f, 0.99f), 0.5f, false);
                _hud.AddGoldBorder(dlg, new Color(0.84f, 0.7f, 0.32f, 0.96f));

                var hdr = _hud.MakeBox(dlg, "GHdr", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 26f), new Color(0.12f, 0.11f, 0.08f, 1f), 1f, true);
                _hud.MakeSharpText(hdr, "T", new Vector2(8f, 0f), new Vector2(304f, 26f), 10, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.6f, 1f), true).text = "Bảng Tỉ Lệ & Công Thức Giả Kim Thuật";
                MakePk2Btn(hdr, "CloseG", new Vector2(318f, -3f), new Vector2(26f, 20f), "X", () => { _alchShowGuidePopup = false; RefreshAlchemy(); }, new Color(1f, 0.78f, 0.76f, 1f), 9, "interface/ifcommon/com_button.png");

                _owner.CreateSharedScrollList(dlg, new Vector2(6f, -32f), new Vector2(336f, 304f), out _alchGuideList, true);

                H_AddGuideSec("1. Tỉ lệ Cường hóa (+0 → +12) — LKD B & LKD Cấp 8–11",
                    "+0→+1: 50% (+50% Bột = 100%)  |  +1→+2: 40% (+30% = 70%)\n+2→+3: 30% (+20% = 50%)       |  +3→+4: 19% (+8% = 27%)\n+4→+9: 17% (+8% = 25%)        |  +9→+12: 12% (+8% = 20%)\n• Bột May Mắn Hảo Hạng: +30% cố định mọi cấp D1–D12\n• Chất Xúc Tác 100%: Chắc chắn 100% thành công!\n• Đá May Mắn (Blue): Nhân trực tiếp (1 + Luck%/100).", 108f,
                    ref _alchGuideList);

                H_AddGuideSec("2. Quy tắc Cấp độ Giả Kim",
                    "• Cấp 1–8: Dùng Luyện Kim Dược thường (_B / _A)\n• Cấp 8 / 9 / 10 / 11: Dùng LKD chuyên cấp (có số 8/9/10/11)\n• Cấp 12–15: Dùng LKD Enhancer (tỉ lệ gốc 20%, tối đa +15) + Đá Bảo Hộ Cấp 12–15 (Khuê/Nguyệt/Nhật ấn)\n• Hồn Ma Quỷ (Nasrun): Đá quý Spakun (+1..+10: 80%→25%).", 92f, ref _alchGuideList);

                H_AddGuideSec("3. Bảo hộ & Thất bại (+4 trở lên)",
                    "• Thất bại +0..+3: Về +0 (Đá Kiên Cố bảo vệ độ bền)\n• Thất bại +4 trở lên (D1–D11): KHÔNG có Đá Bất Diệt → PHÁ HỦY!\n• Có Bất Diệt 99% → Về +0 • Có Bất Diệt + Tinh Thạch → Giữ ở +4!\n• D12–D15: Đá Bảo Hộ ngăn phá hủy (chỉ giảm 1 cấp).", 80f, ref _alchGuideList);

                H_AddGuideSec("4. Dòng Xanh (MagicOption D1–D15) & Đá Thuộc Tính",
                    "• STR / INT: D1–4(1..3) • D5–6(1..4) • D7–8(1..5) • D9–10(1..6) • D11(1..7) • D12–15(1..8)\n• HP / MP: D8(400) • D9(600) • D10(850) • D11(1300) • D12–15(1700)\n• Đá thường & Đá Thuộc Tính (14 loại): 50% • Đá Bất Diệt/Tinh Thạch/Kiên Cố/May Mắn/APE: 100%.", 90f, ref _alchGuideList);

                H_AddGuideSec("5. Mốc Hào Quang, Tháo Rời, Khảm Ngọc & Thức Tỉnh",
                    "• Hào quang: +3 Bạc • +5 Lam • +7 Tím • +9 Vàng • +11 Đỏ • +13+ Huyền Thoại\n• Tháo rời: D1–11 (Rondo 02) • D12–15 (Rondo Cao Cấp → Enhancer)\n• Khảm Kim Thuật: Đục 3 lỗ (100/75/50%), khảm 14 loại Đá Khảm\n• Thức Tỉnh / Tăng Hạng (Nút 3): Yêu cầu +7, tỉ lệ 30%!", 92f, ref _alchGuideList);
            }

            // Marks the UI for translation refresh once the whole build, overlays included, is in
            // place.
            RensarenLocalization.MarkUiDirty();
        }
    }
}
