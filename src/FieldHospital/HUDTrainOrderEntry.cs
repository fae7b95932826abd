/*
 * One pooled row of the train order summary, showing an ordered shop row's name, icon, batch count
 * and total cost. The pool gives it its PoolableObject through AssignPoolable.
 */
using System.Text;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Base;

namespace FieldHospital
{
    public class HUDTrainOrderEntry : MonoBehaviour, IAutoPoolable
    {
        [SerializeField]
        TMP_Text name;
        [SerializeField]
        Image icon;
        [SerializeField]
        TMP_Text amount;
        [SerializeField]
        TMP_Text cost;

        StringBuilder _summaryCountBuilder = new StringBuilder("99", 2);
        StringBuilder _summaryCostBuilder = new StringBuilder("99999", 5);

        string _lastLanguage;
        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        public void FillData(HUDShopElement element)
        {
            // A null element makes a blank filler row: all four parts are hidden and nothing else
            // is written, so earlier text remains but is not visible.
            name.gameObject.SetActive(element != null);
            icon.gameObject.SetActive(element != null);
            amount.gameObject.SetActive(element != null);
            cost.gameObject.SetActive(element != null);

            if (element == null) return;
            name.SetText(element.LocalisedName);
            icon.sprite = element.Icon;

            // The numbers are written into builders that are reused, so each fill does not need
            // new strings.
            TextUtility.FillIntToStringBuilder(_summaryCountBuilder, element.PickedCountBatch, -1, -1);
            TextUtility.FillIntToStringBuilder(_summaryCostBuilder, element.TotalCost, -1, -1);

            amount.SetText(_summaryCountBuilder);
            cost.SetText(_summaryCostBuilder);
        }

    }
}
