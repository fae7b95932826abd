using Base;

using TMPro;

using UnityEngine;

namespace FieldHospital
{
	/// <summary>
	/// Individual element of the patient history list, it is a <see cref="TMP_Text"/> structure
	/// containing a date field and an operational state field.
	/// </summary>
	public class HUDOperationPatientHistoryElement : MonoBehaviour, IAutoPoolable
	{
		[SerializeField] private TMP_Text timeInfo;
		[SerializeField] private TMP_Text stateInfo;

		public PoolableObject Poolable { get; private set; }


		/// <summary>
		/// Assigns the state onto the <see cref="TMP_Text"/> structure
		/// </summary>
		/// <param name="date">The timestamp to display</param>
		/// <param name="value">Name of the operational state</param>
		public void AssignData(int date, string value, string injuryName)
		{
			// Only the time part of the stamp is shown. value is a localisation key.
			RealTimeUtility.FillTimestampIntoTMPText(timeInfo, date, RealTimeUtility.StampBuilderType.TimeOnly);
			stateInfo.text = GameData.Lang[value];
		}


		public void AssignPoolable(PoolableObject poolable)
		{
			Poolable = poolable;
		}
	}
}
