/*
 * Keeps a StringBuilder filled from a plain or localized template and writes a value into its "&v"
 * marker before passing it to a TMP_Text. Text is resolved again on each write, so a language
 * change is picked up on the next SetValue.
 */
using System.Text;
using Base;
using TMPro;

namespace FieldHospital
{
    /// <summary>
    /// Helper class for working with builder array
    /// </summary>
    public class StringBuilderOverseer
    {
        private string text;
        private StringBuilder builder;

        private int lastVal;
        private bool localise;
        private bool hasIntValue;

        private string Text => localise ? GameData.Lang[text] : text;
        public int LastValue => lastVal;

        public StringBuilderOverseer(string text, bool localise)
        {
            this.text = text;
            this.localise = localise;
            string sValue = Text;
            builder = new StringBuilder(sValue.Length);
            //Copy() of given string to builder
            builder.Append(sValue);
        }

        public void SetValue(int value, TMP_Text text)
        {
            // Repeated integers are skipped. If a "&v" marker is missing the value is still
            // recorded, so the same value is not retried later.
            if (hasIntValue && value == lastVal) return;
            hasIntValue = true;
            lastVal = value;
            int markerIndex = Text.IndexOf("&v");
            if (markerIndex < 0) return;
            builder.Clear();
            builder.Append(Text);
            // The number is filled into the two-character span that "&v" occupied, starting at
            // markerIndex.
            builder.FillIntToStringBuilder(value, markerIndex, markerIndex+1);
            text.SetText(builder);
        }

        public void SetValue(string value, TMP_Text text)
        {
            lastVal = 0;
            // Resets the integer cache, so the next SetValue(int) always writes, even with the
            // previous number.
            hasIntValue = false;
            int markerIndex = Text.IndexOf("&v");
            if (markerIndex < 0) return;
            builder.Clear();
            builder.Append(Text);
            // Only the first marker is replaced, because the search is limited to the two
            // characters at markerIndex.
            builder.Replace("&v", value, markerIndex, 2);
            text.SetText(builder);
        }
    }
}
