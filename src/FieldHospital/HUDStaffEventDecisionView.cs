/*
 * Staff-event variant of the decision prompt: on top of the base prompt it shows the portraits of
 * the actors named by the prompt node. It listens for the staff-event open and add-choice events
 * and for force close, from Initialize until OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Base;
using FSM;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDStaffEventDecisionView : HUDDecisionViewBase
	{
		[SerializeField] private List<Image>			actorImages;
		[SerializeField] private List<GameObject>		actorImageParents;

		public override void Initialize()
		{
			base.Initialize();
			Events.UI.CustomChoicePrompt.OnStaffEventOpen	+= OnPromptOpen;
			// Added choices go straight to the base handler.
			Events.UI.CustomChoicePrompt.OnAddStaffEventChoice	+= base.OnAddChoice;
			Base.Events.Generic.ChoicePrompt.ForceClose	+= OnForceClose;
		}
		protected override void OnDestroy()
		{
			base.OnDestroy();
			Events.UI.CustomChoicePrompt.OnStaffEventOpen	-= OnPromptOpen;
			Events.UI.CustomChoicePrompt.OnAddStaffEventChoice	-= base.OnAddChoice;
			Base.Events.Generic.ChoicePrompt.ForceClose	-= OnForceClose;
		}
		
		protected override void OnPromptOpen(ICommunicateChoiceCallback callback, bool pause, bool dontHideHUD)
		{
			base.OnPromptOpen(callback, pause, dontHideHUD);
			
			NodeThread nodeThread = callback as NodeThread;
			if (nodeThread == null)
			{
				return;
			}
			
			ShowStaffEventChoicePromptNode choicePromptNode = nodeThread.CallbackNode as ShowStaffEventChoicePromptNode;
			if (choicePromptNode == null)
			{
				return;
			}

			// All portraits are hidden first so none is left over from an earlier prompt.
			foreach (GameObject actorImageParent in actorImageParents)
			{
				actorImageParent.SetActive(false);
			}

			int[] actorIds = choicePromptNode.ActorIds;
			if (actorIds == null)
			{
				return;
				
			}
			
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			for (int index = 0; index < actorIds.Length; index++)
			{
				ActorHuman actorHuman = playerGameAgent.Actors.FindActorByIndex(actorIds[index], false) as ActorHuman;
				if (actorHuman == null)
				{
					// The first id that doesn't resolve to a human ends the loop; portraits
					// already set stay shown and the later ones stay hidden.
					return;
				}
				// Ids beyond the number of image slots are still looked up but not shown.
				if (index < this.actorImageParents.Count && index < this.actorImages.Count)
				{
					this.actorImageParents[index].SetActive(true);
					this.actorImages[index].sprite = actorHuman.Face;
				}
			}
		}
	}
}
