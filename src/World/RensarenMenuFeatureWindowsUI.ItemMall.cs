/*
 * Rebuilds the whole item-mall window on every call. It clears the mall content root, then lays
 * out a left column of category tabs and gender filters, a search row, and a two-column scrolling
 * list of entries filtered from the world database. It also builds a 3D try-on panel, a wallet
 * summary and, while a purchase is pending, a modal confirmation box. Every button closure only
 * changes the shared mall fields (_mallTab, _mallGenderFilter, _mallSearch, the try-on ids,
 * _mallConfirmBuyEntry) and then calls RefreshItemMall again, so those fields are the only state
 * carried from one rebuild to the next. The actual purchase is handed to the world's
 * TryBuyItemMall.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{

    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {


        /// <summary>
        /// resetScroll true sends the list back to the top and is used by tab, filter and search
        /// changes; try-on, buy, animation and dialog actions pass false so the list keeps its
        /// current position across the rebuild.
        /// </summary>
        private void RefreshItemMall(bool resetScroll = false)
        {
            RensarenSavedCharacter s = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // Without saved character data or a content root nothing is rebuilt, and the
            // remembered scroll position is left unchanged.
            if (s == null || _mallContent == null) return;

            if (resetScroll)
            {
                // In a ScrollRect, a vertical normalized position of 1 is the top of the content
                // and 0 is the bottom.
                _mallScrollNormPos = 1f;
            }
            else if (_mallScrollRect != null)
            {
                // The position must be read here, from the list built by the previous call,
                // because Clear below destroys that list.
                _mallScrollNormPos = _mallScrollRect.verticalNormalizedPosition;
            }

            // Dropped before Clear so no code keeps a destroyed rect; it is reassigned once the
            // new list exists, further down.
            _mallScrollRect = null;
            Clear(_mallContent);


            // Left column, 138 wide and 526 tall, anchored to the top-left corner of the mall
            // content; the mark, tabs, gender box and tips are all placed inside it by offsets
            // from its top.
            RectTransform leftTabPanel = _hud.MakeBox(_mallContent, "MallLeft", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2f, -2f), new Vector2(138f, 526f), new Color(0.055f, 0.058f, 0.068f, 0.96f), 1f);
            AddInnerFrame(leftTabPanel, "interface/inventory/int_window_");


            RectTransform markBox = _hud.MakeBox(leftTabPanel, "MallMark", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -8f), new Vector2(124f, 44f), Color.white);
            Image markImg = markBox.GetComponent<Image>();
            markImg.sprite = UiSp("interface/mall/mall_mallmark.png");
            markImg.preserveAspect = true;
            // When the mark sprite does not load, the box gets a dark tint and a text caption
            // instead, so the home button stays visible.
            if (markImg.sprite == null)
            {
                markImg.color = new Color(0.18f, 0.14f, 0.08f, 1f);
                _hud.MakeText(markBox, "T", Vector2.zero, new Vector2(124f, 44f), 12, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.48f), true).text = "<b>ITEM MALL</b>";
            }

            Button markBtn = markBox.gameObject.AddComponent<Button>();
            markBtn.targetGraphic = markImg;
            // Pressed and highlight sprite states are only applied when the base sprite loaded;
            // otherwise the button keeps the plain colour tint.
            if (markImg.sprite != null) RensarenUiFactory.ApplyButtonSpriteState(markBtn, "interface/mall/mall_mallmark.ddj");
            // The home mark goes back to the featured tab and clears the gender filter, the search
            // text and any pending purchase confirmation. Try-on ids are left alone, so the 3D
            // preview keeps its current outfit.
            markBtn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                _mallTab = "hot";
                _mallGenderFilter = -1;
                _mallSearch = "";
                _mallConfirmBuyEntry = null;
                RefreshItemMall(true);
            });
            markBox.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud,
                () => "Trang chủ Cửa hàng Tơ Lụa",
                () => "Nhấn để quay về mục Nổi bật và đặt lại toàn bộ bộ lọc tìm kiếm.");

            // Each tuple is (tab id, label, icon path). The tab id is what gets stored in _mallTab
            // and later matched against each entry's tab field.
            var mallTabs = new[]
            {
                ("hot", "Nổi bật", "interface/mall/mall_hot_icon.png"),
                ("all", "Tất cả", "interface/mall/mall_bundle_icon.png"),
                ("support", "Hỗ trợ", "interface/mall/mall_consum_icon.png"),
                ("avatar", "Thời trang", "interface/mall/mall_avatar_icon.png"),
                ("pet", "Thú nuôi", "interface/mall/mall_pet_icon.png"),
                ("alchemy", "Giả kim thuật", "interface/mall/mall_alchemy_icon.png")
            };
            // Tabs start 56 below the top, under the 44-high mark placed at -8, and step down by
            // 32 (30 of height plus a 2 gap). The sixth tab sits at -56 - 5*32 = -216 and ends at
            // -246, just above the gender box at -254.
            float yOffset = -56f;
            foreach (var (tabId, lbl, iconPath) in mallTabs)
            {
                // The highlight test ignores case, so a stored tab of "Hot" still lights the
                // featured button.
                bool isOn = string.Equals(_mallTab, tabId, System.StringComparison.OrdinalIgnoreCase);
                RectTransform b = _hud.MakeBox(leftTabPanel, "MCat_" + tabId, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, yOffset), new Vector2(124f, 30f), Color.white);
                Image bimg = b.GetComponent<Image>();
                // Sprite fallback chain: the mall tab sprite first, then the common tab sprite,
                // and finally the flat on/off colours below if neither loads.
                bimg.sprite = UiSp(isOn ? "interface/mall/mall_item_tab_on.png" : "interface/mall/mall_item_tab_off.png") ?? UiSp(isOn ? "interface/ifcommon/com_tab_on.png" : "interface/ifcommon/com_tab_off.png");
                if (bimg.sprite == null)
                {
                    bimg.color = isOn ? new Color(0.28f, 0.22f, 0.12f, 1f) : new Color(0.11f, 0.11f, 0.13f, 0.96f);
                }

                // Left mini child icon gracefully anchored, never overlapping title labels
                GameObject miniIcoObj = new GameObject("Ic");
                RectTransform miniIco = miniIcoObj.AddComponent<RectTransform>();
                miniIco.SetParent(b, false);
                miniIco.anchorMin = new Vector2(0.0f, 0.5f);
                miniIco.anchorMax = new Vector2(0.0f, 0.5f);
                miniIco.pivot = new Vector2(0.5f, 0.5f);
                miniIco.anchoredPosition = new Vector2(16.8f, 0.0f);
                miniIco.sizeDelta = new Vector2(18f, 18f);
                Image miniImg = miniIcoObj.AddComponent<Image>();
                miniImg.sprite = UiSp(iconPath);
                miniImg.preserveAspect = true;
                miniImg.raycastTarget = false;
                // An Image with no sprite draws as a plain white square, so the icon object is
                // hidden instead when its sprite is missing.
                if (miniImg.sprite == null) miniIcoObj.SetActive(false);

                // Nudge title text slightly right to pair elegantly, shrunk to prevent truncation
                Text l = _hud.MakeText(b, "Lbl", new Vector2(35f, -1f), new Vector2(84f, 28f), 10, TextAnchor.MiddleLeft, isOn ? new Color(1f, 0.98f, 0.8f) : new Color(0.84f, 0.86f, 0.9f), true);
                l.fontStyle = isOn ? FontStyle.Bold : FontStyle.Normal;
                l.text = lbl;

                Button tb = b.gameObject.AddComponent<Button>();
                tb.targetGraphic = bimg;
                // Each button's closure captures its own copy of the tab id.
                string cap = tabId;
                tb.onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _mallTab = cap;
                    // These three tabs clear the gender filter because that filter keeps only
                    // avatar_ slot items, which would leave these tabs empty.
                    if (cap == "pet" || cap == "alchemy" || cap == "support")
                    {
                        _mallGenderFilter = -1;
                    }
                    RefreshItemMall(true);
                });
                yOffset -= 32f;
            }

            RectTransform genderFilterBox = _hud.MakeBox(leftTabPanel, "GenBox", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -254f), new Vector2(124f, 96f), new Color(0.075f, 0.08f, 0.095f, 0.95f));
            _hud.AddGoldBorder(genderFilterBox, new Color(0.45f, 0.4f, 0.24f, 0.78f));
            _hud.MakeText(genderFilterBox, "T", new Vector2(6f, -4f), new Vector2(112f, 18f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.56f), true).text = "<b>Lọc Giới tính</b>";


            // Gender filter values: -1 for all, 0 for male, 1 for female. The active choice gets a
            // tinted label and an extra border in its own colour.
            Button genAllBtn = MakePk2Btn(genderFilterBox, "GAll", new Vector2(8f, -25f), new Vector2(108f, 21f), "Tất cả", () => { _mallGenderFilter = -1; RefreshItemMall(true); }, _mallGenderFilter == -1 ? new Color(0.76f, 1f, 0.84f) : (Color?)null, 9, "interface/mall/mall_button.png");
            if (_mallGenderFilter == -1) _hud.AddGoldBorder(genAllBtn.GetComponent<RectTransform>(), new Color(0.85f, 0.95f, 0.5f, 0.95f));

            // Choosing male or female while on the pet, alchemy or support tab switches to the
            // avatar tab, where the avatar-only filter has items to show. The featured and all
            // tabs are kept as they are.
            Button genMaleBtn = MakePk2Btn(genderFilterBox, "GM", new Vector2(8f, -49f), new Vector2(108f, 21f), "Trang phục Nam", () => { _mallGenderFilter = 0; if (_mallTab == "pet" || _mallTab == "alchemy" || _mallTab == "support") _mallTab = "avatar"; RefreshItemMall(true); }, _mallGenderFilter == 0 ? new Color(0.72f, 0.92f, 1f) : (Color?)null, 9, "interface/mall/mall_button.png");
            if (_mallGenderFilter == 0) _hud.AddGoldBorder(genMaleBtn.GetComponent<RectTransform>(), new Color(0.55f, 0.88f, 1f, 0.95f));

            Button genFemaleBtn = MakePk2Btn(genderFilterBox, "GF", new Vector2(8f, -73f), new Vector2(108f, 21f), "Trang phục Nữ", () => { _mallGenderFilter = 1; if (_mallTab == "pet" || _mallTab == "alchemy" || _mallTab == "support") _mallTab = "avatar"; RefreshItemMall(true); }, _mallGenderFilter == 1 ? new Color(1f, 0.78f, 0.92f) : (Color?)null, 9, "interface/mall/mall_button.png");
            if (_mallGenderFilter == 1) _hud.AddGoldBorder(genFemaleBtn.GetComponent<RectTransform>(), new Color(1f, 0.68f, 0.88f, 0.95f));


            Text tipsLbl = _hud.MakeText(leftTabPanel, "Note", new Vector2(9, -356), new Vector2(120, 160), 9, TextAnchor.UpperLeft, new Color(0.82f, 0.85f, 0.9f), false);
            tipsLbl.lineSpacing = 1.18f;
            tipsLbl.text = "• Bấm <b>Thử</b> để xem 3D Thời trang, Cánh, Mũ, Đá Quỷ & Thú nuôi.\n\n• Kéo chuột trên khung 3D để xoay 360°.\n\n• Vật phẩm mua vào thẳng <b>Hành trang (I)</b>.";


            // The input is created already holding _mallSearch, so the typed query survives each
            // rebuild.
            _mallSearchInput = MakeInput(_mallContent, "MallSearchInp", new Vector2(144, -2), new Vector2(326, 26), "Tìm vật phẩm (Dịch Chuyển Ngược, Cánh, Sói, Khỉ, Đá Bất Tử)...", _mallSearch, "interface/mall/mall_find_wnd.png");
            // onEndEdit also fires when the field simply loses focus. The query is only applied
            // when Enter or keypad Enter was pressed this frame, so clicking away keeps the old
            // filter. When Keyboard.current is null, only the Find button applies the query.
            _mallSearchInput.onEndEdit.AddListener((val) => {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                {
                    _mallSearch = val?.Trim() ?? "";
                    RefreshItemMall(true);
                }
            });

            // Find reads the field text directly, so it works without pressing Enter; the query is
            // trimmed, and null becomes empty.
            MakePk2Btn(_mallContent, "BtnMallFind", new Vector2(474, -2), new Vector2(56, 26), "Tìm", () => {
                _mallSearch = _mallSearchInput.text?.Trim() ?? ""; RefreshItemMall(true);
            }, new Color(0.82f, 0.96f, 1f), 10, "interface/mall/mall_button.png");
            // Clear resets both the search text and the gender filter but keeps the current tab.
            MakePk2Btn(_mallContent, "BtnMallClr", new Vector2(534, -2), new Vector2(54, 26), "Xóa", () => {
                _mallSearch = ""; _mallGenderFilter = -1; RefreshItemMall(true);
            }, null, 10, "interface/mall/mall_button.png");

            // Back window for the list: it uses the mall sprite at full white when that sprite
            // loads, otherwise a dark box with the inventory-style inner frame.
            RectTransform backWnd = _hud.MakeBox(_mallContent, "MallBackWnd", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(144f, -32f), new Vector2(444f, 496f), new Color(0.06f, 0.065f, 0.075f, 0.96f));
            var backSpr = UiSp("interface/mall/mall_back_wnd.png");
            if (backSpr != null)
            {
                backWnd.GetComponent<Image>().sprite = backSpr;
                backWnd.GetComponent<Image>().color = Color.white;
            }
            else
            {
                AddInnerFrame(backWnd, "interface/inventory/int_window_");
            }

            List<RensarenItemMallEntryDef> filtered = new List<RensarenItemMallEntryDef>();

            // An empty string means no search; the flag also widens the featured tab in the tab
            // test below.
            bool mallSearchActive = !string.IsNullOrEmpty(_mallSearch);
            foreach (var e in db.ItemMallEntries)
            {
                // Entries whose item id is not found in the database are skipped and never counted
                // or shown.
                var it = db.GetItem(e.itemId);
                if (it == null) continue;

                // Tab rule: "all" admits everything. "hot" admits curated items, but once a search
                // or a gender filter is active it admits every entry, so a query from the featured
                // tab searches the whole catalogue. Any other tab admits entries whose tab field
                // matches it, ignoring case. For example, on the "pet" tab, an entry tagged "Pet"
                // passes and one tagged "avatar" does not.
                bool tabOk = (_mallTab == "all") ||
                             (_mallTab == "hot" && (mallSearchActive || _mallGenderFilter >= 0 || IsCuratedHotMallItem(it))) ||
                             string.Equals(e.tab, _mallTab, System.StringComparison.OrdinalIgnoreCase) ||
                             (_mallTab == "alchemy" && string.Equals(e.tab, "Alchemy", System.StringComparison.OrdinalIgnoreCase)) ||
                             (_mallTab == "support" && string.Equals(e.tab, "Support", System.StringComparison.OrdinalIgnoreCase));
                if (!tabOk) continue;

                if (_mallGenderFilter >= 0)
                {
                    // With a gender filter on, only items whose slot starts with avatar_ (ignoring
                    // case) can pass.
                    if (!(it.slot != null && it.slot.StartsWith("avatar_", System.StringComparison.OrdinalIgnoreCase))) continue;
                    string cNm = (it.code ?? "").ToUpperInvariant();
                    // Gender comes from reqGender or from a _W_ / _M_ marker in the upper-cased
                    // item code. Items with neither mark pass both filters. An item with both
                    // marks, such as reqGender 0 with _W_ in its code, is dropped by both.
                    bool isFemale = it.reqGender == 1 || cNm.Contains("_W_");
                    bool isMale = it.reqGender == 0 || cNm.Contains("_M_");
                    if (_mallGenderFilter == 0 && isFemale) continue;
                    if (_mallGenderFilter == 1 && isMale) continue;
                }

                // The search is a case-insensitive substring test against the name, the
                // description (when present) and the bonus summary; a match in any one keeps the
                // entry.
                if (!string.IsNullOrEmpty(_mallSearch))
                {
                    string bonSum = GetMallItemBonusSummary(it);
                    if (it.name.IndexOf(_mallSearch, System.StringComparison.OrdinalIgnoreCase) < 0 &&
                        (it.desc == null || it.desc.IndexOf(_mallSearch, System.StringComparison.OrdinalIgnoreCase) < 0) &&
                        bonSum.IndexOf(_mallSearch, System.StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                }

                filtered.Add(e);
            }

            // This default heading is used for any tab id not listed in the switch.
            string sumCat = "Cửa hàng Tơ Lụa";
            switch (_mallTab)
            {
                case "hot": sumCat = "Vật phẩm Nổi bật"; break;
                case "all": sumCat = "Tất cả Vật phẩm"; break;
                case "avatar": sumCat = "Thời trang & Đá Quỷ"; break;
                case "pet": sumCat = "Thú nuôi & Thú cưỡi"; break;
                case "alchemy": sumCat = "Giả kim thuật"; break;
                case "support": sumCat = "Dịch Chuyển Ngược & Cuộn Hỗ Trợ"; break;
            }
            // Adds a male or female suffix to the heading only while a gender filter is active.
            string sex = _mallGenderFilter == 0 ? " • Nam" : (_mallGenderFilter == 1 ? " • Nữ" : "");


            // The count in brackets is the number of entries left after all three filters.
            _hud.MakeText(backWnd, "CatSummary", new Vector2(10, -4), new Vector2(416, 16), 9, TextAnchor.MiddleLeft, new Color(0.86f, 0.82f, 0.66f), true).text = $"<b>{sumCat}{sex}</b>  <color=#8899aa>({filtered.Count} vật phẩm)</color>";

            // The shared helper returns the scroll object and hands back the content transform
            // through out. Its background is made fully transparent so the back window sprite
            // shows through.
            GameObject scrollList = _owner.CreateSharedScrollList(backWnd, new Vector2(6f, -22f), new Vector2(432f, 466f), out Transform content, true);
            Image listBgImg = scrollList.GetComponent<Image>();
            if (listBgImg != null) listBgImg.color = new Color(0f, 0f, 0f, 0f);


            VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
            // Spacing and padding are only set when the content carries a VerticalLayoutGroup.
            if (vlg != null) { vlg.spacing = 3f; vlg.padding = new RectOffset(2, 2, 2, 4); }

            // Card sprites are loaded once per rebuild and shared by every card; the silk icon is
            // reused later in the wallet box.
            Sprite cellSpr = UiSp("interface/mall/mall_item_wnd.png");
            Sprite cellSelSpr = UiSp("interface/mall/mall_item_wnd_focus.png");
            Sprite capSilkIcon = UiSp("interface/mall/mall_silk_icon.png");

            if (filtered.Count == 0)
            {
                Text emp = _hud.MakeText(content, "Emp", Vector2.zero, new Vector2(390, 48), 11, TextAnchor.MiddleCenter, new Color(0.84f, 0.84f, 0.8f), false);
                emp.text = "Không tìm thấy vật phẩm phù hợp trong Cửa hàng.";
                // The placeholder needs a preferred height, or the layout group would give it no
                // room.
                emp.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
            }
            else
            {

                // Entries are laid out two per row: row r holds filtered[r] and filtered[r+1].
                // With 5 entries, rows start at 0, 2 and 4, and the last row stops after one card
                // because index 5 fails the bounds check.
                for (int r = 0; r < filtered.Count; r += 2)
                {
                    GameObject pairRow = new GameObject("MallPair_" + r);
                    pairRow.transform.SetParent(content, false);
                    // The row image is transparent and ignores raycasts, so clicks reach the cards
                    // inside it.
                    Image pairImg = pairRow.AddComponent<Image>();
                    pairImg.color = new Color(0f, 0f, 0f, 0f);
                    pairImg.raycastTarget = false;
                    LayoutElement rowLay = pairRow.AddComponent<LayoutElement>();
                    // The row height of 84 matches the card height set below.
                    rowLay.preferredHeight = 84f;

                    for (int col = 0; col < 2; col++)
                    {
                        if (r + col >= filtered.Count) break;
                        int finalIdx = r + col;
                        var e = filtered[finalIdx];
                        RensarenGameItemDef capDef = db.GetItem(e.itemId);
                        // If the item lookup fails, this cell is left empty and the loop goes on
                        // to the other column.
                        if (capDef == null) continue;

                        // The try-on state drives the card background, the extra border and the
                        // try button's label.
                        bool isTryActiveOnCard = IsMallItemActiveInTryOn(capDef);
                        // Pets and avatar_ slot items count as wearable and get the Try labels;
                        // everything else gets the Details labels.
                        bool isWearableOnCard = (capDef.slot == "pet") || (capDef.slot != null && capDef.slot.StartsWith("avatar_", System.StringComparison.OrdinalIgnoreCase));

                        // The cards are 202 wide at x = 0 and x = 205, leaving a 3 gap between the
                        // two columns.
                        RectTransform cardBox = _hud.MakeBox(pairRow.transform, "Card_" + capDef.id.ToString(), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(col * 205f, 0f), new Vector2(202f, 84f), Color.white);
                        Image cardImg = cardBox.GetComponent<Image>();
                        // The focus sprite is only used when the card is active and that sprite
                        // loaded; otherwise the normal cell sprite is used. If neither sprite
                        // exists, a flat colour and a border are drawn instead.
                        Sprite activeBg = isTryActiveOnCard && cellSelSpr != null ? cellSelSpr : cellSpr;
                        if (activeBg != null)
                        {
                            cardImg.sprite = activeBg;
                            cardImg.color = Color.white;
                        }
                        else
                        {
                            cardImg.color = isTryActiveOnCard ? new Color(0.16f, 0.20f, 0.14f, 0.96f) : new Color(0.10f, 0.10f, 0.12f, 0.96f);
                            _hud.AddGoldBorder(cardBox, new Color(0.55f, 0.48f, 0.26f, 0.88f));
                        }

                        // Highlight active try-on border
                        if (isTryActiveOnCard)
                        {
                            _hud.AddGoldBorder(cardBox, new Color(1f, 0.88f, 0.34f, 0.98f));
                        }


                        RectTransform iconSlot = _hud.MakeBox(cardBox, "IcSlot", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(9, -9), new Vector2(42, 42), Color.white);
                        Image iconImg = iconSlot.GetComponent<Image>();
                        // The item's icon path is stored without an extension, and ".ddj" is
                        // appended here before the lookup.
                        iconImg.sprite = UiSp(capDef.icon + ".ddj");
                        iconImg.preserveAspect = true;


                        var (capBadgeTex, capBadgeLabel, capBadgeColor) = GetMallBadgeSpec(capDef);
                        // The badge label is drawn whenever a badge texture path is given, while
                        // the small badge icon is only added when that sprite actually loads.
                        if (!string.IsNullOrEmpty(capBadgeTex))
                        {
                            Sprite badgeSprite = UiSp(capBadgeTex);
                            if (badgeSprite != null)
                            {
                                RectTransform badgeIcoBox = _hud.MakeBox(cardBox, "Bdg", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(9, -59), new Vector2(13, 13), Color.white);
                                Image badgeIco = badgeIcoBox.GetComponent<Image>();
                                badgeIco.sprite = badgeSprite;
                                badgeIco.preserveAspect = true;
                                badgeIco.raycastTarget = false;
                            }
                            Text bdgText = _hud.MakeText(cardBox, "BdgLbl", new Vector2(24, -58), new Vector2(30, 15), 8, TextAnchor.MiddleLeft, capBadgeColor, true);
                            bdgText.fontStyle = FontStyle.Bold;
                            bdgText.raycastTarget = false;
                            bdgText.text = capBadgeLabel;
                        }


                        // The quantity suffix only appears for bundles of more than one; count 1
                        // or 0 shows no suffix.
                        string cntTxt = e.count > 1 ? $" x{e.count}" : "";
                        Text capNm = _hud.MakeText(cardBox, "Nm", new Vector2(60f, -5f), new Vector2(136f, 28f), 9, TextAnchor.UpperLeft, new Color(1f, 0.95f, 0.72f), true);
                        capNm.fontStyle = FontStyle.Bold;
                        capNm.text = capDef.name + cntTxt;


                        if (capSilkIcon != null)
                        {
                            RectTransform silkIcoBox = _hud.MakeBox(cardBox, "SIc", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(60f, -36f), new Vector2(14f, 14f), Color.white);
                            Image silkIco = silkIcoBox.GetComponent<Image>();
                            silkIco.sprite = capSilkIcon;
                            silkIco.raycastTarget = false;
                        }

                        // Without a silk icon, the price moves left from x = 77 to x = 60 and
                        // takes the icon's place.
                        Text capPr = _hud.MakeText(cardBox, "Pr", new Vector2(capSilkIcon != null ? 77f : 60f, -35f), new Vector2(118f, 16f), 10, TextAnchor.MiddleLeft, new Color(0.48f, 0.92f, 1f), true);
                        capPr.fontStyle = FontStyle.Bold;
                        // N0 adds thousands separators and drops decimals using the current
                        // culture, so 12000 shows as "12,000 Silk" under an English culture.
                        capPr.text = $"{e.silkPrice:N0} Silk";


                        // Label matrix: wearable items read Try or Trying, and other items read
                        // Details or Viewing, depending on whether the item is the one being
                        // tried.
                        string btnTxt = isWearableOnCard ? (isTryActiveOnCard ? "Đang thử" : "Thử") : (isTryActiveOnCard ? "Đang xem" : "Chi tiết");
                        // The preview state is toggled first, and the redraw then picks up the new
                        // highlight and preview without moving the scroll position.
                        MakePk2Btn(cardBox, "BtnTry", new Vector2(60, -56), new Vector2(65, 20), btnTxt, () => {
                            ToggleMallTryOnItem(capDef);
                            RefreshItemMall(false);
                        }, isTryActiveOnCard ? new Color(0.76f, 1f, 0.84f) : new Color(0.86f, 0.92f, 1f), 9, "interface/mall/mall_button.png");


                        // Buy does not purchase anything. It points the try-on item at this entry
                        // and sets the pending entry, which makes the redraw show the confirmation
                        // box at the end of this method.
                        RensarenItemMallEntryDef capEntry = e;
                        MakePk2Btn(cardBox, "BtnBuy", new Vector2(129, -56), new Vector2(67, 20), "Mua", () => {
                            _mallTryOnItemId = capDef.id;
                            _mallConfirmBuyEntry = capEntry;
                            RefreshItemMall(false);
                        }, new Color(1f, 0.92f, 0.62f), 9, "interface/mall/mall_button.png");


                        string tipT = $"{capDef.name}{cntTxt} ({e.silkPrice:N0} Silk)";
                        // The type label is picked by slot, and for pets by subType; any slot not
                        // listed falls through to the support label.
                        string tipBase = capDef.slot == "avatar_dress" ? "Áo Thời trang" : capDef.slot == "avatar_hat" ? "Mũ Thời trang" : (capDef.slot == "avatar_attach" ? "Phụ kiện Thời trang" : (capDef.slot == "avatar_spirit" ? "Đá Quỷ (Devil Spirit)" : (capDef.slot == "avatar_flag" ? "Cờ Chiến / Lưng" : (capDef.slot == "pet" ? (capDef.subType == "attack_pet" ? "Thú chiến đấu" : (capDef.subType == "grab_pet" ? "Thú nhặt đồ" : "Thú cưỡi")) : (capDef.slot == "alchemy" ? "Giả Kim Thuật" : (capDef.slot == "booth" ? "Trang trí Gian hàng" : "Vật phẩm Hỗ trợ"))))));
                        // The female label needs reqGender other than 0, no _M_ in the code, and
                        // either reqGender 1 or _W_ in the code. Otherwise reqGender 0 or an _M_
                        // in the code gives the male label, else no label. For example, reqGender
                        // 1 with code A_M_B gives the male label.
                        string genLbl = capDef.reqGender != 0 && (capDef.code == null || !capDef.code.Contains("_M_")) && (capDef.reqGender == 1 || (capDef.code != null && capDef.code.Contains("_W_"))) ? " • Giới tính: Nữ" : ((capDef.reqGender == 0 || (capDef.code != null && capDef.code.Contains("_M_"))) ? " • Giới tính: Nam" : "");
                        string bonSum = GetMallItemBonusSummary(capDef);
                        string tipB = $"<color=#99ccff>Loại: {tipBase}{genLbl}</color>\n<color=#88ff99>{bonSum}</color>";
                        // The description is appended only when it differs from the bonus summary,
                        // so the same text is not shown twice.
                        if (!string.IsNullOrEmpty(capDef.desc) && !string.Equals(capDef.desc, bonSum, System.StringComparison.Ordinal))
                        {
                            tipB += "\n\n" + capDef.desc;
                        }
                        tipB += "\n<color=#ffd87a>Nhấn Thử/Chi tiết để xem mẫu 3D • Nhấn Mua để sở hữu</color>";

                        // The card and its icon slot get identical tooltips, so hovering over
                        // either shows the item details.
                        cardBox.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tipT, () => tipB);
                        iconSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tipT, () => tipB);
                    }
                }
            }

            // The saved position is restored only after forcing a canvas update and an immediate
            // layout rebuild, so the content height is final. Set earlier, the position would
            // apply to content that had not been sized yet. Clamp01 keeps the value within 0 to 1.
            _mallScrollRect = scrollList.GetComponent<ScrollRect>();
            if (_mallScrollRect != null)
            {
                Canvas.ForceUpdateCanvases();
                if (content is RectTransform listRt)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(listRt);
                }
                _mallScrollRect.verticalNormalizedPosition = Mathf.Clamp01(_mallScrollNormPos);
            }


            // Right-hand character frame, 224 by 344, starting at x = 592, just past the list
            // window, which ends at 144 + 444 = 588.
            RectTransform charFrame = _hud.MakeBox(_mallContent, "MallCharFrame", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(592f, -2f), new Vector2(224f, 344f), new Color(0.05f, 0.055f, 0.068f, 0.98f));
            var charFrameSpr = UiSp("interface/mall/mall_charac_frame.png");
            if (charFrameSpr != null)
            {
                charFrame.GetComponent<Image>().sprite = charFrameSpr;
                charFrame.GetComponent<Image>().color = Color.white;
            }
            else
            {
                AddInnerFrame(charFrame, "interface/inventory/int_window_");
            }


            // An id of 0 or below means nothing is being tried; _mallTryOnItemId is also set by
            // the Buy button.
            RensarenGameItemDef tryDressDef = _mallTryOnItemId > 0 ? db.GetItem(_mallTryOnItemId) : null;
            RensarenGameItemDef tryPetDef = _mallTryPetId > 0 ? db.GetItem(_mallTryPetId) : null;

            // The stage gets the pet when one is tried. Otherwise it gets the tried item only when
            // that item is alchemy or consumable; avatar pieces reach the stage through their own
            // slot ids.
            RensarenGameItemDef tryActiveDef = tryPetDef ?? ((tryDressDef != null && (tryDressDef.slot == "alchemy" || tryDressDef.slot == "consumable")) ? tryDressDef : null);

            // The 3D view, including its RawImage and drag rotator, is only built when a preview
            // stage exists. The rest of the frame is drawn either way.
            if (_mallPreviewStage != null)
            {
                _mallPreviewStage.SetVisible(true);
                _mallPreviewStage.SyncItemMallPreview(s, _mallTryDressId, _mallTryHatId, _mallTryAttachId, _mallTrySpiritId, _mallTryFlagId,
                    tryActiveDef, _mallPetAnimMode, false, _mallWingFastFlap);


                GameObject char3DHost = new GameObject("Mall3DChar");
                char3DHost.transform.SetParent(charFrame, false);
                RectTransform char3DRt = char3DHost.AddComponent<RectTransform>();
                char3DRt.anchorMin = Vector2.zero; char3DRt.anchorMax = Vector2.one;
                // Insets of 8 on each side, 98 from the bottom and 24 from the top leave room for
                // the title and animation buttons above, and the rotate row and info strip below.
                char3DRt.offsetMin = new Vector2(8f, 98f); char3DRt.offsetMax = new Vector2(-8f, -24f);
                // The RawImage shows the stage's render texture, and the drag rotator turns the
                // stage as the pointer moves, with a sensitivity of 0.85.
                RawImage char3DRaw = char3DHost.AddComponent<RawImage>();
                char3DRaw.texture = _mallPreviewStage.PreviewTexture;
                char3DRaw.color = Color.white;
                RensarenPreviewDragRotator drag = char3DHost.AddComponent<RensarenPreviewDragRotator>();
                drag.stage = _mallPreviewStage;
                drag.sensitivity = 0.85f;
            }

            // The title defaults to the character name. A tried pet replaces it with a pet or
            // mount heading. Otherwise the first tried piece, checked in the order dress, spirit,
            // hat, attachment, whose gender mark contradicts the character's gender switches the
            // title to the opposite-gender model. For example, a gender 0 character trying a dress
            // coded with _W_ gets the female model heading.
            string tryTitle = $"{s.characterName} • Thử đồ 3D";
            if (tryPetDef != null)
            {
                tryTitle = tryPetDef.subType == "mount_pet" ? "Mẫu 3D • Thú cưỡi" : "Mẫu 3D • Thú nuôi";
            }
            else
            {
                int[] pieces = { _mallTryDressId, _mallTrySpiritId, _mallTryHatId, _mallTryAttachId };
                foreach (var pid in pieces)
                {
                    if (pid <= 0) continue;
                    var pDef = db.GetItem(pid);
                    if (pDef == null) continue;
                    string cNm = (pDef.code ?? "").ToUpperInvariant();
                    bool isFemale = pDef.reqGender == 1 || cNm.Contains("_W_");
                    bool isMale = pDef.reqGender == 0 || cNm.Contains("_M_");
                    if (isFemale && s.gender == 0) { tryTitle = $"{s.characterName} • Mẫu Nữ 3D"; break; }
                    if (isMale && s.gender == 1) { tryTitle = $"{s.characterName} • Mẫu Nam 3D"; break; }
                }
            }
            Text stTitle = _hud.MakeText(charFrame, "StTitle", new Vector2(8f, -5f), new Vector2(208f, 18f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.62f), true);
            stTitle.fontStyle = FontStyle.Bold;
            stTitle.text = tryTitle;


            // Only one group of animation buttons is shown: pet actions first, then spirit wing
            // modes, then wing modes for a dress whose code contains ANGEL_WING or DEVIL_WING.
            if (tryPetDef != null)
            {
                string labAtk = tryPetDef.subType == "attack_pet" ? "Đánh" : (tryPetDef.subType == "grab_pet" ? "Nhặt" : "Phi");
                // The third button's action follows the pet's subType: attack_pet uses attack,
                // grab_pet uses pick, and any other subType uses run. In that last case the Run
                // button and the third button both light up together.
                string actKey = tryPetDef.subType == "attack_pet" ? "attack" : (tryPetDef.subType == "grab_pet" ? "pick" : "run");

                // Each animation button stores the chosen mode, plays it on the stage straight
                // away and redraws. The stored mode is also passed to SyncItemMallPreview on later
                // rebuilds.
                MakePk2Btn(charFrame, "PetAnimStand", new Vector2(12, -26), new Vector2(60, 18), "Đứng", () => {
                    _mallPetAnimMode = "stand";
                    _mallPreviewStage?.PlayPetPreviewAction("stand");
                    RefreshItemMall(false);
                }, _mallPetAnimMode == "stand" ? new Color(0.76f, 1f, 0.84f) : (Color?)null, 8, "interface/mall/mall_button.png");

                MakePk2Btn(charFrame, "PetAnimRun", new Vector2(82, -26), new Vector2(60, 18), "Chạy", () => {
                    _mallPetAnimMode = "run";
                    _mallPreviewStage?.PlayPetPreviewAction("run");
                    RefreshItemMall(false);
                }, _mallPetAnimMode == "run" ? new Color(0.76f, 1f, 0.84f) : (Color?)null, 8, "interface/mall/mall_button.png");

                MakePk2Btn(charFrame, "PetAnimAct", new Vector2(152, -26), new Vector2(60, 18), labAtk, () => {
                    _mallPetAnimMode = actKey;
                    _mallPreviewStage?.PlayPetPreviewAction(actKey);
                    RefreshItemMall(false);
                }, _mallPetAnimMode == actKey ? new Color(1f, 0.90f, 0.62f) : (Color?)null, 8, "interface/mall/mall_button.png");
            }
            else if (_mallTrySpiritId > 0)
            {
                // Spirit of the Devil: Dynamic flap vs glide toggle
                MakePk2Btn(charFrame, "NasStand", new Vector2(36, -26), new Vector2(72, 18), "Lơ lửng", () => {
                    _mallWingFastFlap = false;
                    // For spirits, the second argument to PlayAvatarWingPreviewMode is true; the
                    // wing buttons for a dress below pass false.
                    _mallPreviewStage?.PlayAvatarWingPreviewMode(false, true);
                    RefreshItemMall(false);
                }, !_mallWingFastFlap ? new Color(0.76f, 1f, 0.84f) : (Color?)null, 8, "interface/mall/mall_button.png");
                MakePk2Btn(charFrame, "NasFly", new Vector2(114, -26), new Vector2(74, 18), "Bay lướt", () => {
                    _mallWingFastFlap = true;
                    _mallPreviewStage?.PlayAvatarWingPreviewMode(true, true);
                    RefreshItemMall(false);
                }, _mallWingFastFlap ? new Color(1f, 0.90f, 0.62f) : (Color?)null, 8, "interface/mall/mall_button.png");
            }
            else if (_mallTryDressId > 0 || s.avatarDressId > 0)
            {
                // A tried dress takes priority over the character's equipped dress when deciding
                // whether to offer the wing buttons.
                int wDressId = _mallTryDressId > 0 ? _mallTryDressId : s.avatarDressId;
                var wDef = db.GetItem(wDressId);
                // A missing item definition yields an empty code, so no wing buttons are shown.
                string cNm = (wDef?.code ?? "").ToUpperInvariant();
                if (cNm.Contains("ANGEL_WING") || cNm.Contains("DEVIL_WING"))
                {
                    MakePk2Btn(charFrame, "WingStand", new Vector2(36, -26), new Vector2(70, 18), "Đứng", () => {
                        _mallWingFastFlap = false;
                        _mallPreviewStage?.PlayAvatarWingPreviewMode(false, false);
                        RefreshItemMall(false);
                    }, !_mallWingFastFlap ? new Color(0.76f, 1f, 0.84f) : (Color?)null, 8, "interface/mall/mall_button.png");
                    MakePk2Btn(charFrame, "WingFlap", new Vector2(112, -26), new Vector2(76, 18), "Bay (Chạy)", () => {
                        _mallWingFastFlap = true;
                        _mallPreviewStage?.PlayAvatarWingPreviewMode(true, false);
                        RefreshItemMall(false);
                    }, _mallWingFastFlap ? new Color(1f, 0.90f, 0.62f) : (Color?)null, 8, "interface/mall/mall_button.png");
                }
            }


            // Left turns the stage by +35 degrees per click and right by -35. Each button object
            // is also handed to AttachHoldRotateEvents, with true for left and false for right.
            AttachHoldRotateEvents(MakePk2Btn(charFrame, "RotL", new Vector2(10, -248), new Vector2(64, 22), "◄ Xoay", () => _mallPreviewStage?.NudgeYaw(35f), null, 9, "interface/mall/mall_button.png").gameObject, _mallPreviewStage, true);

            MakePk2Btn(charFrame, "RotRst", new Vector2(78, -248), new Vector2(68, 22), "Mặc định", () => {
                // Default calls ResetMallTryOn and then redraws, keeping the list's scroll
                // position.
                ResetMallTryOn(); RefreshItemMall(false);
            }, null, 9, "interface/mall/mall_button.png");

            AttachHoldRotateEvents(MakePk2Btn(charFrame, "RotR", new Vector2(150, -248), new Vector2(64, 22), "Xoay ►", () => _mallPreviewStage?.NudgeYaw(-35f), null, 9, "interface/mall/mall_button.png").gameObject, _mallPreviewStage, false);


            // The info strip is anchored across the frame's top edge and runs from 274 to 336
            // below the top, so it is 62 high and sits under the rotate row at -248.
            GameObject tryInfoLine = new GameObject("TryInfo"); tryInfoLine.transform.SetParent(charFrame, false);
            RectTransform infoRt = tryInfoLine.AddComponent<RectTransform>();
            infoRt.anchorMin = new Vector2(0f, 1f); infoRt.anchorMax = new Vector2(1f, 1f);
            infoRt.pivot = new Vector2(0.5f, 1f);
            infoRt.offsetMin = new Vector2(8f, -336f);
            infoRt.offsetMax = new Vector2(-8f, -274f);
            Image infoBack = tryInfoLine.AddComponent<Image>();
            infoBack.color = new Color(0.05f, 0.055f, 0.072f, 0.95f);
            _hud.AddGoldBorder(infoRt, new Color(0.65f, 0.54f, 0.26f, 0.86f));

            // A tried pet takes priority over the tried item for the info strip.
            RensarenGameItemDef fullPreviewedItem = tryPetDef ?? tryDressDef;
            if (fullPreviewedItem != null)
            {
                RectTransform tiBox = _hud.MakeBox(infoRt, "TIc", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0), new Vector2(40, 40), Color.white, 0.5f);
                Image tiIco = tiBox.GetComponent<Image>(); tiIco.sprite = UiSp(fullPreviewedItem.icon + ".ddj"); tiIco.preserveAspect = true;

                Text tdLine = _hud.MakeText(infoRt, "TTxt", new Vector2(52, -4), new Vector2(150, 54), 9, TextAnchor.MiddleLeft, Color.white, true);
                tdLine.resizeTextForBestFit = true; tdLine.resizeTextMinSize = 8; tdLine.resizeTextMaxSize = 9;
                string bonLine = GetMallItemBonusSummary(fullPreviewedItem);
                tdLine.text = "<color=#ffd866><b>" + fullPreviewedItem.name + "</b></color>\n<color=#88ff99>" + bonLine + "</color>";


                string fullTipB = "<color=#88ff99>" + bonLine + "</color>";
                // As on the cards, the description is only added when it differs from the bonus
                // summary.
                if (!string.IsNullOrEmpty(fullPreviewedItem.desc) && !string.Equals(fullPreviewedItem.desc, bonLine, System.StringComparison.Ordinal))
                {
                    fullTipB += "\n\n" + fullPreviewedItem.desc;
                }
                tryInfoLine.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => fullPreviewedItem.name, () => fullTipB);
            }
            else
            {
                _hud.MakeText(infoRt, "TTxt", new Vector2(8f, -4f), new Vector2(192, 54), 9, TextAnchor.MiddleCenter, new Color(0.82f, 0.85f, 0.9f), false).text = "Bấm <b>Thử</b> hoặc rê chuột lên vật phẩm để xem chi tiết!\n<color=#99b8cc>Kéo chuột trên mẫu 3D để xoay 360°.</color>";
            }


            // The avatar bag opens the inventory with true and the plain bag button with false;
            // the meaning of the flag lies in OpenInventory.
            MakePk2Btn(_mallContent, "AvBtn1", new Vector2(594, -349), new Vector2(108, 30), "Túi Avatar (I)", () => _owner.OpenInventory(true), null, 9, "interface/mall/mall_avata_button.png");
            MakePk2Btn(_mallContent, "AvBtn2", new Vector2(706, -349), new Vector2(108, 30), "Quản lý Thú", () => SetOpen("pet", true), null, 9, "interface/mall/mall_avata_button.png");


            // The wallet box uses the mall textbox sprite when it loads, otherwise a dark box with
            // a gold border.
            RectTransform walBox = _hud.MakeBox(_mallContent, "WalletBox", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(594f, -383f), new Vector2(220f, 88f), new Color(0.06f, 0.065f, 0.075f, 0.96f));
            var walSpr = UiSp("interface/mall/mall_charac_textbox.png");
            if (walSpr != null)
            {
                walBox.GetComponent<Image>().sprite = walSpr;
                walBox.GetComponent<Image>().color = Color.white;
            }
            else
            {
                _hud.AddGoldBorder(walBox, new Color(0.55f, 0.48f, 0.26f, 0.85f));
            }

            if (capSilkIcon != null)
            {
                RectTransform silkIcoBox = _hud.MakeBox(walBox, "WSilkIc", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -4f), new Vector2(13f, 13f), Color.white);
                Image silkIco = silkIcoBox.GetComponent<Image>();
                silkIco.sprite = capSilkIcon;
                silkIco.raycastTarget = false;
            }

            // The balance line moves left to x = 10 when no silk icon is shown.
            _hud.MakeText(walBox, "WL1", new Vector2(capSilkIcon != null ? 27f : 10f, -2f), new Vector2(185, 19), 9, TextAnchor.MiddleLeft, new Color(0.48f, 0.92f, 1f), true).text = $"<b>Silk hiện có:</b>  {s.silkBalance:N0} Silk";

            _hud.MakeText(walBox, "WL2", new Vector2(10f, -23f), new Vector2(200f, 19f), 9, TextAnchor.MiddleLeft, new Color(0.58f, 1f, 0.68f), true).text = $"<b>Danh Dự:</b>  {s.honorPoints:N0}";
            _hud.MakeText(walBox, "WL3", new Vector2(10f, -44f), new Vector2(200f, 19f), 9, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.56f), true).text = $"<b>Vàng túi:</b>  {s.gold:N0}";

            // A null inventory counts as 0. The colour turns amber from 90 items and red from 96:
            // 92 shows amber, and 96 or more shows red. The count is shown out of 96.
            int invCount = s.inventory?.Count ?? 0;
            Color invClr = invCount >= 96 ? new Color(1f, 0.42f, 0.38f) : (invCount >= 90 ? new Color(1f, 0.82f, 0.42f) : new Color(0.84f, 0.88f, 0.92f));
            _hud.MakeText(walBox, "WL4", new Vector2(10f, -65f), new Vector2(200f, 19f), 9, TextAnchor.MiddleLeft, invClr, true).text = $"<b>Ô Hành trang:</b>  {invCount} / 96";


            MakePk2Btn(_mallContent, "BtnTopUp", new Vector2(594, -478), new Vector2(108, 44), "Nạp Silk\n(VietQR)", () => {
                // The address comes from the online client when one exists, otherwise from
                // OfficialWebsiteUrl. It is opened in the system browser and then shown in an
                // alert.
                string topUrl = RensarenOnlineClient.Instance != null ? RensarenOnlineClient.Instance.GetTopUpPortalUrl() : OfficialWebsiteUrl;
                UnityEngine.Application.OpenURL(topUrl);
                RensarenMessageBox.Instance?.ShowAlert("Cổng Nạp Silk — Rensaren Mobi 3D", "Đã mở cổng nạp Silk tự động (" + topUrl + ") trên trình duyệt.\nQuét mã VietQR xong, Silk sẽ tự động cộng thẳng vào nhân vật sau 5-15 giây!");
            }, Color.white, 9, "interface/mall/mall_big_button.png");

            MakePk2Btn(_mallContent, "BtnMallBag", new Vector2(706, -478), new Vector2(108, 44), "Hành trang\n(Phím I)", () => _owner.OpenInventory(false), Color.white, 9, "interface/mall/mall_big_button.png");


            // The confirmation is drawn last so it sits above every earlier child of the mall
            // content. It only appears while an entry is pending and its item still resolves.
            if (_mallConfirmBuyEntry != null)
            {
                var targetDef = db.GetItem(_mallConfirmBuyEntry.itemId);
                if (targetDef != null)
                {
                    // Anchors from (0,0) to (1,1) with zero offsets stretch the dim layer over the
                    // whole mall content.
                    RectTransform confDim = _hud.MakeBox(_mallContent, "MallConfirmDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.62f), 1f);
                    confDim.offsetMin = Vector2.zero; confDim.offsetMax = Vector2.zero;

                    RectTransform confBox = _hud.MakeBox(confDim, "MallConfirmBox", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(360f, 232f), new Color(0.075f, 0.08f, 0.095f, 0.99f), 0.5f);
                    AddInnerFrame(confBox, "interface/inventory/int_window_");
                    _hud.AddGoldBorder(confBox, new Color(0.86f, 0.74f, 0.34f, 0.95f));


                    Text confHdr = _hud.MakeText(confBox, "MHdr", new Vector2(12f, -10f), new Vector2(336f, 20f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.54f), true);
                    confHdr.fontStyle = FontStyle.Bold;
                    confHdr.text = "Xác nhận mua vật phẩm (Item Mall)";


                    RectTransform iconSlot = _hud.MakeBox(confBox, "MIc", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -38f), new Vector2(46f, 46f), Color.white);
                    _hud.AddGoldBorder(iconSlot, new Color(0.68f, 0.58f, 0.28f, 0.92f));
                    Image iconImg = iconSlot.GetComponent<Image>();
                    iconImg.sprite = UiSp(targetDef.icon + ".ddj");
                    iconImg.preserveAspect = true;

                    // The quantity suffix follows the same rule as on the cards, appearing only
                    // for counts above 1.
                    string cnt = _mallConfirmBuyEntry.count > 1 ? $" x{_mallConfirmBuyEntry.count}" : "";
                    string estCalc = GetMallItemBonusSummary(targetDef);
                    Text confNm = _hud.MakeText(confBox, "MNm", new Vector2(72f, -36f), new Vector2(272f, 52f), 10, TextAnchor.UpperLeft, Color.white, true);
                    confNm.resizeTextForBestFit = true; confNm.resizeTextMinSize = 8; confNm.resizeTextMaxSize = 10;
                    confNm.text = "<color=#ffd866><b>" + targetDef.name + cnt + "</b></color>\n<color=#99e8a8>" + estCalc + "</color>";

                    // The description is shown when present; otherwise the bonus summary fills
                    // this space.
                    string displaySum = !string.IsNullOrEmpty(targetDef.desc) ? targetDef.desc : estCalc;
                    Text confDesc = _hud.MakeText(confBox, "MDesc", new Vector2(16f, -90f), new Vector2(328f, 38f), 9, TextAnchor.UpperLeft, new Color(0.86f, 0.9f, 0.94f), false);
                    confDesc.resizeTextForBestFit = true; confDesc.resizeTextMinSize = 8; confDesc.resizeTextMaxSize = 9;
                    confDesc.text = displaySum;


                    // Affordability compares the balance with the entry price, and diff is the
                    // balance left after buying. With a balance of 1,000 and a price of 250, the
                    // box shows 750. A negative diff is never shown, because the unaffordable text
                    // is used instead.
                    bool canAfford = s.silkBalance >= _mallConfirmBuyEntry.silkPrice;
                    long diff = s.silkBalance - _mallConfirmBuyEntry.silkPrice;
                    RectTransform calcBox = _hud.MakeBox(confBox, "MCalc", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -132f), new Vector2(328f, 48f), new Color(0.05f, 0.055f, 0.068f, 0.96f));
                    _hud.AddGoldBorder(calcBox, new Color(0.45f, 0.4f, 0.24f, 0.78f));

                    _hud.MakeText(calcBox, "CT", new Vector2(10f, -4f), new Vector2(308f, 40f), 10, TextAnchor.MiddleLeft, Color.white, true).text = canAfford ?
                        $"Giá mua: <color=#66e6ff><b>{_mallConfirmBuyEntry.silkPrice:N0} Silk</b></color>\nSố dư sau mua: <color=#88ff99><b>{diff:N0} Silk</b></color>  (Hiện có: {s.silkBalance:N0})" :
                        $"Giá mua: <color=#ff6666><b>{_mallConfirmBuyEntry.silkPrice:N0} Silk</b></color>\n<color=#ff7777>Không đủ Silk! (Hiện có: {s.silkBalance:N0} Silk)</color>";


                    // The pending entry is captured in a local, so the confirm closure buys the
                    // entry shown in this dialog.
                    var targetBuyEntry = _mallConfirmBuyEntry;
                    Button confirmOkBtn = MakePk2Btn(confBox, "BtnConfirmOk", new Vector2(54, -190), new Vector2(120, 26), "Xác nhận mua", () => {
                        // When TryBuyItemMall succeeds, the pending entry is cleared, all open
                        // windows are refreshed and the mall is redrawn. When it fails, nothing
                        // changes and the dialog stays open.
                        if (_hud.World.TryBuyItemMall(targetBuyEntry))
                        {
                            _mallConfirmBuyEntry = null;
                            _owner.RefreshOpenWindows();
                            RefreshItemMall(false);
                        }
                    }, canAfford ? new Color(1f, 0.94f, 0.62f) : new Color(0.55f, 0.55f, 0.55f, 0.85f), 10, "interface/mall/mall_button.png");
                    // The confirm button is disabled and greyed out when the balance is too low,
                    // so its closure cannot run in that case.
                    confirmOkBtn.interactable = canAfford;

                    MakePk2Btn(confBox, "BtnConfirmCancel", new Vector2(186, -190), new Vector2(120, 26), "Hủy bỏ", () => {
                        // Cancel only clears the pending entry; the try-on item chosen by Buy
                        // stays in the preview.
                        _mallConfirmBuyEntry = null; RefreshItemMall(false);
                    }, null, 10, "interface/mall/mall_button.png");
                }
            }
        }

    }
}
