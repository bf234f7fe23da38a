// Stand-in for the Unity engine: CanvasScaler, layout groups, fitters and LayoutRebuilder, with
// Unity's layout rules (horizontal pass, then vertical; parents before children). Layouts are
// applied when forced and once at the end of every frame.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        internal float ScaleFactor()
        {
            // ConstantPixelSize gives 1 here whatever is set, since this stub has no scaleFactor
            // setting; in Unity, ConstantPixelSize scales by the scaler's scaleFactor property.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || Screen.width <= 0 || Screen.height <= 0)
                return 1f;
            float logWidth = MathF.Log2(Screen.width / referenceResolution.x);
            float logHeight = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        /// <summary>
        /// flexibleHeight is an internal field here, so it cannot be set from outside this
        /// assembly; Unity exposes it as a public property like the other five sizes.
        /// </summary>
        internal float flexibleHeight = -1f;
    }

    // The min, preferred and flexible sizes of one rect: the highest-priority layout element wins
    // (LayoutElement over Text, Image and layout groups), the largest value among equals.
    internal static class LayoutCalc
    {
        internal static void Sizes(RectTransform rt, int axis, out float min, out float preferred, out float flexible)
        {
            var value = new float[3];
            var priority = new[] { int.MinValue, int.MinValue, int.MinValue };
            var v = new float[3];
            foreach (Component c in rt.gameObject.m_Components)
            {
                if (c is Behaviour b && !b.isActiveAndEnabled)
                    continue;
                int p;
                if (c is LayoutElement le)
                {
                    if (le.ignoreLayout)
                        continue;
                    v[0] = axis == 0 ? le.minWidth : le.minHeight;
                    v[1] = axis == 0 ? le.preferredWidth : le.preferredHeight;
                    v[2] = axis == 0 ? le.flexibleWidth : le.flexibleHeight;
                    // A LayoutElement always ranks 1 here; in Unity its rank comes from its
                    // layoutPriority property, which defaults to 1 and can be changed.
                    p = 1;
                }
                else if (c is LayoutGroup g)
                {
                    g.Totals(axis, out v[0], out v[1], out v[2]);
                    p = 0;
                }
                else if (c is Image || c is Text)
                {
                    var gr = (Graphic)c;
                    v[0] = gr.LayoutMin(axis);
                    v[1] = gr.LayoutPreferred(axis);
                    v[2] = -1f;
                    p = 0;
                }
                else
                    continue;
                for (int k = 0; k < 3; k++)
                {
                    if (v[k] < 0f)
                        continue;
                    if (p > priority[k])
                    {
                        value[k] = v[k];
                        priority[k] = p;
                    }
                    else if (p == priority[k] && v[k] > value[k])
                        value[k] = v[k];
                }
            }
            min = value[0];
            preferred = Mathf.Max(value[0], value[1]);
            flexible = value[2];
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        internal RectTransform rectTransform => transform as RectTransform;

        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy)
                    continue;
                var le = child.GetComponent<LayoutElement>();
                if (le != null && le.isActiveAndEnabled && le.ignoreLayout)
                    continue;
                list.Add(child);
            }
            return list;
        }

        internal abstract void Totals(int axis, out float min, out float preferred, out float flexible);
        internal abstract void SetLayout(int axis);

        internal float Alignment(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;

        internal float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = rectTransform.rect.size[axis] - requiredSpace;
            return (axis == 0 ? padding.left : padding.top) + surplus * Alignment(axis);
        }

        internal static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            Vector2 anchored = rect.anchoredPosition;
            anchored[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = anchored;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (!(axis == 0 ? childControlWidth : childControlHeight))
            {
                min = preferred = child.sizeDelta[axis];
                flexible = 0f;
            }
            else
                LayoutCalc.Sizes(child, axis, out min, out preferred, out flexible);
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight)
                flexible = Mathf.Max(flexible, 1f);
        }

        internal override void Totals(int axis, out float totalMin, out float totalPreferred, out float totalFlexible)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            var children = Children();
            totalMin = totalPreferred = pad;
            totalFlexible = 0f;
            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
        }

        internal override void SetLayout(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float alignment = Alignment(axis);
            var children = Children();
            if (IsVertical ^ (axis == 1))
            {
                float innerSize = size - pad;
                foreach (RectTransform child in children)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (controlSize)
                        SetChildAlongAxis(child, axis, start, required);
                    else
                        SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                }
                return;
            }

            Totals(axis, out float totalMin, out float totalPreferred, out float totalFlexible);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexibleMultiplier = 0f;
            float surplus = size - totalPreferred;
            if (surplus > 0f)
            {
                if (totalFlexible == 0f)
                    pos = StartOffset(axis, totalPreferred - pad);
                else if (totalFlexible > 0f)
                    flexibleMultiplier = surplus / totalFlexible;
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0f;
            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexibleMultiplier;
                if (controlSize)
                    SetChildAlongAxis(child, axis, pos, childSize);
                else
                    SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int ColumnsFor(float width)
        {
            if (constraint == Constraint.FixedColumnCount)
                return constraintCount;
            return cellSize.x + spacing.x <= 0f ? int.MaxValue
                : Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        internal override void Totals(int axis, out float min, out float preferred, out float flexible)
        {
            int count = Children().Count;
            flexible = -1f;
            if (axis == 0)
            {
                int minColumns = constraint == Constraint.FixedColumnCount ? constraintCount : 1;
                int preferredColumns = constraint == Constraint.FixedColumnCount ? constraintCount : Mathf.CeilToInt(Mathf.Sqrt(count));
                min = padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x;
                preferred = padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x;
                return;
            }
            int rows = Mathf.CeilToInt(count / (float)ColumnsFor(rectTransform.rect.width) - 0.001f);
            min = preferred = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
        }

        internal override void SetLayout(int axis)
        {
            var children = Children();
            if (axis == 0)
            {
                foreach (RectTransform child in children)
                {
                    child.anchorMin = child.anchorMax = Vector2.up;
                    child.sizeDelta = cellSize;
                }
                return;
            }
            if (children.Count == 0)
                return;
            int columns = Mathf.Clamp(ColumnsFor(rectTransform.rect.width), 1, children.Count);
            int rows = Mathf.CeilToInt(children.Count / (float)columns);
            float startX = StartOffset(0, columns * cellSize.x + (columns - 1) * spacing.x);
            float startY = StartOffset(1, rows * cellSize.y + (rows - 1) * spacing.y);
            for (int i = 0; i < children.Count; i++)
            {
                // Cells are always filled row by row from the upper-left corner; Unity's
                // startCorner and startAxis settings, which change that order, are not present.
                SetChildAlongAxis(children[i], 0, startX + (cellSize.x + spacing.x) * (i % columns), cellSize.x);
                SetChildAlongAxis(children[i], 1, startY + (cellSize.y + spacing.y) * (i / columns), cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void SetLayout(int axis)
        {
            // Only PreferredSize resizes here; Unity's MinSize mode, which fits the rect to its
            // minimum size, is not defined.
            if ((axis == 0 ? horizontalFit : verticalFit) != FitMode.PreferredSize)
                return;
            var rt = (RectTransform)transform;
            LayoutCalc.Sizes(rt, axis, out _, out float preferred, out _);
            rt.SetSizeWithCurrentAnchors(axis, preferred);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, EnvelopeParent = 4 }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;

        internal void SetLayout()
        {
            // Only EnvelopeParent acts here; Unity's WidthControlsHeight, HeightControlsWidth and
            // FitInParent modes are not defined, so any other value leaves the rect unchanged.
            if (aspectMode != AspectMode.EnvelopeParent)
                return;
            var rt = (RectTransform)transform;
            Vector2 parentSize = rt.ParentRect().size;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            Vector2 sizeDelta = Vector2.zero;
            if (parentSize.y * aspectRatio < parentSize.x)
                sizeDelta.y = parentSize.x / aspectRatio - parentSize.y;
            else
                sizeDelta.x = parentSize.y * aspectRatio - parentSize.x;
            rt.sizeDelta = sizeDelta;
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
                return;
            SetLayout(layoutRoot, 0);
            SetLayout(layoutRoot, 1);
        }

        internal static void RebuildAll()
        {
            foreach (Canvas canvas in Canvas.RootsInDrawOrder())
                ForceRebuildLayoutImmediate(canvas.transform as RectTransform);
        }

        static void SetLayout(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            var fitter = t.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.isActiveAndEnabled)
                fitter.SetLayout(axis);
            var aspect = t.GetComponent<AspectRatioFitter>();
            if (axis == 0 && aspect != null && aspect.isActiveAndEnabled)
                aspect.SetLayout();
            var group = t.GetComponent<LayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
                group.SetLayout(axis);
            // Children are walked whether or not this object has an enabled fitter or group;
            // Unity's rebuilder stops descending at an object with no enabled layout controller
            // and leaves the layouts below it to their own rebuilds.
            for (int i = 0; i < t.childCount; i++)
                SetLayout(t.GetChild(i), axis);
        }
    }
}
