/*
 * Builds and drives part of the world HUD's windows: the two-tab help window, the generic
 * show/hide switch for the main windows, the inventory and reverse-return openers, an
 * equipment-change refresh hook, a draggable message-box frame, a coordinate formatter and a
 * sprite-based return button. Each window is a GameObject that is activated and moved to last
 * sibling so it draws on top, then handed to a Refresh method that redraws its contents. Toggle
 * first gives _menuFeatures the chance to claim a key and only then falls back to its own window
 * table. Help content is rebuilt from scratch on every refresh, so tab changes simply set _helpTab
 * and call RefreshHelpWindow again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        private void RefreshHelpWindow()
        {
            // Returns silently until the help body exists, so calls made before the window is
            // built have no effect.
            if (_helpBody == null) return;
            // The children of _helpBody are passed to ClearChildren before anything is built,
            // because every tab click calls this method again and the tabs, panel and buttons
            // below would otherwise stack on the old ones.
            ClearChildren(_helpBody);

            // Tabs
            MakeOptTabBtn(_helpBody, "HelpTab0", new Vector2(8f, -2f), new Vector2(154f, 24f),
                "Trợ giúp & Hướng dẫn", _helpTab == 0, () => { _helpTab = 0; RefreshHelpWindow(); },
                "interface/option/opt_long_tab_on.png", "interface/option/opt_long_tab_off.png", 11);
            // The second tab sits at x 168, just past the first tab's 8 + 154 = 162, and the bool
            // argument marks whichever one matches _helpTab as active.
            MakeOptTabBtn(_helpBody, "HelpTab1", new Vector2(168f, -2f), new Vector2(168f, 24f),
                "Hỗ trợ & Thoát kẹt", _helpTab == 1, () => { _helpTab = 1; RefreshHelpWindow(); },
                "interface/option/opt_long_tab_on.png", "interface/option/opt_long_tab_off.png", 11);

            // Shared background panel for both tabs, placed 28 units down so the 24-unit tab row
            // above it stays clear.
            RectTransform panel = _hud.MakeBox(_helpBody, "HelpPanel",
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -28f), new Vector2(444f, 314f), Color.white, 1f, false);
            // When the tiled sprite loads, it is shown at full white; otherwise the panel falls
            // back to a flat, nearly opaque dark colour so it is never left plain white.
            Sprite panelSp = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (panelSp != null)
            {
                panel.GetComponent<Image>().sprite = panelSp;
                panel.GetComponent<Image>().type = Image.Type.Tiled;
                panel.GetComponent<Image>().color = Color.white;
            }
            else
            {
                panel.GetComponent<Image>().color = new Color(0.08f, 0.085f, 0.095f, 0.98f);
            }
            AddEdgeFrame(panel, "interface/inventory/int_window_", 11f, 11f);

            // Character data is read once here, and only the support tab uses it. Any missing link
            // in the chain gives null, which that tab handles with its generic title.
            RensarenSavedCharacter c = _hud.World?.Stats?.CharData;

            if (_helpTab == 0)
            {
                // Hướng dẫn chi tiết
                Text guideTxt = _hud.MakeText(panel, "GuideText", new Vector2(16f, -14f), new Vector2(412f, 250f), 11, TextAnchor.UpperLeft, new Color(0.94f, 0.94f, 0.92f), true);
                guideTxt.supportRichText = true;
                guideTxt.lineSpacing = 1.24f;
                guideTxt.text = "<color=#ffd866><b>HƯỚNG DẪN NHANH CON ĐƯỜNG TƠ LỤA (RENSAREN 3D)</b></color>\n\n" +
                                "• <b>Di chuyển & Chiến đấu:</b> Chuột trái để di chuyển / chọn mục tiêu, <b>Space</b> tấn công, <b>1~0</b> dùng kỹ năng & thuốc, <b>Tab</b> bật Cuồng Nộ.\n" +
                                "• <b>Nhân vật & Trang bị:</b> Bấm <b>C</b> cộng điểm STR/INT, <b>I</b> xem Hành trang 3D, <b>K</b> học tuyệt kỹ & xem mô phỏng 3D.\n" +
                                "• <b>Giao thương & Giả kim:</b> Bấm <b>Y</b> cường hóa & khảm đá, <b>F</b> mở Tìm gian hàng, <b>F10</b> mở Item Mall.\n" +
                                "• <b>Cộng đồng & Tổ đội:</b> Bấm <b>P</b> quản lý Tổ đội, <b>E</b> Ghép tổ đội, <b>U</b> Bang hội, <b>L</b> Học viện, <b>Q</b> Nhiệm vụ.\n" +
                                "• <b>Camera:</b> Giữ chuột phải xoay góc nhìn, cuộn chuột phóng to/thu nhỏ (chỉnh trong <b>Tùy chọn → Đồ họa</b>).";

                // Nút mở Tùy chọn từ Help
                MakeOptionMidBtn(panel, "BtnOpenOptFromHelp", new Vector2(16f, -276f), new Vector2(130f, 24f), "Mở Tùy chọn", () =>
                {
                    // The help window is closed before options opens. _optDraft is reset to a
                    // clone of the applied settings, the same reset Toggle performs when it opens
                    // "option", because this path goes through SetWindowOpen and not Toggle.
                    SetWindowOpen("help", false);
                    _optDraft = _optApplied.Clone();
                    SetWindowOpen("option", true);
                }, 10);

                MakeOptionMidBtn(panel, "BtnCloseHelp", new Vector2(316f, -276f), new Vector2(112f, 24f), "Đóng", () =>
                {
                    SetWindowOpen("help", false);
                }, 10);
            }
            else
            {
                // Hỗ trợ & Thoát kẹt (SupInfo & Unstuck)
                RectTransform infoBox = _hud.MakeBox(panel, "SupInfo", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14f, -14f), new Vector2(416f, 58f), new Color(0.05f, 0.055f, 0.068f, 0.96f), 1f, false);
                _hud.AddGoldBorder(infoBox, new Color(0.55f, 0.48f, 0.28f, 0.85f));
                // Falls back to a fixed city name when there is no world or current city, so the
                // line below always has a location to show.
                string cityName = _hud.World?.CurrentCity?.name ?? "Trường An";
                // Only race 1 maps to the first label, and every other value, including a missing
                // character, gets the second.
                string raceName = (c != null && c.race == 1) ? "Châu Âu" : "Trung Hoa";
                // With no character data, the box shows a single generic line in place of the
                // name, level, server and location summary.
                _hud.MakeText(infoBox, "T", new Vector2(10f, -4f), new Vector2(396f, 50f), 10, TextAnchor.MiddleLeft, Color.white, true).text =
                    c != null ? $"<color=#ffd866><b>{c.characterName}</b></color> • Cấp <color=#88ff99>{c.level}</color> ({raceName}) • Máy chủ: <b>{c.serverName}</b>\nVị trí hiện tại: <color=#82dcff>{cityName}</color>  |  Lưu tự động: <color=#88ff99>Đang bật</color>" : "Trung tâm Hỗ trợ Silkroad 3D";

                // Nút lưu
                float bY = -86f;
                // Buttons are stacked from bY = -86 downward in 40-unit steps, giving -86, -126,
                // -166 and -206, so the fourth button ends at -236, above the close button at
                // -276.
                MakeOptionMidBtn(panel, "BtnSupSave", new Vector2(62f, bY), new Vector2(320f, 30f), "Lưu dữ liệu Nhân vật ngay lập tức", () =>
                {
                    // The confirmation toast is shown right after the Save call with no check of
                    // its outcome.
                    RensarenSaveProfileStore.Save();
                    _hud.ShowToast("Đã lưu toàn bộ dữ liệu nhân vật an toàn!", true);
                }, 10); bY -= 40f;

                // Nút thoát kẹt
                MakeOptionMidBtn(panel, "BtnSupUnstuck", new Vector2(62f, bY), new Vector2(320f, 30f), "Về Cổng Dịch Chuyển Thành (Thoát kẹt)", () =>
                {
                    // All windows are closed first, and the teleport runs only when a current city
                    // is known. Without one the button just closes the windows.
                    CloseAll();
                    if (_hud.World?.CurrentCity != null)
                    {
                        // Sends the player to the current city's id with a second argument of 0.
                        _hud.World.TeleportToCity(_hud.World.CurrentCity.id, 0);
                    }
                }, 10); bY -= 40f;

                // Nút Auto Bot
                MakeOptionMidBtn(panel, "BtnSupAutoPot", new Vector2(62f, bY), new Vector2(320f, 30f), "Mở bảng Auto Bot", () =>
                {
                    SetWindowOpen("help", false);
                    // "recover" is not in Toggle's own switch, so this opens something only if
                    // _menuFeatures claims that key; otherwise Toggle returns without doing
                    // anything.
                    Toggle("recover");
                }, 10); bY -= 40f;

                // Nút Reset HUD
                MakeOptionMidBtn(panel, "BtnSupResetHud", new Vector2(62f, bY), new Vector2(320f, 30f), "Đặt lại vị trí Giao diện & Cửa sổ (Mặc định)", () =>
                {
                    // Resets both the windows' positions and the HUD widgets' positions, so both
                    // groups go back together.
                    ResetAllWindowPositions();
                    _hud.ResetAllHudWidgetPositions();
                    _hud.ShowToast("Đã đặt lại vị trí toàn bộ Giao diện về mặc định!", true);
                }, 10);

                // The close button is centred here (x 166) instead of right-aligned as on the
                // guide tab, because that tab's left slot holds the options button.
                MakeOptionMidBtn(panel, "BtnCloseSup", new Vector2(166f, -276f), new Vector2(112f, 24f), "Đóng", () =>
                {
                    SetWindowOpen("help", false);
                }, 10);
            }
        }

        /// <summary>
        /// Called after equipment changes. It returns early when there is no character data, and
        /// otherwise redraws only the views that are currently visible.
        /// </summary>
        public void NotifyEquipmentChanged()
        {
            var sc = _hud?.World?.Stats?.CharData;
            if (sc == null) return;

            // The 3D preview is synced only while the inventory window is active, so a hidden
            // preview is not updated on every equipment change.
            if (_equipPreviewStage != null && _invWin != null && _invWin.activeSelf)
                _equipPreviewStage.SyncCharacter(sc, true);

            if (_invWin != null && _invWin.activeSelf)
                RefreshInventory();
            if (_charWin != null && _charWin.activeSelf)
                RefreshCharacter();
            // Windows owned by _menuFeatures get their own refresh, and the null-conditional skips
            // it when there is no _menuFeatures.
            _menuFeatures?.RefreshOpenWindows();
        }

        /// <summary>
        /// Always opens, never toggles. Each call sets the avatar mode and clears the selected
        /// equip slot to "", so no slot from a previous session stays highlighted.
        /// </summary>
        public void OpenInventory(bool avatarMode)
        {
            if (_invWin == null) return;
            _equipAvatarMode = avatarMode;
            _selectedEquipSlot = "";
            _invWin.SetActive(true);
            _invWin.transform.SetAsLastSibling();
            _equipPreviewStage?.SetVisible(true);
            RensarenAudioManager.Instance?.PlayUiOpen();
            RefreshInventory();
        }

        /// <summary>
        /// Keys claimed by _menuFeatures are passed to it and never reach the local switch. An
        /// unknown key that nobody handles leaves target null and returns with no sound and no
        /// change.
        /// </summary>
        public void Toggle(string key)
        {
            if (_menuFeatures != null && _menuFeatures.HandlesKey(key))
            {
                _menuFeatures.Toggle(key);
                return;
            }

            GameObject target = null;
            switch (key)
            {
                case "char": target = _charWin; break;
                case "inv": target = _invWin; break;
                case "skill": target = _skillWin; break;
                case "quest": target = _questWin; break;
                case "action": target = _actionWin; break;
                case "map": target = _mapWin; break;
                case "system": target = _sysWin; break;
                case "option": target = _optWin; break;
                case "help": target = _helpWin; break;
            }

            if (target == null) return;
            // The new state is the inverse of the current one, so calling this twice with the same
            // key opens and then closes the window.
            bool isOpen = !target.activeSelf;
            target.SetActive(isOpen);
            RensarenAudioManager.Instance?.PlayUiOpen();

            if (isOpen)
            {
                target.transform.SetAsLastSibling();
                RensarenLocalization.MarkUiDirty();
                // Opening the map always starts in world mode, with the reverse-return picker off,
                // no dungeon group expanded, and the inspected city set to the current city, or id
                // 1 when there is none.
                if (key == "map")
                {
                    _mapReverseReturnMode = false;
                    _mapRevDungeonGroupOpen = -1;
                    _mapInspectCityId = _hud.World?.CurrentCity?.id ?? 1;
                    _mapWorldMode = true;
                    _mapCityDetailMode = false;
                }
                if (key == "skill")
                    _skillPreviewStage?.SetVisible(true);
                if (key == "inv")
                    _equipPreviewStage?.SetVisible(true);
                if (key == "system")
                    _sysConfirmMode = 0;
                if (key == "option")
                {
                    // Opening options starts editing from a fresh clone of the applied settings,
                    // so edits left over from an earlier session are dropped, and it also clears
                    // any open dropdown.
                    _optDraft = _optApplied.Clone();
                    _optOpenDropdown = "";
                }
                // Only the opening path refreshes. Closing just hides the window and the 3D
                // preview stages that belong to the skill and inventory windows.
                RefreshWindow(key);
            }
            else
            {
                if (key == "skill")
                    _skillPreviewStage?.SetVisible(false);
                if (key == "inv")
                    _equipPreviewStage?.SetVisible(false);
            }
        }

        /// <summary>Khung hộp thoại kiểu msgbox: viền, tiêu đề, nút đóng và vùng nội dung.</summary>
        private GameObject BuildAuthenticMsgBoxFrame(
            string name, string title, Vector2 offset, Vector2 size,
            out RectTransform bodyRt, out Text titleTxt)
        {
            // The box is centred on the windows parent and shifted by offset. Its dark colour
            // stays in use only when neither tile sprite below can be loaded.
            RectTransform box = _hud.MakeBox(_windowsParent, name,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                offset, size, new Color(0.055f, 0.055f, 0.062f, 0.96f), 0.50f, false);
            Image boxImg = box.GetComponent<Image>();
            Sprite ifTile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png")
                           ?? UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            if (ifTile != null)
            {
                boxImg.sprite = ifTile;
                boxImg.type = Image.Type.Tiled;
                boxImg.color = new Color(0.88f, 0.88f, 0.9f, 0.97f);
            }

            // Local helper that picks between the stretching border maker and the fixed cap maker
            // for one border piece, both parented to the box.
            void cxv(string part, string spriteBase,
                     Vector2 amin, Vector2 amax, Vector2 apos, Vector2 szMoin, bool stretch)
            {
                if (stretch)
                    MakeMsgBoxVertexCapStretch(box.transform, part, spriteBase, amin, amax, apos, szMoin);
                else
                    MakeMsgBoxCapImageInParent(box.transform, part, spriteBase, amin, amax, apos, szMoin);
            }

            // The eight pieces use 16-unit corners. Top and bottom middles stretch between anchors
            // 0 and 1 with 16 trimmed at each end, and the sides stretch vertically the same way,
            // so the border follows any box size.
            cxv("TopL", "msgbox_window_left_up",  new Vector2(0f,1f), new Vector2(0f,1f), new Vector2(0f,-16f), new Vector2(16f,0f),   false);
            cxv("TopM", "msgbox_window_mid_up",   new Vector2(0f,1f), new Vector2(1f,1f), new Vector2(16f,-16f), new Vector2(-16f,0f),true);
            cxv("TopR", "msgbox_window_right_up", new Vector2(1f,1f), new Vector2(1f,1f), new Vector2(-16f,-16f),new Vector2(0f,0f),  false);
            cxv("SideL","msgbox_window_left_side", new Vector2(0f,0f),new Vector2(0f,1f), new Vector2(0f,16f),   new Vector2(16f,-16f),true);
            cxv("SideR","msgbox_window_right_side",new Vector2(1f,0f),new Vector2(1f,1f), new Vector2(-16f,16f), new Vector2(0f,-16f), true);
            cxv("BotL", "msgbox_window_left_down", new Vector2(0f,0f),new Vector2(0f,0f), new Vector2(0f,0f),    new Vector2(16f,16f),  false);
            cxv("BotM", "msgbox_window_mid_down",  new Vector2(0f,0f),new Vector2(1f,0f), new Vector2(16f,0f),   new Vector2(-16f,16f), true);
            cxv("BotR", "msgbox_window_right_down",new Vector2(1f,0f),new Vector2(1f,0f), new Vector2(-16f,0f),  new Vector2(0f,16f),  false);

            RectTransform hdr = _hud.MakeBox(box.transform, "Header", new Vector2(0f,1f), new Vector2(1f,1f),
                Vector2.zero, new Vector2(0f,26), new Color(0.08f, 0.08f, 0.09f, 0.55f), 1f, true);
            // These offsets override the size given to MakeBox. They stretch the header across the
            // box with 12 units of inset on each side and place it from 6 to 32 units below the
            // top edge, which is 26 tall.
            hdr.offsetMin = new Vector2(12f, -32f);
            hdr.offsetMax = new Vector2(-12f, -6f);

            GameObject titleGo = new GameObject("Title");
            titleGo.transform.SetParent(hdr, false);
            RectTransform trt = titleGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(22f, 0f); trt.offsetMax = new Vector2(-22f, 0f);
            titleTxt = titleGo.AddComponent<Text>();
            titleTxt.font = RensarenUiFactory.BoldFont;
            titleTxt.fontSize = 12;
            // Synthetic bold is applied only when there is no real bold font, so a font that is
            // already bold is not drawn bolder again.
            titleTxt.fontStyle = RensarenUiFactory.HasTrueBoldFont ? FontStyle.Normal : FontStyle.Bold;
            titleTxt.alignment = TextAnchor.MiddleCenter;
            titleTxt.color = new Color32(0xEF, 0xDA, 0xA4, 0xFF);
            titleTxt.raycastTarget = false;
            titleTxt.text = title;
            Outline tOut = titleGo.AddComponent<Outline>();
            tOut.effectColor = new Color(0f, 0f, 0f, 0.92f);
            tOut.effectDistance = new Vector2(0.8f, -0.8f);

            // Nút X đóng
            Sprite sxClose = UiSp("interface/ifcommon/com_windowclose.png")
                          ?? UiSp("interface/ifcommon/com_d_windowclose.png");
            // The close button is created only if one of the two close sprites loads; otherwise
            // the frame has no X.
            if (sxClose != null)
            {
                GameObject xGo = new GameObject("BtnClose");
                xGo.transform.SetParent(hdr, false);
                RectTransform xrt = xGo.AddComponent<RectTransform>();
                xrt.anchorMin = new Vector2(1f, 0.5f);
                xrt.anchorMax = new Vector2(1f, 0.5f);
                xrt.pivot = new Vector2(1f, 0.5f);
                xrt.anchoredPosition = new Vector2(-2f, 0f);
                xrt.sizeDelta = new Vector2(16f, 16f);
                Image xImg = xGo.AddComponent<Image>();
                xImg.sprite = sxClose;
                Button xBtn = xGo.AddComponent<Button>();
                xBtn.onClick.AddListener(() => { SetWindowOpen("help", false); });
            }

            // Stores the starting offset as this box's default position in _defaultWindowPos.
            _defaultWindowPos[box.gameObject] = offset;
            // The drag component goes on the header, not the box, so only the title bar starts a
            // drag, while it moves the whole box inside the windows parent.
            var drag = hdr.gameObject.AddComponent<RensarenDraggableWindow>();
            drag.Configure(box, _windowsParent as RectTransform, name);

            var frontMsg = box.gameObject.AddComponent<RensarenWindowBringToFront>();
            frontMsg.Configure(box);
            box.gameObject.AddComponent<RENSAREN.Core.BraviTraleWindowFitter>().Configure(box, _windowsParent as RectTransform, size, offset);

            GameObject body = new GameObject("Body");
            body.transform.SetParent(box.transform, false);
            bodyRt = body.AddComponent<RectTransform>();
            bodyRt.anchorMin = Vector2.zero; bodyRt.anchorMax = Vector2.one;
            // The body's top inset of 34 keeps content below the header, which ends 32 units down,
            // and it fills the rest with 12-unit side and 10-unit bottom margins. Callers place
            // content in bodyRt.
            bodyRt.offsetMin = new Vector2(12f, 10f); bodyRt.offsetMax = new Vector2(-12f, -34f);

            return box.gameObject;
        }

        /// <summary>
        /// Stores the inventory slot and item id for the reverse-return window to use and always
        /// starts outside map-picker mode before the refresh draws it.
        /// </summary>
        public void OpenReverseReturnModal(int invIdx, int itemId)
        {
            if (_revWin == null) return;
            _revInvIdx = invIdx;
            _revItemId = itemId;
            _revMapPickerMode = false;
            _revWin.SetActive(true);
            _revWin.transform.SetAsLastSibling();
            RensarenAudioManager.Instance?.PlayUiOpen();
            RefreshReverseReturnWindow();
        }

        /// <summary>Tọa độ hiển thị kiểu RENSAREN (X, Y) kèm tên vùng, hoặc tên thành nếu không có vùng.</summary>
        private static string FormatRensarenCoords(RENSAREN.Core.RensarenCityDef city, Vector3 pos)
        {
            // Returns an empty string when there is no city. pos.x and pos.z are divided by 1920
            // and added to the city origin, then shifted and scaled by 192. Example: originRx 135
            // and pos.x 960 give 135.5 and X = round(0.5 × 192) = 96.
            if (city == null) return "";
            float globalRx = city.originRx + pos.x / 1920f;
            float globalRy = city.originRy + pos.z / 1920f;
            int x = Mathf.RoundToInt((globalRx - 135f) * 192f);
            int y = Mathf.RoundToInt((globalRy - 92f) * 192f);

            string zone = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(city, pos);
            // A zone name, when one is found at that position, takes the place of the city name in
            // the label.
            if (!string.IsNullOrEmpty(zone))
                return $"{zone} (X:{x}, Y:{y})";

            return $"{city.name} (X:{x}, Y:{y})";
        }

        private Button MakeAuthenticReturnButton(Transform parent, string name, Vector2 pos, Vector2 size, string label, Color textCol, bool enabled, Action onClick, string tipTitle = null, string tipBody = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            // Each state's sprite is looked up first through AuthUiSp and then by its file path,
            // and any state may still end up null.
            Sprite normalSp = RensarenWorldHudUI.AuthUiSp("com_return_button") ?? UiSp("interface/ifcommon/com_return_button.png");
            Sprite hoverSp = RensarenWorldHudUI.AuthUiSp("com_return_button_focus") ?? UiSp("interface/ifcommon/com_return_button_focus.png");
            Sprite pressSp = RensarenWorldHudUI.AuthUiSp("com_return_button_press") ?? UiSp("interface/ifcommon/com_return_button_press.png");
            Sprite disabledSp = RensarenWorldHudUI.AuthUiSp("com_return_button_disable") ?? UiSp("interface/ifcommon/com_return_button_disable.png");

            Image img = go.AddComponent<Image>();
            // The ?? binds tighter than ?:, so an enabled button shows the normal sprite, and a
            // disabled one shows the disabled sprite or, failing that, the normal one.
            img.sprite = enabled ? normalSp : disabledSp ?? normalSp;
            img.type = Image.Type.Simple;
            // With a sprite, the tint stays white so the art shows as drawn. Without one, flat
            // brown or grey colours stand in for the enabled and disabled looks.
            img.color = normalSp != null ? Color.white : (enabled ? new Color(0.45f, 0.36f, 0.24f, 0.96f) : new Color(0.28f, 0.28f, 0.30f, 0.90f));
            img.raycastTarget = true;

            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.interactable = enabled;
            // Sprite swapping is turned on only when the normal sprite exists. Each missing state
            // sprite falls back along hover and then normal, so no state is left without a sprite.
            if (normalSp != null)
            {
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState
                {
                    highlightedSprite = hoverSp ?? normalSp,
                    pressedSprite = pressSp ?? hoverSp ?? normalSp,
                    selectedSprite = hoverSp ?? normalSp,
                    disabledSprite = disabledSp ?? normalSp
                };
            }
            // The click sound plays before the caller's action, and a null onClick plays only the
            // sound.
            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });

            GameObject txtGo = new GameObject("Text");
            txtGo.transform.SetParent(rt, false);
            RectTransform txtRt = txtGo.AddComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            txtRt.offsetMin = new Vector2(6f, 1f);
            txtRt.offsetMax = new Vector2(-6f, -1f);
            Text txt = txtGo.AddComponent<Text>();
            txt.font = RensarenUiFactory.DefaultFont;
            txt.fontSize = 11;
            txt.fontStyle = FontStyle.Normal;
            txt.alignment = TextAnchor.MiddleCenter;
            // Best fit lets long labels shrink from 11 down to 9 points within the button's 6-unit
            // side padding.
            txt.resizeTextForBestFit = true;
            txt.resizeTextMinSize = 9;
            txt.resizeTextMaxSize = 11;
            txt.color = enabled ? textCol : new Color(0.68f, 0.68f, 0.70f, 0.92f);
            txt.raycastTarget = false;
            txt.text = label;
            Outline txtOut = txtGo.AddComponent<Outline>();
            txtOut.effectColor = new Color(0f, 0f, 0f, 0.92f);
            txtOut.effectDistance = new Vector2(0.75f, -0.75f);

            // A tooltip is attached only when a title is given. A null body is shown as an empty
            // string.
            if (!string.IsNullOrEmpty(tipTitle))
            {
                RensarenHudSimpleTooltip tip = go.AddComponent<RensarenHudSimpleTooltip>();
                tip.Configure(_hud, () => tipTitle, () => tipBody ?? "");
            }

            return btn;
        }
    }
}
