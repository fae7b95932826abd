using Base;

using UnityEngine;


namespace FieldHospital
{
	/// <summary>
	/// Class <c>HUDHospitalOperationLineupSubmenu</c> 
	/// Represents the selectable submenu table in the operation staff assignment screen
	/// </summary>
	public class HUDHospitalOperationLineupSubmenu : MonoBehaviour
	{

	}
}
