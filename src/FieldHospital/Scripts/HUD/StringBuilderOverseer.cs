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

        private string Text => localise ? GameData.Lang[text] : text;
        public int LastValue => lastVal;

        public StringBuilderOverseer(string text, bool localise)
        {
            this.text = text;
            this.localise = localise;
            string sValue = GameData.Lang[text];
            builder = new StringBuilder(sValue.Length);
            //Copy() of given string to builder
            builder.Append(sValue);
        }

        public void SetValue(int value, TMP_Text text)
        {
            if (value == lastVal) return;
            lastVal = value;
            int markerIndex = Text.IndexOf("&v");
            if (markerIndex < 0) return;
            builder.FillIntToStringBuilder(value, markerIndex, markerIndex+1);
            text.SetText(builder);
        }

        public void SetValue(string value, TMP_Text text)
        {
            lastVal = 0;
            int markerIndex = Text.IndexOf("&v");
            if (markerIndex < 0) return;
            for(int i = 0;i < value.Length; i++)
                builder[markerIndex + i] = value[i];
            text.SetText(builder);
        }
    }
}
