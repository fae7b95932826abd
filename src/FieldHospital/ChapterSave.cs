/*
 * Carries player 0's chapter progress into a world that already holds its buildings. Save wraps
 * the data into a DataWrapper, converts it to JSON with JsonUtility and writes it through
 * GameSave. Load reads that JSON back and unwraps it onto the existing world. Wrapping filters out
 * actors with ignored jobs, injuries or the cadaver state, marks deceased awaiting burial as
 * buried, and un-hides room 0 of every building. Unwrapping filters upgrade metadata, restores the
 * buildings it finds by index, recreates human actors and lodges them, then raises idle events and
 * applies train data. ChapterSaveInProgress is true while either step runs.
 */
using System.Collections.Generic;
using Base;
using static Base.GameData;
using UnityEngine;

namespace FieldHospital
{
	public static class ChapterSave
	{
		/// <summary>
		/// Set true at the start and false at the end of both WrapChapterData and
		/// UnwrapChapterData.
		/// </summary>
		public static bool ChapterSaveInProgress { get; private set; }
		/// <summary>
		/// Matched through ActorMovable.IsJobCompatible, so an actor whose job is compatible with
		/// any entry is left out on both save and load.
		/// </summary>
		private static readonly string[] IgnoredJobs = { "soldier", "civilian", "enemy_soldier", "soldier_dummy" };
		/// <summary>
		/// Side data of matching jobs is neither saved nor restored.
		/// </summary>
		private static readonly string[] IgnoredSideDataJobs = { "scout" };


        //Save
		private static DataWrapper WrapChapterData()
		{
			ChapterSaveInProgress = true;
			DataWrapper wrappedData = new DataWrapper();

			// Only player 0 is wrapped. Without that agent, the wrapper holds only defaults plus
			// the train data.
			PlayerGameAgent pl = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			if ( pl )
			{
				wrappedData.memorialUnlocked = pl.Metadata["MemorialUnlocked"];
				wrappedData.HR = pl.Metadata["H_R"];
				// The H_R value is also pushed to FSM.TempData at save time.
				FSM.TempData.SetNumber("H_R", wrappedData.HR);
				wrappedData.civiliansInitialized = pl.Actors.CiviliansCount;
				wrappedData.civilianMeetingChance = pl.Metadata["civilianMeetingChance"];
				wrappedData.civilianMeetingTimeMin = pl.Metadata["civilianMeetingTimeMin"];
				wrappedData.civilianMeetingTimeMax = pl.Metadata["civilianMeetingTimeMax"];
				wrappedData.civilianSleepHour = pl.Metadata["civilianSleepHour"];
				wrappedData.civilianWakeHour = pl.Metadata["civilianWakeHour"];

				List<ActorBuilding> buildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
				pl.Actors.GetAllBuildings(ref buildings);

				//Note that actor and building DataContainers are not used here..
				foreach ( Actor a in pl.Actors.GetAllActors() )
				{
					ActorMovable am = a as ActorMovable;
					if ( am )
					{
						bool ignoreActor = false;
                        bool transferActor = !IsJobIgnored(am.Job);
						foreach (ActorStateInstance state in a.States)
						{
							// A single injury state (any key in Injuries) or the cadaver state
							// excludes the actor. For example, a nurse carrying an injury state is
							// not transferred.
							if (Injuries.HasKey(state.StateID) || state.StateID == "cadaver")
							{
								ignoreActor = true;
								break;
							}
						}
						if( !ignoreActor && transferActor )
						{
							wrappedData.aE.Add( new ActorsGameSaveContainer.ActorData( am, !IsSideDataIgnored(am.Job)) );
						}
					}

					ActorBuilding ab = a as ActorBuilding;
					if ( ab )
					{
						if(ab.IsType("cemetery"))
						{
							ActorSideDataGraveyard sde = ab.GetSideData< ActorSideDataGraveyard >();
							if(sde)
							{
								List<ActorHuman> buriedHumans = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
								// Burial candidates are collected first and marked only after the
								// loop over DeceasedList ends, so marking does not happen during
								// that enumeration.
								foreach(Deceased des in sde.DeceasedList)
								{
									if(des.awaitsBurial)
									{
										// A candidate whose actor index no longer resolves to an
										// ActorHuman is left unmarked.
										ActorHuman des_ah = pl.Actors.FindActorByIndex(des.actorID, false) as ActorHuman;
										if(des_ah)
										{
											buriedHumans.Add( des_ah );
										}
									}
								}
								foreach(ActorHuman buried_ah in buriedHumans)
								{
									sde.MarkDeceasedAsBuried( buried_ah );
								}
								ObjectPool.ReturnToGenericPool( buriedHumans );
							}
						}
						// This runs before BuildingData is built, so the saved modifiers already
						// carry TutorialHide = 0.
						ab.GetRoom(0, false).SetParamMod( "TutorialHide", 0 ); //Show hidden rooms (scouting)
						wrappedData.bE.Add( new BuildingGameSaveContainer.BuildingData( ab ) );
					}
				}

				wrappedData.rE.Add( new PlayersGameSaveContainer.PlayerData( pl ) );
			}

			//Training ship
			TrainController.GetDataForSave(out wrappedData.tEv, out wrappedData.tO, out _);

			ChapterSaveInProgress = false;
			return wrappedData;
		}


        //Load
		private static void UnwrapChapterData(DataWrapper dataWrapper)
		{
			// A null wrapper leaves the world untouched and does not set the in-progress flag.
			if (dataWrapper == null)
			{
				return;
			}
			ChapterSaveInProgress = true;
			
			//Load variables from PlayerDataContainer (not using container creation nor cheks for unavailable upgrades) (metadata, resources...)
			List<string> temp_key_strings = ObjectPool.GetFromGenericPool<List<string>>();
			foreach (PlayersGameSaveContainer.PlayerData pd in dataWrapper.rE)
			{
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(pd.index) as PlayerGameAgent;
				if ( !pl ) continue;
				temp_key_strings.Clear();
				if(pd.index == 0) //Operation code relevant data to player 0
				{
					//Player 0 upgrades
					temp_key_strings.AddRange(Upgrades.Keys);
					// Only metadata keys found among the current Upgrades keys are copied. For
					// example, a saved key absent from Upgrades.Keys is dropped.
					foreach ( StringIntPair sip in pd.metadata )
					{
						if ( temp_key_strings.Contains(sip.key) ) //No cheating via loading save with upgrades disallowed on this chapter
						{
							pl.Metadata[sip.key] = sip.value;
						}
					}
					//Other player 0 metadata variables
					pl.Metadata["MemorialUnlocked"] = dataWrapper.memorialUnlocked;
					pl.Metadata["H_R"] = dataWrapper.HR;
					pl.Metadata["civilianMeetingChance"] = dataWrapper.civilianMeetingChance;
					pl.Metadata["civilianMeetingTimeMin"] = dataWrapper.civilianMeetingTimeMin;
					pl.Metadata["civilianMeetingTimeMax"] = dataWrapper.civilianMeetingTimeMax;
					pl.Metadata["civilianSleepHour"] = dataWrapper.civilianSleepHour;
					pl.Metadata["civilianWakeHour"] = dataWrapper.civilianWakeHour;
				}
				//Player resources
				foreach ( StringDoublePair sip in pd.resources )
				{
					// Resources are restored for every player record whose agent exists, not only
					// player 0.
					pl.Resources[sip.key] = sip.value;
				}
				PlayerHuman phm = pl as PlayerHuman;
				if ( phm != null )
				{
					//number of civs (make the random ones until agent.civMax) //+ 100%morale, 0%plague
					//Not the best idea - if game has removed/balanced civilians, the initial numbers ingame can be wrong
					phm.Civilians.InitializeCivilians( dataWrapper.civiliansInitialized, 100, 0 );
				}
			}
			ObjectPool.ReturnToGenericPool( temp_key_strings );

			//Load the buildings from BuildingDataContainers, create buildings with EmptyBuildingManager (set parent and position, activate object)
			List<ActorBuilding> buildings = new List<ActorBuilding>( dataWrapper.bE.Count );
			List<Actor> actors = new List<Actor>( dataWrapper.aE.Count );
			foreach ( BuildingGameSaveContainer.BuildingData bd in dataWrapper.bE )
			{
				// Same owner fallback to player 0 as the regular building load.
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(bd.o) as PlayerGameAgent;
				if ( pl == null)
				{
					pl = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				}
				
				ActorBuilding b = pl.Actors.FindActorByIndex( bd.id, false ) as ActorBuilding;
				if ( b != null )
				{
					buildings.Add(b);
					b.ChangeStat( ActorStatType.Health, bd.hp, true, false );
					for ( int j = 0; j < bd.rms.Length; ++j )
					{
						BuildingGameSaveContainer.BuildingData.RoomData rd = bd.rms[j];
						BuildingRoom room = b.GetRoom( rd.id, true );
						// A tier of -1 leaves the room's active state and tier as they are. For
						// example, tr = 2 activates the room and sets tier 2.
						if(rd.tr > -1)
						{
							room.gameObject.SetActive(true);
							room.SetUpgradeTier( rd.tr );
						}
						// Unlike the regular building load, saved construction data is not applied
						// and no construction is started.
						room.CancelUpgradesDataAfterGameLoad(); //cancel active upgrades
						for ( int k = 0; k < rd.par.Length; ++k )
						{
							room.AddParam( rd.par[k] );
						}
						foreach ( StringFloatPair sf in rd.pMd )
						{
							room.SetParamMod( sf.key, sf.value );
						}
						room.InitializeRoomOnSaveLoad();
					}
					
					ActorSideData sdd = b.GetSideData<ActorSideData>();
					if(sdd)
					{
						sdd.Deserialize( bd.sdD );
					}
				}
			}
			
			//Note that actor and building DataContainers are not used here..
			//Load humans and scouts from SaveWrapper.actorsData transfered at ChapterSaveWorker
			
			foreach ( ActorsGameSaveContainer.ActorData a in dataWrapper.aE )
			{
				// Only actors owned by player 0 are recreated; all others are skipped.
				if(a.o == 0) //Operation code relevant characters to player 0
				{
					PlayerGameAgent pl = PlayersManager.GetPlayerAgent(a.o) as PlayerGameAgent;

					// Records with an empty first name are skipped.
					if(!string.IsNullOrEmpty( a.fNm))
					{
						bool createActor = !IsJobIgnored(a.j);	
						for(int i = 0; i < a.sdD.Length; ++i)
						{
							// Any side-data value equal to noAssignBuilding blocks creation,
							// whatever its key.
							if(a.sdD[i].value == "noAssignBuilding")
							{
								createActor = false;
								break;
							}
						}
						
						if(createActor)
						{
							for(int i = 0; i < a.pMd.Length; ++i)
							{
								// Only an exact value of 1 for ConsideredCivilian blocks creation.
								if(a.pMd[i].key == "ConsideredCivilian" && a.pMd[i].value == 1f)
								{
									createActor = false;
									break;
								}
							}
						}
						
						if(createActor)
						{
							ActorHuman ah = pl.Actors.CreateActor( a.j, a.fNm, a.lNm, IconContainer.FindIcon(a.fac), 
								a.dsc, (ActorHuman.Race)a.rac, new List<string>(a.trt), a.pl, null, null, -1, 0, false );
							// Energy is filled to its maximum, while health comes from the save.
							ah.ChangeStat( ActorStatType.Energy, ah.EnergyMax, true, false );
							actors.Add( ah );
							ah.ChangeStat( ActorStatType.Health, a.hp, true, false );
							// The saved index is restored so that later lookups by index find this
							// actor.
							ah.SetIndex( a.id );
							//Animators
							ah.DeserializeAdInformation( a.adI, a.adO, a.adS, a.trtT );
							// Only actors saved with hID 0 get their saved position and rotation.
							if ( a.hID == 0 )
							{
								ah.Warp( a.pos );
								ah.transform.eulerAngles = Vector3.up * a.rot;
							}
							ah.MovingOffsetX = a.spO;
							foreach ( StringFloatPair sf in a.pMd )
							{
								ah.SetParamModifier( sf.key, sf.value );
							}
							foreach ( StringFloatPair sf in a.pMl )
							{
								ah.SetParamMultiplier( sf.key, sf.value );
							}
							foreach ( StringStringPair sf in a.pSt )
							{
								ah.SetStringParam( sf.key, sf.value );
							}

							foreach ( Actor.HistoryEntry he in a.his )
							{
								ah.AddHistoryEntry( he.date, he.entryKey, he.additionalEntryKey, he.historyMemberName, he.injuryKey, he.injuryTier );
							}
							
							if ( !IsSideDataIgnored(ah.Job) )
							{
								StringStringPair[] ssp = a.sdD;
								//engineer save specific <- in this case set task to zero and reassign him to his building
								if(ah.IsJob("engineer"))
								{
									// The pairs are edited in place in the saved array, before
									// Deserialize reads them.
									for(int i = 0; i < ssp.Length; ++i)
									{
										switch(ssp[i].key)
										{
											case "ShiftJob":
												ssp[i].value = "";
												break;
											case "AssignedBuildingType":
												ssp[i].value = "staff_lodging";
												break;
											case "AssignedTaskType":
												ssp[i].value = "";
												break;
											case "AssignedShiftType":
												ssp[i].value = "0";
												break;
										}
									}
								}
								ActorSideData sdd = ah.GetSideData<ActorSideData>();
								// Scout side data is never deserialized here, even when its job
								// passed the ignore check.
								if(sdd && !(sdd is ActorSideDataScout))
								{
									sdd.Deserialize( ssp );
								}
							}
							//if scout leader
							if(ah.IsJob("scout") && pl.Index == 0)
							{
								// Missing scout members are spawned. For example, AwaitingCount 5
								// and ArrivedMembers 3 create 2 scout_member actors, each given
								// LeaderName and entered as a worker into the scout tent.
								int toSpawn = (int)ah.GetParam("AwaitingCount");
								int ar = (int)ah.GetParam("ArrivedMembers");
								if ( toSpawn > ar ) //asssumes is the Scout object
								{
									ActorBuilding spawnerBuilding = pl.Actors.FindBuilding( Base.GameData.Buildings.scout_tent_t1.id_no_tier, "", 0 );
									for ( int i = 0, res = toSpawn - ar; i < res; ++i )
									{
										ActorHuman newMember = pl.Actors.CreateRandomActor( "scout_member", false, "", null, true, true );
										newMember.SetStringParam( "LeaderName", ah.ToStringShort() );
										spawnerBuilding.Holder.ActorEnter( newMember, SlotType.Worker );
									}
								}
							}
						}
					}
				}
			}

			//Assign all actors to random valid place - this is necessary because teleport is not serialized for workers (they were supposed to spawn with their building)
			//Also there were building residences from training ship that was spawned on first event until training ship event after teleport
			//Also if we wont assign them to building, it will do, but will do that only after pressing the button in operation (assign all)
			for ( int i = 0; i < actors.Count; ++i )
			{
				// Only the actors recreated above are placed; scout members spawned inside the
				// tent are not in this list.
				ActorHuman ah = actors[i] as ActorHuman;
				if ( ah == null ) continue;
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(ah.Owner) as PlayerGameAgent;
				// Scouts and scout members go to the scout tent; everyone else goes to staff
				// lodging.
				string lodgingType = (ah.IsJob("scout") || ah.IsJob("scout_member")) ? Base.GameData.Buildings.scout_tent_t1.id_no_tier : Base.GameData.Buildings.staff_lodging_t1.id_no_tier;
				Actor lodging = pl.Actors.FindBuilding(lodgingType);
				if ( lodging != null )
				{
					HolderSlot slot = lodging.Holder.FindEmptySlot( ah, SlotType.Worker );
					// With no empty worker slot, the actor stays where it was created.
					if ( slot != null )
					{
						ah.Warp( slot.transform.position );
						lodging.Holder.ActorEnter( ah, slot, false );
					}
				}
				else
				{
					Debug.LogError("This is weird, building with saved index "+lodgingType+" not found");
				}
			}
			
			// Idle events fire only after every actor has been placed, so handlers see the final
			// lodging.
			for ( int i = 0; i < actors.Count; ++i )
			{
				Events.Actors.States.OnBecomeIdle.Invoke( actors[i] );
			}

			//TrainController
			//Even if the train (building) is not in save, but in the world
			TrainController.ApplyDataCancelFromSave( dataWrapper.tEv, dataWrapper.tO );
			ChapterSaveInProgress = false;
		}

		/// <summary>
		/// Returns true at the first compatible entry and false when none match.
		/// </summary>
		private static bool IsJobIgnored(string job)
		{
			for (int i = 0; i < IgnoredJobs.Length; i++)
			{
				if (ActorMovable.IsJobCompatible(job, IgnoredJobs[i])) return true;
			}

			return false;
		}

		private static bool IsSideDataIgnored(string job)
		{
			for (int i = 0; i < IgnoredSideDataJobs.Length; i++)
			{
				if (ActorMovable.IsJobCompatible(job, IgnoredSideDataJobs[i])) return true;
			}

			return false;
		}

		/// <summary>
		/// Wrapping happens before GameSave is told the chapter save has started. OnSaved runs when
		/// GameSave finishes writing.
		/// </summary>
		public static void Save( string fileName )
		{
			string data = JsonUtility.ToJson( WrapChapterData() );
			GameSave.SaveChapterStateStarted();
			GameSave.Save( fileName, data, OnSaved );
		}

		/// <summary>
		/// Raises OnChapterSave before reporting the save finished to GameSave.
		/// </summary>
		private static void OnSaved() //Write save
		{

			Base.Events.Generic.SaveState.OnChapterSave.Invoke();
			Debug.Log( "<color=green>Chapter save complete!</color>" );

			GameSave.OnChapterSaveFinished();
		}

		public static void Load( string fileName )
		{
			GameSave.LoadChapterStateStarted();
			GameSave.TryLoad( fileName, OnLoaded, OnLoadFailed ); //Read save
		}

		/// <summary>
		/// A failed cast yields null, which UnwrapChapterData ignores. GameSave is told the load
		/// finished before OnChapterLoad is raised, the reverse of the save order.
		/// </summary>
		private static void OnLoaded( string data )
		{
			UnwrapChapterData( JsonUtility.FromJson( data, typeof(DataWrapper) ) as DataWrapper );
			
			Debug.Log( "<color=green>Chapter load complete!</color>" );
			GameSave.OnChapterLoadFinished();
			Base.Events.Generic.SaveState.OnChapterLoad.Invoke();
		}

		/// <summary>
		/// Still reports the load finished, so GameSave is released even on failure.
		/// </summary>
		private static void OnLoadFailed()
		{
			Debug.Log( "<color=red>Chapter load failed!</color>" );
			GameSave.OnChapterLoadFinished();
			Base.Events.Generic.SaveState.OnChapterLoadFailed.Invoke();
		}
	}
}
