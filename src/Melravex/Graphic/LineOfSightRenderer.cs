/*
 * Draws registered LineOfSight cones in one instanced call, grouped by priority. Registrations are
 * kept in a static SortedDictionary from priority to set. LateUpdate packs angle, range and colour
 * into fixed arrays in ascending priority order and uploads them through one property block.
 * RegisterLOS counts into the static instance, the renderer whose Awake ran last, so that Awake
 * must run before anything registers.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace Melravex.Graphic
{
	public class LineOfSightRenderer : MonoBehaviour
	{
		private class RendererSet
		{
			public Matrix4x4 matrix;
			public float angle;
			public float range;
			public Transform owner;
			public RendererSet(Transform owner, float angle, float range)
			{
				this.owner = owner;
				this.angle = angle * Mathf.Deg2Rad;
				this.range = range;
				UpdateMatrix();
			}

			public void UpdateMatrix()
			{
				var dir = owner.forward;
				dir.y = 0;
				matrix = Matrix4x4.TRS(owner.position, Quaternion.LookRotation(dir, Vector3.up), Vector3.one);
			}

		}

		private readonly static int SHADER_Angle = Shader.PropertyToID("_Angle");
		private readonly static int SHADER_Range = Shader.PropertyToID("_Range");
		private readonly static int SHADER_Color = Shader.PropertyToID("_Color");
		private static LineOfSightRenderer instance;

		private const int MAXINSTANCESALLOCATION = 1023;

		private static Matrix4x4[] matrixes = new Matrix4x4[MAXINSTANCESALLOCATION];
		private static float[] angles = new float[MAXINSTANCESALLOCATION];
		private static float[] ranges = new float[MAXINSTANCESALLOCATION];
		private static Vector4[] colors = new Vector4[MAXINSTANCESALLOCATION];
		public int[] priorities = new int[MAXINSTANCESALLOCATION];

		/// <summary>
		/// RegisterLOS increments this, and LateUpdate recounts it as the number drawn. If two
		/// cones register, count is 2. After both unregister, the next LateUpdate still enters,
		/// finds nothing, sets 0 and draws none; later frames then return early.
		/// </summary>
		public int count;

		private static SortedDictionary<int, HashSet<LineOfSight>> instances= new SortedDictionary<int, HashSet<LineOfSight>>();

		private static MaterialPropertyBlock mpb;
		public Mesh mesh;
		public Material material;

		public static void RegisterLOS(LineOfSight owner)
		{
			// The priority is read at registration, and UnregisterLOS looks up by the current
			// Priority, so an owner must keep the same priority until it unregisters. Emptied sets
			// stay in the dictionary.
			if (instances.TryGetValue(owner.Priority, out var set))
	        {
				set.Add(owner);
			}
	        else
	        {
				instances.Add(owner.Priority, new HashSet<LineOfSight>() { owner });            
	        }
			instance.count++;
	    }

		public static void UnregisterLOS(LineOfSight owner)
		{
			if (instances.TryGetValue(owner.Priority, out var set))
			{
				set.Remove(owner);
			}
		}

		void Awake()
		{
			instance = this;
			instances.Clear();
			mpb = new MaterialPropertyBlock();
		}

		void LateUpdate()
		{
			if (count <= 0) 
			{
				return;
			}

			count = 0;

			// SortedDictionary enumerates keys in ascending order, so lower priorities fill the
			// first instance slots. The inner break and the outer break together stop both loops
			// at 1023.
			foreach (var pair in instances) 
			{
				foreach(var s in pair.Value)
				{
					matrixes[count] = s.GetMatrix();
					angles[count] = s.Angle ;
					ranges[count] = s.Range;
					colors[count] = s.Color;
					priorities[count] = s.Priority;
					count++;
					if (count >= MAXINSTANCESALLOCATION)
					{
						break;
					}
				}
				if (count >= MAXINSTANCESALLOCATION)
				{
					break;
				}
			}

			// Arrays are uploaded whole; only the first count instances are drawn.
			mpb.SetFloatArray(SHADER_Angle, angles);
			mpb.SetFloatArray(SHADER_Range, ranges);
			mpb.SetVectorArray(SHADER_Color, colors);
			
			Graphics.DrawMeshInstanced(mesh, 0, material, matrixes, count, mpb);
		}
	}
}
