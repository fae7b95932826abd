/*
 * Full-screen HDRP post-process, run after post-processing, that draws the camera image through
 * one pass of a hidden debug shader chosen by the mode parameter. Setup loads the shader into a
 * material, Render binds the source image and draws, and Cleanup destroys the material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

[Serializable, VolumeComponentMenu("Post-processing/Custom/DebugView")]
public sealed class DebugView : CustomPostProcessVolumeComponent, IPostProcessComponent
{
    public DebugViewModeParameter mode = new DebugViewModeParameter(DebugViews.None);

    Material m_Material;

    const string kShaderName = "Hidden/Shader/DebugView";

    public bool IsActive() => false;

    // Injection point used by the CustomPostProcess component.
    public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

    /// <inheritdoc/>
    public override bool visibleInSceneView => true;

    /// <summary>
    /// If the shader is not found, the material stays null and Render returns at once, so the
    /// effect draws nothing.
    /// </summary>
    public override void Setup()
    {
        if (Shader.Find(kShaderName) != null)
            m_Material = new Material(Shader.Find(kShaderName));
        else
            Debug.LogError($"Unable to find shader '{kShaderName}'. Post Process Volume DebugView is unable to load.");
    }

    public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
    {
        if (m_Material == null)
            return;

        m_Material.SetTexture("_InputTexture", source);

        // Each view maps to a fixed pass index from 0 to 4 in the shader; None, or any other
        // value, skips the draw.
        switch (mode.value)
        {
            case DebugViews.Depth:
                HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 0);
                break;
            case DebugViews.Normal:
                HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 1);
                break;
            case DebugViews.Roughness:
                HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 2);
                break;
            case DebugViews.Smoothness:
                HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 3);
                break;
            case DebugViews.Luminance:
                HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 4);
                break;
        }
    }

    public override void Cleanup()
    {
        CoreUtils.Destroy(m_Material);
    }
}
