/*
 * Full-screen HDRP post-process, run after post-processing, that passes a world point, radius,
 * intensity, edge smoothness and brightness to a hidden shader and draws one pass over the camera
 * image. Point and radius are static and set through SetPoint, so every instance shares them; the
 * other values come from volume parameters. It counts as active only when its material loaded and
 * intensity is above zero.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;


[Serializable, VolumeComponentMenu("Post-processing/Custom/DesaturateOutside")]
public sealed class DesaturateOutside : CustomPostProcessVolumeComponent, IPostProcessComponent
{
    /// <summary>
    /// Shared values start at the origin with radius 1 until SetPoint is called.
    /// </summary>
    static Vector3 _position = Vector3.zero;
    static float _radius = 1f;

    /// <summary>
    /// Property IDs are looked up once, so Render sets values without string lookups each frame.
    /// </summary>
    static readonly int SHADER_Intensity = Shader.PropertyToID("_Intensity");
    static readonly int SHADER_InputTexture = Shader.PropertyToID("_InputTexture");
    static readonly int SHADER_RangePosition = Shader.PropertyToID("_RangePosition");
    static readonly int SHADER_RangeRadius = Shader.PropertyToID("_RangeRadius");
    static readonly int SHADER_EdgeSmoothness = Shader.PropertyToID("_EdgeSmoothness");
    static readonly int SHADER_Brightness = Shader.PropertyToID("_Brightness");

    [Tooltip("Controls the intensity of the effect.")]
    public ClampedFloatParameter intensity = new ClampedFloatParameter(0, 0, 1);

    /// <summary>
    /// Lower bounds of 0.01 keep smoothness and brightness above zero.
    /// </summary>
    public ClampedFloatParameter edgeSmoothness = new ClampedFloatParameter(1, 0.01f, 10);

    public ClampedFloatParameter brightness = new ClampedFloatParameter(1f, 0.01f, 4);

    Material m_Material;

    const string kShaderName = "Hidden/Shader/DesaturateOutside";

    public bool IsActive() => m_Material != null && intensity.value > 0f;

    // Injection point used by the CustomPostProcess component.
    public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

    /// <summary>
    /// Static, so the new point applies on the next Render of any instance, whichever volume drives
    /// it.
    /// </summary>
    public static void SetPoint(Vector3 position, float radius)
    {
        _position = position;
        _radius = radius;
    }

    public override void Setup()
    {
        if (Shader.Find(kShaderName) != null)
            m_Material = new Material(Shader.Find(kShaderName));
        else
            Debug.LogError($"Unable to find shader '{kShaderName}'. Post Process Volume DesaturateOutside is unable to load.");
    }

    public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
    {
        if (m_Material == null)
            return;

        m_Material.SetFloat(SHADER_Intensity, intensity.value);
        m_Material.SetTexture(SHADER_InputTexture, source);
        // The Vector3 is widened to a Vector4 with w = 0.
        m_Material.SetVector(SHADER_RangePosition, _position);
        m_Material.SetFloat(SHADER_RangeRadius, _radius);
        m_Material.SetFloat(SHADER_EdgeSmoothness, edgeSmoothness.value);
        m_Material.SetFloat(SHADER_Brightness, brightness.value);

        HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 0);
    }



    public override void Cleanup()
    {
        CoreUtils.Destroy(m_Material);
    }
}
