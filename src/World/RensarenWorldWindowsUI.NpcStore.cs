/*
 * Builds the NPC window body for the current mode, redrawing it in full on each call. Teleport and
 * ferry boards are handed to their own renderers. Storage mode draws five pages of thirty lattice
 * slots with withdraw clicks, gold transfer buttons and a page spinner. Any other mode draws the
 * shop: a group title, tabs, a paged goods grid, and a footer that shows either a specialty cargo
 * summary or the buyback strip with talk and repair buttons. After that come overlays for the buy
 * dialog (trade goods or ordinary items) and the repair picker. State lives in partial-class
 * fields; most handlers change a field and call BuildUi to redraw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>Client NPC / storage / shop windows (msgbox_item, com_button colored, lattice slots).</summary>
    public partial class RensarenWorldWindowsUI
    {
        /// <summary>
        /// Takes no parameters and reads everything from partial-class fields. Callers therefore
        /// set _npcWinMode, _activeNpc, _activeShop and the page and tab indexes before a rebuild.
        /// It returns without drawing when _npcBody is missing. Outside the teleport and ferry
        /// modes it also returns when no NPC is active.
        /// </summary>
        private void RenderNpcContent()
        {
            // Converts a Y value from the native layout into this panel's space. It shifts by 34,
            // scales by 1.35 and flips the sign, because children are placed downward from a
            // top-left anchor. Example: Ny(60) = -(60 - 34) × 1.35 = -35.1, and Ny(332) = -402.3.
            float Ny(float nativeY) => -(nativeY - 34f) * 1.35f;

            if (_npcBody == null) return;

            // Teleport and ferry are handled before ClearChildren and before the _activeNpc check,
            // so these two modes draw even when no NPC is selected.
            if (_npcWinMode == NpcWinMode.Teleport)
            {
                RenderTeleportBoardContent(_hud.World?.CurrentCity);
                return;
            }
            if (_npcWinMode == NpcWinMode.Ferry)
            {
                RenderFerryBoardContent(_activeFerryDock);
                return;
            }
            // Every remaining mode, storage and shop alike, needs an NPC for its title and talk
            // button.
            if (_activeNpc == null) return;

            // ch can be null when there is no world or no stats. Storage mode is then skipped and
            // control falls through to the shop path, which treats a null character as able to use
            // every item.
            var ch = _hud.World?.Stats?.CharData;
            var db = RensarenWorldDatabase.Instance;
            // Because the body is cleared here, each call starts from empty. Handlers below
            // therefore change fields and rebuild instead of editing existing objects.
            ClearChildren(_npcBody);

            // 1. Background Tile (bg_tile_b)
            var bgTileB = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (bgTileB != null)
            {
                // The tile is stretched over the whole body with zero offsets and tiled so the
                // texture repeats instead of scaling. Raycasts are off so it does not take clicks
                // from the controls laid on top.
                var bgTileBox = _hud.MakeBox(_npcBody, "StoreBgTile", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f);
                var bgTileRnd = bgTileBox.GetComponent<Image>();
                bgTileRnd.sprite = bgTileB;
                bgTileRnd.type = Image.Type.Tiled;
                bgTileRnd.raycastTarget = false;
            }

            // 2. Storage Mode
            if (_npcWinMode == NpcWinMode.Storage && ch != null)
            {
                if (_npcStoreTitleText != null)
                {
                    // The cap of 150 equals the five pages of thirty slots drawn below. The count
                    // is for the whole storage list, not only the current page.
                    _npcStoreTitleText.text = $"{_activeNpc.name} — Kho Chứa ({ch.storageItems.Count}/150)";
                }

                // 5-Page com_short_tab tabs (Warehouse 1 to 5)
                for (int p = 0; p < 5; p++)
                {
                    // The page number is copied into a loop-local so each tab's click closure
                    // keeps its own number. Otherwise every closure would see the shared loop
                    // variable's final value of 5.
                    int pageIdx = p;
                    bool isSel = _storagePage == pageIdx;

                    // X steps 45 native units per tab and is then scaled by 1.35. Example: tab 2
                    // sits at (14 + 90) × 1.35 = 140.4.
                    var tab = _hud.MakeBox(_npcBody, $"WhPgTab_{p}", new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2((14f + p * 45f) * 1.35f, Ny(37f)), new Vector2(58.05f, 32.40f), Color.white);
                    var img = tab.GetComponent<Image>();
                    // Falls back to the regular tab pair when the short-tab sprites are missing.
                    // If neither pair loads, the tab stays a plain white box with default color.
                    var tabSp = UiSp(isSel ? "interface/ifcommon/com_short_tab_on.png" : "interface/ifcommon/com_short_tab_off.png") ?? UiSp(isSel ? "interface/ifcommon/com_tab_on.png" : "interface/ifcommon/com_tab_off.png");
                    if (tabSp != null)
                    {
                        img.sprite = MakeSlicedSprite(tabSp, 5);
                        img.type = Image.Type.Sliced;
                        // Unselected tabs are tinted grey and slightly transparent. The label
                        // color below repeats the same on/off split.
                        img.color = isSel ? Color.white : new Color(0.84f, 0.84f, 0.84f, 0.96f);
                    }
                    // Only the page field changes here. The rebuild then shows the thirty items
                    // that start at the new page's offset.
                    tab.gameObject.AddComponent<Button>().onClick.AddListener(() => { _storagePage = pageIdx; BuildUi(); });

                    var lbl = _hud.MakeText(tab, "T", Vector2.zero, Vector2.zero, 10, TextAnchor.MiddleCenter,
                        isSel ? new Color(1f, 0.95f, 0.68f, 1f) : new Color(0.84f, 0.84f, 0.84f, 1f), bold: true);
                    lbl.rectTransform.anchorMin = Vector2.zero;
                    lbl.rectTransform.anchorMax = Vector2.one;
                    lbl.fontStyle = isSel ? FontStyle.Bold : FontStyle.Normal;
                    lbl.text = $"Kho {p + 1}";
                }

                // Recessed warehouse frame with 6x5 slots
                var whFrame = _hud.MakeBox(_npcBody, "WhFrame", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(12.15f, Ny(60f)), new Vector2(318.60f, 295.65f), new Color(0.05f, 0.055f, 0.065f, 0.98f));
                // Corner shadows (int_window_TL etc.)
                AddEdgeFrame(whFrame, "interface/inventory/int_window_", 12f);

                // Nested lattice outline frame
                var whStretch = _hud.MakeBox(_npcBody, "WhOutline", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(24.3f, Ny(68f)), new Vector2(294.30f, 245.70f), Color.clear);
                // The outline box is Color.clear, so only the edge pieces added here are visible.
                AddEdgeFrame(whStretch, "interface/ifcommon/lattice_window/com_lattice_outline_", 4f);

                // This is the absolute index of the first item on the page. Example: page 2 starts
                // at 60 and shows items 60 through 89.
                int start = _storagePage * 30;
                for (int i = 0; i < 30; i++)
                {
                    // The grid is filled row by row, six columns by five rows. Example: i = 13
                    // gives column 1, row 2, placed at x = (21 + 36) × 1.35 = 76.95 and y =
                    // Ny(143) = -147.15.
                    int col = i % 6;
                    int row = i / 6;
                    var slot = _hud.MakeBox(_npcBody, $"WhSlot_{i}", new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2((21.00f + col * 36f) * 1.35f, Ny(71f + row * 36f)), new Vector2(48.60f, 48.60f), Color.white);
                    // The cell sprite is chosen by the cell's position in the 6×5 lattice, so edge
                    // and corner cells can differ from inner ones.
                    slot.GetComponent<Image>().sprite = GetLatticeCellSprite(col, row, 6, 5);

                    int realIdx = start + i;
                    // Slots past the end of the list stay as empty lattice cells. An item whose
                    // definition is not found also leaves its cell empty, with no tooltip or click
                    // handler.
                    if (realIdx < ch.storageItems.Count)
                    {
                        var st = ch.storageItems[realIdx];
                        var def = db.GetItem(st.itemId);
                        if (def != null)
                        {
                            var ic = _hud.MakeBox(slot, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(43.2f, 43.2f), Color.white, 0.5f);
                            var r = ic.GetComponent<Image>();
                            r.sprite = UiSp($"{def.icon}.ddj");
                            r.preserveAspect = true;
                            r.raycastTarget = false;
                            AttachSealSlotEffect(ic, def);

                            // A count of one is not printed. Only stacks show a number, in the
                            // lower-right corner with small insets.
                            if (st.count > 1)
                            {
                                var qq = _hud.MakeText(slot, "Q", Vector2.zero, Vector2.zero, 9, TextAnchor.LowerRight, new Color(1f, 0.96f, 0.72f, 1f), bold: true);
                                qq.rectTransform.anchorMin = Vector2.zero;
                                qq.rectTransform.anchorMax = Vector2.one;
                                qq.rectTransform.offsetMin = new Vector2(2f, 2f);
                                qq.rectTransform.offsetMax = new Vector2(-3f, -2f);
                                qq.fontStyle = FontStyle.Bold;
                                qq.text = st.count.ToString();
                            }

                            // Captures the absolute storage index rather than the cell number,
                            // because the withdraw call addresses the whole storage list.
                            int capIdx = realIdx;
                            bool hasMagOpt = st.magicOpts != null && st.magicOpts.Count > 0;
                            // Both tooltip strings are built once at render time. The lambdas
                            // passed to the tooltip just return these fixed strings.
                            string tTitle = BuildItemTooltipTitle(def, st.optLevel, st.count, hasMagOpt);
                            string tBody = BuildItemTooltipBody(ch, def, false, st.optLevel, st.whitePct, st.whiteStats, st.magicOpts) + "\n\n<color=#88ff99>Nhấp trái hoặc chuột phải: Lấy ra Hành trang</color>";

                            slot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tTitle, () => tBody);

                            // One action serves both left click and right click, so both withdraw
                            // the same index and then rebuild.
                            Action wdrAct = () => { _hud.World?.WithdrawItemFromWarehouse(capIdx); BuildUi(); };
                            slot.gameObject.AddComponent<Button>().onClick.AddListener(() => wdrAct());
                            slot.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = wdrAct;
                        }
                    }
                }

                // Page Spinner (1/5 in recessed box)
                BuildPk2SpinControl(_npcBody, new Vector2(137.7f, Ny(254f)), 1.35f, $"{_storagePage + 1}/5",
                    _storagePage > 0, _storagePage < 4, () => { _storagePage--; BuildUi(); }, () => { _storagePage++; BuildUi(); });

                // 3. Storage Gold Deposit / Withdrawal Bar
                var goldBar = _hud.MakeBox(_npcBody, "WhGoldBar", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(13.5f, Ny(284f)), new Vector2(315.9f, 54f), new Color(0.05f, 0.055f, 0.068f, 0.96f));
                _hud.AddGoldBorder(goldBar, new Color(0.56f, 0.48f, 0.25f, 0.85f));

                // The storage gold total uses N0 grouping. The line also tells the player that
                // items are stored by dragging them from the bag.
                _hud.MakeText(goldBar, "GT", new Vector2(8, -4), new Vector2(300f, 18f), 10, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.5f, 1f), bold: true).text = $"Vàng trong kho: <b>{ch.storageGold:N0} Vàng</b>  •  <color=#88d8ff>Kéo đồ từ Túi sang để cất</color>";

                // Each transfer moves the smaller of the button amount and the source balance.
                // When both balances start at zero or above, neither goes below zero. Example:
                // with 6,500 gold on hand, the 10K deposit moves 6,500. With an empty source it
                // moves 0. The change is written straight to the character data and then redrawn.
                MakePk2ComButton(goldBar, "D10k", new Vector2(6, -24), new Vector2(73, 24), "Gửi 10K", () => { long g = Math.Min(10000, ch.gold); ch.gold -= g; ch.storageGold += g; BuildUi(); }, 9);
                MakePk2ComButton(goldBar, "D100k", new Vector2(83, -24), new Vector2(75, 24), "Gửi 100K", () => { long g = Math.Min(100000, ch.gold); ch.gold -= g; ch.storageGold += g; BuildUi(); }, 9);
                // Withdrawals mirror the deposits with the roles swapped, capped by storageGold
                // instead of gold.
                MakePk2ComButton(goldBar, "W10k", new Vector2(162, -24), new Vector2(73, 24), "Rút 10K", () => { long g = Math.Min(10000, ch.storageGold); ch.gold += g; ch.storageGold -= g; BuildUi(); }, 9);
                MakePk2ComButton(goldBar, "W100k", new Vector2(239, -24), new Vector2(73, 24), "Rút 100K", () => { long g = Math.Min(100000, ch.storageGold); ch.gold += g; ch.storageGold -= g; BuildUi(); }, 9);

                // 4. Bottom row buttons
                MakePk2ComButton(_npcBody, "BtnWhTalk", new Vector2(13.5f, Ny(332f)), new Vector2(121.50f, 32.40f), "Đối thoại", () => OpenNpcDialogue(_activeNpc), 10);
                // The honor-store button appears only when the NPC also has a shop with tabs. Its
                // click sets the window mode and does not call BuildUi itself.
                if (_activeShop != null && _activeShop.tabs != null && _activeShop.tabs.Length > 0)
                {
                    MakePk2ComButton(_npcBody, "BtnWhHonor", new Vector2(143.10f, Ny(332f)), new Vector2(186.30f, 32.40f), "Cửa hàng Danh dự", () => _npcWinMode = NpcWinMode.Store, 10);
                }
                // Storage mode ends here, so none of the shop grid, buy dialog or repair picker
                // below is drawn over the warehouse.
                return;
            }

            // 3. Shop Store Tabs
            if (_activeShop == null || _activeShop.tabs == null || _activeShop.tabs.Length == 0)
            {
                // An NPC with no shop tabs opens its dialogue instead of showing an empty store.
                OpenNpcDialogue(_activeNpc);
                return;
            }

            // Shop group labels
            var groups = CollectShopGroups(_activeShop);
            // Keeps the remembered group index inside the list. With no groups it becomes 0, and
            // the title falls back to the default shop name.
            _activeShopGroupIdx = Mathf.Clamp(_activeShopGroupIdx, 0, Mathf.Max(0, groups.Count - 1));
            string curStyleName = groups.Count > 0 ? groups[_activeShopGroupIdx].Item1 : "Cửa hàng";

            if (_npcStoreTitleText != null)
            {
                _npcStoreTitleText.text = $"{_activeNpc.name} — {curStyleName}";
            }

            var activeTabList = new List<RensarenShopTabDef>();
            for (int j = 0; j < _activeShop.tabs.Length; j++)
            {
                // Tabs with an empty group name count as the default group. They match whenever
                // curStyleName also fell back to that name.
                string sn = string.IsNullOrEmpty(_activeShop.tabs[j].groupName) ? "Cửa hàng" : _activeShop.tabs[j].groupName;
                if (sn == curStyleName) activeTabList.Add(_activeShop.tabs[j]);
            }
            // Keeps the selected tab inside the filtered list. Switching to a group with fewer
            // tabs lands on its last tab instead of indexing past the end.
            _activeShopTab = Mathf.Clamp(_activeShopTab, 0, Mathf.Max(0, activeTabList.Count - 1));

            // Recessed slot frame
            var frame = _hud.MakeBox(_npcBody, "GDR_STORE_FRAME", new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(12.15f, Ny(60f)), new Vector2(318.60f, 295.65f), new Color(0.05f, 0.055f, 0.068f, 0.98f));
            var bgTileD = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            // When tile d loads, it replaces the frame's dark fill color with a tiled texture at
            // full white.
            if (bgTileD != null)
            {
                var frameImg = frame.GetComponent<Image>();
                frameImg.sprite = bgTileD;
                frameImg.type = Image.Type.Tiled;
                frameImg.color = Color.white;
            }
            AddEdgeFrame(frame, "interface/inventory/int_window_", 12f);

            float sidePad = 16.2f;
            float gap = 2.7f;
            float totalW = 310.5f;
            // Each tab gets an equal share of the row width minus the gaps, capped at 102.6.
            // Example: four tabs get (310.5 - 3 × 2.7) / 4 = 75.6 each. Two tabs would get 153.9
            // and are capped to 102.6. The Max(1, …) guard keeps an empty list from dividing by
            // zero.
            float btnW = Mathf.Min(102.60f, (totalW - gap * Mathf.Max(0, activeTabList.Count - 1)) / Mathf.Max(1, activeTabList.Count));

            // Tab capsules
            for (int k = 0; k < activeTabList.Count; k++)
            {
                int tabIdx = k;
                bool isSel = (tabIdx == _activeShopTab);
                string tname = activeTabList[k].tabName;
                int gCount = activeTabList[k].goods?.Length ?? 0;

                var tab = _hud.MakeBox(_npcBody, $"StoreTab_{k}", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(sidePad + k * (btnW + gap), Ny(38f)), new Vector2(btnW, 32.40f), Color.white);
                var img = tab.GetComponent<Image>();
                var tabSp = UiSp(isSel ? "interface/ifcommon/com_tab_on.png" : "interface/ifcommon/com_tab_off.png");
                if (tabSp != null)
                {
                    img.sprite = MakeSlicedSprite(tabSp, 6f);
                    img.type = Image.Type.Sliced;
                    img.color = isSel ? Color.white : new Color(0.86f, 0.86f, 0.86f, 0.96f);
                }
                // Changing tab resets the page to the first and closes any open buy dialog, since
                // both belong to the previous tab's goods.
                tab.gameObject.AddComponent<Button>().onClick.AddListener(() => { _activeShopTab = tabIdx; _activeShopPage = 0; _shopBuyModalOpen = false; BuildUi(); });

                string tTitle = tname;
                int tCnt = gCount;
                // The tooltip shows the tab name and the number of goods entries, which is 0 when
                // the tab has no goods array.
                tab.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tTitle, () => $"Mặt hàng: {tCnt}");

                // Four or more tabs use a smaller font, because each tab is then narrower.
                var txt = _hud.MakeText(tab, "T", Vector2.zero, Vector2.zero, activeTabList.Count >= 4 ? 9 : 10, TextAnchor.MiddleCenter,
                    isSel ? new Color(1f, 0.95f, 0.68f, 1f) : new Color(0.86f, 0.86f, 0.85f, 1f), bold: true);
                txt.rectTransform.anchorMin = Vector2.zero;
                txt.rectTransform.anchorMax = Vector2.one;
                txt.rectTransform.offsetMin = new Vector2(3, 1);
                txt.rectTransform.offsetMax = new Vector2(-3, 0);
                txt.fontStyle = isSel ? FontStyle.Bold : FontStyle.Normal;
                txt.text = tname;
            }

            // Nested lattice outline frame
            var latticeContourTile = _hud.MakeBox(_npcBody, "GDR_STORE_STRETCH", new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(24.3f, Ny(68f)), new Vector2(294.30f, 245.70f), Color.clear);
            AddEdgeFrame(latticeContourTile, "interface/ifcommon/lattice_window/com_lattice_outline_", 4f);

            // A missing goods array is treated as empty, which gives a single empty page.
            var curGoods = activeTabList[_activeShopTab].goods ?? System.Array.Empty<RensarenShopGoodsEntry>();
            int maxSlot = 0;
            for (int si = 0; si < curGoods.Length; si++)
            {
                // An entry with a negative slotIndex is placed at its position in the array
                // instead.
                int pSlot = curGoods[si].slotIndex >= 0 ? curGoods[si].slotIndex : si;
                if (pSlot > maxSlot) maxSlot = pSlot;
            }
            // Each page holds 30 slots, and the page count follows from the highest slot used.
            // Example: a highest slot of 45 gives 45 / 30 + 1 = 2 pages. With no goods maxSlot
            // stays 0, giving 1 page.
            int totalPages = Mathf.Max(1, (maxSlot / 30) + 1);
            // The page kept from an earlier render may lie past the end of this tab, so it is
            // clamped to the pages that exist.
            _activeShopPage = Mathf.Clamp(_activeShopPage, 0, totalPages - 1);

            // Maps the current page's goods onto its 30 cells. Example: slot 37 on page 1 lands in
            // cell 7. When two entries claim the same slot, the earlier one in the array is kept.
            var gridArr = new RensarenShopGoodsEntry[30];
            for (int i = 0; i < curGoods.Length; i++)
            {
                int pSlot = curGoods[i].slotIndex >= 0 ? curGoods[i].slotIndex : i;
                if (pSlot / 30 == _activeShopPage)
                {
                    int cSl = pSlot % 30;
                    if (cSl >= 0 && cSl < 30 && gridArr[cSl] == null) gridArr[cSl] = curGoods[i];
                }
            }

            // Shop 30 Item Grid Cells
            for (int i = 0; i < 30; i++)
            {
                int c = i % 6;
                int r = i / 6;
                var s = _hud.MakeBox(_npcBody, $"GDR_STORE_SLOT_{i + 100}", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2((21.00f + c * 36f) * 1.35f, Ny(71f + r * 36f)), new Vector2(48.60f, 48.60f), Color.white);
                s.GetComponent<Image>().sprite = GetLatticeCellSprite(c, r, 6, 5);
                // Cells with no entry, or whose item id has no definition, stay as bare lattice
                // cells.
                var e = gridArr[i];
                if (e != null)
                {
                    var d = db.GetItem(e.itemId);
                    if (d != null)
                    {
                        // A price of zero or less falls back to the item's own price. A payment
                        // device of zero or less falls back to device 1.
                        int pr = e.price > 0 ? e.price : d.price;
                        int dev = e.paymentDevice > 0 ? e.paymentDevice : 1;
                        string cur = RensarenWorldManager.GetCurrencyNameVi(dev);

                        // A null character can use everything. Otherwise the level must reach
                        // reqLevel, and codes containing _CH_ require race 0 while codes
                        // containing _EU_ require race 1. A negative reqGender accepts any gender.
                        // Items that fail are still drawn with their tooltip and click handlers,
                        // only tinted red.
                        bool canUse = (ch == null) || ((ch.level >= d.reqLevel) &&
                                      (!d.code.Contains("_CH_") || ch.race == 0) &&
                                      (!d.code.Contains("_EU_") || ch.race == 1) &&
                                      ((d.reqGender < 0) || (d.reqGender == ch.gender)));

                        var ic = _hud.MakeBox(s, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(43.2f, 43.2f), Color.white, 0.5f);
                        var icImg = ic.GetComponent<Image>();
                        icImg.sprite = UiSp($"{d.icon}.ddj");
                        icImg.preserveAspect = true;
                        icImg.color = canUse ? Color.white : new Color(1f, 0.52f, 0.52f, 0.92f);
                        icImg.raycastTarget = false;

                        // Capture for tooltip and actions
                        var capIt = d;
                        var capPr = pr;
                        var capDev = dev;
                        var capCur = cur;

                        // Trade goods are recognized by the ITEM_ETC_TRADE_ code prefix, ignoring
                        // case. The buy dialog below uses the same test to choose the specialty
                        // deal layout.
                        bool isTradeGood = capIt.code != null && capIt.code.StartsWith("ITEM_ETC_TRADE_", StringComparison.OrdinalIgnoreCase);
                        // Trade goods get the caravan line and other goods paid with device 1 get
                        // the 5% city tax line. Anything else gets no extra line.
                        string taxLine = (isTradeGood)
                            ? "\n<color=#88ff99>Hàng Đặc Sản Thương Đoàn (Chất lên Khoang Thú Thồ)</color>"
                            : (capDev == 1 ? "\n<color=#88d8ff>Thuế Thành thị: 5%</color>" : "");

                        // The hint has three cases: trade goods, stackable items with maxStack
                        // above 1, and single items.
                        string buyHint = isTradeGood ? "<color=#ffe46b>Nhấp trái: Mở bảng Mua Đặc Sản (ifspecialtydeal) • Chuột phải: Mua nhanh +40</color>"
                            : (capIt.maxStack > 1 ? "<color=#88ff99>Nhấp trái: Chọn số lượng mua • Chuột phải: Mua nhanh</color>"
                                : "<color=#88ff99>Nhấp trái hoặc chuột phải: Mua ngay</color>");
                        s.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                            _hud, () => $"{capIt.name}\nGiá: {capPr:N0} {capCur}" + taxLine,
                            () => $"{BuildItemTooltipBody(ch, capIt)}\n\n{buyHint}");
                        // Left click opens the quantity dialog for trade goods and stackable
                        // items and buys anything else at once, as the hint says. Quick purchase
                        // of one unit at the captured price happens on right click.
                        var slotClick = new ShopItemSlot { capIt = capIt, capPr = capPr, capCur = capCur, capDev = capDev, isTradeGood = isTradeGood, context = NewStoreContext() };
                        s.gameObject.AddComponent<Button>().onClick.AddListener(slotClick.OnClick);
                        // Right click buys one unit at the entry's resolved price and device, then
                        // plays a click sound. It does not rebuild the window itself.
                        s.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () => { BuyNpcShopGood(capIt.code, 1, capPr, capDev); RensarenAudioManager.Instance?.PlayUiClick(); };
                    }
                }
            }

            // Shop Footer Boxes / Controls
            var botBarBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_c.png");
            // The footer strip behind the page spinner is drawn only when its tile sprite loads.
            // It has no fallback color.
            if (botBarBg != null)
            {
                var botBar = _hud.MakeBox(_npcBody, "GDR_STORAGE_BGTILE", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(33.75f, Ny(252f)), new Vector2(275.40f, 24.30f), Color.white);
                var barImg = botBar.GetComponent<Image>();
                barImg.sprite = botBarBg;
                barImg.type = Image.Type.Tiled;
                barImg.raycastTarget = false;
            }

            // Page spinner
            BuildPk2SpinControl(_npcBody, new Vector2(137.7f, Ny(254f)), 1.35f, $"{_activeShopPage + 1}/{totalPages}",
                _activeShopPage > 0, _activeShopPage < totalPages - 1, () => { _activeShopPage--; BuildUi(); }, () => { _activeShopPage++; BuildUi(); });

            // IsSpecialtyShopOpen decides the footer. Specialty shops get a cargo summary and
            // cargo buttons, and the others get the buyback strip with talk and repair buttons.
            bool specShop = IsSpecialtyShopOpen();
            var botBgTile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_a.png");
            // Tile a is also the fallback background for both buy dialogs and the background of
            // the repair picker, so it is loaded even when this box is skipped.
            if (botBgTile != null)
            {
                var botBox = _hud.MakeBox(_npcBody, "GDR_STORE_DETAIL_BGTILE", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(12.15f, Ny(280f)), new Vector2(318.60f, 67.50f), Color.white);
                var botImg = botBox.GetComponent<Image>();
                botImg.sprite = botBgTile;
                botImg.type = Image.Type.Tiled;
                botImg.raycastTarget = false;
            }

            if (specShop && ch != null)
            {
                // Capacity and the star rating come from the trade system. The star rating is
                // derived from the total cargo units alone and then fed into the profit multiplier
                // below.
                int totalQty = RensarenJobTradeSystem.GetTotalCargoUnits(ch);
                int capQty = RensarenJobTradeSystem.GetTransportCargoCapacity(ch);
                int starCount = RensarenJobTradeSystem.GetTradeStarRating(totalQty);
                bool hasTransport = ch.activeTransportItemId > 0;
                var actTran = hasTransport ? db.GetItem(ch.activeTransportItemId) : null;
                bool iThiefDen = IsThiefSpecialtyNpcActive();
                long est = 0;
                // The selling city id falls back to 1 when there is no world or no current city.
                int sec = _hud.World?.CurrentCity?.id ?? 1;
                if (ch.tradeCargo != null)
                {
                    // The profit multiplier uses the thief level at a thief NPC and the trader
                    // level otherwise, with a minimum of 1 either way.
                    int effLv = iThiefDen ? Mathf.Max(1, ch.thiefLevel) : Mathf.Max(1, ch.traderLevel);
                    for (int i = 0; i < ch.tradeCargo.Count; i++)
                    {
                        var en = ch.tradeCargo[i];
                        // Only cargo whose stolen flag matches the NPC type counts toward the
                        // estimate: stolen goods at a thief NPC, legal goods everywhere else.
                        if (en.isStolen != iThiefDen) continue;
                        // Each line is valued at its unit buy price, with a floor of 100, times
                        // its count. The product is taken in long, scaled by the route multiplier
                        // and rounded. Example: 10 units bought at 80 count as 100 × 10 = 1,000,
                        // and a multiplier of 1.5 adds 1,500 to the estimate.
                        long lineP = (long)Mathf.Max(100, en.unitBuyPrice) * en.count;
                        est += (long)Math.Round(lineP * RensarenJobTradeSystem.GetRouteProfitMultiplier(en.originCityId, sec, starCount, effLv, iThiefDen));
                    }
                }
                var summary = _hud.MakeBox(_npcBody, "SpecCargoSummary", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(18.9f, Ny(284f)), new Vector2(305.10f, 56.70f), new Color(0.04f, 0.046f, 0.058f, 0.96f));
                _hud.AddGoldBorder(summary, new Color(0.6f, 0.5f, 0.26f, 0.85f));
                var sumTxt = _hud.MakeText(summary, "T", new Vector2(8, -3), new Vector2(289.1f, 50.7f), 9, TextAnchor.MiddleLeft, Color.white, bold: true);
                sumTxt.supportRichText = true;
                // The transport name is shown in green when one is summoned and its definition is
                // found. Otherwise a red warning appears, including when the transport id has no
                // item definition.
                string cargoMark = hasTransport && actTran != null ? $"<color=#7cff98>{actTran.name}</color>" : "<color=#ff8870>Chưa triệu hồi Thú thồ hàng!</color>";
                sumTxt.text = $"Thú thồ: {cargoMark}\nKhoang hàng: <color=#ffe46b><b>{totalQty:N0}/{capQty:N0}</b></color> ({RensarenJobTradeSystem.FormatStars(starCount)})  •  Bán tại đây: <color=#88ff99><b>{est:N0} Vàng</b></color>";

                MakePk2ComButton(_npcBody, "BtnStoreTalk", new Vector2(10.8f, Ny(332f)), new Vector2(97.20f, 32.40f), "Đối thoại", () => OpenNpcDialogue(_activeNpc), 10);
                MakePk2ComButton(_npcBody, "BtnOpenTransportCargo", new Vector2(113.4f, Ny(332f)), new Vector2(108f, 32.40f), "Khoang Thú Thồ", () => OpenTransportBackpackWindow(), 10);
                MakePk2ComButton(_npcBody, "BtnSpecialtySellAll", new Vector2(226.8f, Ny(332f)), new Vector2(99.90f, 32.40f), "Bán tất cả", () => SellAllSpecialtyCargo(), 10);
            }
            else
            {
                // Buyback strip
                var chargyStatic = _hud.MakeText(_npcBody, "GDR_STORE_CHARGY_STATIC", new Vector2(5.40f, Ny(296f)), new Vector2(67.50f, 24.30f), 10, TextAnchor.MiddleRight, new Color(1f, 0.94f, 0.72f, 1f), bold: true);
                chargyStatic.fontStyle = FontStyle.Bold;
                chargyStatic.text = "Mua lại";

                var btechBox = _hud.MakeBox(_npcBody, "GDR_STORE_STRETCH_REDEEM", new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(76.95f, Ny(285f)), new Vector2(253.80f, 54f), Color.white);
                var btechImg = btechBox.GetComponent<Image>();
                btechImg.sprite = UiSp("interface/ifcommon/com_redeem_window.png");
                // When the redeem window sprite is missing, the box falls back to a dark fill with
                // a gold border.
                if (btechImg.sprite == null)
                {
                    btechImg.color = new Color(0.04f, 0.045f, 0.055f, 0.96f);
                    _hud.AddGoldBorder(btechBox, new Color(0.5f, 0.44f, 0.25f, 0.85f));
                }

                // At most five buyback entries are drawn, in list order. Slots beyond the list
                // stay as transparent boxes with no handlers.
                var bHist = _hud.World.ShopBuybackHistory;
                for (int k = 0; k < 5; k++)
                {
                    var btSlot = _hud.MakeBox(_npcBody, $"GDR_STORE_ICON_SLOT_0{k + 1}", new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2((61.00f + k * 35f) * 1.35f, Ny(289f)), new Vector2(43.20f, 43.20f), new Color(0, 0, 0, 0));
                    if (k < bHist.Count)
                    {
                        // The history index is captured per slot and passed to BuybackShopItem, so
                        // the click redeems the entry shown in that slot.
                        int capBi = k;
                        var be = bHist[k];
                        var bDef = db.GetItem(be.itemId);
                        if (bDef != null)
                        {
                            var ic = _hud.MakeBox(btSlot, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white);
                            ic.offsetMin = new Vector2(2, 2);
                            ic.offsetMax = new Vector2(-2, -2);
                            var r = ic.GetComponent<Image>();
                            r.sprite = UiSp($"{bDef.icon}.ddj");
                            r.preserveAspect = true;
                            r.raycastTarget = false;

                            if (be.count > 1)
                            {
                                var qq = _hud.MakeText(btSlot, "Q", Vector2.zero, Vector2.zero, 9, TextAnchor.LowerRight, new Color(1f, 0.96f, 0.74f, 1f), bold: true);
                                qq.rectTransform.anchorMin = Vector2.zero;
                                qq.rectTransform.anchorMax = Vector2.one;
                                qq.rectTransform.offsetMin = new Vector2(1f, 1f);
                                qq.rectTransform.offsetMax = new Vector2(-2f, -1f);
                                qq.fontStyle = FontStyle.Bold;
                                qq.text = be.count.ToString();
                            }

                            bool hasBbOpt = be.magicOpts != null && be.magicOpts.Count > 0;
                            // Unlike the storage slots, these tooltip texts are built each time
                            // the lambdas run, from the entry captured for this slot.
                            btSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => BuildItemTooltipTitle(bDef, be.optLevel, be.count, hasBbOpt), () => BuildItemTooltipBody(ch, bDef, false, be.optLevel, be.whitePct, be.whiteStats, be.magicOpts));
                            // Buys the entry back by its history index, then rebuilds so the strip
                            // shows the updated history.
                            btSlot.gameObject.AddComponent<Button>().onClick.AddListener(() => { _hud.World.BuybackShopItem(capBi); RensarenAudioManager.Instance?.PlayUiClick(); BuildUi(); });
                        }
                    }
                }

                // A badge state of 2 or 1 adds "[?]" or "[!]" to the talk label and colors it
                // green or yellow. A state of 0, or a missing world, leaves the plain label.
                int questBadge = _hud != null && _hud.World != null ? _hud.World.GetNpcQuestBadgeState(_activeNpc.code) : 0;
                string talkBfLbl = questBadge == 2 ? "Đối thoại [?]" : (questBadge == 1 ? "Đối thoại [!]" : "Đối thoại");
                var btnBfTalk = MakePk2ComButton(_npcBody, "BtnStoreTalk", new Vector2(10.8f, Ny(332f)), new Vector2(99.90f, 32.40f), talkBfLbl, () => OpenNpcDialogue(_activeNpc), 10);
                if (questBadge > 0)
                {
                    var bfTxt = btnBfTalk.GetComponentInChildren<Text>();
                    if (bfTxt != null)
                        bfTxt.color = questBadge == 2 ? new Color(0.55f, 1f, 0.68f, 1f) : new Color(1f, 0.88f, 0.34f, 1f);
                }
                // Opens the single-item repair picker, which is drawn at the end of this method.
                MakePk2ComButton(_npcBody, "GDR_STORE_BTN_REPAIR", new Vector2(116.10f, Ny(332f)), new Vector2(102.60f, 32.40f), "Sửa chữa", () => { _shopRepairPickerOpen = true; BuildUi(); }, 10);
                // Redraws only when RepairAllEquipment reports success.
                MakePk2ComButton(_npcBody, "GDR_STORE_BTN_REPAIRALL", new Vector2(224.10f, Ny(332f)), new Vector2(102.60f, 32.40f), "Sửa tất cả", () => { if (ch != null && _hud.World != null && _hud.World.RepairAllEquipment()) BuildUi(); }, 10);
            }

            // 5. SHOP BUY POPUP MODAL
            if (_shopBuyModalOpen && _shopBuyModalItemId > 0)
            {
                // The buy dialog is drawn after the grid and footer so it sits on top. Its
                // full-body dim layer, as a later sibling, also receives clicks aimed at the
                // controls beneath. A non-positive item id, or an id with no definition, draws no
                // dialog even when the open flag is set.
                var bDef = db.GetItem(_shopBuyModalItemId);
                bool isTradeGoodsDlg = bDef != null && bDef.code != null && bDef.code.StartsWith("ITEM_ETC_TRADE_", StringComparison.OrdinalIgnoreCase);

                // The specialty layout also needs a character for the cargo figures. A trade good
                // with no character falls through to the ordinary dialog.
                if (bDef != null && isTradeGoodsDlg && ch != null)
                {
                    int curCargo = RensarenJobTradeSystem.GetTotalCargoUnits(ch);
                    int capCargo = RensarenJobTradeSystem.GetTransportCargoCapacity(ch);
                    // Buyable units equal the free cargo room, with a minimum of 1. Example:
                    // capacity 200 with 150 loaded allows 50. A full cargo still allows 1.
                    int maxBuyTrade = Mathf.Max(1, capCargo - curCargo);
                    _shopBuyModalQty = Mathf.Clamp(_shopBuyModalQty, 1, maxBuyTrade);
                    // The unit price is the dialog's price when positive, otherwise the item's
                    // price, otherwise a fixed fallback value.
                    int unitPrTr = (_shopBuyModalPrice > 0) ? _shopBuyModalPrice : (bDef.price > 0 ? bDef.price : 383);

                    var dim = _hud.MakeBox(_npcBody, "SpecDealDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.62f));
                    _specialtyDealModal = _hud.MakeBox(dim, "GDR_SPECIALTY_DEAL", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(316f, 294f), new Color(0.06f, 0.065f, 0.075f, 0.99f), 0.5f);
                    // The dialog background falls back to tile a when tile b is missing. When
                    // neither loads, the box keeps its dark fill.
                    var specModalBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png") ?? botBgTile;
                    if (specModalBg != null)
                    {
                        var specModalImg = _specialtyDealModal.GetComponent<Image>();
                        specModalImg.sprite = specModalBg;
                        specModalImg.type = Image.Type.Tiled;
                        specModalImg.color = Color.white;
                    }
                    AddEdgeFrame(_specialtyDealModal, "interface/messagebox/msgbox_window_", 12f);

                    var tSpec = _hud.MakeText(_specialtyDealModal, "Title", new Vector2(14, -10), new Vector2(288f, 20f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.62f, 1f), bold: true);
                    tSpec.fontStyle = FontStyle.Bold;
                    tSpec.text = "Mua Đặc Sản Thương Đoàn";

                    var iSlotS = _hud.MakeBox(_specialtyDealModal, "IconSlot", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18f, -38f), new Vector2(38f, 38f), Color.white);
                    var iWndS = UiSp("interface/messagebox/msgbox_itemwindow.png");
                    if (iWndS != null) iSlotS.GetComponent<Image>().sprite = iWndS;
                    var iconS = _hud.MakeBox(iSlotS, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30f, 30f), Color.white, 0.5f);
                    var iPicS = iconS.GetComponent<Image>();
                    iPicS.sprite = UiSp($"{bDef.icon}.ddj");
                    iPicS.preserveAspect = true;
                    iPicS.raycastTarget = false;
                    var iName = _hud.MakeText(_specialtyDealModal, "GDR_SPECIALTY_DEAL_ITEM_NAME", new Vector2(64f, -38f), new Vector2(236f, 38f), 11, TextAnchor.MiddleLeft, Color.white, bold: true);
                    iName.fontStyle = FontStyle.Bold;
                    iName.text = $"{bDef.name}\n<color=#ffe46b>Đơn giá: {unitPrTr:N0} Vàng / kiện</color>";

                    _specDealBlk = UiSp("interface/mall/mall_blackbox01.png");

                    // Quantity label/amount
                    var qLblS = _hud.MakeText(_specialtyDealModal, "GDR_SPECIALTY_DEAL_STA_COUNT", new Vector2(18f, -86f), new Vector2(96f, 22f), 10, TextAnchor.MiddleRight, new Color(0.92f, 0.9f, 0.8f, 1f), bold: true);
                    qLblS.text = "Số lượng";

                    var quantityBoxS = _hud.MakeBox(_specialtyDealModal, "GDR_SPECIALTY_DEAL_COUNT_EDIT", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(122f, -86f), new Vector2(76f, 22f), new Color(0.03f, 0.035f, 0.045f, 0.96f));
                    if (_specDealBlk != null)
                    {
                        var qBlkS = quantityBoxS.GetComponent<Image>();
                        qBlkS.sprite = _specDealBlk;
                        qBlkS.type = Image.Type.Sliced;
                        qBlkS.color = Color.white;
                    }

                    // The Text child is built by hand because the InputField renders through a
                    // Text component. Rich text is off so typed characters are shown as entered.
                    var qTxtS = new GameObject("Text");
                    qTxtS.transform.SetParent(quantityBoxS.transform, false);
                    var qTxtRtS = qTxtS.AddComponent<RectTransform>();
                    qTxtRtS.anchorMin = Vector2.zero;
                    qTxtRtS.anchorMax = Vector2.one;
                    qTxtRtS.offsetMin = new Vector2(6, 1);
                    qTxtRtS.offsetMax = new Vector2(-6, -1);
                    var qItxtS = qTxtS.AddComponent<Text>();
                    qItxtS.font = _font;
                    qItxtS.fontSize = 11;
                    qItxtS.fontStyle = FontStyle.Bold;
                    qItxtS.alignment = TextAnchor.MiddleRight;
                    qItxtS.color = Color.white;
                    qItxtS.supportRichText = false;

                    _specDealQtyInp = quantityBoxS.gameObject.AddComponent<InputField>();
                    _specDealQtyInp.textComponent = qItxtS;
                    _specDealQtyInp.contentType = InputField.ContentType.IntegerNumber;
                    // Four characters allow up to 9999 to be typed, but the handlers clamp the
                    // value to 1 through maxBuyTrade. Empty or unparsable text counts as 1.
                    _specDealQtyInp.characterLimit = 4;
                    _specDealQtyInp.text = _shopBuyModalQty.ToString();

                    _specDealBuyTotalText = MakeSpecLab("BUY", -118f, "Tổng mua", new Color(1f, 0.9f, 0.5f, 1f));
                    _specDealProfitTotalText = MakeSpecLab("PROF", -148f, "Lợi nhuận", new Color(0.55f, 1f, 0.65f, 1f));
                    _specDealSellTotalText = MakeSpecLab("SELL", -178f, "Tổng bán", new Color(0.75f, 0.92f, 1f, 1f));
                    _specDealGradeText = MakeSpecLab("GRADE", -208f, "Quy mô giao thương", new Color(1f, 0.86f, 0.42f, 1f));

                    // The four result labels are filled for the current quantity before any
                    // listener is attached. Setting the input's text above therefore fires no
                    // handler.
                    RefreshSpecialtyDealUi(_shopBuyModalQty, false);

                    // While typing, the deal figures are refreshed with the flag false and the
                    // dialog is not rebuilt. Finishing the edit passes true and rebuilds.
                    _specDealQtyInp.onValueChanged.AddListener(t => { int v = 1; if (int.TryParse(t, out int q)) v = Mathf.Clamp(q, 1, maxBuyTrade); RefreshSpecialtyDealUi(v, false); });
                    _specDealQtyInp.onEndEdit.AddListener(t => { int fv = 1; if (int.TryParse(t, out int q)) fv = Mathf.Clamp(q, 1, maxBuyTrade); RefreshSpecialtyDealUi(fv, true); BuildUi(); });

                    // The +40 and full-cargo buttons pass their clamped quantity with the flag
                    // true and rebuild. With only 25 free units, +40 becomes 25.
                    MakePk2ComButton(_specialtyDealModal, "BtnQ40", new Vector2(202f, -86f), new Vector2(44f, 22f), "+40", () => { RefreshSpecialtyDealUi(Mathf.Clamp(40, 1, maxBuyTrade), true); BuildUi(); }, 9);
                    MakePk2ComButton(_specialtyDealModal, "BtnQMax", new Vector2(249f, -86f), new Vector2(48f, 22f), "Đầy xe", () => { RefreshSpecialtyDealUi(maxBuyTrade, true); BuildUi(); }, 9);

                    _specDealBukId = bDef.id;
                    MakePk2ComButton(_specialtyDealModal, "GDR_SPECIALTY_DEAL_BTN_OK", new Vector2(54f, -252f), new Vector2(96f, 26f), "Xác nhận", () =>
                    {
                        // Buys _shopBuyModalQty units at the unit price fixed when this dialog was
                        // built and with the dialog's pay device, then closes the dialog and
                        // redraws.
                        BuyNpcShopGood(bDef.code, _shopBuyModalQty, unitPrTr, _shopBuyModalPayDev);
                        _shopBuyModalOpen = false;
                        BuildUi();
                    }, 10);

                    MakePk2ComButton(_specialtyDealModal, "GDR_SPECIALTY_DEAL_BTN_CANCEL", new Vector2(166f, -252f), new Vector2(96f, 26f), "Hủy bỏ", () => { _shopBuyModalOpen = false; BuildUi(); }, 10);
                }
                else if (bDef != null)
                {
                    // The quantity limit is the item's stack size clamped to 1 through 250.
                    // Example: maxStack 0 gives 1 and 1000 gives 250. The three-character input
                    // limit below fits 250.
                    int maxBuy = Mathf.Clamp(bDef.maxStack, 1, 250);
                    _shopBuyModalQty = Mathf.Clamp(_shopBuyModalQty, 1, maxBuy);
                    string curNm = RensarenWorldManager.GetCurrencyNameVi(_shopBuyModalPayDev);
                    // Device 0 is labelled as gold. Other devices use the currency name lookup.
                    string reqCur = _shopBuyModalPayDev == 0 ? "Vàng" : curNm;

                    var dim = _hud.MakeBox(_npcBody, "BuyQtyDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.58f));
                    _shopBuyModal = _hud.MakeBox(dim, "MsgBoxStore", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(336f, 185.92f), new Color(0.06f, 0.065f, 0.075f, 0.99f), 0.5f);
                    var modalBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png") ?? botBgTile;
                    if (modalBg != null)
                    {
                        var modalImg = _shopBuyModal.GetComponent<Image>();
                        modalImg.sprite = modalBg;
                        modalImg.type = Image.Type.Tiled;
                        modalImg.color = Color.white;
                    }
                    AddEdgeFrame(_shopBuyModal, "interface/messagebox/msgbox_window_", 12f);

                    var t = _hud.MakeText(_shopBuyModal, "Title", new Vector2(18, -10), new Vector2(300, 20f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f), bold: true);
                    t.fontStyle = FontStyle.Bold;
                    t.text = "Mua vật phẩm";

                    var iSlot = _hud.MakeBox(_shopBuyModal, "GDR_MBS_STATIC_ICONWND", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20.16f, -49.28f), new Vector2(53.76f, 53.76f), Color.white);
                    var iWnd = UiSp("interface/messagebox/msgbox_itemwindow.png");
                    // When a message-box sprite is missing, this box and the two below fall back
                    // to a dark fill with a gold border.
                    if (iWnd != null) iSlot.GetComponent<Image>().sprite = iWnd;
                    else { iSlot.GetComponent<Image>().color = new Color(0.03f, 0.035f, 0.045f, 0.96f); _hud.AddGoldBorder(iSlot, new Color(0.74f, 0.64f, 0.34f, 0.92f)); }

                    var icon = _hud.MakeBox(iSlot, "GDR_MBS_STATIC_ICON", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40.32f, 40.32f), Color.white, 0.5f);
                    icon.GetComponent<Image>().sprite = UiSp($"{bDef.icon}.ddj");
                    icon.GetComponent<Image>().preserveAspect = true;
                    icon.GetComponent<Image>().raycastTarget = false;

                    var iName = _hud.MakeBox(_shopBuyModal, "GDR_MBS_STATIC_NAME1", new Vector2(0, 1), new Vector2(0, 1), new Vector2(81.76f, -49.28f), new Vector2(237.44f, 53.76f), Color.white);
                    var iInfo = UiSp("interface/messagebox/msgbox_iteminfo.png");
                    if (iInfo != null) iName.GetComponent<Image>().sprite = iInfo;
                    else { iName.GetComponent<Image>().color = new Color(0.04f, 0.045f, 0.055f, 0.94f); _hud.AddGoldBorder(iName, new Color(0.54f, 0.46f, 0.25f, 0.85f)); }

                    var tName = _hud.MakeText(iName, "ItemName", new Vector2(4, -3), new Vector2(229.44f, 22.40f), 10, TextAnchor.MiddleCenter, Color.white, bold: true);
                    tName.fontStyle = FontStyle.Bold;
                    tName.text = bDef.name;

                    _hud.MakeText(iName, "GDR_MBS_STATIC_PRICET1", new Vector2(4.48f, -28f), new Vector2(49.28f, 20.16f), 10, TextAnchor.MiddleCenter, new Color(0.92f, 0.9f, 0.84f, 1f), bold: false).text = "Giá";

                    var prValText = _hud.MakeText(iName, "GDR_MBS_STATIC_PRICE", new Vector2(58.24f, -28f), new Vector2(134.40f, 20.16f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.56f, 1f), bold: true);
                    prValText.fontStyle = FontStyle.Bold;
                    // The total is multiplied as long so price times quantity cannot overflow int.
                    // Example: 12,000 × 250 = 3,000,000.
                    prValText.text = ((long)_shopBuyModalPrice * _shopBuyModalQty).ToString("N0");

                    _hud.MakeText(iName, "GDR_MBS_STATIC_PRICET2", new Vector2(194.88f, -28f), new Vector2(40.32f, 20.16f), 9, TextAnchor.MiddleCenter, new Color(0.94f, 0.9f, 0.78f, 1f), bold: false).text = reqCur;

                    var qBox = _hud.MakeBox(_shopBuyModal, "GDR_MBS_EDIT_AMOUNT", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20.16f, -116.48f), new Vector2(53.76f, 26.88f), Color.white);
                    var qWnd = UiSp("interface/messagebox/msgbox_quantity.png");
                    if (qWnd != null) qBox.GetComponent<Image>().sprite = qWnd;
                    else { qBox.GetComponent<Image>().color = new Color(0.02f, 0.02f, 0.03f, 0.96f); _hud.AddGoldBorder(qBox, new Color(0.6f, 0.52f, 0.3f, 0.85f)); }

                    var qTxtObj = new GameObject("Text");
                    qTxtObj.transform.SetParent(qBox.transform, false);
                    var qTxtRt = qTxtObj.AddComponent<RectTransform>();
                    qTxtRt.anchorMin = Vector2.zero;
                    qTxtRt.anchorMax = Vector2.one;
                    qTxtRt.offsetMin = new Vector2(5, 2);
                    qTxtRt.offsetMax = new Vector2(-6, -2);
                    var qTxt = qTxtObj.AddComponent<Text>();
                    qTxt.font = _font;
                    qTxt.fontSize = 11;
                    qTxt.fontStyle = FontStyle.Bold;
                    qTxt.alignment = TextAnchor.MiddleRight;
                    qTxt.color = Color.white;
                    qTxt.supportRichText = false;

                    _shopBuyInputField = qBox.gameObject.AddComponent<InputField>();
                    _shopBuyInputField.textComponent = qTxt;
                    _shopBuyInputField.contentType = InputField.ContentType.IntegerNumber;
                    _shopBuyInputField.characterLimit = 3;
                    _shopBuyInputField.text = _shopBuyModalQty.ToString();

                    // The unit price is copied into a field that the label under the max-quantity
                    // button reads.
                    _shopBuyModalUnitPrice = _shopBuyModalPrice;
                    // Each keystroke refreshes the prices with the clamped value, treating empty
                    // or non-numeric text as 1. The dialog is not rebuilt.
                    _shopBuyInputField.onValueChanged.AddListener(val => { int v = 1; if (int.TryParse(val, out int q)) v = Mathf.Clamp(q, 1, maxBuy); RefreshBuyPricesUi(v); });
                    // The end of an edit comes with the click that takes the focus away, so it shows
                    // the kept quantity without rebuilding the dialog: a rebuild would take the
                    // clicked Xác nhận away before its click lands.
                    _shopBuyInputField.onEndEdit.AddListener(val => { int fv = 1; if (int.TryParse(val, out int q)) fv = Mathf.Clamp(q, 1, maxBuy); RefreshBuyPricesUi(fv); _shopBuyInputField.SetTextWithoutNotify(_shopBuyModalQty.ToString()); });

                    // Up / down spin controls for quantity
                    MakePk2ComButton(_shopBuyModal, "SpinUp", new Vector2(76.16f, -116.48f), new Vector2(21.14f, 13.16f), "▲", () => { _shopBuyModalQty = Mathf.Clamp(_shopBuyModalQty + 1, 1, maxBuy); RefreshBuyPricesUi(); BuildUi(); }, 8);
                    MakePk2ComButton(_shopBuyModal, "SpinDown", new Vector2(76.16f, -129.92f), new Vector2(21.14f, 13.16f), "▼", () => { _shopBuyModalQty = Mathf.Clamp(_shopBuyModalQty - 1, 1, maxBuy); RefreshBuyPricesUi(); BuildUi(); }, 8);

                    _hud.MakeText(_shopBuyModal, "GDR_MBS_STATIC_AMOUNT", new Vector2(103.04f, -118.72f), new Vector2(33.6f, 22.40f), 10, TextAnchor.MiddleLeft, Color.white, bold: false).text = "cái";

                    // A hand-built button covers the unit-price line. Its image is almost fully
                    // transparent, so it still receives clicks while looking like plain text. A
                    // click sets the quantity to maxBuy.
                    var btnMax = new GameObject("BtnMaxQty");
                    btnMax.transform.SetParent(_shopBuyModal.transform, false);
                    var btnRt = btnMax.AddComponent<RectTransform>();
                    btnRt.anchorMin = new Vector2(0, 1);
                    btnRt.anchorMax = new Vector2(0, 1);
                    btnRt.pivot = new Vector2(0, 1);
                    btnRt.anchoredPosition = new Vector2(138.88f, -118.72f);
                    btnRt.sizeDelta = new Vector2(176.96f, 22.40f);
                    var btnImg = btnMax.AddComponent<Image>();
                    btnImg.color = new Color(1f, 0.9f, 0.5f, 0.001f);
                    var btnComp = btnMax.AddComponent<Button>();
                    btnComp.targetGraphic = btnImg;
                    btnComp.onClick.AddListener(() => { _shopBuyModalQty = maxBuy; if (_shopBuyInputField != null) _shopBuyInputField.text = _shopBuyModalQty.ToString(); RefreshBuyPricesUi(); BuildUi(); });

                    var sMax = _hud.MakeText(btnRt, "T", Vector2.zero, new Vector2(176.96f, 22.40f), 9, TextAnchor.MiddleRight, new Color(0.95f, 0.86f, 0.54f, 0.95f), bold: false);
                    sMax.text = $"Đơn giá: {_shopBuyModalUnitPrice:N0}  •  [Tối đa: {maxBuy}]";

                    // Buy / Cancel
                    _shopBuyCapItemId = bDef.id;
                    // These values are stored when the dialog is built. The confirm handler reads
                    // the price and device from these fields rather than from the dialog's own
                    // fields.
                    _shopBuyCapPrice = _shopBuyModalPrice;
                    _shopBuyCapDev = _shopBuyModalPayDev;
                    _shopBuyCapItemNm = bDef.name;
                    _shopBuyCapCurNm = curNm;

                    MakePk2ComButton(_shopBuyModal, "GDR_MBS_BTN_OK", new Vector2(137.76f, -150.08f), new Vector2(85.12f, 24.64f), "Xác nhận", () =>
                    {
                        BuyNpcShopGood(bDef.code, _shopBuyModalQty, _shopBuyCapPrice, _shopBuyCapDev);
                        _shopBuyModalOpen = false;
                        BuildUi();
                    }, 10);

                    MakePk2ComButton(_shopBuyModal, "GDR_MBS_BTN_CANCEL", new Vector2(227.36f, -150.08f), new Vector2(85.12f, 24.64f), "Hủy bỏ", () => { _shopBuyModalOpen = false; BuildUi(); }, 10);
                }
            }

            // 6. REPAIR PICKER
            if (_shopRepairPickerOpen && ch != null)
            {
                // The repair picker is drawn last, so it sits above the buy dialog if both are
                // open.
                var dim = _hud.MakeBox(_npcBody, "RepDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.65f));
                var picker = _hud.MakeBox(dim, "RepMod", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(322f, 290f), new Color(0.06f, 0.065f, 0.08f, 0.99f), 0.5f);
                if (botBgTile != null)
                {
                    var picImg = picker.GetComponent<Image>();
                    picImg.sprite = botBgTile;
                    picImg.type = Image.Type.Tiled;
                    picImg.color = Color.white;
                }
                AddEdgeFrame(picker, "interface/inventory/int_window_", 10f);

                var t = _hud.MakeText(picker, "T", new Vector2(14, -12), new Vector2(226f, 20f), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.6f, 1f), bold: true);
                t.fontStyle = FontStyle.Bold;
                t.text = "Chọn Trang bị cần Sửa";
                MakePk2ComButton(picker, "CloseRep", new Vector2(246f, -10f), new Vector2(62f, 22f), "Đóng", () => { _shopRepairPickerOpen = false; BuildUi(); }, 9);

                MakeScrollList(picker.transform, new Vector2(12f, -38f), new Vector2(298f, 238f), out var pc);
                // Lists eight equipment slots. Each holds the key passed to RepairSingleEquipment,
                // a display label and the equipped item id.
                var slots = new (string key, string n, int id)[]
                {
                    ("weapon", "Vũ khí", ch.weaponId), ("shield", "Khiên", ch.shieldId), ("head", "Mũ", ch.headItemId), ("shoulder", "Vai", ch.shoulderItemId), ("chest", "Áo giáp", ch.chestItemId), ("legs", "Quần", ch.legsItemId), ("hands", "Găng tay", ch.handsItemId), ("feet", "Giày", ch.feetItemId)
                };
                int rr = 0;
                for (int i = 0; i < slots.Length; i++)
                {
                    var rs = slots[i];
                    // Slots with an id of 0 or less, or with no item definition, add no row. rr
                    // counts only the rows actually added.
                    if (rs.id > 0)
                    {
                        var dd = db.GetItem(rs.id);
                        if (dd != null)
                        {
                            rr++;
                            // The displayed fee is level × 5 with a minimum of 10. Example: level
                            // 30 shows 150. The actual charge is decided by RepairSingleEquipment.
                            int co = Mathf.Max(10, ch.level * 5);
                            string capKey = rs.key;
                            string capNm = dd.name;
                            // The picker closes and redraws only when the single repair reports
                            // success. Otherwise it stays open on the same list.
                            CreateSharedRowAction(pc, UiSp($"{dd.icon}.ddj"), $"{dd.name}", $"{rs.n} • Phí: {co:N0} Vàng", "Sửa", () => { if (_hud.World != null && _hud.World.RepairSingleEquipment(capKey, capNm)) { _shopRepairPickerOpen = false; BuildUi(); } });
                        }
                    }
                }
                // With no repairable rows, the list shows a message. Its preferred height makes
                // the scroll list's layout reserve space for it.
                if (rr == 0)
                {
                    var emp = _hud.MakeText(pc, "Emp", Vector2.zero, new Vector2(260f, 40f), 10, TextAnchor.MiddleCenter, Color.white, bold: false);
                    emp.text = "Chưa mặc trang bị nào để sửa chữa.";
                    emp.gameObject.AddComponent<LayoutElement>().preferredHeight = 42f;
                }
            }
        }
    }
}
