/*
 * Draws every registered quest bubble with one instanced draw call per frame. Renderers add and
 * remove themselves in a static set. LateUpdate copies up to 64 of them into static matrix,
 * icon-rect and ground arrays. It pushes the two vector arrays through a shared property block and
 * issues a single DrawMeshInstanced call. Drawing pauses while the UI toggle event last reported
 * false. Start must run before the first draw, because it creates the property block and the
 * render mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FieldHospital;

public class BubbleQuestRenderSystem : MonoBehaviour
{
	private static readonly int SHADER_Icon = Shader.PropertyToID("_Icon");

	private static readonly int SHADER_Ground = Shader.PropertyToID("_Ground");

	public Mesh mesh;

	private Mesh renderMesh;

	public Material material;

	private const int maxInstancesCount = 64;

	/// <summary>
	/// Shared by all instances and filled only by BubbleQuestRenderer's OnEnable and OnDisable, so
	/// a bubble is drawn exactly while its component is enabled.
	/// </summary>
	private static HashSet<BubbleQuestRenderer> bubbles = new HashSet<BubbleQuestRenderer>();

	private static Matrix4x4[] matrixes = new Matrix4x4[64];

	private static Vector4[] icons = new Vector4[64];

	private static Vector4[] ground = new Vector4[64];

	private static int count;

	private static MaterialPropertyBlock materialPropertyBlock;

	private bool isVisible;

	private void Awake()
	{
		Base.Events.Generic.UI.OnToggle += OnUIToggle;
	}

	private void OnDestroy()
	{
		Base.Events.Generic.UI.OnToggle -= OnUIToggle;
	}

	private void OnUIToggle(bool state)
	{
		isVisible = state;
	}

	private void Start()
	{
		materialPropertyBlock = new MaterialPropertyBlock();
		renderMesh = new Mesh();
		((Object)renderMesh).name = ((Object)mesh).name + " (Instance)";
		renderMesh.vertices = mesh.vertices;
		renderMesh.uv = mesh.uv;
		renderMesh.normals = mesh.normals;
		renderMesh.triangles = mesh.triangles;
		renderMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100f);
		isVisible = true;
	}

	private void LateUpdate()
	{
		if (!isVisible)
		{
			return;
		}
		// With more than 64 bubbles, the extras are skipped this frame, and which ones are skipped
		// depends on HashSet enumeration order.
		count = Mathf.Min(bubbles.Count, maxInstancesCount);
		if (count == 0)
		{
			return;
		}
		int bubbleIndex = 0;
		foreach (BubbleQuestRenderer bubble in bubbles)
		{
			matrixes[bubbleIndex] = bubble.localToWorld;
			icons[bubbleIndex] = bubble.iconRect;
			ground[bubbleIndex] = bubble.Ground;
			bubbleIndex++;
			// Stops the copy at the fixed array length, so an overfull set cannot write past index
			// 63.
			if (bubbleIndex >= 64)
			{
				break;
			}
		}
		// The full 64-slot arrays are uploaded, and slots past count keep stale data from earlier
		// frames, but only count instances are drawn.
		materialPropertyBlock.SetVectorArray(SHADER_Icon, icons);
		materialPropertyBlock.SetVectorArray(SHADER_Ground, ground);
		Graphics.DrawMeshInstanced(renderMesh, 0, material, matrixes, count, materialPropertyBlock, ShadowCastingMode.Off, receiveShadows: false, 0, null, LightProbeUsage.Off);
	}

	public static void AddBubbleQuestRenderer(BubbleQuestRenderer renderer)
	{
		bubbles.Add(renderer);
	}

	public static void RemoveBubbleQuestRenderer(BubbleQuestRenderer renderer)
	{
		bubbles.Remove(renderer);
	}
}
