/*
 * Forces the camera into a state chosen per node by its stored EnumValue, then ends. The interior
 * and map choices switch the custom camera state by name, and None clears it through the empty
 * name. City and Trench instead clear the custom state and apply camera bounds 0 and 1.
 */
using System;
using Base;
using FSM;

namespace FieldHospital
{
	public class ForceCameraStateNode : ActionNode
	{
		public ForceCameraStateNode(NodeData data) : base(data)
		{
			this.enumValue = (ForceCameraStateNode.State)data.GetInt("EnumValue");
		}

		public override void Begin()
		{
			base.Begin();
			switch (this.enumValue)
			{
			case ForceCameraStateNode.State.None:
				this.TryOpenCameraState("");
				break;
			case ForceCameraStateNode.State.AdmissionInterior:
				this.TryOpenCameraState("AdmissionInterior");
				break;
			case ForceCameraStateNode.State.GlobalMap:
				this.TryOpenCameraState("GlobalMap");
				break;
			case ForceCameraStateNode.State.City:
				this.TryApplyCameraBounds(0);
				break;
			case ForceCameraStateNode.State.Trench:
				this.TryApplyCameraBounds(1);
				break;
			case ForceCameraStateNode.State.SendingSoldiers:
				this.TryOpenCameraState("RehabInterior");
				break;
			}
			this.End();
		}

		private void TryOpenCameraState(string state)
		{
			// Returning early when the camera is already in the requested state keeps a repeated
			// request from calling ToggleCustomState again.
			if (RTSCamera.CurrentCustomState == state)
			{
				return;
			}
			RTSCamera.ToggleCustomState(state);
		}

		private void TryApplyCameraBounds(int index)
		{
			// An index past the configured bounds does nothing at all, and the custom state is
			// left as it was.
			if (index >= RTSCamera.BoundsCount)
			{
				return;
			}
			RTSCamera.ToggleCustomState("");
			RTSCamera.ApplyCameraBounds(index);
		}

		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}

		private static Type EnumPicker
		{
			get
			{
				return typeof(ForceCameraStateNode.State);
			}
		}

		private ForceCameraStateNode.State enumValue;

		private enum State
		{
			None,
			AdmissionInterior,
			GlobalMap,
			City,
			Trench,
			SendingSoldiers
		}
	}
}
