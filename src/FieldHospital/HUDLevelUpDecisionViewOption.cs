/*
 * Fills one level-up choice card from a prompt's choice info. The header and contents strings are
 * looked up as trait IDs in the ActorTraitManager. The card shows a swap (both found), a removal
 * only, an added trait only, or a localized "do nothing" option. After filling, the card marks
 * itself unlocked, rebuilds its layout and shows itself through Toggle.
 */
using Base;
using Base.GenericEvents;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDLevelUpDecisionViewOption : HUDDecisionViewOption
    {
        [SerializeField] private Image removeIcon = null;
        [SerializeField] private Image traitIcon = null;
        [SerializeField] private GameObject removeOverlay = null;

        public void Setup(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            // Only the remove-only branch turns the overlay back on, so it is reset first to keep
            // an earlier Setup on the same card from leaving it visible.
            removeOverlay.SetActive(false);
            var apply = Singleton<ActorTraitManager>.Instance[info.header];
            var remove = Singleton<ActorTraitManager>.Instance[info.contents];

            // Both traits found: the applied trait supplies the text and main icon, and the
            // removed trait's icon appears in its own frame, the parent of removeIcon.
            if (apply != null && remove != null)
            {
                header.SetText(apply.NameLocalised);
                description.SetText(apply.DescriptionLocalised);
                traitIcon.sprite = apply.Icon;
                removeIcon.sprite = remove.Icon;
                traitIcon.gameObject.SetActive(true);
                removeIcon.transform.parent.gameObject.SetActive(true);
            }
            else if (remove != null)
            {
                header.SetText(remove.NameLocalised);
                description.SetText(remove.DescriptionLocalised);
                traitIcon.sprite = remove.Icon;
                traitIcon.gameObject.SetActive(true);
                removeIcon.transform.parent.gameObject.SetActive(false);
                removeOverlay.SetActive(true);
            }
            else if (apply != null)
            {
                header.SetText(apply.NameLocalised);
                description.SetText(apply.DescriptionLocalised);
                traitIcon.sprite = apply.Icon;
                traitIcon.gameObject.SetActive(true);
                removeIcon.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                header.SetText(GameData.Lang["LevelUp_DoNothing"]);
                description.SetText(GameData.Lang["LevelUp_DoNothingDesc"]);
                traitIcon.gameObject.SetActive(false);
                removeIcon.transform.parent.gameObject.SetActive(false);
            }

            // The marker is active only for the default choice, and its colour is set to white
            // with alpha 0, so it starts fully transparent.
            if (defaultChoiceMarker)
            {
                defaultChoiceMarker.gameObject.SetActive(info.isDefault);
                defaultChoiceMarker.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            }

            Unlocked = true;
            // The layout is rebuilt after the text changes above and before Toggle, so the card is
            // shown at its new size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            Toggle(true);
        }
    }
}
