/*
 * Holds a flat, serializable snapshot of a gas attack. The constructor reads a live GasAttack, and
 * the GasAttack constructor that takes this struct uses it to restore the attack.
 */
using System;

namespace FieldHospital
{
	[Serializable]
	public struct GasAttackDataRaw
	{
		/// <summary>
		/// When this is null, the load path looks up the area by rTp instead.
		/// </summary>
		public ArtilleryArea arA;

		public ArtilleryArea.ArtilleryAreaType rTp;
		public Base.StringIntPair[] wnd;
		public int cpT;
		public bool enm;
		public float dur;
		public int cpA;
		public float tim;
		public int neS;
		public GasPoint.GasPointDataRaw[] gaP;
		public float miF;
		public float maF;
		public float shC;
		public int saC;

		public GasAttackDataRaw(GasAttack data)
		{
			arA = data.artilleryArea;
			rTp = data.artilleryAreaType;
			wnd = data.wounds.Serialize();
			cpT = data.cpToAffect;
			enm = data.shouldAffectEnemy;
			dur = data.duration;
			cpA = data.cpAffected;
			tim = data.timePassed;
			neS = data.nextSalve;
			gaP = data.GetGasPointsData();
			miF = data.minGasFogTime;
			maF = data.maxGasFogTime;
			shC = data.shellCountPerSalve;
			saC = data.salvesCount;
		}
	}
}
