/*
 * Scrolls a credits list up through a viewport and returns to the parent view once the list has
 * passed. Awake has each company build its credit entries from the shared config. OnActivate parks
 * the content below the view and disables its layout group. Update then re-enables the layout on
 * its second frame, fades the canvas in and moves the content every frame. Speed is either normal
 * or maxSpeed: it is set while the credits-scroll action is held, or flipped by ChangeSpeed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using static UnityEngine.InputSystem.InputAction;
using Base;
using System.Collections.Generic;

namespace FieldHospital
{
	public class HUDCredits : HUDView
	{
		[SerializeField]
		private RectTransform viewPort;

		[SerializeField]
		private RectTransform content;

		[SerializeField]
		private RectMask2D mask;

		[SerializeField]
		private float sctrollSpeed;

		[SerializeField]
		private List<CreditsCompany> companies;

		[SerializeField]
		private CreditsConfig creditsConfig;

		[SerializeField]
		private CanvasGroup canvasGroup;

		[SerializeField]
		private bool isEndView;

		/// <summary>
		/// Screen height relative to 1080, so a 2160-pixel screen gives 2; scaling by it keeps the
		/// scroll distance per second the same at every resolution.
		/// </summary>
		private float ScreenScale => Screen.height / 1080f;

		public override void Awake()
		{
			base.Awake();
			foreach (CreditsCompany company in companies)
			{
				company.GenerateCreditsCategory(creditsConfig);
			}
		}

		protected override void OnActivate()
		{
			// The start y is half the screen in 1080-based units, which comes to about -540 at any
			// height: for a 2160-pixel screen, 2160 / 2 / 2 = 540.
			content.localPosition = new Vector2(content.localPosition.x, -Screen.height / 2 / ScreenScale);
			_queueRebuild = 2;
			content.GetComponent<LayoutGroup>().enabled = false;
		}

		[SerializeField]
		private Image speedMarker;

		[SerializeField]
		private Sprite standardSpeed;

		[SerializeField]
		private Sprite speedUp;

		[SerializeField]
		private float maxSpeed = 4f;

		private float speedModifier = 1f;

		private bool isSpeedUp;

		private void OnEnable()
		{
			isSpeedUp = false;
			SetSpeedMod(1f);
			Events.UI.Input.OnAction += OnChangeScrollSpeed;
			canvasGroup.alpha = 0;
		}

		private void OnDisable()
		{
			Events.UI.Input.OnAction -= OnChangeScrollSpeed;
		}

		protected override void OnDeactivate() { }

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		protected override void OnRefresh()
		{
		}

		private int _queueRebuild;
		protected override void Update ()
		{
			base.Update();
			// Counts down from the 2 set in OnActivate, so the layout group is turned back on
			// once, in the second Update. Later frames go below zero and skip it.
			if (--_queueRebuild == 0) content.GetComponent<LayoutGroup>().enabled = true;

			if (canvasGroup.alpha < 1) canvasGroup.alpha += 0.005f;

			content.position += Vector3.up * Time.deltaTime * sctrollSpeed * ScreenScale * speedModifier;

			if (content.position.y - viewPort.GetWorldRect().height >= content.GetWorldRect().height)
			{
				BackToSubViewParent();
			}
		}

		public void SetSpeedMod(float mod)
		{
			speedModifier = mod;
			if (speedMarker) speedMarker.sprite = mod == 1f ? standardSpeed : speedUp;
			isSpeedUp = mod == 1f ? false : true;
		}

		public void ChangeSpeed()
		{
			isSpeedUp = !isSpeedUp;
			if (isSpeedUp)
			{
				SetSpeedMod(maxSpeed);
			}
			else
			{
				SetSpeedMod(1f);
			}
		}

		private void OnChangeScrollSpeed(string name, CallbackContext context)
		{
			if (name != "OnScrollCredits")
			{
				return;
			}

			if (context.performed)
			{
				SetSpeedMod(maxSpeed);
			}
			else if (context.canceled)
			{
				SetSpeedMod(1f);
			}
		}

		public override bool TryInvokeInput(string type, CallbackContext context)
		{
			if (context.performed)
			{
				if (type == INPT_Cancel && isEndView)
				{
					Deactivate();
					return true;
				}
				return base.TryInvokeInput(type, context);
			}

			return false;
		}
    }
}
