/*
 * Shows an actor's name, age, extra info, description and face in HUD widgets, or hides them all
 * when there is no actor. UpdateVisuals first sets every widget's visibility, then fills the texts
 * and image.
 */
using FieldHospital;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDGoverningBio : MonoBehaviour, IViewElement<ActorHuman>
    {
        [SerializeField] private TMP_Text actorName = null;
        [SerializeField] private TMP_Text actorAge = null;
        [SerializeField] private TMP_Text actorAdditionalInfo = null;
        [SerializeField] private TMP_Text actorDescription = null;
        [SerializeField] private Image actorImage = null;
        [SerializeField] private GameObject mustSave = null;

        private StringBuilderOverseer _ageBuilder;

        private void Awake()
        {
            // Created in Awake, so UpdateVisuals must not run before this object has awoken.
            _ageBuilder = new StringBuilderOverseer("HUD_GOV_ActorAge", true);
        }

        public void UpdateVisuals(ActorHuman actor)
        {
            // The actor converts to bool through Unity's object check, so a null or destroyed
            // actor hides every widget and then returns.
            ToggleVisuals(actor);
            if (!actor) return;

            actorName.SetText(actor.ToStringShort());
            _ageBuilder.SetValue(actor.GetAge(), actorAge);
            actorAdditionalInfo.SetText(actor.AdditionalInfo);
            actorDescription.SetText(actor.Description);
            actorImage.sprite = actor.Face;

            // ToggleVisuals(true) has just shown this marker, so with an actor present it always
            // ends hidden.
            mustSave.SetActive(false);
        }

        public void ToggleVisuals(bool toggle)
        {
            actorName.enabled = toggle;
            actorAge.enabled = toggle;
            actorAdditionalInfo.enabled = toggle;
            actorDescription.enabled = toggle;
            actorImage.enabled = toggle;
            mustSave.SetActive(toggle);
        }
    }
}
