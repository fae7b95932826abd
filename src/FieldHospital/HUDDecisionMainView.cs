/*
 * A HUD view opened and closed by a toggle. With a gamepad in use and any view already current,
 * the toggle is ignored. When requireWounded is set, the view opens only if player 0 has wounded
 * awaiting a decision.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDDecisionMainView : HUDView
	{
		/// <summary>
		/// True when a HUDGoverningView is current, not when this view is.
		/// </summary>
		public static bool IsActive => Current is HUDGoverningView;

		[SerializeField]
		private bool requireWounded;

		public override void Initialize()
		{
			base.Initialize();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		private void HandleHideHUD(bool state)
		{
			if (gameObject.activeSelf)
				Deactivate();
		}

		protected override void OnRefresh()
		{
		}

		private void HandleToggleView()
        {
			if(PlayerAgentBase.GamepadInUse && Current != null)
            {
				return;
            }

			if (Current == this)
			{
				Deactivate();
			}
			else
			{
				bool anyWoundedRequireDecision = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.AnyWoundedRequireDecision();

				if (requireWounded && anyWoundedRequireDecision == false)
                {
					return;
                }

				Activate();
			}
		}

		protected override void OnActivate()
		{
		}

		protected override void OnDeactivate()
		{
		}
	}
}
