/*
 * Draws one scout as a row in a scrolling list hosted by either a mission-assignment view or a
 * looting-location view: name, face, current mission, scout and dog counts, which supply kinds are
 * carried and the travel time to the target segment. Initialize records which of the two views is
 * the parent, and that choice drives the travel time in RefreshState and the action in OnSelect.
 * With a gamepad, hovering previews the path and selecting assigns directly; otherwise selecting
 * highlights this row and clears the highlight on the other rows of the same list.
 */
using Base;
using static Base.GameData;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using UnityEngine.UI;
using TMPro;

namespace FieldHospital
{
	public class HUDScoutingActorEntry : HUDScrollElementActor
	{
		[SerializeField] private TMP_Text actorName;
		[SerializeField] private TMP_Text actorAction;
		[SerializeField] private Image actorFace;
		[SerializeField] private Image selection;
		[SerializeField] private TMP_Text walkTime;
		[SerializeField] private TMP_Text scoutsCount;
		[SerializeField] private TMP_Text dogsCount;

		[SerializeField] private GameObject physicalMedicineActive;
		[SerializeField] private GameObject chemicalMedicineActive;
		[SerializeField] private GameObject psychologicalMedicineActive;
		[SerializeField] private GameObject foodActive;
		[SerializeField] private GameObject freightActive;
		[SerializeField] private GameObject alcoholActive;
		[SerializeField] private GameObject physicalMedicineInactive;
		[SerializeField] private GameObject chemicalMedicineInactive;
		[SerializeField] private GameObject psychologicalMedicineInactive;
		[SerializeField] private GameObject foodInactive;
		[SerializeField] private GameObject freightInactive;
		[SerializeField] private GameObject alcoholInactive;


		private HUDScoutingMissionAssignView _assignView;
		private HUDScoutingLootingLocationView _lootingLocationView;
		private StringBuilder _builder;
		private StringBuilder _countBuilder;
		private const string SCOUT_TEAM = "UI_scout_team_suffix";
		
		/// <summary>
		/// Null when the assigned actor is not an ActorHuman.
		/// </summary>
		private ActorHuman Scout => Actor as ActorHuman;

		public override void Initialize(HUDScrollView parentView)
		{
			base.Initialize(parentView);
			// Time template whose digits are overwritten in RefreshState: minutes at positions 0–1
			// and seconds at positions 4–5.
			_builder = new StringBuilder("21H 37MIN");
			_countBuilder = new StringBuilder("0");
			// Reused inventory buffer, filled again on each refresh.
			eq = new Dictionary<string, double>();
			// Each cast gives null when the parent view is of the other type.
			_assignView = parentView.ParentView as HUDScoutingMissionAssignView;
			_lootingLocationView = parentView.ParentView as HUDScoutingLootingLocationView;
		}

		protected override void OnActorAssigned()
		{
			base.OnActorAssigned();
			// All supply icons start inactive because RefreshState changes only the kinds present
			// in the inventory dictionary.
			physicalMedicineActive.SetActive(false);
			physicalMedicineInactive.SetActive(true);
			chemicalMedicineActive.SetActive(false);
			chemicalMedicineInactive.SetActive(true);
			psychologicalMedicineActive.SetActive(false);
			psychologicalMedicineInactive.SetActive(true);
			foodActive.SetActive(false);
			foodInactive.SetActive(true);
			freightActive.SetActive(false);
			freightInactive.SetActive(true);
			alcoholActive.SetActive(false);
			alcoholInactive.SetActive(true);

			RefreshState();
		}

		public void OnHover()
		{
			if (PlayerAgentBase.GamepadInUse && _assignView)
			{
				_assignView.Actor = Actor;
				_assignView.TogglePath();
			}
		}

		private Dictionary<string, double> eq;

		private const string LockitOrders = "UI_scout_awaiting_orders";
		public void RefreshState()
		{
			var squadMemberTitle = GameData.Lang[SCOUT_TEAM];
			squadMemberTitle = squadMemberTitle.Replace("{0}", Scout.ToStringShort());
			actorName.SetText(squadMemberTitle);

			actorFace.sprite = Scout.Face;
			AIBehaviourScout behaviour = Scout.GetCurrentBehaviour<AIBehaviourScout>(false);
			if (behaviour != null)
				actorAction.text = behaviour.Mission;
			else
				actorAction.text = GameData.Lang[LockitOrders];
			
			int currentScouts = Mathf.RoundToInt(Scout.GetParam("ScoutsCount"));
			TextUtility.FillIntToStringBuilder(_countBuilder, currentScouts, 0, 0);
			scoutsCount.SetText(_countBuilder);
			
			int currentDogs = Mathf.RoundToInt(Scout.GetParam("DogsCount"));
			TextUtility.FillIntToStringBuilder(_countBuilder, currentDogs, 0, 0);
			dogsCount.SetText(_countBuilder);

			


			// Values are truncated, so a positive amount below 1 shows as absent; keys other than
			// the six listed are ignored.
			Scout.GetInventory(eq,false);
			foreach (var e in eq)
			{
				int ee = (int) e.Value;				
				switch (e.Key)
				{
					case "physical_medicine":
						physicalMedicineActive.SetActive(ee>0);
						physicalMedicineInactive.SetActive(ee<=0);
						break;
					case "chemical_medicine":
						chemicalMedicineActive.SetActive(ee>0);
						chemicalMedicineInactive.SetActive(ee<=0);
						break;
					case "psychological_medicine":
						psychologicalMedicineActive.SetActive(ee>0);
						psychologicalMedicineInactive.SetActive(ee<=0);
						break;
					case "food":
						foodActive.SetActive(ee>0);
						foodInactive.SetActive(ee<=0);
						break;
					case "freight":
						freightActive.SetActive(ee>0);
						freightInactive.SetActive(ee<=0);
						break;
					case "alcohol":
						alcoholActive.SetActive(ee>0);
						alcoholInactive.SetActive(ee<=0);
						break;
				}
			}
			
			
			if ((bool)_lootingLocationView || (bool)_assignView)
			{
				GlobalMapRegionSegment currentSegment = null;
				int extraTime = 0;
				// The looting view's segment takes precedence; otherwise the target comes from the
				// mission's region and segment, plus the mission's wait time.
				if (_lootingLocationView != null)
				{
					currentSegment = _lootingLocationView.Segment;
				}
				else
				{
					GlobalMapManager.ScoutingQuest missionDetails = GlobalMapManager.GetMissionDetails(_assignView.Mission);
					currentSegment =
						GlobalMapManager.FindSegment(missionDetails.region, missionDetails.segment);
					extraTime = (int) missionDetails.waitTime;
				}

				GlobalMapRegionSegment scoutSegment = Scout.GetSideData<ActorSideDataScout>().CurrentSegment;
				// A scout not in any segment is timed from the root segment.
				float travelTime = AIBehaviourScout.GetTravelTime(Scout,
						scoutSegment == null ? GlobalMapManager.RootSegment : scoutSegment, currentSegment) +
				                   extraTime;
				// The total is split by 60, so 125 becomes 2 and 5, written into the template's
				// minute and second slots.
				int minutes = (int) (travelTime / 60);
				int seconds = (int) (travelTime % 60);
				TextUtility.FillIntToStringBuilder(_builder, minutes, 0, 1);
				TextUtility.FillIntToStringBuilder(_builder, seconds, 4, 5);
				walkTime.SetText(_builder);
			}
			else
			{
				// Outside both hosting views no travel time is shown.
				walkTime.SetText("");
			}
		}

		public void OnSelect()
		{
			// With a gamepad, selecting confirms the assignment in whichever view hosts the list.
			if (PlayerAgentBase.GamepadInUse)
			{
				if (_assignView)
				{
					_assignView.AssignMission();
				}
				else if (_lootingLocationView != null)
					_lootingLocationView.AssignLootingLocation();
			}
			else
			{
				selection.gameObject.SetActive(true);
				// With mouse input, the other scout rows in the same scroll view lose their
				// highlight.
				foreach (var elem in ParentScrollView.Elements)
				{
					if (elem!=this && elem is HUDScoutingActorEntry e)
					{
						e.OnDeselect();
					}
				}
			}
		}

		public void OnDeselect()
		{
			selection.gameObject.SetActive(false);
		}
	}
}
