/*
 * Colours a resource fill image by level: HUDResourceInstance calls Low, Medium or High, and the
 * image takes the matching serialized colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDResourceSliderGradient : MonoBehaviour, IResourceSliderHelper
    {
        [SerializeField] private Color high;
        [SerializeField] private Color medium;
        [SerializeField] private Color low;

        public void Low(Image image) => image.color = low;
        public void Medium(Image image) => image.color = medium;
        public void High(Image image) => image.color = high;
    }
}
