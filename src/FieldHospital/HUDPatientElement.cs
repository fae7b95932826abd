/*
 * Pooled row showing a patient's short name and the status of their first healable injury. The
 * status text and colour are refreshed about once per second from that injury's status data.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDPatientElement : MonoBehaviour, IAutoPoolable
    {

        [SerializeField] private TMP_Text patientNameText = null;
        [SerializeField] private TMP_Text patientState = null;

        private ActorStateInjury injury;
        private ActorHuman patient;

        private float rareUpdateTimer = 0;
            
        private void Update()
        {
            rareUpdateTimer += Time.deltaTime;
            if (rareUpdateTimer < 1.0f)
            {
                return;
            }

            RareUpdate();
        }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        public void Initialize(ActorHuman human)
        {
            patient = human;
            // The injury is picked once here, so injuries that appear later are not shown by this
            // row.
            injury = patient.GetFirstHealableState();
            transform.localScale = Vector3.one;
            RefreshPatientInfo();
        }
            
        private void RefreshPatientInfo()
        {
            // Unity's bool check on the patient covers both null and destroyed objects.
            if (!patient)
            {
                return;
            }
            
            patientNameText.SetText(patient.ToStringShort());
            UpdateTimeOfDeath();
        }
        
        private void RareUpdate()
        {
            rareUpdateTimer -= 1.0f;
            UpdateTimeOfDeath();
        }
        
        private void UpdateTimeOfDeath()
        {
            // With no injury or no state, the label keeps whatever it showed last.
            if (injury == null || injury.State == null)
            {
                return;
            }
            
            // The status data gives the language key for the text and the colour, which is
            // adjusted before use.
            injury.GetStatusData(out string window, out Color color); 
            patientState.color = color.Darken(-0.7f);
            patientState.SetText(GameData.Lang[window]);
        }
    }
}
