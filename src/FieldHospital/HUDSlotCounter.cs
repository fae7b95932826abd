/*
 * Shows how many actors occupy chosen slot kinds of the building behind the parent view against
 * how many such slots there are, as used/max text that turns red when used exceeds max. Two
 * slot-kind masks plus job and state filters are set in the inspector, and CheckSlotsToCount turns
 * each mask into a list. RefreshAssignableSlots runs on enable and whenever an actor enters or
 * leaves that building's holder. Derived classes can replace it and reuse the shared builder,
 * colour and player fields. A language change recreates the builder.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDSlotCounter : MonoBehaviour
	{
		/// <summary>
		/// Flag masks: the first picks the slot kinds whose occupants are counted, the second the
		/// kinds whose available slots add up to the maximum.
		/// </summary>
		[SerializeField, EnumMask]			protected SlotType					holderTypeToConsider;
		[SerializeField, EnumMask]			protected SlotType					holderTypeToConsiderMax;

		[SerializeField] 					protected TMPro.TMP_Text			slotCounter;
		
		[SerializeField] 					HUDView								parentBuildingView;
		[SerializeField] 					string								holderJobToConsider;
		[SerializeField] 					string								holderJobToIgnore;
		[SerializeField] 					bool								countOnlyUnhealthyOrInRehab;
		[SerializeField] 					string								holderStateToConsider;
		[SerializeField] 					string								holderStateToIgnore;
		
		protected StringBuilder					counterBuilder;

		/// <summary>
		/// Captured in Awake, so the colour set in the inspector is what the counter returns to
		/// after turning red.
		/// </summary>
		protected Color							originalCounterColor;

		protected PlayerHuman					player;

		int										previousPickedNumber;
		int										valueIndex;

		protected ActorBuilding					Building
		{
			// The parent view may itself be the building view or hold it as its sub-parent; with
			// neither, the building is null.
			get => parentBuildingView is HUDBuildingCommonView commonBuildingView 
				? commonBuildingView.Building 
				: parentBuildingView.SubParent == null 
					? null 
					: (parentBuildingView.SubParent as HUDBuildingCommonView).Building;
		}
		void Awake()
		{
			originalCounterColor	= slotCounter.color;
		}

		void OnEnable()
		{
			Base.Events.Generic.OnLanguageChanged	+= RefreshBuilders;
			
			Events.ActorsHolder.OnEnter		+= OnHolderStateChange;
			Events.ActorsHolder.OnLeave		+= OnHolderStateChange;
			
			// The builder is created on the first enable and after a language change, and kept
			// across later enables.
			if (counterBuilder == null)
			{
				this.RefreshBuilders();
			}
			
			RefreshAssignableSlots();
		}

		void OnDisable()
		{
			Base.Events.Generic.OnLanguageChanged	-= RefreshBuilders;
			
			Events.ActorsHolder.OnEnter		-= OnHolderStateChange;
			Events.ActorsHolder.OnLeave		-= OnHolderStateChange;
		}

		void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
		{
			if (Building == null || Building.Holder != holder)
			{
				return;
			}
			RefreshAssignableSlots();
		}

		void RefreshBuilders()
		{
			counterBuilder = new StringBuilder("99/99");
		}
		
		protected virtual void RefreshAssignableSlots()
		{
			if (PlayersManager.PlayersCount <= 0)
			{
				return;
			}
			// Player 0 is looked up once and cached for later refreshes.
			if (!player)
			{
				player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			}
    
			List<SlotType> tempSlots = ObjectPool.GetFromGenericPool<List<SlotType>>();
			List<SlotType> tempSlotsAdditional = ObjectPool.GetFromGenericPool<List<SlotType>>();
			CheckSlotsToCount(tempSlots, holderTypeToConsider);
			CheckSlotsToCount(tempSlotsAdditional, holderTypeToConsiderMax);
			
			int currentSlotsCount				= 0;
			int excludingSlotCount				= 0;
			int maxSlotsCount					= 0;

			
			foreach (SlotType slotType in tempSlots)
			{
				currentSlotsCount += Building.Holder.CountActorsInside(holderJobToConsider, slotType, false, "", 0f, countOnlyUnhealthyOrInRehab, holderStateToIgnore, holderStateToConsider);

				// Actors with the ignored job are counted in the same slot kinds and then
				// subtracted, e.g. 6 inside with 2 of them ignored gives 4 used.
				excludingSlotCount += string.IsNullOrEmpty(holderJobToIgnore) 
										? 0
										: Building.Holder.CountActorsInside(holderJobToIgnore, slotType, false, "", 0f, false, "", "");
			}

			foreach (SlotType slotType in tempSlotsAdditional)
			{
				// The job filter also applies to the maximum, but over the second mask, so used
				// and max may cover different slot kinds.
				maxSlotsCount += Building.Holder.GetAvailableSlotsCount(holderJobToConsider, false, slotType, 0, false);
			}

			ObjectPool.ReturnToGenericPool<List<SlotType>>(tempSlots);
			ObjectPool.ReturnToGenericPool<List<SlotType>>(tempSlotsAdditional);

			int currentlyUsedSlotsCount		= currentSlotsCount - excludingSlotCount;

			if (currentlyUsedSlotsCount > maxSlotsCount)
			{
				slotCounter.color = UnityEngine.Color.red;
			}
			else if(slotCounter.color != originalCounterColor)
			{
				slotCounter.color = originalCounterColor;
			}
			TextUtility.FillIntToStringBuilder(counterBuilder, currentlyUsedSlotsCount, 0, 1, false, ' ');
			// int.MaxValue marks an unlimited maximum; the characters from index 2 on are blanked
			// so only the used count shows.
			if (maxSlotsCount == int.MaxValue)
			{
				for (int i = 2; i < counterBuilder.Length; i++)
				{
					counterBuilder[i] = ' ';
				}
			}
			else
			{
				TextUtility.FillIntToStringBuilder(counterBuilder, maxSlotsCount, 3, 4, false, ' ');
			}
			slotCounter.SetText(counterBuilder);
		}

		protected void CheckSlotsToCount(List<SlotType> types, SlotType mainType)
		{
			CheckSlotType(types, mainType, SlotType.Worker);
			CheckSlotType(types, mainType, SlotType.Dead);
			CheckSlotType(types, mainType, SlotType.Patient);
			CheckSlotType(types, mainType, SlotType.Repair);
			CheckSlotType(types, mainType, SlotType.Special);
			CheckSlotType(types, mainType, SlotType.Idle);
			CheckSlotType(types, mainType, SlotType.HolderCapacityOverflow);
			CheckSlotType(types, mainType, SlotType.VisualWork);
			CheckSlotType(types, mainType, SlotType.CombatCover);
		}

		/// <summary>
		/// Adds the kind when it shares any bit with the mask, so Worker|Patient yields both. Kinds
		/// are added in the fixed order of CheckSlotsToCount, and the list passed in is appended
		/// to, not cleared.
		/// </summary>
		void CheckSlotType(List<SlotType> types, SlotType mainType, SlotType typeToCheck)
		{
			if ((mainType & typeToCheck) > 0)
			{
				types.Add(typeToCheck);
			}
		}

		/// <summary>
		/// Any job type not listed maps to an empty string.
		/// </summary>
		string JobTypeToStringID(AssignableJobType jobType)
		{
			switch (jobType)
			{
				case AssignableJobType.Engineer:	return "engineer";
				case AssignableJobType.Medic:		return "medic";
				case AssignableJobType.Nurse:		return "nurse";
				default:							return "";
			}
		}

		/// <summary>
		/// Every production type not listed maps to staff_lodging.
		/// </summary>
		string BuildingTypeToStringID(BuildingProductionType buildingProduction)
		{
			switch (buildingProduction)
			{
				case BuildingProductionType.Pharmacy:		return "pharmacy";
				case BuildingProductionType.EngineersDepot:	return "engineering_depot";
				case BuildingProductionType.RehabTent:		return "rehab_tent";
				case BuildingProductionType.CCS:			return "casualty_clearing_station";
				case BuildingProductionType.Cemetery:		return "cemetery";
				case BuildingProductionType.HospitalSurgical: return "hospital_surgical_ward";
				case BuildingProductionType.Admission:		return "admission_tent";
				default:									return "staff_lodging";
			}
		}
	}
}
