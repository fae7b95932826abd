using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace Base
{
    public static class TextUtility
    {
        /// <summary>
        /// Writes value into builder[startIndex..endIndex], right-aligned and padded with filler.
        /// startIndex and endIndex -1 replace the whole builder; a longer number widens the range.
        /// </summary>
        public static void FillIntToStringBuilder(this StringBuilder builder, int value, int startIndex = -1, int endIndex = -1, bool appendThousandsSeparator = false, char filler = '0')
        {
            string digits = appendThousandsSeparator ? value.ToString("N0", CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
            if (startIndex < 0 && endIndex < 0)
            {
                builder.Clear();
                builder.Append(digits);
                return;
            }
            if (startIndex < 0)
            {
                startIndex = 0;
            }
            if (endIndex < startIndex)
            {
                endIndex = startIndex;
            }
            while (builder.Length <= endIndex)
            {
                builder.Append(filler);
            }
            int length = endIndex - startIndex + 1;
            if (digits.Length > length)
            {
                builder.Remove(startIndex, length);
                builder.Insert(startIndex, digits);
                return;
            }
            int padCount = length - digits.Length;
            for (int i = 0; i < length; i++)
            {
                builder[startIndex + i] = i < padCount ? filler : digits[i - padCount];
            }
        }
    }

    /// <summary>A key of the Lang sheet that reads as its text in the current language.</summary>
    [Serializable]
    public struct LocalisedString
    {
        [SerializeField]
        private string key;

        public LocalisedString(string key)
        {
            this.key = key;
        }

        public string Value => string.IsNullOrEmpty(key) ? "" : GameData.Lang[key];

        /// <summary>One of the key's numbered variants (key_1, key_2...), or the key itself.</summary>
        public LocalisedString ValueRandom
        {
            get
            {
                var variants = new List<string>();
                if (!string.IsNullOrEmpty(key))
                {
                    if (GameData.Lang.TryGetValue(key, out _))
                    {
                        variants.Add(key);
                    }
                    for (int i = 1; GameData.Lang.TryGetValue(key + "_" + i, out _); i++)
                    {
                        variants.Add(key + "_" + i);
                    }
                }
                return variants.Count == 0 ? this : new LocalisedString(variants[UnityEngine.Random.Range(0, variants.Count)]);
            }
        }

        public static implicit operator LocalisedString(string key) => new LocalisedString(key);

        public static implicit operator string(LocalisedString text) => text.Value;

        public override string ToString() => Value;
    }

    /// <summary>A text showing a Lang key's text; it refreshes on a language change.</summary>
    public class TextLocalised : MonoBehaviour
    {
        [SerializeField]
        private string key;

        [SerializeField]
        private TMP_Text text;

        public TMP_Text TMPText => text != null ? text : (text = GetComponent<TMP_Text>());

        public void SetText(string newKey)
        {
            key = newKey;
            Refresh();
        }

        protected virtual void OnEnable()
        {
            Events.Generic.OnLanguageChanged += Refresh;
            Refresh();
        }

        protected virtual void OnDisable()
        {
            Events.Generic.OnLanguageChanged -= Refresh;
        }

        private void Refresh()
        {
            if (TMPText != null && key != null)
            {
                TMPText.text = GameData.Lang[key];
            }
        }
    }

    /// <summary>A text set from code, kept on its TMP_Text.</summary>
    public class TextFormattable : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text tmpText;

        public TMP_Text TMPText => tmpText != null ? tmpText : (tmpText = GetComponent<TMP_Text>());

        public string text => TMPText != null ? TMPText.text : "";

        public void SetText(string value)
        {
            if (TMPText != null)
            {
                TMPText.text = value ?? "";
            }
        }
    }

    /// <summary>Fonts per language.</summary>
    public static class FontsManager
    {
        public static void RefreshFonts(TMP_Text text)
        {
            // The real one swaps in the current language's font asset: nothing is drawn in the stand-in host.
        }
    }
}
