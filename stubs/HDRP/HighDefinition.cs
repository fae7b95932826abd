// Stand-in for UnityEngine.Rendering.HighDefinition (HDRP): post-process and custom-pass bases, decals, HD light and probe data, volumetric fog; plain holders of what the game sets, nothing is rendered.
using System;

namespace UnityEngine.Rendering.HighDefinition
{
    public interface IPostProcessComponent
    {
        bool IsActive();
    }

    public enum CustomPostProcessInjectionPoint
    {
        BeforePostProcess,
        AfterPostProcess
    }

    public sealed class HDCamera
    {
    }

    public abstract class CustomPostProcessVolumeComponent : VolumeComponent
    {
        public virtual CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

        public virtual bool visibleInSceneView => true;

        public virtual void Setup()
        {
        }

        public abstract void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination);

        public virtual void Cleanup()
        {
        }
    }

    public struct CustomPassContext
    {
        public RTHandle cameraColorBuffer;
    }

    [Serializable]
    public abstract class CustomPass
    {
        protected virtual bool executeInSceneView => true;

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected abstract void Execute(CustomPassContext ctx);

        protected virtual void Cleanup()
        {
        }
    }

    public static class CustomPassUtils
    {
        /// <summary>
        /// The body is empty, so destination is left as it was, while HDRP blurs source into it.
        /// </summary>
        public static void GaussianBlur(ref CustomPassContext ctx, RTHandle source, RTHandle destination, RTHandle tempTarget, int sampleCount = 9, float radius = 5f, int sourceMip = 0, int destMip = 0, bool downSample = true)
        {
        }
    }

    public static class HDUtils
    {
        /// <summary>
        /// The body is empty, so nothing is drawn, while HDRP draws the material as a full-screen
        /// pass into colorBuffer.
        /// </summary>
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RTHandle colorBuffer, MaterialPropertyBlock properties = null, int shaderPassId = 0)
        {
        }
    }

    public static class TextureXR
    {
        /// <summary>
        /// This is fixed at 1, while HDRP reports the XR slice count, which can be higher when
        /// multi-view XR is active.
        /// </summary>
        public static int slices => 1;

        public static TextureDimension dimension => TextureDimension.Tex2D;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Vector2 uvBias;

        private float m_FadeFactor = 1f;

        public float fadeFactor
        {
            get => m_FadeFactor;
            set => m_FadeFactor = Mathf.Clamp01(value);
        }
    }

    // The HD light settings live next to a Light; intensity is the Light's own when there is one.
    public class HDAdditionalLightData : MonoBehaviour
    {
        private int m_ShadowResolutionLevel;
        private float m_Intensity;

        public float intensity
        {
            get
            {
                Light light = GetComponent<Light>();
                return light != null ? light.intensity : m_Intensity;
            }
            set
            {
                m_Intensity = value;
                Light light = GetComponent<Light>();
                if (light != null)
                {
                    light.intensity = value;
                }
            }
        }

        public void SetShadowResolutionLevel(int level)
        {
            m_ShadowResolutionLevel = level;
        }
    }

    public class HDAdditionalReflectionData : MonoBehaviour
    {
        public float weight = 1f;

        // Asks for the probe to be rendered again; there is nothing to render.
        public void RequestRenderNextUpdate()
        {
        }
    }

    public class PlanarReflectionProbe : MonoBehaviour
    {
    }

    [Serializable]
    public struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }
}
