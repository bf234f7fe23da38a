/*
 * Builds the personal stall window as a full redraw: each call clears the content panel and
 * recreates every widget from the window's stall fields and the current character's inventory.
 * Button, right-click and drop handlers change those fields (listings, title and greeting edit
 * flags, open state, pending drop or edit index) and then call RefreshStall again, so the shown UI
 * always reflects the latest state. Listings point into the inventory by index and item id and are
 * pruned at the start of each pass. A modal overlay for pricing a new drop or editing a listing is
 * drawn last, on top of the frame, when the pending or edit index is valid.
 */
using System;
using System.Collections.Generic;
using System.Text;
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
        /// Rebuilds the whole stall panel; handlers that mutate stall state call this again, so it
        /// must stay idempotent for the same state and tolerate indices left stale by inventory
        /// changes.
        /// </summary>
        private void RefreshStall()
        {
            // Without character data or a content root there is nothing to draw, so the method
            // exits before clearing anything.
            var ch  = _hud.World?.Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            if (ch == null || _stallContent == null) return;

            // Old widgets are destroyed first; the input fields and listeners below are created
            // anew on every pass, so references like _stallTitleInput always point at this pass's
            // objects.
            Clear(_stallContent);
            // A default title of a fixed prefix plus the character name is filled in only when the
            // title is blank, so a custom title survives refreshes.
            if (string.IsNullOrWhiteSpace(_stallTitle)) _stallTitle = "Gian hàng của " + ch.characterName;

            // Drops listings whose inventory index is out of range or now holds a different item
            // id, e.g. after the item was moved or used, so later code can index ch.inventory by a
            // listing's invIdx without further checks.
            _stallListings.RemoveAll(s => s.invIdx < 0 || s.invIdx >= ch.inventory.Count || ch.inventory[s.invIdx].itemId != s.itemId);
            // After pruning, an edit index past the end would point at nothing, so the edit
            // overlay is cancelled.
            if (_stallEditListingIdx >= _stallListings.Count) _stallEditListingIdx = -1;
            // A pending drop whose inventory index is past the end is likewise cancelled; the
            // overlay check further down repeats the same bound.
            if (_stallPendingDropInvIdx >= ch.inventory.Count) _stallPendingDropInvIdx = -1;

            // Authentic Stall Frame 450x458
            var frm = _hud.MakeBox(_stallContent, "StallFrm", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(450, 458), new Color(0.055f, 0.060f, 0.072f, 0.96f));

            // The tiled background sprite is loaded once and reused for the divider and the
            // confirm window; each use is skipped when it is null.
            var bgB = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (bgB != null)
            {
                var bimg = _hud.MakeBox(frm, "BgB", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(434, 442), Color.white).GetComponent<Image>();
                bimg.sprite = bgB; bimg.type = Image.Type.Tiled; bimg.raycastTarget = false;
            }
            AddInnerFrame(frm, "interface/inventory/int_window_");

            // Stall title button
            var tBtn = _hud.MakeBox(frm, "BtnTitleIcon", new Vector2(0, 1), new Vector2(0, 1), new Vector2(11, -10), new Vector2(28, 28), Color.white);
            var tBtnImg = tBtn.GetComponent<Image>();
            tBtnImg.sprite = UiSp("interface/stall/stl_titlebutton.png");
            var tBtnButton = tBtn.gameObject.AddComponent<Button>();
            tBtnButton.targetGraphic = tBtnImg;
            RensarenUiFactory.ApplyButtonSpriteState(tBtnButton, "interface/stall/stl_titlebutton.ddj");
            // The title button toggles between editing and saving; saving trims the text and falls
            // back to the default title when it is blank, then updates the booth visual so the
            // sign matches.
            tBtnButton.onClick.AddListener(() => {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Renaming is refused while the stall is open; the player must switch back to the
                // editing state first.
                if (_stallOpen) { _hud.ShowToast("Hãy nhấn 'Sửa đổi' trước khi đổi Tên gian hàng!", true); return; }
                if (_stallEditingTitle && _stallTitleInput != null) {
                    _stallTitle = string.IsNullOrWhiteSpace(_stallTitleInput.text) ? "Gian hàng của " + ch.characterName : _stallTitleInput.text.Trim();
                    _stallEditingTitle = false; RefreshStallBoothVisual();
                } else { _stallEditingTitle = true; }
                RefreshStall();
            });
            tBtn.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Đổi Tên Gian hàng", () => "Nhấn để nhập hoặc lưu tên gian hàng hiển thị trên đầu nhân vật.");

            // Stall title panel (308x28)
            if (_stallEditingTitle && !_stallOpen)
            {
                _stallTitleInput = MakeInput(frm, "StallTitleInp", new Vector2(41, -10), new Vector2(308, 28), "Nhập tên Gian hàng...", _stallTitle, "interface/stall/stl_slot_01.png");
                // The title is capped at 40 characters.
                _stallTitleInput.characterLimit = 40;
            }
            else
            {
                var tSlot = _hud.MakeBox(frm, "TitleSlot", new Vector2(0, 1), new Vector2(0, 1), new Vector2(41, -10), new Vector2(308, 28), Color.white);
                var tSimg = tSlot.GetComponent<Image>();
                tSimg.sprite = UiSp("interface/stall/stl_slot_01.png");
                if (tSimg.sprite == null) { tSimg.color = new Color(0.05f, 0.055f, 0.068f, 0.96f); _hud.AddGoldBorder(tSlot, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
                var tTxt = _hud.MakeText(tSlot, "Txt", new Vector2(10, -4), new Vector2(288, 20), 11, TextAnchor.MiddleLeft, new Color(1f, 0.95f, 0.72f, 1f), true);
                tTxt.fontStyle = FontStyle.Bold; tTxt.text = _stallTitle;
                // Clicking the static title also enters edit mode, but is ignored while the stall
                // is open.
                tSlot.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (_stallOpen) return; RensarenAudioManager.Instance?.PlayUiClick(); _stallEditingTitle = true; RefreshStall(); });
            }

            // PK2 Authentic Open/Edit Action Button (Proper 75wx24h size)
            MakePk2Btn(frm, "BtnTradingState", new Vector2(354, -12), new Vector2(75, 24), _stallOpen ? "Sửa đổi" : "Mở gian hàng", () =>
            {
                // Any title or greeting still being typed is committed before the state toggle,
                // using the same blank-title fallback as the title button, so opening never loses
                // unsaved text.
                if (_stallEditingTitle && _stallTitleInput != null)
                {
                    _stallTitle = string.IsNullOrWhiteSpace(_stallTitleInput.text) ? "Gian hàng của " + ch.characterName : _stallTitleInput.text.Trim();
                    _stallEditingTitle = false;
                }
                if (_stallEditingGreeting && _stallGreetInput != null)
                {
                    _stallGreeting = _stallGreetInput.text?.Trim() ?? "";
                    _stallEditingGreeting = false;
                }

                // A stall cannot be opened with no listings; the player is sent to the inventory
                // instead and the state is left unchanged.
                if (!_stallOpen && _stallListings.Count == 0)
                {
                    _hud.ShowToast("Hãy kéo ít nhất 1 vật phẩm từ Túi đồ vào ô Gian hàng trước khi Mở gian hàng!", true);
                    _owner?.OpenInventoryForStall();
                    return;
                }
                // Toggling also discards any pending drop or edit so the overlay cannot stay up
                // across a state change.
                _stallOpen = !_stallOpen;
                _stallEditListingIdx = -1;
                _stallPendingDropInvIdx = -1;

                // Opening resets the visitor list to just the owner and logs the listing count;
                // closing empties the visitor list.
                if (_stallOpen)
                {
                    _stallVisitors.Clear();
                    _stallVisitors.Add(ch.characterName + " (Chủ)");
                    _stallChatLog.Add($"[Gian hàng] Đã mở bán \"{_stallTitle}\" ({_stallListings.Count} vật phẩm).");
                    RensarenAudioManager.Instance?.PlayStallOpen();
                }
                else
                {
                    _stallVisitors.Clear();
                    _stallChatLog.Add("[Gian hàng] Chuyển sang trạng thái Đang sửa.");
                }
                // The chat log is trimmed by one entry after each add, keeping it at no more than
                // 14 lines as long as every add is followed by this check.
                if (_stallChatLog.Count > 14) _stallChatLog.RemoveAt(0);
                RefreshStallBoothVisual();
                _hud.ShowToast(_stallOpen ? "Đã mở Gian hàng: [" + _stallTitle + "]!" : "Gian hàng đã chuyển sang trạng thái Đang sửa.", true);
                RefreshStall();
            }, null, 9, "interface/ifcommon/com_button.png");

            // The sale tab is always drawn in its active state and has no click handler.
            MakeTabBtn(frm, "StTabSale", new Vector2(11, -42), new Vector2(88, 24), "Bày bán", true, null, "interface/stall/stl_sale_tab_on.png", "interface/stall/stl_sale_tab_off.png", 10);

            // Row 2 (y=-42): Color Swatches + Booth Skin 3D Pickup Selector + Owner State badge
            var colNone = UiSp("interface/stall/stl_color_none.png");
            var colSel = UiSp("interface/stall/stl_color_select.png");
            // A stored color index outside the palette is clamped for display only;
            // ch.stallColorIndex itself is not changed here.
            int curCol = Mathf.Clamp(ch.stallColorIndex, 0, RensarenPlayerController.AuthenticStallSignColors.Length - 1);
            for (int i = 0; i < RensarenPlayerController.AuthenticStallSignColors.Length; i++)
            {
                // The loop index is copied into capCi so each swatch's click handler keeps its own
                // index rather than the final loop value.
                int capCi = i; bool isSel = i == curCol; Color baseCol = RensarenPlayerController.AuthenticStallSignColors[i];
                // Swatches are laid out 19 pixels apart from x 104, so swatch 3 starts at x 161.
                var sw = _hud.MakeBox(frm, $"StCol_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(104 + i * 19, -45), new Vector2(18, 18), Color.white);
                // The selected swatch uses the select sprite, falling back to the plain sprite;
                // when a sprite exists the palette color is lightened 25% toward white so the
                // sprite's detail stays visible.
                var swImg = sw.GetComponent<Image>(); swImg.sprite = isSel ? (colSel ?? colNone) : colNone;
                swImg.color = swImg.sprite != null ? Color.Lerp(baseCol, Color.white, 0.25f) : baseCol;
                // Without a select sprite, the selection is marked by a white border instead.
                if (isSel && colSel == null) _hud.AddGoldBorder(sw, Color.white);
                // Picking a color writes it to the character, saves the profile and redraws the
                // booth sign before rebuilding the window.
                sw.gameObject.AddComponent<Button>().onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); ch.stallColorIndex = capCi; RensarenSaveProfileStore.Save(); RefreshStallBoothVisual(); RefreshStall(); });
                sw.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => $"Màu biển hiệu #{capCi + 1}", () => "Chọn màu sắc cho bảng hiệu Gian hàng hiển thị trên đầu nhân vật.");
            }

            // Booth skins owned in the inventory
            var ownedBoothIds = new List<int> { 0 }; // 0 = Quầy Gỗ mặc định
            for (int i = 0; i < ch.inventory.Count; i++) {
                var d = wdb.GetItem(ch.inventory[i].itemId);
                if (d != null && d.slot == "booth" && !ownedBoothIds.Contains(d.id)) ownedBoothIds.Add(d.id);
            }
            // If the chosen booth item is no longer in the inventory, the choice falls back to the
            // default and stays that way once saved elsewhere.
            if (ch.stallBoothItemId > 0 && !ownedBoothIds.Contains(ch.stallBoothItemId)) ch.stallBoothItemId = 0;
            var curBoothDef = ch.stallBoothItemId > 0 ? wdb.GetItem(ch.stallBoothItemId) : null;
            // The short button label is chosen by testing the booth item's code for a series of
            // case-insensitive substrings in turn; any booth item that matches none gets the last
            // label.
            string skinBtnLabel = curBoothDef == null ? "Quầy Gỗ" : (curBoothDef.code ?? "").IndexOf("MANGYANG", StringComparison.OrdinalIgnoreCase) >= 0 ? "Quầy Mang" : (curBoothDef.code ?? "").IndexOf("BIGEYE", StringComparison.OrdinalIgnoreCase) >= 0 ? "Quầy Mắt" : (curBoothDef.code ?? "").IndexOf("EARTH", StringComparison.OrdinalIgnoreCase) >= 0 ? "Quầy Địa" : "Quầy Quỷ";
            var boothSkinBtn = MakePk2Btn(frm, "BtnBoothSkin", new Vector2(260, -42), new Vector2(79, 24), skinBtnLabel, () =>
            {
                // With only the default booth available there is nothing to cycle through, so a
                // hint toast is shown instead.
                if (ownedBoothIds.Count <= 1)
                {
                    _hud.ShowToast("Đang dùng Quầy Gỗ mặc định. Mua thêm 4 Quầy 3D hoạt ảnh tại Item Mall -> Thời trang!", true);
                    return;
                }
                // Cycles to the next owned booth; a current id not in the list gives index -1 and
                // wraps to entry 0. With ids [0, a, b] and b selected, (2 + 1) % 3 = 0 returns to
                // the default.
                int idx = ownedBoothIds.IndexOf(ch.stallBoothItemId);
                ch.stallBoothItemId = ownedBoothIds[(idx + 1) % ownedBoothIds.Count];
                RensarenSaveProfileStore.Save();
                RefreshStallBoothVisual();
                var newDef = ch.stallBoothItemId > 0 ? wdb.GetItem(ch.stallBoothItemId) : null;
                _hud.ShowToast(newDef != null ? "Đã đổi sang [" + newDef.name + "]!" : "Đã chuyển về Quầy Gỗ mặc định.", true);
                RefreshStall();
            });
            // The tooltip lambdas capture this pass's booth definition and owned list, which is
            // why the cycle handler rebuilds the window after changing the booth.
            boothSkinBtn.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => curBoothDef != null ? curBoothDef.name : "Quầy Gian hàng Gỗ (Mặc định)", () => ownedBoothIds.Count > 1 ? $"Nhấp để đổi mẫu Quầy 3D ({ownedBoothIds.Count} mẫu khả dụng)." : "Quầy gỗ Silkroad chuẩn PK2. Bạn có thể mua thêm 4 Quầy thú hoạt ảnh 3D trong Item Mall (F10).");

            // The owner-state badge is display only; raycasts are off so clicks pass through it.
            var stSlot = _hud.MakeBox(frm, "OwnerState", new Vector2(0, 1), new Vector2(0, 1), new Vector2(343, -42), new Vector2(96, 24), Color.white);
            var stImg = stSlot.GetComponent<Image>(); stImg.sprite = UiSp("interface/stall/stl_slot_04.png"); if (stImg.sprite == null) stImg.color = new Color(0.06f, 0.065f, 0.08f, 0.96f); stImg.raycastTarget = false;
            var stIc = _hud.MakeBox(stSlot, "StIc", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -2), new Vector2(20, 20), Color.white); stIc.GetComponent<Image>().sprite = UiSp(_stallOpen ? "interface/stall/stl_condition_icon_01.png" : "interface/stall/stl_condition_icon_02.png"); stIc.GetComponent<Image>().raycastTarget = false;
            var stTxt = _hud.MakeText(stSlot, "StTxt", new Vector2(26, -4), new Vector2(66, 16), 10, TextAnchor.MiddleCenter, _stallOpen ? new Color(0.62f, 1f, 0.72f, 1f) : new Color(1f, 0.9f, 0.56f, 1f), true);
            stTxt.fontStyle = FontStyle.Bold; stTxt.text = _stallOpen ? "Đang bán" : "Đang sửa";

            // Row 3 (y=-67): 10 item slots
            var lPane = _hud.MakeBox(frm, "StallDisplay", new Vector2(0, 1), new Vector2(0, 1), new Vector2(11, -67), new Vector2(428, 230), new Color(0.036f, 0.040f, 0.048f, 0.98f));
            AddInnerFrame(lPane, "interface/equipment/equip_window_");
            var sSlot = UiSp("interface/stall/stl_slot_02.png"); var sSlotU = UiSp("interface/stall/stl_slot_05.png") ?? sSlot;
            var pEdit = UiSp("interface/stall/stl_edit_button.png"); var pEditDis = UiSp("interface/stall/stl_edit_button_disable.png") ?? pEdit;
            // Ten listing slots are laid out two per row over five rows.
            for (int slot = 0; slot < 10; slot++)
            {
                // iRow (0 or 1) picks the horizontal position and iCol the vertical one, so slot 3
                // gives iRow 1, iCol 1 and lands at x 215, y -49.
                int iRow = slot % 2; int iCol = slot / 2;
                float tx = 5 + iRow * 210; float ty = -5 - iCol * 44;
                int capturedSlot = slot;
                // A slot shows a listing when any listing has that slotIdx; the first match is
                // used.
                int listIdx = _stallListings.FindIndex(x => x.slotIdx == capturedSlot);
                bool isSold = listIdx >= 0;

                var sb = _hud.MakeBox(lPane, $"StallSlot_{slot}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(tx, ty), new Vector2(208, 44), Color.white);
                var simg = sb.GetComponent<Image>(); simg.sprite = isSold ? sSlot : sSlotU;
                if (simg.sprite == null) { simg.color = new Color(0.08f, 0.085f, 0.1f, 0.96f); _hud.AddGoldBorder(sb, new Color(0.45f, 0.40f, 0.24f, 0.72f)); }

                // Every slot, filled or empty, is registered as a drop target with this window,
                // its index and its image.
                sb.gameObject.AddComponent<RensarenStallSlotDropTarget>().Configure(this, capturedSlot, simg);

                if (isSold)
                {
                    // The listing index is copied so the edit and right-click handlers refer to
                    // the index from this pass.
                    int capturedListIdx = listIdx;
                    var sl = _stallListings[listIdx];
                    var def = wdb.GetItem(sl.itemId);
                    // The inventory entry is looked up defensively; when it is missing, the
                    // tooltip falls back to zero plus-level and 100 white percent.
                    var invEnt = sl.invIdx >= 0 && sl.invIdx < ch.inventory.Count ? ch.inventory[sl.invIdx] : null;

                    var ic = _hud.MakeBox(sb, "Ic", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -4), new Vector2(34, 34), Color.white);
                    if (def != null) { var i32 = ic.GetComponent<Image>(); i32.sprite = UiSp(def.icon + ".ddj"); i32.preserveAspect = true;
                        // The item counts as enhanced for the tooltip title when its inventory
                        // entry carries at least one magic option.
                        bool matEnh = invEnt != null && invEnt.magicOpts != null && invEnt.magicOpts.Count > 0;
                        string tTitle = RensarenWorldWindowsUI.BuildItemTooltipTitle(def, invEnt?.optLevel ?? 0, sl.count, matEnh);
                        string tBody = RensarenWorldWindowsUI.BuildItemTooltipBody(ch, def, false, invEnt?.optLevel ?? 0, invEnt?.whitePct ?? 100, invEnt?.whiteStats, invEnt?.magicOpts);
                        string tSign = RensarenWorldWindowsUI.GetItemSignSpritePath(def, invEnt?.optLevel ?? 0, invEnt?.magicOpts);
                        ic.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tTitle, () => tBody, () => tSign);
                    }
                    var nm = _hud.MakeText(sb, "Nm", new Vector2(44, -4), new Vector2(134, 16), 10, TextAnchor.MiddleLeft, Color.white, true); nm.text = sl.name;
                    var qv = _hud.MakeText(sb, "Qty", new Vector2(42, -25), new Vector2(40, 14), 9, TextAnchor.MiddleRight, new Color(0.88f, 0.91f, 0.95f, 1f), true); qv.text = sl.count.ToString();
                    // The price is shown with thousands separators, and its color depends on the
                    // price amount.
                    var pv = _hud.MakeText(sb, "Pr", new Vector2(86, -25), new Vector2(116, 14), 9, TextAnchor.MiddleRight, GetAuthenticGoldPriceColor(sl.price), true); pv.text = string.Format("{0:N0}", sl.price);

                    var btnMod = _hud.MakeBox(sb, "BtnMod", new Vector2(0, 1), new Vector2(0, 1), new Vector2(183, -1), new Vector2(24, 24), Color.white);
                    // While the stall is open the edit button shows the disabled sprite and is not
                    // interactable, so listings cannot be changed during sale.
                    btnMod.GetComponent<Image>().sprite = _stallOpen ? pEditDis : pEdit;
                    var btnComp = btnMod.gameObject.AddComponent<Button>();
                    btnComp.interactable = !_stallOpen;
                    // Starting an edit clears any pending drop, because the overlay shows a
                    // pending drop in preference to an edit.
                    btnComp.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); _stallPendingDropInvIdx = -1; _stallEditListingIdx = capturedListIdx; RefreshStall(); });
                    btnMod.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Chỉnh giá / Gỡ vật phẩm", () => _stallOpen ? "Nhấn 'Sửa đổi' để thay đổi giá bán." : "Nhấp để sửa giá, số lượng hoặc gỡ vật phẩm khỏi quầy.");

                    // Right-clicking a filled slot removes its listing immediately without
                    // confirmation, but only while the stall is closed.
                    sb.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                    {
                        if (_stallOpen) return;
                        RensarenAudioManager.Instance?.PlayUiClick();
                        _stallListings.RemoveAt(capturedListIdx);
                        RefreshStall();
                    };
                }
                else
                {
                    // Clicking an empty slot while closed opens the inventory and explains how to
                    // drag an item in; it does nothing while open.
                    sb.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (_stallOpen) return; _owner?.OpenInventoryForStall(); _hud.ShowToast("Kéo vật phẩm từ Túi đồ (I) thả vào ô Gian hàng để đăng bán!", false); });
                }
            }

            // Row 4 (y=-301): greeting button + greeting panel (398x28)
            var greetIcon = _hud.MakeBox(frm, "BtnGreetIcon", new Vector2(0, 1), new Vector2(0, 1), new Vector2(11, -301), new Vector2(28, 28), Color.white);
            var greetImg = greetIcon.GetComponent<Image>();
            greetImg.sprite = UiSp("interface/stall/stl_wordbutton.png");
            var greetButton = greetIcon.gameObject.AddComponent<Button>();
            greetButton.targetGraphic = greetImg;
            RensarenUiFactory.ApplyButtonSpriteState(greetButton, "interface/stall/stl_wordbutton.ddj");
            // The greeting button works like the title button but is allowed while the stall is
            // open, and a blank greeting is kept as an empty string.
            greetButton.onClick.AddListener(() => {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (_stallEditingGreeting && _stallGreetInput != null) {
                    _stallGreeting = _stallGreetInput.text?.Trim() ?? "";
                    _stallEditingGreeting = false;
                } else { _stallEditingGreeting = true; }
                RefreshStall();
            });
            greetIcon.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Sửa Lời chào Gian hàng", () => "Nhấn để nhập hoặc lưu thông báo chào khách.");

            if (_stallEditingGreeting)
            {
                _stallGreetInput = MakeInput(frm, "StallGreetInp", new Vector2(41, -301), new Vector2(398, 28), "Nhập lời chào khách hàng...", _stallGreeting, "interface/stall/stl_slot_03.png");
                // The greeting is capped at 80 characters.
                _stallGreetInput.characterLimit = 80;
            }
            else
            {
                var gSlot = _hud.MakeBox(frm, "GreetSlot", new Vector2(0, 1), new Vector2(0, 1), new Vector2(41, -301), new Vector2(398, 28), Color.white);
                var gSimg = gSlot.GetComponent<Image>();
                gSimg.sprite = UiSp("interface/stall/stl_slot_03.png");
                if (gSimg.sprite == null) { gSimg.color = new Color(0.05f, 0.055f, 0.068f, 0.96f); _hud.AddGoldBorder(gSlot, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
                var gTxt = _hud.MakeText(gSlot, "Txt", new Vector2(10, -4), new Vector2(378, 20), 10, TextAnchor.MiddleLeft, new Color(0.92f, 0.92f, 0.88f, 1f), true);
                // An empty greeting shows a placeholder text instead of a blank slot.
                gTxt.text = string.IsNullOrEmpty(_stallGreeting) ? "Chưa nhập lời chào..." : _stallGreeting;
                gSlot.gameObject.AddComponent<Button>().onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); _stallEditingGreeting = true; RefreshStall(); });
            }

            // Row 5 (y=-333): Chat log 114px panel + Visitors pane on right
            var cPane = _hud.MakeBox(frm, "StallChat", new Vector2(0, 1), new Vector2(0, 1), new Vector2(11, -333), new Vector2(428, 114), new Color(0.036f, 0.039f, 0.046f, 0.96f));
            AddInnerFrame(cPane, "interface/equipment/equip_window_");
            var logSb = new StringBuilder();
            // Only the last four log lines are shown, e.g. with 10 entries it prints entries 6
            // through 9.
            for (int i = Mathf.Max(0, _stallChatLog.Count - 4); i < _stallChatLog.Count; i++) logSb.AppendLine(_stallChatLog[i]);
            var logTxt = _hud.MakeText(cPane, "LogTxt", new Vector2(8, -6), new Vector2(292, 74), 9, TextAnchor.UpperLeft, new Color(0.86f, 0.9f, 0.92f, 1f), true);
            // TrimEnd drops the newline AppendLine leaves after the last line.
            logTxt.text = logSb.ToString().TrimEnd();
            _stallChatInput = MakeInput(cPane, "StallChatInp", new Vector2(8, -84), new Vector2(236, 22), "Nhập tin nhắn gian hàng...");
            _stallChatInput.characterLimit = 80;
            // Sending ignores blank input, prefixes the message with the character name in a
            // colored tag, applies the same 14-entry cap and rebuilds, which also recreates the
            // chat input.
            MakePk2Btn(cPane, "BtnSendStallChat", new Vector2(248, -84), new Vector2(52, 22), "Gửi", () => { var sv = _stallChatInput != null ? _stallChatInput.text.Trim() : ""; if (string.IsNullOrEmpty(sv)) return; _stallChatLog.Add("<color=#ffe888>[" + ch.characterName + "]</color>: " + sv); if (_stallChatLog.Count > 14) _stallChatLog.RemoveAt(0); RefreshStall(); });

            var cp2 = _hud.MakeBox(cPane, "ChatDiv", new Vector2(0, 1), new Vector2(0, 1), new Vector2(305, -5), new Vector2(6, 104), new Color(0.14f, 0.14f, 0.16f, 0.95f));
            if (bgB != null) { var ctImg = cp2.GetComponent<Image>(); ctImg.sprite = bgB; ctImg.type = Image.Type.Tiled; ctImg.color = Color.white; }

            // The visitor count shows at least 1 when open and 0 when closed.
            int visN = _stallOpen ? Mathf.Max(1, _stallVisitors.Count) : 0;
            var visH = _hud.MakeText(cPane, "VisHdr", new Vector2(315, -6), new Vector2(106, 16), 9, TextAnchor.MiddleLeft, new Color(1f, 0.9f, 0.56f, 1f), true);
            visH.fontStyle = FontStyle.Bold; visH.text = $"Khách ({visN})";
            var visSb = new StringBuilder();
            if (_stallOpen) { for (int vi = 0; vi < _stallVisitors.Count; vi++) visSb.AppendLine("• " + _stallVisitors[vi]); } else visSb.AppendLine("<color=#7d8594>Chưa mở bán</color>");
            var visL = _hud.MakeText(cPane, "VisList", new Vector2(315, -22), new Vector2(106, 42), 9, TextAnchor.UpperLeft, new Color(0.84f, 0.92f, 0.98f, 1f), true);
            visL.text = visSb.ToString().TrimEnd();

            // The total adds each listing's price once, regardless of its count; long avoids
            // overflow when many large prices are summed.
            long totalSales = 0; for (int si = 0; si < _stallListings.Count; si++) totalSales += _stallListings[si].price;
            var totV = _hud.MakeText(cPane, "TotVal", new Vector2(315, -66), new Vector2(106, 16), 9, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.52f, 1f), true);
            totV.text = $"{totalSales:N0} V";
            // Closing the window goes through SetOpen and leaves the listings and open state
            // untouched.
            MakePk2Btn(cPane, "BtnCloseStall", new Vector2(315, -84), new Vector2(106, 22), "Đóng gian hàng", () => { SetOpen("stall", false); _hud.ShowToast("Đã đóng Gian hàng cá nhân.", true); });

            // INLINE OVERLAY: Authentic Stall Confirm/Price Setup Window
            bool showPendingReg = _stallPendingDropInvIdx >= 0 && _stallPendingDropInvIdx < ch.inventory.Count;
            bool showEditListing = !showPendingReg && _stallEditListingIdx >= 0 && _stallEditListingIdx < _stallListings.Count;

            if (showPendingReg || showEditListing)
            {
                // The overlay covers the full frame with a translucent layer, and the centered
                // window sits on it, so it is drawn on top of everything created above.
                var ov = _hud.MakeBox(frm, "StallConfirmOverlay", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(450, 458), new Color(0f, 0f, 0f, 0.52f));
                var inWin = _hud.MakeBox(ov, "ConfirmWin", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(328, 160), new Color(0.06f, 0.065f, 0.075f, 0.99f), 0.5f);
                inWin.pivot = new Vector2(0.5f, 0.5f); if (bgB != null) { var iw = inWin.GetComponent<Image>(); iw.sprite = bgB; iw.type = Image.Type.Tiled; iw.color = Color.white; }
                AddInnerFrame(inWin, "interface/inventory/int_window_");
                var iHdr = _hud.MakeBox(inWin, "Hdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(8, -8), new Vector2(-16, 22), new Color(0.10f, 0.11f, 0.13f, 0.96f));
                var iT = _hud.MakeText(iHdr, "T", Vector2.zero, new Vector2(312, 22), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.65f, 1f), true); iT.fontStyle = FontStyle.Bold;
                iT.text = showPendingReg ? "Cửa sổ xác nhận đăng bán" : "Chỉnh sửa giá bày bán";

                // For an edit, the listing's invIdx is in range because invalid listings were
                // pruned at the start of this pass.
                var invEnt = showPendingReg ? ch.inventory[_stallPendingDropInvIdx] : ch.inventory[_stallListings[_stallEditListingIdx].invIdx];
                var eDef = wdb.GetItem(invEnt.itemId);
                // A new listing's suggested price is the item's price, or 10000 when it has none,
                // times 5 for sealed items or 2 otherwise, and never below 1000. A plain item
                // priced 3000 suggests 6000; an unpriced one suggests 20000.
                long initPrice = showPendingReg ? Math.Max(1000L, (eDef != null && eDef.price > 0 ? eDef.price : 10000L) * (eDef != null && eDef.sealTier > 0 ? 5L : 2L)) : _stallListings[_stallEditListingIdx].price;
                // maxQty is at least 1 even when the stack count is zero.
                int maxQty = Mathf.Max(1, invEnt.count);
                // A new listing defaults to the whole stack; an edit keeps its count clamped into
                // 1..maxQty in case the stack shrank.
                int initQty = showPendingReg ? maxQty : Mathf.Clamp(_stallListings[_stallEditListingIdx].count, 1, maxQty);

                var iBox = _hud.MakeBox(inWin, "IcBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -42), new Vector2(42, 42), new Color(0.03f, 0.035f, 0.045f, 0.98f));
                _hud.AddGoldBorder(iBox, new Color(0.62f, 0.56f, 0.34f, 0.92f));
                if (eDef != null) { var ic2 = _hud.MakeBox(iBox, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34, 34), Color.white, 0.5f); ic2.GetComponent<Image>().sprite = UiSp(eDef.icon + ".ddj"); ic2.GetComponent<Image>().preserveAspect = true; }
                var iName = _hud.MakeBox(inWin, "NmBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(66, -42), new Vector2(246, 22), new Color(0.04f, 0.042f, 0.052f, 0.96f));
                _hud.AddGoldBorder(iName, new Color(0.42f, 0.40f, 0.34f, 0.8f));
                var inT = _hud.MakeText(iName, "Nm", new Vector2(8, -2), new Vector2(230, 18), 10, TextAnchor.MiddleCenter, Color.white, true); inT.text = eDef != null ? eDef.name : "Vật phẩm";

                var pLbl = _hud.MakeText(inWin, "PLbl", new Vector2(66, -72), new Vector2(36, 22), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.93f, 0.85f, 1f), true); pLbl.text = "Giá:";
                _stallPriceInput = MakeInput(inWin, "PriceInp", new Vector2(102, -72), new Vector2(174, 22), "Nhập giá Vàng...", initPrice.ToString());
                _stallPriceInput.contentType = InputField.ContentType.IntegerNumber;
                var pUnit = _hud.MakeText(inWin, "PUnit", new Vector2(280, -72), new Vector2(36, 22), 10, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.52f, 1f), true); pUnit.text = "Vàng";

                _stallQtyInput = MakeInput(inWin, "QtyInp", new Vector2(16, -108), new Vector2(54, 22), "1", initQty.ToString());
                // The quantity field is locked for single items, since only 1 is possible.
                _stallQtyInput.contentType = InputField.ContentType.IntegerNumber; _stallQtyInput.interactable = maxQty > 1;
                var qUnit = _hud.MakeText(inWin, "QUnit", new Vector2(73, -108), new Vector2(40, 22), 9, TextAnchor.MiddleLeft, new Color(0.88f, 0.9f, 0.94f, 1f), true); qUnit.text = $"/{maxQty}";

                if (showPendingReg)
                {
                    MakePk2Btn(inWin, "BtnRegStall", new Vector2(138, -110), new Vector2(84, 24), "Đăng bán", () =>
                    {
                        // Invalid or non-positive price text keeps the suggested price; quantity
                        // text is clamped, so 50 with a stack of 20 lists 20, and unparsable text
                        // keeps the initial quantity.
                        long newPrice = initPrice; if (_stallPriceInput != null && long.TryParse(_stallPriceInput.text.Trim(), out long pr) && pr >= 1) newPrice = pr;
                        int newCount = initQty; if (_stallQtyInput != null && int.TryParse(_stallQtyInput.text.Trim(), out int qt)) newCount = Mathf.Clamp(qt, 1, maxQty);
                        // The listing records the slot and inventory index chosen by the drop
                        // along with the item id, which the pruning step later checks against the
                        // inventory.
                        _stallListings.Add(new StallListing { slotIdx = _stallPendingDropSlot, invIdx = _stallPendingDropInvIdx, itemId = invEnt.itemId, count = newCount, price = newPrice, name = eDef != null ? eDef.name : "Vật phẩm" });
                        // Both pending fields are reset so the overlay closes on the rebuild.
                        _stallPendingDropInvIdx = -1; _stallPendingDropSlot = -1;
                        RefreshStall();
                    }, null, 10, "interface/ifcommon/com_button.png");
                    MakePk2Btn(inWin, "BtnCancelReg", new Vector2(228, -110), new Vector2(84, 24), "Hủy bỏ", () => { _stallPendingDropInvIdx = -1; _stallPendingDropSlot = -1; RefreshStall(); }, null, 10, "interface/ifcommon/com_button.png");
                }
                else
                {
                    // The listing captured here is the one updated by the save handler.
                    var editItem = _stallListings[_stallEditListingIdx];
                    MakePk2Btn(inWin, "BtnSaveP", new Vector2(116, -110), new Vector2(64, 24), "Lưu", () => {
                        // Unparsable or non-positive price text leaves the price unchanged; a
                        // parsed quantity is clamped to 1..maxQty.
                        if (_stallPriceInput != null && long.TryParse(_stallPriceInput.text.Trim(), out long pr) && pr >= 1) editItem.price = pr;
                        if (_stallQtyInput != null && int.TryParse(_stallQtyInput.text.Trim(), out int qt)) editItem.count = Mathf.Clamp(qt, 1, maxQty);
                        _stallEditListingIdx = -1; RefreshStall();
                    }, null, 9, "interface/ifcommon/com_button.png");
                    // Removal reads _stallEditListingIdx at click time and then clears it so the
                    // overlay closes.
                    MakePk2Btn(inWin, "BtnRemP", new Vector2(184, -110), new Vector2(64, 24), "Gỡ bỏ", () => { _stallListings.RemoveAt(_stallEditListingIdx); _stallEditListingIdx = -1; RefreshStall(); }, null, 9, "interface/ifcommon/com_button.png");
                    MakePk2Btn(inWin, "BtnBackP", new Vector2(252, -110), new Vector2(60, 24), "Hủy", () => { _stallEditListingIdx = -1; RefreshStall(); }, null, 9, "interface/ifcommon/com_button.png");
                }
            }
        }
    }
}
