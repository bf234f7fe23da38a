// Stand-in for the Unity engine: Canvas and CanvasGroup. Overlay canvases only; their world space
// is screen space. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Each Canvas adds itself to a static list, which RootsInDrawOrder filters to active root
    /// canvases. scaleFactor comes from the nearest enabled parent canvas, or else from the root's
    /// enabled CanvasScaler. Layout rebuilds are hooked to the end of the frame.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> all = new List<Canvas>();

        // Layouts are brought up to date at the end of every frame.
        static Canvas()
        {
            PlayerLoop.AfterFrame += LayoutRebuilder.RebuildAll;
        }

        public Canvas()
        {
            all.Add(this);
        }

        public RenderMode renderMode { get; set; }
        public bool pixelPerfect { get; set; }
        public int sortingOrder { get; set; }

        public bool isRootCanvas
        {
            get
            {
                return ParentCanvas() == null;
            }
        }

        public float scaleFactor
        {
            get
            {
                Canvas parentCanvas = ParentCanvas();
                if (parentCanvas != null)
                    return parentCanvas.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ScaleFactor() : 1f;
            }
        }

        Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled)
                    return c;
            }
            return null;
        }

        public static void ForceUpdateCanvases()
        {
            LayoutRebuilder.RebuildAll();
        }

        // Active root canvases, the topmost last: by sorting order, then by creation.
        internal static List<Canvas> RootsInDrawOrder()
        {
            all.RemoveAll(c => c == null);
            var roots = new List<Canvas>();
            foreach (Canvas c in all)
                if (c.isActiveAndEnabled && c.isRootCanvas)
                    roots.Add(c);
            var sorted = new List<Canvas>(roots);
            sorted.Sort((a, b) => a.sortingOrder != b.sortingOrder
                ? a.sortingOrder.CompareTo(b.sortingOrder)
                : roots.IndexOf(a).CompareTo(roots.IndexOf(b)));
            return sorted;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
