/*
 * One pooled row for a patient in rehab. Initialize stores the patient and their rehab state and
 * writes the name and remaining time, then Update refreshes that time about once a second.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDRehabElement : MonoBehaviour, IAutoPoolable
	{
		[SerializeField] TMPro.TMP_Text         	patientNameText;
		[SerializeField] TMPro.TMP_Text     	timeOfDeathText;

		private ActorHuman 						patient;
		private float 							rareUpdateTimer;
		private ActorStateRehab					rehab;
		
		const string							WAITING = "stamp_Watermark_Waiting";

		private void Update()
		{
			// RareUpdate subtracts one second instead of resetting to zero, so the leftover
			// fraction carries over and ticks don't drift.
			rareUpdateTimer += Time.deltaTime;
			if (!(this.rareUpdateTimer >= 1.0f))
			{
				return;
			}
			RareUpdate();
		}
		
		public PoolableObject Poolable { get; private set; }
		
		public void AssignPoolable(PoolableObject poolable)
		{
			Poolable = poolable;
		}
		
		public void Initialize(ActorHuman human)
		{
			patient = human;
			rehab = patient.GetState("rehab") as ActorStateRehab;
			// The list reparents the row just before this call, so the scale is reset here to keep
			// the row at its own size.
			this.transform.localScale = Vector3.one;
			RefreshPatientInfo();
		}
		
		private void RefreshPatientInfo()
		{
			if (!patient)
			{
				return;
			}
			patientNameText.SetText($"{patient.FirstName} {patient.LastName}");
			UpdateTimeOfDeath();
		}

		private void RareUpdate()
		{
			rareUpdateTimer--;
			UpdateTimeOfDeath();
		}

		private void UpdateTimeOfDeath()
		{
			if (this.rehab.State != null)
			{
				int remainingRealTime = (int)this.rehab.GetRemainingRealTime();
				// A remaining time of exactly 1 with no post-rehab decision yet shows the waiting
				// stamp; int.MaxValue shows the no-nurse text; any other value is formatted as
				// time.
				if (remainingRealTime == 1 && this.patient.GetParam("PostRehabDecision") == 0)
				{
					this.timeOfDeathText.SetText(GameData.Lang[WAITING]);
					return;
				}
				if (remainingRealTime == int.MaxValue)
				{
					this.timeOfDeathText.SetText(GameData.Lang["UI_REHAB_NO_NURSE"]);
					return;
				}
				
				RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(timeOfDeathText, remainingRealTime, true, 5760);
			}
		}
	}
}
