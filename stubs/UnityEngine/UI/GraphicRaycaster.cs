// Stand-in for the Unity engine: GraphicRaycaster. The graphics' screen rects are tested in draw
// order: root canvases by sorting order, then the hierarchy; the topmost hit comes first. A graphic
// is hit when it is a raycast target on a canvas with a GraphicRaycaster, no CanvasGroup above it
// blocks raycasts, and no Mask or RectMask2D above it clips the point away. Rotation is ignored.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        struct Frame
        {
            public Vector2 origin, scale;
            public Rect rect, clip;
            public bool blocked, raycast;
        }

        internal static void RaycastAll(Vector2 point, List<RaycastResult> results)
        {
            List<Canvas> roots = Canvas.RootsInDrawOrder();
            var hits = new List<GameObject>();
            // Unity also sorts by graphic depth and canvas sorting overrides, and tests alpha hit
            // thresholds and the event camera; this stub uses hierarchy order and screen rects
            // only.
            for (int i = roots.Count - 1; i >= 0; i--)
            {
                hits.Clear();
                var screen = new Frame { scale = Vector2.one, clip = new Rect(-1e9f, -1e9f, 2e9f, 2e9f) };
                Visit(roots[i].transform, screen, point, hits);
                for (int j = hits.Count - 1; j >= 0; j--)
                    results.Add(new RaycastResult { gameObject = hits[j] });
            }
        }

        static void Visit(Transform t, Frame parent, Vector2 point, List<GameObject> hits)
        {
            if (!t.gameObject.activeSelf)
                return;
            Frame f = parent;
            var rt = t as RectTransform;
            Vector2 local = rt != null ? rt.LocalPositionIn(parent.rect) : (Vector2)t.localPosition;
            f.rect = rt != null ? rt.RectIn(parent.rect) : default;
            Vector3 localScale = t.localScale;
            f.origin = parent.origin + Vector2.Scale(parent.scale, local);
            f.scale = Vector2.Scale(parent.scale, new Vector2(localScale.x, localScale.y));
            Vector2 a = f.origin + Vector2.Scale(f.scale, f.rect.min);
            Vector2 b = f.origin + Vector2.Scale(f.scale, f.rect.max);
            Rect world = MinMax(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));

            Graphic graphic = null;
            foreach (Component c in t.gameObject.m_Components)
            {
                if (c is Behaviour behaviour && !behaviour.enabled)
                    continue;
                if (c is Canvas)
                {
                    GraphicRaycaster raycaster = t.GetComponent<GraphicRaycaster>();
                    f.raycast = raycaster != null && raycaster.enabled;
                }
                else if (c is CanvasGroup group && !group.blocksRaycasts)
                    f.blocked = true;
                else if (c is Mask || c is RectMask2D)
                    f.clip = MinMax(Mathf.Max(f.clip.xMin, world.xMin), Mathf.Max(f.clip.yMin, world.yMin),
                        Mathf.Min(f.clip.xMax, world.xMax), Mathf.Min(f.clip.yMax, world.yMax));
                else if (c is Graphic g)
                    graphic = g;
            }
            if (graphic != null && graphic.raycastTarget && f.raycast && !f.blocked && Inside(world, point) && Inside(f.clip, point))
                hits.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++)
                Visit(t.GetChild(i), f, point, hits);
        }

        static Rect MinMax(float xMin, float yMin, float xMax, float yMax) => new Rect(xMin, yMin, xMax - xMin, yMax - yMin);

        static bool Inside(Rect r, Vector2 p) => p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
    }
}
