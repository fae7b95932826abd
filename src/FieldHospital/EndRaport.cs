/*
 * Fills the end-of-run report panel with the player's name and three counts read from TempData:
 * deaths, healed patients and additional civilians. One reused StringBuilder carries each count to
 * its label, so each fill must be followed by its own SetText before the builder is filled again
 * for the next count.
 */
using System.Text;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class EndRaport : MonoBehaviour
    {
        [SerializeField] protected Text playerName;
        [SerializeField] protected TMP_Text patientSaved;
        [SerializeField] protected TMP_Text patientDied;
        [SerializeField] protected TMP_Text civilians;

        /// <summary>
        /// Shared buffer for all three counts, created with three characters of starting content
        /// and a capacity of three.
        /// </summary>
        protected StringBuilder valueBuilder = new StringBuilder("999", 3);
        
        public void LoadReport()
        {
            playerName.text = GameManager.GetPlayerName();
            
            // The stored number is cast to int, so any fractional part is dropped before
            // formatting.
            Base.TextUtility.FillIntToStringBuilder(valueBuilder,
                (int)TempData.GetNumber("sum_deaths"), -1, -1, false, ' ');
            
            patientDied.SetText(valueBuilder);
            
            Base.TextUtility.FillIntToStringBuilder(valueBuilder,
                (int)TempData.GetNumber("sum_healed"), -1, -1, false, ' ');
            
            patientSaved.SetText(valueBuilder);
            
            Base.TextUtility.FillIntToStringBuilder(valueBuilder,
                (int)TempData.GetNumber("additionalCivilian"), -1, -1, false, ' ');
            
            civilians.SetText(valueBuilder);
        }
    }
}
