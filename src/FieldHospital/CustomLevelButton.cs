/*
 * Each button stands for one custom level folder: clicking it stores a MOD-prefixed relative path
 * under LevelToLoad and loads the main hospital scene.
 */
using System.IO;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class CustomLevelButton : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text levelName;

        private HUDButton _button;
        private string _level;

        private void Awake()
        {
            _button = GetComponent<HUDButton>();
            _button.SetOnClick(OnButtonClick);
        }

        public void AssignLevel(string level)
        {
            _level = level;
            levelName.SetText(level, true);
        }

        private void OnButtonClick()
        {
            // Example: level Siege becomes MOD/Siege, or MOD\Siege where the platform separator is
            // a backslash.
            FSM.TempData.SetString("LevelToLoad", string.Format("MOD{0}{1}", Path.DirectorySeparatorChar, _level));
            Base.SceneLoader.LoadScene("Field_Hospital_Main_Scene");
        }
    }
}
