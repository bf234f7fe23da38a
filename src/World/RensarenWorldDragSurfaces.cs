/*
 * Small Unity UI components, each configured by a Configure call and then driven by EventSystem
 * pointer callbacks or per-frame updates: raising windows, sizing scrollbar thumbs, rotating an
 * equipment preview, press-and-hold signalling, inventory item drag and drop, a sprite-sheet
 * shimmer, and map pan and zoom. Each component keeps only its own references. Configure must run
 * before events arrive, because most handlers skip their work while those references are null. The
 * inventory slot works through the static RensarenUiDragManager, and on an unhandled drop it
 * decides among the quick bar, an NPC window, the inventory or stall, and a discard prompt.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>Brings a floating window to the front when it is pressed.</summary>
    public class RensarenDraggableWindow : MonoBehaviour, IPointerDownHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform _windowRt;
        RectTransform _boundsRt;
        string _saveKey;

        public void Configure(RectTransform windowRt, RectTransform boundsRt, string saveKey)
        {
            _windowRt = windowRt;
            _boundsRt = boundsRt;
            _saveKey = saveKey;
        }

        /// <summary>
        /// UI renders children in hierarchy order, so making the window the last sibling draws it
        /// above the other windows under the same parent.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (_windowRt != null)
                _windowRt.SetAsLastSibling();
        }

        /// <summary>
        /// With these drag interfaces implemented, the EventSystem hands drags that start on the
        /// window to this object instead of to a drag handler further up the hierarchy.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData) { }

        public void OnEndDrag(PointerEventData eventData) { }
    }

    /// <summary>Keeps compact scrollbar thumbs physically readable.</summary>
    public class RensarenCompactScrollbarThumb : MonoBehaviour
    {
        Scrollbar _sb;
        ScrollRect _sr;
        float _targetPx = 22f;

        public void Configure(Scrollbar sb, ScrollRect sr, float targetPx = 22f)
        {
            _sb = sb;
            _sr = sr;
            // Caller values are forced into 14–34 px, so Configure(sb, sr, 50) behaves like 34.
            _targetPx = Mathf.Clamp(targetPx, 14f, 34f);
        }

        void LateUpdate()
        {
            if (_sb == null)
                return;
            RectTransform trackRt = _sb.transform as RectTransform;
            float trackH = trackRt != null ? trackRt.rect.height : 0f;
            // Tracks of 8 px or less are left alone, which also keeps the division below away from
            // zero and tiny heights.
            if (trackH <= 8f)
                return;
            // Without a usable ScrollRect, the content is treated as overflowing and gets the
            // opaque thumb.
            bool overflow = true;
            if (_sr != null && _sr.content != null && _sr.viewport != null)
                overflow = _sr.content.rect.height > _sr.viewport.rect.height + 2f;
            // With targetPx 22 and a 200 px track, the overflow size is 0.11; without overflow it
            // is 25.3/200 = 0.1265. On a 50 px track the overflow size would be 0.44, which is
            // clamped to 0.24.
            float normalized = overflow
                ? Mathf.Clamp(_targetPx / trackH, 0.06f, 0.24f)
                : Mathf.Clamp((_targetPx * 1.15f) / trackH, 0.08f, 0.28f);
            // Size is only written when it differs by more than 0.002, so most frames make no
            // assignment to the scrollbar.
            if (Mathf.Abs(_sb.size - normalized) > 0.002f)
                _sb.size = normalized;
            if (_sb.targetGraphic != null)
            {
                Color c = _sb.targetGraphic.color;
                // A dimmed thumb (alpha 0.40) signals that there is nothing to scroll, and only
                // alpha changes, keeping the graphic's RGB.
                float targetA = overflow ? 0.96f : 0.40f;
                if (Mathf.Abs(c.a - targetA) > 0.02f)
                    _sb.targetGraphic.color = new Color(c.r, c.g, c.b, targetA);
            }
        }
    }

    /// <summary>Drag empty model space to rotate the equip preview model.</summary>
    public class RensarenEquipViewportDrag : MonoBehaviour,
        IDragHandler
    {
        RensarenEquipmentPreviewStage _stage;

        public void Configure(RensarenEquipmentPreviewStage stage)
        {
            _stage = stage;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_stage == null || eventData == null)
                return;
            // The sign is flipped and the value scaled, so a 10 px drag to the right passes -6.5
            // to NudgeYaw and a leftward drag passes a positive value.
            _stage.NudgeYaw(-eventData.delta.x * 0.65f);
        }
    }

    /// <summary>Generic press-and-hold button.</summary>
    public class RensarenHoldPointerButton : MonoBehaviour, IPointerDownHandler,
        IPointerUpHandler, IPointerExitHandler
    {
        System.Action<bool> _onHeld;

        public void Configure(System.Action<bool> onHeld)
        {
            _onHeld = onHeld;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _onHeld?.Invoke(true);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _onHeld?.Invoke(false);
        }

        /// <summary>
        /// Leaving the button counts as release. Up and exit can both fire, so the callback may
        /// receive false more than once and must tolerate that.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            _onHeld?.Invoke(false);
        }

        /// <summary>
        /// Deactivating the object mid-press would send no pointer-up, so held state is cleared
        /// here.
        /// </summary>
        void OnDisable()
        {
            _onHeld?.Invoke(false);
        }
    }

    /// <summary>Inventory item slot — drag to equip, quick-bind or discard, with hover tooltip.</summary>
    public class RensarenDraggableInvItemSlot : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IRensarenHoverTooltipProvider
    {
        RensarenWorldHudUI _hud;
        RensarenWorldWindowsUI _owner;
        int _invIdx;
        int _itemId;
        Sprite _sprite;
        bool _canBindQuick;
        string _tipTitle;
        string _tipBody;
        string _tipSignPath;
        /// <summary>
        /// This uses unscaled time, so the window still expires while Time.timeScale is zero.
        /// </summary>
        float _suppressClickUntil;

        /// <summary>
        /// True until the deadline set by the drag handlers: up to 0.35 s after a drag begins, 0.25
        /// s after each drag move, and 0.18 s after it ends.
        /// </summary>
        public bool WasRecentlyDragged()
        {
            return Time.unscaledTime < _suppressClickUntil;
        }

        public void Configure(RensarenWorldHudUI hud, RensarenWorldWindowsUI owner, int invIdx, int itemId,
            Sprite sprite, bool canBindQuick, string tipTitle, string tipBody, string tipSignPath = null)
        {
            _hud = hud;
            _owner = owner;
            _invIdx = invIdx;
            _itemId = itemId;
            _sprite = sprite;
            _canBindQuick = canBindQuick;
            _tipTitle = tipTitle;
            _tipBody = tipBody;
            _tipSignPath = tipSignPath;
        }

        public void RefreshHoverTooltip(Vector2 screenPos)
        {
            // No tooltip is shown while any drag is active or when the slot has no title.
            if (RensarenUiDragManager.IsDragging || _hud == null || string.IsNullOrEmpty(_tipTitle))
                return;
            _hud.ShowHoverTooltip(_tipTitle, _tipBody, screenPos, _tipSignPath);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Vector2 pos = eventData != null ? eventData.position : RensarenUiDragManager.GetPointerScreenPos();
            RefreshHoverTooltip(pos);
        }

        public void OnPointerDown(PointerEventData eventData) { }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The HUD is asked to verify or hide rather than being forced to hide.
            _hud?.RequestTooltipVerifyOrHide();
        }

        void OnDisable()
        {
            _hud?.RequestTooltipVerifyOrHide();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _hud?.HideHoverTooltip();
            // The tooltip is hidden for any button, but only a left-button drag starts an item
            // drag.
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left)
                return;
            _suppressClickUntil = Time.unscaledTime + 0.35f;
            RensarenUiDragManager.BeginDrag(_hud, "item", _itemId, _sprite, -1, eventData,
                invIdx: _invIdx, canBindQuick: _canBindQuick);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!RensarenUiDragManager.IsDragging)
                return;
            _suppressClickUntil = Time.unscaledTime + 0.25f;
            RensarenUiDragManager.UpdateDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _suppressClickUntil = Time.unscaledTime + 0.18f;
            // When no drop target handled the drop, the HUD gets one fallback attempt at the
            // release position.
            if (RensarenUiDragManager.IsDragging && !RensarenUiDragManager.DropHandled && eventData != null)
                _hud?.TryCompleteFallbackDrop(eventData.position);
            // Read after the fallback, so a fallback drop counts as handled. The slot index is
            // copied before FlushDeferredRefreshes, so the later calls use the index this drag
            // started with even if that flush reconfigures the slot.
            bool handled = RensarenUiDragManager.DropHandled;
            int slotIdx = _invIdx;
            _hud?.ResetAllQuickBarDragHighlights();
            // Drags that came from a quick slot are not ended here.
            if (RensarenUiDragManager.IsDragging && RensarenUiDragManager.DragFromQuickSlot < 0)
                RensarenUiDragManager.EndDrag();
            _owner?.FlushDeferredRefreshes();
            // An unhandled drop is resolved in this order: over the quick bar, nothing happens; an
            // NPC window may accept it; otherwise, outside both inventory and stall, the discard
            // prompt opens. Dropping inside the inventory or the stall does nothing here.
            if (!handled && _owner != null && eventData != null)
            {
                if (_hud != null && _hud.IsScreenPointOverQuickBar(eventData.position))
                    return;
                if (_owner.TryDropInvItemOnNpcWindow(slotIdx, eventData.position, eventData.pressEventCamera))
                    return;
                bool overInv = _owner.IsScreenPointOverInventory(eventData.position, eventData.pressEventCamera);
                bool overStall = _owner.MenuFeatures != null && _owner.MenuFeatures.IsScreenPointOverStall(eventData.position, eventData.pressEventCamera);
                if (!overInv && !overStall)
                    _owner.ShowInvDiscardModal(slotIdx);
            }
        }
    }


    /// <summary>Animated shine on R-rank items (8x4 frame grid, 25 fps by default).</summary>
    public class RensarenRareSealShimmer : MonoBehaviour
    {
        RawImage _raw;
        /// <summary>
        /// The sheet holds 8 × 4 = 32 frames, read left to right and top to bottom.
        /// </summary>
        const int Cols = 8;
        const int Rows = 4;
        int _frameOffset;
        int _lastFrame = -1;
        float _fps = 25f;

        public void Configure(RawImage raw, int frameOffset = 0, float fps = 25f)
        {
            _raw = raw;
            _frameOffset = frameOffset;
            _fps = fps;
            // The frame comes from the shared unscaled clock, so slots with equal offsets animate
            // in step. At t = 2.5 s and 25 fps, 62 % 32 = 30. C# % keeps the sign, so an offset of
            // -40 at t = 0 gives -8, which the next step turns into 24.
            int init = (Mathf.FloorToInt(Time.unscaledTime * _fps) + _frameOffset) % (Cols * Rows);
            if (init < 0)
                init += Cols * Rows;
            ApplyFrame(init);
        }

        void Update()
        {
            if (_raw == null)
                return;
            int f = (Mathf.FloorToInt(Time.unscaledTime * _fps) + _frameOffset) % (Cols * Rows);
            if (f < 0)
                f += Cols * Rows;
            // uvRect is only rewritten when the frame index changes.
            if (f != _lastFrame)
                ApplyFrame(f);
        }

        /// <summary>
        /// Frame 30 gives column 6 and row 3. Because UV y starts at the bottom, row 3 maps to y =
        /// 1 - 4/4 = 0, and x = 6/8 = 0.75. The rect is shrunk by one texel on each side to keep
        /// neighbouring frames from bleeding in. A 1024 × 512 size is assumed when no texture is
        /// set.
        /// </summary>
        void ApplyFrame(int f)
        {
            _lastFrame = f;
            int c = f % Cols;
            int r = f / Cols;
            float uw = 1f / Cols;
            float uh = 1f / Rows;
            float texW = _raw != null && _raw.texture != null && _raw.texture.width > 0 ? (float)_raw.texture.width : 1024f;
            float texH = _raw != null && _raw.texture != null && _raw.texture.height > 0 ? (float)_raw.texture.height : 512f;
            float halfX = 1f / texW;
            float halfY = 1f / texH;
            _raw.uvRect = new Rect(
                c * uw + halfX,
                1f - (r + 1) * uh + halfY,
                uw - 2f * halfX,
                uh - 2f * halfY);
        }
    }

    /// <summary>Drag to pan, wheel to zoom, hover/click for world coordinates.</summary>
    public class RensarenWorldMapPanZoom : MonoBehaviour, IPointerDownHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerMoveHandler, IPointerClickHandler
    {
        RectTransform _frameRt;
        RectTransform _mapRt;
        System.Action<float> _onZoomDelta;
        System.Action<Vector2> _onHoverUv;
        System.Action<Vector2> _onClickUv;
        /// <summary>
        /// Pan start values are kept in frame-local space, and _dragDistPx tracks how far the
        /// pointer strayed from its press point, to separate clicks from pans.
        /// </summary>
        Vector2 _dragStartLocal;
        Vector2 _mapStartPos;
        Vector2 _downScreenPos;
        float _dragDistPx;
        bool _dragging;

        /// <summary>
        /// Each press resets drag distance and state, so an earlier pan cannot block the next
        /// click.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData == null)
                return;
            _downScreenPos = eventData.position;
            _dragDistPx = 0f;
            _dragging = false;
        }

        public void Configure(RectTransform frameRt, RectTransform mapRt,
            System.Action<float> onZoomDelta, System.Action<Vector2> onHoverUv, System.Action<Vector2> onClickUv)
        {
            _frameRt = frameRt;
            _mapRt = mapRt;
            _onZoomDelta = onZoomDelta;
            _onHoverUv = onHoverUv;
            _onClickUv = onClickUv;
        }

        public void ClampPan()
        {
            if (_frameRt == null || _mapRt == null)
                return;
            // sizeDelta is treated as the map's size. A 1200 px map in an 800 px frame can move
            // ±200 px, and a map smaller than the frame is pinned to 0.
            float maxX = Mathf.Max(0f, (_mapRt.sizeDelta.x - _frameRt.rect.width) * 0.5f);
            float maxY = Mathf.Max(0f, (_mapRt.sizeDelta.y - _frameRt.rect.height) * 0.5f);
            Vector2 p = _mapRt.anchoredPosition;
            _mapRt.anchoredPosition = new Vector2(
                Mathf.Clamp(p.x, -maxX, maxX),
                Mathf.Clamp(p.y, -maxY, maxY));
        }

        bool TryScreenToMapUv(PointerEventData ev, out Vector2 uv)
        {
            uv = Vector2.zero;
            if (_mapRt == null || ev == null)
                return false;
            // The UV runs 0..1 from the rect's bottom-left and is clamped. With xMin -500 and
            // width 1000, local.x 250 gives u = 0.75.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_mapRt, ev.position, ev.pressEventCamera, out Vector2 local))
                return false;
            Rect r = _mapRt.rect;
            if (r.width <= 1f || r.height <= 1f)
                return false;
            uv = new Vector2(
                Mathf.Clamp01((local.x - r.xMin) / r.width),
                Mathf.Clamp01((local.y - r.yMin) / r.height));
            return true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_frameRt == null || _mapRt == null || eventData == null || eventData.button != PointerEventData.InputButton.Left)
                return;
            _dragging = true;
            // The offset is measured from the drag start rather than by adding per-event deltas,
            // so the map stays under the pointer and clamping cannot accumulate drift.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_frameRt, eventData.position, eventData.pressEventCamera, out _dragStartLocal);
            _mapStartPos = _mapRt.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || _frameRt == null || _mapRt == null || eventData == null)
                return;
            // This is the maximum straight-line distance from the press point, not the path
            // length, so a drag that returns to its start still counts as moved.
            _dragDistPx = Mathf.Max(_dragDistPx, Vector2.Distance(eventData.position, _downScreenPos));
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_frameRt, eventData.position, eventData.pressEventCamera, out Vector2 localNow))
            {
                _mapRt.anchoredPosition = _mapStartPos + (localNow - _dragStartLocal);
                ClampPan();
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (eventData == null)
                return;
            float sy = eventData.scrollDelta.y;
            if (Mathf.Abs(sy) > 0.01f)
                _onZoomDelta?.Invoke(sy > 0f ? 0.25f : -0.25f);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (TryScreenToMapUv(eventData, out Vector2 uv))
                _onHoverUv?.Invoke(uv);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null)
                return;

            // A right click always reports its UV. A left click reports only if the pointer never
            // moved 8 px or more from where it was pressed, so a pan release is not taken as a
            // click.
            bool isManagerRightClick = eventData.button == PointerEventData.InputButton.Right;
            bool isMapTeleportClick = eventData.button == PointerEventData.InputButton.Left
                && _dragDistPx < 8f;
            if ((isManagerRightClick || isMapTeleportClick)
                && TryScreenToMapUv(eventData, out Vector2 uv))
                _onClickUv?.Invoke(uv);
            // State is cleared after every click, so the next gesture starts fresh.
            _dragging = false;
            _dragDistPx = 0f;
        }
    }
}
