/*
 * Builds a hover tooltip on the HUD root, places it near a screen point, and provides helpers that
 * create boxes, text, buttons and gauges. It also declares runtime state fields for bars, minimap,
 * chat, notices and timers. BuildHoverTooltip must run before ShowHoverTooltip. It creates the
 * tooltip hidden and stores its pieces in fields (_tooltipGo, _tooltipRt, the title and body Text,
 * the two sign icons), which the show and hide methods read later. ShowHoverTooltip sanitizes and
 * translates the text, caps the title width, forces a layout rebuild, then clamps the position
 * inside the HUD. The show, hide and verify-request methods share the _verifyTooltipNextLateUpdate
 * flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Tooltip khung nhiều mảnh (client <c>frame_tooltip</c>): 4 cạnh + 4 góc, stack tên/mô tả. Xuất hiện tức thì,
        /// ẩn ngay khi rời đối tượng — đáp ứng desktop lẫn mobile.
        /// </summary>
        private void BuildHoverTooltip()
        {
            var tip = new GameObject("HoverTooltip");
            // The tooltip is parented to _hudRoot, so _hudRoot must already exist when this runs.
            tip.transform.SetParent(_hudRoot.transform, false);
            _tooltipRt = tip.AddComponent<RectTransform>();
            // The anchors sit at the HUD centre and the pivot is top-left, so anchoredPosition in
            // ShowHoverTooltip is the tooltip's top-left corner measured from the HUD centre.
            _tooltipRt.anchorMin = new Vector2(0.5f, 0.5f);
            _tooltipRt.anchorMax = new Vector2(0.5f, 0.5f);
            _tooltipRt.pivot = new Vector2(0f, 1f);
            // The 284x160 start size is also the fallback ShowHoverTooltip uses when the rect is
            // not yet laid out.
            _tooltipRt.sizeDelta = new Vector2(284f, 160f);
            var bg = tip.AddComponent<Image>();
            bg.color = new Color(8f / 255f, 16f / 255f, 49f / 255f, 0.87f);
            // Both the background and the CanvasGroup refuse raycasts, so the tooltip never
            // catches the pointer, even when it lies over the object being hovered.
            bg.raycastTarget = false;
            var grp = tip.AddComponent<CanvasGroup>();
            grp.blocksRaycasts = false;
            grp.interactable = false;
            // 8 mảnh khung nền tooltip — lùi sau text
            var tipFrame = new GameObject("TooltipFrame");
            tipFrame.transform.SetParent(_tooltipRt, false);
            // titleRow is declared here so MakeSignIcon can capture it. It is assigned before the
            // first MakeSignIcon call; calling the local function earlier would not compile,
            // because the variable would not be definitely assigned.
            GameObject titleRow;
            var tipFRt = tipFrame.AddComponent<RectTransform>();
            tipFRt.anchorMin = Vector2.zero;
            tipFRt.anchorMax = Vector2.one;
            tipFRt.offsetMin = Vector2.zero;
            tipFRt.offsetMax = Vector2.zero;
            // ignoreLayout keeps the VerticalLayoutGroup added below from stacking the frame as a
            // row. The frame instead stretches over the whole tooltip through its 0..1 anchors.
            tipFrame.AddComponent<LayoutElement>().ignoreLayout = true;
            // Each piece sits inside a 7 px border. Edges are tiled strips between the corners,
            // and corners are 7x7 simple images. A missing sprite skips that piece, so part of the
            // frame can be absent without an error.
            void AddTipPiece(string n, string suffix, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, bool tiled)
            {
                var s = UiSp($"interface/frame/frame_tooltip_{suffix}");
                if (s == null) return;
                var go = new GameObject(n);
                go.transform.SetParent(tipFRt, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
                var img = go.AddComponent<Image>();
                img.sprite = s;
                img.type = tiled ? Image.Type.Tiled : Image.Type.Simple;
                img.color = Color.white;
                img.raycastTarget = false;
            }
            Image MakeSignIcon(string n)
            {
                var g = new GameObject(n);
                g.transform.SetParent(titleRow.transform, false);
                g.AddComponent<RectTransform>().sizeDelta = new Vector2(13f, 13f);
                var le = g.AddComponent<LayoutElement>();
                le.minWidth = 13f; le.preferredWidth = 13f; le.minHeight = 13f; le.preferredHeight = 13f;
                var img = g.AddComponent<Image>();
                img.raycastTarget = false;
                g.SetActive(false);
                return img;
            }
            // Example: "T" spans the top edge from x 7 to width-7 and is 7 px tall. "TL" uses a
            // point anchor at the top-left with offsets (0,-7)..(7,0), giving a 7x7 square in that
            // corner.
            AddTipPiece("T", "mid_up.png", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(7f, -7f), new Vector2(-7f, 0f), true);
            AddTipPiece("B", "mid_down.png", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(7f, 0f), new Vector2(-7f, 7f), true);
            AddTipPiece("L", "left_side.png", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 7f), new Vector2(7f, -7f), true);
            AddTipPiece("R", "right_side.png", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-7f, 7f), new Vector2(0f, -7f), true);
            AddTipPiece("TL", "left_up.png", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -7f), new Vector2(7f, 0f), false);
            AddTipPiece("TR", "right_up.png", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-7f, -7f), new Vector2(0f, 0f), false);
            AddTipPiece("BL", "left_down.png", new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, new Vector2(7f, 7f), false);
            AddTipPiece("BR", "right_down.png", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-7f, 0f), new Vector2(0f, 7f), false);
            // The layout stacks the children in sibling order (TitleRow, then Body; the frame opts
            // out). Padding is 11 left and right, 9 top and 10 bottom. Forced width expansion
            // gives each row 284-22 = 262 px.
            var layout = tip.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(11, 11, 9, 10);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Width stays at the 284 sizeDelta. Height follows the children's preferred height, so
            // the tooltip grows with the body text and shrinks when the body is hidden.
            var fit = tip.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Hàng tiêu đề: [icon sk_sign trái] [TÊN, auto-fit] [icon sk_sign phải — chỉ skill]
            titleRow = new GameObject("TitleRow");
            // TitleRow is added after TooltipFrame, so it renders above the frame pieces.
            titleRow.transform.SetParent(_tooltipRt, false);
            var rowLayout = titleRow.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 5f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            // The row does not size its children. The icons keep their 13x13 sizeDelta, and the
            // title's width comes from its own fitter or from ShowHoverTooltip.
            rowLayout.childControlWidth = false;
            rowLayout.childControlHeight = false;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;
            // Creating the left icon before the title and the right icon after it gives the order
            // [icon][title][icon].
            _tooltipSignLeft = MakeSignIcon("SignL");

            // Tiêu đề: viền đen 1px + trắng đậm; tên dài tự thu hẹp (ContentSizeFitter) trong selfDef tối đa 260px
            var titleGo = new GameObject("Title");
            titleGo.transform.SetParent(titleRow.transform, false);
            // Because the row does not control child width (childControlWidth false), the title's
            // width comes from its own ContentSizeFitter or the width cap set in ShowHoverTooltip.
            titleGo.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _tooltipTitleText = titleGo.AddComponent<Text>();
            _tooltipTitleText.font = _font;
            _tooltipTitleText.fontSize = 12;
            _tooltipTitleText.fontStyle = FontStyle.Bold;
            _tooltipTitleText.color = Color.white;
            _tooltipTitleText.supportRichText = true;
            _tooltipTitleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tooltipTitleText.verticalOverflow = VerticalWrapMode.Overflow;
            _tooltipTitleText.raycastTarget = false;
            var titOl = titleGo.AddComponent<Outline>();
            titOl.effectColor = new Color(0, 0, 0, 0.92f);
            titOl.effectDistance = new Vector2(1f, -1f);
            // ShowHoverTooltip toggles this fitter's horizontalFit between PreferredSize and
            // Unconstrained to apply the width cap.
            var titleFit = titleGo.AddComponent<ContentSizeFitter>();
            titleFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            titleFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _tooltipSignRight = MakeSignIcon("SignR");

            // Thân: viền đen 1px + chữ trắng hơi xám
            var bodyGo = new GameObject("Body");
            // Body is the last child, so it sits below the title row. Its width is driven by the
            // vertical layout.
            bodyGo.transform.SetParent(_tooltipRt, false);
            _tooltipBodyText = bodyGo.AddComponent<Text>();
            _tooltipBodyText.font = _font;
            _tooltipBodyText.fontSize = 11;
            _tooltipBodyText.lineSpacing = 1.18f;
            _tooltipBodyText.color = new Color(0.94f, 0.95f, 0.97f, 1f);
            _tooltipBodyText.supportRichText = true;
            _tooltipBodyText.raycastTarget = false;
            var bodyOl = bodyGo.AddComponent<Outline>();
            bodyOl.effectColor = new Color(0, 0, 0, 0.85f);
            bodyOl.effectDistance = new Vector2(0.8f, -0.8f);

            // ShowHoverTooltip itself passes the title and body through TranslateUiText before
            // assigning them.
            tip.AddComponent<RensarenSkipLocalizationTag>();
            _tooltipGo = tip;
            // The tooltip starts inactive; only ShowHoverTooltip turns it on.
            _tooltipGo.SetActive(false);
        }

        /// <summary>Tooltip hover/long-press. <paramref name="itemSignPath"/>: sprite sk_sign hiển thị hai bên tiêu đề.</summary>
        public void ShowHoverTooltip(string title, string body, Vector2 screenPos, string itemSignPath = null)
        {
            // The method returns without change if the tooltip was never built or the title is
            // null or empty. A null or empty body is allowed.
            if (_tooltipGo == null || string.IsNullOrEmpty(title)) return;
            // Clears any pending request set by RequestTooltipVerifyOrHide, so a request raised
            // before this show does not carry over.
            _verifyTooltipNextLateUpdate = false;
            // Decode marker → rich text trước khi dịch / hiển thị.
            var titleSan = RensarenWorldWindowsUI.SanitizeSml2ToRichText(title);
            var bodySan = RensarenWorldWindowsUI.SanitizeSml2ToRichText(body ?? "");
            // Both strings go through TranslateUiText for every language id except 5.
            if (RensarenLocalization.CurrentLanguageId != 5)
            {
                titleSan = RensarenLocalization.TranslateUiText(titleSan);
                bodySan = RensarenLocalization.TranslateUiText(bodySan);
            }
            _tooltipTitleText.text = titleSan;
            _tooltipBodyText.text = bodySan;
            // An empty body deactivates the Body object, so the layout leaves it out and the
            // tooltip collapses to the title row.
            _tooltipBodyText.gameObject.SetActive(!string.IsNullOrEmpty(bodySan));
            // Tooltip có sign → thu hẹp về 226px (gồm icon + gap) like client.
            var sign = !string.IsNullOrEmpty(itemSignPath) ? UiSp(itemSignPath) : null;
            if (_tooltipSignLeft != null) { _tooltipSignLeft.sprite = sign; _tooltipSignLeft.gameObject.SetActive(sign != null); }
            if (_tooltipSignRight != null) { _tooltipSignRight.sprite = sign; _tooltipSignRight.gameObject.SetActive(sign != null); }
            // Example: a title with a preferred width of 240 exceeds the 226 cap when icons are
            // shown, so it is pinned to 226 and wraps. Without icons the cap is 260, so the same
            // title keeps its natural 240.
            float titleW = sign != null ? 226f : 260f;
            var fit = _tooltipTitleText.GetComponent<ContentSizeFitter>();
            var le = _tooltipTitleText.GetComponent<LayoutElement>();
            if (le != null)
            {
                // Resetting here drops a width pinned by an earlier call. The Text's own
                // preferredWidth is then measured from the new string.
                le.preferredWidth = -1f; // preferredWidth <0 = không ép
                // When a title is wider than the cap, the fitter stops driving the width and the
                // width is pinned to titleW. The text then wraps, since horizontalOverflow is
                // Wrap. Shorter titles keep their natural width.
                if (_tooltipTitleText.preferredWidth > titleW)
                {
                    if (fit != null) fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                    le.preferredWidth = titleW;
                    // The width is set directly on the rect, because the row layout does not size
                    // its children and the fitter was just switched off.
                    _tooltipTitleText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, titleW);
                }
                else if (fit != null)
                {
                    fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                }
            }
            _tooltipGo.SetActive(true);
            // Moving the tooltip to the last sibling makes it draw above the other HUD children.
            _tooltipGo.transform.SetAsLastSibling();
            // The time is recorded in unscaled time, so pausing or slowing Time.timeScale does not
            // affect it.
            _mobileTooltipShownAt = Time.unscaledTime;
            // Neo góc trên-trái tại vị trí tooltip; ép layout rebuild sau khi tra ngôn ngữ.
            _tooltipRt.localScale = Vector3.one;
            // The immediate rebuild makes the rect height reflect the new text before the
            // placement maths below. Otherwise the size from the previous content would be used.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_tooltipRt);
            var hudRt = _hudRoot.GetComponent<RectTransform>();
            // The null camera means screen space is converted directly, as for an overlay canvas.
            // If the conversion fails, the tooltip keeps its previous position.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(hudRt, screenPos, null, out var lp))
            {
                // hw and hh are the HUD's half-extents; the origin is the HUD centre, which
                // matches the tooltip's centred anchors.
                float hw = hudRt.rect.width * 0.5f, hh = hudRt.rect.height * 0.5f;
                float tw = _tooltipRt.rect.width > 10f ? _tooltipRt.rect.width : 284f;
                float th = _tooltipRt.rect.height > 10f ? _tooltipRt.rect.height : 160f;
                // Tooltip không scale (1 px client = 1 px design).
                const float ttScale = 1f;
                float w = tw * ttScale, h = th * ttScale;
                // Example: with hw 640, w 284 and pointer x 500, the start x of 518 plus 284 gives
                // 802, which is past 634. The tooltip flips left to x = 500-284-14 = 202, and the
                // clamp range of -634..350 keeps it.
                float x = lp.x + 18f;
                if (x + w > hw - 6f) x = lp.x - w - 14f;
                x = Mathf.Clamp(x, -hw + 6f, hw - w - 6f);
                // y is the top edge, 10 above the pointer. If the bottom (y-h) would fall under
                // -hh+6, the tooltip moves above the pointer with its bottom 14 px above it.
                // Example: with hh 360, h 160 and pointer y -250, y becomes -76, and the clamp
                // range of -194..354 keeps it.
                float y = lp.y + 10f;
                if (y - h < -hh + 6f) y = Mathf.Min(hh - 6f, lp.y + h + 14f);
                y = Mathf.Clamp(y, -hh + h + 6f, hh - 6f);
                _tooltipRt.anchoredPosition = new Vector2(x, y);
            }
        }

        /// <summary>Yêu cầu xác minh tooltip vẫn còn đè lên UI hay đã rời — chờ LateUpdate sau khi mọi click/raycast trong frame chạy xong.</summary>
        public void RequestTooltipVerifyOrHide()
        {
            // The request is raised only while the tooltip is active; when it is hidden, the call
            // does nothing.
            if (_tooltipGo != null && _tooltipGo.activeSelf)
                _verifyTooltipNextLateUpdate = true;
        }

        public void HideHoverTooltip()
        {
            // Calling this while the tooltip is already hidden only clears the pending verify
            // flag.
            _verifyTooltipNextLateUpdate = false;
            if (_tooltipGo != null && _tooltipGo.activeSelf) _tooltipGo.SetActive(false);
        }

        // Mở cửa sổ NPC trực tiếp từ Module thế giới 3D
        public void OpenNpcModal(RensarenNpcSpawnDef npc)
        {
            // If _windows is null, the null-conditional call does nothing and raises no error.
            _windows?.OpenNpcDialogue(npc);
        }

        // Mở cửa sổ dịch chuyển đến thành thị trực tiếp từ Module thế giới 3D
        public void OpenTeleportModal(RensarenCityDef city)
        {
            // Like OpenNpcModal, this does nothing when _windows is null.
            _windows?.OpenTeleportBoard(city);
        }

        public RectTransform MakeBox(Transform parent, string name, Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 size, Color col, float pivotY = 1f, bool stretchX = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            // Pivot x follows the anchor x when both anchors share it, and is 0.5 otherwise; pivot
            // y comes from pivotY. Example: with both anchors at (0,1), pos is measured from the
            // parent's top-left corner.
            rt.pivot = new Vector2(aMin.x == aMax.x ? aMin.x : 0.5f, pivotY);
            rt.anchoredPosition = pos;
            // stretchX: kéo rộng full Bar/Ctrl; kích thước lấy từ size.y, width = 0 ⇒ ignore
            rt.sizeDelta = stretchX ? new Vector2(0f, size.y) : size;
            go.AddComponent<Image>().color = col;
            return rt;
        }

        public void AddGoldBorder(RectTransform rt, Color col)
        {
            // Outline draws copies of the graphic offset by ±1.4 px, giving a thin coloured rim
            // around the box.
            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = col;
            o.effectDistance = new Vector2(1.4f, -1.4f);
        }

        /// <summary>Chữ tiếng Việt mác nét như MakeText nhưng body rendered ở nền lớn rồi scale down.</summary>
        public Text MakeSharpText(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize, TextAnchor align, Color col, bool bold = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            // The rect and font are doubled and the scale is halved, so the on-screen footprint
            // still equals size. Example: a size of (100,20) with font 12 becomes a 200x40 rect
            // with font 24 at scale 0.5.
            rt.sizeDelta = size * 2f;
            rt.localScale = new Vector3(0.5f, 0.5f, 1f);
            var t = go.AddComponent<Text>();
            t.font = bold ? RensarenUiFactory.BoldFont : _font;
            t.fontSize = fontSize * 2;
            // Synthetic bold is applied only when bold is requested and RensarenUiFactory reports
            // no true bold font; otherwise BoldFont alone provides the weight.
            t.fontStyle = bold && !RensarenUiFactory.HasTrueBoldFont ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = col;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.92f);
            // The outline and shadow offsets live in the doubled space, so the half scale shows
            // them at about half these distances.
            ol.effectDistance = new Vector2(1.35f, -1.35f);
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.72f);
            sh.effectDistance = new Vector2(0f, -2f);
            RensarenLocalization.MarkUiDirty();
            return t;
        }

        public Text MakeText(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize, TextAnchor align, Color col, bool bold = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            // Anchor and pivot at the parent's top-left make pos an offset from that corner, with
            // y negative downward.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = fontSize;
            t.alignment = align;
            t.color = col;
            t.raycastTarget = false;
            // Here "bold" adds only a black outline; the font style stays at its default.
            if (bold)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.9f);
                o.effectDistance = new Vector2(1f, -1f);
            }
            RensarenLocalization.MarkUiDirty();
            return t;
        }

        /// <summary>Nút UI gọn: nền khối, viền vàng mảnh, chữ kem căn giữa.</summary>
        public Button MakeButton(Transform parent, string name, Vector2 pos, Vector2 size, string label, System.Action onClick, Color bgCol, int fontSize = 12)
        {
            // The box is anchored top-left in its parent. The label below uses the same size at
            // zero offset, so it covers the whole button.
            var box = MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, bgCol);
            AddGoldBorder(box, new Color(0.75f, 0.6f, 0.28f, 0.85f));
            var btn = box.gameObject.AddComponent<Button>();
            var t = MakeText(box, "Text", Vector2.zero, size, fontSize, TextAnchor.MiddleCenter, new Color(0.98f, 0.93f, 0.78f, 1f), true);
            t.text = label;
            // A click plays the UI click sound when an audio manager instance exists, then runs
            // onClick if it is not null.
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            return btn;
        }

        /// <summary>Gauge thanh hiển thị thêm text số (HP/Spirit kiểu <c>##/##</c>).</summary>
        public (GameObject root, Image fill, Text label) MakeGauge(Transform parent, string name, Vector2 pos, Vector2 size, Color fillCol)
        {
            // The dark background box is the gauge root; it is the GameObject returned in the
            // tuple.
            var rt = MakeBox(parent, name + "_Bg", new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, new Color(0.05f, 0.04f, 0.04f, 0.95f));
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(rt, false);
            var fr = fillGo.AddComponent<RectTransform>();
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = Vector2.one;
            fr.offsetMin = new Vector2(1, 1);
            // The fill is inset 1 px on every side, so a dark rim of the background stays visible
            // around it.
            fr.offsetMax = new Vector2(-1, -1);
            var fill = fillGo.AddComponent<Image>();
            // A Filled image with horizontal fill shows the fraction set by fillAmount (0..1,
            // default 1) across the bar.
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.color = fillCol;
            fill.raycastTarget = false;
            // The label is created empty and covers the whole gauge, centred over the fill.
            var lbl = MakeText(rt, "Label", Vector2.zero, size, 10, TextAnchor.MiddleCenter, Color.white, true);
            return (rt.gameObject, fill, lbl);
        }

        // ----------------- Auto-hide logic -----------------
        public bool IsMobileLayout { get; private set; } = true;

        // ----------------- Bar runtime refs (HP/SP/EXP/Spirit/Gold) -----------------
        float _lastTrackedHp = -1f;
        int _lastTrackedLevel = -1;
        readonly List<(UnityEngine.UI.Text text, UnityEngine.UI.Image icon, RensarenActiveBuff buff)> _buffTimerItems =
            new List<(UnityEngine.UI.Text, UnityEngine.UI.Image, RensarenActiveBuff)>();
        readonly List<(UnityEngine.UI.Image icon, UnityEngine.UI.Text text, RensarenActiveBadStatus status)> _badStatusTimerItems =
            new List<(UnityEngine.UI.Image, UnityEngine.UI.Text, RensarenActiveBadStatus)>();

        // ZERK SET (HwanGongI) — 5 hạt.
        readonly Image[] _zerkOrbs = new Image[5];
        readonly Image[] _zerkOrbFlames = new Image[5];
        // PMI: alpha hiển thị đã nội suy theo thời gian (mỗi slot).
        readonly float[] _pmiOrbAlpha = new float[5];
        readonly float[] _pmiFlameAlpha = new float[5];
        /// <summary>
        /// There are five starting frame values, one per orb slot, matching the length of the orb
        /// arrays.
        /// </summary>
        readonly int[] _pmiFlameStartFrame = new int[] { 0, 3, 7, 1, 9 };
        int _pmiAppliedHwanStyle = -1;

        // Quick bar party rail: 7 ô trái→phải.
        readonly QuickPartySlotUi[] _quickPartySlots = new QuickPartySlotUi[7];
        readonly RectTransform[] _mmPartyDots = new RectTransform[7];
        readonly RectTransform[] _mmPartyArrows = new RectTransform[7];
        /// <summary>
        /// These are fixed capacities: at most 128 mob dots and 8 unique dots can be held.
        /// </summary>
        readonly RectTransform[] _mmMobDots = new RectTransform[128];
        readonly RectTransform[] _mmUniqueDots = new RectTransform[8];
        // Minimap: chấm pet (tối đa 3).
        readonly RectTransform[] _mmPetDots = new RectTransform[3];
        /// <summary>
        /// The scratch list is preallocated for 64 entries, so it need not grow until that many
        /// points are added.
        /// </summary>
        readonly List<Vector3> _mmUnawakenedRadarScratch = new List<Vector3>(64);
        float _mmZoomScale = 1f;
        readonly List<(Button btn, Image bg, Image icon, RectTransform iconRt, Text label, Text hintText, Graphic desc, int category)> _quickBtns = new List<(Button, Image, Image, RectTransform, Text, Text, Graphic, int)>();
        readonly List<RensarenQuickSlotHandler> _quickSlotHandlers = new List<RensarenQuickSlotHandler>();
        readonly List<(Image city, Image slot, Image icon, Text key, Text cnt, int qi)> _weaponQuickSlots = new List<(Image, Image, Image, Text, Text, int)>();
        readonly List<RensarenWeaponQuickSlotHandler> _weaponQuickSlotHandlers = new List<RensarenWeaponQuickSlotHandler>();
        // FPS/PING hiển thị.
        int _simPingMs = 24;
        int _curFps = 60;
        int _lastMainAttackWeaponId = -999; // -999 = chưa thấy
        readonly Image[] _hudPkOptionBgs = new Image[3];
        readonly List<(string seq, Image bg, Image seqImg, Text label)> _menuDynamicRows = new List<(string, Image, Image, Text)>();
        readonly List<RensarenDraggableHudWidget> _draggableHudWidgets = new List<RensarenDraggableHudWidget>();

        // ----------------- Goku form timers -----------------
        float _gokuTransformElapsed = 99f;
        float _gokuRevertElapsed = 99f;

        // ----------------- Chat process -----------------
        readonly Image[] _chatTabBgs = new Image[5];
        readonly Text[] _chatTabLabels = new Text[5];
        readonly Image[] _chatTabIcons = new Image[5];
        // 3 size tabs: 0=nhỏ, 1=vừa, 2=to.
        int _chatSizeStage = 1;
        string _chatLastWhisperTarget = "";
        /// <summary>
        /// The five filter flags all start enabled, one for each of the five entries in the filter
        /// arrays below.
        /// </summary>
        bool _chatFiltGain = true, _chatFiltBattle = true, _chatFiltStatus = true, _chatFiltParty = true, _chatFiltSystem = true;
        // Filter popup: thanh chọn + chữ ON/OFF động.
        readonly Image[] _chatFilterCheckImgs = new Image[5];
        readonly RectTransform[] _chatFilterThumbs = new RectTransform[5];
        readonly Text[] _chatFilterStateLabels = new Text[5];
        readonly List<ChatEntry> _chatEntries = new List<ChatEntry>();
        readonly Image[] _toastNoticeParts = new Image[3];
        string _toastActiveKind = "system";
        string _toastActiveMsg = "";
        string _lastFeedMsg = "";
        float _lastFeedAt = -10f;
        /// <summary>
        /// Notices are held in a queue, so they come out first-in, first-out.
        /// </summary>
        readonly Queue<(string kind, string msg)> _noticeQueue = new Queue<(string, string)>();
        readonly List<SysFeedSlot> _sysFeedSlots = new List<SysFeedSlot>();
        // Region banner.
        float _regionViewStartAt = -99f;
        float _regionViewHideAt = -99f;
        // Timer window: đếm chữ số, nhãn GO.
        readonly Sprite[] _timerDigitSprites = new Sprite[10];
        float _timerWndEndAt = -99f;
        float _timerWndGoUntil = -99f;
        int _timerWndLastSec = -1;
        string _timerWndGoLabel = "";
        // SYS icon state timers.
        readonly List<(Text label, Image icon, Image tint, Func<float> remain, float startFrame, float framesPerSec)> _sysStateTimers = new List<(Text, Image, Image, Func<float>, float, float)>();
        int _lastSysStateSignature = int.MinValue;
        // Tooltip collapse guard (mobile: ẩn khi chạm ngoài) — thời điểm tooltip được hiện.
        float _mobileTooltipShownAt = -99f;
        /// <summary>
        /// The reusable raycast result buffer starts with a capacity of 16.
        /// </summary>
        readonly List<RaycastResult> _tipRaycastBuf = new List<RaycastResult>(16);
        int _lastCastSec = -1;
        string _lastCastTitle = "";
        // ----------------- Mini map -----------------
        int _lastMmRensarenX = int.MinValue, _lastMmRensarenY = int.MinValue, _lastMmCityId = -1;
        float _lastMmVisualYaw = -999f;
        /// <summary>
        /// A NaN component compares unequal to every value, itself included, so any equality check
        /// against these initial offsets fails.
        /// </summary>
        Vector2 _lastMmClampedOff = new Vector2(float.NaN, float.NaN);
        Vector2 _lastMmDotOff = new Vector2(float.NaN, float.NaN);
        // Cache trạng thái mạng.
        bool _cachedNetOnline = true;
        /// <summary>
        /// The smoothed FPS starts at 60, the same value as _curFps.
        /// </summary>
        float _smoothedFps = 60f;
    }
}
