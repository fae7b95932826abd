/*
 * Saves and restores per-level world state: date, clouds and weather, camera, artillery, trains,
 * map, draft point quests, quests and trench idle soldiers. GatherData stores one Data snapshot,
 * whose constructor pulls each value from the game's controllers and managers. SetData is a
 * coroutine that reads that snapshot back into the same systems. It calls ProgressStage once after
 * the level data and once after the quest data. Between the two calls it waits on the FSM, players
 * and actors containers.
 */
namespace FieldHospital
{
	using System.Collections;
	using System.Collections.Generic;
	using Base;
	using UnityEngine;

	public class LevelGameSaveContainer : GameSaveContainer<LevelGameSaveContainer.Data, LevelGameSaveContainer.StagePart>
	{
		public enum StagePart
		{
			Data,
			QuestData,
			Finished
		}
		
		[System.Serializable]
		public class QuestData {
			public int typ;
			public string qst;
			public float[] prg;
			public int node;
			
			/// <summary>
			/// Stores the event type as its int value; node is -1 when no node id is passed.
			/// </summary>
			public QuestData(GameEvent.EventType type,string quest, float[] progress, int nodeID = -1)
			{
				typ = (int)type;
				qst = quest;
				prg = progress;
				node = nodeID;
			}
		}
		
		[System.Serializable]
		public struct TrainObjectData
		{
			public int tracksID;
			public int cartsCount;
			public int eventTime;
			public float restTime;
			public TrainController.TrainState trainState;
			public float speed;
			public float progress;
			public float restProgress;
			public bool eventReady;
			public int type;
		}
		
		[System.Serializable]
		public class TrainShipmentData
		{
			public StringIntPair[] dly;	// Delayed event
			public StringIntPair[] rem;
			public StringIntPair[] rta;
			public int dTC;
		}
		
		[System.Serializable]
		public class Data
		{
			public int ver;
			public string lvl;
			public int dat;
			public int day;
			public float clI;
			public Vector2 clS;
			public string wth;
			public Vector3 cmP;
			public float cmR;
			public float cmZ;
			public Vector3[] atP;
			public ArtilleryAttackController.StrikeData[] atQ;
			public TrainController.TrainArrivalEvent[] tEv;
			public string[] gsD;
			public string[] arA;
			public LevelGameSaveContainer.TrainObjectData[] tOb;
			public LevelGameSaveContainer.QuestData[] qst;
			public GlobalMapManager.ScoutingQuest[] fMs;
			public StringIntPair[] reg;
			public GlobalMapManager.GlobalMapDepot[] dpt;
			public GlobalMapManager.GlobalMapLootingLocation[] lot;
			public bool[] lotA;
			public LevelGameSaveContainer.TrainShipmentData tSD;
			public float[] tIS;
			public StringFloatPair[] dpQCd;
			public StringStringPair dpQC;
		
			/// <summary>
			/// Captures the live game state at the moment of construction and stamps the save
			/// version as 3, which SetData later casts to GameManager.SaveVersion.
			/// </summary>
			public Data(int dummy)
			{
				ver = 3;
				lvl = MonoSingleton<GameFlowManager>.Instance.Level;
				dat = DayTimeController.FullDate;
				day = DayTimeController.DaySinceStart;
				
				// Clouds
				clI = MonoSingleton<DayTimeController>.Instance.CloudIntensity;
				clS = DayTimeController.GetCurrentCloudsMovement();
				wth = MonoSingleton<DayTimeController>.Instance.CurrentWeather;

				// Camera
				RTSCamera.GetCameraDataForSerialization(ref cmP, ref cmR, ref cmZ);

				// Artillery
				ArtilleryAttackController.GetAttacksDataForSave(out atP, out atQ, out gsD, out arA);
				
				// Trains
				TrainController.GetDataForSave(out tEv, out tOb, out tSD);
				
				// Draft point quests
				DraftPointQuestsManager.Serialize(out dpQCd, out dpQC);

				// Quest
				MonoSingleton<GameFlowManager>.Instance.GetQuestDataForSave(out qst);
			
				// Maps
				GlobalMapManager.Serialize(out fMs, out reg, out dpt, out lot, out lotA);

				// Trench manager
				if (MonoSingleton<TrenchIdleSoldiersManager>.Exists)
				{
					// When no TrenchIdleSoldiersManager exists, tIS keeps its default null and is
					// saved that way.
					MonoSingleton<TrenchIdleSoldiersManager>.Instance.GetDataForLoad(out tIS);
				}
			}
		}

		public override void GatherData()
		{
			// Clearing first keeps exactly one Data in Elements, so SetData can read it as
			// Elements[0].
			Elements.Clear();
			
			Elements.Add(new Data(0));
		}

		public override IEnumerator SetData()
		{
			while (PlayersManager.PlayersCount == 0) yield return null;	// Wait for players to be initialized
			
			// Only the first element is read, matching the single snapshot GatherData stores.
			var data = Elements[0];
			
			// Version
			GameManager.LOADED_SAVE_VERSION = (GameManager.SaveVersion) data.ver;

			// Date
			DayTimeController.ForceDate(data.dat.GetYear(true), data.dat.GetMonth(), data.dat.GetDay());
			DayTimeController.ForceDaysSinceStart(data.day);
			DayTimeController.ForceHour(data.dat.GetHour(), data.dat.GetMinute());

			// Clouds
			DayTimeController.SetCloudsIntensity(data.clI);
			DayTimeController.SetCloudsMovement(data.clS);
			DayTimeController.ChangeWeather(data.wth);
			
			// Season
			MonoSingleton<SeasonsController>.Instance.ForceSeason();
			
			// Camera
			RTSCamera.TeleportTo(data.cmP, data.cmR, data.cmZ, true);

			// Artillery
			ArtilleryAttackController.SetCrateDataFromSave(data.atP, data.atQ, data.gsD, data.arA);
			
			// Trains
			TrainController.ApplyDataFromSave(data.tEv, data.tOb, data.tSD);
			
			// FSM needs this
			Worker.FindContainer<FSMGameSaveContainer>().LevelToLoad = data.lvl;

			// Maps
			GlobalMapManager.Deserialize(data.fMs, data.reg, data.dpt, data.lot, data.lotA);
			
			// Trench manager
			if (MonoSingleton<TrenchIdleSoldiersManager>.Exists)
			{
				// tIS may be null here if the save was written while the manager did not exist.
				MonoSingleton<TrenchIdleSoldiersManager>.Instance.SetDataFromLoad(data.tIS);
			}

			// Marks the level data as applied. Draft point and quest state are restored only after
			// the FSM, players and actors containers all report their stages complete, so those
			// restores can rely on those systems being loaded.
			ProgressStage();

			// Wait for the FSM to be initialized
			while (!Worker.FindContainer<FSMGameSaveContainer>().ThreadDependanciesStageComplete) yield return null;

			while (!Worker.FindContainer<PlayersGameSaveContainer>().DataStateComplete) yield return null;

			while (!Worker.FindContainer<ActorsGameSaveContainer>().BehavioursStageComplete) yield return null;
			
			// Draft point quests
			DraftPointQuestsManager.Deserialize(data.dpQCd, data.dpQC);
			
			// Quest
			MonoSingleton<GameFlowManager>.Instance.SetQuestDataFromSave(data.qst);
			
			// Second stage advance, reached only once the draft point and quest data have been
			// applied.
			ProgressStage();
		}
	}
}
