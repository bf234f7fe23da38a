/*
 * Builds the shared frame for a world window: a centered box with a tiled background and border, a
 * header bar with title and close button, drag, bring-to-front and screen-fit behaviours, plus an
 * empty body rect handed back through bodyRt for the caller to fill. Each built window's starting
 * offset is stored in _defaultWindowPos, which ResetAllWindowPositions later walks to put windows
 * back and erase their saved positions in PlayerPrefs. AddEdgeFrame lays eight sprite pieces
 * around the box, and the header is then moved last so it draws above them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // Apply interactive frame window wrapper dynamically
        private GameObject BuildWindowFrame(string name, string title, Vector2 offset, Vector2 size, out RectTransform bodyRt)
        {
            bool isMobile = false;
            Vector2 adjustedSize = size;

            // Both anchors sit at the parent's center, so offset is measured from the center of
            // _windowsParent.
            var box = _hud.MakeBox(_windowsParent, name, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                offset, adjustedSize, new Color(0.06f, 0.06f, 0.065f, 0.98f), 0.5f, false);

            // Dark tiled background with a gold border.
            var boxImg = box.gameObject.GetComponent<Image>();
            // The second path is only tried when the first sprite is not found; if both are
            // missing the box keeps the flat fill color given to MakeBox.
            var dTile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png") ??
                        UiSp("interface/ifcommon/com_brown_tile.png");
            // The color is reset to white so the tile sprite shows untinted instead of being
            // multiplied by the dark fill.
            if (dTile != null) { boxImg.sprite = dTile; boxImg.type = Image.Type.Tiled; boxImg.color = Color.white; }
            _hud.AddGoldBorder(box, new Color(0.46f, 0.46f, 0.44f, 0.92f));

            // Header Title Bar
            var header = _hud.MakeBox(box, "Header", new Vector2(0f, 1f), new Vector2(1f, 1f),
                Vector2.zero, new Vector2(0, 28),
                new Color(0.11f, 0.11f, 0.115f, 0.96f), 1f, true);
            // The header is anchored across the top edge and these offsets override its size: 10
            // px in from each side, from 29 px to 3 px below the top, so it is 26 px tall.
            header.offsetMin = new Vector2(10, -29);
            header.offsetMax = new Vector2(-10, -3);

            // Header bar image using 'qst_detailwindo.png' (sliced when the sprite has borders)
            var hSprite = UiSp("interface/quest/qst_detailwindo.png");
            if (hSprite != null)
            {
                Image hImg = header.GetComponent<Image>();
                hImg.sprite = hSprite;
                var border = hSprite.border;
                // The sprite is sliced only when it carries a nine-slice border; any nonzero
                // border edge makes sqrMagnitude exceed 0.1.
                hImg.type = (border.sqrMagnitude > 0.1f) ? Image.Type.Sliced : Image.Type.Simple;
                hImg.color = Color.white;
            }

            // Title text centered
            var titleTxt = _hud.MakeSharpText(header, "Title", new Vector2(8, -2), new Vector2(size.x - 52, 22),
                fontSize: 13, align: TextAnchor.MiddleCenter, col: new Color(1f, 0.93f, 0.64f, 1f));
            
            // Auto-scale the title text
            titleTxt.resizeTextForBestFit = true;
            // With best fit on, the drawn size is chosen between 18 and 26, so the fontSize 13
            // passed above does not set the rendered size.
            titleTxt.resizeTextMinSize = 18;
            titleTxt.resizeTextMaxSize = 26;
            titleTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Lines that do not fit the 22 px height are cut off rather than spilling below the
            // header.
            titleTxt.verticalOverflow = VerticalWrapMode.Truncate;
            
            titleTxt.text = title;

            // Standardized close window building action
            Action closeBtnAct = () =>
            {
                // Window close sound
                RensarenAudioManager.Instance?.PlayUiClick();
                
                // Instantly dismiss floating tooltips under mouse
                _hud?.HideHoverTooltip();

                // The window is deactivated, not destroyed, so its contents and position survive
                // until it is shown again.
                box.gameObject.SetActive(false);
                // Only the skill and inventory windows have a preview stage, and it is hidden
                // together with its window.
                if (box.gameObject == _skillWin)
                {
                    // Hide the skill preview stage
                    _skillPreviewStage?.SetVisible(false);
                }
                if (box.gameObject == _invWin)
                {
                    // Hide the equipment preview stage
                    _equipPreviewStage?.SetVisible(false);
                }
            };

            // Close button with sprite
            var closeSprite = UiSp("interface/ifcommon/com_windowclose.png") ??
                              UiSp("interface/ifcommon/com_d_windowclose.png");
                              
            if (closeSprite != null)
            {
                var cGo = new GameObject("BtnClose");
                var cRt = cGo.AddComponent<RectTransform>();
                cRt.SetParent(header, false);
                // The button is pinned to the header's right edge, vertically centered, 4 px in,
                // as an 18 x 18 square.
                cRt.anchorMin = new Vector2(1f, 0.5f); cRt.anchorMax = new Vector2(1f, 0.5f);
                cRt.pivot = new Vector2(1f, 0.5f);
                cRt.anchoredPosition = new Vector2(-4f, 0f);
                cRt.sizeDelta = new Vector2(18f, 18f);

                var cImg = cGo.AddComponent<Image>();
                cImg.sprite = closeSprite;

                var cBtn = cGo.AddComponent<Button>();
                cBtn.onClick.AddListener(() => closeBtnAct());
            }
            else
            {
                // Fallback text button if the close sprite is missing
                _hud.MakeButton(header, "BtnClose", new Vector2(size.x - 42, -3), new Vector2(20, 18),
                    "X", () => closeBtnAct(),
                    new Color(0.38f, 0.12f, 0.12f, 1f), 10);
            }

            // The indexer overwrites rather than throws, so building a window with an existing key
            // replaces its stored offset.
            _defaultWindowPos[box.gameObject] = offset;

            // Enable dragging
            var dragger = header.gameObject.AddComponent<RensarenDraggableWindow>();
            dragger.Configure(box, _windowsParent as RectTransform, name);

            // Z-order
            box.gameObject.AddComponent<RensarenWindowBringToFront>().Configure(box);

            // Fit the window to the screen
            box.gameObject.AddComponent<BraviTraleWindowFitter>().Configure(box, _windowsParent as RectTransform, adjustedSize, offset);

            // This branch puts the body inside a masked, vertically scrolling viewport with the
            // same 12 px side and 33 px top insets as the plain body.
            if (isMobile)
            {
                // Mobile scroll viewport
                var vpGo = new GameObject("MobileBodyViewport");
                vpGo.transform.SetParent(box, false);
                var vpRt = vpGo.AddComponent<RectTransform>();
                vpRt.anchorMin = Vector2.zero; vpRt.anchorMax = Vector2.one;
                vpRt.offsetMin = new Vector2(12, 12); vpRt.offsetMax = new Vector2(-12, -33);

                var vpMask = vpGo.AddComponent<RectMask2D>();
                var vpImg = vpGo.AddComponent<Image>();
                // The almost transparent image gives the viewport a graphic that catches pointer
                // input for scrolling while staying effectively invisible.
                vpImg.color = new Color(0f, 0f, 0f, 0.001f);

                var scroll = vpGo.AddComponent<ScrollRect>();
                scroll.horizontal = false; scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 28f;
                scroll.inertia = true;
                scroll.decelerationRate = 0.14f;
                scroll.viewport = vpRt;

                // Content panel spanning full width, at least 380 high
                var cnGo = new GameObject("Body");
                cnGo.transform.SetParent(vpRt, false);
                bodyRt = cnGo.AddComponent<RectTransform>();
                bodyRt.anchorMin = new Vector2(0f, 1f);
                bodyRt.anchorMax = new Vector2(1f, 1f);
                bodyRt.pivot = new Vector2(0.5f, 1f);
                bodyRt.anchoredPosition = Vector2.zero;
                // The content is at least 380 px tall: a 300 px window gives max(380, 255) = 380,
                // a 600 px window gives 555.
                bodyRt.sizeDelta = new Vector2(0f, Mathf.Max(380f, size.y - 45f));

                scroll.content = bodyRt;

                // Visible gold scroll track with a handle
                var trackGo = new GameObject("MobileScrollTrack");
                trackGo.transform.SetParent(box, false);
                var trackRt = trackGo.AddComponent<RectTransform>();
                trackRt.anchorMin = new Vector2(1f, 0f);
                trackRt.anchorMax = new Vector2(1f, 1f);
                trackRt.pivot = new Vector2(1f, 0.5f);
                // The track is a 6 px strip on the right edge, from 14 px above the bottom to 35
                // px below the top, clear of the header.
                trackRt.offsetMin = new Vector2(-10f, 14f);
                trackRt.offsetMax = new Vector2(-4f, -35f);
                var trackImg = trackGo.AddComponent<Image>();
                trackImg.color = new Color(0.080f, 0.080f, 0.100f, 0.72f);

                var slideArea = new GameObject("SlideArea").AddComponent<RectTransform>();
                slideArea.SetParent(trackRt, false);
                slideArea.anchorMin = Vector2.zero;
                slideArea.anchorMax = Vector2.one;
                slideArea.offsetMin = Vector2.zero;
                slideArea.offsetMax = Vector2.zero;

                var handleGo = new GameObject("Handle");
                handleGo.transform.SetParent(slideArea, false);
                var handleRt = handleGo.AddComponent<RectTransform>();
                handleRt.anchorMin = Vector2.zero;
                // The handle fills the slide area; the Scrollbar resizes and moves it from the
                // scroll position.
                handleRt.anchorMax = Vector2.one;
                handleRt.offsetMin = Vector2.zero;
                handleRt.offsetMax = Vector2.zero;
                var handleImg = handleGo.AddComponent<Image>();
                handleImg.color = new Color(0.88f, 0.74f, 0.34f, 0.9f);

                var scrollbar = trackGo.AddComponent<Scrollbar>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                scrollbar.handleRect = handleRt;
                scrollbar.targetGraphic = handleImg;
                scroll.verticalScrollbar = scrollbar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

                // The component is bound to the scroll rect so the body returns to the top when
                // the window is enabled again.
                box.gameObject.AddComponent<RensarenWindowScrollTopOnEnable>().Bind(scroll);
            }
            else
            {
                // Standard desktop body (zero visible scrollbar)
                var bodyGo = new GameObject("Body");
                bodyGo.transform.SetParent(box, false);
                bodyRt = bodyGo.AddComponent<RectTransform>();
                bodyRt.anchorMin = Vector2.zero; bodyRt.anchorMax = Vector2.one;
                // The body fills the box minus 12 px on the sides and bottom and 33 px at the top,
                // just below the header's lower edge at 29 px.
                bodyRt.offsetMin = new Vector2(12, 12); bodyRt.offsetMax = new Vector2(-12, -33);
            }

            // Ornate edge trim
            AddEdgeFrame(box, "interface/equipment/equip_window_", bw: 11, th: 11);

            // Header is moved AFTER the edge trim so it sits on top and its close button stays clickable.
            header.SetAsLastSibling();

            return box.gameObject;
        }

        /// <summary>
        /// Restores every recorded window to the offset it was built with and deletes its saved X
        /// and Y keys, so a later load does not move it back.
        /// </summary>
        public void ResetAllWindowPositions()
        {
            foreach (var kvp in _defaultWindowPos)
            {
                // Destroyed windows compare equal to null in Unity and are skipped.
                if (kvp.Key == null) continue;
                var rt = kvp.Key.GetComponent<RectTransform>();
                if (rt != null) rt.anchoredPosition = kvp.Value;
                // clear stored save so it doesn't pop back when reopened
                PlayerPrefs.DeleteKey("RENSAREN_WINPOS_" + kvp.Key.name + "_X");
                PlayerPrefs.DeleteKey("RENSAREN_WINPOS_" + kvp.Key.name + "_Y");
            }
            // Save writes the deletions to storage at once instead of waiting for application
            // exit.
            PlayerPrefs.Save();
        }

        // Adds the edge frame slices with the given border width & thickness
        private static void AddEdgeFrame(RectTransform box, string prefix, float bw = 11f, float th = 11f)
        {
            // Each piece is parented to box, so calling this before header.SetAsLastSibling keeps
            // the header above the trim.
            GameObject AddEdgePiece(string name, string suf, Vector2 aMin, Vector2 aMax,
                                    Vector2 oMin, Vector2 oMax, bool slice)
            {
                var go = new GameObject("Border" + name);
                go.transform.SetParent(box, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = aMin; rt.anchorMax = aMax;
                rt.offsetMin = oMin; rt.offsetMax = oMax;
                var im = go.AddComponent<Image>();
                var sp = UiSp(prefix + suf);
                // Without a sprite the piece keeps a default Image with no sprite assigned.
                if (sp != null) { im.sprite = sp; im.type = slice ? Image.Type.Sliced : Image.Type.Simple; im.color = Color.white; }
                return go;
            }

            // Edges are inset so they don't overlap the corners.
            AddEdgePiece("Fr_T",  "mid_up.png",    new Vector2(0, 1), new Vector2(1, 1), new Vector2(bw, -th), new Vector2(-bw,  0),  true);
            AddEdgePiece("Fr_B",  "mid_down.png",  new Vector2(0, 0), new Vector2(1, 0), new Vector2(bw,   0), new Vector2(-bw, th), true);
            AddEdgePiece("Fr_L",  "left_side.png", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0,    th), new Vector2(bw, -th), true);
            AddEdgePiece("Fr_R",  "right_side.png",new Vector2(1, 0), new Vector2(1, 1), new Vector2(-bw,  th), new Vector2(0,  -th), true);
                  
            // Corners are 11 x 11 fixed squares at each anchor, so they use Simple instead of
            // Sliced.
            AddEdgePiece("Fr_TL", "left_up.png",   new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -th), new Vector2(bw, 0),  false);
            AddEdgePiece("Fr_TR", "right_up.png",  new Vector2(1, 1), new Vector2(1, 1), new Vector2(-bw,-th), new Vector2(0, 0),  false);
            AddEdgePiece("Fr_BL", "left_down.png", new Vector2(0, 0), new Vector2(0, 0), Vector2.zero,        new Vector2(bw, th),  false);
            AddEdgePiece("Fr_BR", "right_down.png",new Vector2(1, 0), new Vector2(1, 0), new Vector2(-bw,  0), new Vector2(0,  th),  false);
        }
    }
}
