/*
 * Builds the mount and transport pages of the companion window from the saved character's data.
 * Each refresh method destroys everything under its content container and recreates it. The viewed
 * item is remembered between refreshes in _petMountSelectedId and _petTransportSelectedId. Buttons
 * change the character's active mount, transport and companion ids or the follow flag, then redraw
 * the page. The transport page also lists the trade cargo and hands selling and the trade window
 * to _owner and _hud.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Returns without drawing when there is no character data or no container. It migrates
        /// companion slots before reading the active mount id.
        /// </summary>
        private void RefreshMountWindow()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            if (ch == null || _petMountContent == null) return;
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            // Clears the old widgets first because every call rebuilds the whole panel; skipping
            // this would stack duplicate panels on top of each other.
            Clear(_petMountContent);

            // Gathers the owned items of subtype "mount_pet" and passes the currently ridden mount
            // id along with it.
            List<RensarenGameItemDef> ownedMounts = CollectOwnedCosBySubType(ch, "mount_pet", ch.activeMountItemId);
            // The viewed mount is chosen in order: the remembered selection if it is still owned,
            // then the ridden mount, then the first owned one, else null. Example: nothing
            // remembered (0), nothing ridden (0), two owned mounts: the first in the list is
            // shown.
            RensarenGameItemDef selDef = ownedMounts.Find(d => d.id == _petMountSelectedId) ?? ownedMounts.Find(d => d.id == ch.activeMountItemId) ?? (ownedMounts.Count > 0 ? ownedMounts[0] : null);
            // The choice is written back, or 0 when nothing is owned, so the next refresh starts
            // from a valid id.
            _petMountSelectedId = selDef != null ? selDef.id : 0;
            // Only true when the mount being viewed is the one being ridden; viewing another owned
            // mount while riding shows it as inactive.
            bool isActive = selDef != null && ch.activeMountItemId == selDef.id;

            RectTransform cosPanel = _hud.MakeBox(_petMountContent, "MntCosPanel", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(332, 308), new Color(0.055f, 0.060f, 0.072f, 0.98f));
            AddInnerFrame(cosPanel, "interface/inventory/int_window_");
            Sprite bgTileM = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            RectTransform mBg01 = _hud.MakeBox(cosPanel, "Bg01", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20f, -18f), new Vector2(292f, 272f), Color.white);
            if (bgTileM != null) { Image mi = mBg01.GetComponent<Image>(); mi.sprite = bgTileM; mi.type = Image.Type.Tiled; mi.raycastTarget = false; }
            else { mBg01.GetComponent<Image>().color = new Color(0.070f, 0.075f, 0.088f, 0.94f); mBg01.GetComponent<Image>().raycastTarget = false; }
            RectTransform gFrameM = _hud.MakeBox(cosPanel, "GFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(316, 292), new Color(0, 0, 0, 0));
            gFrameM.GetComponent<Image>().raycastTarget = false;
            AddInnerFrame(gFrameM, "interface/frame/frameg_wnd_");
            // With no mount owned, only a message and a button to the Item Mall are drawn, and the
            // method returns before any portrait or stats are built.
            if (selDef == null)
            {
                Text txt = _hud.MakeText(cosPanel, "NoMnt", new Vector2(24, -86), new Vector2(284, 80), 11, TextAnchor.MiddleCenter, new Color(0.86f, 0.88f, 0.9f, 1f), true);
                txt.text = "<color=#7ad8ff>Chưa sở hữu Thú cưỡi</color>\n\nSở hữu Kỳ Lân, Đà Điểu hoặc Thiên Mã tại Item Mall (F10) để di chuyển thần tốc!";
                MakePk2Btn(cosPanel, "BtnMallMnt", new Vector2(90, -196), new Vector2(152, 26), "Mở Item Mall (F10)", () => { _hud.ToggleItemMallWindow(this); });
                return;
            }
            RectTransform portrait = _hud.MakeBox(cosPanel, "Portrait", new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -24), new Vector2(36, 36), new Color(0.04f, 0.045f, 0.058f, 0.96f));
            // The portrait border is cyan for the ridden mount and dull gold for one that is only
            // owned.
            _hud.AddGoldBorder(portrait, isActive ? new Color(0.55f, 0.92f, 1f, 0.95f) : new Color(0.52f, 0.46f, 0.28f, 0.85f));
            Component iconImg = _hud.MakeBox(portrait, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30), Color.white, 0.5f); iconImg.GetComponent<Image>().preserveAspect = true; iconImg.GetComponent<Image>().raycastTarget = false; 
            // Tries the companion portrait path first and falls back to the item's own icon with
            // ".ddj" appended.
            iconImg.GetComponent<Image>().sprite = UiSp(RensarenCompanionController.ResolveCosPortraitIconPath(selDef, 1)) ?? UiSp(selDef.icon + ".ddj");

            // The portrait only becomes a clickable cycler when there is more than one mount to
            // cycle through.
            if (ownedMounts.Count > 1)
            {
                // Steps to the next mount and wraps around: with three mounts and the selection at
                // index 2, (2 + 1) % 3 = 0. If the selection is not found, FindIndex gives -1 and
                // the first mount is picked. The redraw goes through RefreshStableWindow.
                portrait.gameObject.AddComponent<Button>().onClick.AddListener(() => { _petMountSelectedId = ownedMounts[(ownedMounts.FindIndex(m => m.id == _petMountSelectedId) + 1) % ownedMounts.Count].id; RefreshStableWindow(); });
                portrait.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Đổi Thú cưỡi đang xem", () => "Nhấp chuột trái để có cái xem thông số và trang bị dòng Thú cưỡi khác trong túi!");
            }

            RectTransform nameBox = _hud.MakeBox(cosPanel, "NameBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(68, -30), new Vector2(236, 24), Color.white);
            Image nameImg = nameBox.GetComponent<Image>();
            nameImg.sprite = UiSp("interface/pet/pt_messagebox.png");
            // When the message-box sprite is missing, a plain dark fill with a gold border takes
            // its place.
            if (nameImg.sprite == null) { nameImg.color = new Color(0.05f, 0.055f, 0.07f, 0.96f); _hud.AddGoldBorder(nameBox, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
            nameImg.raycastTarget = false;
            Text nameTxt = _hud.MakeText(nameBox, "Name", new Vector2(8, -2), new Vector2(220, 20), 11, TextAnchor.MiddleCenter, new Color(0.74f, 0.94f, 1, 1f), true);
            nameTxt.fontStyle = FontStyle.Bold; nameTxt.text = selDef.name;

            // Stats are computed from the item definition and the character's level.
            RensarenCompanionController.RensarenCosAuthenticStats stats = RensarenCompanionController.ComputeAuthenticStats(selDef, ch.level, 1000, 28);
            // The HP gauge is full with "max / max" while the mount is ridden and empty with "0 /
            // max" otherwise; no live HP is read here.
            DrawCosStatGaugeRow(cosPanel, "RowMntHP", new Vector2(24, -76), "HP", "interface/pet/pt_hp.png", isActive ? 1f : 0f, isActive ? $"{stats.maxHp:N0} / {stats.maxHp:N0}" : $"0 / {stats.maxHp:N0} (Chưa cưỡi)", new Color(1f, 0.72f, 0.72f, 1f));

            Color lblC = new Color(0.90f, 0.85f, 0.72f, 1f);
            // Draws one label and value pair. The label sits at x1 and the bold value at x2. y is
            // negated because the boxes are anchored to the top-left corner. The value is white
            // unless a colour is given.
            void StatLine(float x1, float x2, float y, string l, string v, Color? valC = null) { Text t = _hud.MakeText(cosPanel, l, new Vector2(x1, -y), new Vector2(74f, 20f), 9, TextAnchor.MiddleLeft, lblC, false); Text val = _hud.MakeText(cosPanel, v, new Vector2(x2, -y), new Vector2(74f, 20f), 9, TextAnchor.MiddleLeft, valC ?? new Color(1f, 1f, 1f, 1f), true); val.fontStyle = FontStyle.Bold; }
            StatLine(32, 102, 124, "Cấp độ", stats.level.ToString());
            StatLine(32, 102, 148, "Đi bộ", $"{stats.walkSpeedMs:0.0} m/s");
            StatLine(32, 102, 172, "Chạy", $"{stats.runSpeedMs:0.0} m/s", new Color(0.55f, 1f, 0.65f, 1f));
            StatLine(174, 244, 124, "Né tránh", $"{stats.parryRate}");
            StatLine(174, 244, 148, "Loại", "Thú cưỡi");
            StatLine(174, 244, 172, "Trạng thái", isActive ? "Đang cưỡi" : "Trong túi", isActive ? new Color(0.55f, 1f, 0.65f, 1f) : new Color(0.82f, 0.84f, 0.88f, 1f));

            _hud.MakeText(cosPanel, "MntNote", new Vector2(26, -204), new Vector2(280, 34), 9, TextAnchor.MiddleCenter, new Color(0.76f, 0.82f, 0.88f, 1f), true).text = "Phím tắt <color=#ffd866>Home</color>: Xuống thú cưỡi nhanh.\nCó thể cưỡi song song cùng Thú chiến đấu & Thú nhặt đồ.";
            // If any mount is ridden, not only the viewed one, the click dismounts. Otherwise it
            // rides the viewed mount and clears the companion and transport ids, so this button
            // never leaves a mount and a transport active together. It then rebuilds the page.
            MakePk2Btn(cosPanel, "BtnRideToggle", new Vector2(82, -252), new Vector2(168, 26), isActive ? "Xuống thú cưỡi (Home)" : "Cưỡi thú ngay", () => { if (ch.activeMountItemId > 0) ch.activeMountItemId = 0; else { ch.activeMountItemId = selDef.id; ch.activeCosItemId = 0; ch.activeTransportItemId = 0; } RefreshMountWindow(); }, null, 10);
        }

        /// <summary>
        /// Follows the same clear, select and draw flow as the mount page. It adds live HP from the
        /// companion controller, a cargo gauge, a seven-slot cargo strip, a follow toggle and trade
        /// buttons.
        /// </summary>
        private void RefreshTransportWindow()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            if (ch == null || _petTransportContent == null) return;
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            Clear(_petTransportContent);

            List<RensarenGameItemDef> ownedTrans = CollectOwnedCosBySubType(ch, "transport_pet", ch.activeTransportItemId);
            // Selection fallback is the same as the mount page: remembered, then active transport,
            // then first owned, else null.
            RensarenGameItemDef selDef = ownedTrans.Find(d => d.id == _petTransportSelectedId) ?? ownedTrans.Find(d => d.id == ch.activeTransportItemId) ?? (ownedTrans.Count > 0 ? ownedTrans[0] : null);
            _petTransportSelectedId = selDef != null ? selDef.id : 0;
            bool isActive = selDef != null && ch.activeTransportItemId == selDef.id;
            // May be null when the world has no companion controller; the HP row then falls back
            // to computed stats.
            RensarenCompanionController comp = _hud.World?.CompanionCtrl;

            RectTransform cosPanel = _hud.MakeBox(_petTransportContent, "TransCosPanel", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(336, 346), new Color(0.055f, 0.060f, 0.072f, 0.98f));
            AddInnerFrame(cosPanel, "interface/inventory/int_window_");
            Sprite bgTileT = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            RectTransform tBg01 = _hud.MakeBox(cosPanel, "Bg01", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20f, -18f), new Vector2(296f, 310f), Color.white);
            if (bgTileT != null) { Image ti = tBg01.GetComponent<Image>(); ti.sprite = bgTileT; ti.type = Image.Type.Tiled; ti.raycastTarget = false; }
            else { tBg01.GetComponent<Image>().color = new Color(0.070f, 0.075f, 0.088f, 0.94f); tBg01.GetComponent<Image>().raycastTarget = false; }
            RectTransform gFrameT = _hud.MakeBox(cosPanel, "GFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(320, 330), new Color(0, 0, 0, 0));
            gFrameT.GetComponent<Image>().raycastTarget = false;
            AddInnerFrame(gFrameT, "interface/frame/frameg_wnd_");
            if (selDef == null)
            {
                Text txt = _hud.MakeText(cosPanel, "NoTrans", new Vector2(24, -88), new Vector2(288, 92), 11, TextAnchor.MiddleCenter, new Color(0.88f, 0.88f, 0.9f, 1f), true);
                txt.text = "<color=#ffd866>Chưa sở hữu Thú Thồ Hàng</color>\n\nMua Lạc Đà, Ngựa Thồ, Hỏa Ngưu tại Chủ chuồng ngựa hoặc Trâu / Tê Giác / Voi Trắng tại Item Mall (F10) để chở đặc sản đi buôn!";
                MakePk2Btn(cosPanel, "BtnMallTrans", new Vector2(92, -206), new Vector2(152, 26), "Mở Item Mall (F10)", () => { _hud.ToggleItemMallWindow(this); });
                return;
            }
            RectTransform portrait = _hud.MakeBox(cosPanel, "Portrait", new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -22), new Vector2(36, 36), new Color(0.04f, 0.045f, 0.058f, 0.96f));
            _hud.AddGoldBorder(portrait, isActive ? new Color(1f, 0.84f, 0.36f, 0.96f) : new Color(0.52f, 0.46f, 0.28f, 0.85f));
            Component iconImg = _hud.MakeBox(portrait, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30), Color.white, 0.5f); iconImg.GetComponent<Image>().preserveAspect = true; iconImg.GetComponent<Image>().raycastTarget = false; 
            iconImg.GetComponent<Image>().sprite = UiSp(RensarenCompanionController.ResolveCosPortraitIconPath(selDef, 1)) ?? UiSp(selDef.icon + ".ddj");

            if (ownedTrans.Count > 1)
            {
                portrait.gameObject.AddComponent<Button>().onClick.AddListener(() => { _petTransportSelectedId = ownedTrans[(ownedTrans.FindIndex(m => m.id == _petTransportSelectedId) + 1) % ownedTrans.Count].id; RefreshStableWindow(); });
                portrait.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Đổi Thú Thồ Hàng đang xem", () => "Nhấp chuột trái để đổi Lạc Đà, Ngựa Thồ, Hỏa Ngưu hoặc siêu thú Voi Trắng!");
            }

            RectTransform nameBox = _hud.MakeBox(cosPanel, "NameBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(68, -28), new Vector2(240, 24), Color.white);
            Image nameImg = nameBox.GetComponent<Image>();
            nameImg.sprite = UiSp("interface/pet/pt_messagebox.png");
            if (nameImg.sprite == null) { nameImg.color = new Color(0.05f, 0.055f, 0.07f, 0.96f); _hud.AddGoldBorder(nameBox, new Color(0.55f, 0.48f, 0.28f, 0.85f)); }
            nameImg.raycastTarget = false;
            Text nameTxt = _hud.MakeText(nameBox, "Name", new Vector2(8, -2), new Vector2(224, 20), 11, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.48f, 1f), true);
            nameTxt.fontStyle = FontStyle.Bold; nameTxt.text = selDef.name;

            // Unlike the mount page, the character itself is also passed to the stat computation.
            RensarenCompanionController.RensarenCosAuthenticStats stats = RensarenCompanionController.ComputeAuthenticStats(selDef, ch.level, 1000, 28, ch);
            // Live HP is used only when the transport is active and the controller reports a
            // positive maximum. Active with no live data shows full computed HP. Inactive shows 0.
            int? liveTrHp = (isActive && comp != null && comp.TransportMaxHp > 0) ? (int?)comp.TransportCurrentHp : (isActive ? stats.maxHp : 0);
            // The fill is current / max, clamped to 0..1, and Mathf.Max(1, ...) avoids dividing by
            // zero when max HP is 0. Example: 450 of 900 gives a half-filled gauge.
            DrawCosStatGaugeRow(cosPanel, "RowTrHP", new Vector2(24, -70), "HP", "interface/pet/pt_hp.png", isActive ? Mathf.Clamp01((float)liveTrHp.Value / Mathf.Max(1, stats.maxHp)) : 0f, isActive ? $"{liveTrHp.Value:N0} / {stats.maxHp:N0}" : $"0 / {stats.maxHp:N0} (Chưa triệu hồi)", new Color(1f, 0.72f, 0.72f, 1f));

            // Total cargo units drive both the gauge and the star rating. Example: 30 units
            // against a capacity of 60 fills the cargo bar halfway.
            int cargoUnits = RensarenJobTradeSystem.GetTotalCargoUnits(ch);
            int pctStars = RensarenJobTradeSystem.GetTradeStarRating(cargoUnits);
            DrawCosStatGaugeRow(cosPanel, "RowTrCargo", new Vector2(24, -98), "Hàng", "interface/pet/pt_hgp.png", Mathf.Clamp01((float)cargoUnits / Mathf.Max(1, stats.cargoMaxUnits)), $"{cargoUnits:N0} / {stats.cargoMaxUnits:N0} kiện ({RensarenJobTradeSystem.FormatStars(pctStars)})", new Color(1f, 0.92f, 0.54f, 1f));

            Color lblC = new Color(0.90f, 0.85f, 0.72f, 1f);
            void StatLine(float x1, float x2, float y, string l, string v, Color? valC = null) { Text t = _hud.MakeText(cosPanel, l, new Vector2(x1, -y), new Vector2(74f, 20f), 9, TextAnchor.MiddleLeft, lblC, false); Text val = _hud.MakeText(cosPanel, v, new Vector2(x2, -y), new Vector2(74f, 20f), 9, TextAnchor.MiddleLeft, valC ?? new Color(1f, 1f, 1f, 1f), true); val.fontStyle = FontStyle.Bold; }
            StatLine(28, 102, 134, "Cấp độ", stats.level.ToString());
            StatLine(28, 102, 156, "Đi bộ", $"{stats.walkSpeedMs:0.0} m/s");
            StatLine(28, 102, 178, "Chạy", $"{stats.runSpeedMs:0.0} m/s", new Color(0.55f, 1f, 0.65f, 1f));
            StatLine(178, 248, 134, "Khoang ô", $"{stats.cargoSlots} ô", new Color(1f, 0.9f, 0.48f, 1f));
            StatLine(178, 248, 156, "Loại", "Thú thồ hàng", new Color(1f, 0.84f, 0.44f, 1f));
            // An active transport shows whether it follows or stands still; an inactive one shows
            // that it is in the bag.
            StatLine(178, 248, 178, "Trạng thái", isActive ? (ch.transportFollowEnabled ? "Đi theo" : "Đứng yên") : "Trong túi", isActive ? new Color(0.55f, 1f, 0.65f, 1f) : new Color(0.82f, 0.84f, 0.88f, 1f));

            // Khoang hàng trên xe: 7 ô hiển thị đặc sản đã mua (giá mua + xuất xứ). Bán trực tiếp được tại
            // Thương nhân đặc sản.
            bool specialtyShopOpen = _owner != null && _owner.IsSpecialtyShopOpen();
            bool thiefDenOpen = _owner != null && _owner.IsThiefSpecialtyNpcActive();
            RectTransform cargoStrip = _hud.MakeBox(cosPanel, "TrCargoStrip", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -200), new Vector2(296, 48), new Color(0.040f, 0.045f, 0.056f, 0.96f));
            _hud.AddGoldBorder(cargoStrip, new Color(0.56f, 0.48f, 0.25f, 0.85f));
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // A null cargo list counts as empty, so the slot loop and the empty message work
            // without it.
            int cargoCount = ch.tradeCargo != null ? ch.tradeCargo.Count : 0;
            // Always draws seven slots at a 41-pixel stride (x = 6 + 41 * s). Slot 6 starts at 252
            // and ends at 289, inside the 296-wide strip. Cargo entries past the seventh get no
            // slot here.
            for (int s = 0; s < 7; s++)
            {
                RectTransform slot = _hud.MakeBox(cargoStrip, "CargoSlot_" + s, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6 + s * 41, 0), new Vector2(37, 37), new Color(0.080f, 0.085f, 0.100f, 0.96f), 0.5f);
                Sprite slotFr = UiSp("interface/ifcommon/com_slot.png");
                if (slotFr != null) { var si = slot.GetComponent<Image>(); si.sprite = slotFr; si.color = Color.white; }
                else _hud.AddGoldBorder(slot, new Color(0.42f, 0.38f, 0.24f, 0.78f));
                // Slots are filled in list order, so slot index s matches tradeCargo index s. The
                // sell call below relies on this.
                if (s < cargoCount)
                {
                    RensarenTradeCargoEntry entry = ch.tradeCargo[s];
                    RensarenGameItemDef cDef = db?.GetItem(entry.itemId);
                    // When the database is missing or does not know the item id, the slot stays an
                    // empty frame.
                    if (cDef != null)
                    {
                        Image cIc = _hud.MakeBox(slot, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(31, 31), Color.white, 0.5f).GetComponent<Image>();
                        cIc.sprite = UiSp(cDef.icon + ".ddj");
                        cIc.preserveAspect = true;
                        cIc.raycastTarget = false;
                        Text countTxt = _hud.MakeText(slot, "Q", Vector2.zero, Vector2.zero, 9, TextAnchor.LowerRight, new Color(1f, 0.96f, 0.70f, 1f), true);
                        countTxt.rectTransform.anchorMin = Vector2.zero; countTxt.rectTransform.anchorMax = Vector2.one; countTxt.rectTransform.offsetMin = new Vector2(1, 1); countTxt.rectTransform.offsetMax = new Vector2(-2, -1);
                        countTxt.fontStyle = FontStyle.Bold; countTxt.text = entry.count.ToString();
                        string originName = RensarenJobTradeSystem.GetCityShortName(entry.originCityId);
                        // The tooltip footer says the stack can be sold by clicking when the
                        // specialty shop is open, and otherwise suggests taking it to another
                        // city's merchant.
                        string footer = specialtyShopOpen ? "\n\n<color=#88ff99>Nhấp để bán kiện đặc sản này tại Thương nhân đặc sản!</color>" : "\n\n<color=#d0d8e4>Đưa tới Thương nhân đặc sản thành khác để bán thu lãi lớn!</color>";
                        string tipBody = $"Xuất xứ: <color=#82dcff>{originName}</color>\nSố lượng: <b>{entry.count:N0}</b> kiện • Giá mua: <color=#ffe46b>{entry.unitBuyPrice:N0} Vàng/kiện</color>" + footer;
                        RensarenHudSimpleTooltip cTip = slot.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                        // Stacks whose quality reaches TRADE_QUALITY_FINE get an extra tag in the
                        // tooltip title.
                        cTip.Configure(_hud, () => cDef.name + (entry.quality >= RensarenJobTradeSystem.TRADE_QUALITY_FINE ? "  <color=#ffe16b>[Cận phẩm]</color>" : "") + "\nXe thồ • Khoang trên xe", () => tipBody);
                        if (specialtyShopOpen)
                        {
                            // Copies the loop index so each click handler keeps its own slot;
                            // capturing s directly would make every handler see the value left
                            // after the loop ends.
                            int capCi = s;
                            slot.gameObject.AddComponent<Button>().onClick.AddListener(() => _owner.SellTradeCargoStackByIndex(capCi));
                        }
                    }
                }
            }
            // The empty-cargo text changes depending on whether the specialty shop is open.
            if (cargoCount == 0)
            {
                Text emp = _hud.MakeText(cargoStrip, "EmpCargo", new Vector2(6, 0), new Vector2(284, 48), 9, TextAnchor.MiddleCenter, new Color(0.84f, 0.86f, 0.90f, 0.92f), true);
                emp.text = specialtyShopOpen ? "Khoang hàng đang trống — Nhấp Đặc sản bên trái để chất lên xe!" : "Khoang Thú Thồ trống — Mua Đặc sản tại Thương nhân đặc sản để đi buôn!";
                emp.raycastTarget = false;
            }

            // If any transport is active the click recalls it. Otherwise it summons the viewed
            // one, clears the companion and mount ids, and turns following on. The button tint
            // also changes with the active state.
            MakePk2Btn(cosPanel, "BtnTrSummon", new Vector2(24, -256), new Vector2(140, 26), isActive ? "Thu hồi Thú thồ" : "Triệu hồi Thú thồ", () => {
                if (ch.activeTransportItemId > 0) { ch.activeTransportItemId = 0; }
                else { ch.activeTransportItemId = selDef.id; ch.activeCosItemId = 0; ch.activeMountItemId = 0; ch.transportFollowEnabled = true; }
                RefreshTransportWindow();
            }, new Color(isActive ? 1f : 0.76f, isActive ? 0.78f : 1f, isActive ? 0.70f : 0.82f, 1f), 10);
            // Flips the follow flag whether or not a transport is active, then rebuilds the page
            // so the label and status line update.
            MakePk2Btn(cosPanel, "BtnTrFollow", new Vector2(172, -256), new Vector2(140, 26), ch.transportFollowEnabled ? "Đặt Đứng yên (Fix)" : "Gọi Đi theo (Follow)", () => { ch.transportFollowEnabled = !ch.transportFollowEnabled; RefreshTransportWindow(); }, new Color(0.82f, 0.94f, 1f, 1f), 9);

            // Sell-all is offered only when the specialty shop is open and there is cargo.
            // Otherwise a single wider button opens the trade window.
            if (specialtyShopOpen && cargoCount > 0)
            {
                MakePk2Btn(cosPanel, "BtnTrSellAll", new Vector2(24, -292), new Vector2(140, 26), "Bán tất cả", () => _owner.SellAllTradeCargo(), new Color(0.76f, 1f, 0.82f, 1f), 10);
                MakePk2Btn(cosPanel, "BtnTrOpenTrade", new Vector2(172, -292), new Vector2(140, 26), "Bảng Giá (Phím J)", () => { _hud.ToggleTradeJobWindow(_owner); }, new Color(1f, 0.90f, 0.52f, 1f), 9);
            }
            else
            {
                MakePk2Btn(cosPanel, "BtnTrOpenTrade", new Vector2(68, -292), new Vector2(200, 26), "Mở Bảng Buôn Đặc Sản (Phím J)", () => { _hud.ToggleTradeJobWindow(_owner); }, new Color(1f, 0.90f, 0.52f, 1f), 10);
            }
        }

        /// <summary>
        /// Returns a fixed label: a generic member label for null data, one label for race 1 and
        /// another for every other race value.
        /// </summary>
        private string GetPlayerPartyRole(RensarenSavedCharacter ch)
        {
            if (ch == null) return "Thành viên";
            if (ch.race != 1) return "Hiệp Khách Trung Hoa";
            return "Chiến Binh / Pháp Sư";
        }
    }
}
