/*
 * Saves and restores each player's metadata, resources and custom data, plus worker tasks and
 * tutorial state for a human player. GatherData snapshots every player agent into Elements.
 * SetData is a coroutine that restores in stages. It first applies metadata and resources and then
 * calls ProgressStage. It waits for the actors container to finish spawning before applying custom
 * data. It waits for that container's behaviours stage before rebuilding tasks and tutorial state,
 * which it takes from Elements[0] and applies to player 0.
 */
namespace FieldHospital
{
	using System.Collections;
	using System.Collections.Generic;
	using Base;

	public class PlayersGameSaveContainer : GameSaveContainer<PlayersGameSaveContainer.PlayerData, PlayersGameSaveContainer.StagePart>
	{
		public enum StagePart
		{
			Data,
			Finished
		}

		/// <summary>
		/// Becomes true once SetData has applied metadata and resources and called ProgressStage.
		/// </summary>
		public bool DataStateComplete { get { return Stage > StagePart.Data; } }

		[System.Serializable]
		public class PlayerData
		{
			public int index;
			public StringIntPair[] metadata;
			public StringDoublePair[] resources;
			public StringStringPair[] customData;
			public TaskData[] tasks;
			public int tutorialToggleMask;
			public StringIntPair[] tutorialValues;

			public PlayerData(PlayerGameAgent player)
			{
				index = player.Index;
				player.Metadata.GetDataForSerialization(out metadata);
				player.Resources.GetDataForSerialization(out resources);
				
				var gameDict = new Dictionary<string, string>();
				player.GetCustomDataForSerialization(gameDict);
				customData = gameDict.FromDictionary();
				
				// Player-specific data
				if (player is PlayerHuman ph)
				{
					// Only a PlayerHuman fills tasks and tutorial fields; for other players tasks
					// stays null.
					tasks = new TaskData[ph.Workers.WorkerTasks.Count];
					for (var t = 0; t < tasks.Length; t++)
					{
						tasks[t] = new TaskData(ph.Workers.WorkerTasks[t]);
					}
				
					// Tutorial data
					TutorialManager.GetSerializationData(out tutorialToggleMask, out tutorialValues);
				}
			}
		}
		
		[System.Serializable]
		public class TaskData
		{
			public string id;
			public string target;
			public string type;
			public List<int> workersId = new List<int>();
		
			public TaskData(WorkerActorsManager.WorkerTask task)
			{
				id = task.TaskKey;
				target = task.Room.BuildingID;
				type = task.Type;

				foreach (var worker in task.Workers)
				{
					workersId.Add(worker.Index);
				}
			}
		}

		public override void GatherData()
		{
			// Clearing first keeps repeated gathers from piling up stale entries.
			Elements.Clear();
			
			for (var p = 0; p < PlayersManager.PlayersCount; p++)
			{
				var player = PlayersManager.GetPlayerAgent(p) as PlayerGameAgent;
				// Agents that are not PlayerGameAgent come back as null and are skipped.
				if (player)
				{
					Elements.Add(new PlayerData(player));
				}
			}
		}

		public override IEnumerator SetData()
		{
			while (PlayersManager.PlayersCount == 0) yield return null;	// Wait for players to be initialized
			
			// Players and scoreboard
			foreach (var playerData in Elements)
			{
				var player = PlayersManager.GetPlayerAgent(playerData.index) as PlayerGameAgent;
				if (player == null) continue;
				
				// Metadata
				foreach (var kvp in playerData.metadata)
				{
					// Saved keys overwrite current values; keys absent from the save keep their
					// current values.
					player.Metadata[kvp.key] = kvp.value;
				}

				// Resources
				foreach (var kvp in playerData.resources)
				{
					player.Resources[kvp.key] = kvp.value;
				}
			}

			ProgressStage();
			while (!Worker.FindContainer<ActorsGameSaveContainer>().SpawningStageComplete) yield return null;
			
			foreach (var playerData in Elements)
			{
				// Custom data can refer to actors, so it is applied only after spawning completes.
				if (playerData.customData != null)
				{
					var player = PlayersManager.GetPlayerAgent(playerData.index) as PlayerGameAgent;
					if (player == null) continue;
					
					var dict = playerData.customData.ToDictionary();
					player.ApplyCustomDataForSerialization(dict);
				}
			}
			
			while (!Worker.FindContainer<ActorsGameSaveContainer>().BehavioursStageComplete) yield return null;
			
			// Tasks
			var human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			foreach (var taskData in Elements[0].tasks)
			{
				var target = human.Actors.FindBuildingRoom(taskData.target, true, null);
				
				// Find or create a task
				var task = human.Workers.FindTaskByKey(taskData.id);
				if (task == null)
				{
					// When no task has the saved key, the task-created event is raised and the
					// task is looked up again under the same key.
					Events.Gameplay.Workers.OnTaskCreated.Invoke(target, taskData.type, taskData.id);
					task = human.Workers.FindTaskByKey(taskData.id);
				}
				
				// Assign workers
				foreach (var index in taskData.workersId)
				{
					// Workers that are missing or not ActorHuman are skipped.
					var actor = human.Actors.FindActorByIndex(index) as ActorHuman;
					if (actor)
					{
						task.AssignWorker(actor, true);
					}
				}
			}
			
			// Tutorials
			TutorialManager.SetSerializationData(Elements[0].tutorialToggleMask, Elements[0].tutorialValues);
		}
	}
}
