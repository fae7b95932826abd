#region Using Directives


using Base;

using UnityEngine;
using UnityEngine.UI;

#endregion

namespace FieldHospital
{
	/// <summary>
	/// Subclass of <see cref="HUDScrollElementActor"/> representing a patient, with additional info on operation.
	/// </summary>

	public class HUDHispitalPatientElement : HUDScrollElementActor
	{
		#region Fields

		[SerializeField] private Text patientName;
		[SerializeField] private Text doctorName;

		[SerializeField] private Slider operationProgress;
		[SerializeField] private Text operationTimeRemaining;

		[SerializeField] private Slider healthBar;
		[SerializeField] private Slider energyBar;
		[SerializeField] private Slider moraleBar;

		#endregion

		#region Properties
		public ActorHuman Doctor { get; private set; }
		#endregion

		#region Methods

		/// <summary>
		/// Invoked when the player, or an NPC, has progressed in an operation.
		/// </summary>
		/// <param name="operation">The <see cref="AIBehaviourOperate"/> behaviour representing the current operation being performed.</param>
		private void OnOperationProgress(AIBehaviourOperate operation)
		{
			// The progress event fires for every operation, so only this element's patient is
			// handled.
			if (operation.Patient != Human)
				return;

			UpdateState(operation.GetTimeRemaining(), operation.PercentProgress);
		}

		public void UpdateState(int timeRemaining, float progress)
		{
			// Splits the remaining value by 60; for example 125 gives 2 and 5.
			operationTimeRemaining.text = string.Format(GameData.Lang["remaining_time"],
				timeRemaining / 60, timeRemaining % 60);

			operationProgress.value = progress;

			// The float cast keeps these as fractions in 0..1 instead of whole-number division.
			healthBar.value = (float)Human.Health / Human.HealthMax;
			energyBar.value = (float)Human.Energy / Human.EnergyMax;
		}

		protected override void OnActorAssigned()
		{
			// Unsubscribing first stops a reassigned element from listening twice. It also stops
			// an element whose patient has no operation from listening at all.
			Events.Gameplay.Operation.OnProgress -= OnOperationProgress;

			var operation = Human.GetCurrentBehaviour<AIBehaviourOperate>(true);

			if (operation == null)
				return;

			Events.Gameplay.Operation.OnProgress += OnOperationProgress;

			Doctor = operation.HeadDoctor;
			patientName.text = Human.ToString();
			doctorName.text = string.Format(GameData.Lang["actor_operating"], Doctor.ToStringShort());
		}

		#endregion
	}

}
