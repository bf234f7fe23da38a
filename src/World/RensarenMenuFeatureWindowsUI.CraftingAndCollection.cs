/*
 * Builds two windows of the feature menu: the crafting bench and the talisman collection book.
 * Both refresh methods wipe their content panel and rebuild it from the current character data and
 * the world database. Every tab, row and button callback changes a selection field and then calls
 * the same refresh method again. Crafting keeps the category filter, the selected recipe id and
 * the batch size in fields between redraws, and reads element counts from the inventory. The
 * collection window keeps the chosen book index, registers talismans from the bag, sells a random
 * missing talisman for gold and claims a book's reward through the world object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // ───────── CRAFTING / MAKE (CHẾ TẠO NGUYÊN TỐ PK2 STANDARD) ─────────
        private void RefreshCrafting()
        {
            // With no character data or no content panel nothing is drawn; the null-conditional
            // chain also covers a missing world or stats object.
            var ch = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            if (ch == null || _craftContent == null) return;
            // The panel is rebuilt from scratch on every call, so anything the callbacks change
            // shows up only because they call RefreshCrafting again.
            Clear(_craftContent);

            // The first label doubles as the show-all value that the recipe filter below checks
            // against, so renaming it changes filtering, not just the tab caption.
            string[] cats = { "Tất cả", "Đá Khảm", "Đá Phép", "Đá Thuộc Tính", "Dược phẩm", "Nguyên tố" };
            for (int i = 0; i < cats.Length; i++)
            {
                // Copying the label into a loop-local variable gives each tab's lambda its own
                // value rather than the shared loop index.
                string c = cats[i];
                MakeTabBtn(_craftContent, "CrTab_" + i, new Vector2(2 + i * 74f, -2f), new Vector2(72f, 25f), c, _craftFilter == c, () =>
                {
                    _craftFilter = c;
                    RefreshCrafting();
                }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 9);
            }

            // The balance is formatted with N0, so 1234567 gold reads with group separators and no
            // decimals.
            var goldTxt = _hud.MakeText(_craftContent, "Gold", new Vector2(450f, -3f), new Vector2(160f, 22f), 10, TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.5f, 1f), true);
            goldTxt.fontStyle = FontStyle.Bold;
            goldTxt.text = $"Vàng: {ch.gold:N0}";

            // Left side: recipe list (x=2, width 350)
            _owner.CreateSharedScrollList(_craftContent, new Vector2(2, -32), new Vector2(350, 392), out var rcont, true);

            // Ends up as the recipe whose id matches the stored selection if that recipe passes
            // the filter, otherwise the first recipe that passes, or null when the filter leaves
            // none.
            RensarenCraftRecipeDef? selRec = null;
            foreach (var rec in wdb.CraftRecipes)
            {
                // Category matching ignores case; every recipe is kept when the show-all tab is
                // active.
                if (_craftFilter != "Tất cả" && !string.Equals(rec.category, _craftFilter, System.StringComparison.OrdinalIgnoreCase)) continue;
                // A first filtered recipe is taken provisionally and later replaced if the stored
                // id turns up further down the list.
                if (rec.id == _craftSelectedRecipeId || selRec == null)
                {
                    if (rec.id == _craftSelectedRecipeId) selRec = rec;
                    else if (selRec == null) selRec = rec;
                }

                // The id is copied so each row's click handler selects its own recipe.
                int captureId = rec.id;
                bool sel = rec.id == _craftSelectedRecipeId;
                // Unlearned recipes are still listed and selectable; only the subtitle gains a red
                // lock note showing the required level.
                bool learned = RensarenWorldManager.IsRecipeLearned(ch, rec);
                var itemDef = wdb.GetItem(rec.resultItemId);
                Sprite? isp = itemDef != null ? UiSp(itemDef.icon + ".ddj") : null;

                // A recipe with any element cost is shown with its degree and the four element
                // amounts; one with all four costs at zero is shown as an extraction with its gold
                // fee.
                bool isMk = (rec.earthCost + rec.waterCost + rec.fireCost + rec.windCost) > 0;
                string learnLockTxt = learned ? "" : $"<color=#ff8a7e>[Chưa học • Lv.{rec.reqLevel}]</color> ";
                string sub = isMk ? $"{learnLockTxt}[Bậc {Mathf.Max(1, rec.degree)}] Đất:{rec.earthCost} Nước:{rec.waterCost} Lửa:{rec.fireCost} Gió:{rec.windCost}" : $"{learnLockTxt}[{rec.category}] Chiết xuất • Phí: {rec.goldCost:N0} V";

                _owner.CreateSharedRowAction(rcont, isp, $"{rec.name} (x{rec.resultCount})", sub, sel ? "Đang chọn" : "Chọn", () =>
                {
                    _craftSelectedRecipeId = captureId; RefreshCrafting();
                }, false, sel);
            }
            // Writing the resolved id back means the next refresh, and the craft button, use the
            // recipe shown on the bench even if the stored id had been filtered out.
            if (selRec != null) _craftSelectedRecipeId = selRec.id;

            // Right side: forge bench frame (358, -32, 252x392)
            var frame = _hud.MakeBox(_craftContent, "MakeBench", new Vector2(0, 1), new Vector2(0, 1), new Vector2(358, -32), new Vector2(252, 392), new Color(0.08f, 0.065f, 0.05f, 0.98f));
            var fSp = UiSp("interface/make/make_bg.png");
            // If the bench background sprite cannot be loaded, the box keeps its dark fill colour.
            if (fSp != null) { frame.GetComponent<Image>().sprite = fSp; frame.GetComponent<Image>().color = Color.white; }
            AddInnerFrame(frame, "interface/inventory/int_window_");

            // With nothing selectable the empty bench frame stays on screen and the detail section
            // is skipped.
            if (selRec == null)
            {
                RensarenLocalization.MarkUiDirty();
                return;
            }

            var resItem = wdb.GetItem(selRec.resultItemId);
            bool learnedRec = RensarenWorldManager.IsRecipeLearned(ch, selRec);

            // Subject title bar
            var subjBar = _hud.MakeBox(frame, "MakeSubj", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -10), new Vector2(228, 32), Color.white);
            var subjSp = UiSp("interface/make/make_subject.png");
            if (subjSp != null) subjBar.GetComponent<Image>().sprite = subjSp;
            else subjBar.GetComponent<Image>().color = new Color(0.14f, 0.11f, 0.07f, 0.95f);

            var subjTxt = _hud.MakeText(subjBar, "T", Vector2.zero, new Vector2(222, 32), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.62f, 1f), true);
            subjTxt.fontStyle = FontStyle.Bold;
            // Degree is shown as at least 1, so a recipe with degree 0 reads as B.1.
            subjTxt.text = $"{selRec.name} (B.{Mathf.Max(1, selRec.degree)})";

            // Product preview slot
            var outBox = _hud.MakeBox(frame, "OutSlot", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -50), new Vector2(68, 52), Color.white);
            var slotSp = UiSp("interface/make/make_slot.png");
            if (slotSp != null) outBox.GetComponent<Image>().sprite = slotSp;
            else _hud.AddGoldBorder(outBox, new Color(0.85f, 0.72f, 0.3f, 0.95f));

            if (resItem != null)
            {
                var oiBoxC = _hud.MakeBox(outBox, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(36, 36), Color.white, 0.5f);
                oiBoxC.GetComponent<Image>().sprite = UiSp(resItem.icon + ".ddj");
                oiBoxC.GetComponent<Image>().preserveAspect = true;
            }
            var qTxt = _hud.MakeText(outBox, "Qty", new Vector2(0, -32), new Vector2(62, 16), 10, TextAnchor.LowerRight, new Color(0.58f, 1f, 0.68f, 1f), true);
            qTxt.fontStyle = FontStyle.Bold;
            // The preview multiplies yield by the batch size, e.g. 2 per craft at batch 5 shows
            // x10.
            qTxt.text = $"x{selRec.resultCount * _craftBatchQty}";

            // Four element slots (46x46)
            int degIndex = Mathf.Clamp(selRec.degree > 0 ? selRec.degree : 1, 1, 12);
            int earthCnt = CountOwnedByCode($"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{degIndex:00}");
            int waterCnt = CountOwnedByCode($"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{degIndex:00}");
            int fireCnt = CountOwnedByCode($"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{degIndex:00}");
            int windCnt = CountOwnedByCode($"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{degIndex:00}");
            
            // Required elements scale with the batch: an earth cost of 2 at batch 10 needs 20
            // earth elements.
            int reqE = selRec.earthCost * _craftBatchQty;
            int reqW = selRec.waterCost * _craftBatchQty;
            int reqF = selRec.fireCost * _craftBatchQty;
            int reqV = selRec.windCost * _craftBatchQty;

            // The element route applies only when the recipe asks for some element and every one
            // of the four owned counts covers its requirement; owning 19 of 20 earth falls back to
            // the gold route.
            bool useElemPool = (reqE + reqW + reqF + reqV) > 0 && 
                               earthCnt >= reqE && waterCnt >= reqW && fireCnt >= reqF && windCnt >= reqV;

            Sprite? stuffSp = UiSp("interface/make/make_stuff.png");
            // Each tuple holds icon path, label, owned count, required count and the label colour
            // used when nothing is required.
            var elemData = new[]
            {
                ("icon/item/etc/archemy_element_earth.png", "Đất", earthCnt, reqE, new Color(0.92f, 0.78f, 0.44f, 1f)),
                ("icon/item/etc/archemy_element_water.png", "Nước", waterCnt, reqW, new Color(0.45f, 0.85f, 1f, 1f)),
                ("icon/item/etc/archemy_element_fire.png", "Lửa", fireCnt, reqF, new Color(1f, 0.48f, 0.34f, 1f)),
                ("icon/item/etc/archemy_element_wind.png", "Gió", windCnt, reqV, new Color(0.6f, 1f, 0.74f, 1f))
            };

            for (int i = 0; i < 4; i++)
            {
                var ed = elemData[i];
                // Slots sit 58 units apart starting at x=14, so the fourth slot begins at 188.
                float px = 14f + i * 58f;
                var stFr = _hud.MakeBox(frame, $"Elem_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(px, -112), new Vector2(46, 46), Color.white);
                if (stuffSp != null) stFr.GetComponent<Image>().sprite = stuffSp;
                else stFr.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 0.95f);

                var eic = UiSp(ed.Item1);
                if (eic != null)
                {
                    var eicb = _hud.MakeBox(stFr, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white);
                    eicb.offsetMin = new Vector2(6, 6); eicb.offsetMax = new Vector2(-6, -6);
                    eicb.GetComponent<Image>().sprite = eic; eicb.GetComponent<Image>().preserveAspect = true;
                }
                // An element the recipe does not need shows a fixed text in its own colour;
                // otherwise owned/required is green when enough and orange when short.
                string amtDesc = ed.Item4 > 0 ? $"{ed.Item3}/{ed.Item4}" : "Rondo";
                Color amtColor = ed.Item4 == 0 ? ed.Item5 : (ed.Item3 >= ed.Item4 ? new Color(0.56f, 1f, 0.68f, 1f) : new Color(1f, 0.76f, 0.46f, 1f));
                var ecap = _hud.MakeText(frame, $"ECap_{i}", new Vector2(px - 6, -159), new Vector2(58, 26), 8, TextAnchor.UpperCenter, amtColor, true);
                ecap.text = $"{ed.Item2}\n<b>{amtDesc}</b>";
            }

            // Using elements makes the gold price zero; otherwise the fee is cast to long before
            // multiplying, e.g. 1,500 × 10 = 15,000.
            long finalGoldReq = useElemPool ? 0 : (long)selRec.goldCost * _craftBatchQty;
            // An unlearned recipe can never be crafted, whatever elements or gold the character
            // holds.
            bool canCraft = learnedRec && (useElemPool || ch.gold >= finalGoldReq);

            var dBoxRt = _hud.MakeBox(frame, "DescBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -190), new Vector2(-20, 94), new Color(0.05f, 0.045f, 0.04f, 0.9f), 1f, true);
            _hud.AddGoldBorder(dBoxRt, new Color(0.45f, 0.38f, 0.22f, 0.75f));

            // Three cases: unlearned shows where and at what level and price to learn it, the
            // element route shows free of gold, and the gold route is yellow when affordable and
            // red when not.
            string costLine = !learnedRec ? $"<color=#ff8a7e><b>Chưa học công thức!</b> (Gặp Chủ Tiệm Tạp Hóa → Học công thức, Lv.{selRec.reqLevel}, {selRec.learnCostGold:N0} V)</color>" : (useElemPool ? "<color=#7cff8a><b>Đủ 4 Nguyên Tố PK2 (Miễn phí Vàng!)</b></color>" : $"<color={(canCraft ? "#ffd866" : "#ff7066")}><b>{finalGoldReq:N0} Vàng</b></color> <color=#a0b4c4>(hoặc dùng 4 Nguyên Tố)</color>");
            var descTxt = _hud.MakeText(dBoxRt, "D", new Vector2(8, -5), new Vector2(216, 84), 9, TextAnchor.UpperLeft, Color.white);
            descTxt.text = $"{selRec.desc}\n• Thành phẩm: <color=#88ff99><b>x{selRec.resultCount * _craftBatchQty}</b></color> (Tỷ lệ: 100%)\n• Chi phí: {costLine}";

            // The chosen multiplier is stored in _craftBatchQty and persists across refreshes and
            // tab changes until another batch button is pressed.
            int[] bMults = { 1, 5, 10 };
            for (int i = 0; i < bMults.Length; i++)
            {
                int m = bMults[i];
                MakePk2Btn(frame, "Batch_" + m, new Vector2(18f + i * 74f, -294), new Vector2(68, 26), $"Lần x{m}", () =>
                {
                    _craftBatchQty = m;
                    RefreshCrafting();
                }, _craftBatchQty == m ? new Color(0.76f, 1f, 0.84f, 1f) : (Color?)null, 10, "interface/ifcommon/com_button.png");
            }

            string btnCap = !learnedRec ? "CHƯA HỌC CÔNG THỨC" : (useElemPool ? $"TINH LUYỆN NGUYÊN TỐ (x{_craftBatchQty})" : $"CHẾ TẠO NGAY (x{_craftBatchQty})");
            // The handler reads the selected id and batch size when clicked and is attached
            // whether or not canCraft holds; only the tint shows whether crafting is possible.
            MakePk2Btn(frame, "BtnDoCraft", new Vector2(26, -332), new Vector2(200, 36), btnCap, () => DoCraftAction(_craftSelectedRecipeId, _craftBatchQty), canCraft ? new Color(1f, 0.92f, 0.6f, 1f) : new Color(0.65f, 0.65f, 0.65f, 1f), 10, "interface/ifcommon/com_button.png");

            RensarenLocalization.MarkUiDirty();
        }

        // ───────── COLLECTION WINDOW ─────────
        private void RefreshCollection()
        {
            var ch = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            // Nothing is drawn when the database holds no collection books.
            if (ch == null || _collContent == null || wdb.CollectionBooks.Count == 0) return;
            Clear(_collContent);

            // Clamping keeps the stored book index valid if the number of books has shrunk since
            // it was set.
            _collThemeIdx = Mathf.Clamp(_collThemeIdx, 0, wdb.CollectionBooks.Count - 1);

            string[] shortNames = { "Làng Quỷ Togui", "Hỏa Diệm Sơn", "Tàu Đắm Lục Bích", "Tàu Đắm Oán Hận" };
            // The 588-unit tab strip is split evenly, e.g. four books give 147 units each, drawn 3
            // units narrower to leave a gap.
            float tabW = 588f / Mathf.Max(1, wdb.CollectionBooks.Count);

            for (int i = 0; i < wdb.CollectionBooks.Count; i++)
            {
                int idx = i;
                // The first four tabs use fixed short labels; any further book uses its own title.
                string tlbl = i < shortNames.Length ? shortNames[i] : wdb.CollectionBooks[i].title;
                MakeTabBtn(_collContent, "ColTab_" + i, new Vector2(2 + i * tabW, -2f), new Vector2(tabW - 3f, 26f), tlbl, i == _collThemeIdx, () =>
                {
                    _collThemeIdx = idx;
                    RefreshCollection();
                }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            }

            var theme = wdb.CollectionBooks[_collThemeIdx];
            // Progress counts only this book's items whose id is in the character's registered
            // talisman set; talismans merely in the bag are not counted.
            int coll = 0;
            if (theme.items != null)
            {
                for (int i = 0; i < theme.items.Length; i++)
                    if (ch.collectedTalismans != null && ch.collectedTalismans.Contains(theme.items[i].itemId)) coll++;
            }
            // A book is claimed when its theme code is in the character's claimed set; a null set
            // counts as unclaimed.
            bool claimed = ch.claimedCollectionThemes != null && ch.claimedCollectionThemes.Contains(theme.themeCode);

            var hdr = _hud.MakeBox(_collContent, "Hdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -32), new Vector2(0, 52), new Color(0.08f, 0.085f, 0.1f, 0.96f), 1f, true);
            _hud.AddGoldBorder(hdr, new Color(0.55f, 0.48f, 0.26f, 0.85f));
            _hud.MakeText(hdr, "Txt", new Vector2(10, -3), new Vector2(440, 34), 11, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.62f, 1f), true).text = $"<b>{theme.title}</b> (Bậc {theme.degree}){(claimed ? " <color=#ffd855>[Đã nhận thưởng]</color>" : "")}\n<color=#cfd8e6>{theme.rewardDesc}</color>";

            // Progress bar
            var pBg = _hud.MakeBox(hdr, "PBarBg", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-10, -14), new Vector2(122, 22), new Color(0.04f, 0.045f, 0.055f, 1f));
            _hud.AddGoldBorder(pBg, new Color(0.5f, 0.45f, 0.25f, 0.85f));
            // The fill assumes eight talismans per book: 3 collected gives 120 × 3/8 = 45 units
            // wide, never below 2.
            var pFill = _hud.MakeBox(pBg, "Fill", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(1, 0f), new Vector2(Mathf.Max(2f, 120f * (coll / 8f)), 20f), Color.white, 0.5f);
            pFill.GetComponent<Image>().sprite = UiSp("interface/quest/qst_colorbar_green.png");
            if (pFill.GetComponent<Image>().sprite == null) pFill.GetComponent<Image>().color = new Color(0.28f, 0.8f, 0.44f, 1f);
            var pTxt = _hud.MakeText(pBg, "P", Vector2.zero, new Vector2(122, 22), 10, TextAnchor.MiddleCenter, Color.white, true);
            pTxt.fontStyle = FontStyle.Bold;
            pTxt.text = $"Tiến độ: {coll} / 8";

            // Grid container (4 columns x 2 rows)
            var flX = _hud.MakeBox(_collContent, "GridBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -88), new Vector2(0, 224), new Color(0.05f, 0.055f, 0.068f, 0.96f), 1f, true);
            AddInnerFrame(flX, "interface/inventory/int_window_");

            if (theme.items != null)
            {
                for (int i = 0; i < theme.items.Length; i++)
                {
                    var ti = theme.items[i];
                    bool haveThis = ch.collectedTalismans != null && ch.collectedTalismans.Contains(ti.itemId);
                    
                    // Check if it exists in inventory with the correct itemId
                    int foundBagIdx = ch.inventory.FindIndex(x => x.itemId == ti.itemId);

                    // Cards fill four columns 144 units apart and rows 104 apart, so item 5 lands
                    // in column 1, row 1 at (154, -114).
                    int colIdx = i % 4;
                    int rowIdx = i / 4;
                    float cX = 10f + colIdx * 144f;
                    float cY = -10f - rowIdx * 104f;

                    // Card colours encode three states: registered is green with a gold border, in
                    // the bag is blue, missing is grey.
                    var card = _hud.MakeBox(flX, $"Tal_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(cX, cY), new Vector2(138, 96),
                        haveThis ? new Color(0.11f, 0.19f, 0.14f, 0.96f) : (foundBagIdx >= 0 ? new Color(0.09f, 0.14f, 0.2f, 0.96f) : new Color(0.075f, 0.08f, 0.09f, 0.95f)));
                    _hud.AddGoldBorder(card, haveThis ? new Color(0.95f, 0.82f, 0.34f, 0.96f) : (foundBagIdx >= 0 ? new Color(0.42f, 0.86f, 1f, 0.95f) : new Color(0.35f, 0.35f, 0.38f, 0.82f)));

                    // Icon slot
                    var icF = _hud.MakeBox(card, "IcFr", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -6f), new Vector2(40, 40), new Color(0.04f, 0.045f, 0.055f, 1f));
                    _hud.AddGoldBorder(icF, haveThis ? new Color(1f, 0.88f, 0.36f, 0.95f) : new Color(0.35f, 0.35f, 0.35f, 0.8f));
                    var icb = _hud.MakeBox(icF, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white);
                    icb.offsetMin = new Vector2(3, 3); icb.offsetMax = new Vector2(-3, -3);
                    var img = icb.GetComponent<Image>();
                    img.sprite = UiSp(ti.icon + ".ddj");
                    // The icon is dimmed only when the talisman is neither registered nor in the
                    // bag.
                    img.color = haveThis || foundBagIdx >= 0 ? Color.white : new Color(0.4f, 0.4f, 0.45f, 0.85f);

                    var nmTxt = _hud.MakeText(card, "Nm", new Vector2(4, -49), new Vector2(130, 26), 10, TextAnchor.UpperCenter, haveThis ? new Color(1f, 0.96f, 0.72f, 1f) : new Color(0.8f, 0.82f, 0.85f, 1f), true);
                    nmTxt.fontStyle = haveThis ? FontStyle.Bold : FontStyle.Normal;
                    nmTxt.text = ti.name;

                    var st = _hud.MakeText(card, "St", new Vector2(4, -76), new Vector2(130, 16), 9, TextAnchor.MiddleCenter, haveThis ? new Color(0.52f, 1f, 0.62f, 1f) : (foundBagIdx >= 0 ? new Color(0.48f, 0.9f, 1f, 1f) : new Color(0.62f, 0.6f, 0.56f, 1f)), true);
                    st.text = haveThis ? "✓ Đã khảm Ấn" : (foundBagIdx >= 0 ? "▶ Nhấn nộp Bùa!" : "Chưa thu thập");

                    // Only a talisman that is in the bag but not yet registered gets a click
                    // handler that registers it.
                    if (!haveThis && foundBagIdx >= 0)
                    {
                        // The bag index is fixed at draw time; a successful registration refreshes
                        // all open windows and redraws this one so the next card uses fresh
                        // indices.
                        int capturedBagIdx = foundBagIdx;
                        var btn = card.gameObject.AddComponent<Button>();
                        btn.onClick.AddListener(() =>
                        {
                            RensarenAudioManager.Instance?.PlayUiClick();
                            if (_hud.World.TryRegisterTalisman(capturedBagIdx))
                            {
                                _owner.RefreshOpenWindows();
                                RefreshCollection();
                            }
                        });
                    }
                }
            }

            // 3 Action Buttons Row
            MakePk2Btn(_collContent, "BtnRegAll", new Vector2(4, -320), new Vector2(186, 34), "Nộp toàn bộ Bùa trong túi", () =>
            {
                int registeredCount = 0;
                // Walking from the end keeps earlier indices valid if a registration removes or
                // shifts an entry.
                for (int i = ch.inventory.Count - 1; i >= 0; i--)
                {
                    var gDef = wdb.GetItem(ch.inventory[i].itemId);
                    // Only items whose definition slot is "talisman" are tried;
                    // TryRegisterTalisman decides whether each one counts.
                    if (gDef != null && gDef.slot == "talisman")
                    {
                        if (_hud.World.TryRegisterTalisman(i)) registeredCount++;
                    }
                }
                // The toast shows only when nothing was registered, but both windows are refreshed
                // either way.
                if (registeredCount == 0) _hud.ShowToast("Không có lá bùa mới nào trong Hành trang.", true);
                _owner.RefreshOpenWindows();
                RefreshCollection();
            }, null, 10, "interface/ifcommon/com_button.png");

            MakePk2Btn(_collContent, "BtnHuntTal", new Vector2(198, -320), new Vector2(196, 34), "Thám hiểm tìm Bùa (50k Vàng)", () =>
            {
                // The 50,000 gold check comes first, so a character who cannot pay gets no item.
                if (ch.gold < 50000L) { _hud.ShowToast("Cần 50,000 Vàng để mở Hộp Báu Thế Giới Lãng Quên!", true); return; }
                // Collects the talismans of the book on screen that are still unregistered; with
                // no registered set at all, every item qualifies.
                var needList = new List<RensarenCollectionBookItemDef>();
                if (theme.items != null)
                {
                    foreach (var ti in theme.items)
                        if (ch.collectedTalismans == null || !ch.collectedTalismans.Contains(ti.itemId)) needList.Add(ti);
                }

                // A finished book stops the purchase before any roll, so no gold is spent.
                if (needList.Count == 0) { _hud.ShowToast("Đã thu thập đủ 8/8 lá bùa của bộ này!", true); return; }

                // Gold is deducted only once the item is in the bag; a full bag takes nothing. The
                // pick is uniform over the talismans still missing from this theme, so a duplicate
                // of a collected one is never given.
                var lucky = needList[UnityEngine.Random.Range(0, needList.Count)];
                if (!_hud.World.AddInventoryItemEntry(new RensarenInvItemEntry { itemId = lucky.itemId, count = 1 })) return;
                ch.gold -= 50000L;
                RensarenAudioManager.Instance?.PlayUiOpen();
                _hud.ShowToast("Tìm thấy Bùa [" + lucky.name + "]! Nhấn vào ô bùa hoặc 'Nộp toàn bộ' để ghi nhận.", true);
                // The profile is saved right after the gold deduction so the purchase and the new
                // bag item are stored together.
                RensarenSaveProfileStore.Save();
                _owner.RefreshOpenWindows();
                RefreshCollection();
            }, new Color(0.8f, 0.94f, 1f, 1f), 10, "interface/ifcommon/com_button.png");

            // The caption shows progress until claimed; the button tint turns bright only at eight
            // or more collected and not yet claimed.
            MakePk2Btn(_collContent, "BtnClaimCol", new Vector2(402, -320), new Vector2(186, 34), claimed ? "Đã nhận thưởng ✓" : $"Nhận Thưởng ({coll}/8)", () =>
            {
                // Claim rules are left to TryClaimCollectionTheme; the windows redraw only when it
                // reports success.
                if (_hud.World.TryClaimCollectionTheme(theme.themeCode)) { _owner.RefreshOpenWindows(); RefreshCollection(); }
            }, (coll >= 8 && !claimed) ? new Color(1f, 0.9f, 0.5f, 1f) : new Color(0.65f, 0.65f, 0.65f, 1f), 10, "interface/ifcommon/com_button.png");

            var note = _hud.MakeText(_collContent, "Note", new Vector2(8, -364), new Vector2(576, 76), 10, TextAnchor.UpperLeft, new Color(0.84f, 0.86f, 0.9f, 1f));
            // The note text is fixed and does not read the reward description of the book on
            // screen.
            note.text = "• Thu thập đủ 8 lá bùa của mỗi chủ đề Thế Giới Lãng Quên (Forgotten World) để đổi Vũ khí Nhật Ấn (+5), 2,000,000 Vàng và +100 Điểm Danh Dự!\n• Bùa có thể săn trong Phó bản, mua tại Tìm Gian Hàng hoặc mở Hộp Báu Thám Hiểm ngay tại đây.";
        }
    }
}
