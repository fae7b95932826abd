/*
 * Clears the first player's selection and moves the camera to a chosen place with the given
 * rotation and zoom, then ends. The target is picked in order: a linked building instance first,
 * then a named event position, then a building found by name.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class ResetCameraOnNode : ActionNode
	{
		public ResetCameraOnNode(NodeData data) : base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			string eventPos = this.GetLinkedString("eventPos");
			string buildingName = this.GetLinkedString("building");
			float rotation = this.GetLinkedNumber("rotation");
			float zoom = this.GetLinkedNumber("zoom");
			ActorBuilding actorBuilding = this.GetLinkedObject("buildingInstance") as ActorBuilding;
			PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			playerHuman.Selection.ClearSelection();
			// Only the first input that is set is tried. A non-empty eventPos that finds no
			// position moves nothing, and the building name is not tried.
			if (actorBuilding)
			{
				RTSCamera.TeleportTo(actorBuilding.transform.position, rotation, zoom, true);
			}
			else if (!string.IsNullOrEmpty(eventPos))
			{
				EventPosition position = EventPosition.GetPosition(eventPos, false);
				// These checks use Unity's object truth test, so destroyed objects count as
				// missing.
				if (position)
				{
					RTSCamera.TeleportTo(position.transform.position, rotation, zoom, true);
					if (position.CutsceneCamera != null)
					{
						// Besides teleporting, an event position that has a cutscene camera also
						// switches that camera on.
						position.CutsceneCamera.SetEnabled(true, true);
					}
				}
			}
			else if (!string.IsNullOrEmpty(buildingName))
			{
				ActorBuilding foundBuilding = playerHuman.Actors.FindBuilding(buildingName, "", 0);
				if (foundBuilding)
				{
					RTSCamera.TeleportTo(foundBuilding.transform.position, rotation, zoom, true);
				}
			}
			this.End();
		}

		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("eventPos", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("building", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("buildingInstance", typeof(ActorBuilding)));
				list.Add(new KeyValuePair<string, Type>("rotation", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("zoom", typeof(float)));
				return list;
			}
		}
	}
}
