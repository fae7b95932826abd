/*
 * One button-prompt slot in the controller legend: an icon and a label, hidden by deactivating its
 * own GameObject.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDControllerButton : MonoBehaviour, IViewElement<Sprite, string>
    {
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text label;

        public void UpdateVisuals(Sprite sprite, string description)
        {
            icon.sprite = sprite;
            label.SetText(description, true);

            // Filling a slot always shows it; the legend hides unused slots separately.
            ToggleVisuals(true);
        }

        public void ToggleVisuals(bool toggle)
        {
            gameObject.SetActive(toggle);
        }
    }
}
