/*
 * Writes serialized name/value pairs to global shader properties every frame, in the editor as
 * well, with one array per value type. Each entry's Update calls the matching Shader.SetGlobal
 * method, so within one array a repeated name ends with the last entry's value.
 */
using System;
using UnityEngine;

[ExecuteAlways]
public class SetGlobalPropertie : MonoBehaviour
{
    [Serializable]
    public class GlobalProp {
        public string name;

        public virtual void Update() {}
    }

    [Serializable]
    public class FloatProp : GlobalProp {
        public float value;

        public override void Update()
        {
            Shader.SetGlobalFloat(name, value);
        }
    }

    [Serializable]
    public class VectorProp : GlobalProp {
        public Vector4 value;

        public override void Update()
        {
            Shader.SetGlobalVector(name, value);
        }
    }

    [Serializable]
    public class ColorProp : GlobalProp {
        public Color value;

        public override void Update()
        {
            Shader.SetGlobalColor(name, value);
        }
    }

    [Serializable]
    public class TextureProp : GlobalProp {
        /// <summary>
        /// Typed as Texture2D, so only 2D texture assets can be assigned here.
        /// </summary>
        public Texture2D value;

        public override void Update()
        {
            Shader.SetGlobalTexture(name, value);
        }
    }

    public FloatProp[] floats;
    public VectorProp[] vectors;
    public ColorProp[] colors;
    public TextureProp[] textures;


    /// <summary>
    /// Order is floats, vectors, colors, then textures; every array must be non-null, since a
    /// foreach over a null array throws.
    /// </summary>
    private void Update()
    {
        foreach(var prop in floats) {
            prop.Update();
        }

        foreach(var prop in vectors) {
            prop.Update();
        }

        foreach(var prop in colors) {
            prop.Update();
        }

        foreach(var prop in textures) {
            prop.Update();
        }
    }
}
