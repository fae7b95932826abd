/*
 * An asset holding a set of source texture maps together with an output resolution; it declares
 * data only.
 */
using UnityEngine;

namespace Melravex.Graphic
{
	[CreateAssetMenu(menuName = "Textures/Texture Converter")]
	[PreferBinarySerialization]
	public class TextureConverter : ScriptableObject
	{
		public Texture2D globalOcclusion;
		public Texture2D globalNormal;
		public Texture2D metalic;
		public Texture2D occlusion;
		public Texture2D detali;
		public Texture2D smoothness;
		public Texture2D roughness;
		public Resolutions resolution = Resolutions.res2048;
		/// <summary>
		/// Each member's value equals its pixel size, so casting to int gives the resolution:
		/// res2048, the default, becomes 2048.
		/// </summary>
		public enum Resolutions 
		{
			res64 = 64,
			res128 = 128,
			res256 = 256,
			res512 = 512,
			res1024 = 1024,
			res2048 = 2048,
			res4096 = 4096,
		}
	}
}
