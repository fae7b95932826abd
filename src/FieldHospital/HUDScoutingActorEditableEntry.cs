/*
 * Shows and edits one scout leader's squad in a scouting personnel panel: member slots, dogs,
 * carried resources, mission state, location, remaining mission time and the hiring order summary.
 * Each button handler returns early while the scout is busy, otherwise calls into the parent
 * view's Behaviour and then RefreshState, which recomputes every visible value from the scout's
 * params, the player's resources and the scout tent. Update runs each frame: it refreshes the
 * timer and redraws everything when the scout's current mission differs from the one last drawn. A
 * language change rebuilds the cost template, deferred to the next AssignActor while the object is
 * inactive.
 */
using Base;
using static Base.GameData;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;
using TMPro;

namespace FieldHospital
{
	public class HUDScoutingActorEditableEntry : MonoBehaviour
	{
		/// <summary>
		/// Binds one resource key to its icon and count label; FillData writes the scout's carried
		/// amount through the shared builder and greys the icon when that amount is zero.
		/// </summary>
		[Serializable]
		private struct InventoryPart
		{
			[GameDataSheetKey("TEC_Game_Resources")]
			public string resource;
			public Image icon;
			public TMP_Text text;
			
			public void FillData(ActorHuman scout,StringBuilder builder)
			{
				// The carried count is truncated, so an amount of 0.9 shows as 0 and greys the
				// icon.
				int amount = (int)scout.GetCarriedItemCount(resource);
				TextUtility.FillIntToStringBuilder(builder,amount);
				text.SetText(builder);
				icon.color = amount == 0 ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
			}
		}
		
		/// <summary>
		/// Scratch builder shared by every number label and carried item, filled and displayed one
		/// value at a time in RefreshState.
		/// </summary>
		private StringBuilder _numberBuilder = new StringBuilder("9999", 4);

		
		[SerializeField] TMP_Text actorName;
		[SerializeField] Image actorFace;
		[SerializeField] private Sprite activeMemberFrame;
		[SerializeField] private Sprite inactiveMemberFrame;
		[SerializeField] private Sprite awaitingMemberFrame;
		[SerializeField] private Color avalilableColor;
		[SerializeField] private Color unavalilableColor;
		[SerializeField] private Color avalilableTextColor;
		[SerializeField] private Color unavalilableCountColor;
		[SerializeField] private Image[] memberFrames;
		[SerializeField] private TMP_Text[] memberNames;
		[SerializeField] private GameObject[] dogIcons;
		[SerializeField] InventoryPart[] carriedItems;
		[SerializeField] TMP_Text stateText;
		[SerializeField] TMP_Text locationText;
		[SerializeField] TMP_Text missionTimeText;
		[SerializeField] TMP_Text scoutsMaxCounter;
		[SerializeField] TMP_Text orderCostHeader;
		[SerializeField] private TextFormattable orderCost;
		[SerializeField] TMP_Text dogsMaxCounter;
		[SerializeField] TMP_Text dogsAvailable;
		[SerializeField] Image addScoutButtonFrame;
		[SerializeField] TMP_Text addScoutButtonText;
		[SerializeField] Image removeScoutButtonFrame;
		[SerializeField] TMP_Text removeScoutButtonText;
		[SerializeField] Image addDogButtonFrame;
		[SerializeField] TMP_Text addDogButtonText;
		[SerializeField] Image removeDogButtonFrame;
		[SerializeField] TMP_Text removeDogButtonText;
		[SerializeField] Image orderButtonFrame;
		[SerializeField] TMP_Text orderButtonText;

		private HUDScoutingPersonelView _personelView;
		private StringBuilder _orderSummary;
		private int _orderSummaryMarker;
		private HUDButton hudButton;
		private Animator animator;
		private const string SCOUT_TEAM = "UI_scout_team_suffix";
		private static readonly int Hovered = Animator.StringToHash("Hover");
		public ActorHuman Scout { get; private set; }
		private static readonly string[] SCOUT_NAME_ID = {
			"SquadMemberName_0",		
			"SquadMemberName_1",		
			"SquadMemberName_2",
			"SquadMemberName_3",
			"SquadMemberName_4"
		};
		
		/// <summary>
		/// Only a shop cell of exactly three entries yields a price, parsed from the middle entry:
		/// {"a","5","b"} gives 5, an unparsable middle entry gives 0, and any other length gives 1.
		/// </summary>
		public static int SingleScoutOrderCost => Units["scout_member_t1"].shop_cell is {Length: 3} cost ? (int.TryParse(cost[1], out int parsedCost) ? parsedCost : 0) : 1;

		/// <summary>
		/// The timer label's parent is toggled so the whole timer block shows or hides together.
		/// </summary>
		private GameObject MissionTimeParent => missionTimeText.transform.parent.gameObject;

		private void Awake()
		{
			needRefresh = false;
			_personelView = GetComponentInParent<HUDScoutingPersonelView>();
			Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
			RemakeOrderSummaryBuilder();
		}
		
		private void OnEnable()
		{
			canMakeOrder = false;
		}
		private void OnDisable()
		{
			// Disabling the entry cancels any pending order for this scout; the guards skip this
			// before a scout is assigned or when the parent view or its Behaviour is missing.
			if(Scout != null  && _personelView && _personelView.Behaviour!=null)
			{
				_personelView.Behaviour.CancelOrder(Scout);
			}

			needRefresh = false;
		}
		
		private void OnDestroy()
		{
			Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
		}

		public void AssignActor(ActorHuman actor)
		{
			Scout = actor;
			// Applies a language change that arrived while the entry was inactive, before drawing.
			if (needRefresh) RemakeOrderSummaryBuilder();
			RefreshState();
		}

		public void OnDeselect()
		{
			animator.SetBool(Hovered,false);
			OnCancelOrder();
		}
		
		private void OnLanguageChanged()
		{
			// While inactive only the flag is set; AssignActor rebuilds the template later.
			if (!gameObject.activeInHierarchy)
			{
				needRefresh = true;
				return;
			}
			RemakeOrderSummaryBuilder();
			RefreshState();
		}
		private void RemakeOrderSummaryBuilder()
		{
			var raw = GameData.Lang["CUI_Scout_Cost"];
			// The summary builder starts as a copy of the localized template, and the marker is
			// the index of its first '%', where RefreshState writes the order count.
			_orderSummary = new StringBuilder(raw,raw.Length);
			_orderSummaryMarker = raw.IndexOf("%");
		}

		
		/// <summary>
		/// The scout counts as busy while running any of the three behaviours; all the add, remove
		/// and order handlers stop on it.
		/// </summary>
		private bool IsScoutBusy => Scout.HasBehaviourOfType(BehaviourType.GlobalMapMove, true) ||
		                            Scout.HasBehaviourOfType(BehaviourType.Scout, true) ||
		                            Scout.HasBehaviourOfType(BehaviourType.ScoutingLocation, true);



		public void RefreshState()
		{
			actorFace.sprite = Scout.Face;
			var squadMemberTitle = GameData.Lang[SCOUT_TEAM];
			squadMemberTitle = squadMemberTitle.Replace("{0}", Scout.ToStringShort());
			actorName.SetText(squadMemberTitle);
			int currentScouts = Mathf.RoundToInt(Scout.GetParam("ScoutsCount"));
			int orders = _personelView.Behaviour.GetOrderFor(Scout);
			int dogs = Mathf.RoundToInt(Scout.GetParam("DogsCount"));
			int awaitingCount = Mathf.RoundToInt(Scout.GetParam("AwaitingCount"));
			
			PlayerGameAgent playerAgent = (PlayerGameAgent) PlayersManager.GetPlayerAgent(0);
			var tent = playerAgent.Actors.FindBuilding("scout_tent");
			// The cap is the base count plus the tent room's scout_team_size modifier, rounded:
			// base 2 with modifier 1.4 gives 3, and frames at or beyond the cap are hidden.
			int currentMaxScouts = GameData.Etc.scouting.base_scout_count_int + Mathf.RoundToInt(tent.GetRoom().GetParamMod("scout_team_size"));
			int currentMaxDogs = GameData.Etc.scouting.base_dog_count_int;
			for (int i = 0; i < memberFrames.Length; i++)
			{
				bool frameActive = i < currentMaxScouts;
				bool unlocked = i < currentScouts;
				// Awaiting slots follow the unlocked ones: with 2 scouts and 1 awaiting, slots 0
				// and 1 are active, slot 2 is awaiting and slot 3 onward are empty.
				bool awaiting = i-currentScouts < awaitingCount;
				memberFrames[i].gameObject.SetActive(frameActive);
				if (frameActive)
				{
					memberFrames[i].sprite = unlocked ? activeMemberFrame : (awaiting ? awaitingMemberFrame : inactiveMemberFrame);
					// SCOUT_NAME_ID holds five keys, so an unlocked slot index has to stay below
					// five.
					memberNames[i].SetText(unlocked ? Scout.GetStringParam(SCOUT_NAME_ID[i]) : (awaiting ? GameData.Lang["CUI_Scout_Awaiting"] : GameData.Lang["CUI_No_Member"]));
					memberNames[i].color = unlocked ? avalilableColor : (awaiting ? avalilableColor : unavalilableColor);
				}
			}
			
			if (IsScoutBusy || dogs == 0)
			{
				removeDogButtonFrame.color = unavalilableColor;
				removeDogButtonText.color = unavalilableColor;
			}
			else
			{
				removeDogButtonFrame.color = avalilableColor;
				removeDogButtonText.color = avalilableTextColor;
			}
			
			// Awaiting members count toward the cap: with a cap of 3, two scouts and one awaiting
			// grey out the add button.
			if (IsScoutBusy || currentScouts+awaitingCount >= currentMaxScouts)
			{
				addScoutButtonFrame.color = unavalilableColor;
				addScoutButtonText.color = unavalilableColor;
			}
			else
			{
				addScoutButtonFrame.color = avalilableColor;
				addScoutButtonText.color = avalilableTextColor;
			}
			
			if (IsScoutBusy || currentScouts == 0)
			{
				removeScoutButtonFrame.color = unavalilableColor;
				removeScoutButtonText.color = unavalilableColor;
			}
			else
			{
				removeScoutButtonFrame.color = avalilableColor;
				removeScoutButtonText.color = avalilableTextColor;
			}

			// Adding a dog needs the scout idle, at least one dog in the player's stock and a dog
			// count different from the cap.
			if (IsScoutBusy ||playerAgent.Resources["dogs"]==0 || dogs==currentMaxDogs)
			{
				addDogButtonFrame.color = unavalilableColor;
				addDogButtonText.color = unavalilableColor;
			}
			else
			{
				addDogButtonFrame.color = avalilableColor;
				addDogButtonText.color = avalilableTextColor;
			}

			if (playerAgent.Resources["dogs"] == 0)
			{
				dogsAvailable.color = unavalilableCountColor;
			}
			else
			{
				dogsAvailable.color = avalilableColor;
			}

			// One icon is shown per dog the scout has.
			for (var i = 0; i < dogIcons.Length; i++)
			{
				dogIcons[i].SetActive(i<dogs);
			}

			for (var i = 0; i < carriedItems.Length; i++)
			{
				carriedItems[i].FillData(Scout, _numberBuilder);
			}

			var scoutData = Scout.GetSideData<ActorSideDataScout>();
			
			var details = GlobalMapManager.GetMissionDetails(scoutData.CurrentMission);
			// State text priority: the mission's localization key, then the moving text during
			// scouting behaviours, then the idle text.
			if (!string.IsNullOrEmpty(details.locKey))
			{
				stateText.SetText(GameData.Lang[details.locKey]);
			}
			else if (Scout.HasBehaviourOfType(BehaviourType.ScoutingLocation, true) ||
			         Scout.HasBehaviourOfType(BehaviourType.Scout, true)) {
				stateText.SetText(GameData.Lang["UI_scout_moving_to"]);
			}
			else
			{
				stateText.SetText(GameData.Lang["SCOUT_idle"]);
			}

			
			// A scout outside any segment shows the in-base text; otherwise the localized name of
			// the segment's parent region is shown.
			locationText.SetText(scoutData.CurrentSegment == null ? GameData.Lang["CUI_Scout_InBase"] : GameData.Lang[(scoutData.CurrentSegment.ParentRegion).name]);
			
			// Remembered so Update can detect a mission change and redraw.
			_lastMission = scoutData.CurrentMission;
			RefreshMissionTime();
			CheckOrderPosibility();

			TextUtility.FillIntToStringBuilder(_numberBuilder,currentMaxScouts);
			scoutsMaxCounter.SetText(_numberBuilder);
			
			TextUtility.FillIntToStringBuilder(_numberBuilder,currentMaxDogs);
			dogsMaxCounter.SetText(_numberBuilder);

			TextUtility.FillIntToStringBuilder(_numberBuilder,(int)playerAgent.Resources["dogs"]);
			dogsAvailable.SetText(_numberBuilder);

			// The shown cost is orders times the single order cost, so 3 orders at 5 each show 15
			// after the tag.
			orderCost.SetText($"<#Resources_SP>{orders*SingleScoutOrderCost}");
			// Writes the order count into the summary template at the '%' position found by
			// RemakeOrderSummaryBuilder.
			TextUtility.FillIntToStringBuilder(_orderSummary,orders,_orderSummaryMarker,_orderSummaryMarker);
			orderCostHeader.SetText(_orderSummary);
		}

		/// <summary>
		/// Set only by CheckOrderPosibility and reset to false whenever the entry is enabled.
		/// </summary>
		private bool canMakeOrder;
		public bool IsOrder;
		static readonly Color PriceColor = new Color(0xf5,0xb9,0x93);
		public void CheckOrderPosibility()
		{
			PlayerGameAgent playerAgent = (PlayerGameAgent) PlayersManager.GetPlayerAgent(0);
			var orders = _personelView.Behaviour.GetOrderFor(Scout);
			var cost = orders * SingleScoutOrderCost;
			// An order is possible only with at least one pending order and enough hiring_pts: 2
			// orders at cost 5 need 10 points.
			canMakeOrder =  (int)playerAgent.Resources["hiring_pts"]>=cost && orders>0;
			orderButtonFrame.color = canMakeOrder ? avalilableColor : unavalilableColor;
			orderButtonText.color = canMakeOrder ? avalilableTextColor : unavalilableColor;

		}

		private string _lastMission;

		private bool needRefresh;
		
		private void Update()
		{
			if (Scout == null) return;
			RefreshMissionTime();
			// Missions are compared by string, so any change of the current mission, including to
			// or from null, triggers a full redraw.
			if (Scout.GetSideData<ActorSideDataScout>().CurrentMission != _lastMission)
				RefreshState();
		}

		private void RefreshMissionTime()
		{
			int missionTimeRemaining = 0;
			AIBehaviourScout behaviour = Scout.GetCurrentBehaviour<AIBehaviourScout>();
			AIBehaviourScoutingLocation behaviourScoutingLocation = Scout.GetCurrentBehaviour<AIBehaviourScoutingLocation>();
			// The scout behaviour's timer wins over the scouting-location one; with neither the
			// time stays 0 and the timer block is hidden.
			if (behaviour != null)
				missionTimeRemaining = behaviour.TimeRemaining;
			else if (behaviourScoutingLocation != null)
				missionTimeRemaining = behaviourScoutingLocation.TimeRemaining;

			var missionTimerActive = missionTimeRemaining > 0;
			// SetActive is called only when the visibility actually changes; the text is still
			// filled every call.
			if (MissionTimeParent.activeSelf != missionTimerActive)
			{
				MissionTimeParent.SetActive(missionTimerActive);
			}
				RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(missionTimeText,missionTimeRemaining,false);
			
		}
		
		
		public void OnAddScout()
		{
			if(IsScoutBusy) return;
			CheckOrderPosibility();
			_personelView.Behaviour.AddMemberToScoutTeam(Scout);
			RefreshState();
		}

		public void OnRemoveScout()
		{
			if(IsScoutBusy) return;
			_personelView.Behaviour.RemoveMemberFromScoutTeam(Scout);
			RefreshState();
		}
		
		public void OnMakeOrder()
		{

			// Like every handler here, the order is ignored while the scout is busy, and the panel
			// is redrawn after the Behaviour call.
			if(IsScoutBusy) return;
			_personelView.Behaviour.MakeOrder(Scout);
			RefreshState();
		}
		
		public void OnCancelOrder()
		{
			if(IsScoutBusy) return;
			_personelView.Behaviour.CancelOrder(Scout);
			RefreshState();
		}
		
		
		
		public void OnAddDog()
		{
			if(IsScoutBusy) return;
			_personelView.Behaviour.AddDogToScoutTeam(Scout);
			RefreshState();

		}
		
		public void OnRemoveDog()
		{
			if(IsScoutBusy) return;
			_personelView.Behaviour.RemoveDogFromScoutTeam(Scout);
			RefreshState();
		}
		
	}
}
