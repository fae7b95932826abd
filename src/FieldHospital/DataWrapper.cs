/*
 * A flat record of the chapter transfer, filled by ChapterSave and written with JsonUtility. It
 * holds player 0's metadata as ints, lists of actor, building and player records, and train events
 * and objects.
 */
using System.Collections.Generic;
using Base;

namespace FieldHospital
{
	public class DataWrapper
	{
		public int globalMorale;
		public int memorialUnlocked;
		public int HR;
		public int civiliansInitialized;
		public int civilianMeetingChance;
		public int civilianMeetingTimeMin;
		public int civilianMeetingTimeMax;
		public int civilianSleepHour;
		public int civilianWakeHour;
		public List<ActorsGameSaveContainer.ActorData> aE; //ActorDataContainers and UnitsProctor not used in wrapper, so Actors creation is simplified and ActorsManager not used..
		public List<BuildingGameSaveContainer.BuildingData> bE; //ActorDataContainers and UnitsProctor not used
		public List<PlayersGameSaveContainer.PlayerData> rE;
		public TrainController.TrainArrivalEvent[] tEv;
		public LevelGameSaveContainer.TrainObjectData[] tO;
		
		/// <summary>
		/// Starts every collection empty, so wrapping can Add without null checks and an empty
		/// wrapper still serializes to empty arrays.
		/// </summary>
		public DataWrapper()
		{
			this.bE = new List<BuildingGameSaveContainer.BuildingData>();
			this.aE = new List<ActorsGameSaveContainer.ActorData>();
			this.rE = new List<PlayersGameSaveContainer.PlayerData>();
			this.tO = new LevelGameSaveContainer.TrainObjectData[0];
			this.tEv = new TrainController.TrainArrivalEvent[0];
		}
	}
}
