// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_Settings, text
// enums) and UnityEngine.TextCore.LowLevel.GlyphRenderMode. Nothing is drawn; texts keep their
// settings, and a font asset's glyphs are those of what it was made from.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA = 4165
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private Font _source;

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            return font == null ? null : Make(font.name, font);
        }

        // From an installed OS font family; null when the family is not installed.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize)
        {
            if (System.Array.IndexOf(Font.GetOSInstalledFontNames(), familyName) < 0)
            {
                return null;
            }
            return Make(familyName + " " + styleName, new Font(familyName));
        }

        // From a font file; null when there is no such file.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
            {
                return null;
            }
            string name = Path.GetFileNameWithoutExtension(fontFilePath);
            return Make(name, new Font(name));
        }

        private static TMP_FontAsset Make(string name, Font source)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = name;
            asset._source = source;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Atlas Material" };
            return asset;
        }

        // An asset has the glyphs of the font it was made from (printable ASCII for one made from
        // nothing); searchFallbacks also searches the fallback table, each asset once.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return HasCharacter(character, searchFallbacks, new HashSet<TMP_FontAsset>());
        }

        private bool HasCharacter(char character, bool searchFallbacks, HashSet<TMP_FontAsset> visited)
        {
            if (!visited.Add(this))
            {
                return false;
            }
            if (_source != null ? _source.HasCharacter(character) : character >= ' ' && character <= '~')
            {
                return true;
            }
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                {
                    if (fallback != null && fallback.HasCharacter(character, true, visited))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        private string _text = "";
        private TMP_FontAsset _font;
        private readonly TMP_TextInfo _textInfo = new TMP_TextInfo();

        public string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }

        // Setting a font also takes its material, as TMP does.
        public TMP_FontAsset font
        {
            get { return _font; }
            set
            {
                _font = value;
                fontSharedMaterial = value != null ? value.material : null;
            }
        }

        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        // Filled when the mesh is generated (ForceMeshUpdate).
        public TMP_TextInfo textInfo => _textInfo;

        // The mesh holds one character per text character outside rich-text tags.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            _textInfo.characterCount = Tags.Replace(_text, "").Length;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
