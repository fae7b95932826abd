/*
 * Runs a medic who works in a pair: each side holds the other as Partner, and exactly one carries
 * the MainMedic flag. Building and shift assignments are mirrored onto the partner. Level-ups are
 * shown only for the main medic and applied to both. The pairing is saved as the partner's actor
 * index and relinked, with the main medic's shift winning, on load.
 */
using Base;
using UnityEngine;
using static Base.GameData;
using static FieldHospital.ActorSideDataWorker;

namespace FieldHospital
{
	public class ActorSideDataMedicTeam : ActorSideDataWorker
	{
		public ActorHuman Partner { get; private set; }
		public bool needPartner = true;

		public void AssignPartner(ActorHuman partner)
		{
			Partner = partner;
			EnsureOneMedicIsMain();
		}

		private void EnsureOneMedicIsMain()
		{
			if( Partner == null )
				return;

			// If neither medic is main, this one becomes main and its energy is linked to the
			// partner's.
			bool isMain = Actor.GetParamFlag("MainMedic");
			bool partnerIsMain = Partner.GetParamFlag("MainMedic");
			if( !isMain && !partnerIsMain )
			{
				Actor.SetParamModifier("MainMedic", 1.1f);
				Worker.LinkEnergyTo(Partner, true);
			}
		}

		public override void OnActorOwnerAssigned()
		{
			base.OnActorOwnerAssigned();

			// During a load the pairing comes from Deserialize, so no new partner is created.
			if( GameSave.LoadPending )
				return;

			if( Partner != null )
				return;

			// needPartner set to false skips creating a partner once, then is reset to true for
			// the next assignment.
			if( needPartner )
			{
				var player = PlayersManager.GetPlayerAgent<PlayerGameAgent>( actor.Owner );
				Partner = player.Actors.CreateRandomActor( "medic", false, "", actor as ActorHuman, true, true, -1, true, false );
			}
			else
				needPartner = true;
		}

		protected override void OnDeath()
		{
			base.OnDeath();

			if(Partner)
			{
				// Clears the partner's back-reference and marks the surviving partner with
				// ConsideredCivilian.
				Partner.GetSideData<ActorSideDataMedicTeam>().Partner = null;
				Partner.SetParamModifier("ConsideredCivilian", 1);
			}

			Partner = null;
		}
		protected override bool IgnoreLevelUp { get {
			if( GameSave.LoadPending )
				return false;

			if( Partner == null ) // awarding exp without partner.
				return false;

			EnsureOneMedicIsMain();
			// Returning true makes TrySpawnBubble raise this medic's level without a bubble, so
			// the main medic's chosen traits are what both receive.
			if( !Actor.GetParamFlag("MainMedic") ) // only the main medic shows level ups; they apply to both.
				return true;
			return false;
		} }

		protected override void LevelUp( string traitToRemove = "", string traitToAdd = "" )
		{
			base.LevelUp( traitToRemove, traitToAdd );

			// Only the main medic copies its trait change to the partner, so the change is applied
			// once per medic.
			if( !Actor.GetParamFlag("MainMedic") || Partner == null )
				return;

			Partner.RemoveTrait( traitToRemove );
			Partner.AddTrait( traitToAdd );
		}

		public override void AssignBuilding( string building = null, bool includeShift = true )
		{
			base.AssignBuilding( building );

			if( Partner != null )
			{
				var data = Partner.GetSideData<ActorSideDataMedicTeam>();
				string newBuilding = building;
				// An empty building means the job's default building, which the partner's assigned
				// type is compared against.
				if( string.IsNullOrEmpty(building) )
					newBuilding = Units[ Worker.Job ].default_building;

				// The partner's override calls back here, and the equality checks on building and
				// shift stop the two medics from calling each other without end.
				if( data.AssignedBuildingType != newBuilding )
					data.AssignBuilding( building, includeShift );
			}
		}

		public override void AssignShift( ActorShiftType shift )
		{
			base.AssignShift( shift );

			if( Partner == null )
				return;

			var data = Partner.GetSideData<ActorSideDataMedicTeam>();
			if( data.AssignedShiftType != shift )
				data.AssignShift( shift );
		}

		public override void Serialize( ref System.Collections.Generic.Dictionary<string, string> buffor )
		{
			base.Serialize( ref buffor );
			if( Partner )
				buffor["Partner"] = Partner.Index.ToString();
		}

		public override void Deserialize( StringStringPair[] data )
		{
			base.Deserialize( data );

			int partnerIndex = -1;
			foreach( var pair in data )
			{
				if( pair.key == "Partner" )
				{
					int.TryParse( pair.value, out partnerIndex );
					break;
				}
			}
			if( partnerIndex == -1 )
				return;

			var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			Partner = player.Actors.FindActorByIndex( partnerIndex ) as ActorHuman;
			// Links both directions, so either medic's later changes reach the other.
			var partnerData = Partner ? Partner.GetSideData<ActorSideDataMedicTeam>() : null;
			if( Partner )
				partnerData.Partner = Actor as ActorHuman;

			EnsureOneMedicIsMain();

			if( Partner )
			{
				bool isMain = Actor.GetParamFlag("MainMedic");
				// The main medic's shift wins: the main pushes its shift to the partner, and a
				// non-main adopts the partner's shift.
				if(isMain)
					partnerData.AssignShift( AssignedShiftType );
				else
					AssignShift( partnerData.AssignedShiftType );

				Worker.LinkEnergyTo( Partner, isMain);
			}
		}
	}
}
