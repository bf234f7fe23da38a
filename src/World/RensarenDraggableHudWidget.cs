/*
 * Lets a HUD block be put back at its starting spot and keeps its position inside its parent.
 * Configure stores the block's RectTransform, its parent and a save key, records the block's
 * current anchored position as the default, and sets Locked to true. ResetToDefault restores that
 * default and deletes the two PlayerPrefs entries built from the save key. ClampPos shifts a
 * candidate anchored position so the block's rect stays inside the parent rect with small margins.
 * The three drag callbacks have empty bodies, and WasRecentlyDragged returns false.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace RENSAREN.World
{
    /// <summary>Cụm HUD trên màn hình chính; có thể đặt lại vị trí mặc định và xóa vị trí đã lưu trong PlayerPrefs.</summary>
    public class RensarenDraggableHudWidget : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _rt;
        private RectTransform _parentRt;
        private string _saveKey;
        private Vector2 _defaultPos;
        private Vector2 _dragOffset;
        private Vector2 _startScreenPos;
        private bool _dragging;
        private float _suppressClickUntil;

        public bool Locked { get; set; }

        public void Configure(RectTransform rt, RectTransform parentRt, string saveKey)
        {
            _rt = rt;
            // With no parent given, the block's own parent is used if it is a RectTransform;
            // otherwise this stays null and ClampPos returns positions unchanged.
            _parentRt = parentRt ?? (rt != null ? rt.parent as RectTransform : null);
            _saveKey = saveKey;
            Locked = true;
            // Whatever anchored position the block has when Configure runs becomes the position
            // ResetToDefault restores.
            if (_rt != null) _defaultPos = _rt.anchoredPosition;
        }

        public bool WasRecentlyDragged() => false;

        public void ResetToDefault()
        {
            if (_rt != null) _rt.anchoredPosition = _defaultPos;
            // The keys are "RENSAREN_HUDPOS_" + key + "_X" and "_Y". A null or empty key skips the
            // deletion, but the position is still reset.
            if (!string.IsNullOrEmpty(_saveKey))
            {
                PlayerPrefs.DeleteKey("RENSAREN_HUDPOS_" + _saveKey + "_X");
                PlayerPrefs.DeleteKey("RENSAREN_HUDPOS_" + _saveKey + "_Y");
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        private Vector2 ClampPos(Vector2 pos)
        {
            if (_rt == null || _parentRt == null) return pos;
            Rect parent = _parentRt.rect;
            // The anchor reference point is the midpoint of anchorMin and anchorMax, mapped across
            // the parent rect. For example, a parent spanning x -400..400 with anchors at 0.5
            // gives a centre x of 0.
            Vector2 parentCenter = new Vector2(
                Mathf.Lerp(parent.xMin, parent.xMax, (_rt.anchorMin.x + _rt.anchorMax.x) * 0.5f),
                Mathf.Lerp(parent.yMin, parent.yMax, (_rt.anchorMin.y + _rt.anchorMax.y) * 0.5f));
            Vector2 size = _rt.rect.size;
            float left = parentCenter.x + pos.x - size.x * _rt.pivot.x;
            float right = left + size.x;
            float bottom = parentCenter.y + pos.y - size.y * _rt.pivot.y;
            float top = bottom + size.y;
            // The margins are 4 units on the left, right and top and 16 on the bottom. For
            // example, width 100, pivot 0.5, centre 0 and pos.x 380 give right = 430, which is
            // past 396, so pos.x becomes 346.
            if (left < parent.xMin + 4f) pos.x += parent.xMin + 4f - left;
            if (right > parent.xMax - 4f) pos.x -= right - (parent.xMax - 4f);
            if (bottom < parent.yMin + 16f) pos.y += parent.yMin + 16f - bottom;
            if (top > parent.yMax - 4f) pos.y -= top - (parent.yMax - 4f);
            return pos;
        }
    }
}
