/*
 * Builds the inventory window from the character's data: the gold text, three page tabs, a
 * paperdoll of equipped items in either gear or avatar mode, and a grid of 32 bag cells for the
 * current page. RefreshInventory rebuilds everything from scratch on each call. It is postponed
 * while a drag is running, and it runs again from its own click handlers when the mode or the
 * selected slot changes. Cooldown visuals made for usable items are stored in _invCdSlots, and
 * UpdateInvCooldowns hands each stored entry to the HUD so it can redraw it. OpenInventoryForStall
 * places, shows and refreshes the window, and IsScreenPointOverInventory hit-tests it.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // Hành trang (inventory): Cooldown Mờ khi hồi chiêu (dùng vật phẩm) đồng bộ Phím tắt
        public void UpdateInvCooldowns()
        {
            // Does nothing while the window is hidden, when the HUD is missing, or when the
            // current build registered no cooldown cells.
            if (_invWin == null || !_invWin.activeSelf || _hud == null || _invCdSlots.Count == 0) return;
            for (int i = 0; i < _invCdSlots.Count; i++)
            {
                // Each entry pairs an item definition with the overlay, hand and text made for it
                // in RefreshInventory. The list is cleared with the grid on every rebuild, so
                // entries always belong to cells of the latest build.
                var entry = _invCdSlots[i];
                // The HUD works out the cooldown from the definition and updates the three visuals
                // in place.
                _hud.UpdateItemCooldownVisual(entry.def, entry.cdOverlay, entry.cdHand, entry.cdText);
            }
        }

        // ── Inventory ───────────────────────────────────────────────────────────

        private void RefreshInventory()
        {
            // While a drag is running the rebuild is skipped and _pendingRefreshInv is set
            // instead, so the request is kept rather than dropped.
            if (RensarenUiDragManager.IsDragging)
            {
                _pendingRefreshInv = true;
                return;
            }
            // Clearing the flag here marks any owed rebuild as done by this call.
            _pendingRefreshInv = false;

            // If the world, stats or character data is missing, the method ends before anything is
            // cleared, so the old contents stay on screen.
            var ch = _hud.World?.Stats?.CharData;
            if (ch == null) return;

            // Both roots are emptied, and _invCdSlots is cleared in the same step, so
            // UpdateInvCooldowns never reaches visuals from an earlier build.
            ClearChildren(_invPaperdollRoot);
            ClearChildren(_invGridParent);
            _invCdSlots.Clear();

            // N0 adds group separators and drops decimals, so gold 1234567 shows as 1,234,567 in a
            // culture that groups with commas.
            if (_invGoldText != null)
                _invGoldText.text = string.Format("{0:N0}", ch.gold);
            // The equipment preview is synced only while the window is visible.
            if (_equipPreviewStage != null && _invWin != null && _invWin.activeSelf)
            {
                _equipPreviewStage.SyncCharacter(ch, false);
            }

            // Tách sprite tab under + selected (Không có ô vuông cũ)
            Sprite tabOnSprite = UiSp("interface/ifcommon/com_tab_on.png");
            Sprite tabOffSprite = UiSp("interface/ifcommon/com_tab_off.png");
            // A missing disabled sprite falls back to the off sprite, so locked tabs still get a
            // graphic.
            Sprite tabDisableSprite = UiSp("interface/ifcommon/com_tab_disable.png") ?? tabOffSprite;
            // This one limit decides both which tabs count as unlocked and which grid cells are
            // drawn locked.
            int effectiveMaxSlots = RensarenWorldManager.GetEffectiveMaxInventorySlots(ch);

            // The page index is kept in 0..2 to match the three tabs of 32 cells each.
            _invPage = Mathf.Clamp(_invPage, 0, 2);
            for (int i = 0; i < 3; i++)
            {
                bool selected = (i == _invPage);
                // A page is unlocked when the limit goes past its first index. For example, with
                // 40 slots page 0 (40 > 0) and page 1 (40 > 32) are unlocked, and page 2 (40 > 64
                // is false) is not.
                bool unlocked = effectiveMaxSlots > i * 32;
                if (_invPageBgs[i] != null)
                {
                    // The selected tab always gets the on sprite, even when it is locked.
                    _invPageBgs[i].sprite = selected ? tabOnSprite : (unlocked ? tabOffSprite : tabDisableSprite);
                    if (_invPageBgs[i].sprite != null)
                    {
                        Vector4 border = _invPageBgs[i].sprite.border;
                        // Only sprites with a non-zero border switch to sliced drawing. Borderless
                        // sprites keep whatever image type they already had.
                        if (border.sqrMagnitude > 0.1f) _invPageBgs[i].type = Image.Type.Sliced;
                    }
                    // With a sprite, the tint only shows the lock state. Without one, solid
                    // fallback colors tell selected from unselected.
                    _invPageBgs[i].color = _invPageBgs[i].sprite != null
                        ? (unlocked ? Color.white : new Color(0.68f, 0.70f, 0.75f, 0.85f))
                        : (selected ? new Color(0.18f, 0.46f, 0.62f, 0.98f) : new Color(0.1f, 0.12f, 0.16f, 0.95f));
                }
                if (_invPageLbls[i] != null)
                    _invPageLbls[i].color = selected ? Color.white : (unlocked ? new Color(0.84f, 0.86f, 0.90f, 1f) : new Color(0.55f, 0.58f, 0.64f, 0.92f));
            }

            // Mỗi slot cách nhau 54px (ô 44px + khe 10px)

            // ====================================================================== BỘ GIÁP THIẾT BỊ PAPER DOLL 2 CỘT ======================================================================
            if (!_equipAvatarMode)
            {
                // Gear mode puts two columns at x 14 and 194. Weapon and shield are 54 px cells at
                // the top, and the other slots are 44 px cells on rows from y -92 down to -308.
                // The job suit sits below the right column at y -396, on the same row as the mode
                // toggle at x 14.
                BagSlot("weapon", "Vũ khí", "interface/equipment/equip_slot_weapon.png", ch.weaponId, new Vector2(14f, -16f), 54);
                BagSlot("shield", "Khiên", "interface/equipment/equip_slot_shield.png", ch.shieldId, new Vector2(184f, -16f), 54);
                BagSlot("head", "Mũ", "interface/equipment/equip_slot_helm.png", ch.headItemId, new Vector2(14f, -92f), 44);
                BagSlot("chest", "Áo giáp", "interface/equipment/equip_slot_mail.png", ch.chestItemId, new Vector2(14f, -146f), 44);
                BagSlot("hands", "Găng tay", "interface/equipment/equip_slot_gauntlet.png", ch.handsItemId, new Vector2(14f, -200f), 44);
                BagSlot("earring", "Khuyên tai", "interface/equipment/equip_slot_earring.png", ch.earringItemId, new Vector2(14f, -254f), 44);
                BagSlot("ring1", "Nhẫn trái", "interface/equipment/equip_slot_l_ring.png", ch.ring1ItemId, new Vector2(14f, -308f), 44);

                BagSlot("shoulder", "Giáp vai", "interface/equipment/equip_slot_shoulderguard.png", ch.shoulderItemId, new Vector2(194f, -92f), 44);
                BagSlot("legs", "Quần giáp", "interface/equipment/equip_slot_pants.png", ch.legsItemId, new Vector2(194f, -146f), 44);
                BagSlot("feet", "Giày", "interface/equipment/equip_slot_boots.png", ch.feetItemId, new Vector2(194f, -200f), 44);
                BagSlot("necklace", "Dây chuyền", "interface/equipment/equip_slot_necklace.png", ch.necklaceItemId, new Vector2(194f, -254f), 44);
                BagSlot("ring2", "Nhẫn phải", "interface/equipment/equip_slot_r_ring.png", ch.ring2ItemId, new Vector2(194f, -308f), 44);

                BagSlot("job_suit", "Trang phục Nghề nghiệp", "interface/equipment/equip_slot_specialdress.png", ch.jobSuitId, new Vector2(194f, -396f), 44);
            }
            else
            {
                // Avatar mode adds a caption box centered at the top, then lays out five avatar
                // slots whose rows step 60 px apart instead of 54.
                var avatarLbl = _hud.MakeBox(_invPaperdollRoot, "AvatarModeTag", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -14f), new Vector2(150f, 22f), new Color(0.06f, 0.08f, 0.14f, 0.88f), 1f, false);
                _hud.AddGoldBorder(avatarLbl, new Color(0.84f, 0.72f, 0.34f, 0.9f));
                var t = _hud.MakeText(avatarLbl, "Lbl", Vector2.zero, new Vector2(150f, 22f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.62f, 1f), true);
                t.fontStyle = FontStyle.Bold;
                t.text = "THỜI TRANG (AVATAR)";

                BagSlot("avatar_hat", "Mũ Thời trang", "interface/equipment/equip_slot_helm.png", ch.avatarHatId, new Vector2(14f, -92f), 44);
                BagSlot("avatar_dress", "Trang phục Thời trang", "interface/equipment/equip_slot_cloth.png", ch.avatarDressId, new Vector2(14f, -152f), 44);
                BagSlot("avatar_attach", "Phụ kiện Thời trang", "interface/equipment/equip_slot_extraneous01.png", ch.avatarAttachId, new Vector2(14f, -212f), 44);

                BagSlot("avatar_spirit", "Linh Hồn Ác Quỷ (Nasrun)", "interface/equipment/equip_slot_pandernt.png", ch.avatarSpiritId, new Vector2(194f, -92f), 44);
                BagSlot("avatar_flag", "Chiến Kỳ", "interface/equipment/equip_slot_plag.png", ch.avatarFlagId, new Vector2(194f, -152f), 44);

                // Nút kích hoạt chủ động Linh Hồn Ác Quỷ (Key N)
                if (ch.avatarSpiritId > 0)
                {
                    // This button is built only when a spirit item is equipped. Its awakened state
                    // and remaining time are read once per rebuild and default to false and 0 when
                    // stats are missing.
                    bool isAwk = _hud.World?.Stats?.IsNasrunAwakened ?? false;
                    float secLeftUi = _hud.World?.Stats?.NasrunRemainingSec ?? 0f;
                    // The button takes the x 194, y -396 cell, which the job suit slot uses in
                    // gear mode.
                    var nasrunBtnRt = new GameObject("NasrunAwakenBtn").AddComponent<RectTransform>();
                    nasrunBtnRt.SetParent(_invPaperdollRoot, false);
                    nasrunBtnRt.anchorMin = new Vector2(0f, 1f);
                    nasrunBtnRt.anchorMax = new Vector2(0f, 1f);
                    nasrunBtnRt.pivot = new Vector2(0f, 1f);
                    nasrunBtnRt.anchoredPosition = new Vector2(194f, -396f);
                    nasrunBtnRt.sizeDelta = new Vector2(44f, 44f);

                    var paperDollImg = nasrunBtnRt.gameObject.AddComponent<Image>();
                    paperDollImg.sprite = UiSp("interface/equipment/equip_slot_pandernt.png");
                    paperDollImg.color = paperDollImg.sprite != null ? Color.white : new Color(0.12f, 0.06f, 0.08f, 0.96f);
                    // The border is red-orange while awakened and gold otherwise.
                    _hud.AddGoldBorder(nasrunBtnRt, isAwk ? new Color(1f, 0.36f, 0.24f, 1f) : new Color(0.84f, 0.72f, 0.34f, 0.92f));

                    var iconRt = _hud.MakeBox(nasrunBtnRt, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false);
                    iconRt.offsetMin = new Vector2(4f, 4f);
                    iconRt.offsetMax = new Vector2(-4f, -4f);
                    var iconImg = iconRt.GetComponent<Image>();
                    // If the first icon sprite is missing, a second icon path is tried.
                    iconImg.sprite = UiSp("icon/skill/etc/mall_nasrun_eccentricdemon.png") ?? UiSp("icon/item/avatar/mall_avatar_m_nasrun.png");
                    iconImg.preserveAspect = true;
                    iconImg.raycastTarget = false;

                    var tagLbl = _hud.MakeText(nasrunBtnRt, "Tag", new Vector2(0, -29f), new Vector2(42f, 14f), 9, TextAnchor.LowerRight, isAwk ? new Color(1f, 0.92f, 0.42f, 1f) : new Color(0.9f, 0.94f, 1f, 1f), true);
                    tagLbl.fontStyle = FontStyle.Bold;
                    tagLbl.raycastTarget = false;
                    
                    // The remaining seconds are split into minutes and seconds. For 125.7 s, m = 2
                    // and s = FloorToInt(5.7) = 5, which shows as "2:05". The label is a snapshot
                    // that changes only when RefreshInventory runs again.
                    int m = Mathf.FloorToInt(secLeftUi / 60f);
                    int s = Mathf.FloorToInt(secLeftUi % 60f);
                    tagLbl.text = isAwk ? $"{m}:{s:00}" : "Phím N";

                    var btn = nasrunBtnRt.gameObject.AddComponent<Button>();
                    btn.onClick.AddListener(() =>
                    {
                        this.NotifyAvatarHatToggle();
                    });

                    var ttip = nasrunBtnRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    // The tooltip lambdas capture isAwk, m and s from this build, so the tooltip
                    // shows the values from the last rebuild, not a live countdown.
                    ttip.Configure(_hud,
                        () => isAwk ? "Ác Quỷ Giáng Thế (Đang kích hoạt)" : "Ác Quỷ Giáng Thế (Phím N)",
                        () => isAwk
                            ? $"Đang biến thân Ác Quỷ (+20% Sát thương • +10% Tốc độ • 1.2x kích thước).\nThời gian còn lại: {m} phút {s:00} giây.\n<color=#ffd866>Nhấp để hủy biến thân sớm.</color>"
                            : "Kỹ năng chủ động của Linh Hồn Ác Quỷ (Nasrun).\n• +20% Sát thương Vật lý & Phép\n• +10% Tốc độ di chuyển • Hóa thân Ác Quỷ 1.2x\n• Duy trì: 10 phút (Hồi 30 phút)\n<color=#88ff99>Nhấp hoặc bấm phím N để kích hoạt!</color>");
                }
            }

            string iconName = _equipAvatarMode ? "interface/equipment/equip_slot_equipment_button" : "interface/equipment/equip_slot_avata_button";
            var modeIconRt = new GameObject("EquipModeIcon").AddComponent<RectTransform>();
            modeIconRt.SetParent(_invPaperdollRoot, false);
            modeIconRt.anchorMin = new Vector2(0f, 1f);
            modeIconRt.anchorMax = new Vector2(0f, 1f);
            modeIconRt.pivot = new Vector2(0f, 1f);
            modeIconRt.anchoredPosition = new Vector2(14f, -396f);
            modeIconRt.sizeDelta = new Vector2(44f, 44f);

            var modeImg = modeIconRt.gameObject.AddComponent<Image>();
            modeImg.sprite = UiSp(iconName + ".png") ?? UiSp("interface/equipment/equip_slot_equipment_button.png");
            modeImg.color = Color.white;

            var modeBtn = modeIconRt.gameObject.AddComponent<Button>();
            modeBtn.targetGraphic = modeImg;
            // The button's state sprites are taken from the .ddj form of the same path.
            RensarenUiFactory.ApplyButtonSpriteState(modeBtn, iconName + ".ddj");
            // A click flips the mode and rebuilds at once, which replaces this button with a new
            // one.
            modeBtn.onClick.AddListener(() =>
            {
                this._equipAvatarMode = !this._equipAvatarMode;
                this.RefreshInventory();
            });

            var modeTtip = modeIconRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
            // Unlike the Nasrun tooltip, these lambdas read _equipAvatarMode when the tooltip is
            // shown, not when it is built.
            modeTtip.Configure(_hud, () => _equipAvatarMode ? "Bấm để chuyển sang Giáp Trang bị" : "Bấm để chuyển sang Thời trang Avatar", () => _equipAvatarMode ? "Chế độ xem: Giáp Trang bị" : "Chế độ xem: Thời trang Avatar");

            // ====================================================================== LƯỚI HÀNH TRANG 32 Ô MỖI TRANG ======================================================================
            Sprite bwTopLeft = UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            // Each cell picks one of four corner sprites. The cell is treated as top when (i / 4)
            // is even and as left when i % 4 is even. For example, i = 5 gives r = 1 and c = 1, so
            // it gets the bottom-right sprite.
            Sprite bwTopRight = UiSp("interface/ifcommon/lattice_window/com_lattice_right_up.png");
            Sprite bwBotLeft = UiSp("interface/ifcommon/lattice_window/com_lattice_left_down.png");
            Sprite bwBotRight = UiSp("interface/ifcommon/lattice_window/com_lattice_right_down.png");

            // The offset maps cells to absolute inventory indices, so page 2 starts at 64 and
            // covers indices 64..95.
            int pageOffset = Mathf.Clamp(_invPage, 0, 2) * 32;
            for (int i = 0; i < 32; i++)
            {
                int globalIdx = pageOffset + i;
                int r = i % 4;
                int c = (i / 4) % 2;
                bool isTopRow = (c % 2 == 0);
                bool isLeftCol = (r % 2 == 0);
                Sprite bwSprite = !isTopRow ? (!isLeftCol ? bwBotRight : bwBotLeft) : (!isLeftCol ? bwTopRight : bwTopLeft);
                // A missing corner sprite falls back to the top-left one. If that is also null,
                // the dark fallback color below is used.
                if (bwSprite == null) bwSprite = bwTopLeft;
                // A cell is locked when its absolute index reaches the effective slot limit.
                bool isLocked = globalIdx >= effectiveMaxSlots;

                var go = new GameObject($"BagSlot_{i}");
                go.transform.SetParent(_invGridParent, false);
                var img = go.AddComponent<Image>();
                img.sprite = bwSprite;
                img.color = isLocked
                    ? new Color(0.84f, 0.84f, 0.86f, 1f)
                    : (bwSprite != null ? Color.white : new Color(0.06f, 0.065f, 0.07f, 0.98f));

                if (isLocked)
                {
                    // If the first lock sprite is missing, the second one is tried.
                    Sprite lockSprite = UiSp("interface/pet/pt_block.png") ?? UiSp("interface/pet/pt_block02.png");
                    var lockGo = new GameObject("LockedSlotPlate");
                    lockGo.transform.SetParent(go.transform, false);
                    var rt = lockGo.AddComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = new Vector2(2f, 2f);
                    rt.offsetMax = new Vector2(-2f, -2f);
                    var lockImg = lockGo.AddComponent<Image>();
                    lockImg.sprite = lockSprite;
                    lockImg.color = lockSprite != null ? new Color(0.92f, 0.92f, 0.94f, 0.98f) : new Color(0.14f, 0.14f, 0.16f, 0.94f);
                    lockImg.preserveAspect = false;
                    lockImg.raycastTarget = false;

                    var ttip = go.AddComponent<RensarenHudSimpleTooltip>();
                    // A locked cell gets only its plate and this tooltip, then the loop moves on,
                    // so it never gets an item, click handler or drag component. The tooltip text
                    // uses globalIdx and effectiveMaxSlots captured for this cell.
                    ttip.Configure(_hud, () => "Ô Hành trang chưa mở khóa", () => $"pt_block.ddj mở khóa [Ô {globalIdx - 31}]\n<color=#aaaaaa>Hành trang hiện có: {Mathf.Max(0, effectiveMaxSlots - 31)} / 61 ô</color>");
                    continue;
                }
                // An unlocked cell past the end of the inventory list stays an empty lattice cell.
                // So does an entry whose item id has no definition, and neither gets any handlers.
                if (ch.inventory.Count > globalIdx && globalIdx >= 0)
                {
                    var entry = ch.inventory[globalIdx];
                    var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
                    if (def != null)
                    {
                        // Selection is stored as an absolute index, so the gold border appears
                        // only on the page that holds that index.
                        if (globalIdx == this._selectedInvIdx)
                        {
                            _hud.AddGoldBorder(go.GetComponent<RectTransform>(), new Color(0.96f, 0.88f, 0.36f, 0.95f));
                        }

                        Sprite iconSprite = UiSp(def.icon + ".ddj");
                        if (iconSprite != null)
                        {
                            var iconGo = new GameObject("Icon");
                            iconGo.transform.SetParent(go.transform, false);
                            var iconRt = iconGo.AddComponent<RectTransform>();
                            iconRt.anchorMin = Vector2.zero;
                            iconRt.anchorMax = Vector2.one;
                            iconRt.offsetMin = new Vector2(4f, 4f);
                            iconRt.offsetMax = new Vector2(-4f, -4f);
                            var iconImg = iconGo.AddComponent<Image>();
                            iconImg.sprite = iconSprite;
                            iconImg.color = Color.white;
                            iconImg.preserveAspect = true;
                            iconImg.raycastTarget = false;

                            // The seal effect is attached to the icon's rect, so it uses the same
                            // 4 px inset.
                            AttachSealSlotEffect(iconRt, def);
                        }

                        // Cooldown visuals are built only for the consumable slot or for sub-types
                        // containing POTION, CURE or SCROLL. Contains is case-sensitive, so
                        // "potion" in lower case does not match.
                        bool isRegenOrPotion = def.slot == "consumable" || def.subType.Contains("POTION") || def.subType.Contains("CURE") || def.subType.Contains("SCROLL");
                        if (isRegenOrPotion)
                        {
                            // 1. Mask mờ bên dưới (radial)
                            var cdOverlayGo = new GameObject("Cd").AddComponent<RectTransform>();
                            cdOverlayGo.SetParent(go.transform, false);
                            cdOverlayGo.anchorMin = Vector2.zero;
                            cdOverlayGo.anchorMax = Vector2.one;
                            cdOverlayGo.offsetMin = new Vector2(4f, 4f);
                            cdOverlayGo.offsetMax = new Vector2(-4f, -4f);
                            var cdOverlay = cdOverlayGo.gameObject.AddComponent<Image>();
                            // The overlay is a radial fill from the top, running
                            // counter-clockwise. It starts at fill 0, so nothing is dimmed until
                            // the HUD sets an amount.
                            cdOverlay.sprite = RensarenWorldHudUI.GetPureCircleMaskSprite();
                            cdOverlay.type = Image.Type.Filled;
                            cdOverlay.fillMethod = Image.FillMethod.Radial360;
                            cdOverlay.fillOrigin = (int)Image.Origin360.Top;
                            cdOverlay.fillClockwise = false;
                            cdOverlay.fillAmount = 0f;
                            cdOverlay.color = new Color(0f, 0f, 0f, 0.72f);
                            cdOverlay.raycastTarget = false;

                            // 2. Bàn tay chỉ xoay quanh trục tâm
                            var cdHandGo = new GameObject("CdHand").AddComponent<RectTransform>();
                            cdHandGo.SetParent(go.transform, false);
                            cdHandGo.anchorMin = new Vector2(0.5f, 0.5f);
                            cdHandGo.anchorMax = new Vector2(0.5f, 0.5f);
                            cdHandGo.pivot = new Vector2(0.5f, 0.0f); // Đẩy lên sát Y=0 cho trục pivot bàn tay quay quanh trục tâm 0,0
                            cdHandGo.anchoredPosition = Vector2.zero;
                            cdHandGo.sizeDelta = new Vector2(1.5f, 18f); // Bàn tay mảnh 1.5px
                            var cdHandImg = cdHandGo.gameObject.AddComponent<Image>();
                            cdHandImg.color = new Color(1f, 0.94f, 0.62f, 0.92f);
                            cdHandImg.raycastTarget = false;
                            // The hand starts hidden. Only the HUD update can show it.
                            cdHandGo.gameObject.SetActive(false);

                            // 3. Chữ sec đếm lùi bên trên
                            var cdText = _hud.MakeText(go.transform, "CdTxt", Vector2.zero, new Vector2(40, 16), 11, TextAnchor.MiddleCenter, Color.white, true);
                            cdText.raycastTarget = false;
                            var cdTxtRt = cdText.GetComponent<RectTransform>();
                            cdTxtRt.anchorMin = new Vector2(0.5f, 0.5f);
                            cdTxtRt.anchorMax = new Vector2(0.5f, 0.5f);
                            cdTxtRt.pivot = new Vector2(0.5f, 0.5f);
                            cdTxtRt.anchoredPosition = Vector2.zero; // Sec đếm nằm chính giữa ô
                            cdText.text = "";

                            // Registering the entry lets later UpdateInvCooldowns calls animate
                            // it. The call right after draws the current state at once, so a
                            // rebuild in the middle of a cooldown does not flash an undimmed cell.
                            _invCdSlots.Add((def, cdOverlay, cdHandGo, cdText));
                            _hud.UpdateItemCooldownVisual(def, cdOverlay, cdHandGo, cdText);
                        }

                        // Stack counts are drawn only above 1, so a single item shows no number.
                        if (entry.count > 1)
                        {
                            var qtyGo = new GameObject("Qty");
                            qtyGo.transform.SetParent(go.transform, false);
                            var qtyRt = qtyGo.AddComponent<RectTransform>();
                            qtyRt.anchorMin = Vector2.zero;
                            qtyRt.anchorMax = Vector2.one;
                            qtyRt.offsetMin = new Vector2(2f, 2f);
                            qtyRt.offsetMax = new Vector2(-4f, -2f);
                            var qtyTxt = qtyGo.AddComponent<Text>();
                            qtyTxt.font = _font;
                            qtyTxt.fontSize = 10;
                            qtyTxt.fontStyle = FontStyle.Bold;
                            qtyTxt.alignment = TextAnchor.LowerRight;
                            qtyTxt.color = new Color(1f, 0.96f, 0.72f, 1f);
                            qtyTxt.text = entry.count.ToString();
                            qtyTxt.raycastTarget = false;

                            // The outline draws a dark edge around the digits so they stay
                            // readable over bright icons.
                            var shadow = qtyGo.AddComponent<Outline>();
                            shadow.effectColor = new Color(0, 0, 0, 0.96f);
                            shadow.effectDistance = new Vector2(1.1f, -1.1f);
                        }

                        // globalIdx is declared inside the loop, so each cell's closures capture
                        // their own index.
                        Action openAction = () => this.OpenItemActionMenu(globalIdx);

                        var draggable = go.AddComponent<RensarenDraggableInvItemSlot>();
                        var button = go.AddComponent<Button>();
                        // Selecting a slot does a full rebuild, so the gold border moves to the
                        // new slot. The rebuild replaces the slot, so the second click of a double
                        // click lands on a new object; a click on the selected slot opens the menu.
                        button.onClick.AddListener(() => { if (this._selectedInvIdx == globalIdx) { openAction(); return; } this._selectedInvIdx = globalIdx; this.RefreshInventory(); });

                        // Right-click and double-click open the action menu directly, without
                        // going through selection.
                        var rc = go.AddComponent<RensarenPointerRightClick>();
                        rc.OnRightClick = openAction;
                        rc.OnDoubleClick = openAction;

                        bool hasMagicOpts = entry.magicOpts != null && entry.magicOpts.Count > 0;
                        var invTitle = BuildItemTooltipTitle(def, entry.optLevel, entry.count, hasMagicOpts);
                        var invBody = BuildItemTooltipBody(ch, def, false, entry.optLevel, entry.whitePct, entry.whiteStats, entry.magicOpts, entry.socketSlotCount, entry.socketStones);

                        // Thêm hướng dẫn thao tác cho chỉ tiêu Hành trang
                        if (this._npcWin != null && this._npcWin.activeSelf)
                        {
                            if (this._npcWinMode == NpcWinMode.Store)
                            {
                                // The sale value is sellPrice when positive, else price / 4 with a
                                // floor of 5, times the count (at least 1). The cast makes the
                                // multiply use long. For example, price 100 with count 3 gives 25
                                // × 3 = 75, and price 12 gives 12 / 4 = 3, which is raised to 5.
                                long gp = (long)(def.sellPrice > 0 ? def.sellPrice : Mathf.Max(5, def.price / 4)) * Mathf.Max(1, entry.count);
                                invBody += $"\n\n<color=#ffe46b>Kéo thả sang Cửa hàng để bán (+{gp:N0} Vàng)</color>";
                            }
                            else if (this._npcWinMode == NpcWinMode.Storage)
                            {
                                invBody += $"\n\n<color=#88e0ff>Kéo thả sang Kho chứa để cất vào kho</color>";
                            }
                        }
                        else if (this._menuFeatures != null && this._menuFeatures.IsAlchemyWindowOpen)
                        {
                            invBody += $"\n\n<color=#88ff99>Kéo thả vào ô Giả kim thuật để đặt vào ô</color>";
                        }

                        string signSprite = GetItemSignSpritePath(def, entry.optLevel, entry.magicOpts);
                        // Alchemy and talisman items cannot be dragged, but they still get the
                        // tooltip, click and menu.
                        bool canDrag = def.slot != "alchemy" && def.slot != "talisman";
                        // The draggable gets the absolute index and item id, plus the tooltip text
                        // built above, including any window hint.
                        draggable.Configure(_hud, this, globalIdx, def.id, iconSprite, canDrag, invTitle, invBody, signSprite);
                    }
                }
            }
        }

        // ── Public helper: mở Bag sang trái khi bắt đầu buôn bán ──────────────────────────
        public void OpenInventoryForStall()
        {
            if (_invWin == null) return;
            var rt = _invWin.GetComponent<RectTransform>();
            // The stall position is applied before the window is shown.
            if (rt != null) rt.anchoredPosition = new Vector2(236f, 12f);
            _invWin.SetActive(true);
            // Moving it to the last sibling draws it above its sibling windows.
            _invWin.transform.SetAsLastSibling();
            RefreshInventory();
        }

        public bool IsScreenPointOverInventory(Vector2 screenPos, Camera cam)
        {
            // A hidden or missing window never counts as a hit.
            if (_invWin == null || !_invWin.activeSelf) return false;
            var rt = _invWin.GetComponent<RectTransform>();
            // The camera is passed on to RectangleContainsScreenPoint. In Unity, a screen-space
            // overlay canvas uses null here.
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screenPos, cam);
        }
    }
}
