// Stand-in for the Unity engine's immediate mode GUI and textures, which are
// not here: nothing is rendered; GUI keeps what was drawn in the current
// frame, in order.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public enum TextureFormat { RGBA32 = 4 }

    public readonly record struct GUIDrawn(Rect rect, string text, Color color);

    public static class GUI
    {
        public static readonly List<GUIDrawn> Drawn = new List<GUIDrawn>();

        /// <summary>
        /// depth is only kept here. In Unity it orders drawing between OnGUI scripts, while Drawn
        /// stays in call order.
        /// </summary>
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Drawn.Add(new GUIDrawn(position, text, style.normal.textColor));

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            Drawn.Add(new GUIDrawn(position, null, color));

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend,
            float imageAspect, Color color, float borderWidth, float borderRadius) =>
            Drawn.Add(new GUIDrawn(position, null, color));
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        // No font here: each character is taken as 0.6 of the font size wide.
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.6f, fontSize * 1.2f);
    }

    public class GUIContent
    {
        public GUIContent(string text) => this.text = text;

        public string text { get; }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// The format and mipChain arguments are ignored. In Unity they choose the pixel storage
        /// and whether mipmaps are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);
        /// <summary>
        /// Does nothing here, where Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply()
        {
        }
    }
}
