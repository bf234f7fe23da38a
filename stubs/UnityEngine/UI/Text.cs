// Stand-in for the Unity engine: fonts, text settings and a text measure estimated from the font
// size and the text's length (no glyphs are rasterised).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight,
    }

    public enum FontStyle
    {
        Normal, Bold, Italic,
    }

    public enum HorizontalWrapMode
    {
        Wrap, Overflow,
    }

    public enum VerticalWrapMode
    {
        Truncate, Overflow,
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            // This stub keeps only the first name and ignores the size argument. Unity instead
            // tries the listed OS fonts in order, using the first one installed that has the
            // needed character.
            string name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial";
            return new Font { name = name };
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        static readonly Regex RichTag = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float widest = 0f;
            foreach (string line in Lines(str, settings.richText))
                widest = Math.Max(widest, LineWidth(line, settings));
            return widest * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float wrapWidth = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f
                ? settings.generationExtents.x : float.MaxValue;
            int lines = 0;
            foreach (string line in Lines(str, settings.richText))
                lines += Math.Max(1, (int)Math.Ceiling(LineWidth(line, settings) / wrapWidth));
            float spacing = settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
            return lines * settings.fontSize * 1.15f * spacing * Scale(settings);
        }

        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0f ? s.scaleFactor : 1f;

        // An average glyph is about half the font size wide, a little wider in bold.
        static float LineWidth(string line, TextGenerationSettings s)
        {
            return line.Length * s.fontSize * (s.fontStyle == FontStyle.Bold ? 0.55f : 0.5f);
        }

        static string[] Lines(string str, bool richText)
        {
            if (string.IsNullOrEmpty(str))
                return Array.Empty<string>();
            if (richText)
                str = RichTag.Replace(str, "");
            return str.Split('\n');
        }
    }
}
