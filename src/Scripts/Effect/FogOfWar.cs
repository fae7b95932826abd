/*
 * HDRP full-screen fog pass, injected before post-processing, that forwards volume parameters,
 * textures and a colour to a hidden shader and draws one pass over the camera image. Most values
 * go to the component's own material, while the cloud settings are written as global shader
 * properties visible to every shader. It also keeps a static Plane built from the cloud start
 * height, rebuilt whenever cloudsStart changes, that other code can read. The effect counts as
 * active only when the material loaded and intensity is above zero.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

[Serializable, VolumeComponentMenu("Post-processing/Custom/FogOfWar")]
public sealed class FogOfWar: CustomPostProcessVolumeComponent, IPostProcessComponent
{

    [Tooltip("Controls the intensity of the effect.")]
    public ClampedFloatParameter intensity = new ClampedFloatParameter(0, 0, 1);

    /// <summary>
    /// A no-interpolation parameter switches to the new value when volumes blend instead of
    /// interpolating it; the four components go to _Rect unchanged.
    /// </summary>
    [Tooltip("Controls the intensity of the effect.")]
    public NoInterpVector4Parameter rect = new NoInterpVector4Parameter(new Vector4(-500, 0, 1000, 1700));

    [Tooltip("Controls the intensity of the effect.")]
    public FloatParameter range = new FloatParameter(60);

    [Tooltip("SkyColor.")]
    public ClampedFloatParameter skyColor = new ClampedFloatParameter(0f, 0f, 1f);

    /// <summary>
    /// Black by default; the flags allow HDR values, an alpha channel and the eye dropper in the
    /// inspector.
    /// </summary>
    [Tooltip("Controls the intensity of the effect.")]
    public ColorParameter color = new ColorParameter(Color.black, true, true, true);

    /// <summary>
    /// Texture parameters start null and are forwarded every frame as they stand.
    /// </summary>
    [Tooltip("Fog mask texture")]
    public TextureParameter fogMask = new TextureParameter(null);

    [Tooltip("Terrain height texture")]
    public TextureParameter heightMap = new TextureParameter(null);

    [Tooltip("Fog mask scale")]
    public FloatParameter fogMaskScale = new FloatParameter(.1f);

    [Tooltip("Fog mask tilling")]
    public Vector2Parameter fogMaskTilling = new Vector2Parameter(Vector2.zero);

    [Tooltip("Fog minimum height")]
    public FloatParameter fogMin = new FloatParameter(0);
    [Tooltip("Fog maximum height")]
    public FloatParameter fogMax = new FloatParameter(10);

    [Tooltip("Fog terrain strength")]
    public FloatParameter fogTerrainStrength = new FloatParameter(2);

    /// <summary>
    /// Four values sent as _terrainRect with no conversion.
    /// </summary>
    public Vector4Parameter fogTerrainRect = new Vector4Parameter(Vector4.zero);

    public FloatParameter fogHeightMinimum = new FloatParameter(0);

    [Tooltip("Opacity mask texture")]
    public TextureParameter cloudsMask = new TextureParameter(null);

    [Tooltip("Opacity mask texture")]
    public FloatParameter cloudsStart = new FloatParameter(100);

    [Tooltip("Opacity mask texture")]
    public FloatParameter cloudsHeight = new FloatParameter(2);

    [Tooltip("Opacity mask texture")]
    public FloatParameter cloudsScale = new FloatParameter(0.01f);

    /// <summary>
    /// Bias and power join the other cloud values as globals rather than material properties.
    /// </summary>
    public FloatParameter cloudsBias = new FloatParameter(0);

    public FloatParameter cloudsPower = new FloatParameter(1);

    Material m_Material;

    private static readonly int Shader_Intensity = Shader.PropertyToID("_Intensity");
    private static readonly int Shader_Rect = Shader.PropertyToID("_Rect");
    private static readonly int Shader_Range = Shader.PropertyToID("_Range");
    private static readonly int Shader_SkyColor = Shader.PropertyToID("_SkyColor");
    private static readonly int Shader_Color = Shader.PropertyToID("_Color");
    private static readonly int Shader_InputTexture = Shader.PropertyToID("_InputTexture");
    private static readonly int Shader_fogMaskScale = Shader.PropertyToID("_fogMaskScale");
    private static readonly int Shader_fogMaskTilling = Shader.PropertyToID("_fogMaskTilling");
    private static readonly int Shader_fogMin = Shader.PropertyToID("_fogMin");
    private static readonly int Shader_fogMax = Shader.PropertyToID("_fogMax");
	private static readonly int Shader_terrainStrength = Shader.PropertyToID("_terrainStrength");
	private static readonly int Shader_terrainRect = Shader.PropertyToID("_terrainRect");
    private static readonly int Shader_HeightMap = Shader.PropertyToID("_HeightMap");
    private static readonly int Shader_FogMask = Shader.PropertyToID("_FogMask");
    private static readonly int Shader_FogHeightMinimum = Shader.PropertyToID("_FogHeightMinimum");
    private static readonly int Shader_CloudsMask = Shader.PropertyToID("_CloudsMask");
    private static readonly int Shader_CloudsStart = Shader.PropertyToID("_CloudsStart");
    private static readonly int Shader_CloudsHeight = Shader.PropertyToID("_CloudsHeight");
    private static readonly int Shader_CloudsScale = Shader.PropertyToID("_CloudsScale");
    private static readonly int Shader_CloudsBias = Shader.PropertyToID("_CloudsBias");
    private static readonly int Shader_CloudsPower = Shader.PropertyToID("_CloudsPower");

    const string kShaderName = "Hidden/Shader/FogOfWar";

    /// <summary>
    /// cloudsStartHeight holds the last cloudsStart seen by Render, with the plane made from the up
    /// normal and that height as its distance; the 125 here differs from the 100 default of
    /// cloudsStart, so the first Render rebuilds both.
    /// </summary>
    public static float cloudsStartHeight = 125;
    public static Plane cloudsPlane = new Plane(Vector3.up, 125);

    public bool IsActive() => m_Material != null && intensity.value > 0f;

    // Injection point used by the CustomPostProcess component.
    public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.BeforePostProcess;

    public override void Setup()
    {
        if (Shader.Find(kShaderName) != null)
            m_Material = new Material(Shader.Find(kShaderName));
        else
            Debug.LogError($"Unable to find shader '{kShaderName}'. Post Process Volume FogOfWar is unable to load.");
    }

    /// <summary>
    /// Every value is pushed on each frame, since volume blending can change any parameter between
    /// frames.
    /// </summary>
    public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
    {
        if (m_Material == null)
            return;

        m_Material.SetFloat(Shader_Intensity, intensity.value);
        m_Material.SetVector(Shader_Rect, rect.value);
        m_Material.SetFloat(Shader_Range, range.value);
        m_Material.SetFloat(Shader_SkyColor, skyColor.value);

        m_Material.SetTexture(Shader_HeightMap, heightMap.value);
        m_Material.SetTexture(Shader_FogMask, fogMask.value);
        m_Material.SetFloat(Shader_fogMaskScale, fogMaskScale.value);
        m_Material.SetVector(Shader_fogMaskTilling, fogMaskTilling.value);
        m_Material.SetFloat(Shader_fogMin, fogMin.value);
        m_Material.SetFloat(Shader_fogMax, fogMax.value);
        m_Material.SetFloat(Shader_terrainStrength, fogTerrainStrength.value);
        m_Material.SetVector(Shader_terrainRect, fogTerrainRect.value);
        m_Material.SetFloat(Shader_FogHeightMinimum, fogHeightMinimum.value);

        m_Material.SetTexture(Shader_CloudsMask, cloudsMask.value);
        // Global values apply to all shaders that declare these properties, and whichever FogOfWar
        // renders last sets them.
        Shader.SetGlobalFloat(Shader_CloudsStart, cloudsStart.value);
        Shader.SetGlobalFloat(Shader_CloudsHeight, cloudsHeight.value);
        Shader.SetGlobalFloat(Shader_CloudsScale, cloudsScale.value);
        Shader.SetGlobalFloat(Shader_CloudsBias, cloudsBias.value);
        Shader.SetGlobalFloat(Shader_CloudsPower, cloudsPower.value);

        // Rebuilds only on change; on the first frame cloudsStart 100 against the stored 125
        // replaces the plane and stores 100.
        if(cloudsStartHeight != cloudsStart.value) {
            cloudsStartHeight = cloudsStart.value;
            cloudsPlane = new Plane(Vector3.up, cloudsStartHeight);            
        }

        m_Material.SetColor(Shader_Color, color.value);

        // The camera image is bound last and pass 0 writes the fogged result into destination.
        m_Material.SetTexture(Shader_InputTexture, source);

        HDUtils.DrawFullScreen(cmd, m_Material, destination, shaderPassId: 0);
    }

    public override void Cleanup()
    {
        CoreUtils.Destroy(m_Material);
    }
}
