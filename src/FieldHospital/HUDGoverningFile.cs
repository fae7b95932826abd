/*
 * Shows the patient file as either an open side or a closed side, with the decision stamp on the
 * closed side. A paper sound plays only when a different patient is assigned.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;
 
namespace FieldHospital
{
    public class HUDGoverningFile : MonoBehaviour, IViewElement<ActorHuman>
    {
        [SerializeField] private GameObject active = null;
        [SerializeField] private GameObject inactive = null;

        [SerializeField] private Image stampOperate = null;
        [SerializeField] private Image stampDeny = null;

        private ActorHuman actor;

        public void UpdateVisuals(ActorHuman actor)
        {
            // Compared before the field is overwritten, so reassigning the same patient stays
            // silent.
            if (actor != this.actor)
                PlayFileSFX();

            this.actor = actor;
            // Implicit bool conversion: a patient opens the file, and null shows the closed side.
            ToggleVisuals(actor);
        }

        public void ToggleVisuals(bool toggle)
        {
            active.SetActive(toggle);
            inactive.SetActive(!toggle);

            // Stamps are recomputed only when showing the closed side; the open side leaves them
            // as they were.
            if (!toggle)
            {
                if (actor)
                {
                    // Positive shows the operate stamp, negative the deny stamp, and 0 neither.
                    int readyOp = (int) actor.GetParam("ready_for_operation");
                    stampOperate.enabled = readyOp > 0;
                    stampDeny.enabled = readyOp < 0;
                }
                else
                {
                    stampOperate.enabled = false;
                    stampDeny.enabled = false;
                }
            }
        }

        private void PlayFileSFX()
        {
            SceneAudioManager.Play2DSound("UI_Governing_BookPaperMove");
        }
    }
}
