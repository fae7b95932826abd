/*
 * Drives the operate, deny and amputate stamps for one wounded actor. A press must pass the
 * tutorial gate; it then marks an animation in progress and fires that stamp's animator trigger.
 * The matching Trigger method, reached when the stamp lands, tells the parent decision view and
 * clears the flag, and until then every stamp is locked. UpdateVisuals stores the actor,
 * recomputes interactability and then the low-medicine and no-doctor warnings. The operate stamp
 * relies on that order.
 */
using UnityEngine;
using UnityEngine.UI;
using Base;

namespace FieldHospital
{
	public class HUDGoverningActions : MonoBehaviour, IViewElement<ActorHuman>
    {
		const string TriggerStamp = "Stamp";

		[SerializeField]
		private Button stampOperate;
		[SerializeField]
		private Button stampIgnore;
		[SerializeField]
		private Button stampAmputate;
		[Space]
		[SerializeField]
		private GameObject lowMeds;
		[SerializeField]
		private GameObject noDoctor;
		[Space]
		[SerializeField]
		private Animator animOperate;
		[SerializeField]
		private Animator animDeny;
		[SerializeField]
		private Animator animAmputate;

		private ActorHuman actor;
		private HUDGoverningDecisionView parent;

		private HUDGoverningHelper governingHelper;

		private bool animationInProgress;

		void Awake()
		{
			parent = GetComponentInParent<HUDGoverningDecisionView>();
			governingHelper = GetComponentInParent<HUDGoverningHelper>();
		}

		void OnEnable()
		{
			animationInProgress = false;
		}

		public void HandleOperate()
		{
			if (!HandleTutorial(stampOperate.gameObject))
				return;

			animationInProgress = true;

			//Trigger Animation and when the stamp hits, TriggerStampOperation is called
			animOperate.ResetTrigger(TriggerStamp);
			animOperate.SetTrigger(TriggerStamp);
			UpdateInteractability();
		}

		public void HandleDeny()
		{
			if (!HandleTutorial(stampIgnore.gameObject))
				return;

			animationInProgress = true;

			//Trigger Animation and when the stamp hits, TriggerStampDeny is called
			animDeny.ResetTrigger(TriggerStamp);
			animDeny.SetTrigger(TriggerStamp);
			UpdateInteractability();
		}

		public void HandleAmputate()
		{
			if (!HandleTutorial(stampAmputate.gameObject))
				return;

			animationInProgress = true;

			//Trigger Animation and when the stamp hits, TriggerStampAmputate is called
			animAmputate.ResetTrigger(TriggerStamp);
			animAmputate.SetTrigger(TriggerStamp);
			UpdateInteractability();
		}

		public void UpdateVisuals(ActorHuman actor)
		{
			this.actor = actor;
			UpdateInteractability();
			UpdateLowOnMeds();
			UpdateNoMedicAvailable();
		}

		/// <summary>
		/// Refreshes stamps and warnings for the actor already stored, without changing it.
		/// </summary>
		public void ToggleVisuals(bool toggle)
		{
			UpdateInteractability();
			UpdateLowOnMeds();
			UpdateNoMedicAvailable();
		}

		public void TriggerStampOperation()
		{
			parent.StampOperation();
			animationInProgress = false;
			UpdateInteractability();
		}

		public void TriggerStampDeny()
		{
			parent.StampRejection();
			animationInProgress = false;
			UpdateInteractability();
		}

		public void TriggerStampAmputate()
		{
			parent.StampAmputation();
			animationInProgress = false;
			UpdateInteractability();
		}

		/// <summary>
		/// During a tutorial only the control the tutorial allows may act, and using it reports a
		/// marker click. Outside tutorials this always passes.
		/// </summary>
		private bool HandleTutorial(GameObject stamp)
        {
			if(TutorialManager.IsActive)
            {
				if(!TutorialManager.IsControlAvailable(stamp))
                {
					return false;
                }
				Events.Player.Tutorial.OnMarkerClick.Invoke();
            }

			return true;
        }

		private void UpdateLowOnMeds()
		{
			if (!actor)
			{
				lowMeds.SetActive(false);
				return;
			}

			bool canOperate = governingHelper.CanOperate(actor);
			// Narrows the operate stamp after UpdateInteractability has set it, so a stamp already
			// off stays off.
			stampOperate.interactable = stampOperate.interactable && canOperate;

			PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);

			var totalHealingMedsRequired = governingHelper.GetTotalHealingCost(actor);
			var medicineRequired = governingHelper.GetMedicineRequired(actor);

			// Warns when the healing cost exceeds the stock of the required medicine type: a cost
			// of 3 with 2 in stock shows the warning, while 3 with 3 doesn't.
			bool isNotEnoughOfThisMedType = totalHealingMedsRequired > player.Resources[medicineRequired];

			lowMeds.SetActive(isNotEnoughOfThisMedType);
		}

		private void UpdateNoMedicAvailable()
		{
			bool isNoDoctor = !governingHelper.AnyDoctorIdle();
			noDoctor.SetActive(isNoDoctor);
		}

		private void UpdateInteractability()
		{
			// No actor, a running stamp animation or a nonzero ready_for_operation param locks all
			// three stamps.
			if (animationInProgress || actor == null || actor.GetParam("ready_for_operation") != 0)
			{
				stampAmputate.interactable = false;
				stampOperate.interactable = false;
				stampIgnore.interactable = false;
			}
			else
			{
				stampIgnore.interactable = true;
				stampOperate.interactable = governingHelper.CanOperate(actor);

				ActorHuman.Limb wounedLimb = actor.GetWoundedLimb(false);
				// Only a limb other than head, torso or Invalid can be amputated.
				bool canAmputate =
					wounedLimb != ActorHuman.Limb.Head &&
					wounedLimb != ActorHuman.Limb.Torso &&
					wounedLimb != ActorHuman.Limb.Invalid;

				stampAmputate.interactable = canAmputate;
			}

			// Runs after both branches: the amputate stamp is hidden whenever no doctor can
			// amputate, whatever its interactability.
			stampAmputate.gameObject.SetActive(governingHelper.AnyDoctorCanAmputate());
		}
	}
}
