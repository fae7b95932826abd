/*
 * Keeps a static set of enabled instances, so the blur pass can tell whether any are shown and
 * push the blur texture to all of them. Each instance sets its RawImage texture from a global
 * shader texture when enabled and on every TextureUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


[ExecuteAlways]
public class RawImageFullscreenBlur : MonoBehaviour {
    private static HashSet<RawImageFullscreenBlur> instances = new HashSet<RawImageFullscreenBlur>();

    public static bool HasInstances { get; private set; }

    void OnEnable() {
        instances.Add(this);
        ApplyTexture();
        HasInstances = true;
    }

    void OnDisable() {
        instances.Remove(this);
        HasInstances = instances.Count > 0;
    }

    public void ApplyTexture() {
        GetComponent<RawImage>().texture = Shader.GetGlobalTexture(PlayerEffects.Blur.SHADER_StoreBlurTexture);
    }

    public static void TextureUpdate() {
        foreach(RawImageFullscreenBlur rawImageFullscreenBlur in instances) {
            rawImageFullscreenBlur.ApplyTexture();
        }
    }
}
