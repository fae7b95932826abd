/*
 * Groups two upgrade buttons and a lock object into one divided button. It answers availability
 * and upgrading questions by asking both child buttons, and exposes each child's full-size
 * counterpart button.
 */
using UnityEngine.UI;
using UnityEngine;

namespace FieldHospital
{
    public class CUIDivUpgradeButton : MonoBehaviour
    {
        [SerializeField] private CUIUpgradeButton firstUpgrade;
        [SerializeField] private CUIUpgradeButton secondUpgrade;
        [SerializeField] private GameObject lockObject;

        /// <summary>
        /// True as soon as at least one of the two children can be bought.
        /// </summary>
        public bool AvalilableToBuy => firstUpgrade.AvailableToBuy || secondUpgrade.AvailableToBuy;

        /// <summary>
        /// Asks both children to run their own unlock check, one after the other.
        /// </summary>
        public void CheckUnlocked()
        {
            firstUpgrade.IsUnlocked();
            secondUpgrade.IsUnlocked();
        }

        public bool IsUpgrading()
        {
            return firstUpgrade.IsUpgrading() || secondUpgrade.IsUpgrading();
        }

        public CUIUpgradeButton FirstFullButton => firstUpgrade.FullButton;

        public CUIUpgradeButton SecondFullButton => secondUpgrade.FullButton;

    }
}
