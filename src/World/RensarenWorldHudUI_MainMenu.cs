/*
 * Builds, shows and refreshes a draggable, scrollable main menu window on the HUD, and adds a
 * helper for round utility buttons. BuildMainMenuPanel creates the window hidden under _hudRoot
 * and fills it with section and row entries whose clicks pass their own id to
 * HandleMainMenuAction. ToggleMainMenuPanel flips the window's visibility and, on opening, raises
 * it and calls RefreshMainMenuStates. That refresh walks the entries in _menuDynamicRows and
 * recolors them, and swaps some icons, from player controller and stats flags. The toggle does
 * nothing until BuildMainMenuPanel has stored the window in _mainMenuPanel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        public void ToggleMainMenuPanel()
        {
            // Before BuildMainMenuPanel has run there is no window to toggle, so the call is
            // silently ignored.
            if (_mainMenuPanel == null)
            {
                return;
            }

            // The new state is the inverse of the current one, so repeated calls alternate between
            // open and closed.
            var show = !_mainMenuPanel.activeSelf;
            _mainMenuPanel.SetActive(show);
            if (show)
            {
                // Moving the window to the last sibling draws it above the other HUD children.
                // States are refreshed only on opening, so the window shows current flags each
                // time it appears and does no work while hidden.
                _mainMenuPanel.transform.SetAsLastSibling();
                RefreshMainMenuStates();
            }
        }

        private void BuildMainMenuPanel()
        {
            // Emptying the list first means a rebuild does not keep entries that point at rows
            // from an earlier panel.
            _menuDynamicRows.Clear();

            var panelGo = new GameObject("MainMenuPanel");
            panelGo.transform.SetParent(_hudRoot.transform, false);

            var panelRt = panelGo.AddComponent<RectTransform>();
            // Anchor and pivot both sit at the HUD's top-right corner, so anchoredPosition (-198,
            // -78) puts the window's top-right corner 198 px left of and 78 px below that corner,
            // with a 240 x 456 size.
            panelRt.anchorMin = new Vector2(1f, 1f);
            panelRt.anchorMax = new Vector2(1f, 1f);
            panelRt.pivot = new Vector2(1f, 1f);
            panelRt.anchoredPosition = new Vector2(-198f, -78f);
            panelRt.sizeDelta = new Vector2(240f, 456f);

            var panelBg = panelGo.AddComponent<Image>();
            panelBg.color = new Color(0.032f, 0.042f, 0.040f, 0.96f);
            AddGoldBorder(panelRt, new Color(0.580f, 0.540f, 0.420f, 0.94f));

            var bringFront = panelGo.AddComponent<RensarenWindowBringToFront>();
            bringFront.Configure(panelRt);

            // The 28 px tall header stretches across the top edge and is the only part that
            // carries the drag handler.
            var header = MakeBox(panelRt, "Header", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero,
                new Vector2(0f, 28f), new Color(0.055f, 0.070f, 0.065f, 0.98f));

            var dragger = header.gameObject.AddComponent<RensarenDraggableWindow>();
            var hudRt = _hudRoot != null ? _hudRoot.GetComponent<RectTransform>() : null;
            dragger.Configure(panelRt, hudRt, "MainMenuPanel");

            // The 1 px line sits along the header's bottom edge. Turning off its raycast keeps it
            // from catching clicks or drags meant for the header.
            var heightSep = MakeBox(header, "Sep", new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero,
                new Vector2(0f, 1f), new Color(0.32f, 0.34f, 0.30f, 0.90f), 0f, true);
            heightSep.GetComponent<Image>().raycastTarget = false;

            var titleText = MakeText(header, "Title", new Vector2(10f, -2f), new Vector2(160f, 24f), 14,
                TextAnchor.MiddleLeft, Color.white);
            titleText.fontStyle = FontStyle.Bold;
            titleText.text = "Menu";

            var closeRt = new GameObject("BtnClose").AddComponent<RectTransform>();
            closeRt.SetParent(header, false);
            closeRt.anchorMin = new Vector2(1f, 0.5f);
            closeRt.anchorMax = new Vector2(1f, 0.5f);
            closeRt.pivot = new Vector2(1f, 0.5f);
            closeRt.anchoredPosition = new Vector2(-5f, 0f);
            closeRt.sizeDelta = new Vector2(20f, 20f);

            var closeImg = closeRt.gameObject.AddComponent<Image>();
            // If the first sprite lookup yields null, the ?? operator falls back to the second
            // path.
            closeImg.sprite = UiSp("interface/ifcommon/com_windowclose.png")
                           ?? UiSp("interface/ifcommon/com_d_windowclose.png");
            closeImg.color = Color.white;
            var closeBtn = closeRt.gameObject.AddComponent<Button>();
            // Closing only deactivates the window, so its rows and scroll position survive until
            // it is shown again.
            closeBtn.onClick.AddListener(() => { if (_mainMenuPanel != null) _mainMenuPanel.SetActive(false); });

            var scrollGo = new GameObject("MenuScroll");
            scrollGo.transform.SetParent(panelRt, false);
            var scrollRt = scrollGo.AddComponent<RectTransform>();
            scrollRt.anchorMin = Vector2.zero;
            scrollRt.anchorMax = Vector2.one;
            // The scroll area is inset 3 px left and 4 px bottom. It leaves 12 px on the right for
            // the scrollbar strip and 30 px at the top to clear the 28 px header.
            scrollRt.offsetMin = new Vector2(3f, 4f);
            scrollRt.offsetMax = new Vector2(-12f, -30f);

            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 32f;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;

            var vpGo = new GameObject("Viewport");
            vpGo.transform.SetParent(scrollRt, false);
            var vpRt = vpGo.AddComponent<RectTransform>();
            StretchFull(vpRt);
            var vpImg = vpGo.AddComponent<Image>();
            // The almost transparent image gives the viewport a raycastable graphic, so drags over
            // empty space still reach the ScrollRect. RectMask2D clips rows that scroll outside
            // it.
            vpImg.color = new Color(0f, 0f, 0f, 0.010f);
            vpGo.AddComponent<RectMask2D>();
            scrollRect.viewport = vpRt;

            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(vpRt, false);
            var contentRt = contentGo.AddComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            // The content is anchored to the top and stretches horizontally. The 1200 px height is
            // only a starting value, because the ContentSizeFitter below replaces it with the
            // layout's preferred height.
            contentRt.sizeDelta = new Vector2(0f, 1200f);

            // Rows are stretched to the full content width but keep their preferred heights,
            // stacked with 1 px spacing.
            var vert = contentGo.AddComponent<VerticalLayoutGroup>();
            vert.padding = new RectOffset(3, 3, 2, 6);
            vert.spacing = 1f;
            vert.childControlWidth = true;
            vert.childControlHeight = true;
            vert.childForceExpandWidth = true;
            vert.childForceExpandHeight = false;

            var csFit = contentGo.AddComponent<ContentSizeFitter>();
            csFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.content = contentRt;

            var barGo = new GameObject("Scrollbar");
            barGo.transform.SetParent(panelRt, false);
            var barRt = barGo.AddComponent<RectTransform>();
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            // Anchored to the right edge, these offsets make a 6 px wide strip from 10 px to 4 px
            // inside the edge. It runs from 6 px above the bottom to 32 px below the top, beside
            // the scroll area.
            barRt.offsetMin = new Vector2(-10f, 6f);
            barRt.offsetMax = new Vector2(-4f, -32f);
            var barBg = barGo.AddComponent<Image>();
            barBg.color = new Color(0.08f, 0.09f, 0.085f, 0.85f);

            var slidingArea = new GameObject("SlidingArea").AddComponent<RectTransform>();
            slidingArea.SetParent(barRt, false);
            StretchFull(slidingArea);

            var handle = new GameObject("Handle").AddComponent<RectTransform>();
            handle.SetParent(slidingArea, false);
            StretchFull(handle);
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.color = new Color(0.76f, 0.66f, 0.42f, 0.94f);

            var scrollbar = barGo.AddComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect's vertical position, where 1 means scrolled to
            // the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImg;
            var minThumb = barGo.AddComponent<RensarenCompactScrollbarThumb>();
            minThumb.Configure(scrollbar, scrollRect, 20f);
            
            scrollRect.verticalScrollbar = scrollbar;
            // With Permanent visibility the scrollbar stays shown even when all rows fit.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Each row's lambda captures its own id string literal, and several ids are matched
            // again by RefreshMainMenuStates; for example, fn_recover is lit by the auto-potion
            // flag.
            AddMenuSection(contentRt, "Chức năng");
            AddMenuRow(contentRt, "fn_ranking", "icon/item/etc/e070919_trophy.png", "Bảng xếp hạng", () => HandleMainMenuAction("fn_ranking"), false);
            AddMenuRow(contentRt, "fn_action", "interface/underbar/ub_new_icon_action.png", "Hành động", () => HandleMainMenuAction("fn_action"), false);
            AddMenuRow(contentRt, "fn_quest", "interface/underbar/ub_new_icon_quest.png", "Nhiệm vụ", () => HandleMainMenuAction("fn_quest"), false);
            AddMenuRow(contentRt, "fn_party", "icon/action/icon_cha_party.png", "Tổ đội (P)", () => HandleMainMenuAction("fn_party"), false);
            AddMenuRow(contentRt, "fn_ptm", "interface/underbar/ub_new_icon_ptm.png", "Ghép tổ đội (E)", () => HandleMainMenuAction("fn_ptm"), false);
            AddMenuRow(contentRt, "fn_commu", "interface/underbar/ub_new_icon_commu.png", "Cộng đồng", () => HandleMainMenuAction("fn_commu"), false);
            AddMenuRow(contentRt, "fn_trade", "icon/action/icon_cha_exchange.png", "Giao dịch", () => HandleMainMenuAction("fn_trade"), false);
            AddMenuRow(contentRt, "fn_guild", "interface/underbar/ub_new_icon_guild.png", "Bang hội", () => HandleMainMenuAction("fn_guild"), false);
            AddMenuRow(contentRt, "fn_academy", "interface/underbar/ub_new_icon_apprenticeship.png", "Học viện", () => HandleMainMenuAction("fn_academy"), false);
            AddMenuRow(contentRt, "fn_job", "interface/equipment/equip_slot_job_button.png", "Nghề nghiệp (J)", () => HandleMainMenuAction("fn_job"), false);
            AddMenuRow(contentRt, "fn_fortress", "icon/etc/fortress_axe.png", "Công Thành Chiến", () => HandleMainMenuAction("fn_fortress"), false);
            AddMenuRow(contentRt, "fn_alchemy", "interface/underbar/ub_new_icon_alchemy.png", "Giả kim thuật", () => HandleMainMenuAction("fn_alchemy"), false);
            AddMenuRow(contentRt, "fn_stall", "interface/underbar/ub_new_icon_stall.png", "Gian hàng", () => HandleMainMenuAction("fn_stall"), false);
            AddMenuRow(contentRt, "fn_stallnet", "interface/underbar/ub_new_icon_stallnet.png", "Tìm gian hàng (F)", () => HandleMainMenuAction("fn_stallnet"), false);
            AddMenuRow(contentRt, "fn_pet_atk", "icon/action/cos_cmd_ai_attack.png", "Thú chiến đấu", () => HandleMainMenuAction("fn_pet_atk"), false);
            AddMenuRow(contentRt, "fn_pet_grab", "icon/action/cos_cmd_inventory.png", "Thú nhặt đồ", () => HandleMainMenuAction("fn_pet_grab"), false);
            AddMenuRow(contentRt, "fn_recover", "icon/action/icon_cha_helper.png", "Auto Bot", () => HandleMainMenuAction("fn_recover"), false);
            AddMenuRow(contentRt, "fn_mall", "interface/underbar/ub_new_mall.png", "Cửa hàng vật phẩm", () => HandleMainMenuAction("fn_mall"), false);
            AddMenuRow(contentRt, "fn_settings", "interface/underbar/ub_option_button.png", "Cài đặt (Tùy chọn)", () => HandleMainMenuAction("fn_settings"), false);
            // The window starts hidden and is stored only after it is fully built.
            panelGo.SetActive(false);
            _mainMenuPanel = panelGo;
        }

        private void RefreshMainMenuStates()
        {
            // The null-conditional reads leave pc or stats null when World is missing. Every flag
            // check then yields false, so all rows show as inactive.
            var pc = World?.PlayerCtrl;
            var stats = World?.Stats;

            // Both row colors are built once per call and shared by every row in the loop.
            var inactiveRowColor = new Color(0.105f, 0.135f, 0.125f, 0.96f);
            var activeRowColor = new Color(0.160f, 0.250f, 0.190f, 0.98f);

            for (var i = 0; i < _menuDynamicRows.Count; i++)
            {
                var row = _menuDynamicRows[i];
                // An entry without a background image (second item) or an icon image (third item)
                // cannot be shown as active or inactive, so it is skipped.
                if (row.Item2 == null || row.Item3 == null)
                {
                    continue;
                }

                string id = row.Item1;
                var isActive = false;

                // Ids not listed here keep isActive false and get the inactive color. Sit, walk
                // and free-PvP also swap their icon: for example, when stats.IsSitting is true,
                // the row shows the stand icon and the active green.
                switch (id)
                {
                    case "act_sit":
                        isActive = stats != null && stats.IsSitting;
                        row.Item3.sprite = UiSp(isActive ? "icon/action/icon_cha_stand.png" : "icon/action/icon_cha_sit.png");
                        break;
                    case "act_walk":
                        isActive = stats != null && stats.IsWalkMode;
                        row.Item3.sprite = UiSp(isActive ? "icon/action/icon_cha_run.png" : "icon/action/icon_cha_walk.png");
                        break;
                    case "act_follow":
                        isActive = pc != null && pc.IsFollowingTarget;
                        break;
                    case "act_autorun":
                        isActive = pc != null && pc.IsAutoRunning;
                        break;
                    case "act_helper":
                        isActive = pc != null && pc.IsCombatAssistActive;
                        break;
                    // The menu's fn_recover row and the act_autopos row share the auto-potion
                    // flag, so both light together.
                    case "fn_recover":
                    case "act_autopos":
                        isActive = pc != null && pc.IsAutoPotionActive;
                        break;
                    case "act_frpvp":
                        isActive = pc != null && pc.IsFreePvpActive;
                        row.Item3.sprite = UiSp(isActive ? "icon/action/icon_cha_frpvp_on.png" : "icon/action/icon_cha_frpvp_off.png");
                        break;
                }

                row.Item2.color = isActive ? activeRowColor : inactiveRowColor;
                // The fourth item is optional. When present, it turns pale green for active rows
                // and near-white otherwise.
                if (row.Item4 != null)
                {
                    row.Item4.color = isActive ? new Color(0.74f, 1f, 0.72f, 1f) : new Color(0.95f, 0.96f, 0.95f, 1f);
                }
            }
        }

        /// <summary>
        /// Creates a round button whose bottom-right corner is placed at bottomRightPos relative to
        /// the parent's bottom-right corner. It shows either a masked icon or a text symbol.
        /// </summary>
        private Button MakeImage4UtilityCircle(Transform parent, string name, Vector2 bottomRightPos, float size, Sprite iconSp, string symbolText, Action onClick, float iconInset = 8f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = bottomRightPos;
            rt.sizeDelta = new Vector2(size, size);

            var bg = go.AddComponent<Image>();
            bg.sprite = GetSoftCircleSprite();
            bg.color = new Color(0.160f, 0.180f, 0.200f, 0.62f);
            var btn = go.AddComponent<Button>();
            // Each click plays the UI click sound when an audio manager instance exists, then runs
            // onClick if one was given.
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });

            // An icon sprite takes precedence over symbolText. With neither, the button is just
            // the plain circle.
            if (iconSp != null)
            {
                // The mask is inset by iconInset on every side. For example, size 48 with the
                // default inset 8 leaves a 32 x 32 icon area.
                var iconMaskRt = new GameObject("Mask").AddComponent<RectTransform>();
                iconMaskRt.SetParent(rt, false);
                iconMaskRt.anchorMin = Vector2.zero;
                iconMaskRt.anchorMax = Vector2.one;
                iconMaskRt.offsetMin = new Vector2(iconInset, iconInset);
                iconMaskRt.offsetMax = new Vector2(-iconInset, -iconInset);
                var iconMaskImg = iconMaskRt.gameObject.AddComponent<Image>();
                // The Mask clips the icon to this sprite's shape, falling back to the soft circle
                // when the lookup yields null. showMaskGraphic false hides the mask image itself.
                iconMaskImg.sprite = UiSp("interface/minimap/mm_alpha.png") ?? GetSoftCircleSprite();
                iconMaskImg.raycastTarget = false;
                var mask = iconMaskRt.gameObject.AddComponent<Mask>();
                mask.showMaskGraphic = false;

                var ir = new GameObject("Icon").AddComponent<RectTransform>();
                ir.SetParent(iconMaskRt, false);
                StretchFull(ir);
                // The icon's raycast is off, so clicks pass through to the button's circle image.
                var ig = ir.gameObject.AddComponent<Image>();
                ig.sprite = iconSp;
                ig.color = new Color(1f, 1f, 1f, 0.92f);
                ig.raycastTarget = false;
            }
            else if (!string.IsNullOrEmpty(symbolText))
            {
                // The symbol text covers the whole button square and is centered in it.
                var txt = MakeText(rt, "Sym", Vector2.zero, new Vector2(size, size), 15, TextAnchor.MiddleCenter,
                    new Color(0.95f, 0.96f, 0.98f, 0.92f));
                txt.fontStyle = FontStyle.Bold;
                txt.text = symbolText;
            }

            return btn;
        }
    }
}
