/*
 * Draws every registered LineOfFire in one instanced call each LateUpdate. Registrations live in a
 * static hash set. Each frame their matrix, source and target are copied into fixed static arrays,
 * the positions are uploaded through a shared MaterialPropertyBlock, and up to 1023 instances are
 * drawn. Awake clears the registrations, so lines registered before a renderer wakes are dropped.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melravex.Graphic
{
	public class LineOfFireRenderer : MonoBehaviour
	{
		private readonly static int SHADER_SourcePositions = Shader.PropertyToID("_SourcePosition");
		private readonly static int SHADER_TargetPositions = Shader.PropertyToID("_TargetPosition");
		private struct RendererSet
		{
			public Matrix4x4 matrix;
			public Transform owner;
			public Transform target;

			public RendererSet(Transform owner, Transform target) 
			{
				this.owner = owner;
				this.target = target;

				matrix = Matrix4x4.TRS((owner.position + target.position) / 2f, Quaternion.identity, Vector3.one);
			}

		}

		/// <summary>
		/// Mirrors instances.Count after each register or unregister, so LateUpdate can return
		/// early when nothing is registered.
		/// </summary>
		private static int count = 0;

		/// <summary>
		/// 1023 is the per-call instance limit of Graphics.DrawMeshInstanced.
		/// </summary>
		private const int MAXINSTANCESALLOCATION = 1023;


		private static Matrix4x4[] matrixes = new Matrix4x4[MAXINSTANCESALLOCATION];
		private static Vector4[] sourcePosition = new Vector4[MAXINSTANCESALLOCATION];
		private static Vector4[] targetPosition = new Vector4[MAXINSTANCESALLOCATION];

		static HashSet<LineOfFire> instances = new HashSet<LineOfFire>();

		private static MaterialPropertyBlock mpb;
		public Mesh mesh;
		public Material material;

		public Transform[] testSources;
		public Transform[] testTargets;

		public static void RegisterLOF(LineOfFire owner) 
		{
			// The set makes a repeated registration harmless, and the count stays the number of
			// distinct lines.
			instances.Add(owner);
			count = instances.Count;
		}

		public static void UnregisterLOF(LineOfFire owner)
		{
			instances.Remove(owner);
			count = instances.Count;
		}

		private void Awake()
		{
			instances.Clear();
			mpb = new MaterialPropertyBlock();
		}

		private void LateUpdate()
		{
			if (count <= 0)
			{
				return;
			}
			int c = 0;
			// Hash set order is unspecified, so which lines are left out past 1023 is arbitrary.
			foreach(var instance in instances) 
			{
				matrixes[c] = instance.GetMatrix();
				sourcePosition[c] = instance.GetPosition();
				targetPosition[c] = instance.GetTargetPosition();
				c++;
				if (c >= MAXINSTANCESALLOCATION)
				{
					break;
				}
			}


			// The whole arrays are uploaded, but only the first c matrices are drawn, so slots
			// left over from earlier frames are never shown.
			mpb.SetVectorArray(SHADER_SourcePositions, sourcePosition);
			mpb.SetVectorArray(SHADER_TargetPositions, targetPosition);

	        Graphics.DrawMeshInstanced(mesh, 0, material, matrixes, c, mpb);
		}
	}
}
