/*
 * Menu button that asks the MainMenu above it in the hierarchy to load the serialized chapter when
 * clicked.
 */
using UnityEngine;

namespace FieldHospital
{
    public class LevelButton : MonoBehaviour
    {
        [SerializeField] private string level;
        
        private MainMenu _main;

        public string Level => level;
        
        private void Awake()
        {
            // Requires a MainMenu among the parents; otherwise a click hits a null reference.
            _main = GetComponentInParent<MainMenu>();
        }

        public void OnButtonClick()
        {
            _main.LoadChapterButton(level);
        }
    }
}
