/*
 * Barracks soldier list subview: activation calls ReloadSoldiersList, which takes a List<Actor>
 * from the generic object pool, and deactivation does nothing.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Base;

using _System = System.Object;
using static UnityEngine.Object;

namespace FieldHospital
{
    public class HUDBarracksSoldierSubview : HUDPersonelListSubView
    {
        #region HUD Overrides

        protected override void OnActivate()
        {
            ReloadSoldiersList();
        }

        protected override void OnDeactivate()
        {

        }

        #endregion

        private void ReloadSoldiersList()
        {
            var soldiers = ObjectPool.GetFromGenericPool<List<Actor>>();
        }
    }
}
