/*
 * Gives an image a random sprite from its list each time the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    public class SpriteRandomizer : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private Sprite[] sprites;

        void OnEnable()
        {
            // The integer Range excludes its upper bound, so any index from 0 to Length−1 can be
            // picked; the list needs at least one sprite.
            image.sprite = sprites[Random.Range(0, sprites.Length)];
        }
    }
}
