/*
 * Builds reusable uGUI widgets for the windows of this partial class: a page spin strip with
 * previous and next arrows, a vertical scroll list with an optional arrow-and-thumb scrollbar,
 * icon slot cells, labelled buttons and action rows. It also provides a helper that empties a
 * container, and declares the instance state fields of the class. Each builder creates GameObjects
 * under the given parent and wires click listeners that play the UI click sound and then invoke
 * the caller's callback. MakeScrollList hands back its Content transform through an out parameter;
 * rows or cells added there are sized by the layout group and ContentSizeFitter, and that size
 * gives the ScrollRect its range. ClearChildren destroys every child of a transform, so such
 * content can be emptied and rebuilt.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>Silkroad retail window layouts.</summary>
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>Prev arrow + page label + next arrow strip.</summary>
        void BuildPk2SpinControl(
            Transform parent,
            Vector2 pos,
            float s,
            string pageText,
            bool canPrev,
            bool canNext,
            Action onPrev,
            Action onNext)
        {
            // The strip is 50*s wide: a 16*s arrow at x 0, an 18*s label at 16*s and a 16*s arrow
            // at 34*s tile it exactly, because 16+18+16 = 50. Both anchors sit at the parent's
            // top-left corner, so pos is an offset from there.
            RectTransform wrap = _hud.MakeBox(parent, "GDR_STORE_SPIN_PAGE", new Vector2(0f, 1f), new Vector2(0f, 1f), pos,
                new Vector2(50f * s, 16f * s), Color.clear);
            var leftImage = _hud.MakeBox(wrap, "Prev", new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                new Vector2(16f * s, 16f * s), Color.white);
            var leftImg = leftImage.GetComponent<Image>();
            // When paging back is not possible the disabled arrow is requested; if that lookup
            // gives null, the normal arrow sprite is used instead.
            leftImg.sprite = UiSp(canPrev
                    ? "interface/ifcommon/com_left_arrow.png"
                    : "interface/ifcommon/com_left_arrow_disable.png")
                ?? UiSp("interface/ifcommon/com_left_arrow.png");
            var leftBtn = leftImage.gameObject.AddComponent<Button>();
            leftBtn.targetGraphic = leftImg;
            // The enabled state is fixed when the strip is built, and nothing here updates it when
            // the page changes.
            leftBtn.interactable = canPrev;
            // Sprite-swap states are applied only to an enabled arrow, so a disabled arrow keeps
            // the sprite chosen above.
            if (canPrev)
                RensarenUiFactory.ApplyButtonSpriteState(leftBtn, "interface/ifcommon/com_left_arrow.ddj");
            // The click sound plays first; a null onPrev leaves only the sound.
            leftBtn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onPrev?.Invoke(); });

            var pageTxt = _hud.MakeText(wrap, "Page", new Vector2(16f * s, 0f), new Vector2(18f * s, 16f * s), 10,
                TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.64f, 1f), true);
            pageTxt.fontStyle = FontStyle.Bold;
            // Overflow lets page text wider than the 18*s box, such as "10/12", extend sideways
            // instead of wrapping onto a second line.
            pageTxt.horizontalOverflow = HorizontalWrapMode.Overflow;
            pageTxt.text = pageText;

            var rightImage = _hud.MakeBox(wrap, "Next", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(34f * s, 0f),
                new Vector2(16f * s, 16f * s), Color.white);
            var rightImg = rightImage.GetComponent<Image>();
            // Same selection and fallback as the left arrow, driven by canNext.
            rightImg.sprite = UiSp(canNext
                    ? "interface/ifcommon/com_right_arrow.png"
                    : "interface/ifcommon/com_right_arrow_disable.png")
                ?? UiSp("interface/ifcommon/com_right_arrow.png");
            var rightBtn = rightImage.gameObject.AddComponent<Button>();
            rightBtn.targetGraphic = rightImg;
            rightBtn.interactable = canNext;
            if (canNext)
                RensarenUiFactory.ApplyButtonSpriteState(rightBtn, "interface/ifcommon/com_right_arrow.ddj");
            rightBtn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onNext?.Invoke(); });
        }

        /// <summary>Gives a borderless sprite a border so it can be drawn as a sliced image.</summary>
        static Sprite MakeSlicedSprite(Sprite src, float borderPx = 4f)
        {
            // A null sprite or a sprite without a texture is returned unchanged, so a missing
            // asset still comes back as null.
            if (src == null || src.texture == null) return src;
            // A sprite that already has a border, meaning the squared length of its border vector
            // is above 0.1, is reused as is; only borderless sprites get a new one.
            if (src.border.sqrMagnitude > 0.1f) return src;

            // Scale factor for the border: at 100 pixels per unit or less it is 1, and at 200 it
            // is 2, which doubles the border.
            float px = Mathf.Max(1f, src.pixelsPerUnit / 100f);
            // The border is capped at 35% of the shorter side so opposite borders cannot meet.
            // With borderPx 3 at factor 1, a 10x40 sprite gets min(3, 3.5) = 3, while an 8-wide
            // sprite gets min(3, 2.8) = 2.8.
            float b = Mathf.Min(borderPx * px, Mathf.Min(src.rect.width, src.rect.height) * 0.35f);
            // Each call creates a new Sprite that has the same texture and rect, a centred pivot,
            // a FullRect mesh and the same border on all four sides.
            return Sprite.Create(src.texture, src.rect, new Vector2(0.5f, 0.5f), src.pixelsPerUnit, 0, SpriteMeshType.FullRect,
                new Vector4(b, b, b, b));
        }

        /// <summary>
        /// Overload for callers that do not need the ScrollRect; it discards the extra out value.
        /// </summary>
        GameObject MakeScrollList(Transform parent, Vector2 pos, Vector2 size, out Transform contentParent, bool useGrid = false, Vector2 cellSize = default, bool addScrollbar = false)
            => MakeScrollList(parent, pos, size, out contentParent, useGrid, cellSize, addScrollbar, out _);

        /// <summary>
        /// The returned object is the masked viewport carrying the ScrollRect. contentParent
        /// receives the Content RectTransform, and outScrollRect receives the ScrollRect.
        /// </summary>
        GameObject MakeScrollList(Transform parent, Vector2 pos, Vector2 size, out Transform contentParent, bool useGrid, Vector2 cellSize, bool addScrollbar, out ScrollRect outScrollRect)
        {
            var go = new GameObject("ScrollList");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // With a scrollbar the viewport is 14 narrower, so the 12-wide bar column placed at
            // size.x - 12 leaves a 2-unit gap. For example, size.x 300 gives a 286-wide viewport
            // and a bar from 288 to 300.
            rt.anchoredPosition = pos; rt.sizeDelta = new Vector2(addScrollbar ? size.x - 14f : size.x, size.y);
            var img = go.AddComponent<Image>(); img.color = new Color(0.05f, 0.04f, 0.03f, 0.85f);
            // RectMask2D clips rows scrolled outside the viewport.
            go.AddComponent<RectMask2D>();

            var sr = go.AddComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true;
            // Clamped movement stops content at the ends without elastic overshoot. The low
            // deceleration rate makes a fling die out quickly.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true; sr.decelerationRate = 0.08f;
            sr.scrollSensitivity = 36f;
            outScrollRect = sr;

            if (addScrollbar)
            {
                // The scrollbar column is parented to parent, not to the list, so it lies outside
                // the mask. Moving or destroying the list object does not affect it.
                var scrollRoot = new GameObject("VScrollRoot");
                scrollRoot.transform.SetParent(parent, false);
                var rensarenRt = scrollRoot.AddComponent<RectTransform>();
                rensarenRt.anchorMin = new Vector2(0f, 1f);
                rensarenRt.anchorMax = new Vector2(0f, 1f);
                rensarenRt.pivot = new Vector2(0f, 1f);
                rensarenRt.anchoredPosition = new Vector2(pos.x + size.x - 12f, pos.y);
                rensarenRt.sizeDelta = new Vector2(12f, size.y);

                // Arrow rows are 11 tall, or 20% of the height for short lists; for example, a
                // height of 40 gives 8.
                float arrowRowH = Mathf.Min(11f, size.y * 0.2f);
                var upGo = new GameObject("ScrollUp");
                upGo.transform.SetParent(rensarenRt, false);
                var upRt = upGo.AddComponent<RectTransform>();
                upRt.anchorMin = new Vector2(0f, 1f);
                upRt.anchorMax = new Vector2(1f, 1f);
                upRt.pivot = new Vector2(0.5f, 1f);
                upRt.anchoredPosition = Vector2.zero;
                upRt.sizeDelta = new Vector2(0f, arrowRowH);
                var upImg = upGo.AddComponent<Image>();
                upImg.sprite = UiSp("interface/chattingwnd/chat_arrow_up.png") ?? UiSp("interface/guide/gd_scroll_up.png");
                upImg.color = Color.white;
                var upBtn = upGo.AddComponent<Button>();
                upBtn.targetGraphic = upImg;
                RensarenUiFactory.ApplyButtonSpriteState(upBtn, "interface/chattingwnd/chat_arrow_up.ddj");
                upBtn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick();
                    // The step converts 64 units into a normalized amount of the scroll range
                    // (content height minus list height), clamped to 0.08–0.35. Content 520 over
                    // 200 gives 64/320 = 0.2, and content 1000 over 200 gives 0.08. With no
                    // content, or content at most 4 taller than the list, the step is 0.25.
                    float contentH = sr.content != null ? sr.content.rect.height : 0f;
                    float normStep = sr.content != null && contentH > size.y + 4f
                        ? Mathf.Clamp(64f / (contentH - size.y), 0.08f, 0.35f)
                        : 0.25f;
                    // Normalized position 1 is the top, so the up arrow adds the step and then
                    // clamps to 0..1.
                    sr.verticalNormalizedPosition = Mathf.Clamp01(sr.verticalNormalizedPosition + normStep);
                });

                var downGo = new GameObject("ScrollDown");
                downGo.transform.SetParent(rensarenRt, false);
                var downRt = downGo.AddComponent<RectTransform>();
                downRt.anchorMin = new Vector2(0f, 0f);
                downRt.anchorMax = new Vector2(1f, 0f);
                downRt.pivot = new Vector2(0.5f, 0f);
                downRt.anchoredPosition = Vector2.zero;
                downRt.sizeDelta = new Vector2(0f, arrowRowH);
                var downImg = downGo.AddComponent<Image>();
                downImg.sprite = UiSp("interface/chattingwnd/chat_arrow_down.png") ?? UiSp("interface/guide/gd_scroll_down.png");
                downImg.color = Color.white;
                var downBtn = downGo.AddComponent<Button>();
                downBtn.targetGraphic = downImg;
                RensarenUiFactory.ApplyButtonSpriteState(downBtn, "interface/chattingwnd/chat_arrow_down.ddj");
                downBtn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick();
                    float contentH = sr.content != null ? sr.content.rect.height : 0f;
                    float normStep = sr.content != null && contentH > size.y + 4f
                        ? Mathf.Clamp(64f / (contentH - size.y), 0.08f, 0.35f)
                        : 0.25f;
                    // The down arrow subtracts the same step as the up arrow.
                    sr.verticalNormalizedPosition = Mathf.Clamp01(sr.verticalNormalizedPosition - normStep);
                });

                var scrollbar = new GameObject("VScroll");
                scrollbar.transform.SetParent(rensarenRt, false);
                var sbrt = scrollbar.AddComponent<RectTransform>();
                sbrt.anchorMin = Vector2.zero;
                sbrt.anchorMax = Vector2.one;
                // The track fills the column between the two arrow rows.
                sbrt.offsetMin = new Vector2(0f, arrowRowH);
                sbrt.offsetMax = new Vector2(0f, -arrowRowH);
                var sbImg = scrollbar.AddComponent<Image>();
                var barTrack = UiSp("interface/ifcommon/com_scroll_bar.png");
                // Without the track sprite, a dark solid fill stands in for it.
                if (barTrack != null)
                {
                    sbImg.sprite = barTrack;
                    sbImg.type = Image.Type.Simple;
                    sbImg.color = Color.white;
                }
                else
                    sbImg.color = new Color(0.09f, 0.08f, 0.06f, 0.96f);

                var slidingArea = new GameObject("SlidingArea");
                slidingArea.transform.SetParent(sbrt, false);
                var slRt = slidingArea.AddComponent<RectTransform>();
                slRt.anchorMin = Vector2.zero;
                slRt.anchorMax = Vector2.one;
                // A 1-unit inset on every side keeps the handle off the track's edges.
                slRt.offsetMin = new Vector2(1f, 1f);
                slRt.offsetMax = new Vector2(-1f, -1f);

                var handle = new GameObject("Handle");
                handle.transform.SetParent(slRt, false);
                var hrt = handle.AddComponent<RectTransform>();
                hrt.anchorMin = Vector2.zero;
                hrt.anchorMax = Vector2.one;
                hrt.offsetMin = Vector2.zero;
                hrt.offsetMax = Vector2.zero;
                var handleImg = handle.AddComponent<Image>();
                // Thumb sprites get a 3-pixel border so the Sliced handle can stretch to any
                // length without stretching its ends; a missing sprite stays null.
                var thumb = MakeSlicedSprite(UiSp("interface/ifcommon/com_scroll_button.png"), 3f);
                var thumbFocus = MakeSlicedSprite(UiSp("interface/ifcommon/com_scroll_button_focus.png"), 3f);
                var thumbPress = MakeSlicedSprite(UiSp("interface/ifcommon/com_scroll_button_press.png"), 3f);
                handleImg.sprite = thumb;
                // Sliced drawing is used only when a thumb sprite exists.
                handleImg.type = thumb != null ? Image.Type.Sliced : Image.Type.Simple;
                handleImg.color = Color.white;

                var sb = sbrt.gameObject.AddComponent<Scrollbar>();
                sb.direction = Scrollbar.Direction.BottomToTop;
                sb.handleRect = hrt;
                sb.targetGraphic = handleImg;
                // Sprite swap is set only if a focus or press sprite exists; otherwise the
                // Scrollbar keeps its default transition. Pressed falls back from press to focus
                // to plain.
                if (thumbFocus != null || thumbPress != null)
                {
                    sb.transition = Selectable.Transition.SpriteSwap;
                    sb.spriteState = new SpriteState
                    {
                        highlightedSprite = thumbFocus ?? thumb,
                        selectedSprite = thumbFocus ?? thumb,
                        pressedSprite = thumbPress ?? thumbFocus ?? thumb,
                        disabledSprite = thumb
                    };
                }
                sbrt.gameObject.AddComponent<RensarenCompactScrollbarThumb>().Configure(sb, sr, 22f);
                // Linking the two makes dragging the handle scroll the list and makes scrolling
                // move the handle.
                sr.verticalScrollbar = sb;
                // Always reserve strip width; hiding the bar leaves an empty gutter (Silkroad lists look wrong).
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            // Content is anchored across the top with a top pivot. Zero sizeDelta makes its width
            // match the viewport, and its height comes from the size fitter below.
            var content = new GameObject("Content");
            content.transform.SetParent(rt, false);
            var crt = content.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(0f, 1f); crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.sizeDelta = new Vector2(0f, 0f);

            // Grid mode uses cellSize as given, which is (0,0) when the caller omits it, with 5
            // spacing and 6 padding.
            if (useGrid)
            {
                var grid = content.AddComponent<GridLayoutGroup>();
                grid.cellSize = cellSize;
                grid.spacing = new Vector2(5f, 5f);
                grid.padding = new RectOffset(6, 6, 6, 6);
            }
            else
            {
                // List mode stretches rows to full width and takes each row's height from its
                // preferred height, such as the LayoutElement MakeRowAction adds.
                var vlg = content.AddComponent<VerticalLayoutGroup>();
                vlg.spacing = 2f;
                vlg.padding = new RectOffset(4, 4, 4, 4);
                vlg.childControlWidth = true;
                vlg.childControlHeight = true;
                vlg.childForceExpandWidth = true;
                vlg.childForceExpandHeight = false;
            }
            // Preferred vertical fit makes Content as tall as its rows plus spacing and padding,
            // which is what gives the ScrollRect something to scroll.
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The arrow listeners read sr.content at click time, so assigning it after they are
            // created still reaches them.
            sr.content = crt;
            contentParent = crt;
            return go;
        }

        /// <summary>
        /// The cell is a dark background with a gold border, plus an optional button, an icon inset
        /// 3 units, and corner text in the bottom-right.
        /// </summary>
        GameObject MakeSlotCell(Transform parent, string cornerTag, Sprite sp, Color? tint, Action onClick)
        {
            var cell = new GameObject("Slot");
            cell.transform.SetParent(parent, false);
            var bg = cell.AddComponent<Image>();
            bg.color = new Color(0.11f, 0.09f, 0.07f, 0.96f);
            // GetComponent finds a RectTransform only because adding the Image above created one,
            // so this call must stay after that line.
            _hud.AddGoldBorder(cell.GetComponent<RectTransform>(), new Color(0.58f, 0.48f, 0.25f, 0.9f));
            // A button is added only when a callback is given, so a null onClick gives a cell that
            // cannot be clicked.
            if (onClick != null)
            {
                var bt = cell.AddComponent<Button>();
                bt.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick(); });
            }
            if (sp != null)
            {
                var iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(cell.transform, false);
                var irt = iconGo.AddComponent<RectTransform>();
                irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
                irt.offsetMin = new Vector2(3f, 3f); irt.offsetMax = new Vector2(-3f, -3f);
                var iimg = iconGo.AddComponent<Image>();
                iimg.sprite = sp;
                iimg.color = tint ?? Color.white;
                // Icon and tag ignore raycasts, so pointer events land on the cell's own Image and
                // reach its Button.
                iimg.raycastTarget = false;
            }
            if (!string.IsNullOrEmpty(cornerTag))
            {
                var tagGo = new GameObject("Tag");
                tagGo.transform.SetParent(cell.transform, false);
                var trt = tagGo.AddComponent<RectTransform>();
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = new Vector2(2f, 1f); trt.offsetMax = new Vector2(-2f, -1f);
                var t = tagGo.AddComponent<Text>();
                t.font = _font;
                t.fontSize = 9;
                t.alignment = TextAnchor.LowerRight;
                t.color = new Color(1f, 0.94f, 0.62f, 1f);
                t.text = cornerTag;
                t.raycastTarget = false;
                // A dark outline offset by 1.2 keeps the small text readable over the icon.
                var o = tagGo.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.95f);
                o.effectDistance = new Vector2(1.2f, -1.2f);
            }
            return cell;
        }

        /// <summary>
        /// The border lookup relies on the Image being added first, as in MakeSlotCell. The label
        /// fills the whole button, and a null onClick plays only the sound.
        /// </summary>
        Button MakeStyledButton(Transform parent, string label, Action onClick, Color bg, int fontSize)
        {
            var go = new GameObject("TabBtn");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>(); img.color = bg;
            _hud.AddGoldBorder(go.GetComponent<RectTransform>(), new Color(0.75f, 0.6f, 0.28f, 0.9f));
            var btn = go.AddComponent<Button>();
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            var tgo = new GameObject("Text");
            tgo.transform.SetParent(go.transform, false);
            var trt = tgo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            var t = tgo.AddComponent<Text>();
            t.font = _font; t.fontSize = fontSize; t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(0.98f, 0.93f, 0.78f, 1f);
            t.text = label;
            return btn;
        }

        /// <summary>
        /// Sets a preferred height of 48, which a vertical layout that controls child height, like
        /// the one from MakeScrollList, uses as the row height.
        /// </summary>
        void MakeRowAction(Transform parent, Sprite icon, string title, string subtitle, string btnLabel, Action onClick)
        {
            var row = new GameObject("Row");
            row.transform.SetParent(parent, false);
            var rowBg = row.AddComponent<Image>();
            rowBg.color = new Color(0.12f, 0.1f, 0.08f, 0.94f);
            var le = row.AddComponent<LayoutElement>(); le.preferredHeight = 48f;
            // lx is where the text column starts: 6 without an icon, or 48 with one (6 margin + 36
            // icon + 6 gap).
            float lx = 6f;
            if (icon != null)
            {
                var iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(row.transform, false);
                var irt = iconGo.AddComponent<RectTransform>();
                irt.anchorMin = new Vector2(0f, 0.5f); irt.anchorMax = new Vector2(0f, 0.5f);
                irt.pivot = new Vector2(0f, 0.5f);
                irt.anchoredPosition = new Vector2(6f, 0f); irt.sizeDelta = new Vector2(36f, 36f);
                var iimg = iconGo.AddComponent<Image>(); iimg.sprite = icon;
                lx = 48f;
            }
            // Title and subtitle widths are fixed, not derived from the row width. The action
            // button is anchored 8 in from the right edge and is 88 wide.
            _hud.MakeText(row.transform, "Title", new Vector2(lx, -4f), new Vector2(320f, 18f), 11, TextAnchor.MiddleLeft,
                new Color(1f, 0.92f, 0.6f, 1f), true).text = title;
            _hud.MakeText(row.transform, "Sub", new Vector2(lx, -23f), new Vector2(335f, 22f), 9, TextAnchor.UpperLeft,
                new Color(0.86f, 0.86f, 0.84f, 1f)).text = subtitle;
            var bgo = new GameObject("ActBtn");
            bgo.transform.SetParent(row.transform, false);
            var brt = bgo.AddComponent<RectTransform>();
            brt.anchorMin = new Vector2(1f, 0.5f); brt.anchorMax = new Vector2(1f, 0.5f);
            brt.pivot = new Vector2(1f, 0.5f);
            brt.anchoredPosition = new Vector2(-8f, 0f); brt.sizeDelta = new Vector2(88f, 26f);
            var bimg = bgo.AddComponent<Image>();
            bimg.sprite = UiSp("interface/ifcommon/com_button.png");
            bimg.color = Color.white;
            var btn = bgo.AddComponent<Button>();
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            var thgo = new GameObject("Text");
            thgo.transform.SetParent(bgo.transform, false);
            var thrt = thgo.AddComponent<RectTransform>();
            thrt.anchorMin = Vector2.zero; thrt.anchorMax = Vector2.one;
            thrt.offsetMin = Vector2.zero; thrt.offsetMax = Vector2.zero;
            var tht = thgo.AddComponent<Text>();
            tht.font = _font; tht.fontSize = 10; tht.alignment = TextAnchor.MiddleCenter;
            tht.color = new Color(1f, 0.95f, 0.8f, 1f);
            tht.text = btnLabel;
        }

        /// <summary>
        /// A null transform is ignored without marking the UI dirty.
        /// </summary>
        static void ClearChildren(Transform t)
        {
            if (t == null) return;
            // Children are walked from last to first. Object.Destroy is deferred to the end of the
            // frame, so layout still sees the old children during the current frame.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
            // Called even when there were no children to remove.
            RensarenLocalization.MarkUiDirty();
        }

        // ─── state ───────────────────────────────────────────────────────────

        private readonly Text[] _charJobNameTexts = new Text[3];
        /// <summary>
        /// Fixed-length arrays of 3, indexed in step with _charJobNameTexts.
        /// </summary>
        private readonly Image[] _charJobBarFills = new Image[3];
        private readonly Text[] _charJobExpTexts = new Text[3];
        /// <summary>
        /// Each entry ties an item definition to the overlay image, hand and text that show its
        /// cooldown.
        /// </summary>
        private readonly List<(RensarenGameItemDef def, Image cdOverlay, RectTransform cdHand, Text cdText)> _invCdSlots = new();
        /// <summary>
        /// -1 is the starting value for both inventory indices.
        /// </summary>
        private int _revInvIdx = -1;
        private int _selectedInvIdx = -1;
        private string _selectedEquipSlot = "";
        private int _revSubTab = 1;

        /// <summary>
        /// Three page tab buttons; the background and label arrays share the same index.
        /// </summary>
        private readonly Button[] _invPageBtns = new Button[3];
        private readonly Image[] _invPageBgs = new Image[3];
        private readonly Text[] _invPageLbls = new Text[3];

        /// <summary>
        /// Keyed by window GameObject, with one stored position per window.
        /// </summary>
        private readonly Dictionary<GameObject, Vector2> _defaultWindowPos = new();
        private string _questRegion = "all";
        private bool _mapWorldMode = true;
        private bool _mapShowMonsters = true;
        private bool _mapShowNpcNames = true;
        private float _mapZoom = 2.35f;
        private Vector2 _mapBaseSize = new Vector2(1200f, 400f);
        private readonly Dictionary<int, Image> _mapHubBtnImgs = new Dictionary<int, Image>();
        private int _mapRevDungeonGroupOpen = -1;
        private readonly List<Image> _mapRevPinImgs = new List<Image>();
        private int _mapGuideTab = 1;
        private readonly List<string> _mapGuideGroups = new List<string>();
        private int _optSelectedKeyIdx = -1;
        private string _optRebindKeyId = "";
        private string _optOpenDropdown = "";
        /// <summary>
        /// Applied and draft option states start as separate instances.
        /// </summary>
        private SilkroadOptionState _optApplied = new SilkroadOptionState();
        private SilkroadOptionState _optDraft = new SilkroadOptionState();
        private bool _optShowMonsterNames = true;
        private bool _optShowDamageNumbers = true;
        private bool _optVoiceEnabled = true;
        private float _learnTreeScrollNorm = 1f;
        private bool _learnRootOpen = true;
        /// <summary>
        /// Category names match here regardless of letter case.
        /// </summary>
        private readonly HashSet<string> _learnClosedCats = new(StringComparer.OrdinalIgnoreCase);
        private string _learnRecipeMsg = "";
        private string _npcTalkFeedback = "";
        /// <summary>
        /// Both buy-dialog values start at 1.
        /// </summary>
        private int _shopBuyModalPayDev = 1;
        private int _shopBuyModalQty = 1;
    }
}
