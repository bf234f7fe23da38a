/*
 * Builds a stepper control under a given RectTransform and keeps an integer value within a range.
 * Init creates a transparent track between two 20 px arrow buttons and a centred counter label.
 * When a thumb sprite is given, it also adds a thumb that slides across the track in place of the
 * counter. Init ends with SetRange without notification. Arrow clicks go through Step, which wraps
 * around the range and calls SetValue, the one place that clamps the value, redraws the label or
 * thumb and calls onChanged. The label, thumb and buttons exist only after Init.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.Core
{
    /// <summary>
    /// Step selector: prev/next arrows cycling a discrete <see cref="Value"/> between
    /// <see cref="MinValue"/> and <see cref="MaxValue"/>, with an optional thumb.
    /// </summary>
    public class RensarenStepSlider : MonoBehaviour
    {
        private Button _prevBtn;
        private Button _nextBtn;
        private Image _thumb;
        private Text _label;
        private bool _interactable = true;
        /// <summary>
        /// Receives the new clamped value; Init's own SetRange call does not invoke it.
        /// </summary>
        private Action<int> _onChanged;
        private RectTransform _trackRt;

        public int Value { get; private set; }
        public int MinValue { get; private set; }
        public int MaxValue { get; private set; }

        public void Init(RectTransform root, int min, int max, int initial,
                         Sprite leftArrow, Sprite rightArrow, Sprite thumbSprite,
                         Action<int> onChanged)
        {
            MinValue = min;
            MaxValue = max;
            _onChanged = onChanged;

            float rw = root.sizeDelta.x;
            float rh = root.sizeDelta.y;
            const float btnWpx = 20f;
            const int btnSize = 20;
            // Centres the 20 px arrows vertically: a root 30 px tall gives btnY = 5.
            int btnY = Mathf.RoundToInt((rh - btnSize) * 0.5f);

            // Middle: label strip in Unity text space (y-up).
            var trackGo = new GameObject("Track");
            trackGo.transform.SetParent(root, false);
            _trackRt = trackGo.AddComponent<RectTransform>();
            _trackRt.anchorMin = new Vector2(0f, 0.5f);
            _trackRt.anchorMax = new Vector2(1f, 0.5f);
            // The track spans the root's full height and stretches horizontally, inset 20 px on
            // each side so it sits between the arrows.
            _trackRt.offsetMin = new Vector2(btnWpx, -rh * 0.5f);
            _trackRt.offsetMax = new Vector2(-btnWpx, rh * 0.5f);
            var trackImg = trackGo.AddComponent<Image>();
            // A fully transparent Image gives the track a graphic without drawing anything
            // visible.
            trackImg.color = Color.clear;

            var labelGo = new GameObject("StepText");
            labelGo.transform.SetParent(_trackRt, false);
            var lrt = labelGo.AddComponent<RectTransform>();
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;
            _label = RensarenUiFactory.AddTextComponent(labelGo, "", 13, TextAnchor.MiddleCenter,
                new Color(0.95f, 0.88f, 0.68f, 1f));

            if (thumbSprite != null)
            {
                var thumbGo = new GameObject("Thumb");
                thumbGo.transform.SetParent(_trackRt, false);
                var rt = thumbGo.AddComponent<RectTransform>();
                // The thumb is 16 px wide and 24 px tall, or the root height if that is smaller.
                rt.sizeDelta = new Vector2(16f, Mathf.Min(24f, rh));
                _thumb = thumbGo.AddComponent<Image>();
                _thumb.sprite = thumbSprite;
                _thumb.preserveAspect = true;
                // The thumb ignores raycasts so it does not block clicks on the control.
                _thumb.raycastTarget = false;
            }

            // Left / right arrows in screen space.
            var left = RensarenScreenScaler.CreatePanel(root, "Prev", 0, btnY, btnSize, btnSize, leftArrow);
            // Without an arrow sprite, a tinted block with a "<" glyph is drawn instead.
            if (leftArrow == null)
            {
                left.gameObject.AddComponent<Image>().color = new Color(0.35f, 0.25f, 0.15f, 0.9f);
                RensarenUiFactory.CreateChildText(left, "<", 14, TextAnchor.MiddleCenter);
            }
            _prevBtn = left.gameObject.AddComponent<Button>();
            RensarenUiFactory.ApplyButtonSpriteState(_prevBtn, "interface/outer/arrow_left.ddj");
            _prevBtn.onClick.AddListener(() => Step(-1));
            left.gameObject.AddComponent<RensarenUiHoverSound>();

            // The right arrow is placed at x = rw − 20, for example 180 for a 200 px root.
            var right = RensarenScreenScaler.CreatePanel(root, "Next", Mathf.RoundToInt(rw - btnWpx), btnY, btnSize, btnSize, rightArrow);
            if (rightArrow == null)
            {
                right.gameObject.AddComponent<Image>().color = new Color(0.35f, 0.25f, 0.15f, 0.9f);
                RensarenUiFactory.CreateChildText(right, ">", 14, TextAnchor.MiddleCenter);
            }
            _nextBtn = right.gameObject.AddComponent<Button>();
            RensarenUiFactory.ApplyButtonSpriteState(_nextBtn, "interface/outer/arrow_right.ddj");
            _nextBtn.onClick.AddListener(() => Step(1));
            right.gameObject.AddComponent<RensarenUiHoverSound>();

            SetRange(min, max, initial, false);
        }

        public void SetRange(int min, int max, int value, bool notify = false)
        {
            MinValue = min;
            // An inverted range collapses to a single value: SetRange(5, 2, …) gives min = max =
            // 5.
            MaxValue = Mathf.Max(min, max);
            SetValue(value, notify);
        }

        public void SetValue(int value, bool notify = true)
        {
            // Every path that sets the value clamps here; SetValue(9) with a range of 0..4 stores
            // 4 and, when notifying, reports 4.
            Value = Mathf.Clamp(value, MinValue, MaxValue);
            RefreshVisuals();
            if (notify) _onChanged?.Invoke(Value);
        }

        public void SetInteractable(bool enabled)
        {
            _interactable = enabled;
            if (_prevBtn != null) _prevBtn.interactable = enabled;
            if (_nextBtn != null) _nextBtn.interactable = enabled;
            RefreshVisuals();
        }

        private void Step(int delta)
        {
            if (!_interactable) return;
            RensarenAudioManager.Instance?.PlayUiClick();
            int range = MaxValue - MinValue + 1;
            // With a single-value range a click does nothing beyond the click sound, which plays
            // first, and onChanged is not called.
            if (range <= 1) return;
            int next = Value + delta;
            // Wraps at both ends: with a range of 0..4, Prev from 0 gives 4 and Next from 4 gives
            // 0.
            if (next < MinValue) next = MaxValue;
            else if (next > MaxValue) next = MinValue;
            SetValue(next, true);
        }

        private void RefreshVisuals()
        {
            if (_label != null)
            {
                bool showDigits = _thumb == null;
                // The counter shows only when there is no thumb and the range has more than one
                // value. It counts from MinValue starting at 1, so with min 0, max 4
                // and value 2 it reads "3 / 5".
                _label.text = showDigits && MaxValue > MinValue
                    ? $"{Value - MinValue + 1} / {MaxValue - MinValue + 1}"
                    : "";
                // A disabled control shows the label in translucent grey.
                _label.color = _interactable ? new Color(0.95f, 0.88f, 0.68f, 1f) : new Color(0.5f, 0.5f, 0.5f, 0.6f);
            }
            if (_thumb != null && _trackRt != null)
            {
                // The thumb fraction t is 0 at MinValue, 1 at MaxValue and 0.5 for a single-value
                // range; for example, value 1 in 0..4 gives t = 0.25.
                float t = MaxValue > MinValue
                    ? (float)(Value - MinValue) / (MaxValue - MinValue)
                    : 0.5f;
                var rt = _thumb.rectTransform;
                rt.anchorMin = new Vector2(t, 0.5f);
                rt.anchorMax = new Vector2(t, 0.5f);
                // The thumb is anchored at fraction t of the track, then shifted from +8 to −8 px
                // (half its 16 px width) so it stays inside the track at both ends.
                rt.anchoredPosition = new Vector2(Mathf.Lerp(8f, -8f, t), 0f);
            }
        }
    }
}
