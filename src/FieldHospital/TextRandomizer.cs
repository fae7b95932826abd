/*
 * Shows a random localized string when enabled, and again each time the timer passes the
 * loading-screen interval.
 */
using UnityEngine;
using TMPro;
using Base;
using static Base.GameData;

namespace FieldHospital
{
    public class TextRandomizer : MonoBehaviour
    {
        [SerializeField] TMP_Text text;
        [SerializeField] string[] texts;

        float textTime;

        void Update()
        {
            // Unscaled time keeps the text changing even when the time scale is zero.
            textTime += Time.unscaledDeltaTime;

            if(textTime > Etc.loading_screen.text_time_float)
            {
                SetRandomText();
            }
        }

        void OnEnable() => SetRandomText();

        void SetRandomText()
        {
            textTime = 0;
            // Each entry in texts is a Lang key. The integer Random.Range excludes its upper
            // bound, so the index stays in range.
            text.SetText(Lang[texts[Random.Range(0, texts.Length)]]);
        }
    }
}
