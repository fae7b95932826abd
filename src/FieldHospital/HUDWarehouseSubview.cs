/*
 * Warehouse subview whose Awake prepares a five-character builder holding "00/00" for the bed
 * counter; its refresh, activate and deactivate hooks do nothing.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDWarehouseSubview : HUDView
    {
        [SerializeField] private TMPro.TMP_Text counterBeds;
        
        private System.Text.StringBuilder _builder;

        public override void Awake()
        {
            base.Awake();

            _builder = new System.Text.StringBuilder(5);
            _builder.Append("00/00");
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnActivate()
        {
        }

        protected override void OnDeactivate()
        {
        }
    }
}
