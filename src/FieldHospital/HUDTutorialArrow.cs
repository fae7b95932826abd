/*
 * A singleton HUD arrow that follows a target transform every frame and can show a localized
 * prompt with an optional image. PointAt is the static entry point, and a null target hides the
 * whole object. The object starts hidden. While the prompt is visible, it is moved to one of four
 * corner anchors depending on which quadrant the arrow sits in.
 */
namespace FieldHospital
{
	using Base;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	public class HUDTutorialArrow : MonoSingleton<HUDTutorialArrow>
	{
		[SerializeField] private RectTransform arrowTransform;
		[SerializeField] private Transform promptParent;
		[SerializeField] private Image arrowImage;
		[SerializeField] private Image promptImage;
		[SerializeField] private TMP_Text promptText;

		[SerializeField] private RectTransform promptTopLeftPos;
		[SerializeField] private RectTransform promptBottomLeftPos;
		[SerializeField] private RectTransform promptTopRightPos;
		[SerializeField] private RectTransform promptBottomRightPos;

		private Transform _lastTarget;

		private void Start()
		{
			gameObject.SetActive(false);
		}

		private void Update()
		{
			if (_lastTarget != null)
			{
				// The arrow's position is copied from the target every frame.
				arrowTransform.position = _lastTarget.position;

				if (promptParent.gameObject.activeSelf)
				{
					RepositionPrompt();
				}
			}
		}

		/// <summary>
		/// The prompt is a key into GameData.Lang, not display text. An empty prompt hides the
		/// prompt box, and showArrow false keeps tracking the target but hides the arrow image.
		/// </summary>
		public static void PointAt(Transform transform, bool showArrow = true, string prompt = "", Sprite image = null)
		{
			// May be null when running tests
			if (Instance == null) return;
			
			Instance._lastTarget = transform;
			Instance.arrowImage.enabled = showArrow;
			
			if (transform == null)
			{
				Instance.gameObject.SetActive(false);
			}
			else
			{
				Instance.gameObject.SetActive(true);
			}

			if (string.IsNullOrEmpty(prompt))
			{
				Instance.promptParent.gameObject.SetActive(false);
			}
			else
			{
				Instance.promptParent.gameObject.SetActive(true);
				Instance.promptText.SetText(GameData.Lang[prompt]);

				if (image != null)
				{
					Instance.promptImage.gameObject.SetActive(true);
					Instance.promptImage.sprite = image;
				}
				else
				{
					Instance.promptImage.gameObject.SetActive(false);
				}
			}
		}

		private void RepositionPrompt()
		{
			var pos = arrowTransform.anchoredPosition;
			// Quadrant is decided by the sign of the anchored position. Example: (-100, 50) counts
			// as left and not top, so the prompt goes to the bottom-left anchor.
			var isOnLeft = pos.x < 0;
			var isOnTop = pos.y < 0;

			if (isOnLeft && isOnTop)
			{
				promptParent.SetParent(promptTopLeftPos);
			}
			else if (!isOnLeft && isOnTop)
			{
				promptParent.SetParent(promptTopRightPos);
			}
			else if (isOnLeft && !isOnTop)
			{
				promptParent.SetParent(promptBottomLeftPos);
			}
			else
			{
				promptParent.SetParent(promptBottomRightPos);
			}

			promptParent.LocalReset();
		}
	}
}
