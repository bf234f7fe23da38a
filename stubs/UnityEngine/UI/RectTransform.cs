// Stand-in for the Unity engine: RectTransform and RectTransformUtility, with Unity's rect maths
// (anchors, pivot, sizeDelta, anchoredPosition, offsets). Nothing is drawn.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition;
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);
        float _z;

        public Vector2 anchorMin { get { DriveByCanvas(); return _anchorMin; } set => _anchorMin = value; }
        public Vector2 anchorMax { get { DriveByCanvas(); return _anchorMax; } set => _anchorMax = value; }
        public Vector2 pivot { get { DriveByCanvas(); return _pivot; } set => _pivot = value; }
        public Vector2 sizeDelta { get { DriveByCanvas(); return _sizeDelta; } set => _sizeDelta = value; }
        public Vector2 anchoredPosition { get { DriveByCanvas(); return _anchoredPosition; } set => _anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        public Rect rect => RectIn(ParentRect());

        public override Vector3 localPosition
        {
            get { Vector2 p = LocalPositionIn(ParentRect()); return new Vector3(p.x, p.y, _z); }
            set
            {
                Rect pr = ParentRect();
                _anchoredPosition = new Vector2(value.x, value.y) - AnchorReference(pr);
                _z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get { Canvas c = DrivingCanvas(); if (c == null) return base.localScale; float s = c.scaleFactor; return new Vector3(s, s, s); }
            set => base.localScale = value;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array, or one with fewer than four slots, throws here; Unity logs an error
            // and returns without filling it.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        // The pure rect maths, given the parent's rect in the parent's local space.
        internal Rect RectIn(Rect parentRect)
        {
            DriveByCanvas();
            Vector2 size = Vector2.Scale(parentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
            return new Rect(-Vector2.Scale(_pivot, size), size);
        }

        internal Vector2 AnchorReference(Rect parentRect)
        {
            Vector2 min = parentRect.min + Vector2.Scale(parentRect.size, _anchorMin);
            Vector2 max = parentRect.min + Vector2.Scale(parentRect.size, _anchorMax);
            return min + Vector2.Scale(max - min, _pivot);
        }

        internal Vector2 LocalPositionIn(Rect parentRect)
        {
            DriveByCanvas();
            return AnchorReference(parentRect) + _anchoredPosition;
        }

        public enum Axis { Horizontal, Vertical }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) => SetSizeWithCurrentAnchors((int)axis, size);

        internal void SetSizeWithCurrentAnchors(int axis, float size)
        {
            Vector2 sd = _sizeDelta;
            sd[axis] = size - ParentRect().size[axis] * (_anchorMax[axis] - _anchorMin[axis]);
            _sizeDelta = sd;
        }

        // A root canvas's rect follows the screen and its scale factor, as Unity drives it.
        Canvas DrivingCanvas()
        {
            if (parent is RectTransform) return null;
            Canvas c = GetComponent<Canvas>();
            return c != null && c.isRootCanvas ? c : null;
        }

        void DriveByCanvas()
        {
            if (parent is RectTransform) return;
            Canvas c = DrivingCanvas();
            if (c == null) return;
            float s = c.scaleFactor;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            _anchorMin = _anchorMax = Vector2.zero;
            _pivot = new Vector2(0.5f, 0.5f);
            _sizeDelta = screen / s;
            _anchoredPosition = screen * 0.5f;
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases only: their world space is screen space, so the camera is not used.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
                return false;
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
