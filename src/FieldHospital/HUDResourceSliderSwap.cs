/*
 * Swaps a resource fill image's sprite by level: HUDResourceInstance calls Low, Medium or High,
 * and the matching serialized sprite is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDResourceSliderSwap : MonoBehaviour, IResourceSliderHelper
    {
        [SerializeField] private Sprite high;
        [SerializeField] private Sprite medium;
        [SerializeField] private Sprite low;

        public void Low(Image image) => image.sprite = low;
        public void Medium(Image image) => image.sprite = medium;
        public void High(Image image) => image.sprite = high;
    }
}
