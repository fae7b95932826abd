/*
 * Pooled row for one running operation. It shows the patient's name and, about once per second,
 * either an emergency indicator or a progress bar with a percentage. Clicking the row while an
 * emergency is pending opens that operation's emergency prompt.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDOperationEventElement : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private TMP_Text patientName = null;
        [SerializeField] private TMP_Text emergencyIndicator = null;
        [SerializeField] private TMP_Text progressText = null;
        [SerializeField] private Slider progressSlider = null;

        private AIBehaviourOperate operation;
        /// <summary>
        /// The template is overwritten in place. The progress digits go into positions 0 to 2,
        /// ahead of the "%".
        /// </summary>
        private readonly StringBuilder progressBuilder = new StringBuilder("100%");

        private float rareUpdateTimer = 0;

        /// <summary>
        /// False until Initialize assigns an operation.
        /// </summary>
        public bool IsEmergency => operation != null && operation.EmergencyPending;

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
        
        public void Initialize(AIBehaviourOperate operation)
        {
            this.operation = operation;
            RefreshOperationInfo();
            // The scale is set to one after the list has parented this pooled element under its
            // content.
            transform.localScale = Vector3.one;
        }

        private void RefreshOperationInfo()
        {
            patientName.SetText(operation.Patient.FirstName + " " + operation.Patient.LastName);
            UpdateOperationProgress();
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        private void RareUpdate()
        {
            rareUpdateTimer -= 1.0f;
            UpdateOperationProgress();
        }

        private void UpdateOperationProgress()
        {
            // The emergency indicator and the progress bar's parent are shown one at a time, never
            // both.
            emergencyIndicator.gameObject.SetActive(operation.EmergencyPending);
            progressSlider.transform.parent.gameObject.SetActive(!operation.EmergencyPending);
            if (IsEmergency)
            {
                return;
            }

            // The progress fraction is truncated after scaling. For example, 0.372 is written as
            // 37, while the slider gets the raw fraction.
            TextUtility.FillIntToStringBuilder(progressBuilder, (int)(operation.PercentProgress * 100), 0, 2);
            progressText.SetText(progressBuilder);
            progressSlider.value = operation.PercentProgress;
        }

        public void OnClick()
        {
            if (operation.EmergencyPending)
            {
                operation.InvokeEmergencyPrompt();
            }
        }
    }
}
