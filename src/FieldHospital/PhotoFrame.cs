/*
 * Shows an actor's face texture on a frame's mesh. On the first call, SetAvatar fetches the
 * renderer and creates a property block. It then switches the renderer to materialRegular and
 * passes the texture and a photo-effect toggle through the block. It also writes the texture into
 * the renderer's own material instance.
 */
using UnityEngine;

namespace FieldHospital
{
    public class PhotoFrame : MonoBehaviour
    {
        [SerializeField]
        private Material materialRegular;

        [SerializeField]
        private Material materialComposite;

        private MeshRenderer renderer;
        private MaterialPropertyBlock mpb;

        private static readonly int SHADER_Avatar = Shader.PropertyToID("_Avatar");
        private static readonly int SHADER_Face = Shader.PropertyToID("_Face");
        private static readonly int SHADER_Hair = Shader.PropertyToID("_Hair");
        private static readonly int SHADER_Clothes = Shader.PropertyToID("_Clothes");
        private static readonly int SHADER_Nose = Shader.PropertyToID("_Nose");
        private static readonly int SHADER_Mustache = Shader.PropertyToID("_Mustache");
        private static readonly int SHADER_Mouth = Shader.PropertyToID("_Mouth");
        private static readonly int SHADER_EyeL = Shader.PropertyToID("_EyeL");
        private static readonly int SHADER_EyeR = Shader.PropertyToID("_EyeR");
        private static readonly int SHADER_Details = Shader.PropertyToID("_Details");
        private static readonly int SHADER_UseEffect = Shader.PropertyToID("_PhotoEffect");

        public void SetAvatar(ActorHuman actor, bool usePhoto = true)
        {
            // Fetched on first use rather than in a Unity message, so SetAvatar works whenever it
            // is first called.
            if (renderer == null)
            {
                renderer = gameObject.GetComponent<MeshRenderer>();
            }

            if (mpb == null)
            {
                mpb = new MaterialPropertyBlock();
            }

            SetTextures(actor);

            // _PhotoEffect is 1 when usePhoto is true and 0 otherwise. The block is applied only
            // after both values are in it.
            mpb.SetFloat(SHADER_UseEffect, usePhoto ? 1 : 0);
            renderer.SetPropertyBlock(mpb);
            // renderer.material gives this renderer its own material instance, so this texture
            // does not reach other objects sharing materialRegular.
            renderer.material.SetTexture(SHADER_Avatar, actor.Face.texture);
        }

        private void SetTextures(ActorHuman actor)
        {
            mpb.SetTexture(SHADER_Avatar, actor.Face.texture);
            // Replaces whatever material the renderer had. The property block applied afterwards
            // still overrides its properties.
            renderer.material = materialRegular;
        }
    }
}
