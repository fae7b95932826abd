using UnityEngine;

// Debug render modes of the DebugView volume.
public enum DebugViews
{
    None,
    Depth,
    Normal,
    Roughness,
    Smoothness,
    Luminance
}

namespace PlayerEffects
{
    // Shader globals of the player's screen effects.
    public static class Blur
    {
        public static readonly int SHADER_StoreBlurTexture = Shader.PropertyToID("_StoreBlurTexture");
    }
}

namespace PlayerEffects
{
    // The HUD vignette post effect; its volume component is switched off inside the tents.
    [System.Serializable]
    public sealed class HudVigniette : UnityEngine.Rendering.VolumeComponent
    {
    }
}
