// Stand-in for UnityEngine text types (Font, CharacterInfo, TextAnchor, FontStyle, TextMesh).
// There are no OS fonts and no glyph tables here: a font renders printable ASCII only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public struct CharacterInfo
    {
        public int index;
    }

    public sealed class Font : Object
    {
        private readonly HashSet<char> _inTexture = new HashSet<char>();

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public static string[] GetOSInstalledFontNames()
        {
            return new string[0];
        }

        // Unity hands back a dynamic font for any name; its glyphs come later, on request.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname);
        }

        public bool HasCharacter(char c)
        {
            return c >= ' ' && c <= '~';
        }

        // A dynamic font puts the characters it has into its texture; only those report info.
        public void RequestCharactersInTexture(string characters, int size)
        {
            foreach (char c in characters)
            {
                if (HasCharacter(c))
                {
                    _inTexture.Add(c);
                }
            }
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info)
        {
            info = new CharacterInfo { index = ch };
            return _inTexture.Contains(ch);
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
    }
}
