/*
 * Custom pass that blurs the camera colour buffer with HDRP's separable Gaussian blur, using
 * half-size buffers, but only while a RawImageFullscreenBlur is enabled. Setup allocates the two
 * buffers, exposes the one receiving the blur as a static RenderTexture and tells the raw images
 * to refresh; Cleanup releases both.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public class FullScreenBlur : CustomPass
{
    public static RenderTexture renderTexture;

    public float       radius      = 8.0f; 		// maximum blur size in pixels
    public int         sampleCount = 9; 			// blur sample amount
    //texture where half-resolution gaussian blur will be stored
    RTHandle           halfResTarget;
    RTHandle           extraBuffer;


    protected override bool executeInSceneView => false;

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
    {
        halfResTarget = RTHandles.Alloc(Vector2.one * 0.5f, TextureXR.slices, dimension: TextureXR.dimension, colorFormat: UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32, useDynamicScale: true, name: "Half Res Custom Pass");
        extraBuffer = RTHandles.Alloc(Vector2.one * 0.5f, TextureXR.slices, dimension: TextureXR.dimension, colorFormat: UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32, useDynamicScale: true, name: "Extra Buffer");
        // extraBuffer is the blur destination, so renderTexture gives other code the blurred image
        // until Cleanup releases it.
        renderTexture = extraBuffer.rt;

        
        RawImageFullscreenBlur.TextureUpdate();
    }

    protected override void Execute(CustomPassContext ctx)
    {
        if(!RawImageFullscreenBlur.HasInstances) {
            return;
        }

        Debug.Log("Draw blur");
        
        var srcRadius = radius;
		// Scales the pixel radius by the RTHandle scale, e.g. radius 8 with a scale of 0.5 blurs
		// over 4 pixels.
		srcRadius *= ctx.cameraColorBuffer.rtHandleProperties.rtHandleScale.x;

		// --- Seperable Gaussian Blur
        CustomPassUtils.GaussianBlur( ref ctx,
			ctx.cameraColorBuffer,
			// extra buffer
			extraBuffer,
			// temporary texture
			halfResTarget,
			sampleCount, srcRadius,
            0, 0, true);
    }

    protected override void Cleanup()
    {
        halfResTarget.Release();
        extraBuffer.Release();
    }

}
