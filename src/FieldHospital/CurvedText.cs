/*
 * Bends a TextMeshPro text along an AnimationCurve by moving each visible character's mesh quad.
 * WarpText runs once in Start and can be rerun from the context menu. It rebuilds the mesh and
 * then handles each visible character in turn. The character is moved so its horizontal midpoint
 * on its baseline sits at the origin. It is then raised by the curve value at its place across the
 * text bounds and rotated to the curve's slope there. Finally it is moved back and the changed
 * vertices are pushed to the renderer.
 */
using UnityEngine;
using TMPro;

namespace FieldHospital {
	public class CurvedText : MonoBehaviour {
#pragma warning disable 0649 // Disables never assigned warnings
		/// <summary>
		/// Multiplies the curve output, so the curve value becomes a vertical offset in mesh units.
		/// </summary>
		[SerializeField] private float curveScale = 10.0f;
		[SerializeField] private AnimationCurve curve = null;
#pragma warning restore 0649 // Restores warnings

		// TMP comp
		private TMP_Text text;

		private void Start() {
			WarpText();
		}

		// Context menu func
		[ContextMenu("Force curve")]
		public void WarpText() {
			if (text == null) {
				text = GetComponent<TMP_Text>();
			}
			// Clamping makes a sample just past 1 return the end value instead of wrapping back to
			// the start.
			curve.preWrapMode = WrapMode.Clamp;
			curve.postWrapMode = WrapMode.Clamp;

			// Marking the properties changed and forcing the update regenerates the vertices from
			// the text, so a rerun warps fresh geometry rather than stacking on the previous warp.
			text.havePropertiesChanged = true;
			text.ForceMeshUpdate();

			TMP_TextInfo textInfo = text.textInfo;
			Vector3[] vertices;
			Matrix4x4 matrix;

			int charCount = textInfo.characterCount;
			if (charCount == 0) {
				return;
			}

			float boundsMinX = text.bounds.min.x;
			float boundsMaxX = text.bounds.max.x;

			for (int i = 0; i < charCount; i++) {
				if (!textInfo.characterInfo[i].isVisible) {
					continue;
				}

				int index = textInfo.characterInfo[i].vertexIndex;
				int materialIndex = textInfo.characterInfo[i].materialReferenceIndex;
				
				vertices = textInfo.meshInfo[materialIndex].vertices;

				// Vertices 0 and 2 of a character quad are opposite corners, so their average is
				// the quad centre.
				Vector2 charMidParam = (vertices[index]+vertices[index+2])/2;
				Vector3 offset = new Vector2(charMidParam.x, textInfo.characterInfo[i].baseLine);

				// Apply offset to position coords to origin
				vertices[index] += -offset;
				vertices[index + 1] += -offset;
				vertices[index + 2] += -offset;
				vertices[index + 3] += -offset;
				
				// Evaluate curve val for the midpoint of each char
				float x0 = (offset.x - boundsMinX) / (boundsMaxX - boundsMinX); // 0 < x0 <= 1
				// A second sample a tiny step to the right gives a finite-difference slope of the
				// curve at x0.
				float x1 = x0 + 0.0001f;
				float y0 = curve.Evaluate(x0) * curveScale;
				float y1 = curve.Evaluate(x1) * curveScale;

				Vector3 startDir = new Vector3(1,0,0);
				Vector3 dir = new Vector3(x1 * (boundsMaxX - boundsMinX) + boundsMinX, y1) - new Vector3(offset.x, y0);

				// Acos only yields 0 to 180 degrees, and the constant converts radians to degrees.
				float angle = Mathf.Acos(Vector3.Dot(startDir, dir.normalized)) * 57.29578f;
				// A negative cross-product z means the slope points downward, so 360 minus the
				// angle turns it clockwise. For example, 10 degrees down becomes 350.
				float value = Vector3.Cross(startDir, dir).z > 0 ? angle : 360 - angle;
				// Rotation happens about the baseline midpoint, because the quad is still at the
				// origin, and then it is lifted by y0.
				matrix = Matrix4x4.TRS(new Vector3(0, y0, 0), Quaternion.Euler(0,0,value),  Vector3.one);

				vertices[index] = matrix.MultiplyPoint3x4(vertices[index]);
				vertices[index + 1] = matrix.MultiplyPoint3x4(vertices[index + 1]);
				vertices[index + 2] = matrix.MultiplyPoint3x4(vertices[index + 2]);
				vertices[index + 3] = matrix.MultiplyPoint3x4(vertices[index + 3]);

				vertices[index] += offset;
				vertices[index + 1] += offset;
				vertices[index + 2] += offset;
				vertices[index + 3] += offset;
			}

			// Uploads the edited vertex arrays; without this the mesh changes stay invisible.
			text.UpdateVertexData();
		}
	}
}
