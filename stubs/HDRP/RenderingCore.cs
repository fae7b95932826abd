// Stand-in for UnityEngine.Rendering (SRP core, engine rendering enums and handles): plain holders, nothing is rendered.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_UNorm = 8,
        B10G11R11_UFloatPack32 = 74
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum TextureDimension
    {
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5
    }

    // Spherical-harmonics light probe coefficients: nothing is lit, so it holds nothing.
    public struct SphericalHarmonicsL2
    {
    }

    public class CommandBuffer
    {
    }

    public struct ScriptableRenderContext
    {
    }

    public struct RTHandleProperties
    {
        public Vector4 rtHandleScale;
    }

    public class RTHandle
    {
        internal RenderTexture m_RT;

        public RenderTexture rt => m_RT;

        public RTHandleProperties rtHandleProperties => RTHandles.rtHandleProperties;

        public void Release()
        {
            if (m_RT != null)
            {
                Object.Destroy(m_RT);
                m_RT = null;
            }
        }

        public static implicit operator RenderTexture(RTHandle handle) => handle?.m_RT;

        public static implicit operator Texture(RTHandle handle) => handle?.m_RT;
    }

    public static class RTHandles
    {
        /// <summary>
        /// The scale is fixed at 1 here, while SRP core computes it from the viewport and the
        /// reference size.
        /// </summary>
        public static RTHandleProperties rtHandleProperties => new RTHandleProperties { rtHandleScale = new Vector4(1f, 1f, 1f, 1f) };

        public static RTHandle Alloc(Vector2 scaleFactor, int slices = 1, TextureDimension dimension = TextureDimension.Tex2D, GraphicsFormat colorFormat = GraphicsFormat.R8G8B8A8_UNorm, bool useDynamicScale = false, string name = "")
        {
            // A scaled handle is measured against the screen.
            int width = Mathf.Max(1, Mathf.RoundToInt(Screen.width * scaleFactor.x));
            int height = Mathf.Max(1, Mathf.RoundToInt(Screen.height * scaleFactor.y));
            // Slices, dimension, colorFormat and useDynamicScale are ignored here, while SRP core
            // creates the texture with them.
            RenderTexture rt = new RenderTexture(width, height, 0);
            rt.name = name;
            return new RTHandle { m_RT = rt };
        }
    }

    public static class CoreUtils
    {
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // This stub always uses Destroy, while SRP core uses DestroyImmediate in the
                // editor outside play mode.
                Object.Destroy(obj);
            }
        }
    }
}
