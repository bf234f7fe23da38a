// Stand-in for the Unity engine: uGUI graphics (Image, RawImage, Text), mesh effects and masks.
// Nothing is drawn; what the game sets is kept, and sizes feed layout and raycasts.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Unset, this gives null; Unity's Graphic.material gives the default material when none is
        /// set.
        /// </summary>
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        internal Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled)
                        return c;
                }
                return null;
            }
        }

        // Layout input; a negative value means the graphic gives none on that axis.
        internal virtual float LayoutMin(int axis) => 0f;
        internal virtual float LayoutPreferred(int axis) => -1f;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        /// <summary>
        /// Unity's FillMethod also has Vertical, Radial90 and Radial180 (1 to 3); only these two
        /// are defined here.
        /// </summary>
        public enum FillMethod { Horizontal = 0, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0 }
        public enum Origin360 { Top = 2 }

        float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;

        internal override float LayoutPreferred(int axis)
        {
            if (sprite == null)
                return 0f;
            // Sliced and tiled images give 0 here, where Unity gives the sprite's border sizes
            // over pixels per unit; a simple sprite gives its rect size over pixelsPerUnit/100, as
            // Unity does with the default reference of 100.
            if (type == Type.Sliced || type == Type.Tiled)
                return 0f;
            float ppu = sprite.pixelsPerUnit > 0f ? sprite.pixelsPerUnit / 100f : 1f;
            return sprite.rect.size[axis] / ppu;
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        string _text = "";
        TextGenerator _layoutGenerator;

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public bool supportRichText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;

        public TextGenerator cachedTextGeneratorForLayout => _layoutGenerator ??= new TextGenerator();

        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        public float preferredWidth =>
            cachedTextGeneratorForLayout.GetPreferredWidth(_text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        public float preferredHeight =>
            cachedTextGeneratorForLayout.GetPreferredHeight(_text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0f))) / pixelsPerUnit;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            // Unlike Unity, these settings leave out alignment, colour, pivot, vertical overflow
            // and best fit, so measured sizes ignore them.
            return new TextGenerationSettings
            {
                font = font,
                fontSize = fontSize,
                fontStyle = fontStyle,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                scaleFactor = pixelsPerUnit,
                horizontalOverflow = horizontalOverflow,
                generationExtents = extents,
            };
        }

        internal override float LayoutPreferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    // Masks clip what is drawn and, here, where raycasts hit (see GraphicRaycaster).
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}
