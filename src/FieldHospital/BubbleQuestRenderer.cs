/*
 * Supplies one bubble's per-instance data to BubbleQuestRenderSystem and keeps its own transform
 * on screen. While enabled it sits in the system's static set, and the system reads localToWorld,
 * iconRect and Ground each LateUpdate. Update moves this object to the pivot's screen-space
 * position. It needs a HUDIconInstanceBubbleQuest on the same object, fetched in Awake.
 */
using UnityEngine;

namespace FieldHospital;

public class BubbleQuestRenderer : MonoBehaviour
{
	public Transform pivot;

	public RectTransform icon;

	private HUDIconInstanceBubbleQuest _iconHandle;

	public Vector3 Position
	{
		get
		{
			Vector3 result = Vector3.zero;
			// Without a pivot the bubble falls back to the world origin.
			if ((Object)pivot != (Object)null)
			{
				result = pivot.position;
			}
			return result;
		}
	}

	public Vector3 Ground
	{
		get
		{
			Vector3 position = Position;
			// Keeps the pivot's x and z and replaces y with the terrain height there.
			position.y = TerrainManager.GetHeightAtLoc(position);
			return position;
		}
	}

	public Matrix4x4 localToWorld => Matrix4x4.TRS(Position, Quaternion.identity, _iconHandle.Bubble.IconScale * Vector3.one);

	public Vector4 iconRect
	{
		get
		{
			Vector3 position = ((Transform)icon).position;
			// Packs the icon's x and y position with its rect width and height into one vector for
			// the shader's _Icon array.
			return new Vector4(position.x, position.y, icon.rect.width, icon.rect.height);
		}
	}

	private void Awake()
	{
		_iconHandle = GetComponent<HUDIconInstanceBubbleQuest>();
	}

	private void OnEnable()
	{
		BubbleQuestRenderSystem.AddBubbleQuestRenderer(this);
	}

	private void OnDisable()
	{
		BubbleQuestRenderSystem.RemoveBubbleQuestRenderer(this);
	}

	private void Update()
	{
		Camera camera = _iconHandle.Bubble.GetCamera();
		if ((Object)camera != (Object)null)
		{
			((Component)this).transform.position = camera.WorldToScreenPoint(pivot.position);
		}
	}
}
