/*
 * Rebuilds the grab-pet window from scratch on each call. It reads the character data from the
 * HUD's world stats, clears the content container, and draws one of three tabs chosen by
 * _petGrabTab: info, the pet's own item grid, or auto-loot settings. Almost every button handler
 * changes character data or window fields and then calls RefreshGrabPetWindow again, so the UI is
 * regenerated rather than patched in place. Settings edits live in draft fields that are reloaded
 * from character data only while _petSetupDraftDirty is false, so unsaved choices survive redraws
 * until confirmed or cancelled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using Object = UnityEngine.Object;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>Cửa sổ Thú nhặt đồ (Grab Pet): Thông tin/Hành trang/Cài đặt.</summary>
        private void RefreshGrabPetWindow()
        {
            // Nothing is drawn when there is no character data or no content root. The database
            // instance fetched here is used only by the inventory tab to resolve item definitions.
            var ch = _hud.World?.Stats?.CharData; var wdb = RensarenWorldDatabase.Instance; if (ch == null || _petGrabContent == null) return;
            // The pet inventory list is created on demand, so the tab caption and the slot loop
            // can read Count without a null check.
            if (ch.petInventory == null) ch.petInventory = new List<RensarenInvItemEntry>();
            // The companion controller's slot migration runs on the character before the owned
            // grab pets are collected below.
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            // The container is cleared before rebuilding, so this pass's controls replace the
            // previous ones.
            Clear(_petGrabContent);

            // Drafts are reloaded from saved character data only while no unconfirmed edit is
            // pending. Once a settings control sets the dirty flag, later refreshes keep the draft
            // values instead of overwriting them.
            if (!_petSetupDraftDirty) {
                _petDraftAutoGrab = ch.petAutoGrabEnabled; _petDraftGrabAll = ch.petGrabAllScope;
                _petDraftLootGold = ch.petLootGold; _petDraftLootEquip = ch.petLootEquip;
                _petDraftLootPotion = ch.petLootPotion; _petDraftLootMisc = ch.petLootMisc;
            }

            // The owned cos definitions of sub type "grab_pet" become the list of pets this window
            // can show and switch between.
            var ownedGrab = CollectOwnedCosBySubType(ch, "grab_pet", ch.activeGrabPetItemId);
            // The viewed pet falls back in order: the id viewed last time, then the summoned pet,
            // then the first owned pet, then null. For example, if the viewed id is 0 and the
            // active id is 5 and owned, pet 5 is selected.
            var selDef = ownedGrab.Find(d => d.id == _petGrabSelectedId) ?? ownedGrab.Find(d => d.id == ch.activeGrabPetItemId) ?? (ownedGrab.Count > 0 ? ownedGrab[0] : null);
            // The resolved id is written back, so a stale selection for a pet no longer owned is
            // replaced. It becomes 0 when nothing is owned.
            _petGrabSelectedId = selDef?.id ?? 0;
            // isActive means the viewed pet is the summoned one. It drives the portrait border
            // colour, the status text and whether the last command slot summons or unsummons.
            bool isActive = selDef != null && ch.activeGrabPetItemId == selDef.id;
            // The extension count picks the left bottom button of the info tab. The extend handler
            // rechecks the count at click time, adds 28 rental days, moves a set expiry to 28 days
            // after the later of the stored expiry and now, consumes one item and unsummons the
            // pet.
            int ext = CountItemByCode(ch, "ITEM_COS_P_EXTENSION");
            var comp = _hud.World?.CompanionCtrl;
            // When no pet is owned, a placeholder label is used, so the name box and inventory
            // header still have text.
            string name = selDef != null ? RensarenCompanionController.GetPetDisplayName(ch, selDef) : "Chưa có Thú nhặt đồ";

            // Each tab button stores its index, rebuilds the window and then reapplies the window
            // skins to the new controls. The three 110-pixel tabs sit at x 2, 113 and 224, one
            // pixel apart.
            MakeTabBtn(_petGrabContent, "GrabTab0", new Vector2(2, -2), new Vector2(110, 24), "Thông tin", _petGrabTab == 0, () => { _petGrabTab = 0; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            // The inventory tab caption shows the live entry count, so it updates on every
            // rebuild.
            MakeTabBtn(_petGrabContent, "GrabTab1", new Vector2(113, -2), new Vector2(110, 24), $"Hành trang ({ch.petInventory.Count})", _petGrabTab == 1, () => { _petGrabTab = 1; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            MakeTabBtn(_petGrabContent, "GrabTab2", new Vector2(224, -2), new Vector2(110, 24), "Cài đặt", _petGrabTab == 2, () => { _petGrabTab = 2; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);

            // The panel starts at y -26, just under the 24-pixel-tall tab row, and all three tabs
            // draw inside it.
            var cosPanel = _hud.MakeBox(_petGrabContent, "GrabCosPanel", new Vector2(0, 1), new Vector2(0, 1), new Vector2(1, -26), new Vector2(334, 358), new Color(0.055f, 0.06f, 0.072f, 0.98f));
            AddInnerFrame(cosPanel, "interface/inventory/int_window_");

            // The tiled background may fail to load. Each tab then falls back to a flat dark
            // colour.
            var pk2BgTile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (_petGrabTab == 0) {
                // Tab Thông tin
                // Bg01
                var bg01 = _hud.MakeBox(cosPanel, "Bg01", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -18), new Vector2(294, 322), Color.white);
                // Decorative layers disable raycasts so they do not swallow clicks meant for the
                // controls drawn over them.
                if (pk2BgTile != null) { var im = bg01.GetComponent<Image>(); im.sprite = pk2BgTile; im.type = Image.Type.Tiled; im.raycastTarget = false; }
                else { bg01.GetComponent<Image>().color = new Color(0.070f, 0.075f, 0.088f, 0.94f); bg01.GetComponent<Image>().raycastTarget = false; }

                // Framebg
                var fbox = _hud.MakeBox(cosPanel, "GFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(318, 342), Color.clear);
                // The frame box is transparent and exists only to carry the frame edges, so it
                // also passes clicks through.
                fbox.GetComponent<Image>().raycastTarget = false;
                AddInnerFrame(fbox, "interface/frame/frameg_wnd_");

                // Portrait Slot (36x36 PK2 style)
                var pbox = _hud.MakeBox(cosPanel, "Portrait", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -22), new Vector2(36, 36), new Color(0.040f, 0.045f, 0.058f, 0.96f));
                // A green border marks the viewed pet as currently summoned; a gold border means
                // it is still in the inventory.
                _hud.AddGoldBorder(pbox, isActive ? new Color(0.62f, 0.98f, 0.72f, 0.95f) : new Color(0.52f, 0.46f, 0.28f, 0.85f));
                if (selDef != null) {
                    var icImg = _hud.MakeBox(pbox, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30), Color.white, 0.5f);
                    // The controller-resolved portrait is preferred. If that sprite is missing,
                    // the item icon with the .ddj extension is used instead.
                    icImg.GetComponent<Image>().sprite = UiSp(RensarenCompanionController.ResolveCosPortraitIconPath(selDef, 1)) ?? UiSp(selDef.icon + ".ddj");
                    icImg.GetComponent<Image>().preserveAspect = true; icImg.GetComponent<Image>().raycastTarget = false;
                    // Switch the viewed pet if multiple pets owned
                    if (ownedGrab.Count > 1) {
                        // Switching only appears with two or more pets. From the first pet it
                        // jumps to the last, and from any other pet back to the first, so two pets
                        // simply alternate.
                        var btn = pbox.gameObject.AddComponent<Button>();
                        btn.onClick.AddListener(() => { _petGrabSelectedId = ((_petGrabSelectedId == ownedGrab[0].id) ? ownedGrab[ownedGrab.Count - 1].id : ownedGrab[0].id); RefreshGrabPetWindow(); });
                        // The tooltip text is built lazily from the captured character and
                        // definition, so it reflects the active id when hovered.
                        pbox.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Đổi Thú nhặt đồ đang xem", () => (ch.activeGrabPetItemId == selDef.id ? "Đã chọn" : "Chưa chọn") + $" — {selDef.name}");
                    }
                }

                // Name messagebox
                if (_petGrabRenaming && selDef != null) {
                    // The input is kept in a field so the save handler can read its text. It is
                    // prefilled with the current custom name, or an empty text when none is set.
                    _petGrabRenameInput = MakeInput(cosPanel, "GrabRenameInp", new Vector2(60, -28), new Vector2(180, 24), "Nhập tên Thú nhặt đồ...", ch.grabPetCustomName ?? "", "interface/pet/pt_messagebox.png");
                    // Custom names are capped at 18 characters by the input field.
                    _petGrabRenameInput.characterLimit = 18;
                    // Saving trims the text, stores it as the custom name, leaves rename mode and
                    // redraws, which brings back the read-only name box.
                    MakePk2Btn(cosPanel, "BtnSaveGrabName", new Vector2(244, -28), new Vector2(72, 24), "Lưu tên", () => { ch.grabPetCustomName = _petGrabRenameInput.text.Trim(); _petGrabRenaming = false; RefreshGrabPetWindow(); }, null, 10, "interface/ifcommon/com_mall_button.png");
                } else {
                    var nbox = _hud.MakeBox(cosPanel, "NameBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, -28), new Vector2(180, 24), Color.white);
                    var nImg = nbox.GetComponent<Image>();
                    nImg.sprite = UiSp("interface/pet/pt_messagebox.png");
                    // Without the messagebox sprite, a flat box with a gold border keeps the name
                    // readable.
                    if (nImg.sprite == null) { nImg.color = new Color(0.05f, 0.055f, 0.07f, 0.96f); _hud.AddGoldBorder(nbox, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
                    nImg.raycastTarget = false;
                    // The name is green when a pet is viewed and grey for the placeholder.
                    var ntxt = _hud.MakeText(nbox, "Name", new Vector2(8, -2), new Vector2(164, 20), 11, TextAnchor.MiddleCenter, selDef != null ? new Color(0.68f, 0.98f, 0.78f, 1f) : new Color(0.68f, 0.70f, 0.74f, 1f));
                    ntxt.fontStyle = FontStyle.Bold; ntxt.text = name;
                    // This only switches to rename mode; the next refresh draws the input and save
                    // button in this spot.
                    MakePk2Btn(cosPanel, "BtnMakeGrabName", new Vector2(244, -28), new Vector2(72, 24), "Đặt tên", () => { _petGrabRenaming = true; RefreshGrabPetWindow(); }, null, 10, "interface/ifcommon/com_mall_button.png");
                }

                // With no pet owned, the tab shows a hint and a mall button and returns early, so
                // no stats, commands or extend buttons are built. The tabs drawn above remain
                // usable.
                if (selDef == null) {
                    var msg = _hud.MakeText(cosPanel, "NoGrabPet", new Vector2(26, -108), new Vector2(282, 88), 11, TextAnchor.MiddleCenter, new Color(0.86f, 0.88f, 0.9f, 1f));
                    msg.text = "<color=#88ff99>Chưa sở hữu Thú nhặt đồ</color>\n\nSở hữu Khỉ Nhặt Đồ hoặc Thỏ Nhặt Đồ tại Item Mall (F10) để tự động chạy nhặt Vàng & Vật phẩm vào túi 28 ô!";
                    MakePk2Btn(cosPanel, "BtnMallGrabEmpty", new Vector2(90, -220), new Vector2(154, 26), "Mở Item Mall (F10)", () => { _hud.ToggleItemMallWindow(this); }, null, 10, "interface/ifcommon/com_button.png");
                    return;
                }

                // A non-positive stored rental length falls back to 28 days for the stats
                // computation.
                int rentalDays = ch.grabPetRentalDays > 0 ? ch.grabPetRentalDays : 28;
                // Stats are computed for a fixed level 1 with the value 1000. Only runSpeedMs is
                // shown below.
                var stats = RensarenCompanionController.ComputeAuthenticStats(selDef, 1, 1000, rentalDays); // level 1 player default

                // Overview Box (Timewnd)
                var ovBox = _hud.MakeBox(cosPanel, "TimeWnd", new Vector2(0, 1), new Vector2(0, 1), new Vector2(27, -72), new Vector2(280, 28), Color.white);
                var ovImg = ovBox.GetComponent<Image>(); ovImg.sprite = UiSp("interface/pet/pt_time.png");
                if (ovImg.sprite == null) { ovImg.color = new Color(0.060f, 0.065f, 0.080f, 0.96f); _hud.AddGoldBorder(ovBox, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
                ovImg.raycastTarget = false;
                _hud.MakeText(ovBox, "TimeLbl", new Vector2(8, -6), new Vector2(72, 16), 10, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.64f, 1f)).text = "Thời hạn";
                // The remaining-time text comes from the companion controller's formatter for this
                // character.
                _hud.MakeText(ovBox, "TimeVal", new Vector2(82, -6), new Vector2(188, 16), 10, TextAnchor.MiddleCenter, Color.white).text = $"Còn {RensarenCompanionController.FormatGrabPetRemainingTime(ch)}";

                _hud.MakeText(cosPanel, "NoStat", new Vector2(24, -120), new Vector2(286, 20), 11, TextAnchor.MiddleCenter, new Color(0.76f, 0.78f, 0.82f, 1f)).text = "<Không có chỉ số chiến đấu.>";

                var stTxt = _hud.MakeText(cosPanel, "GrabMeta", new Vector2(22, -148), new Vector2(290, 58), 10, TextAnchor.MiddleCenter, new Color(0.82f, 0.90f, 0.94f, 1f));
                // The auto-grab status reads the saved character flag, not the draft, so
                // unconfirmed settings changes do not appear here.
                stTxt.text = $"Thú nhặt đồ tự động  •  Tốc chạy: <color=#8ae6ff>{stats.runSpeedMs:0.0} m/s</color>\n" +
                             $"Trạng thái: " + (isActive ? "<color=#88ff99>Đang triệu hồi</color>" : "Trong hành trang") +
                             $"  •  Tự nhặt: " + (ch.petAutoGrabEnabled ? "<color=#88ff99>Đang Bật</color>" : "<color=#ff8878>Đang Tắt</color>") + "\n" +
                             $"Hành trang riêng: <color=#ffd866>{ch.petInventory.Count} / 28 ô</color>";

                // Cosball Command Row: Follow, Charm, Inv, Summon
                bool holding = comp != null && comp.GrabPetHoldPosition;
                // The four command slots are 37 pixels apart, at x 93, 130, 167 and 204.
                float cbX = 93;
                // The follow/hold flag lives on the companion controller, not on character data,
                // and the icon and label mirror it. Without a controller, the click only redraws.
                DrawPk2CosCmdSlot(cosPanel, "GrabCmdFollow", new Vector2(cbX, -230), "interface/animal/am_ctrl_window_front.png", holding ? "icon/action/cos_cmd_ai_hold.png" : "icon/action/cos_cmd_follower.png", holding ? "Đang Đứng yên (Del)" : "Đang Đi theo (Del)", "Nhấp để chuyển giữa Đi theo nhặt đồ và Đứng yên tại chỗ.", () => { if (comp != null) comp.GrabPetHoldPosition = !comp.GrabPetHoldPosition; RefreshGrabPetWindow(); }, holding);
                // Charm only plays an effect and does not redraw, since no shown state changes.
                DrawPk2CosCmdSlot(cosPanel, "GrabCmdCharm", new Vector2(cbX + 37, -230), "interface/animal/am_ctrl_window_middle.png", "icon/action/cos_cmd_charm.png", "Làm nũng", "Thú nhặt đồ làm động tác dễ thương bên cạnh chủ nhân.", () => { comp?.PlayActionEffect("charm"); }, false);
                // This does the same as the inventory tab button.
                DrawPk2CosCmdSlot(cosPanel, "GrabCmdInv", new Vector2(cbX + 74, -230), "interface/animal/am_ctrl_window_middle.png", "icon/action/cos_cmd_inventory.png", "Mở Hành trang 28 ô", "Xem và lấy các vật phẩm Thú nhặt đồ đã thu thập.", () => { _petGrabTab = 1; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, false);
                // If the viewed pet is active, it is unsummoned. Otherwise any enabled pet is
                // unsummoned first and then the viewed one is summoned, so switching pets always
                // goes through an unsummon.
                DrawPk2CosCmdSlot(cosPanel, "GrabCmdSum", new Vector2(cbX + 111, -230), "interface/animal/am_ctrl_window_end.png", isActive ? "icon/action/cos_cmd_unsummon.png" : "icon/action/cos_cmd_summon.png", isActive ? "Thu hồi Thú nhặt đồ" : "Triệu hồi Thú nhặt đồ", isActive ? "Thu hồi Thú nhặt đồ về lại hành trang." : "Triệu hồi Thú nhặt đồ ra bên trái nhân vật.", () => {
                    if (comp == null) return; if (ch.activeGrabPetItemId == selDef.id) comp.UnsummonCompanionPet(); else { if (comp.IsPetEnabled) comp.UnsummonCompanionPet(); comp.TrySummonCompanionPet(selDef.id); } RefreshGrabPetWindow();
                }, isActive);

                // Buttons: Extend or Settings, Mall
                if (ext > 0) MakePk2Btn(cosPanel, "BtnExtClock", new Vector2(26, -292), new Vector2(138, 26), $"Gia hạn +28 ngày (x{ext})", () => { if (CountItemByCode(ch, "ITEM_COS_P_EXTENSION") > 0) { ch.grabPetRentalDays += 28; if (ch.grabPetExpireUtcTicks > 0) ch.grabPetExpireUtcTicks = new DateTime(Math.Max(ch.grabPetExpireUtcTicks, DateTime.UtcNow.Ticks), DateTimeKind.Utc).AddDays(28).Ticks; RensarenWorldManager.ConsumeInventoryByCode(ch, "ITEM_COS_P_EXTENSION", 1); comp?.UnsummonCompanionPet(); } RefreshGrabPetWindow(); }, null, 9, "interface/ifcommon/com_button.png");
                else MakePk2Btn(cosPanel, "BtnQuickGrabSet", new Vector2(26, -292), new Vector2(138, 26), "Cài đặt tự nhặt", () => { _petGrabTab = 2; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, null, 10, "interface/ifcommon/com_button.png");
                // The mall button is drawn whichever left button was chosen above.
                MakePk2Btn(cosPanel, "BtnGrabMall", new Vector2(170, -292), new Vector2(138, 26), "Cửa hàng Thú (F10)", () => { _hud.ToggleItemMallWindow(this); }, null, 10, "interface/ifcommon/com_button.png");
            } else if (_petGrabTab == 1) {
                // Tab Hành trang
                var invBg = _hud.MakeBox(cosPanel, "InvBg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -18), new Vector2(294, 322), Color.white);
                // This uses the same tiled background with the same flat-colour fallback as the
                // info tab.
                if (pk2BgTile != null) { var im = invBg.GetComponent<Image>(); im.sprite = pk2BgTile; im.type = Image.Type.Tiled; im.raycastTarget = false; }
                else { invBg.GetComponent<Image>().color = new Color(0.070f, 0.075f, 0.088f, 0.94f); invBg.GetComponent<Image>().raycastTarget = false; }
                var invframe = _hud.MakeBox(cosPanel, "InvGFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(318, 342), Color.clear);
                invframe.GetComponent<Image>().raycastTarget = false;
                // This frame box is transparent, like the info tab's, and carries only the frame
                // edges.
                AddInnerFrame(invframe, "interface/frame/frameg_wnd_");
                var invInner = _hud.MakeBox(cosPanel, "InvInner", new Vector2(0, 1), new Vector2(0, 1), new Vector2(22, -26), new Vector2(290, 250), new Color(0.045f, 0.050f, 0.060f, 0.88f));
                // The inner box gives the grid and hint text a darker inset area.
                AddInnerFrame(invInner, "interface/option/opt_inner_box_");

                // Grabpet Name
                var infoNm = _hud.MakeText(cosPanel, "InvName", new Vector2(34, -32), new Vector2(266, 18), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f));
                // The header pairs the pet name with the entry count over the 28 displayed slots.
                infoNm.fontStyle = FontStyle.Bold; infoNm.text = $"{name}  ({ch.petInventory.Count}/28 ô)";

                // Lat outline
                var latOut = _hud.MakeBox(cosPanel, "LatOutline", new Vector2(0, 1), new Vector2(0, 1), new Vector2(37, -56), new Vector2(260, 152), new Color(0.030f, 0.032f, 0.040f, 0.96f));
                // The outline box holds the slot grid and frames it with lattice edges.
                RensarenWorldWindowsUI.AddLatticeOutline(latOut);
                // With worldPositionStays false, the grid takes its position from layout values
                // relative to the outline rather than keeping a world position.
                var gridGo = new GameObject("CosInvGrid"); gridGo.transform.SetParent(latOut, false);
                // Top-left anchors and pivot make the anchored position an offset from the
                // outline's top-left corner.
                var gRt = gridGo.AddComponent<RectTransform>(); gRt.anchorMin = new Vector2(0, 1); gRt.anchorMax = new Vector2(0, 1); gRt.pivot = new Vector2(0, 1);
                gRt.anchoredPosition = new Vector2(4, -4); gRt.sizeDelta = new Vector2(252, 144);
                // Seven fixed columns of 36-pixel cells give 252 by 144 pixels for four rows,
                // which matches sizeDelta exactly for 28 cells.
                var grid = gridGo.AddComponent<GridLayoutGroup>(); grid.cellSize = new Vector2(36, 36); grid.spacing = Vector2.zero; grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 7;

                // The four corner sprites are combined by row and column parity below to tile the
                // lattice.
                var slotUl = UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
                var slotUr = UiSp("interface/ifcommon/lattice_window/com_lattice_right_up.png");
                var slotDl = UiSp("interface/ifcommon/lattice_window/com_lattice_left_down.png");
                var slotDr = UiSp("interface/ifcommon/lattice_window/com_lattice_right_down.png");
                // Exactly 28 slots are always created. Entries beyond index 27 are not shown, and
                // empty slots stay as plain sockets.
                for (int i = 0; i < 28; i++) {
                    int colIdx = i % 7; int rowIdx = i / 7;
                    Sprite slotSp;
                    // Odd rows use the down sprites and odd columns the right sprites, with
                    // up-left as the fallback. For example, i = 8 gives column 1, row 1, so the
                    // down-right sprite.
                    if (rowIdx % 2 != 0) slotSp = (colIdx % 2 != 0) ? (slotDr ?? slotUl) : (slotDl ?? slotUl);
                    else slotSp = (colIdx % 2 != 0) ? (slotUr ?? slotUl) : slotUl;
                    Sprite socBg = slotSp;
                    var slot = new GameObject($"PetSlot_{i}"); slot.transform.SetParent(gridGo.transform, false);
                    // When no corner sprite loaded, a flat colour keeps the socket visible.
                    var sImg = slot.AddComponent<Image>(); sImg.sprite = socBg; sImg.color = socBg != null ? Color.white : new Color(0.060f, 0.065f, 0.075f, 0.96f);

                    // Only indices holding an entry get content. An entry whose item id does not
                    // resolve leaves its slot blank and without handlers.
                    if (i < ch.petInventory.Count) {
                        // The index is copied because a lambda capturing the for-loop variable
                        // would see its final value, 28.
                        int capturedSlot = i; var entry = ch.petInventory[i]; var idef = wdb.GetItem(entry.itemId);
                        if (idef != null) {
                            var ic = UiSp(idef.icon + ".ddj");
                            // The icon stretches over the slot with a 3-pixel inset and keeps its
                            // aspect ratio.
                            if (ic != null) { var icGo = new GameObject("Ic"); icGo.transform.SetParent(slot.transform, false); var icR = icGo.AddComponent<RectTransform>(); icR.anchorMin = Vector2.zero; icR.anchorMax = Vector2.one; icR.offsetMin = new Vector2(3, 3); icR.offsetMax = new Vector2(-3, -3); var icImg = icGo.AddComponent<Image>(); icImg.sprite = ic; icImg.preserveAspect = true; icImg.raycastTarget = false; }
                            // Quantity text is drawn only for stacks over 1, bottom-right with a
                            // dark outline.
                            if (entry.count > 1) { var qGo = new GameObject("Qty"); qGo.transform.SetParent(slot.transform, false); var qR = qGo.AddComponent<RectTransform>(); qR.anchorMin = Vector2.zero; qR.anchorMax = Vector2.one; qR.offsetMin = new Vector2(2, 2); qR.offsetMax = new Vector2(-3, -2); var q = qGo.AddComponent<Text>(); q.font = _font; q.fontSize = 9; q.fontStyle = FontStyle.Bold; q.alignment = TextAnchor.LowerRight; q.color = new Color(1f, 0.96f, 0.72f, 1f); q.text = entry.count.ToString(); q.raycastTarget = false; var qo = qGo.AddComponent<Outline>(); qo.effectColor = new Color(0f, 0f, 0f, 0.96f); qo.effectDistance = new Vector2(1, -1); }
                            // Restoring moves the entry at this index into the character
                            // inventory, raises the stats-changed event and rebuilds. The rebuild
                            // renumbers the slots, so later clicks use current indices.
                            Action restoreAct = () => { var moved = ch.petInventory[capturedSlot]; ch.petInventory.RemoveAt(capturedSlot); ch.inventory.Add(moved); _hud.World?.Stats?.OnStatsChanged?.Invoke(); RefreshGrabPetWindow(); };
                            // A left click only plays the UI click sound; moving an item needs a
                            // right click or double click.
                            slot.AddComponent<Button>().onClick.AddListener(() => RensarenAudioManager.Instance?.PlayUiClick());
                            var rClick = slot.AddComponent<RensarenPointerRightClick>();
                            rClick.OnRightClick = restoreAct;
                            // Right click and double click share one move action.
                            rClick.OnDoubleClick = restoreAct;
                            // The magic flag feeds the title styling and counts only a non-empty
                            // option list.
                            bool hasMagic = entry.magicOpts != null && entry.magicOpts.Count > 0;
                            string tipTitle = RensarenWorldWindowsUI.BuildItemTooltipTitle(idef, entry.optLevel, entry.count, hasMagic);
                            // The tooltip body appends a hint explaining how to move the item
                            // back.
                            string tipBody = RensarenWorldWindowsUI.BuildItemTooltipBody(ch, idef, false, entry.optLevel, entry.whitePct, entry.whiteStats, entry.magicOpts) + "\n<color=#88ff99>Nhấp chuột phải / nhấp đúp để chuyển về Hành trang nhân vật.</color>";
                            string tipSign = RensarenWorldWindowsUI.GetItemSignSpritePath(idef, entry.optLevel, entry.magicOpts);
                            // All tooltip strings are built once at draw time; the lambdas just
                            // return them.
                            slot.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tipTitle, () => tipBody, () => tipSign);
                        }
                    }
                }
                // The hint repeats the move gesture under the grid.
                _hud.MakeText(cosPanel, "InvTip", new Vector2(30, -220), new Vector2(274, 38), 9, TextAnchor.MiddleCenter, new Color(0.8f, 0.84f, 0.88f, 1f)).text = "Vật phẩm Thú nhặt đồ thu thập được sẽ lưu tại đây (28 ô).\nNhấp chuột phải hoặc nhấp đúp vào ô để chuyển về túi nhân vật.";
                // The page label is fixed at 1 / 1, since the grid shows a single page of 28.
                _hud.MakeText(cosPanel, "PageTxt", new Vector2(32, -296), new Vector2(120, 18), 10, TextAnchor.MiddleLeft, new Color(0.92f, 0.90f, 0.82f, 1f)).text = $"Trang: 1 / 1";
                // Moving everything iterates backwards, so RemoveAt never shifts entries still to
                // be visited. As a result, [A, B, C] is added to the character inventory as C, B,
                // A.
                MakePk2Btn(cosPanel, "BtnMoveAll", new Vector2(182, -292), new Vector2(126, 26), "Chuyển hết về túi", () => { for (int i = ch.petInventory.Count - 1; i >= 0; i--) { ch.inventory.Add(ch.petInventory[i]); ch.petInventory.RemoveAt(i); } _hud.World?.Stats?.OnStatsChanged?.Invoke(); RefreshGrabPetWindow(); }, null, 10, "interface/ifcommon/com_button.png");
            } else {
                // Tab Cài đặt
                var setupInner = _hud.MakeBox(cosPanel, "SetupInner", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -12), new Vector2(310, 332), new Color(0.050f, 0.055f, 0.068f, 0.94f));
                // The outer inner box frames the whole settings page.
                AddInnerFrame(setupInner, "interface/option/opt_inner_box_");

                // Setup Bg
                var setupBg = _hud.MakeBox(cosPanel, "SetupBg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -40), new Vector2(274, 286), Color.white);
                // This uses the same tiled background with the same flat-colour fallback as the
                // other tabs.
                if (pk2BgTile != null) { var im = setupBg.GetComponent<Image>(); im.sprite = pk2BgTile; im.type = Image.Type.Tiled; im.raycastTarget = false; }
                else { setupBg.GetComponent<Image>().color = new Color(0.070f, 0.075f, 0.088f, 0.94f); setupBg.GetComponent<Image>().raycastTarget = false; }

                var sTitle = _hud.MakeText(cosPanel, "SetupTitle", new Vector2(44, -16), new Vector2(246, 18), 11, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f));
                // The bold title heads the three option groups.
                sTitle.fontStyle = FontStyle.Bold; sTitle.text = "Cài đặt tự động nhặt đồ";

                // One tab sprite is shared by all three option groups.
                var optTabSp = UiSp("interface/option/opt_video_tab.png"); // Tab decorative widgets from PK2 settings skins

                // Every settings control below marks the draft as dirty, changes only its draft
                // field and redraws. Character data is untouched until confirm.
                var topGroup = MakePk2OptGroup(cosPanel, "GrpSwitch", 42, 66, 44, "Chức năng nhặt", optTabSp, out _);
                // On and Off are backed by one draft bool, so exactly one radio is shown as
                // selected.
                DrawPk2Radio(topGroup, "RadOn", new Vector2(16, -12), 110, "Bật", _petDraftAutoGrab, () => { _petSetupDraftDirty = true; _petDraftAutoGrab = true; RefreshGrabPetWindow(); });
                DrawPk2Radio(topGroup, "RadOff", new Vector2(148, -12), 110, "Tắt", !_petDraftAutoGrab, () => { _petSetupDraftDirty = true; _petDraftAutoGrab = false; RefreshGrabPetWindow(); });

                var scopeGroup = MakePk2OptGroup(cosPanel, "GrpScope", 118, 142, 44, "Phạm vi nhặt", optTabSp, out _);
                // The scope radios also share one bool: false means own drops only, true means all
                // drops.
                DrawPk2Radio(scopeGroup, "RadSelf", new Vector2(16, -12), 124, "Của bản thân", !_petDraftGrabAll, () => { _petSetupDraftDirty = true; _petDraftGrabAll = false; RefreshGrabPetWindow(); });
                DrawPk2Radio(scopeGroup, "RadAll", new Vector2(148, -12), 120, "Nhặt tất cả", _petDraftGrabAll, () => { _petSetupDraftDirty = true; _petDraftGrabAll = true; RefreshGrabPetWindow(); });

                var lootGroup = MakePk2OptGroup(cosPanel, "GrpItem", 194, 218, 58, "Loại vật phẩm", optTabSp, out _);
                // Each checkbox flips its own draft flag independently, so any combination,
                // including none, can be confirmed.
                DrawPk2Check(lootGroup, "ChkGold", new Vector2(14, -10), 76, "Vàng", _petDraftLootGold, () => { _petSetupDraftDirty = true; _petDraftLootGold = !_petDraftLootGold; RefreshGrabPetWindow(); });
                DrawPk2Check(lootGroup, "ChkEquip", new Vector2(96, -10), 86, "Trang bị", _petDraftLootEquip, () => { _petSetupDraftDirty = true; _petDraftLootEquip = !_petDraftLootEquip; RefreshGrabPetWindow(); });
                DrawPk2Check(lootGroup, "ChkPot", new Vector2(188, -10), 90, "Dược phẩm", _petDraftLootPotion, () => { _petSetupDraftDirty = true; _petDraftLootPotion = !_petDraftLootPotion; RefreshGrabPetWindow(); });
                // The misc checkbox sits on a second row inside the taller loot group.
                DrawPk2Check(lootGroup, "ChkMisc", new Vector2(14, -32), 260, "Vật phẩm khác (Đá Phép, Giả kim, Bùa)", _petDraftLootMisc, () => { _petSetupDraftDirty = true; _petDraftLootMisc = !_petDraftLootMisc; RefreshGrabPetWindow(); });

                // Confirm copies all six drafts into character data and clears the dirty flag, so
                // the next refresh reloads drafts from the now-saved values.
                MakePk2Btn(cosPanel, "BtnSetupOk", new Vector2(78, -296), new Vector2(84, 26), "Xác nhận", () => { ch.petAutoGrabEnabled = _petDraftAutoGrab; ch.petGrabAllScope = _petDraftGrabAll; ch.petLootGold = _petDraftLootGold; ch.petLootEquip = _petDraftLootEquip; ch.petLootPotion = _petDraftLootPotion; ch.petLootMisc = _petDraftLootMisc; _petSetupDraftDirty = false; RefreshGrabPetWindow(); }, null, 10, "interface/ifcommon/com_button.png");
                // Cancel clears the dirty flag without saving, so the next refresh overwrites the
                // drafts with the saved values, and it returns to the info tab.
                MakePk2Btn(cosPanel, "BtnSetupCancel", new Vector2(172, -296), new Vector2(84, 26), "Hủy bỏ", () => { _petSetupDraftDirty = false; _petGrabTab = 0; RefreshGrabPetWindow(); ApplyWindowsMenuSkins(); }, null, 10, "interface/ifcommon/com_button.png");
            }
        }
    }
}
