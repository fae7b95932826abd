/*
 * Shows the stock and the reserved amount of a ward's medicine on the admission table.
 * OnWardChange swaps the background to the first material listed for the ward and reads player 0's
 * stock of that ward's medicine. It then fetches the reserved amount from AdmissionTableManager,
 * keeps it in Reserved, and colours the reserved text by comparing the two numbers.
 */
using System.Text;
using UnityEngine;

namespace FieldHospital
{
    public class AdmissionResourceDisplay : MonoBehaviour
    {
        [SerializeField] private MeshRenderer background;
        [SerializeField] private PerWardMaterial[] materials;
        [SerializeField] private TMPro.TMP_Text totalResources;
        [SerializeField] private TMPro.TMP_Text usedResources;
        [SerializeField] private Color standardColor = Color.white;
        [SerializeField] private Color overuseColor = Color.red;
        /// <summary>
        /// One builder is reused for both numbers and refilled by FillIntToStringBuilder before
        /// each SetText.
        /// </summary>
        private StringBuilder _builder = new("999", 3);

        public int Reserved { get; private set; }

        public void OnWardChange(string ward)
        {
            // If no entry matches the ward, the current material stays.
            foreach (PerWardMaterial mat in materials) {
                if (mat.ward == ward) {
                    background.material = mat.material;
                    break;
                }
            }

            PlayerHuman player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            string medicineName = AIBehaviourOperate.GetMedicineForInjuryType(ward);
            int resourceCount = (int)player.Resources[medicineName];
            Base.TextUtility.FillIntToStringBuilder(_builder, resourceCount);
            totalResources.SetText(_builder);

            Reserved = AdmissionTableManager.Instance.GetReservedMedicine(ward);
            Base.TextUtility.FillIntToStringBuilder(_builder, Reserved);
            usedResources.SetText(_builder);
            // Example: stock 4 and reserved 5 shows the overuse colour; reserved 4 against stock 4
            // stays standard.
            usedResources.color = Reserved > resourceCount ? overuseColor : standardColor;
        }

        [System.Serializable]
        public struct PerWardMaterial
        {
            public string ward;
            public Material material;
        }
    }
}
