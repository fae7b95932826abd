/*
 * Saves every player's buildings into serializable records and restores them onto buildings
 * already in the world, in two waits that follow other containers. GatherData builds one
 * BuildingData per building, including its rooms and states. The SetData coroutine first waits for
 * the players container, then restores health, rooms and side data, and advances the stage. It
 * then waits for the behaviours container before assigning behaviours and states, starts room
 * constructions, and advances the stage again. Each saved record is matched to a building by its
 * saved index under its saved owner, falling back to player 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Base;
using UnityEngine;


namespace FieldHospital
{
	public class BuildingGameSaveContainer : GameSaveContainer<BuildingGameSaveContainer.BuildingData, BuildingGameSaveContainer.StagePart>
	{
		[Serializable]
		public class BuildingData
		{
			[Serializable]
			public class RoomData
			{
				/// <summary>
				/// Copies the room's Index and UpgradeTier, and lets the room fill its params,
				/// param modifiers and construction data through out parameters.
				/// </summary>
				public RoomData( BuildingRoom room )
				{
					id = room.Index;
					tr = room.UpgradeTier;
					room.GetParamsForSerialization( out this.par, out this.pMd );
					room.GetConstructionDataForGameSave( out this.upg );
				}
				public int id;
				public int tr;
				public string[] par;
				public StringFloatPair[] pMd;
				public StringFloatPair[] upg;
			}
			[Serializable]
			public class StateData
			{
				public StateData( ActorStateInstance state )
				{
					id = state.StateID;
					tim = state.RemainingTime;
					// Only the owner's Index is stored, so on load the owner is looked up again
					// among the owning player's actors.
					oId = state.Owner.Index;
					Dictionary<string, string> d = new Dictionary<string, string>();
					state.GetDataOnGameSave( d );
					cDt = SpecificPairUtility.FromDictionary( d );
				}
				public string id;
				public int tim;
				public int oId;
				public StringStringPair[] cDt;
			}
			
			public BuildingData( ActorBuilding building )
			{
				id = building.Index;
				
				o = building.Owner;
				hp = building.Health;
				building.GetBehaviourDataForSerialization( out this.bSt );
				List<StateData> sDt = new List<StateData>();
				foreach ( ActorStateInstance s in building.States )
				{
					sDt.Add( new StateData(s) );
				}
				this.stt = sDt.ToArray();
				
				// Rooms are read by position here, but on load each one is found again by its
				// stored Index.
				rms = new RoomData[building.RoomsCount];
				for ( int i = 0; i < rms.Length; ++i )
				{
					rms[i] = new RoomData( building.GetRoom( i, true ) );
				}
				// When the building has no side data, sdD is left null.
				ActorSideData sdd = building.GetSideData<ActorSideData>();
				if(sdd)
				{
					Dictionary<string, string> d = new Dictionary<string, string>();
					sdd.Serialize( ref d );
					this.sdD = SpecificPairUtility.FromDictionary(d);
				}
			}
			public int id;
			public int o;
			public int hp;
			public int[] bSt;
			public RoomData[] rms;
			public StringStringPair[] sdD;
			public StateData[] stt;
		}
		
		public enum StagePart
		{
			Data = 0,
			Behaviours = 1,
			Finished = 2
		}

		/// <summary>
		/// True once Stage has moved past Data, meaning building data is applied and other
		/// containers may rely on it.
		/// </summary>
		public bool DataStageComplete => this.Stage > StagePart.Data;

		public bool BehavioursStageComplete => this.Stage > StagePart.Behaviours;


		public override void GatherData()
		{
			// Clearing Elements first stops a repeated gather from duplicating records.
			this.Elements.Clear();
			for ( int i = 0; i < PlayersManager.PlayersCount; ++i )
			{
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
				// Player slots whose agent is not a PlayerGameAgent are skipped.
				if( pl != null )
				{
					List<ActorBuilding> buildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
					pl.Actors.GetAllBuildings(ref buildings);
					foreach ( ActorBuilding ab in buildings )
					{
						this.Elements.Add( new BuildingData(ab) );
					}
				}
			}
		}

		private FHGameSaveWorker MyWorker => this.Worker as FHGameSaveWorker;

		public override IEnumerator SetData()
		{
			// Yields null until the players container reports its data restored, because owner
			// agents are looked up below.
			while ( this.Worker.FindContainer<PlayersGameSaveContainer>().DataStateComplete == false )
			{
				yield return null;
			}
			List<ActorBuilding> buildings = new List<ActorBuilding>();
			List<BuildingData> buildingsData = new List<BuildingData>();
			foreach ( BuildingData bd in this.Elements )
			{
				// Falls back to player 0 when the saved owner has no agent. For example, o = 3
				// with no agent at index 3 resolves to player 0.
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(bd.o) as PlayerGameAgent;
				if (pl == null)
				{
					pl = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				}
				
				ActorBuilding b = pl.Actors.FindActorByIndex( bd.id, false ) as ActorBuilding;
				// Records without a matching building are dropped from both lists, so buildings[i]
				// and buildingsData[i] stay paired for the second pass.
				if ( b != null )
				{
					buildings.Add(b);
					buildingsData.Add(bd);
					b.ChangeStat( ActorStatType.Health, bd.hp, true, false );
					for ( int j = 0; j < bd.rms.Length; ++j )
					{
						BuildingData.RoomData rd = bd.rms[j];
						BuildingRoom room = b.GetRoom( rd.id, true );
						room.gameObject.SetActive(true);
						room.SetUpgradeTier( rd.tr );
						room.SetConstructionDataAfterGameLoad( rd.upg );
						for ( int k = 0; k < rd.par.Length; ++k )
						{
							room.AddParam( rd.par[k] );
						}
						foreach ( StringFloatPair sf in rd.pMd )
						{
							room.SetParamMod( sf.key, sf.value );
						}
						// Runs only after the tier, construction data, params and modifiers are
						// all in place.
						room.InitializeRoomOnSaveLoad();
					}
					
					ActorSideData sdd = b.GetSideData<ActorSideData>();
					if(sdd)
					{
						sdd.Deserialize( bd.sdD );
					}
				}
			}

			// First advance: after it, DataStageComplete becomes true for anything waiting on this
			// container.
			this.ProgressStage();
			
			// Behaviours must exist before FindBehaviourByID can resolve the saved behaviour ids.
			while ( this.Worker.FindContainer<BehavioursGameSaveContainer>().DataStageComplete == false )
			{
				yield return null;
			}
			for ( int i = 0; i < buildings.Count; ++i )
			{
				for ( int j = buildingsData[i].bSt.Length - 1; j >= 0; --j ) //Assing reversed so number of states is not changed during loop
				{
					buildings[i].AssignBehaviour( this.MyWorker.FindBehaviourByID(buildingsData[i].bSt[j]) );
				}
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(buildingsData[i].o) as PlayerGameAgent;
				if (pl == null)
				{
					pl = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				}
				foreach ( BuildingData.StateData sd in buildingsData[i].stt )
				{
					// Each state is re-added with its saved remaining time, and its owner is
					// resolved by saved index among the player's actors.
					buildings[i].AddState( sd.id, sd.tim, -1, null, pl.Actors.FindActorByIndex(sd.oId, false), SpecificPairUtility.ToDictionary(sd.cDt) );
				}
			}
			
			//Start constructions
			foreach ( BuildingData bd in this.Elements )
			{
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(bd.o) as PlayerGameAgent;
				if (pl == null)
				{
					pl = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				}
				
				// A second lookup pass, so constructions begin only after every building has its
				// rooms, behaviours and states.
				ActorBuilding b = pl.Actors.FindActorByIndex( bd.id, false ) as ActorBuilding;
				if ( b != null )
				{
					for ( int j = 0; j < bd.rms.Length; ++j )
					{
						BuildingData.RoomData rd = bd.rms[j];
						BuildingRoom room = b.GetRoom( rd.id, true );
						room.BeginConstructionsAfterLoad();
					}
				}
			}
			
			// Second advance, moving Stage past Behaviours.
			this.ProgressStage();
		}
	}
}
