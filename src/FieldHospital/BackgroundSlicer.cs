/*
 * Holds only serialized settings: a background texture, a text prefix and, for each building name,
 * a list of named horizontal slices. Nothing here reads them; the structs expose the values as
 * read-only properties or public fields.
 */
using UnityEngine;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "BackgroundSlicer", menuName = "BL/Texture/BackgroundSlider")]
    public class BackgroundSlicer : ScriptableObject
    {
        [SerializeField] private BuildingSlices[] buildings;
        [SerializeField] private Texture2D background;
        [SerializeField] private string prefix;

        [System.Serializable]
        private struct Slice
        {
            [SerializeField] private string name;
            /// <summary>
            /// A slice is given by its distance from the top and its own height, not by two edges.
            /// </summary>
            [SerializeField] private float marginTop;
            [SerializeField] private float height;

            #region Inspector View
            public float MarginTop => marginTop;
            public float Height => height;
            public string Name => name;
            #endregion
        }

        [System.Serializable]
        private struct BuildingSlices
        {
            public string buildingName;
            public Slice[] slices;
        }
    }
}
