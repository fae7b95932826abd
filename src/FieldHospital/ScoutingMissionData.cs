/*
 * A plain field container filled from JSON that describes a scouting mission's requirements and
 * location.
 */
namespace FieldHospital
{
	//Json
	public class ScoutingMissionData
	{
		public string title;
		public string description;
		public bool requiresDog;
		public int minScouts;
		public string region;
		public string segment;
	}
}
