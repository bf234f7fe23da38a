/*
 * Manages the menu feature windows and builds the small widgets and item lookups they use.
 * RegisterWindow creates each frame through the owner and stores it in _wins under a string key;
 * every open, toggle, close and refresh path looks windows up there, so a key does nothing until
 * it has been registered. Opening a window brings it to the front, marks localization dirty and
 * redraws it through RefreshByKey. The stall, alchemy, mall and pet keys get extra steps: a stall
 * permission check, raising the inventory, the mall preview stage, and resolving the pet window
 * key. The shared stall flags and the player's booth visuals are reset together whenever the stall
 * window closes.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>
    /// Các cửa sổ theo menu chính: Luyện kim, Chế tạo, Sưu tập, Cửa hàng vật phẩm,
    /// Quản lý thú cưng / xe tải / thú cưỡi, Đội nhóm, Cộng đồng, Bang hội, Học viện,
    /// Cửa hàng cá nhân, Quầy trao đổi nghề, Xếp hạng, …
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Builds a frame named "Win_Menu_" plus the key and stores it in _wins, replacing any
        /// window already held under the same key. Only "party" and "academy", in any letter case,
        /// also get the owner's side tabs attached.
        /// </summary>
        private void RegisterWindow(string key, string title, Vector2 offset, Vector2 size, out Transform bodyTransform)
        {
            GameObject win = _owner.CreateSharedWindowFrame("Win_Menu_" + key, title, offset, size, out RectTransform bt);
            _wins[key] = win;
            bodyTransform = bt;
            if (string.Equals(key, "party", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "academy", StringComparison.OrdinalIgnoreCase))
            {
                _owner.AttachMainPopupSideTabs(win, key);
            }
        }

        /// <summary>Phím từ thanh icon trên cùng / HUD bước chung.</summary>
        public bool HandlesKey(string key)
        {
            // "pet" is accepted even without a "pet" entry in _wins, because SetOpen and Toggle
            // swap it for a resolved pet window key before the lookup.
            return !string.IsNullOrEmpty(key) && (string.Equals(key, "pet", StringComparison.OrdinalIgnoreCase) || _wins.ContainsKey(key));
        }

        /// <summary>
        /// Runs the checks in this order: no character data fails silently, then a dead character
        /// and then a job suit id above zero each show an error toast and fail.
        /// </summary>
        private bool CanOpenPersonalStall()
        {
            var ws = _hud?.World;
            var ch = ws?.Stats?.CharData;
            if (ch == null)
            {
                return false;
            }
            if (ws.Stats != null && ws.Stats.IsDead)
            {
                _hud.ShowToast("Không thể mở gian hàng khi nhân vật đã gục ngã!", true);
                return false;
            }
            if (ch.jobSuitId > 0)
            {
                _hud.ShowToast("Không thể mở gian hàng khi đang mặc trang phục nghề nghiệp!", true);
                return false;
            }
            return true;
        }

        /// <summary>Đồng bộ gian hàng: kho/trần tiệm theo trạng thái cửa sổ + tên + skin.</summary>
        public void RefreshStallBoothVisual()
        {
            // Both controller and character data are required; without either nothing is synced,
            // so a booth stays in whatever state it last had.
            var pc = _hud?.World?.PlayerCtrl;
            var ch = _hud?.World?.Stats?.CharData;
            if (pc == null || ch == null)
            {
                return;
            }
            // The booth follows the stall window's visibility, not _stallOpen alone: a missing or
            // hidden window counts as closed.
            bool shopOpen = _wins.TryGetValue("stall", out GameObject win) && win != null && win.activeSelf;
            if (!shopOpen)
            {
                // Cửa sổ đóng — đóng tiệm (roof/kho), không thay tên.
                if (pc.IsInPersonalStall)
                {
                    // Only sends the closing sync when the player is actually in the stall, so
                    // closing an unrelated window does not touch the booth.
                    pc.SyncPersonalStallVisuals(false, false, "", 0, 0);
                }
                return;
            }
            // With the window shown, _stallOpen still decides the second flag, and the title,
            // booth item id and color index come from the saved character.
            pc.SyncPersonalStallVisuals(true, _stallOpen, PersonalStallTitle, ch.stallBoothItemId, ch.stallColorIndex);
        }

        /// <summary>
        /// Clears every stall edit state along with the visual, so reopening the stall starts with
        /// no title or greeting edit, no pending drop and no listing being edited (both indexes
        /// back to -1).
        /// </summary>
        private void DeactivatePersonalStallVisual()
        {
            _stallOpen = false;
            _stallEditingTitle = false;
            _stallEditingGreeting = false;
            _stallPendingDropInvIdx = -1;
            _stallEditListingIdx = -1;
            _hud?.World?.PlayerCtrl?.SyncPersonalStallVisuals(false, false, "", 0, 0);
        }

        /// <summary>
        /// True only when the "alchemy" window exists and is active itself; a parent being hidden
        /// is not checked here.
        /// </summary>
        public bool IsAlchemyWindowOpen => _wins.TryGetValue("alchemy", out GameObject win) && win != null && win.activeSelf;

        /// <summary>Bật/tắt cửa sổ tab.</summary>
        public void SetOpen(string key, bool open)
        {
            // "pet" is replaced by whatever ResolvePetWindowKey(0) returns, so callers can open
            // the pet window without knowing which pet tab is meant.
            if (string.Equals(key, "pet", StringComparison.OrdinalIgnoreCase))
            {
                key = ResolvePetWindowKey(0);
            }
            if (string.IsNullOrEmpty(key) || !_wins.TryGetValue(key, out GameObject win) || win == null)
            {
                return;
            }
            bool isStall = string.Equals(key, "stall", StringComparison.OrdinalIgnoreCase);
            bool isAlchemy = string.Equals(key, "alchemy", StringComparison.OrdinalIgnoreCase);
            // A blocked stall open returns before SetActive, so the window stays as it was and the
            // check's toast is the only feedback.
            if (isStall && open && !CanOpenPersonalStall())
            {
                return;
            }
            win.SetActive(open);
            if (string.Equals(key, "mall", StringComparison.OrdinalIgnoreCase))
            {
                _mallPreviewStage?.SetVisible(open);
                // Closing the mall drops the pending purchase confirmation, so a reopened mall
                // does not resume a half-finished buy.
                if (!open)
                    _mallConfirmBuyEntry = null;
            }
            // Opening the stall raises the inventory first so items can be dragged into listings,
            // then syncs the booth; closing resets the stall state through
            // DeactivatePersonalStallVisual.
            if (isStall)
            {
                if (open)
                {
                    _owner?.OpenInventoryForStall();
                    RefreshStallBoothVisual();
                }
                else
                {
                    DeactivatePersonalStallVisual();
                }
            }
            else if (isAlchemy && open)
            {
                // Alchemy reuses the stall's inventory-opening call; closing alchemy does nothing
                // to the inventory.
                _owner?.OpenInventoryForStall();
            }
            // Calling SetOpen(key, true) on a window that is already open still moves it to the
            // front and redraws it.
            if (open)
            {
                win.transform.SetAsLastSibling();
                RensarenLocalization.MarkUiDirty();
                RefreshByKey(key);
            }
        }

        public bool Toggle(string key)
        {
            if (string.Equals(key, "pet", StringComparison.OrdinalIgnoreCase))
            {
                key = ResolvePetWindowKey(0);
            }
            if (string.IsNullOrEmpty(key) || !_wins.TryGetValue(key, out GameObject win) || win == null)
            {
                return false;
            }

            // Unlike SetOpen, the direction is taken from the window's current state, so each call
            // flips it.
            bool show = !win.activeSelf;
            bool isStall = string.Equals(key, "stall", StringComparison.OrdinalIgnoreCase);
            bool isAlchemy = string.Equals(key, "alchemy", StringComparison.OrdinalIgnoreCase);
            if (isStall && show && !CanOpenPersonalStall())
            {
                // Returns true even though the stall stayed closed, so the caller still treats the
                // key as handled and does not pass it on.
                return true;
            }
            win.SetActive(show);
            if (string.Equals(key, "mall", StringComparison.OrdinalIgnoreCase))
            {
                _mallPreviewStage?.SetVisible(show);
            }
            if (isStall)
            {
                // Mở = kéo kho lên (có sẵn item, có thể bày bán); đóng = hạ kho xuống.
                if (show)
                {
                    _owner?.OpenInventoryForStall();
                    RefreshStallBoothVisual();
                }
                else
                {
                    DeactivatePersonalStallVisual();
                }
            }
            else if (isAlchemy && show)
            {
                _owner?.OpenInventoryForStall();
            }
            // The open sound plays on both show and hide, which SetOpen does not do.
            RensarenAudioManager.Instance?.PlayUiOpen();
            if (show)
            {
                win.transform.SetAsLastSibling();
                RensarenLocalization.MarkUiDirty();
                RefreshByKey(key);
            }
            return true;
        }

        /// <summary>
        /// Closes the active window drawn last, meaning the one with the highest sibling index,
        /// which is the one most recently moved to the front with SetAsLastSibling. Returns false
        /// when no window is open, so a caller can let the key fall through.
        /// </summary>
        public bool CloseTop()
        {
            GameObject topObj = null;
            string topKey = null;
            int topIdx = -1;
            foreach (KeyValuePair<string, GameObject> kv in _wins)
            {
                GameObject g = kv.Value;
                if (g == null || !g.activeSelf)
                {
                    continue;
                }
                int si = g.transform.GetSiblingIndex();
                // The comparison is strict, so if two windows report the same sibling index, the
                // one met first while enumerating _wins is kept.
                if (si > topIdx)
                {
                    topIdx = si;
                    topObj = g;
                    topKey = kv.Key;
                }
            }
            if (topObj != null)
            {
                topObj.SetActive(false);
                if (string.Equals(topKey, "mall", StringComparison.OrdinalIgnoreCase))
                {
                    _mallPreviewStage?.SetVisible(false);
                }
                if (string.Equals(topKey, "stall", StringComparison.OrdinalIgnoreCase))
                {
                    // Closing the stall this way must also reset the stall state, just as SetOpen
                    // and Toggle do.
                    DeactivatePersonalStallVisual();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hides every registered window and the mall preview stage, without playing a sound.
        /// </summary>
        public void CloseAll()
        {
            foreach (KeyValuePair<string, GameObject> kv in _wins)
            {
                if (kv.Value != null)
                {
                    kv.Value.SetActive(false);
                }
            }
            _mallPreviewStage?.SetVisible(false);
            // Đang mở gian: đóng cửa sổ = deactivate tiệm + clear roof/chữ + kho hạ xuống.
            if (_hud?.World?.PlayerCtrl != null && _hud.World.PlayerCtrl.IsInPersonalStall)
            {
                DeactivatePersonalStallVisual();
            }
            else
            {
                _stallOpen = false;
            }
        }

        /// <summary>
        /// Redraws only the windows that are active, by calling RefreshByKey on each one.
        /// </summary>
        public void RefreshOpenWindows()
        {
            foreach (KeyValuePair<string, GameObject> kv in _wins)
            {
                if (kv.Value == null || !kv.Value.activeSelf)
                {
                    continue;
                }
                RefreshByKey(kv.Key);
            }
        }


        /// <summary>
        /// Matches the key in lower case, so "Mall" and "mall" redraw the same window; key must not
        /// be null. An unknown key redraws nothing but still gets the localization pass below.
        /// </summary>
        private void RefreshByKey(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "alchemy": RefreshAlchemy(); break;
                case "making": RefreshCrafting(); break;
                case "collection": RefreshCollection(); break;
                case "mall": RefreshItemMall(false); break;
                // "pet" shares the attack pet redraw, for when the raw key reaches here without
                // being resolved first.
                case "pet_attack":
                case "pet":
                    RefreshAttackPetWindow();
                    break;
                case "pet_grab":
                    RefreshGrabPetWindow();
                    break;
                case "pet_mount":
                    RefreshMountWindow();
                    break;
                case "pet_transport":
                    RefreshTransportWindow();
                    break;
                case "party": RefreshPartyWindow(); break;
                case "ptm": RefreshPartyMatch(); break;
                case "commu": RefreshCommunity(); break;
                case "guild": RefreshGuild(); break;
                case "academy": RefreshAcademy(); break;
                case "stall": RefreshStall(); break;
                case "stallnet": RefreshStallNetwork(); break;
                case "recover": RefreshRecover(); break;
                case "fortress": RefreshFortress(); break;
                case "trade": RefreshTrade(); break;
                case "job": RefreshJobTrade(); break;
                case "ranking": RefreshRanking(); break;
                case "mailbox": RefreshMailbox(); break;
                case "fanpage": RefreshFanpage(); break;
                case "website": RefreshWebsite(); break;
            }
            // The localization pass runs on the window after every redraw, because the redraw
            // rebuilds its texts; it is skipped when CurrentLanguageId is 5.
            if (RensarenLocalization.CurrentLanguageId != 5
                && _wins.TryGetValue(key, out GameObject w)
                && w != null)
            {
                RensarenLocalization.ApplyToHierarchy(w.transform, true);
            }
        }

        /// <summary>Làm mới cửa sổ theo key nếu đang mở.</summary>
        public void RefreshWindow(string key)
        {
            // Does nothing for an empty key or a closed window, so callers can ask for a redraw
            // whenever data changes without opening anything.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (_wins.TryGetValue(key, out GameObject w) && w != null && w.activeSelf)
            {
                RefreshByKey(key);
            }
        }

        /// <summary>Refresh mọi cửa sổ đang mở.</summary>
        public void RefreshAllOpenWindows()
        {
            // Same as RefreshOpenWindows, under a second public name.
            RefreshOpenWindows();
        }

        /// <summary>Mở <c>pet_transport</c> cạnh NPC cửa hàng đặc sản.</summary>
        public void OpenTransportBesideSpecialtyShop()
        {
            // Unlike SetOpen, this always opens the window and moves it to a fixed anchored
            // position (215, 12), with no pet key resolution and no sound.
            if (!_wins.TryGetValue("pet_transport", out GameObject tw) || tw == null)
            {
                return;
            }
            RectTransform rt = tw.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchoredPosition = new Vector2(215f, 12f);
            }
            tw.SetActive(true);
            tw.transform.SetAsLastSibling();
            RefreshByKey("pet_transport");
        }

        /// <summary>
        /// Walks the children backwards so the indexes stay valid. Unity's Destroy takes effect
        /// later in the frame, so the children still exist until then. Localization is marked dirty
        /// because the content is about to be rebuilt.
        /// </summary>
        private static void Clear(Transform t)
        {
            if (t == null)
            {
                return;
            }
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
            }
            RensarenLocalization.MarkUiDirty();
        }

        /// <summary>
        /// Lays out eight inner frame pieces from the file names built from prefix: four edge
        /// strips whose anchor pairs span a whole side, and four corner pieces anchored to a single
        /// point. The 7-unit el and sk values keep the edge strips clear of the corners. The last
        /// argument is true for the edges and false for the corners.
        /// </summary>
        private static void AddInnerFrame(RectTransform box, string prefix = "interface/inventory/int_window_")
        {
            float el = 7f, sk = 7f;
            AddInnerEdgeSprite(box, "In_T", prefix + "mid_up.png", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(el, -sk), new Vector2(-el, 0f), true);
            AddInnerEdgeSprite(box, "In_B", prefix + "mid_down.png", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(el, 0f), new Vector2(-el, sk), true);
            AddInnerEdgeSprite(box, "In_L", prefix + "left_side.png", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, sk), new Vector2(el, -sk), true);
            AddInnerEdgeSprite(box, "In_R", prefix + "right_side.png", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-el, sk), new Vector2(0f, -sk), true);
            AddInnerEdgeSprite(box, "In_TL", prefix + "left_up.png", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -sk), new Vector2(el, 0f), false);
            AddInnerEdgeSprite(box, "In_TR", prefix + "right_up.png", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-el, -sk), new Vector2(0f, 0f), false);
            AddInnerEdgeSprite(box, "In_BL", prefix + "left_down.png", new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, new Vector2(el, sk), false);
            AddInnerEdgeSprite(box, "In_BR", prefix + "right_down.png", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-el, 0f), new Vector2(0f, sk), false);
        }

        /// <summary>
        /// Builds a dark box with a text child and a placeholder child. Both sit inset by 8 units
        /// on the sides and 2 units top and bottom.
        /// </summary>
        private InputField MakeInput(Transform parent, string name, Vector2 pos, Vector2 size, string placeholder, string initial = "", string bgSprite = null)
        {
            RectTransform box = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size,
                new Color(0.05f, 0.055f, 0.065f, 0.96f));
            // A sprite that loads replaces the dark fill and is drawn untinted in white. A missing
            // path or a sprite that fails to load falls back to the gold border.
            if (!string.IsNullOrEmpty(bgSprite))
            {
                Sprite bg = UiSp(bgSprite);
                if (bg != null)
                {
                    var img = box.GetComponent<Image>();
                    img.sprite = bg;
                    img.color = Color.white;
                }
                else
                {
                    _hud.AddGoldBorder(box, new Color(0.55f, 0.46f, 0.24f, 0.88f));
                }
            }
            else
            {
                _hud.AddGoldBorder(box, new Color(0.55f, 0.46f, 0.24f, 0.88f));
            }
            GameObject to = new GameObject("Text");
            to.transform.SetParent(box, false);
            RectTransform tr = to.AddComponent<RectTransform>();
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(8f, 2f);
            tr.offsetMax = new Vector2(-8f, -2f);
            Text txt = to.AddComponent<Text>();
            txt.font = _font;
            txt.fontSize = 11;
            txt.color = Color.white;
            txt.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so markup typed by the player is shown as it is typed.
            txt.supportRichText = false;
            GameObject co = new GameObject("Placeholder");
            co.transform.SetParent(box, false);
            RectTransform cr = co.AddComponent<RectTransform>();
            cr.anchorMin = Vector2.zero;
            cr.anchorMax = Vector2.one;
            cr.offsetMin = new Vector2(8f, 2f);
            cr.offsetMax = new Vector2(-8f, -2f);
            Text ph = co.AddComponent<Text>();
            ph.font = _font;
            ph.fontSize = 11;
            ph.fontStyle = FontStyle.Italic;
            ph.color = new Color(0.62f, 0.62f, 0.58f, 0.78f);
            ph.alignment = TextAnchor.MiddleLeft;
            ph.text = placeholder;
            InputField input = box.gameObject.AddComponent<InputField>();
            input.textComponent = txt;
            input.placeholder = ph;
            // A null initial value becomes an empty field, showing the placeholder.
            input.text = initial ?? "";
            return input;
        }

        /// <summary>
        /// Builds a tab button whose look is fixed by active when it is created, so switching tabs
        /// means building the tabs again.
        /// </summary>
        private Button MakeTabBtn(Transform parent, string name, Vector2 pos, Vector2 size, string label, bool active, Action onClick,
            string spOnPath = "interface/ifcommon/com_tab_on.png", string spOffPath = "interface/ifcommon/com_tab_off.png", int fontSize = 11)
        {
            RectTransform box = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size,
                Color.white);
            var img = box.GetComponent<Image>();
            string tabSpPath = active ? spOnPath : spOffPath;
            Sprite sp = UiSp(tabSpPath);
            // A custom sprite path that fails to load falls back to the default on or off tab
            // sprite for the same state.
            if (sp == null)
            {
                sp = UiSp(active ? "interface/ifcommon/com_tab_on.png" : "interface/ifcommon/com_tab_off.png");
            }
            img.sprite = sp;
            // Slicing is used only when the sprite has borders; a sprite without borders is
            // stretched as a simple image.
            if (sp != null && sp.border.sqrMagnitude > 0.1f)
            {
                img.type = Image.Type.Sliced;
            }
            // White leaves a loaded sprite untinted. With no sprite at all, a brown fill for
            // active and a grey fill for inactive stand in for it.
            img.color = sp != null ? Color.white : (active ? new Color(0.28f, 0.22f, 0.12f, 1f) : new Color(0.11f, 0.11f, 0.12f, 0.95f));
            Text t = _hud.MakeText(box, "Lbl", Vector2.zero, size, fontSize, TextAnchor.MiddleCenter,
                active ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.76f, 0.78f, 0.80f, 1f));
            t.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
            t.text = label;
            Button b = box.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // Each click plays the click sound before running onClick; a null onClick just plays
            // the sound.
            b.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
            return b;
        }

        /// <summary>
        /// Nút bấm theo style PK2 (com_button): ảnh thường + ảnh hover/press.
        /// </summary>
        private Button MakePk2Btn(Transform parent, string name, Vector2 pos, Vector2 size, string label, Action onClick, Color? tint = null, int fontSize = 11, string spritePath = "interface/ifcommon/com_button.png")
        {
            // The box starts with the tint, or white when no tint is given, so a tint also colours
            // a loaded sprite.
            RectTransform box = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size,
                tint ?? Color.white);
            var img = box.GetComponent<Image>();
            // btnSpPath keeps whichever sprite path actually loaded, so the hover and press states
            // below come from the same button art as the normal image.
            string btnSpPath = spritePath;
            Sprite sp = UiSp(spritePath);
            if (sp == null)
            {
                btnSpPath = "interface/ifcommon/com_button.png";
                sp = UiSp(btnSpPath);
            }
            img.sprite = sp;
            if (sp != null && sp.border.sqrMagnitude > 0.1f)
            {
                img.type = Image.Type.Sliced;
            }
            if (sp == null)
            {
                // With no sprite loaded, the tint or a brown fill is used instead.
                img.color = tint ?? new Color(0.24f, 0.18f, 0.1f, 1f);
            }

            Text t = _hud.MakeText(box, "Lbl", Vector2.zero, size, fontSize, TextAnchor.MiddleCenter,
                new Color(1f, 0.96f, 0.8f, 1f));
            t.fontStyle = FontStyle.Bold;
            t.text = label;

            Button b = box.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            if (sp != null && !string.IsNullOrEmpty(btnSpPath))
            {
                // Swaps the extension to find the state sprites, for example
                // "interface/ifcommon/com_button.png" becomes "interface/ifcommon/com_button.ddj".
                // Replace changes every ".png" in the path, not only the last one.
                RensarenUiFactory.ApplyButtonSpriteState(b, btnSpPath.Replace(".png", ".ddj"));
            }
            b.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
            return b;
        }

        /// <summary>
        /// Draws a checkbox row whose colours, border and icon are all fixed by isOn when it is
        /// drawn; the Button only reports the click, so the caller must redraw the row to show the
        /// new state.
        /// </summary>
        private void DrawCheckToggle(Transform parent, Vector2 pos, Vector2 size, string label, bool isOn, Action onClick, int fontSize = 10)
        {
            // The row name comes from the label's hash, so two rows with the same label under one
            // parent get the same name.
            RectTransform row = _hud.MakeBox(parent, "Chk_" + label.GetHashCode(), new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size,
                new Color(0.08f, 0.085f, 0.098f, 0.94f));
            _hud.AddGoldBorder(row, isOn ? new Color(0.62f, 0.56f, 0.28f, 0.85f) : new Color(0.32f, 0.32f, 0.36f, 0.72f));

            // The 16×16 icon sits 7 units in from the left edge. The label starts at 28 units and
            // is 32 units narrower than the row, so it stays clear of the icon.
            RectTransform box = _hud.MakeBox(row, "ChkIc", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(7f, 0f), new Vector2(16f, 16f), Color.white, 0.5f);
            var img = box.GetComponent<Image>();
            img.sprite = UiSp(isOn ? "interface/quest/qst_checkbutton_on.png" : "interface/quest/qst_checkbutton_off.png");
            // If the checkbox sprite does not load, a green or grey square shows the state
            // instead.
            if (img.sprite == null)
            {
                img.color = isOn ? new Color(0.35f, 0.88f, 0.45f, 1f) : new Color(0.25f, 0.25f, 0.28f, 1f);
            }

            Text t = _hud.MakeText(row, "Lbl", new Vector2(28f, 0f), new Vector2(size.x - 32f, size.y), fontSize, TextAnchor.MiddleLeft,
                isOn ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.76f, 0.78f, 0.82f, 1f));
            t.text = label;

            Button b = row.gameObject.AddComponent<Button>();
            b.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
        }

        /// <summary>
        /// Adds up the count of every inventory stack whose item id matches the def found for code.
        /// A null character or an unknown code gives 0.
        /// </summary>
        private int CountItemByCode(RensarenSavedCharacter ch, string code)
        {
            if (ch == null)
            {
                return 0;
            }
            RensarenGameItemDef def = RensarenWorldDatabase.Instance.GetItemByCode(code);
            if (def == null)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                if (ch.inventory[i].itemId == def.id)
                {
                    n += ch.inventory[i].count;
                }
            }
            return n;
        }

        /// <summary>
        /// Picks the highest-scoring item in the inventory that passes predicate, then returns it
        /// with the total count across all of its stacks. Example: stacks with reqLevel 10 and 30
        /// and no rankScore give the reqLevel 30 item.
        /// </summary>
        private (RensarenGameItemDef def, int count) FindBestConsumable(RensarenSavedCharacter ch, Func<RensarenGameItemDef, bool> predicate, Func<RensarenGameItemDef, int> rankScore = null)
        {
            if (ch == null)
            {
                return (null, 0);
            }
            var db = RensarenWorldDatabase.Instance;
            RensarenGameItemDef best = null;
            int bestScore = -1;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                // Empty stacks are skipped, so an item the player has run out of is never chosen.
                if (ch.inventory[i].count <= 0)
                {
                    continue;
                }
                RensarenGameItemDef def = db.GetItem(ch.inventory[i].itemId);
                if (def == null || !predicate(def))
                {
                    continue;
                }
                int score = rankScore != null ? rankScore(def) : def.reqLevel;
                // The best == null test lets the first match win even if its score is below the
                // starting -1. A later item replaces it only with a strictly higher score, so on a
                // tie the earlier stack is kept.
                if (best == null || score > bestScore)
                {
                    best = def;
                    bestScore = score;
                }
            }
            if (best == null)
            {
                return (null, 0);
            }
            // The second pass sums the chosen item's stacks and again leaves out non-positive
            // counts; an item split across stacks of 3 and 5 returns a count of 8.
            int count = 0;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                if (ch.inventory[i].itemId == best.id && ch.inventory[i].count > 0)
                {
                    count += ch.inventory[i].count;
                }
            }
            return (best, count);
        }

        /// <summary>
        /// Checks the upper-cased item code for any of the listed fragments, so a match anywhere in
        /// the code counts, whatever the letter case of the data.
        /// </summary>
        private static bool IsCuratedHotMallItem(RensarenGameItemDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.code))
                return false;
            string c = def.code.ToUpperInvariant();
            return c.Contains("DAMAGE_INC_20P")
                || c.Contains("DAMAGE_ABS_20P")
                || c.Contains("RESURRECTION_100P")
                || c.Contains("ANGEL_WING_DRESS")
                || c.Contains("DEVIL_WING_DRESS")
                || c.Contains("NASRUN")
                || c.Contains("DRAGON_FLAG")
                || c.Contains("MONKEY_SCROLL")
                || c.Contains("WHITEWOLF_SCROLL")
                || c.Contains("UNICORN")
                || c.Contains("PEGASUS_SCROLL")
                || c.Contains("REINFORCE_RECIPE_WEAPON")
                || c.Contains("MAGICSTONE_ATHANASIA")
                || c.Contains("MAGICSTONE_ASTRAL")
                || c.Contains("CH_WEDDING_HAT");
        }

        /// <summary>
        /// Returns the badge icon, label and colour for a mall item, or all nulls with white when
        /// there is no badge. The groups are tested in the order HOT, NEW, SALE and the first match
        /// wins. Some fragments here are broader than the curated list: "PEGASUS" matches more
        /// codes than "PEGASUS_SCROLL", and "PROB_UP" is not in the curated list at all.
        /// </summary>
        private static (string icon, string text, Color col) GetMallBadgeSpec(RensarenGameItemDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.code))
                return (null, null, Color.white);
            string c = def.code.ToUpperInvariant();
            if (c.Contains("ANGEL_WING_DRESS") || c.Contains("DEVIL_WING_DRESS")
                || c.Contains("PEGASUS") || c.Contains("ATHANASIA"))
                return ("interface/mall/mall_icon_limited.png", "HOT", new Color(1f, 0.44f, 0.38f, 1f));
            if (c.Contains("UNICORN") || c.Contains("WHITEWOLF") || c.Contains("DRAGON_FLAG"))
                return ("interface/mall/mall_icon_new.png", "NEW", new Color(0.45f, 0.84f, 1f, 1f));
            if (c.Contains("REINFORCE_RECIPE_WEAPON") || c.Contains("PROB_UP"))
                return ("interface/mall/mall_icon_sale.png", "SALE", new Color(0.48f, 0.98f, 0.56f, 1f));
            return (null, null, Color.white);
        }
    }
}
