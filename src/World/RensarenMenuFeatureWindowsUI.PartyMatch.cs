/*
 * Builds the party-matching panel from scratch on every call: a filter bar, a column header, a
 * 12-row page of party rooms taken from _partyRooms, a scroll thumb that tracks the page, and a
 * row of action buttons, and then, if _ptmModal asks for one, a register or auto-match overlay.
 * Filter, page, selection and modal state are kept in _ptm* fields. Each button handler edits
 * those fields and then calls RefreshPartyMatch again, so the rebuild is the only way the view
 * changes. Joining from a row, a double-click or the join button all go through
 * JoinPartyRoomInternal. GetPartyMemberPortrait picks a member's portrait sprite from race, gender
 * and index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // ==========================================================
        // MILE STONE 3: TỔ ĐỘI / PARTY SIMULATION STATE
        // ==========================================================
        public static Sprite GetPartyMemberPortrait(RensarenPartyMemberInfo mem, RensarenSavedCharacter selfCh = null)
        {
            // A null member gets the default portrait, Chinese-race male number 1, instead of
            // failing.
            if (mem == null) return UiSp("interface/character/char_ch_man1.png");
            // When the member's name equals the player's own character name, the HUD's own
            // portrait for that character is used instead of a generic race/gender sprite.
            if (selfCh != null && mem.name == selfCh.characterName)
            {
                return RensarenWorldHudUI.GetCharacterPortraitSprite(selfCh);
            }
            // Only race 1 maps to "eu" and only gender 1 maps to "woman". Any other value, 0
            // included, gives "ch" and "man".
            string rp = (mem.race == 1) ? "eu" : "ch";
            string gp = (mem.gender == 1) ? "woman" : "man";
            // The index is clamped to 1..13, so 0 becomes 1 and 20 becomes 13.
            int pi = Mathf.Clamp(mem.portraitIndex, 1, 13);
            // For example, race 1, gender 1 and index 7 ask for "char_eu_woman7.png". If that
            // sprite comes back null, the same race/gender's index-1 sprite is tried instead.
            return UiSp($"interface/character/char_{rp}_{gp}{pi}.png") ?? UiSp($"interface/character/char_{rp}_{gp}1.png");
        }

        private void RefreshPartyMatch()
        {
            var ch = _hud.World?.Stats?.CharData;
            // With no character data or no content container the method returns before Clear, so
            // the previous build stays on screen.
            if (ch == null || _ptmContent == null) return;
            Clear(_ptmContent);

            // --- 1. TỔ ĐỘI TÌM KIẾM & LỌC BOXES FRAME ---
            var filtBox = _hud.MakeBox(_ptmContent, "PtmSearchFrame", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -4), new Vector2(0, 46), new Color(0.085f, 0.088f, 0.095f, 0.98f), 1f, true);
            _hud.AddGoldBorder(filtBox, new Color(0.58f, 0.52f, 0.34f, 0.92f));
            var innerLine = _hud.MakeBox(filtBox, "InnerLine", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.04f, 0.04f, 0.045f, 0.25f), 0.5f, false);
            // The inner frame is inset 3 px on every side, which draws a second border inside the
            // gold one.
            innerLine.offsetMin = new Vector2(3, 3); innerLine.offsetMax = new Vector2(-3, -3);
            // The decorative inner frame is kept out of raycasts so it does not take pointer
            // events over the filter area.
            innerLine.GetComponent<Image>().raycastTarget = false;
            _hud.AddGoldBorder(innerLine, new Color(0.36f, 0.34f, 0.26f, 0.72f));

            // Row 1: Tên & Mục đích dropdown
            _hud.MakeText(filtBox, "LblName", new Vector2(44, -12), new Vector2(32, 22), 11, TextAnchor.MiddleRight, new Color(0.95f, 0.94f, 0.88f, 1f), true).text = "Tên";
            // The box is prefilled from _ptmSearchName, which only the Find button sets. Text
            // typed without pressing Find is lost whenever any other handler rebuilds the panel.
            _ptmSearchNameInput = MakeInput(filtBox, "InpName", new Vector2(82, -12), new Vector2(106, 22), "", _ptmSearchName);
            _ptmSearchNameInput.GetComponent<Image>().color = new Color(0.01f, 0.015f, 0.02f, 1f);

            _hud.MakeText(filtBox, "LblObj", new Vector2(196, -12), new Vector2(56, 22), 11, TextAnchor.MiddleRight, new Color(0.95f, 0.94f, 0.88f, 1f), true).text = "Mục đích";
            // This order fixes the cycle the purpose button steps through. Its labels must equal
            // the room purpose strings exactly, because the filter below compares them with !=.
            string[] purposeCycle = new string[] { "Tất cả", "Luyện cấp", "Nhiệm vụ", "Đi Buôn", "Săn Boss" };
            MakePk2Btn(filtBox, "BtnObjCombo", new Vector2(258, -11), new Vector2(86, 24), _ptmPurposeFilter, delegate
            {
                // IndexOf gives -1 for a value not in the list, so (-1 + 1) % 5 = 0 goes back to
                // "Tất cả". From "Săn Boss" (4) the step is 5 % 5 = 0, which wraps to the start.
                int idx = System.Array.IndexOf(purposeCycle, _ptmPurposeFilter);
                _ptmPurposeFilter = purposeCycle[(idx + 1) % purposeCycle.Length];
                // Changing the filter resets to the first page, since the old page number may lie
                // past the end of the new result list.
                _ptmPage = 0;
                RefreshPartyMatch();
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            // Row 1: Cấp độ Filter inputs
            _hud.MakeText(filtBox, "LblLv", new Vector2(354, -12), new Vector2(46, 22), 11, TextAnchor.MiddleRight, new Color(0.95f, 0.94f, 0.88f, 1f), true).text = "Cấp độ";
            // The default bound of 1 is shown as an empty box, and any other value as its number:
            // 25 is shown as "25".
            _ptmSearchMinInput = MakeInput(filtBox, "InpMinLv", new Vector2(406, -12), new Vector2(38, 22), "", _ptmSearchMinLv > 1 ? _ptmSearchMinLv.ToString() : "");
            _ptmSearchMinInput.GetComponent<Image>().color = new Color(0.01f, 0.015f, 0.02f, 1f);
            // In the same way the default upper bound of 100 is shown empty.
            _ptmSearchMaxInput = MakeInput(filtBox, "InpMaxLv", new Vector2(452, -12), new Vector2(38, 22), "", _ptmSearchMaxLv < 100 ? _ptmSearchMaxLv.ToString() : "");
            _ptmSearchMaxInput.GetComponent<Image>().color = new Color(0.01f, 0.015f, 0.02f, 1f);

            // Find/Filter button
            MakePk2Btn(filtBox, "BtnFind", new Vector2(512, -11), new Vector2(96, 24), "Tìm kiếm", delegate
            {
                // Find is the only place that copies the input boxes into the filter fields. The
                // name is trimmed, and a missing input gives an empty filter.
                _ptmSearchName = _ptmSearchNameInput != null ? (_ptmSearchNameInput.text ?? "").Trim() : "";
                // Empty or non-numeric text falls back to 1, and numbers are clamped to 1..100, so
                // "0" becomes 1 and "250" becomes 100.
                _ptmSearchMinLv = (_ptmSearchMinInput != null && int.TryParse(_ptmSearchMinInput.text, out int min)) ? Mathf.Clamp(min, 1, 100) : 1;
                // Min and max are not swapped. With min 60 and max 40, a room passes only if its
                // maxLv ≥ 60 and its minLv ≤ 40.
                _ptmSearchMaxLv = (_ptmSearchMaxInput != null && int.TryParse(_ptmSearchMaxInput.text, out int max)) ? Mathf.Clamp(max, 1, 100) : 100;
                _ptmPage = 0;
                RefreshPartyMatch();
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            // Refresh button
            MakePk2Btn(filtBox, "BtnRefresh", new Vector2(624, -11), new Vector2(96, 24), "Làm mới", delegate
            {
                _ptmSearchName = "";
                _ptmPurposeFilter = "Tất cả";
                _ptmSearchMinLv = 1;
                _ptmSearchMaxLv = 100;
                _ptmPage = 0;
                // Refresh resets every filter, calls TickSimulatedPartyVitals before rebuilding,
                // and then rebuilds. The selected room id is left as it was.
                TickSimulatedPartyVitals();
                _hud.ShowToast("Đã làm mới danh sách Ghép tổ đội!", true);
                RefreshPartyMatch();
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            // --- 2. TỔ ĐỘI COLUMN HEADER ROW ---
            var colHeader = _hud.MakeBox(_ptmContent, "PtmColHeader", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -56), new Vector2(0, 26), new Color(0.06f, 0.07f, 0.09f, 0.98f), 1f, true);

            // x and w are pixel offsets within the header, and each x equals the previous x + w
            // (0+48=48, …, 664+76=740). The scroll cap box starts at 740. The rows below reuse
            // these offsets for their cells.
            var colItems = new (string t, float x, float w, string img, int fSize)[] {
                ("STT",               0f,  48f, "interface/guild/gil_subj_button08.png", 10),
                ("Loại",             48f,  42f, "interface/guild/gil_subj_button03.png", 10),
                ("Chủng\ntộc",       90f,  52f, "interface/guild/gil_subj_button08.png", 9),
                ("Tên",             142f, 104f, "interface/guild/gil_subj_button06.png", 10),
                ("Tiêu đề",         246f, 304f, "interface/ifcommon/com_bar02_mid.png", 10),
                ("Mục đích",        550f,  58f, "interface/guild/gil_subj_button08.png", 9),
                ("Số thành\nviên",  608f,  56f, "interface/guild/gil_subj_button03.png", 9),
                ("Khoảng cấp\nđộ",  664f,  76f, "interface/guild/gil_subj_button05.png", 9)
            };

            for (int i = 0; i < colItems.Length; i++)
            {
                var item = colItems[i];
                var colBox = _hud.MakeBox(colHeader, "Col_" + i, new Vector2(0, 1), new Vector2(0, 1), new Vector2(item.x, 0), new Vector2(item.w, 26), Color.white);
                var colSpr = UiSp(item.img);
                // When the sprite loads it replaces the image with a white tint. Otherwise a flat
                // blue-grey box with a border stands in.
                if (colSpr != null) colBox.GetComponent<Image>().sprite = colSpr;
                else
                {
                    colBox.GetComponent<Image>().color = new Color(0.18f, 0.22f, 0.3f, 1f);
                    _hud.AddGoldBorder(colBox, new Color(0.42f, 0.44f, 0.5f, 0.8f));
                }
                var colText = _hud.MakeText(colBox, "T", Vector2.zero, new Vector2(item.w, 26), item.fSize, TextAnchor.MiddleCenter, new Color(0.95f, 0.96f, 0.98f, 1f), true);
                colText.lineSpacing = 0.88f;
                colText.text = item.t;
            }

            // Scrollbar column cap header box (x = 740 w = 20)
            var scrollCapBox = _hud.MakeBox(colHeader, "ColCap", new Vector2(0, 1), new Vector2(0, 1), new Vector2(740, 0), new Vector2(20, 26), Color.white);
            var capSpr = UiSp("interface/guild/gil_shape.png");
            if (capSpr != null) scrollCapBox.GetComponent<Image>().sprite = capSpr;
            else scrollCapBox.GetComponent<Image>().color = new Color(0.15f, 0.17f, 0.22f, 1f);
            _hud.MakeText(scrollCapBox, "L", Vector2.zero, new Vector2(20, 26), 10, TextAnchor.MiddleCenter, new Color(0.9f, 0.92f, 0.95f, 1f), true).text = "L";

            // --- 3. TỔ ĐỘI TABLE ROWS AREA ---
            var filteredRooms = new List<PartyRoom>();
            // A room must pass three checks in order: an exact purpose match unless the filter is
            // "Tất cả", a case-insensitive substring match on leader, title or city when a name is
            // set, and an overlapping level range.
            for (int i = 0; i < _partyRooms.Count; i++)
            {
                var r = _partyRooms[i];
                if (_ptmPurposeFilter != "Tất cả" && r.purpose != _ptmPurposeFilter) continue;
                if (!string.IsNullOrEmpty(_ptmSearchName))
                {
                    bool matchName = r.leader.IndexOf(_ptmSearchName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     r.title.IndexOf(_ptmSearchName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     r.city.IndexOf(_ptmSearchName, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!matchName) continue;
                }
                // This is a range-overlap test rather than containment. A room for 30~45 passes
                // the filter 40~100 because 45 ≥ 40 and 30 ≤ 100.
                if (r.maxLv < _ptmSearchMinLv || r.minLv > _ptmSearchMaxLv) continue;
                filteredRooms.Add(r);
            }

            int rowsPerPage = 12;
            // Ceiling division with at least one page: 25 rooms give (25+11)/12 = 3 pages, and 0
            // rooms still give 1.
            int totalPages = Mathf.Max(1, (filteredRooms.Count + rowsPerPage - 1) / rowsPerPage);
            // The page is clamped because a narrower filter or a deletion can leave _ptmPage past
            // the last page.
            _ptmPage = Mathf.Clamp(_ptmPage, 0, totalPages - 1);
            int startIdx = _ptmPage * rowsPerPage;

            // The selection is looked up among all rooms, not only the filtered ones, so a
            // selected room hidden by the filter stays selected and the bottom buttons still act
            // on it.
            var selectedRoom = _partyRooms.Find((r) => r.roomId == _ptmSelectedRoomId);
            if (selectedRoom == null && filteredRooms.Count > 0)
            {
                // This runs only when no room matches the id and the filtered list is not empty.
                // Because the page was clamped, startIdx is a valid index, and the first row of
                // the current page becomes the selection.
                selectedRoom = filteredRooms[startIdx];
                _ptmSelectedRoomId = selectedRoom.roomId;
            }

            var tableBox = _hud.MakeBox(_ptmContent, "PtmTableBg", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -83), new Vector2(0, 304), new Color(0.038f, 0.068f, 0.072f, 0.99f), 1f, true);
            _hud.AddGoldBorder(tableBox, new Color(0.36f, 0.38f, 0.36f, 0.9f));

            // Sprites are looked up once per rebuild, before the row loop. The race icons try the
            // 16-px variants first and then the plain files.
            var barSprite = UiSp("interface/ifcommon/com_bar01_mid.png");
            var assocSprite = UiSp("interface/party/pt_association.png");
            var eachoneSprite = UiSp("interface/party/pt_eachone.png");
            var chinaSprite = UiSp("interface/ifcommon/com_kindred_china16.png") ?? UiSp("interface/ifcommon/com_kindred_china.png");
            var europeSprite = UiSp("interface/ifcommon/com_kindred_europe16.png") ?? UiSp("interface/ifcommon/com_kindred_europe.png");

            // All 12 slots are walked, but a slot past the end of the filtered list gets no row
            // box. Rows are 23.5 high with a 24.5 step, so slot 11 sits at -3 - 11×24.5 = -272.5.
            for (int r = 0; r < rowsPerPage; r++)
            {
                float rowY = -3f - r * 24.5f;
                int idx = startIdx + r;

                if (idx < filteredRooms.Count)
                {
                    var rowBox = _hud.MakeBox(tableBox, "Row_" + r, new Vector2(0, 1), new Vector2(0, 1), new Vector2(1, rowY), new Vector2(739, 23.5f), (r % 2 == 0) ? new Color(0.048f, 0.082f, 0.088f, 0.85f) : new Color(0.036f, 0.064f, 0.068f, 0.85f));
                    var room = filteredRooms[idx];
                    bool isSelected = (room.roomId == _ptmSelectedRoomId);
                    bool isJoined = (_joinedParty == room);

                    // For the background, selected wins over joined. For the text colour below,
                    // joined wins over selected.
                    if (isSelected)
                    {
                        if (barSprite != null)
                        {
                            var bsImg = rowBox.GetComponent<Image>();
                            bsImg.sprite = barSprite;
                            bsImg.color = new Color(0.84f, 0.94f, 1f, 0.96f);
                        }
                        else rowBox.GetComponent<Image>().color = new Color(0.16f, 0.28f, 0.42f, 0.95f);
                    }
                    else if (isJoined)
                    {
                        rowBox.GetComponent<Image>().color = new Color(0.12f, 0.22f, 0.16f, 0.94f); // green-glow joined room row
                    }

                    var rowTextColor = isJoined ? new Color(0.62f, 1f, 0.68f, 1f) : (isSelected ? new Color(1f, 0.96f, 0.72f, 1f) : new Color(0.92f, 0.93f, 0.95f, 1f));

                    // C1 STT
                    var c1 = _hud.MakeText(rowBox, "C1", new Vector2(0, 0), new Vector2(48, 23), 10, TextAnchor.MiddleCenter, new Color(0.86f, 0.88f, 0.9f, 1f), false);
                    // Ids are padded to three digits, so 7 shows as "007".
                    c1.text = room.roomId.ToString("000");

                    // C2 hình thức chia
                    var c2img = _hud.MakeBox(rowBox, "C2", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(61, 0), new Vector2(16, 16), Color.white, 0.5f, false);
                    // expShare picks the association icon and anything else picks the each-one
                    // icon.
                    c2img.GetComponent<Image>().sprite = room.expShare ? assocSprite : eachoneSprite;
                    c2img.GetComponent<Image>().raycastTarget = false;

                    // C3 Quốc gia / Châu Âu
                    var c3img = _hud.MakeBox(rowBox, "C3I", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(108, 0), new Vector2(16, 16), Color.white, 0.5f, false);
                    // As in the portrait helper, only leaderRace 1 shows the European icon.
                    c3img.GetComponent<Image>().sprite = (room.leaderRace == 1 ? europeSprite : chinaSprite);
                    c3img.GetComponent<Image>().raycastTarget = false;

                    // C4 Tên
                    var c4 = _hud.MakeText(rowBox, "C4", new Vector2(146, 0), new Vector2(98, 23), 10, TextAnchor.MiddleLeft, rowTextColor, false);
                    c4.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
                    c4.verticalOverflow = UnityEngine.VerticalWrapMode.Truncate;
                    c4.text = room.leader;

                    // C5 Tiêu đề
                    var c5 = _hud.MakeText(rowBox, "C5", new Vector2(252, 0), new Vector2(294, 23), 10, TextAnchor.MiddleLeft, rowTextColor, isSelected || isJoined);
                    c5.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
                    c5.verticalOverflow = UnityEngine.VerticalWrapMode.Truncate;
                    c5.text = isJoined ? "★ " + room.title : room.title;

                    // C6 Mục đích
                    var c6 = _hud.MakeText(rowBox, "C6", new Vector2(550, 0), new Vector2(58, 23), 9, TextAnchor.MiddleCenter, new Color(0.88f, 0.92f, 0.8f, 1f), false);
                    c6.text = room.purpose;

                    // C7 Số thành viên
                    bool isFull = room.members.Count >= room.maxMembers;
                    var c7 = _hud.MakeText(rowBox, "C7", new Vector2(608, 0), new Vector2(56, 23), 10, TextAnchor.MiddleCenter, (isFull ? new Color(1f, 0.5f, 0.46f, 1f) : new Color(0.58f, 0.92f, 1f, 1f)), true);
                    c7.text = string.Format("{0}/{1}", room.members.Count, room.maxMembers);

                    // C8 Khoảng cấp độ
                    var c8 = _hud.MakeText(rowBox, "C8", new Vector2(664, 0), new Vector2(74, 23), 10, TextAnchor.MiddleCenter, new Color(0.95f, 0.92f, 0.78f, 1f), false);
                    c8.text = string.Format("{0}~{1}", room.minLv, room.maxLv);

                    // The click, double-click and tooltip closures all use this room reference.
                    var capturedRoom = room;
                    rowBox.gameObject.AddComponent<Button>().onClick.AddListener(delegate
                    {
                        RensarenAudioManager.Instance?.PlayUiClick();
                        // Selecting rebuilds the rows, so the second click of a double-click lands on
                        // the new row of the same room; within 0.3 s, the double-click time, it joins.
                        if (_ptmSelectedRoomId == capturedRoom.roomId) { if (Time.unscaledTime - _ptmRowClickTime < 0.3f) JoinPartyRoomInternal(capturedRoom, ch); return; }
                        // The time is recorded only when the click changes the selection. A slow
                        // second click on the already selected row does nothing and does not
                        // restart the 0.3 s window.
                        _ptmRowClickTime = Time.unscaledTime;
                        _ptmSelectedRoomId = capturedRoom.roomId;
                        RefreshPartyMatch();
                    });

                    // Add native pointer double-click support for row joining!
                    var dblClick = rowBox.gameObject.AddComponent<RensarenPointerRightClick>();
                    // A second double-click path comes from the pointer component, and it calls
                    // the same join method as the click logic above.
                    dblClick.OnDoubleClick = delegate
                    {
                        JoinPartyRoomInternal(capturedRoom, ch);
                    };

                    // Hover tooltip
                    var rowTooltip = rowBox.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    // Header and body are passed as lambdas that read capturedRoom's fields,
                    // including the member count, when they are invoked rather than when the row
                    // is built.
                    rowTooltip.Configure(_hud,
                        () => string.Format("STT #{0:000} — {1}", capturedRoom.roomId, capturedRoom.title),
                        () => "Đội trưởng: <color=#ffd866>" + capturedRoom.leader + "</color> (" + (capturedRoom.leaderRace == 1 ? "Châu Âu" : "Trung Hoa") + ")\n" +
                              "Khu vực: " + capturedRoom.city + "  •  Mục đích: " + capturedRoom.purpose + "\n" +
                              "Hình thức: " + (capturedRoom.expShare ? "Chia đều EXP (8/8)" : "Tự do (4/4)") + " • " + (capturedRoom.itemShare ? "Chia đều Vật phẩm" : "Tự nhặt") + "\n" +
                              string.Format("Thành viên: <color=#78e8ff>{0}/{1}</color>  •  Khoảng cấp độ: {2}~{3}\n", capturedRoom.members.Count, capturedRoom.maxMembers, capturedRoom.minLv, capturedRoom.maxLv) +
                              "<color=#88ff99>Nhấp đúp hoặc nhấn 'Gia nhập' để vào Tổ đội!</color>");
                }
            }

            // Empty search results fallback
            if (filteredRooms.Count == 0)
            {
                // The message is placed about halfway down the 304-high table.
                var emptyBox = _hud.MakeText(tableBox, "NoMatch", new Vector2(20, 0 - 124), new Vector2(700, 40), 11, TextAnchor.MiddleCenter, new Color(0.88f, 0.84f, 0.68f, 1f), false);
                emptyBox.text = "Không tìm thấy tổ đội nào phù hợp điều kiện lọc.\nNhấn 'Làm mới' để xem toàn bộ danh sách hoặc nhấn 'Lập tổ đội' để tạo mới.";
            }

            // Vertical Scrollbar Track & thumb
            var scrollTrack = _hud.MakeBox(tableBox, "ScrollTrack", new Vector2(0, 1), new Vector2(0, 1), new Vector2(741, -3), new Vector2(16, 298), new Color(0.055f, 0.068f, 0.074f, 0.96f));
            // The thumb is the 292-px track divided by the page count, with a 46-px minimum. Three
            // pages give max(46, 97.33) = 97.33.
            float thumbH = Mathf.Max(46f, 292f / totalPages);
            // The offset grows with the page fraction. With three pages, page index 1 gives -(292
            // - 97.33) × 0.5 ≈ -97.33. With one page the thumb fills the track at the top.
            float thumbY = totalPages > 1 ? -((292f - thumbH) * ((float)_ptmPage / (totalPages - 1))) : 0f;
            var thumb = _hud.MakeBox(scrollTrack, "Thumb", new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, thumbY - 3), new Vector2(12, thumbH), new Color(0.46f, 0.42f, 0.28f, 0.9f));
            thumb.GetComponent<Image>().raycastTarget = false;

            // --- 4. BOTTOM BUTTONS ZONE ---
            var bottomBar = _ptmContent;
            // Ownership is decided only by leader name equal to the character's name. It is
            // computed once per build for the Modify and Delete handlers.
            bool isOwnRoom = (selectedRoom != null && selectedRoom.leader == ch.characterName);

            MakePk2Btn(bottomBar, "BtnJoin", new Vector2(6, -398), new Vector2(94, 28), "Gia nhập", delegate
            {
                // selectedRoom is the room chosen during this build, so the handler acts on
                // whatever was selected when the panel was last rebuilt.
                if (selectedRoom == null) { _hud.ShowToast("Hãy chọn một tổ đội trong danh sách!", true); return; }
                JoinPartyRoomInternal(selectedRoom, ch);
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            MakePk2Btn(bottomBar, "BtnWhisper", new Vector2(108, -398), new Vector2(96, 28), "Tin nhắn riêng", delegate
            {
                if (selectedRoom == null) { _hud.ShowToast("Hãy chọn một tổ đội để gửi tin nhắn riêng!", true); return; }
                // The whisper only appends a line to the local system log and shows a toast.
                _hud.AppendSystemLog("[Mật → " + selectedRoom.leader + "]: Xin chào! Cho mình xin 1 slot vào PT [" + selectedRoom.title + "] nhé!", "#ff9ef5");
                _hud.ShowToast("Đã gửi tin nhắn riêng tới [" + selectedRoom.leader + "]!", false);
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            MakePk2Btn(bottomBar, "BtnAutoMatch", new Vector2(212, -398), new Vector2(98, 28), "Ghép tự động", delegate
            {
                // Setting the modal field and rebuilding is how the overlay opens, because the end
                // of this method builds it.
                _ptmModal = 2; // Auto match
                RefreshPartyMatch();
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            // Page arrows navigation
            MakePk2Btn(bottomBar, "BtnPagePrev", new Vector2(332, -399), new Vector2(24, 26), "◄", delegate
            {
                // At the first page the button does nothing and no rebuild happens.
                if (_ptmPage > 0) { _ptmPage--; RefreshPartyMatch(); }
            }, null, 10);

            _hud.MakeText(bottomBar, "PageNum", new Vector2(358, -398), new Vector2(46, 28), 11, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f), true).text = string.Format("{0} / {1}", _ptmPage + 1, totalPages);

            MakePk2Btn(bottomBar, "BtnPageNext", new Vector2(406, -399), new Vector2(24, 26), "►", delegate
            {
                // In the same way, Next stops at totalPages - 1.
                if (_ptmPage + 1 < totalPages) { _ptmPage++; RefreshPartyMatch(); }
            }, null, 10);

            MakePk2Btn(bottomBar, "BtnRegister", new Vector2(448, -398), new Vector2(96, 28), "Lập tổ đội", delegate
            {
                // The defaults come from the character's level. Level 5 gives 1..15 and level 95
                // gives 85..100. The share flags are not set here, so they keep their current
                // values.
                _ptmRegTitle = string.Format("PT Farm Cấp {0} — 8/8 Auto Share", ch.level);
                _ptmRegMinLv = Mathf.Max(1, ch.level - 10);
                _ptmRegMaxLv = Mathf.Min(100, ch.level + 10);
                _ptmRegPurpose = "Luyện cấp";
                _ptmModalModifyMode = false;
                _ptmModal = 1; // Register room
                RefreshPartyMatch();
            }, new Color(1f, 0.96f, 0.82f, 1f), 10);

            MakePk2Btn(bottomBar, "BtnModify", new Vector2(552, -398), new Vector2(96, 28), "Sửa mục", delegate
            {
                if (!isOwnRoom) { _hud.ShowToast("Chỉ Đội trưởng mới có thể sửa mục Tổ đội của mình!", true); return; }
                _ptmRegTitle = selectedRoom.title;
                _ptmRegMinLv = selectedRoom.minLv;
                _ptmRegMaxLv = selectedRoom.maxLv;
                _ptmRegPurpose = selectedRoom.purpose;
                _ptmCreateExpShare = selectedRoom.expShare;
                _ptmCreateItemShare = selectedRoom.itemShare;
                // Modify mode tells the register modal to edit the room rather than create a new
                // one; the same _ptmModal value 1 serves both cases.
                _ptmModalModifyMode = true;
                _ptmModal = 1;
                RefreshPartyMatch();
            }, (isOwnRoom ? new Color(1f, 0.96f, 0.82f, 1f) : new Color(0.76f, 0.74f, 0.68f, 0.88f)), 10);

            MakePk2Btn(bottomBar, "BtnDelete", new Vector2(656, -398), new Vector2(96, 28), "Xóa mục", delegate
            {
                if (!isOwnRoom) { _hud.ShowToast("Chỉ Đội trưởng mới có thể xóa mục Tổ đội của mình!", true); return; }
                // The room is removed from the master list, and the joined link is cleared if it
                // pointed there. Selection then moves to the first remaining room, or to -1 when
                // the list is empty.
                _partyRooms.Remove(selectedRoom);
                if (_joinedParty == selectedRoom) _joinedParty = null;
                _ptmSelectedRoomId = _partyRooms.Count > 0 ? _partyRooms[0].roomId : -1;
                _hud.ShowToast("Đã xóa mục Ghép tổ đội.", true);
                // The quick party HUD is refreshed as well, since it may show the deleted room.
                _hud.RefreshQuickPartyHud();
                RefreshPartyMatch();

                // The party window is rebuilt only if it exists and is currently active.
                if (_wins.TryGetValue("party", out var pwin) && pwin != null && pwin.activeSelf)
                {
                    RefreshPartyWindow();
                }
            }, (isOwnRoom ? new Color(1f, 0.86f, 0.8f, 1f) : new Color(0.76f, 0.74f, 0.68f, 0.88f)), 10);

            // ==========================================================
            // OVERLAY SECONDARY MODALS
            // ==========================================================
            if (_ptmModal == 1) BuildPartyRegisterModal(ch);
            else if (_ptmModal == 2) BuildPartyAutoMatchModal(ch);
        }
    }
}
