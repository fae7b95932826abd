/*
 * Sends OnStamp to the WSUIGoverningPatient stamp method that matches the serialized StampType,
 * and plays a 2D sound by event ID whenever PlaySFX is called.
 */
using UnityEngine;

namespace FieldHospital
{
    public class WSUIGoverningAnimationHelper : MonoBehaviour
    {
        [SerializeField]
        private WSUIGoverningPatient manager;
        [SerializeField]
        private StampType type;

        private enum StampType
        {
            Operate,
            Denial,
            Amputation,
        };

        private void Awake()
        {
        }

        /// <summary>
        /// Each StampType has exactly one case; the manager's own checks decide whether the stamp
        /// has any effect.
        /// </summary>
        public void OnStamp()
        {
            switch(type)
            {
                case StampType.Operate:
                    manager.StampOperation();
                    break;
                case StampType.Denial:
                    manager.StampRejection();
                    break;
                case StampType.Amputation:
                    manager.StampAmputation();
                    break;
            }
        }

        public void PlaySFX(string eventID)
        {
            SceneAudioManager.Play2DSound(eventID);
        }
    }
}
