/*
 * Barracks building view that rebuilds its soldier list lazily. Activation sets a refresh flag,
 * and OnRefresh rebuilds only while subview 0 is shown and the flag is set. The flag is cleared at
 * the start of the rebuild, so it runs once per activation. The list gathers soldiers in the
 * worker slots of this building and of every poi building the owner has.
 */
using System.Collections.Generic;

using Base;

using _System = System.Object;
using _UnityObject = UnityEngine.Object;

namespace FieldHospital
{
    public class HUDBarracksView : HUDBuildingView
    {
        /// <summary>
        /// Exposes the base building under the same name.
        /// </summary>
        public new ActorBuilding Building { get { return base.Building; } }

        private bool needRefreshSoldiersList;

        #region HUD Overrides

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void OnRefresh()
        {
            if (_activeSubView == 0)
            {
                if (needRefreshSoldiersList)
                {
                    UpdateSoldierList();
                }
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            needRefreshSoldiersList = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
        }

        #endregion

        #region Buttons and Actions

        private void UpdateSoldierList()
        {
            needRefreshSoldiersList = false;

            var soldiers = GetSubView(0) as HUDPersonelListSubView;

            soldiers.ScrollView.ClearContents(true);

            var personel = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // A pooled list collects soldiers from this building, then from each poi building
            // below.
            Building.Holder.FetchActorsInsideWithJob("soldier", ref personel, SlotType.Worker, true);

            var playerAgent = PlayersManager.GetPlayerAgent(Building.Owner) as PlayerHuman;
            var outpostsContainer = new List<ActorBuilding>();
            playerAgent.Actors.GetAllBuildings(ref outpostsContainer, "poi");

            for (int i = 0; i < outpostsContainer.Count; i++)
            {
                outpostsContainer[i].Holder.FetchActorsInsideWithJob("soldier", ref personel, SlotType.Worker, false);
            }

            soldiers.AssignPersonel(personel);

            // The list goes back to the generic pool straight after AssignPersonel, so later pool
            // requests can hand it out again.
            ObjectPool.ReturnToGenericPool(personel);
        }

        #endregion
    }
}
