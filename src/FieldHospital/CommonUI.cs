using FMODUnity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
/// <summary>
/// Hosts the views selected by string key. The game is paused while this view is active, and camera
/// panning and rotation are blocked while it is current.
/// </summary>
public class CommonUI : HUDView
{
	[System.Serializable]
	struct CommonUIData
	{
		public string key;
		public HUDView value;
		public HUDButton button;
	}

	[SerializeField] CommonUIData[] config;

	[SerializeField] Image subviewIcon;

	protected override bool RememberCaller => true;
	public override bool BlocksRadials => true;
	protected override bool ShouldActivateDefaultSubview => false;

	public override void Initialize()
	{
		base.Initialize();
		// Every subscription made here must have a matching removal in OnDestroy.
		Events.UI.Other.OnCallCUI += OnCUIToggle;
		Events.UI.Other.OnCloseCUI += OnCUIClose;
		Events.UI.Other.OnCallCUIChildview += OnCUIChildviewToggle;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		Events.UI.Other.OnCallCUI -= OnCUIToggle;
		Events.UI.Other.OnCloseCUI -= OnCUIClose;
		Events.UI.Other.OnCallCUIChildview -= OnCUIChildviewToggle;
	}

	protected override void OnRefresh()
	{
	}

	protected override void OnActivate()
	{
		Events.UI.Other.OnCUIToggle.Invoke(true);
		// Paired with the Unpause in OnDeactivate under the same PauseType.
		Base.GameSpeedManager.Pause(Base.GameSpeedManager.PauseType.CommonUI, false);
	}

	protected override void OnDeactivate()
	{
		Events.UI.Other.OnCUIToggle.Invoke(false);
		Base.GameSpeedManager.Unpause(Base.GameSpeedManager.PauseType.CommonUI);
	}

	public override void OnBecomeCurrent()
	{
		base.OnBecomeCurrent();
		Base.CameraMainControls.PanningBlocked = true;
		Base.CameraMainControls.RotationBlocked = true;
	}

	public override void OnStopBeingCurrent()
	{
		base.OnStopBeingCurrent();
		Base.CameraMainControls.PanningBlocked = false;
		Base.CameraMainControls.RotationBlocked = false;
	}

	public void ExitView()
	{
		// While the upgrades view is assigning a worker, exiting only cancels the assignment and
		// the view stays open.
		if (ActiveSubview is CUIUpgrades { PlayerAssigningWorker: true } upgrades)
		{
			upgrades.CancelAssigningWorker();
		}
		else
		{
			Deactivate();
		}
	}

	public override void OnCancel(InputAction.CallbackContext context)
	{
		if (ActiveSubview is CUIUpgrades { PlayerAssigningWorker: true } upgrades)
		{
			// Input System callbacks also arrive for the started and canceled phases. Acting on
			// performed cancels once per press.
			if (context.performed)
			{
				upgrades.CancelAssigningWorker();
			}
		}
		else
		{
			base.OnCancel(context);
		}
	}

	public override void ActivateSubView(int index, bool force = false)
	{
		base.ActivateSubView(index, force);
		// The same index is used for the base subview list and for config, so both must be in the
		// same order. If no icon is found, the previous icon stays.
		Sprite icon = IconContainer.FindIcon(config[index].key);
		if (icon)
		{
			subviewIcon.sprite = icon;
		}

		for (int i=0; i<config.Length; i++)
		{
			config[i].button.SetActivityVisuals(i == index);
		}
	}

	private void OnCUIToggle(string id)
	{
		HUDView selected = FindCUI(id);
		// Calling the key already shown while this view is current closes the view. Any other call
		// opens it on that subview.
		if (HUDView.Current == this && ActiveSubview == selected)
		{
			Deactivate();
		}
		else
		{
			Activate();
			ForceActivateSubview(FindCUI(id));
		}
	}

	private void OnCUIChildviewToggle(string id, string childID)
	{
		OnCUIToggle(id);
		ActiveSubview.ActivateSubView(childID);
	}

	private void OnCUIClose()
	{
		Deactivate();
	}

	private HUDView FindCUI(string id)
	{
		foreach (CommonUIData element in config)
		{
			if (element.key == id)
			{
				return element.value;
			}
		}

		// An unknown key falls back to the first entry, so config must not be empty.
		return config[0].value;
	}
}
}
