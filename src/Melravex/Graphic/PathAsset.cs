/*
 * An empty ScriptableObject base that lets river and road path assets share one asset type.
 */
using UnityEngine;

namespace Melravex.Graphic
{
	public class PathAsset : ScriptableObject
	{
		
	}
}
