// Stand-in for TMPro (TextMeshPro package): text components holding their text and style; ForceMeshUpdate lays the characters out on a plain grid so textInfo and bounds can be read.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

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
        BottomRight = 1028,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
        public float baseLine;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[32] } };
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_isRichText = true;
        protected int m_maxVisibleCharacters = 99999;
        private readonly TMP_TextInfo m_textInfo = new TMP_TextInfo();
        private Bounds m_bounds;

        public virtual string text
        {
            get => m_text;
            set
            {
                m_text = value ?? "";
                havePropertiesChanged = true;
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                m_fontAsset = value;
                havePropertiesChanged = true;
            }
        }

        /// <summary>
        /// Alignment plays no part in this layout, so setting it does not mark the text for a
        /// rebuild, unlike the package, which lays text out by its alignment.
        /// </summary>
        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set
            {
                m_maxVisibleCharacters = value;
                havePropertiesChanged = true;
            }
        }

        public bool havePropertiesChanged { get; set; } = true;

        /// <summary>
        /// Reading this or bounds rebuilds the layout when properties changed, where the package
        /// returns the last generated data until the mesh is next updated.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (havePropertiesChanged)
                {
                    ForceMeshUpdate();
                }
                return m_textInfo;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (havePropertiesChanged)
                {
                    ForceMeshUpdate();
                }
                return m_bounds;
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText?.ToString();
        }

        public void SetText(string sourceText, float arg0)
        {
            text = Format(sourceText, arg0, 0f, 0f);
        }

        public void SetText(string sourceText, float arg0, float arg1)
        {
            text = Format(sourceText, arg0, arg1, 0f);
        }

        // TMP's own format: {n} puts argument n rounded to a whole number, {n:d} with d decimals.
        private static string Format(string format, float arg0, float arg1, float arg2)
        {
            if (format == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder(format.Length + 8);
            for (int i = 0; i < format.Length; i++)
            {
                int close = format[i] == '{' ? format.IndexOf('}', i) : -1;
                if (close > i + 1 && format[i + 1] >= '0' && format[i + 1] <= '2')
                {
                    string spec = format.Substring(i + 1, close - i - 1);
                    int colon = spec.IndexOf(':');
                    int decimals = 0;
                    if (colon < 0 ? spec.Length == 1 : colon == 1 && int.TryParse(spec.Substring(2), out decimals) && decimals >= 0 && decimals <= 15)
                    {
                        float value = spec[0] == '0' ? arg0 : spec[0] == '1' ? arg1 : arg2;
                        builder.Append(Math.Round((double)value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture));
                        i = close;
                        continue;
                    }
                }
                builder.Append(format[i]);
            }
            return builder.ToString();
        }

        // One character per visible glyph of the text (rich-text tags skipped), laid out left to right on lines of fontSize height, half as wide as tall.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored: this runs whether or not the object is active, where the
            // package skips an inactive object unless ignoreActiveState is true.
            havePropertiesChanged = false;
            TMP_TextInfo info = m_textInfo;
            string source = m_text ?? "";
            float advance = m_fontSize * 0.5f;
            float x = 0f;
            int line = 0;
            int count = 0;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            bool any = false;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Any span from '<' to the next '>' is dropped, where the package keeps a tag it
                // does not recognize as visible text.
                if (c == '<' && m_isRichText)
                {
                    int end = source.IndexOf('>', i);
                    if (end > i)
                    {
                        i = end;
                        continue;
                    }
                }
                if (count == info.characterInfo.Length)
                {
                    Array.Resize(ref info.characterInfo, count * 2);
                }
                if (count * 4 + 4 > info.meshInfo[0].vertices.Length)
                {
                    Array.Resize(ref info.meshInfo[0].vertices, count * 8 + 8);
                }
                float baseLine = -line * m_fontSize;
                bool visible = !char.IsWhiteSpace(c) && count < m_maxVisibleCharacters;
                info.characterInfo[count] = new TMP_CharacterInfo
                {
                    character = c,
                    isVisible = visible,
                    vertexIndex = count * 4,
                    materialReferenceIndex = 0,
                    baseLine = baseLine
                };
                Vector3[] v = info.meshInfo[0].vertices;
                v[count * 4] = new Vector3(x, baseLine, 0f);
                v[count * 4 + 1] = new Vector3(x, baseLine + m_fontSize, 0f);
                v[count * 4 + 2] = new Vector3(x + advance, baseLine + m_fontSize, 0f);
                v[count * 4 + 3] = new Vector3(x + advance, baseLine, 0f);
                if (visible)
                {
                    min = any ? Vector3.Min(min, v[count * 4]) : v[count * 4];
                    max = any ? Vector3.Max(max, v[count * 4 + 2]) : v[count * 4 + 2];
                    any = true;
                }
                count++;
                // Lines break only at '\n'; there is no word wrap to the rect's width as in the
                // package.
                if (c == '\n')
                {
                    line++;
                    x = 0f;
                }
                else
                {
                    x += advance;
                }
            }
            info.characterCount = count;
            info.lineCount = count == 0 ? 0 : line + 1;
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // The stand-in keeps the vertices in textInfo; there is no mesh to upload them to.
        public void UpdateVertexData()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
