/*
 * Rebuilds the whole option window from scratch on every state change. It clears _optBody, draws
 * four main tab buttons and a tiled main panel, then fills that panel with one of four pages
 * chosen by _optMainTab, adds the bottom action buttons, and finally draws any open dropdown
 * popup. Most controls edit only _optDraft and then call RefreshOptionWindow again, so each click
 * leads to a full redraw rather than an in-place update. Confirm and Apply push the draft through
 * ApplyOptionToGame, and Cancel restores it from _optApplied. Dropdown state lives in
 * _optOpenDropdown and the _ddPopup fields: those fields are reset near the top of each rebuild
 * and read at the very end.
 */
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        private void RefreshOptionWindow()
        {
            // Without a body container there is nothing to draw into, so the rebuild is skipped
            // entirely.
            if (_optBody == null) return;
            // Every refresh recreates all widgets. Without this clear, each click would stack a
            // new copy of the window on top of the old one.
            ClearChildren(_optBody);

            Sprite tileA = UiSp("interface/ifcommon/bg_tile/com_bg_tile_a.png");
            // The B tile falls back to the A tile. If both are missing, tileB is null and each
            // panel below uses a flat dark color instead.
            Sprite tileB = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png") ?? tileA;

            // ==== 4 PK2 TABS ====
            string[] mainTabs = { RensarenLocalization.T("opt_tab_video", "Đồ họa"), RensarenLocalization.T("opt_tab_audio", "Âm thanh"), RensarenLocalization.T("opt_tab_keys", "Phím tắt"), RensarenLocalization.T("opt_tab_game", "Cài đặt") };
            // Tab buttons sit 125 px apart starting at x 18, so the four tabs land at x 18, 143,
            // 268 and 393, each 120 px wide.
            for (int i=0;i<mainTabs.Length;i++)
            {
                // The for-loop variable is shared by all iterations, so the index is copied here.
                // Otherwise every tab's click handler would see the final value of i.
                int capI = i;
                // Switching main tab also resets the video, key and game sub-tabs to 0, so each
                // page opens on its first sub-tab.
                MakeOptTabBtn(_optBody, "OptMainTab_" + i, new Vector2(18 + i*125, -4), new Vector2(120,24), mainTabs[i], _optMainTab == i, () => { _optMainTab = capI; _optVideoSubTab = 0; _optKeySubTab = 0; _optGameSubTab = 0; RefreshOptionWindow(); }, "interface/option/opt_long_tab_on.png", "interface/option/opt_long_tab_off.png", 11);
            }

            // The main panel sits 28 px below the tabs and is 676x386. Every page and the dropdown
            // popup are positioned relative to its top-left corner.
            RectTransform mainPanel = _hud.MakeBox(_optBody, "OptMainPanel", new Vector2(0,1), new Vector2(0,1), new Vector2(0,-28), new Vector2(676, 386), Color.white, 1f, false);
            Image mi = mainPanel.GetComponent<Image>(); if (tileB != null) { mi.sprite = tileB; mi.type = Image.Type.Tiled; mi.color = Color.white; } else { mi.color = new Color(0.08f,0.085f,0.095f,0.98f); }
            AddEdgeFrame(mainPanel, "interface/inventory/int_window_", 11, 11);

            // Records which dropdown is open before any dropdown is set up. The popup fields are
            // then cleared, so a popup is drawn at the end only if this rebuild fills them again.
            _ddActiveKey = _optOpenDropdown;
            _ddPopupPos = Vector2.zero; _ddPopupW = 150; _ddPopupChoices = null; _ddPopupSelected = 0; _ddPopupOnPick = null;

            // Values 0, 1 and 2 pick the video, audio and keys pages. Any other value falls
            // through to the game settings page.
            if (_optMainTab == 0)
            {
                // TAB 1 ĐỒ HỌA
                Sprite boxLag1 = UiSp("interface/option/opt_video_control_box2.png");
                // Box sprites are optional. Each box below checks for null and falls back to a
                // solid dark color.
                Sprite boxLag2 = UiSp("interface/option/opt_video_control_box3.png");
                Sprite keyLong = UiSp("interface/option/opt_key2_long.png");

                // A 324 px wide box placed at x 12. The brightness box at x 340 mirrors it, so the
                // two share the first row.
                RectTransform resBox = _hud.MakeBox(mainPanel, "ResBox", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -14), new Vector2(124+200, 32), Color.white, 1f, false);
                if (boxLag1 != null) resBox.GetComponent<Image>().sprite = boxLag1; else resBox.GetComponent<Image>().color = new Color(0.1f,0.11f,0.12f,0.96f);
                _hud.MakeText(resBox, "L", new Vector2(12, -6), new Vector2(142, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.95f,1f), true).text = "Độ phân giải";
                // Builds the resolution label list from the third element of each OptResolutions
                // tuple. The draft keeps the chosen array index, not the label text.
                string[] resLabels = new string[OptResolutions.Length]; for(int r=0;r<OptResolutions.Length;r++) resLabels[r]=OptResolutions[r].Item3;
                DrawOptComboBox(resBox, "res", new Vector2(160, -6), 154, resLabels[_optDraft.resIndex]);
                // The popup position is in mainPanel coordinates: box x 12 plus combo x 160 gives
                // 172, and box y -14 plus combo y -6 gives -20, moved down another 20 px to -40 so
                // the list opens just under the combo.
                SetupAbsoluteDropdownTraps("res", new Vector2(12f + 160f, -40f), 154f, resLabels, _optDraft.resIndex, (pick) => { _optDraft.resIndex = pick; RefreshOptionWindow(); });

                RectTransform brightBox = _hud.MakeBox(mainPanel, "BrightBox", new Vector2(0,1), new Vector2(0,1), new Vector2(340, -14), new Vector2(124+200, 32), Color.white, 1f, false);
                if (boxLag1 != null) brightBox.GetComponent<Image>().sprite = boxLag1; else brightBox.GetComponent<Image>().color = new Color(0.1f,0.11f,0.12f,0.96f);
                _hud.MakeText(brightBox, "L", new Vector2(12, -6), new Vector2(142, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.95f,1f), true).text = "Độ sáng";
                DrawOptComboBox(brightBox, "bright", new Vector2(160, -6), 154, OptBrightLabels[_optDraft.brightness]);
                SetupAbsoluteDropdownTraps("bright", new Vector2(340f + 160f, -40f), 154f, OptBrightLabels, _optDraft.brightness, (pick) => { _optDraft.brightness = pick; RefreshOptionWindow(); });

                RectTransform wmBox = _hud.MakeBox(mainPanel, "WinModeBox", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -50), new Vector2(652, 32), Color.white, 1f, false);
                if (boxLag2 != null) wmBox.GetComponent<Image>().sprite = boxLag2; else wmBox.GetComponent<Image>().color = new Color(0.1f,0.11f,0.12f,0.96f);
                _hud.MakeText(wmBox, "L", new Vector2(14, -6), new Vector2(138, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.95f,1f), true).text = "Chế độ màn hình";
                // The two check widgets form an exclusive pair over one bool. Clicking the
                // already-selected one writes the same value and only redraws.
                DrawPk2CheckWidget(wmBox, "ChkFull", new Vector2(162, -7), _optDraft.fullScreen, () => { _optDraft.fullScreen = true; RefreshOptionWindow(); });
                _hud.MakeText(wmBox, "LF", new Vector2(186, -6), new Vector2(130, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.94f,0.92f,1f), false).text = "Toàn màn hình";
                DrawPk2CheckWidget(wmBox, "ChkWin", new Vector2(328, -7), !_optDraft.fullScreen, () => { _optDraft.fullScreen = false; RefreshOptionWindow(); });
                _hud.MakeText(wmBox, "LW", new Vector2(352, -6), new Vector2(140, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.94f,0.92f,1f), false).text = "Chế độ cửa sổ";

                RectTransform camModeBox = _hud.MakeBox(mainPanel, "CamModeBox", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -86), new Vector2(652, 32), Color.white, 1f, false);
                if (boxLag2 != null) camModeBox.GetComponent<Image>().sprite = boxLag2; else camModeBox.GetComponent<Image>().color = new Color(0.1f,0.11f,0.12f,0.96f);
                _hud.MakeText(camModeBox, "L", new Vector2(14, -6), new Vector2(138, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.95f,1f), true).text = "Góc nhìn";
                // Each tuple holds a camera mode id, the x of its check widget, and its label. The
                // label is drawn 24 px to the right of the check.
                var camModes = new[] { (0, 162f, "Góc nhìn tự do"), (1, 328f, "Góc nhìn thứ 3"), (2, 484f, "Góc nhìn cố định") };
                foreach(var cm in camModes)
                {
                    // Copied into a local so each click handler keeps its own mode id.
                    int capM = cm.Item1;
                    DrawPk2CheckWidget(camModeBox, "ChkCam_"+capM, new Vector2(cm.Item2, -7), _optDraft.cameraViewMode == capM, () => { _optDraft.cameraViewMode = capM; RefreshOptionWindow(); });
                    _hud.MakeText(camModeBox, "LC_"+capM, new Vector2(cm.Item2 + 24, -6), new Vector2(132, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.94f,0.92f,1f), false).text = cm.Item3;
                }

                // Only sub-tab 0 selects the first video list. Any other _optVideoSubTab value
                // shows the second list.
                MakeOptTabBtn(mainPanel, "VSub0", new Vector2(12, -126), new Vector2(112+112, 26), "Đồ họa 1", _optVideoSubTab == 0, () => { _optVideoSubTab = 0; RefreshOptionWindow(); }, "interface/option/opt_video_tab_long01_on.png", "interface/option/opt_video_tab_long01_off.png", 10);
                MakeOptTabBtn(mainPanel, "VSub1", new Vector2(242, -126), new Vector2(112+112, 26), "Đồ họa 2", _optVideoSubTab == 1, () => { _optVideoSubTab = 1; RefreshOptionWindow(); }, "interface/option/opt_video_tab_long01_on.png", "interface/option/opt_video_tab_long01_off.png", 10);

                // The sub-frame starts 152 px down in mainPanel. The -152 offset in the popup math
                // below converts from this frame's coordinates to mainPanel coordinates.
                RectTransform subFrame = _hud.MakeBox(mainPanel, "VSubFrame", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -152), new Vector2(652, 220), Color.white, 1f, false);
                if (tileB != null) { subFrame.GetComponent<Image>().sprite = tileB; subFrame.GetComponent<Image>().type = Image.Type.Tiled; subFrame.GetComponent<Image>().color = new Color(0.86f,0.88f,0.9f,1f); }
                else { subFrame.GetComponent<Image>().color = new Color(0.06f,0.065f,0.075f,0.98f); }
                AddEdgeFrame(subFrame, "interface/inventory/int_window_", 11, 11);

                // Each tuple holds a dropdown key, a label, the choice labels, the current index
                // and a setter. Bool settings map to index 0 for false and to true for any other
                // index. The graphic quality setter also overwrites effectQuality with the same
                // index.
                var vidX = _optVideoSubTab == 0 ? new[] {
                    ("v_qual", "Chất lượng đồ họa", OptQualityLabels, _optDraft.graphicQuality, new System.Action<int>((x)=>{_optDraft.graphicQuality=x; _optDraft.effectQuality=x;})),
                    ("v_sight", "Tầm nhìn tổng", OptSightLabels, _optDraft.sightRange, new System.Action<int>((x)=>_optDraft.sightRange=x)),
                    ("v_csight", "Tầm nhìn nhân vật", OptNarrowLabels, _optDraft.charSight, new System.Action<int>((x)=>_optDraft.charSight=x)),
                    ("v_bsight", "Tầm nhìn khung cảnh", OptNarrowLabels, _optDraft.bgSight, new System.Action<int>((x)=>_optDraft.bgSight=x)),
                    ("v_shadow", "Chi tiết đổ bóng", OptShadowLabels, _optDraft.shadowDetail, new System.Action<int>((x)=>_optDraft.shadowDetail=x)),
                    ("v_efq", "Chất lượng hiệu ứng", OptTriLabels, _optDraft.effectQuality, new System.Action<int>((x)=>_optDraft.effectQuality=x)),
                    ("v_efm", "Hiển thị hiệu ứng", OptEffectModeLabels, _optDraft.effectMode, new System.Action<int>((x)=>_optDraft.effectMode=x)),
                    ("v_water", "Chi tiết mặt nước", OptTriLabels, _optDraft.waterDetail, new System.Action<int>((x)=>_optDraft.waterDetail=x)),
                    ("v_light", "Hiệu ứng ánh sáng", OptOnOffLabels, _optDraft.lightEffect?1:0, new System.Action<int>((x)=>_optDraft.lightEffect=x!=0)),
                    ("v_bloom", "Hiệu ứng Bloom", OptOnOffLabels, _optDraft.bloomEffect?1:0, new System.Action<int>((x)=>_optDraft.bloomEffect=x!=0)),
                } : new[] {
                    ("v_wref", "Phản chiếu mặt nước", OptOnOffLabels, _optDraft.waterReflect?1:0, new System.Action<int>((x)=>_optDraft.waterReflect=x!=0)),
                    ("v_ref", "Hiệu ứng phản chiếu", OptOnOffLabels, _optDraft.reflectEffect?1:0, new System.Action<int>((x)=>_optDraft.reflectEffect=x!=0)),
                    ("v_weath", "Hiệu ứng thời tiết", OptOnOffLabels, _optDraft.weatherEffect?1:0, new System.Action<int>((x)=>_optDraft.weatherEffect=x!=0)),
                    ("v_cloth", "Chuyển động vải động", OptOnOffLabels, _optDraft.waveCloth?1:0, new System.Action<int>((x)=>_optDraft.waveCloth=x!=0)),
                    ("v_sens", "Độ nhạy xoay Camera", OptSensLabels, _optDraft.camSensIdx, new System.Action<int>((x)=>_optDraft.camSensIdx=x)),
                    ("v_vsync", "Đồng bộ khung (VSync)", OptOnOffLabels, _optDraft.vsyncOn?1:0, new System.Action<int>((x)=>_optDraft.vsyncOn=x!=0))
                };

                for (int i = 0; i < vidX.Length; i++)
                {
                    var iv = vidX[i];
                    // Entries fill a two-column grid left to right. With 10 entries that makes 5
                    // rows, and with 6 entries it makes 3.
                    int col = i % 2;
                    int row = i / 2;
                    float rx = col == 0 ? 12f : 330f;
                    // Rows are 34 px apart. Entry 5 is col 1, row 2, which gives rx 330 and ry -14
                    // - 68 = -82.
                    float ry = -14 - (float)row * 34f;

                    RectTransform w = _hud.MakeBox(subFrame, "VS_" + iv.Item1, new Vector2(0,1), new Vector2(0,1), new Vector2(rx, ry), new Vector2(310, 28), Color.white, 1f, false);
                    // Without the sprite, a dark fill with a grey border stands in for it.
                    if (keyLong != null) w.GetComponent<Image>().sprite = keyLong;
                    else { w.GetComponent<Image>().color = new Color(0.09f,0.095f,0.11f,0.96f); _hud.AddGoldBorder(w, new Color(0.35f,0.35f,0.36f,0.7f)); }
                    _hud.MakeText(w, "L", new Vector2(10, -4), new Vector2(142, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.94f,0.94f,1f), false).text = iv.Item2;
                    
                    // A stored index outside the label range is shown as the nearest valid label,
                    // without changing the draft.
                    int curV = Mathf.Clamp(iv.Item4, 0, iv.Item3.Length-1);
                    DrawOptComboBox(w, iv.Item1, new Vector2(156, -4), 146, iv.Item3[curV]);
                    
                    // Expand popup above for the lower rows, otherwise drop down below
                    float popH = iv.Item3.Length * 20 + 2;
                    // Converts to mainPanel space: frame y -152 plus row y minus 4. For row 0 this
                    // is -152 - 14 - 4 = -170.
                    float popY = -152f + ry - 4f;
                    // Rows 3 and up open upward by the popup height plus 1, so the list stays
                    // inside the frame. Lower rows drop 21 px below the combo: row 0 gives -191,
                    // and row 3 with three choices gives -272 + 63 = -209. Only the first video
                    // list reaches row 3.
                    float popYAdj = (row >= 3) ? popY + popH + 1f : popY - 21f;
                    // The x is the frame x 12, plus the column x, plus the combo offset 156. These
                    // setters do not redraw by themselves; the popup click handler does that after
                    // invoking them.
                    SetupAbsoluteDropdownTraps(iv.Item1, new Vector2(12f + rx + 156f, popYAdj), 146f, iv.Item3, curV, iv.Item5);
                }
            }
            else if (_optMainTab == 1)
            {
                // Three audio panels spaced 88 px apart. Each gets a setter for its step and
                // another for its mute flag in the draft.
                DrawOptAudioPanel(mainPanel, -16, "Âm lượng nhạc nền (BGM)", _optDraft.bgmStep, _optDraft.bgmMute, s => _optDraft.bgmStep = s, m => _optDraft.bgmMute = m);
                DrawOptAudioPanel(mainPanel, -104, "Âm lượng hiệu ứng (SFX)", _optDraft.sfxStep, _optDraft.sfxMute, s => _optDraft.sfxStep = s, m => _optDraft.sfxMute = m);
                DrawOptAudioPanel(mainPanel, -192, "Âm lượng môi trường", _optDraft.ambStep, _optDraft.ambMute, s => _optDraft.ambStep = s, m => _optDraft.ambMute = m);

                // The auxiliary strip sits below the third audio panel, which starts at -192.
                RectTransform aux = _hud.MakeBox(mainPanel, "AudAux", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -284), new Vector2(650, 52), Color.white, 1f, false);
                if (tileB != null) { aux.GetComponent<Image>().sprite = tileB; aux.GetComponent<Image>().type = Image.Type.Tiled; aux.GetComponent<Image>().color = new Color(0.86f,0.88f,0.9f,1f); }
                else { aux.GetComponent<Image>().color = new Color(0.08f,0.085f,0.095f,0.96f); }
                AddEdgeFrame(aux, "interface/option/opt_inner_box_", 11, 11);
                // This check flips the same otherVoice field as the voice row on the game page's
                // last sub-tab, so both always show one draft value.
                DrawPk2CheckWidget(aux, "ChkVoice", new Vector2(16, -17), _optDraft.otherVoice, () => { _optDraft.otherVoice = !_optDraft.otherVoice; RefreshOptionWindow(); });
                _hud.MakeText(aux, "LV", new Vector2(40, -16), new Vector2(360, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.94f,0.9f,1f), false).text = "Bật giọng nói nhân vật & hiệu ứng võ công (PK2)";
                // Plays the UI click only when an audio manager instance exists. It changes no
                // option.
                MakeOptionMidBtn(aux, "BtnTestSfx", new Vector2(520, -14), new Vector2(114, 24), "Nghe thử SFX", () => { if (RensarenAudioManager.Instance != null) RensarenAudioManager.Instance.PlayUiClick(); }, 10);
            }
            else if (_optMainTab == 2)
            {
                // TAB KEYS
                RectTransform mouseBox = _hud.MakeBox(mainPanel, "MouseBox", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -12), new Vector2(652, 70), Color.white, 1f, false);
                if (tileB != null) { mouseBox.GetComponent<Image>().sprite = tileB; mouseBox.GetComponent<Image>().type = Image.Type.Tiled; mouseBox.GetComponent<Image>().color = new Color(0.88f,0.9f,0.92f,1f); }
                else { mouseBox.GetComponent<Image>().color = new Color(0.08f,0.085f,0.095f,0.98f); }
                AddEdgeFrame(mouseBox, "interface/option/opt_inner_box_", 11, 11);

                // The two radio widgets share wheelQuickSlot: the first is selected when it is
                // false, the second when it is true.
                DrawPk2RadioWidget(mouseBox, "RadW1", new Vector2(16, -13), !_optDraft.wheelQuickSlot, () => { _optDraft.wheelQuickSlot = false; RefreshOptionWindow(); });
                _hud.MakeText(mouseBox, "LW1", new Vector2(42, -12), new Vector2(590, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.94f,1f), false).text = "Cuộn chuột [Thay đổi góc nhìn], Chuột phải [Xoay góc nhìn / Dùng phím tắt]";

                DrawPk2RadioWidget(mouseBox, "RadW2", new Vector2(16, -39), _optDraft.wheelQuickSlot, () => { _optDraft.wheelQuickSlot = true; RefreshOptionWindow(); });
                _hud.MakeText(mouseBox, "LW2", new Vector2(42, -38), new Vector2(590, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.95f,0.94f,1f), false).text = "Cuộn chuột [Dùng phím tắt], Chuột phải [Thay đổi góc nhìn]";

                // A null action and a fixed selected state make this tab a static header rather
                // than a switch.
                MakeOptTabBtn(mainPanel, "KeySub", new Vector2(12, -90), new Vector2(232, 26), "Phím tắt tùy chỉnh (Nhấp để đổi)", true, null, "interface/option/opt_video_tab_long01_on.png", "interface/option/opt_video_tab_long01_off.png", 10);
                // Resets the keybind store directly, not the draft. Cancel therefore does not undo
                // it, and the slots show the new keys on the next redraw.
                MakeOptionMidBtn(mainPanel, "BtnResetKeys", new Vector2(514, -91), new Vector2(150, 24), "Đặt lại phím mặc định", () => RensarenKeybindStore.ResetToDefaults(), 10);

                RectTransform keyFrame = _hud.MakeBox(mainPanel, "KeyFrame", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -116), new Vector2(652, 256), Color.white, 1f, false);
                if (tileB != null) { keyFrame.GetComponent<Image>().sprite = tileB; keyFrame.GetComponent<Image>().type = Image.Type.Tiled; keyFrame.GetComponent<Image>().color = new Color(0.86f,0.88f,0.9f,1f); }
                else { keyFrame.GetComponent<Image>().color = new Color(0.06f,0.065f,0.075f,0.98f); }
                AddEdgeFrame(keyFrame, "interface/inventory/int_window_", 11, 11);

                // Two fixed columns of 304 px with 8 px spacing need 616 px, which fits the 636 px
                // wide scroll area.
                MakeScrollList(keyFrame, new Vector2(8, -8), new Vector2(636, 240), out Transform keyScrollContent, true, new Vector2(304, 28), true);
                var kgGrid = keyScrollContent.GetComponent<GridLayoutGroup>(); if (kgGrid != null) { kgGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; kgGrid.constraintCount = 2; kgGrid.spacing = new Vector2(8, 5); }

                Sprite pk2BindSel = UiSp("interface/option/opt_key_select.png");
                Sprite pk2BindDef = UiSp("interface/option/opt_key_big.png");

                // One clickable slot is built per keybind entry, in store order.
                for (int i = 0; i < RensarenKeybindStore.Entries.Length; i++)
                {
                    var entry = RensarenKeybindStore.Entries[i];
                    // The rebinding id is matched case-insensitively. A rebinding slot always
                    // counts as focused, even if another index is selected.
                    bool isRebinding = string.Equals(_optRebindKeyId, entry.id, System.StringComparison.OrdinalIgnoreCase);
                    bool isFocused = isRebinding || _optSelectedKeyIdx == i;

                    var slotGO = new GameObject("KeySlot_" + entry.id);
                    slotGO.transform.SetParent(keyScrollContent, false);
                    var slotImg = slotGO.AddComponent<Image>();
                    slotImg.sprite = pk2BindDef;
                    // Tints mark the slot state: stronger yellow while rebinding, pale yellow when
                    // focused, and white otherwise. A dark fill is used when the slot sprite is
                    // missing.
                    slotImg.color = pk2BindDef != null ? (isRebinding ? new Color(1f, 0.92f, 0.56f, 1f) : (isFocused ? new Color(1f, 0.96f, 0.8f, 1f) : Color.white)) : new Color(0.1f, 0.11f, 0.12f, 0.96f);

                    // The select highlight is a half-scale box at the slot's left edge that does
                    // not block raycasts, so clicks still reach the slot button.
                    if (isFocused && pk2BindSel != null)
                    {
                        RectTransform hi = _hud.MakeBox(slotGO.transform, "Hi", new Vector2(0,0.5f), new Vector2(0,0.5f), new Vector2(5, 0), new Vector2(62, 20), Color.white, 0.5f, false);
                        hi.GetComponent<Image>().sprite = pk2BindSel; hi.GetComponent<Image>().raycastTarget = false;
                    }

                    // While rebinding, the slot shows a press-a-key prompt instead of the current
                    // key label.
                    string kFmt = (isRebinding ? RensarenLocalization.T("opt_presskey", "Nhấn phím...") : RensarenKeybindStore.FormatKeyLabel(RensarenKeybindStore.GetKey(entry.id)));
                    var keyT = _hud.MakeText(slotGO.transform, "K", new Vector2(5, -4), new Vector2(62, 20), isRebinding ? 9 : 10, TextAnchor.MiddleCenter, isRebinding ? new Color(0.45f,1f,0.65f,1f) : new Color(1f,0.9f,0.58f,1f), true); keyT.fontStyle = FontStyle.Bold;
                    keyT.text = kFmt;
                    _hud.MakeText(slotGO.transform, "D", new Vector2(78, -4), new Vector2(218, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.95f,0.96f,1f), false).text = entry.descVi;

                    // Index and id are copied into locals so each slot's click handler targets its
                    // own entry.
                    int capKI = i; string capKId = entry.id;
                    // Clicking a slot both selects it and marks its id as the one being rebound,
                    // then redraws.
                    slotGO.AddComponent<Button>().onClick.AddListener(() => { _optSelectedKeyIdx = capKI; _optRebindKeyId = capKId; RefreshOptionWindow(); });
                }
            }
            else
            {
                // TAB CÀI ĐẶT CHUẨN PK2
                string[] gSubs = { RensarenLocalization.T("opt_g_disp", "Hiển thị"), RensarenLocalization.T("opt_g_comm", "Cộng đồng"), RensarenLocalization.T("opt_g_name", "Hiển thị tên"), RensarenLocalization.T("opt_g_other", "Khác") };
                // Sub-tab buttons sit 124 px apart starting at x 12, so the fourth lands at x 384.
                for (int i=0;i<gSubs.Length;i++)
                {
                    int capGi = i;
                    MakeOptTabBtn(mainPanel, "GSub_"+i, new Vector2(12+i*124, -12), new Vector2(120,26), gSubs[i], _optGameSubTab == i, () => { _optGameSubTab = capGi; RefreshOptionWindow(); }, "interface/option/opt_game_tab_on.png", "interface/option/opt_game_tab_off.png", 10);
                }

                // The frame starts at y -38, just under the 26 px sub-tab row at -12.
                RectTransform gSubFrame = _hud.MakeBox(mainPanel, "GameSubFrame", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -38), new Vector2(652, 334), Color.white, 1f, false);
                if (tileB != null) { gSubFrame.GetComponent<Image>().sprite = tileB; gSubFrame.GetComponent<Image>().type = Image.Type.Tiled; gSubFrame.GetComponent<Image>().color = new Color(0.86f,0.88f,0.9f,1f); }
                else { gSubFrame.GetComponent<Image>().color = new Color(0.06f,0.065f,0.075f,0.98f); }
                AddEdgeFrame(gSubFrame, "interface/inventory/int_window_", 11, 11);

                (string, string, bool, System.Action)[] rows;
                // Each row tuple holds a label, a tooltip description, the current value and a
                // toggle. The toggle flips the draft field at click time instead of reusing the
                // value captured here.
                if (_optGameSubTab == 0) rows = new[] {
                    ("Hiển thị hướng dẫn trò chơi", "Hiện thông điệp hướng dẫn ngắn trên khung trò chuyện.", _optDraft.dispGuide, new System.Action(()=>_optDraft.dispGuide=!_optDraft.dispGuide)),
                    ("Hiển thị cửa sổ thông báo", "Bật bảng thông báo khi mở khóa tính năng hoặc mốc cấp mới.", _optDraft.dispNotice, new System.Action(()=>_optDraft.dispNotice=!_optDraft.dispNotice)),
                    ("Hiển thị số sát thương (HitCount)", "Hiển thị chỉ số sát thương & chí mạng PK2 khi chiến đấu.", _optDraft.dispDamage, new System.Action(()=>_optDraft.dispDamage=!_optDraft.dispDamage)),
                    ("Tự động ẩn khung cửa sổ hệ thống", "Tự ẩn viền khung phụ khi không đưa chuột vào.", _optDraft.dispAutoHideSys, new System.Action(()=>_optDraft.dispAutoHideSys=!_optDraft.dispAutoHideSys)),
                    ("Hiển thị buff trên thanh Tổ đội nhanh", "Hiển thị biểu tượng buff & trạng thái đồng đội ngoài HUD.", _optDraft.dispQuickPartyBuff, new System.Action(()=>_optDraft.dispQuickPartyBuff=!_optDraft.dispQuickPartyBuff)),
                    ("Ẩn nhân vật / COS khi tải màn hình", "Tăng tốc độ tải cảnh bằng cách ẩn nhân vật lúc mở màn hình.", _optDraft.dispFastIntro, new System.Action(()=>_optDraft.dispFastIntro=!_optDraft.dispFastIntro)),
                    ("Hiển thị thanh máu trên đầu quái", "Hiện thanh HP trực tiếp phía trên mục tiêu đang giao chiến.", _optDraft.dispMobHpBar, new System.Action(()=>_optDraft.dispMobHpBar=!_optDraft.dispMobHpBar)),
                    ("Hiển thị bóng nhân vật & thú nuôi", "Bật đổ bóng động cho nhân vật chính và thú nuôi.", _optDraft.dispCharShadow, new System.Action(()=>_optDraft.dispCharShadow=!_optDraft.dispCharShadow)),
                    ("Hiển thị tên vật phẩm rơi trên mặt đất", "Luôn hiện tên vật phẩm & Vàng khi đánh quái rớt ra đất (giữ Alt để xem nhanh).", _optDraft.dispDropNames, new System.Action(()=>_optDraft.dispDropNames=!_optDraft.dispDropNames))
                };
                else if (_optGameSubTab == 1) rows = new[] {
                    ("Cho phép nhận lời mời Tổ đội", "Cho phép người chơi khác gửi lời mời gia nhập Tổ đội.", _optDraft.commPartyInvite, new System.Action(()=>_optDraft.commPartyInvite=!_optDraft.commPartyInvite)),
                    ("Cho phép nhận yêu cầu Giao dịch", "Cho phép mở cửa sổ trao đổi vật phẩm với người chơi khác.", _optDraft.commExchange, new System.Action(()=>_optDraft.commExchange=!_optDraft.commExchange)),
                    ("Cho phép nhận Tin nhắn riêng (Mật)", "Nhận tin nhắn mật từ người chơi và người bán gian hàng.", _optDraft.commWhisper, new System.Action(()=>_optDraft.commWhisper=!_optDraft.commWhisper)),
                    ("Cho phép nhận thông báo Hệ thống", "Hiển thị thông báo sự kiện, Boss & giao dịch trên khung chat.", _optDraft.commSystemMsg, new System.Action(()=>_optDraft.commSystemMsg=!_optDraft.commSystemMsg)),
                    ("Cho phép nhận lời mời Bang hội", "Cho phép bang chủ các Bang hội gửi lời mời gia nhập.", _optDraft.commGuildInvite, new System.Action(()=>_optDraft.commGuildInvite=!_optDraft.commGuildInvite)),
                    ("Cho phép nhận lời mời Học viện", "Cho phép nhận lời mời bái sư / nhận đệ tử tại Học viện.", _optDraft.commAcademyInvite, new System.Action(()=>_optDraft.commAcademyInvite=!_optDraft.commAcademyInvite))
                };
                else if (_optGameSubTab == 2) rows = new[] {
                    ("Hiển thị tên nhân vật của tôi", "Hiển thị tên nhân vật phía trên đầu bản thân.", _optDraft.nameSelf, new System.Action(()=>_optDraft.nameSelf=!_optDraft.nameSelf)),
                    ("Hiển thị tên Quái vật", "Hiển thị tên & cấp độ quái vật phía trên đầu.", _optDraft.nameMonster, new System.Action(()=>_optDraft.nameMonster=!_optDraft.nameMonster)),
                    ("Hiển thị tên Bang hội thành viên", "Hiển thị tên Bang hội cùng biểu tượng bang trên đầu.", _optDraft.nameGuild, new System.Action(()=>_optDraft.nameGuild=!_optDraft.nameGuild)),
                    ("Hiển thị tên Người chơi khác", "Hiển thị tên các nhân vật khác trong thành và ngoài bãi.", _optDraft.nameOtherChar, new System.Action(()=>_optDraft.nameOtherChar=!_optDraft.nameOtherChar)),
                    ("Hiển thị tên NPC", "Hiển thị tên & chức danh NPC tại các thành thị.", _optDraft.nameNpc, new System.Action(()=>_optDraft.nameNpc=!_optDraft.nameNpc)),
                    ("Hiển thị biểu tượng Tân thủ", "Hiển thị huy hiệu Tân thủ để dễ nhận hỗ trợ từ người chơi khác.", _optDraft.nameBeginner, new System.Action(()=>_optDraft.nameBeginner=!_optDraft.nameBeginner))
                };
                else rows = new[] {
                    ("Tự động lưu dữ liệu mỗi 8 giây", "Tự động lưu tiến độ nhân vật, hành trang và vị trí định kỳ.", _optDraft.otherAutoSave, new System.Action(()=>_optDraft.otherAutoSave=!_optDraft.otherAutoSave)),
                    ("Bật giọng nói nhân vật (PK2)", "Phát giọng võ công và biểu cảm chuẩn gốc theo chủng tộc.", _optDraft.otherVoice, new System.Action(()=>_optDraft.otherVoice=!_optDraft.otherVoice)),
                    ("Tự động nhặt vật phẩm rơi", "Tự động thu nhặt Vàng & trang bị khi tiêu diệt quái vật.", _optDraft.otherAutoPickup, new System.Action(()=>_optDraft.otherAutoPickup=!_optDraft.otherAutoPickup)),
                    ("Khóa vị trí HUD ngoài màn hình", "Cố định các thanh trạng thái và khung Tổ đội nhanh.", _optDraft.otherLockHud, new System.Action(()=>_optDraft.otherLockHud=!_optDraft.otherLockHud))
                };

                // Missing sprite falls back to a dark fill with a grey border, as in the video
                // grid.
                Sprite keyLong = UiSp("interface/option/opt_key2_long.png");
                // The same two-column, 34 px grid as the video list. Nine rows take five grid
                // rows, with the last one alone in the left column.
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = rows[r];
                    int col = r % 2;
                    int appRow = r / 2;
                    float rx = col == 0 ? 12f : 330f;
                    float ry = -14 - appRow * 34f;

                    RectTransform w = _hud.MakeBox(gSubFrame, "GOpt_"+r, new Vector2(0,1), new Vector2(0,1), new Vector2(rx, ry), new Vector2(310, 28), Color.white, 1f, false);
                    if (keyLong != null) w.GetComponent<Image>().sprite = keyLong;
                    else { w.GetComponent<Image>().color = new Color(0.09f,0.095f,0.11f,0.96f); _hud.AddGoldBorder(w, new Color(0.35f,0.35f,0.36f,0.7f)); }
                    _hud.MakeText(w, "L", new Vector2(12, -4), new Vector2(262, 20), 10, TextAnchor.MiddleLeft, new Color(0.94f,0.95f,0.96f,1f), false).text = row.Item1;
                    
                    // Locals captured by the click and tooltip closures below.
                    var capT = row.Item4;
                    var capTipL = row.Item1;
                    var capTipD = row.Item2;
                    // The check reflects the value read when the window was built, and a click
                    // toggles the field and redraws.
                    DrawPk2CheckWidget(w, "Chk", new Vector2(282, -5), row.Item3, () => { capT(); RefreshOptionWindow(); });
                    // The tooltip callbacks return this row's label as its title and its
                    // description as its body.
                    var ttT = w.gameObject.AddComponent<RensarenHudSimpleTooltip>(); ttT.Configure(_hud, () => capTipL, () => capTipD, null);
                }

                // Only the last sub-tab adds the language box and extra buttons. Its four rows
                // fill grid rows at -14 and -48, ending near -76, so the box goes at -92.
                if (_optGameSubTab == 3)
                {
                    RectTransform langBox = _hud.MakeBox(gSubFrame, "OptLangBox", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -92), new Vector2(628, 34), Color.white, 1f, false);
                    Sprite pk2Long = UiSp("interface/option/opt_video_control_box3.png");
                    if (pk2Long != null) langBox.GetComponent<Image>().sprite = pk2Long;
                    else { langBox.GetComponent<Image>().color = new Color(0.09f,0.095f,0.11f,0.96f); _hud.AddGoldBorder(langBox, new Color(0.55f,0.46f,0.24f,0.85f)); }
                    _hud.MakeText(langBox, "L", new Vector2(14, -7), new Vector2(300, 20), 10, TextAnchor.MiddleLeft, new Color(1f,0.93f,0.70f,1f), true).text = RensarenLocalization.T("opt_gamelang", "Ngôn ngữ trò chơi (PK2)");
                    string[] langLabels = RensarenLocalization.GetLanguageDisplayNames();
                    // A stored language index outside the name list is shown as the nearest valid
                    // entry.
                    int curLangIdx = Mathf.Clamp(_optDraft.langId, 0, langLabels.Length - 1);
                    DrawOptComboBox(langBox, "g_lang", new Vector2(336, -7), 278, langLabels[curLangIdx]);
                    // Converts to mainPanel space: frame x 12 plus box x 12 plus combo x 336 gives
                    // 360, and -38 - 92 - 7 - 21 gives -158. The pick is written to both langId
                    // and language.
                    SetupAbsoluteDropdownTraps("g_lang", new Vector2(24f + 336f, -158f), 278f, langLabels, curLangIdx, (pick) => { _optDraft.langId = pick; _optDraft.language = pick; RefreshOptionWindow(); });

                    // Resets HUD positions at once, without going through the draft, so Cancel
                    // does not undo it.
                    MakeOptionMidBtn(gSubFrame, "BtnOptResetHud", new Vector2(12, -152), new Vector2(202, 26), "Đặt lại vị trí Giao diện (HUD)", () => { _hud.ResetAllHudWidgetPositions(); }, 10);
                    // Opens the auto-pot window through its show flag and game object. The option
                    // window stays open.
                    MakeOptionMidBtn(gSubFrame, "BtnOptAutoPot", new Vector2(226, -152), new Vector2(216, 26), "Mở Cấu hình Tự dùng thuốc (Auto)", () => { _showAutoPotWindow = true; _autoPotWin?.SetActive(true); }, 10);
                    // Steps the weather to the next kind; any exception from the switch is swallowed.
                    MakeOptionMidBtn(gSubFrame, "BtnOptCycleWeather", new Vector2(454, -152), new Vector2(186, 26), "Đổi thử Thời tiết PK2", () => { if (RensarenWeatherSystem.Instance != null) { try { RensarenWeatherSystem.Instance.CycleWeatherForTest(); } catch { } } }, 10);
                }
            }

            // Replaces the draft with a fresh default state and closes the window without calling
            // ApplyOptionToGame.
            MakeOptionMidBtn(_optBody, "BtnOptDefault", new Vector2(82, -422), new Vector2(112, 24), RensarenLocalization.T("btn_default", "Mặc định"), () => { _optDraft = new SilkroadOptionState(); _showOptionWin = false; _optWin?.SetActive(false); }, 10);
            // Applies the draft and then hides the window. Apply below does the same but keeps the
            // window open and redraws it.
            MakeOptionMidBtn(_optBody, "BtnOptConfirm", new Vector2(214, -422), new Vector2(112, 24), RensarenLocalization.T("btn_confirm", "Xác nhận"), () => { ApplyOptionToGame(); _showOptionWin = false; _optWin?.SetActive(false); }, 10);
            // Cancel rebuilds the draft from the applied state. Any edits that were not applied are dropped.
            MakeOptionMidBtn(_optBody, "BtnOptCancel", new Vector2(345, -422), new Vector2(112, 24), RensarenLocalization.T("btn_cancel", "Hủy bỏ"), () => { _optDraft = _optApplied.Clone(); _showOptionWin = false; _optWin?.SetActive(false); }, 10);
            MakeOptionMidBtn(_optBody, "BtnOptApply", new Vector2(476, -422), new Vector2(112, 24), RensarenLocalization.T("btn_apply", "Áp dụng"), () => { ApplyOptionToGame(); RefreshOptionWindow(); }, 10);

            // The popup is built last so it sits above every other child of mainPanel, because
            // later siblings draw on top in Unity UI.
            if (_ddPopupChoices != null && _ddPopupChoices.Length > 0)
            {
                // An almost transparent backdrop fills the main panel and still catches clicks.
                // Clicking outside the popup closes the dropdown and redraws.
                RectTransform ddBackdrop = _hud.MakeBox(mainPanel, "OptDDBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f,0f,0f,0.01f), 1f, false);
                // Zero offsets with full-stretch anchors make the backdrop match its parent
                // exactly.
                ddBackdrop.offsetMin = Vector2.zero; ddBackdrop.offsetMax = Vector2.zero;
                ddBackdrop.gameObject.AddComponent<Button>().onClick.AddListener(() => { _optOpenDropdown = null; RefreshOptionWindow(); });

                float ddRowH = 20f;
                // 20 px per choice plus 2 px for the border. Four choices give an 82 px popup.
                float ddPopH = _ddPopupChoices.Length * ddRowH + 2f;
                RectTransform ddPop = _hud.MakeBox(mainPanel, "OptDDPop", new Vector2(0,1), new Vector2(0,1), _ddPopupPos, new Vector2(_ddPopupW, ddPopH), new Color(0.045f,0.052f,0.068f,0.99f), 1f, false);
                _hud.AddGoldBorder(ddPop, new Color(0.66f,0.58f,0.34f,0.96f));

                for (int oi = 0; oi < _ddPopupChoices.Length; oi++)
                {
                    int capIdx = oi;
                    bool isSel = oi == _ddPopupSelected;
                    // Rows are inset 1 px inside the border: row 2 starts at y -41 and is 2 px
                    // narrower than the popup.
                    RectTransform optRow = _hud.MakeBox(ddPop, "O_" + oi, new Vector2(0,1), new Vector2(0,1), new Vector2(1f, -1f - oi * ddRowH), new Vector2(_ddPopupW - 2f, ddRowH), isSel ? new Color(0.2f,0.34f,0.52f,0.98f) : new Color(0.055f,0.064f,0.082f,0.96f), 1f, false);
                    Image optImg = optRow.GetComponent<Image>();
                    Button optBtn = optRow.gameObject.AddComponent<Button>();
                    optBtn.targetGraphic = optImg;
                    ColorBlock optColors = optBtn.colors;
                    optColors.normalColor = Color.white;
                    // Button tints multiply the row color, so values above 1 brighten it on hover.
                    // The selected row brightens only slightly, since it is already highlighted.
                    optColors.highlightedColor = isSel ? new Color(1.08f,1.08f,1.08f,1f) : new Color(1.55f,1.65f,1.85f,1f);
                    optColors.pressedColor = new Color(0.85f,0.88f,0.95f,1f);
                    optBtn.colors = optColors;
                    _hud.MakeText(optRow, "T", new Vector2(6f, 0f), new Vector2(_ddPopupW - 12f, ddRowH), 10, TextAnchor.MiddleLeft, isSel ? new Color(1f,0.94f,0.58f,1f) : new Color(0.92f,0.94f,0.96f,1f), isSel).text = _ddPopupChoices[oi];
                    // The callback is copied now because the next rebuild clears _ddPopupOnPick
                    // before this handler would read it.
                    var capCb = _ddPopupOnPick;
                    // The dropdown is closed before the pick is applied. The redraw that follows
                    // means the setters do not need to redraw themselves.
                    optBtn.onClick.AddListener(() => { _optOpenDropdown = null; capCb?.Invoke(capIdx); RefreshOptionWindow(); });
                }
            }

            // Localization runs over the whole window hierarchy after the rebuild, so the newly
            // created texts are localized too.
            if (_optWin != null) RensarenLocalization.ApplyToHierarchy(_optWin.transform, true);
        }
    }
}
