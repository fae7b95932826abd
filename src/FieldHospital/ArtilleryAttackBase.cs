/*
 * Holds the state shared by artillery attacks. Tick advances timePassed by the frame delta, and
 * the attack counts as finished once timePassed reaches duration.
 */
using UnityEngine;

namespace FieldHospital
{
	public class ArtilleryAttackBase : MonoBehaviour
	{
		public ArtilleryArea artilleryArea;
		public ArtilleryArea.ArtilleryAreaType artilleryAreaType;

		public int cpToAffect;
		public float duration;
		public float shellCountPerSalve;
		public int salvesCount;

		public int cpAffected;
		public float timePassed;
		
		public int nextSalve;

		public virtual bool ShouldBeFinished => timePassed >= duration;

		public virtual void Tick()
		{
			timePassed += Time.deltaTime;
		}
	}
}
