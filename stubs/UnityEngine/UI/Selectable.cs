// Stand-in for the Unity engine: Selectable, Button, Scrollbar and ScrollRect. Transitions are
// kept but not drawn; selection, clicks, dragging and scrolling work as in uGUI.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            fadeDuration = 0.1f,
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting)
                return;
            es.SetSelectedGameObject(gameObject);
        }

        // Interactable unless a CanvasGroup above says otherwise.
        internal bool IsInteractable()
        {
            if (!interactable)
                return false;
            // Every CanvasGroup up to the root is checked here; Unity stops climbing at a group
            // with ignoreParentGroups set.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                    return false;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            // Unity also selects only when the selectable's navigation mode is not None; this stub
            // has no navigation setting, so a left press on an interactable selectable selects it
            // whenever an EventSystem exists.
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Empty here, and OnDeselect is empty too; in Unity, selection and deselection change the
        /// selectable's state and run its colour or sprite transition.
        /// </summary>
        internal virtual void OnSelect()
        {
        }

        internal virtual void OnDeselect()
        {
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
                return;
            onClick.Invoke();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        RectTransform _handleRect;
        float _value;
        float _size = 0.2f;

        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public Direction direction { get; set; }
        public float size { get => _size; set { _size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get => _value;
            set
            {
                value = Mathf.Clamp01(value);
                if (value == _value)
                    return;
                _value = value;
                UpdateVisuals();
                onValueChanged.Invoke(value);
            }
        }

        internal void SetValueWithoutNotify(float v)
        {
            _value = Mathf.Clamp01(v);
            UpdateVisuals();
        }

        int Axis => direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
        bool Reversed => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            if (_handleRect == null)
                return;
            Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(_value) * (1f - _size);
            if (Reversed)
            {
                anchorMin[Axis] = 1f - movement - _size;
                anchorMax[Axis] = 1f - movement;
            }
            else
            {
                anchorMin[Axis] = movement;
                anchorMax[Axis] = movement + _size;
            }
            _handleRect.anchorMin = anchorMin;
            _handleRect.anchorMax = anchorMax;
        }

        // A press on the track beside the handle moves the value one handle's size toward it.
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || _handleRect == null
                || RectTransformUtility.RectangleContainsScreenPoint(_handleRect, eventData.position, null)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_handleRect, eventData.position, null, out Vector2 local))
                return;
            // One step per press here; Unity repeats the step every frame while the press stays
            // down outside the handle.
            value += (local[Axis] < 0f) != Reversed ? -_size : _size;
        }

        // The handle's centre follows the pointer along the sliding area.
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
                return;
            var area = _handleRect != null ? _handleRect.parent as RectTransform : null;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out Vector2 local))
                return;
            Rect r = area.rect;
            float free = r.size[Axis] * (1f - _size);
            if (free <= 0f)
                return;
            // The handle's centre jumps to the pointer here; Unity keeps the offset between the
            // pointer and the handle from the start of the drag, so a grabbed handle does not
            // jump.
            float v = (local[Axis] - r.min[Axis] - r.size[Axis] * _size * 0.5f) / free;
            value = Reversed ? 1f - v : v;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent }

        Scrollbar _verticalScrollbar;
        Vector2 _pointerStart, _contentStart;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic acts like Clamped here: content is pushed back inside the view at once, where
        /// Unity lets it overshoot while dragging and eases it back; inertia and decelerationRate
        /// are never read.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        public Scrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                _verticalScrollbar = value;
                if (value != null)
                    value.onValueChanged.AddListener(v => verticalNormalizedPosition = v);
            }
        }

        RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        // The view's rect and the content's bounds, both in the view's local space; content
        // smaller than the view is widened to it around the content's pivot, as uGUI does.
        void Bounds(out Rect view, out Rect contentBounds)
        {
            RectTransform viewRect = ViewRect;
            view = viewRect.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector3 min = viewRect.InverseTransformPoint(corners[0]);
            Vector3 max = viewRect.InverseTransformPoint(corners[2]);
            Vector2 size = new Vector2(max.x - min.x, max.y - min.y);
            Vector2 center = new Vector2(min.x + max.x, min.y + max.y) * 0.5f;
            Vector2 pivot = content.pivot;
            for (int axis = 0; axis < 2; axis++)
            {
                float excess = view.size[axis] - size[axis];
                if (excess > 0f)
                {
                    center[axis] -= excess * (pivot[axis] - 0.5f);
                    size[axis] = view.size[axis];
                }
            }
            contentBounds = new Rect(center - size * 0.5f, size);
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted)
                return offset;
            Bounds(out Rect view, out Rect bounds);
            if (horizontal)
            {
                float minOffset = view.xMin - (bounds.xMin + delta.x);
                float maxOffset = view.xMax - (bounds.xMax + delta.x);
                if (minOffset < -0.001f)
                    offset.x = minOffset;
                else if (maxOffset > 0.001f)
                    offset.x = maxOffset;
            }
            if (vertical)
            {
                float minOffset = view.yMin - (bounds.yMin + delta.y);
                float maxOffset = view.yMax - (bounds.yMax + delta.y);
                if (maxOffset > 0.001f)
                    offset.y = maxOffset;
                else if (minOffset < -0.001f)
                    offset.y = minOffset;
            }
            return offset;
        }

        void SetContentPosition(Vector2 position)
        {
            if (!horizontal)
                position.x = content.anchoredPosition.x;
            if (!vertical)
                position.y = content.anchoredPosition.y;
            if (movementType != MovementType.Unrestricted)
                position += CalculateOffset(position - content.anchoredPosition);
            content.anchoredPosition = position;
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null)
                    return 0f;
                Bounds(out Rect view, out Rect bounds);
                if (bounds.height <= view.height)
                    return view.yMin > bounds.yMin ? 1f : 0f;
                return (view.yMin - bounds.yMin) / (bounds.height - view.height);
            }
            set
            {
                if (content == null)
                    return;
                Bounds(out Rect view, out Rect bounds);
                float hidden = bounds.height - view.height;
                float contentMin = view.yMin - value * hidden;
                Vector2 position = content.anchoredPosition;
                position.y += contentMin - bounds.yMin;
                content.anchoredPosition = position;
                UpdateScrollbar();
            }
        }

        void LateUpdate()
        {
            if (content == null)
                return;
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 offset = CalculateOffset(Vector2.zero);
                if (offset != Vector2.zero)
                    content.anchoredPosition += offset;
            }
            UpdateScrollbar();
        }

        void UpdateScrollbar()
        {
            if (_verticalScrollbar == null || content == null)
                return;
            Bounds(out Rect view, out Rect bounds);
            _verticalScrollbar.size = bounds.height > 0f ? Mathf.Clamp01(view.height / bounds.height) : 1f;
            _verticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        }

        public void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null)
                return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                    delta.x = delta.y;
                delta.y = 0f;
            }
            SetContentPosition(content.anchoredPosition + delta * scrollSensitivity);
            UpdateScrollbar();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out _pointerStart);
            _contentStart = content.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out Vector2 local))
                return;
            SetContentPosition(_contentStart + (local - _pointerStart));
            UpdateScrollbar();
        }

        /// <summary>
        /// Empty here, so a released drag leaves the content where it is; in Unity the release
        /// hands over to inertia, which keeps it moving and slows it by decelerationRate.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
        }
    }
}
