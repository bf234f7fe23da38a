/*
 * Builds the stall-network market window: a filter bar, a search row, a sortable 15-row table of
 * offers, a pager, and a bottom bar with gold, refresh, whisper and buy controls.
 * RefreshStallNetwork turns the player's open stall listings into offers and merges them with the
 * unsold market offers. It then filters them by class, type, degree and search text, sorts and
 * pages them, and draws the current page. All view state lives in the _stallNet fields. Every
 * header, page number, dropdown option and button only changes those fields and calls
 * RefreshStallNetwork again, which rebuilds the window from nothing. Buying moves gold and
 * inventory entries on the character data and marks the offer sold, so the next rebuild leaves it
 * out.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Call this again after any change to a _stallNet field, the listings, the offers or the
        /// character's gold and inventory. No widget keeps state between rebuilds; each one is made
        /// again from the fields.
        /// </summary>
        private void RefreshStallNetwork()
        {
            // The null-conditional chain gives null if the world, the stats or the character data
            // is missing. The database instance is not checked here and is used freely below.
            var ch = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            // This return comes before Clear, so a missing character or content root leaves
            // whatever was drawn last in place.
            if (ch == null || _stallNetContent == null) return;

            // Seeding only happens on an empty list. Sold offers stay in _marketOffers with their
            // flag set, so selling everything does not trigger a reseed.
            if (_marketOffers.Count == 0) SeedMarketOffers();
            Clear(_stallNetContent);

            // 1. พื้นหลังขอบสีทอง สีเทาฉลุ (Stall N5 Main Box)
            var mainPanel = _hud.MakeBox(_stallNetContent, "SNInnerPanel", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f);
            // Zero offsets with stretch anchors make the panel fill its parent exactly.
            mainPanel.offsetMin = Vector2.zero;
            mainPanel.offsetMax = Vector2.zero;
            var mainImg = mainPanel.GetComponent<Image>();
            // Tile b is tried first, then tile a. If neither loads, the panel falls back to a flat
            // dark colour below.
            var frameLike = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png") ?? UiSp("interface/ifcommon/bg_tile/com_bg_tile_a.png");
            if (frameLike != null)
            {
                mainImg.sprite = frameLike;
                mainImg.type = Image.Type.Tiled;
                mainImg.color = Color.white;
            }
            else
            {
                mainImg.color = new Color(0.08f, 0.085f, 0.095f, 0.98f);
            }
            AddInnerFrame(mainPanel, "interface/inventory/int_window_");

            // Anchored to the top-left corner, 8 units in from the left and top, and 626 by 40
            // units in size. The three dropdowns sit on this strip.
            var filterBox = _hud.MakeBox(mainPanel, "SNFilterBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8f, -8f), new Vector2(626f, 40f), Color.white, 1f);
            var filterImg = filterBox.GetComponent<Image>();
            if (frameLike != null)
            {
                filterImg.sprite = frameLike;
                filterImg.type = Image.Type.Tiled;
                filterImg.color = new Color(0.90f, 0.92f, 0.94f, 1f);
            }
            else
            {
                filterImg.color = new Color(0.11f, 0.115f, 0.125f, 0.96f);
            }
            AddInnerFrame(filterBox, "interface/frame/frameg_wnd_");

            Sprite downArrowSp = UiSp("interface/ifcommon/com_qst_downarrow_button.png");

            // A degree of 0 or less means no degree filter, so the label reads as the "all"
            // choice. Otherwise it shows the chosen tier, e.g. degree 4 gives "Bậc 4".
            string degLabel = _stallNetDegree <= 0 ? "Tất cả" : $"Bậc {_stallNetDegree}";

            // --- 2. แถบตัวกรอง 3 คอลัมน์ (Class, Type, Degree) ---
            CreateStallStyledDropdown("Class", 8f, 52f, "Loại lớn", 64f, 154f,
                GetStallNetClassLabel(_stallNetClass), 1);
            // The last arguments 1, 2 and 3 are the same numbers that section 7 checks in
            // _stallNetOpenDropdown to decide which option list to draw.
            CreateStallStyledDropdown("Type", 224f, 52f, "Loại nhỏ", 280f, 146f,
                GetStallNetTypeLabel(_stallNetClass, _stallNetType), 2);
            CreateStallStyledDropdown("Degree", 432f, 52f, "Cấp bậc", 488f, 126f,
                degLabel, 3);

            // --- 3. แถบรายการสิ่งของ และ แถบค้นหาชื่อไอเทม ---
            var filteredOffers = new List<MarketOffer>();

            // Rebuilt on every refresh from the current listings and offers, so it never holds
            // stale own-stall entries.
            var allAvailable = new List<MarketOffer>();
            if (_stallOpen && _stallListings.Count > 0)
            {
                // Own-stall offer ids count up from 900000 in listing order, skipping listings
                // whose item is unknown. The ids are recreated each refresh, so a listing keeps
                // its id only while the listings before it stay the same. That id is what
                // _stallNetSelectedOfferId is matched against.
                int sellerOfferId = 900000;
                foreach (var listing in _stallListings)
                {
                    var def = wdb.GetItem(listing.itemId);
                    if (def != null)
                    {
                        // The class and type keys computed here are what the Class and Type
                        // filters compare against below.
                        ClassifyItemForStallNetwork(def, out var cKey, out var tKey);
                        // Own-stall offers always show a count of 1, whatever the listing holds.
                        // Degree and required level are raised to at least 1, so an item with
                        // degree 0 appears under the degree-1 filter.
                        allAvailable.Add(new MarketOffer
                        {
                            offerId = sellerOfferId++,
                            seller = ch.characterName,
                            city = _hud.World?.CurrentCity?.name ?? "Trường An",
                            classKey = cKey,
                            typeKey = tKey,
                            itemId = listing.itemId,
                            degree = Mathf.Max(1, def.degree),
                            reqLevel = Mathf.Max(1, def.reqLevel),
                            count = 1,
                            goldPrice = listing.price,
                            optLevel = 0,
                            isPlayerStall = true,
                            sold = false
                        });
                    }
                }
            }

            for (int i = 0; i < _marketOffers.Count; i++)
            {
                // An offer marked sold by a purchase is dropped here, which is how a bought market
                // offer leaves the table.
                if (_marketOffers[i].sold) continue;
                allAvailable.Add(_marketOffers[i]);
            }

            for (int i = 0; i < allAvailable.Count; i++)
            {
                var offer = allAvailable[i];
                // The string "all" disables the class or type filter; any other key must match
                // exactly. The degree filter applies only when it is above 0.
                if (_stallNetClass != "all" && offer.classKey != _stallNetClass) continue;
                if (_stallNetType != "all" && offer.typeKey != _stallNetType) continue;
                if (_stallNetDegree > 0 && offer.degree != _stallNetDegree) continue;

                var def = wdb.GetItem(offer.itemId);
                // Offers whose item cannot be found are dropped. Every entry in filteredOffers
                // therefore has a definition, which the sort and the row drawing depend on.
                if (def == null) continue;

                if (!string.IsNullOrEmpty(_stallNetSearch))
                {
                    // This is a case-insensitive substring match on item name, seller name or
                    // city. For example, the search "an" matches any offer whose city contains
                    // "An".
                    bool match =
                        (def.name != null && def.name.IndexOf(_stallNetSearch, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (offer.seller != null && offer.seller.IndexOf(_stallNetSearch, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (offer.city != null && offer.city.IndexOf(_stallNetSearch, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!match) continue;
                }

                filteredOffers.Add(offer);
            }

            // Sort results
            filteredOffers.Sort((a1, b1) =>
            {
                // Column numbers match the header table: 0 is required level, 1 is item id, 2 is
                // name, 3 is count and 4 is price. Any other value sorts by name. A missing
                // definition compares as equal.
                var d1 = wdb.GetItem(a1.itemId);
                var d2 = wdb.GetItem(b1.itemId);
                if (d1 == null || d2 == null) return 0;
                int res = 0;
                switch (_stallNetSortCol)
                {
                    case 0: res = d1.reqLevel.CompareTo(d2.reqLevel); break;
                    case 1: res = a1.itemId.CompareTo(b1.itemId); break;
                    case 2: res = string.Compare(d1.name, d2.name, StringComparison.OrdinalIgnoreCase); break;
                    case 3: res = a1.count.CompareTo(b1.count); break;
                    case 4: res = a1.goldPrice.CompareTo(b1.goldPrice); break;
                    default: res = string.Compare(d1.name, d2.name, StringComparison.OrdinalIgnoreCase); break;
                }
                // The comparison is negated for descending order. List.Sort is not stable, so
                // offers that compare equal may change places between refreshes.
                return _stallNetSortAsc ? res : -res;
            });

            // Pagination logic
            int itemsPerPage = 15;
            int totalFilteredCount = filteredOffers.Count;
            // This is a ceiling division with a minimum of one page. For example, 31 offers give
            // (31 + 14) / 15 = 3 pages, and 0 offers still give 1 page.
            int totalPages = Mathf.Max(1, (totalFilteredCount + itemsPerPage - 1) / itemsPerPage);
            // Clamping keeps a page index from an earlier, larger result set inside the new range.
            // For example, page 5 with 3 pages becomes page 2, so startIdx becomes 30.
            _stallNetPage = Mathf.Clamp(_stallNetPage, 0, totalPages - 1);

            int startIdx = _stallNetPage * itemsPerPage;

            // If _stallNetSelectedOfferId is not found in filtered list, auto select the first item on the current page
            MarketOffer selectedOffer = filteredOffers.Find(o => o.offerId == _stallNetSelectedOfferId);
            if (selectedOffer == null && filteredOffers.Count > 0)
            {
                // This is reached only when the list is non-empty. The clamp above keeps startIdx
                // below Count, so indexing is in range. The chosen id is written back so the row
                // highlight and the buy button agree.
                selectedOffer = filteredOffers[startIdx];
                _stallNetSelectedOfferId = selectedOffer.offerId;
            }

            _hud.MakeText(mainPanel, "LblSeller", new Vector2(14f, -54f), new Vector2(62f, 24f), 10, TextAnchor.MiddleLeft, new Color(0.94f, 0.86f, 0.64f, 1f), true).text = "Người bán:";
            var valSeller = _hud.MakeText(mainPanel, "ValSeller", new Vector2(78f, -54f), new Vector2(168f, 24f), 10, TextAnchor.MiddleLeft, Color.white, true);
            valSeller.fontStyle = FontStyle.Bold;
            // Shows "seller (city)" of the selected offer, or a dash when nothing is selected
            // because the filtered list is empty.
            valSeller.text = selectedOffer != null ? (selectedOffer.seller + " (" + selectedOffer.city + ")") : "—";

            // The input is recreated with the stored search text, so the typed query survives each
            // rebuild.
            _stallNetSearchInput = MakeInput(mainPanel, "SNSearchInp", new Vector2(252f, -54f), new Vector2(262f, 24f), "Nhập tên vật phẩm / người bán...", _stallNetSearch);
            var searchInpImg = _stallNetSearchInput.GetComponent<Image>();
            searchInpImg.color = new Color(0.02f, 0.025f, 0.035f, 0.98f);
            _stallNetSearchInput.onEndEdit.AddListener(val =>
            {
                // A null value is stored as an empty string, which disables the search filter. The
                // page resets to 0 so the new results start from the top.
                _stallNetSearch = val ?? "";
                _stallNetPage = 0;
                RefreshStallNetwork();
            });

            var btnScan = MakePk2Btn(mainPanel, "BtnScan", new Vector2(522f, -54f), new Vector2(112f, 24f), "Tìm kiếm", () =>
            {
                // Reads the text straight from the input field, so the search applies even if the
                // field never raised onEndEdit.
                _stallNetSearch = _stallNetSearchInput != null ? (_stallNetSearchInput.text ?? "") : "";
                _stallNetPage = 0;
                RefreshStallNetwork();
            }, null, 10, "interface/ifcommon/com_mid_button02.png");
            RensarenUiFactory.ApplyButtonSpriteState(btnScan, "interface/ifcommon/com_mid_button02.ddj");

            // --- 4. ตารางตาราง 15 ช่อง ---
            var tableBox = _hud.MakeBox(mainPanel, "SNTableBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8f, -84f), new Vector2(626f, 372f), Color.white, 1f);
            AddBlackSquarePanel(tableBox, true);

            // Column Headers
            var capsHtml = new[]
            {
                ("STT", 2f, 44f, 0, "interface/stall/stl_barwindow_button.png"),
                ("Cấp độ", 46f, 68f, 1, "interface/stall/stl_barwindow_button.png"),
                ("Vật phẩm", 114f, 64f, -1, "interface/ifcommon/com_bar02_mid.png"),
                ("Tên vật phẩm", 178f, 232f, 2, "interface/stall/stl_barwindow_button.png"),
                ("Số lượng", 410f, 74f, 3, "interface/stall/stl_barwindow_button.png"),
                ("Giá", 484f, 140f, 4, "interface/stall/stl_barwindow_button.png")
            };

            // Each tuple is label, x, width, sort column and sprite path. A sort column of -1
            // marks the icon column, which gets no sort button.
            for (int h = 0; h < capsHtml.Length; h++)
            {
                var cap = capsHtml[h];
                var headerCell = _hud.MakeBox(tableBox, $"ColH_{h}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(cap.Item2, -2f), new Vector2(cap.Item3, 24f), Color.white, 1f);
                var cImg = headerCell.GetComponent<Image>();
                var hSp = UiSp(cap.Item5);
                if (hSp != null)
                {
                    cImg.sprite = hSp;
                }
                else
                {
                    cImg.color = new Color(0.18f, 0.22f, 0.3f, 1f);
                    _hud.AddGoldBorder(headerCell, new Color(0.42f, 0.44f, 0.5f, 0.8f));
                }

                // Only the header whose sort column equals _stallNetSortCol shows an arrow: ▲ for
                // ascending, ▼ for descending.
                string sortMark = cap.Item4 >= 0 && _stallNetSortCol == cap.Item4 ? (_stallNetSortAsc ? " ▲" : " ▼") : "";
                var t = _hud.MakeText(headerCell, "T", Vector2.zero, new Vector2(cap.Item3, 24f), 10, TextAnchor.MiddleCenter, new Color(0.95f, 0.96f, 0.98f, 1f), true);
                t.text = cap.Item1 + sortMark;

                if (cap.Item4 >= 0)
                {
                    // Copied into a local so each header's click handler keeps its own column
                    // number.
                    int capSort = cap.Item4;
                    var b = headerCell.gameObject.AddComponent<Button>();
                    b.targetGraphic = cImg;
                    RensarenUiFactory.ApplyButtonSpriteState(b, "interface/stall/stl_barwindow_button.ddj");
                    b.onClick.AddListener(() =>
                    {
                        // Clicking the current sort column flips the direction. Clicking a
                        // different column switches to it in ascending order.
                        if (_stallNetSortCol == capSort) _stallNetSortAsc = !_stallNetSortAsc;
                        else { _stallNetSortCol = capSort; _stallNetSortAsc = true; }
                        RefreshStallNetwork();
                    });
                }
            }

            Sprite stallBarSp = UiSp("interface/ifcommon/com_bar01_mid.png");

            // The empty message replaces all rows. The pager below still draws a single page 1.
            if (filteredOffers.Count == 0)
            {
                var emptyMsg = _hud.MakeText(tableBox, "EmptyMsg", new Vector2(20f, -165f), new Vector2(586f, 44f), 11, TextAnchor.MiddleCenter, new Color(0.92f, 0.84f, 0.56f, 1f), true);
                emptyMsg.text = "Không tìm thấy vật phẩm nào phù hợp với điều kiện lọc hiện tại.\nHãy thay đổi Loại lớn / Loại nhỏ / Cấp bậc hoặc bấm [Làm mới].";
            }
            else
            {
                for (int row = 0; row < itemsPerPage; row++)
                {
                    int idx = startIdx + row;
                    // On the last page this stops early. For example, 31 offers on page 2 draw
                    // only row 0, which is offer 31.
                    if (idx >= filteredOffers.Count) break;

                    var offer = filteredOffers[idx];
                    var def = wdb.GetItem(offer.itemId);
                    if (def == null) continue;

                    bool isSelected = offer.offerId == _stallNetSelectedOfferId;
                    // Rows stack 23 units apart, starting 27 units down below the header. Row 3
                    // sits at -27 - 69 = -96.
                    var cell = _hud.MakeBox(tableBox, $"SNSlot_{row}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(2f, -27f - row * 23f), new Vector2(622f, 22.5f), Color.white, 1f);
                    var cImg = cell.GetComponent<Image>();

                    // A selected row drops the bar sprite for a solid blue fill with a gold
                    // border. Other rows alternate between two tints of the bar sprite, or between
                    // two dark colours when the sprite is missing.
                    if (isSelected)
                    {
                        cImg.sprite = null;
                        cImg.color = new Color(0.14f, 0.28f, 0.44f, 0.96f);
                        _hud.AddGoldBorder(cell, new Color(0.95f, 0.84f, 0.4f, 0.94f));
                    }
                    else
                    {
                        cImg.sprite = stallBarSp;
                        cImg.color = stallBarSp != null ? (row % 2 == 0 ? new Color(0.96f, 0.96f, 0.96f, 0.94f) : new Color(0.84f, 0.86f, 0.9f, 0.94f)) : (row % 2 == 0 ? new Color(0.05f, 0.058f, 0.068f, 0.94f) : new Color(0.038f, 0.044f, 0.052f, 0.94f));
                    }

                    // 1. No
                    var tNum = _hud.MakeText(cell, "Num", new Vector2(0f, 0f), new Vector2(44f, 22f), 10, TextAnchor.MiddleCenter, isSelected ? new Color(1f, 0.95f, 0.68f, 1f) : new Color(0.84f, 0.86f, 0.9f, 1f));
                    // Numbering follows the position in the whole filtered list, not on the page,
                    // so page 2 starts at 16.
                    tNum.text = (idx + 1).ToString();

                    // 2. Lv
                    string lvStr = def.reqLevel > 1 ? def.reqLevel.ToString() : (offer.degree > 1 ? "Bậc " + offer.degree : "1");
                    // Shows the required level when it is above 1, otherwise "Bậc n" when the
                    // degree is above 1, otherwise "1". For example, reqLevel 1 with degree 3
                    // shows "Bậc 3".
                    var tLv = _hud.MakeText(cell, "Lv", new Vector2(44f, 0f), new Vector2(68f, 22f), 10, TextAnchor.MiddleCenter, new Color(0.9f, 0.92f, 0.95f, 1f));
                    tLv.text = lvStr;

                    // 3. Icon & Seal Border
                    var iconBox = _hud.MakeBox(cell, "Ic", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(134f, 0f), new Vector2(20f, 20f), Color.white, 0.5f);
                    var iImg = iconBox.GetComponent<Image>();
                    // The icon path from the item definition gets ".ddj" appended. A missing
                    // sprite leaves a grey square.
                    var sp = UiSp(def.icon + ".ddj");
                    if (sp != null) iImg.sprite = sp;
                    else iImg.color = new Color(0.18f, 0.2f, 0.24f, 1f);
                    // The icon is excluded from raycasts, so pointer hits over it fall through to
                    // the row graphic behind it.
                    iImg.raycastTarget = false;

                    if (def.sealTier > 0) _owner.AttachSealSlotEffect(iconBox, def);

                    // 4. Text Name & Suffix (+X)
                    Color txtColor = def.sealTier >= 3 ? new Color(1f, 0.86f, 0.34f, 1f)
                        : def.sealTier == 2 ? new Color(0.92f, 0.62f, 1f, 1f)
                        : def.sealTier == 1 ? new Color(0.54f, 0.92f, 1f, 1f)
                        : offer.optLevel >= 3 ? new Color(0.62f, 0.88f, 1f, 1f)
                        : new Color(0.95f, 0.95f, 0.95f, 1f);

                    // Seal tier 3 and above is gold, 2 is violet and 1 is cyan. Without a seal, a
                    // +3 or higher option level is light blue. The suffix reads " (+5)" for option
                    // level 5, and nothing at level 0.
                    string optStr = offer.optLevel > 0 ? " (+" + offer.optLevel + ")" : "";
                    string sealStr = def.sealTier == 3 ? " [Nhật Ấn]" : def.sealTier == 2 ? " [Nguyệt Ấn]" : def.sealTier == 1 ? " [Khuê Ấn]" : "";
                    string playerStr = offer.isPlayerStall ? " [Của bạn]" : "";
                    var tName = _hud.MakeText(cell, "Name", new Vector2(180f, 0f), new Vector2(226f, 22f), 10, TextAnchor.MiddleLeft, txtColor, isSelected || def.sealTier > 0);
                    // Long names wrap onto a second line, and any text beyond the row height is
                    // cut off.
                    tName.horizontalOverflow = HorizontalWrapMode.Wrap;
                    tName.verticalOverflow = VerticalWrapMode.Truncate;
                    tName.text = def.name + optStr + sealStr + playerStr;

                    // 5. Qty
                    var tQty = _hud.MakeText(cell, "Qty", new Vector2(408f, 0f), new Vector2(74f, 22f), 10, TextAnchor.MiddleCenter, new Color(0.92f, 0.94f, 0.96f, 1f));
                    tQty.text = offer.count.ToString();

                    // 6. Price
                    Color silkroadPriceColor = GetSilkroadPriceColor(offer.goldPrice);
                    var tPrice = _hud.MakeText(cell, "Price", new Vector2(484f, 0f), new Vector2(132f, 22f), 10, TextAnchor.MiddleRight, silkroadPriceColor, true);
                    // N0 formats with thousands separators and no decimals, using the current
                    // culture. For example, 1234567 becomes "1,234,567" under an English culture.
                    tPrice.text = offer.goldPrice.ToString("N0");

                    // Interaction Click
                    var cOff = offer;
                    var cDef = def;
                    var btn2 = cell.gameObject.AddComponent<Button>();
                    btn2.targetGraphic = cImg;
                    // Clicking a row only stores its offer id. The rebuild then moves the
                    // highlight and the seller line to that offer.
                    btn2.onClick.AddListener(() =>
                    {
                        _stallNetSelectedOfferId = cOff.offerId;
                        RefreshStallNetwork();
                    });

                    // RENSAREN Detailed Item Tooltip Overlay
                    string ttTitleVal = cDef.name + optStr + sealStr + (cOff.count > 1 ? $" x{cOff.count}" : "");
                    // The title is fixed when the row is built. It adds " xN" only for a count
                    // above 1, so own-stall offers never show it.
                    var tipSlot = cell.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    tipSlot.Configure(_hud, () => ttTitleVal, () => HandleInfo(cDef));
                }
            }

            // --- 5. แถบเรท Pagination และ ยอดรวม ---
            string pageResText = $"Kết quả: {filteredOffers.Count} vật phẩm";
            // Counts the whole filtered list, not just the rows on the current page.
            var tRes = _hud.MakeText(mainPanel, "TotalRes", new Vector2(14f, -459f), new Vector2(180f, 20f), 10, TextAnchor.MiddleLeft, new Color(0.78f, 0.84f, 0.9f, 1f));
            tRes.text = pageResText;

            Sprite arrowL = UiSp("interface/ifcommon/com_qst_lefttarrow_button.png");
            Sprite arrowR = UiSp("interface/ifcommon/com_qst_rightarrow_button.png");

            // Shows a window of up to 7 page numbers around the current page. With 20 pages on
            // page 10, the window runs from 7 to 13. On page 18 the end caps at 19 and the start
            // is pulled back to 13, so 7 numbers stay visible.
            int pageWindowStart = Mathf.Max(0, _stallNetPage - 3);
            int pageWindowEnd = Mathf.Min(totalPages - 1, pageWindowStart + 6);
            pageWindowStart = Mathf.Max(0, pageWindowEnd - 6);
            int visibleCount = pageWindowEnd - pageWindowStart + 1;
            float totalPgWidth = 24f + (visibleCount * 24f) + 24f;
            // The pager is centred in a 642-unit-wide area. For example, 3 visible pages give 24 +
            // 72 + 24 = 120 units, so the pager starts at x = 261.
            float pgStartX = (642f - totalPgWidth) * 0.5f;

            var prevBtnBox = _hud.MakeBox(mainPanel, "PgPrev", new Vector2(0, 1), new Vector2(0, 1), new Vector2(pgStartX, -460f), new Vector2(18f, 18f), Color.white, 1f);
            var prevImg = prevBtnBox.GetComponent<Image>();
            if (arrowL != null)
            {
                prevImg.sprite = arrowL;
                prevImg.preserveAspect = true;
            }
            else
            {
                prevImg.color = new Color(0.14f, 0.14f, 0.16f, 0.95f);
                _hud.MakeText(prevBtnBox, "L", Vector2.zero, new Vector2(18f, 18f), 9, TextAnchor.MiddleCenter, Color.white).text = "◄";
            }

            var btnPrev = prevBtnBox.gameObject.AddComponent<Button>();
            btnPrev.targetGraphic = prevImg;
            RensarenUiFactory.ApplyButtonSpriteState(btnPrev, "interface/ifcommon/com_qst_lefttarrow_button.ddj");
            // Does nothing on the first page, so the index never goes below 0.
            btnPrev.onClick.AddListener(() => { if (_stallNetPage > 0) { _stallNetPage--; RefreshStallNetwork(); } });

            for (int p = pageWindowStart; p <= pageWindowEnd; p++)
            {
                // This copy is needed because a for-loop variable is shared across iterations.
                // Capturing p directly would make every button jump to the page after the window.
                int cap = p;
                bool isCurPg = (p == _stallNetPage);
                // Numbers sit 22 units after the left arrow and 24 units apart. Only the current
                // page gets a visible fill and a gold border.
                var pgBox = _hud.MakeBox(mainPanel, $"Pg_{p}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(pgStartX + 22f + ((p - pageWindowStart) * 24f), -460f), new Vector2(22f, 18f),
                    isCurPg ? new Color(0.28f, 0.24f, 0.12f, 0.95f) : new Color(0, 0, 0, 0f), 1f);
                if (isCurPg) _hud.AddGoldBorder(pgBox, new Color(0.88f, 0.76f, 0.36f, 0.9f));
                var t = _hud.MakeText(pgBox, "T", Vector2.zero, new Vector2(22f, 18f), 10, TextAnchor.MiddleCenter,
                    isCurPg ? new Color(1f, 0.92f, 0.45f, 1f) : new Color(0.82f, 0.85f, 0.9f, 1f), isCurPg);
                t.fontStyle = isCurPg ? FontStyle.Bold : FontStyle.Normal;
                t.text = (p + 1).ToString();

                var b = pgBox.gameObject.AddComponent<Button>();
                b.onClick.AddListener(() => { _stallNetPage = cap; RefreshStallNetwork(); });
            }

            // Placed just after the last visible number, matching the width used for centring.
            var nextBtnBox = _hud.MakeBox(mainPanel, "PgNext", new Vector2(0, 1), new Vector2(0, 1), new Vector2(pgStartX + 24f + (visibleCount * 24f), -460f), new Vector2(18f, 18f), Color.white, 1f);
            var nextImg = nextBtnBox.GetComponent<Image>();
            if (arrowR != null)
            {
                nextImg.sprite = arrowR;
                nextImg.preserveAspect = true;
            }
            else
            {
                nextImg.color = new Color(0.14f, 0.14f, 0.16f, 0.95f);
                _hud.MakeText(nextBtnBox, "R", Vector2.zero, new Vector2(18f, 18f), 9, TextAnchor.MiddleCenter, Color.white).text = "►";
            }

            var btnNext = nextBtnBox.gameObject.AddComponent<Button>();
            btnNext.targetGraphic = nextImg;
            RensarenUiFactory.ApplyButtonSpriteState(btnNext, "interface/ifcommon/com_qst_rightarrow_button.ddj");
            // Compares with totalPages from this build, so it never moves past the last page.
            btnNext.onClick.AddListener(() => { if (_stallNetPage + 1 < totalPages) { _stallNetPage++; RefreshStallNetwork(); } });

            // --- 6. แผงควบคุมล่างสุด (Gold, Refresh, Whisper, Buy) ---
            _hud.MakeText(mainPanel, "LblGold", new Vector2(14f, -485f), new Vector2(44f, 24f), 10, TextAnchor.MiddleRight, new Color(0.94f, 0.86f, 0.64f, 1f), true).text = "Vàng";

            var goldBox = _hud.MakeBox(mainPanel, "SNGoldBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(64f, -485f), new Vector2(148f, 24f), Color.white, 1f);
            AddBlackSquarePanel(goldBox, true);

            var tGold = _hud.MakeText(goldBox, "Val", new Vector2(6f, 0f), new Vector2(136f, 24f), 11, TextAnchor.MiddleRight, GetSilkroadPriceColor(ch.gold), true);
            tGold.fontStyle = FontStyle.Bold;
            // Shows the character's gold as it is at build time. Buy and sell change ch.gold and
            // then rebuild, which updates this value.
            tGold.text = ch.gold.ToString("N0");

            // Only resets the page and rebuilds. The offers are reloaded from the same lists, with
            // a seed only when the offer list is empty.
            var btnRefresh = MakePk2Btn(mainPanel, "BtnRenew", new Vector2(298f, -485f), new Vector2(102f, 24f), "Làm mới", () => 
            {
                _stallNetPage = 0;
                RefreshStallNetwork();
            }, null, 10, "interface/ifcommon/com_mid_button02.png");
            RensarenUiFactory.ApplyButtonSpriteState(btnRefresh, "interface/ifcommon/com_mid_button02.ddj");

            var btnWhisper = MakePk2Btn(mainPanel, "BtnWhisper", new Vector2(408f, -485f), new Vector2(108f, 24f), "Nhắn riêng", () =>
            {
                // Uses the selectedOffer captured in this build. The action needs a selected offer
                // that comes from the player's own stall.
                if (_stallNetSelectedOfferId == -1 || selectedOffer == null || !selectedOffer.isPlayerStall)
                {
                    _hud.ShowPopup("Please select one of your own stall listings to send whispers to customers.");
                    return;
                }
                _hud.ShowPopup($"Whisper sent to {ch.characterName} user!");
            }, null, 10, "interface/ifcommon/com_mid_button02.png");
            RensarenUiFactory.ApplyButtonSpriteState(btnWhisper, "interface/ifcommon/com_mid_button02.ddj");

            var btnBuy = MakePk2Btn(mainPanel, "BtnBuy", new Vector2(524f, -485f), new Vector2(110f, 24f), "Mua", () =>
            {
                // A value of -1 means nothing is selected; the purchase branch sets it after a
                // buy.
                if (_stallNetSelectedOfferId == -1 || selectedOffer == null)
                {
                    _hud.ShowPopup("Please select an item from the list to purchase.");
                    return;
                }

                // Selecting an own-stall offer and pressing Buy sells it. The character receives
                // the gold instead of paying it.
                if (selectedOffer.isPlayerStall)
                {
                    // Buying from your own stall removes the first listing with the same item and
                    // price whose bag entry still holds that item, because own-stall offers carry no
                    // link to a specific listing. Two identical listings cannot be told apart.
                    int stallAssetIdx = _stallListings.FindIndex(l => l.itemId == selectedOffer.itemId && l.price == selectedOffer.goldPrice && l.invIdx >= 0 && l.invIdx < ch.inventory.Count && ch.inventory[l.invIdx].itemId == l.itemId);
                    if (stallAssetIdx >= 0)
                    {
                        // A 2% fee is taken with the result truncated, but never below 1. For
                        // example, a price of 1000 gives 980, and a price of 1 gives 0.98, which
                        // is raised to 1.
                        int earnedGold = Mathf.Max(1, (int)(selectedOffer.goldPrice * 0.98f));
                        ch.gold += earnedGold;
                        // The listed count leaves the bag. An emptied entry is removed, and the
                        // listings behind it move down with the bag so they still point at their items.
                        var soldListing = _stallListings[stallAssetIdx];
                        ch.inventory[soldListing.invIdx].count -= soldListing.count;
                        if (ch.inventory[soldListing.invIdx].count <= 0)
                        {
                            ch.inventory.RemoveAt(soldListing.invIdx);
                            foreach (var l in _stallListings) if (l.invIdx > soldListing.invIdx) l.invIdx--;
                        }
                        _stallListings.RemoveAt(stallAssetIdx);
                        _hud.ShowPopup($"Sold {_stallNetSelectedOfferId} at stall for {earnedGold} Gold after fee!");
                        _owner.RefreshWindowGroup("Trade");
                        RefreshStallNetwork();
                    }
                    // If no matching listing with a valid bag entry is found, the handler returns
                    // without a popup or a rebuild.
                    return;
                }

                // Gold is checked before bag space, so a poor player sees the gold message even
                // when the bag is also full.
                if (ch.gold < selectedOffer.goldPrice)
                {
                    _hud.ShowPopup("You have insufficient Gold.");
                    return;
                }

                var lockedDef = wdb.GetItem(selectedOffer.itemId);
                if (lockedDef == null) { _hud.ShowPopup("Item data not found."); return; }

                // เช็คพื้นที่ช่องว่างในกระเป๋าก่อนหักเงิน (ฉลาดขึ้น: เช็ค item สเต็กลูกผสม)
                bool hasSlot = false;
                // The one-slot-per-unit path applies to non-expendable items. It also applies to
                // every item when params[5] of item 504 parses to 1. Otherwise the stacking path
                // is used.
                var invItemDef = wdb.GetItem(504); // REAL_ITEMS
                if (!lockedDef.expendable || (invItemDef != null && invItemDef.@params.Length > 5 && int.Parse(invItemDef.@params[5]) == 1))
                {
                    // Only slots 13 to 44 count as bag space. Lower indexes are not searched.
                    // Bag slot 13 + k is the saved inventory's entry k, so slots from 13 + Count on are free.
                    // Each unit of the offer's count takes a free slot of its own.
                    int free = 0;
                    // For example, with 20 inventory entries, slots 33 to 44 count as free, which
                    // gives 12. An offer needs one free slot per unit.
                    for (int i = 13; i < 45; i++) if (i - 13 >= ch.inventory.Count) free++;
                    hasSlot = free >= selectedOffer.count;
                }
                else
                {
                    // A stackable item fits if the empty slots (99 each) and the stacks of the same
                    // item below 99 together have room for the whole count, as the insert fills them.
                    int room = 0;
                    for (int i = 13; i < 45; i++)
                    {
                        // Each empty slot can take a full stack of 99. For example, a count of 150
                        // with two empty slots gives 198 room and fits.
                        if (i - 13 >= ch.inventory.Count) { room += 99; continue; }
                        var e = ch.inventory[i - 13];
                        var ed = wdb.GetItem(e.itemId);
                        if (ed != null && ed.id == lockedDef.id && e.count < 99) room += 99 - e.count;
                    }
                    hasSlot = room >= selectedOffer.count;
                }

                if (!hasSlot) { _hud.ShowPopup("Your inventory is full!"); return; }

                // Gold is taken before the items go in. The else after the added check gives it
                // back if nothing was inserted.
                ch.gold -= selectedOffer.goldPrice;

                // ใส่เข้ากระเป๋าผู้เล่นจริง (ฉลาดขึ้น: แตกกระเป๋า)
                bool added = false;
                var itemDef = wdb.GetItem(504);
                // This condition must stay the same as the space check above. Otherwise the room
                // that was checked and the path that inserts would disagree.
                if (!lockedDef.expendable || (itemDef != null && itemDef.@params.Length > 5 && int.Parse(itemDef.@params[5]) == 1))
                {
                    // Non-stacking items get one slot with quantity 1 for each unit of the offer
                    // count. The offer's +level is kept only on this path.
                    int units = selectedOffer.count;
                    for (int i = 13; i < 45 && units > 0; i++)
                    {
                        // Each Add grows Count, so the next index also counts as free. For
                        // example, with 20 entries, slots 33 and 34 take two units one after the
                        // other.
                        if (i - 13 >= ch.inventory.Count)
                        {
                            ch.inventory.Add(new RensarenInvItemEntry
                            {
                                itemId = lockedDef.id,
                                optLevel = (byte)selectedOffer.optLevel,
                                count = 1
                            });
                            added = true; units--;
                        }
                    }
                }
                else
                {
                    int remaining = selectedOffer.count;
                    for (int i = 13; i < 45 && remaining > 0; i++)
                    {
                        if (i - 13 >= ch.inventory.Count)
                        {
                            // New stacks hold at most 99. For example, 150 units into empty slots
                            // become stacks of 99 and 51.
                            int add = Mathf.Min(99, remaining);
                            ch.inventory.Add(new RensarenInvItemEntry
                            {
                                itemId = lockedDef.id,
                                count = add
                            });
                            remaining -= add;
                        }
                        else
                        {
                            var existing = ch.inventory[i - 13];
                            var ed = wdb.GetItem(existing.itemId);
                            // Existing stacks of the same item under 99 are topped up in bag order
                            // before later empty slots are used.
                            if (ed != null && ed.id == lockedDef.id && existing.count < 99)
                            {
                                int space = 99 - existing.count;
                                int add = Mathf.Min(space, remaining);
                                // Writes back through the entry taken from the inventory list.
                                existing.count = (byte)(existing.count + add);
                                remaining -= add;
                            }
                        }
                    }
                    // The room check above made sure the whole count fits, so nothing is left over.
                    added = remaining < selectedOffer.count;
                }

                // A true value means at least one unit went in. Otherwise the else refunds the
                // price that was taken.
                if (added)
                {
                    // An offer that names a buffed quest unlocks it through the stats object when
                    // it is bought.
                    if (!string.IsNullOrWhiteSpace(selectedOffer.buffedQuestName))
                    {
                        _hud.World?.Stats?.UnlockBuffedFilteringQuest(selectedOffer.buffedQuestName);
                    }

                    selectedOffer.sold = true;

                    // Only an own-stall offer stands for a stall listing; a market offer is removed
                    // by being marked sold above, so the player's own listing of the same item and
                    // price is left alone.
                    int idx = _stallListings.FindIndex(l => selectedOffer.isPlayerStall && l.itemId == selectedOffer.itemId && l.price == selectedOffer.goldPrice);
                    if (idx >= 0) _stallListings.RemoveAt(idx);

                    _hud.ShowPopup($"Successfully purchased {lockedDef.name}.");
                    // Clearing the selection lets the next rebuild pick the first offer on the
                    // current page.
                    _stallNetSelectedOfferId = -1;
                    // The Trade window group is refreshed too, since gold and inventory both
                    // changed.
                    _owner.RefreshWindowGroup("Trade");
                    RefreshStallNetwork();
                }
                else ch.gold += selectedOffer.goldPrice;
            }, null, 10, "interface/ifcommon/com_mid_button02.png");
            RensarenUiFactory.ApplyButtonSpriteState(btnBuy, "interface/ifcommon/com_mid_button02.ddj");

            // --- 7. Modal Overlay Popup Dropdowns ---
            if (_stallNetOpenDropdown != 0)
            {
                // Added after everything else, so it lies above the table and buttons. Any click
                // outside the popup lands on it and closes the dropdown.
                var backdrop = _hud.MakeBox(mainPanel, "DDBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.01f), 1f);
                backdrop.offsetMin = Vector2.zero;
                backdrop.offsetMax = Vector2.zero;
                var btnBackdrop = backdrop.gameObject.AddComponent<Button>();
                btnBackdrop.onClick.AddListener(() => { _stallNetOpenDropdown = 0; RefreshStallNetwork(); });

                // Each option is a key and a label. The key is stored in the filter field, and the
                // label is shown.
                var optsList = new List<(string, string)>();
                float px = 72f, pw = 154f;
                string selKey = "";

                // Type options depend on the current class, which is why choosing a class resets
                // the type.
                if (_stallNetOpenDropdown == 1) { px = 72f; pw = 154f; selKey = _stallNetClass; foreach (var t in StallNetClasses) optsList.Add(t); }
                else if (_stallNetOpenDropdown == 2) { px = 288f; pw = 146f; selKey = _stallNetType; foreach (var t in GetStallNetTypesForClass(_stallNetClass)) optsList.Add(t); }
                else if (_stallNetOpenDropdown == 3)
                {
                    // Degree keys are the strings "0" to "11". selKey is the stored degree as
                    // text, so "0" highlights "Tất cả".
                    px = 496f; pw = 126f; selKey = _stallNetDegree.ToString();
                    optsList.Add(("0", "Tất cả"));
                    for (int d = 1; d <= 11; d++) optsList.Add((d.ToString(), "Bậc " + d));
                }

                float itemH = 21f;
                // Each option is 21 units tall plus 6 units of padding, capped at 260. For
                // example, the degree list has 12 options and needs 258 units.
                float pHeight = Mathf.Min(optsList.Count * itemH + 6f, 260f);

                // Popups open at y -39, just under the filter dropdowns. Each x offset lines up
                // with its own dropdown.
                var popupBg = _hud.MakeBox(mainPanel, "DDPopup", new Vector2(0, 1), new Vector2(0, 1), new Vector2(px, -39f), new Vector2(pw, pHeight), new Color(0.045f, 0.052f, 0.068f, 0.99f), 1f);
                _hud.AddGoldBorder(popupBg, new Color(0.76f, 0.66f, 0.36f, 0.96f));

                for (int i = 0; i < optsList.Count; i++)
                {
                    var item = optsList[i];
                    // Highlights the option whose key matches the current filter value.
                    bool isCur = item.Item1 == selKey;
                    var optBox = _hud.MakeBox(popupBg, $"Opt_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(3f, -3f - i * itemH), new Vector2(pw - 6f, itemH - 1f), isCur ? new Color(0.22f, 0.36f, 0.52f, 0.96f) : new Color(0.06f, 0.07f, 0.09f, 0.88f), 1f);
                    var t = _hud.MakeText(optBox, "T", new Vector2(6, 0), new Vector2(pw - 14f, itemH - 1f), 10, TextAnchor.MiddleLeft, isCur ? new Color(1f, 0.94f, 0.58f, 1f) : new Color(0.92f, 0.94f, 0.96f, 1f), isCur);
                    t.text = item.Item2;

                    // Records which list this option belongs to, for the handler to branch on.
                    int capList = _stallNetOpenDropdown;
                    string capKey = item.Item1;
                    var b = optBox.gameObject.AddComponent<Button>();
                    b.onClick.AddListener(() =>
                    {
                        // A new class invalidates the current type key, so the type filter goes
                        // back to "all".
                        if (capList == 1) { _stallNetClass = capKey; _stallNetType = "all"; }
                        else if (capList == 2) _stallNetType = capKey;
                        else if (capList == 3) _stallNetDegree = int.Parse(capKey);
                        _stallNetOpenDropdown = 0;
                        _stallNetPage = 0;
                        // Every choice resets the page and the selection. The rebuild then starts
                        // at the top of the new results and selects the first offer there.
                        _stallNetSelectedOfferId = -1;
                        RefreshStallNetwork();
                    });
                }
            }
        }
    }
}
