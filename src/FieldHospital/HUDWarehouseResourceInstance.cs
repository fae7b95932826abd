/*
 * Shows one resource's amount and storage cap as amount/cap. It refreshes on the player's change
 * events for that resource, when a building upgrade finishes, on enable, and once the first player
 * exists. With a frame image set, it only switches the frame sprite when the amount is below a
 * tenth of the cap. Without one, it colors the text and toggles the empty and full labels. Each
 * refresh copies target straight into current.
 */
using System;
using System.Collections;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDWarehouseResourceInstance : MonoBehaviour
    {
        [SerializeField, GameDataSheetKey("TEC_Game_Resources")] private string resource;
        [SerializeField] private TMP_Text text;
        [SerializeField] private TMP_Text emptyText;
        [SerializeField] private TMP_Text fullText;
        [SerializeField] private Color fullColor;
        [SerializeField] private Color emptyColor;
        [SerializeField] private Color normalColor;
        [SerializeField] private Image frame;
        [SerializeField] private Sprite frameRegular;
        [SerializeField] private Sprite frameFewResources;

        private StringBuilder builder;
        private int current;
        private int currentMax;
        private int digits;
        private int target;
        private int targetMax;

        private void Awake()
        {
            // Subscribed in Awake and dropped in OnDestroy, so events still arrive while the
            // object is disabled. The handlers check activeSelf instead.
            Events.Player.State.OnResourceChange.Subscribe(resource, OnResourceStateChange);
            Events.Building.Upgrade.OnFinish.Subscribe(OnBuildingChanged);
            digits = Base.MathUtility.CountDigits(99999);
            // Room for two numbers and a slash: the amount at 0 to digits - 1, the slash at
            // digits, and the cap from digits + 1 to digits * 2.
            builder = new StringBuilder(digits * 2 + 1);
            builder.Append("99999/99999");
            if (emptyText != null)
                emptyText.color = emptyColor;
            if (fullText != null)
                fullText.color = fullColor;
        }

        private IEnumerator Start()
        {
            yield return new WaitUntil(() => PlayersManager.PlayersCount > 0);

            OnResourceStateChange(resource);
        }

        private void Update()
        {
            if (current == target) return;
            RefreshAmount();
        }

        private void OnEnable()
        {
            if (PlayersManager.PlayersCount > 0)
            {
                OnResourceStateChange(resource);
            }
        }

        private void OnDestroy()
        {
            
            Events.Player.State.OnResourceChange.Unsubscribe(resource, OnResourceStateChange);
            Events.Building.Upgrade.OnFinish.Unsubscribe(OnBuildingChanged);
        }

        private void OnBuildingChanged()
        {
            if (gameObject.activeSelf)
            {
                OnResourceStateChange(resource);
            }
        }

        private void OnResourceStateChange(string resource)
        {
            // activeSelf reflects only this object's own flag, not whether a parent is disabled.
            if (gameObject.activeSelf == false) return;
            var agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            // Amount and cap are cast to int, so any fraction is dropped.
            target = (int)agent.Resources.GetAmount(resource);
            targetMax = (int)agent.Resources.GetCurrentCap(resource);

            RefreshAmount();
        }

        private void RefreshAmount()
        {
            current = target;
            currentMax = targetMax;


            builder.FillIntToStringBuilder(current, 0, digits - 1);
            builder.FillIntToStringBuilder(currentMax, digits + 1, digits * 2, true);
            text.SetText(builder);
            if (frame)
            {
                // Uses integer division: with a cap of 250 the threshold is 25, so an amount of 24
                // shows the low-resource frame. The return skips the color and label logic.
                frame.sprite = current < (currentMax / 10) ? frameFewResources : frameRegular;
                return;
            }
            else if (current == 0)
            {
                text.color = emptyColor;
                if (fullText != null)
                    fullText.gameObject.SetActive(false);
                if (emptyText != null)
                    emptyText.gameObject.SetActive(true);
            }
            else if (currentMax == current)
            {
                // Empty is tested first, so a cap of 0 with an amount of 0 shows as empty rather
                // than full.
                text.color = fullColor;
                if (fullText != null)
                    fullText.gameObject.SetActive(true);
                if (emptyText != null)
                    emptyText.gameObject.SetActive(false);
            }
            else
            {
                text.color = normalColor;
                if (fullText != null)
                    fullText.gameObject.SetActive(false);
                if (emptyText != null)
                    emptyText.gameObject.SetActive(false);
            }
        }
    }
}
