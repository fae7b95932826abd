/*
 * Colours a renderer's combat power indicator by writing a tint and a gradient fill into a
 * MaterialPropertyBlock, which leaves the shared material itself unchanged.
 */
using UnityEngine;

namespace FieldHospital
{
    public class RehabPatientCardCombatPower : MonoBehaviour
    {
        [SerializeField]
        private Color activeTint;
        [SerializeField]
        private Color inactiveTint;

        private int TINT_PROP = Shader.PropertyToID("_Color");
        private int GRADIENT_PROP = Shader.PropertyToID("_Gradient");

        /// <summary>
        /// Every instance shares one block. Fill reads the renderer's current properties into it
        /// before overwriting the two values.
        /// </summary>
        private static MaterialPropertyBlock block;
        private Renderer _renderer;

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
        }

        public void Fill(bool isActive, float fill)
        {
            Color tint = isActive ? activeTint : inactiveTint;
            if (!isActive)
            {
                fill = 1f; //to make sure the inner part has a solid color
            }

            _renderer.GetPropertyBlock(block);
            block.SetColor(TINT_PROP, tint);
            block.SetFloat(GRADIENT_PROP, fill);
            _renderer.SetPropertyBlock(block);
        }
    }
}
