/*
 * Encodes and decodes references to actors and Bezier splines inside saved FSM data as prefixed
 * strings, and registers the node trees that saved node references are resolved against. An actor
 * becomes "A_owner_index" and a spline becomes "S_name". A list is written as "LACT::" or
 * "LSPLINE::" followed by those tokens joined with underscores, so reading it back splits on
 * underscores and regroups the pieces in threes or twos. Custom data is decoded only once the
 * actors container has finished spawning, and references only once the behaviours container's data
 * stage is done. LevelToLoad must be set before ProcessNodeReferences runs.
 */
namespace FieldHospital
{
	using System.Collections;
	using System.Linq;
	using System.Collections.Generic;
	using Base;
	using FSM;
	using UnityEngine;

	public class FSMGameSaveContainer : FSMGameSaveContainerBase
	{
		public string LevelToLoad { get; set; }

		protected override bool IsCustomDataReady { get { return Worker.FindContainer<ActorsGameSaveContainer>().SpawningStageComplete; } }
		protected override bool IsReadyForReferenceDeserialization { get { return Worker.FindContainer<BehavioursGameSaveContainer>().DataStageComplete; } }

		/// <summary>
		/// A string that starts with neither "A_" nor "S_" decodes to null.
		/// </summary>
		protected override object DecodeCustomDataString(string data)
		{
			if (data.StartsWith("A_"))
			{
				return GetActorFromCustomData(data);
			}
			
			if (data.StartsWith("S_"))
			{
				return GetBezierFromCustomData(data);
			}

			return null;
		}

		/// <summary>
		/// Integer custom data never carries a reference here, so it always decodes to null.
		/// </summary>
		protected override object DecodeCustomDataInt(int data)
		{
			return null;
		}
		
		protected override bool TryDeserializeList(string rawData, out IList list)
		{
			// List of actors
			if (base.TryDeserializeList(rawData, out list)) return true;
			
			// The base class gets the first chance at the list; only lists it rejects reach these
			// prefixes.
			if (rawData.StartsWith("LACT::"))
			{
				rawData = rawData.Substring(6);
				var split = rawData.Split('_');
				var actors = new List<Actor>(split.Length / 3);
				// Example: after the prefix is stripped, "A_0_5_A_1_7" splits into six pieces and
				// is regrouped as "A_0_5" and "A_1_7"; leftover pieces that do not fill a group of
				// three are dropped.
				for (var i = 0; i + 2 < split.Length; i += 3)
				{
					actors.Add(GetActorFromCustomData(split[i] + "_" + split[i + 1] + "_" + split[i + 2]));
				}
				list = actors;
				return true;
			}
			
			// List of splines
			if (rawData.StartsWith("LSPLINE::"))
			{
				rawData = rawData.Substring(9);
				var split = rawData.Split('_');
				var splines = new List<BezierSpline>(split.Length / 2);
				// Pieces are regrouped in pairs, so "S_a_S_b" gives "S_a" and "S_b".
				for (var i = 0; i + 1 < split.Length; i += 2)
				{
					splines.Add(GetBezierFromCustomData(split[i] + "_" + split[i + 1]));
				}
				list = splines;
				return true;
			}
			
			return false;
		}
		
		protected override bool TrySerializeList(IList list, out string rawData)
		{
			// List of actors
			if (base.TrySerializeList(list, out rawData)) return true;

			if (list is List<Actor> actors)
			{
				rawData = "LACT::" + string.Join("_", actors.Select(SerializeActor));
				return true;
			}
			
			// List of splines
			if (list is List<BezierSpline> splines)
			{
				rawData = "LSPLINE::" + string.Join("_", splines.Select(SerializeBezier));
				return true;
			}

			return false;
		}

		private Actor GetActorFromCustomData(string rawData)
		{
			var split = rawData.Split('_');
			// A token that does not have exactly three parts decodes to null.
			if (split.Length != 3) return null;

			// A failed parse leaves 0, so an unreadable owner or id resolves as player 0 or actor
			// 0.
			int.TryParse(split[1], out var owner);
			int.TryParse(split[2], out var id);

			// An owner of -1 marks a null actor; the error names the element being checked when
			// _lastIDChecked is a valid index into Elements.
			if (owner == -1)
			{
				if (_lastIDChecked > -1 && _lastIDChecked < Elements.Count)
				{
					Debug.LogError($"Null actor found in {Elements[_lastIDChecked].nod} - actor id {id}");

				}
				else
				{
					Debug.LogError($"Null actor found - id {id}");
				}

				return null;
			}

			return (PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent).Actors.FindActorByIndex(id, false);
		}
		
		private BezierSpline GetBezierFromCustomData(string rawData)
		{
			var split = rawData.Split('_');
			if (split.Length != 2) return null;

			// The second part of the token is the spline's serialization name.
			return MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(split[1], true);
		}

		protected override StringStringPair[] ProcessCustomDataStrings(Dictionary<string, object> data)
		{
			var processedDict = new Dictionary<string, string>();
			foreach (var kvp in data)
			{
				// Null or destroyed actors and splines fail the Unity bool check, and values of
				// any other type are not written out.
				if (kvp.Value is Actor actor && actor)
				{
					processedDict[kvp.Key] = SerializeActor(actor);
				}
				else if (kvp.Value is BezierSpline spline && spline)
				{
					processedDict[kvp.Key] = SerializeBezier(spline);
				}
			}

			return processedDict.FromDictionary();
		}

		protected override StringIntPair[] ProcessCustomDataInts(Dictionary<string, object> data)
		{
			return new StringIntPair[0];
		}

		private string SerializeActor(Actor actor)
		{
			return $"A_{actor.Owner}_{actor.Index}";
		}
		
		private string SerializeBezier(BezierSpline spline)
		{
			return $"S_{spline.SerializationName}";
		}

		protected override void ProcessNodeReferences()
		{
			// The level tree is registered with a null path, events under "FSM_Event" and custom
			// managers under "Custom_Node", all into the same _nodeReferences.
			var level = Resources.Load<ScriptableParentNode>("Levels/" + LevelToLoad).GetNode();
			level.SetSerializationPath(null, _nodeReferences);

			foreach (var eventNode in Resources.LoadAll<GameEventFSMObject>("Events"))
			{
				eventNode.FSM.GetNode().SetSerializationPath("FSM_Event", _nodeReferences);
			}
			
			foreach (var customManagers in Resources.LoadAll<ScriptableParentNode>("CustomNodeManagers"))
			{
				customManagers.GetNode().SetSerializationPath("Custom_Node", _nodeReferences);
			}

			MonoSingleton<GameFlowManager>.Instance.SetLeverAfterLoad(LevelToLoad);
		}
	}
}
