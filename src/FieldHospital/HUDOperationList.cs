/*
 * Lists up to five operations running in the building shown by the parent view's sub-view. The
 * list is rebuilt on enable and whenever an actor enters or leaves that building's holder. Rows
 * come from an object pool and are returned before each rebuild and on destroy. Operations are
 * gathered from the doctors' current behaviours into a set, so several doctors on one operation
 * produce a single row. Emergency rows are moved to the top.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDOperationList : MonoBehaviour
    {
        [SerializeField] private HUDView parentBuildingView = null;
        [SerializeField] private string elementPool = null;
        [SerializeField] private Transform content = null;

        private List<HUDOperationEventElement> hudOperationEventList;
        private const int MaxPatientListCount = 5;
        private List<KeyValuePair<ActorHuman, int>> woundedList;

        private ActorBuilding Building
        {
            get
            {
                // Resolved on every access, so it follows whichever building the parent view's
                // sub-parent currently holds. It is null when there is no sub-parent.
                return parentBuildingView.SubParent != null ? (parentBuildingView.SubParent as HUDBuildingCommonView).Building : null;
            }
        }

        private void Awake()
        {
            hudOperationEventList = new List<HUDOperationEventElement>();
            woundedList = new List<KeyValuePair<ActorHuman, int>>();
        }

        private void OnEnable()
        {
            Events.ActorsHolder.OnEnter += OnHolderStateChange;
            Events.ActorsHolder.OnLeave += OnHolderStateChange;
            RefreshPatients();
        }
            
        private void OnDisable()
        {
            Events.ActorsHolder.OnEnter -= OnHolderStateChange;
            Events.ActorsHolder.OnLeave -= OnHolderStateChange;
        }

        private void OnDestroy()
        {
            // Returns any rows still held when the list is destroyed.
            for (int i = hudOperationEventList.Count - 1; i >= 0; i--)
            {
                ObjectPool.ReturnToPool(hudOperationEventList[i]);
            }
        }
        
        private void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
        {
            // Events for other holders are ignored, so only this building's entries and exits
            // cause a rebuild.
            if (Building == null || Building.Holder != holder)
            {
                return;
            }
                
            RefreshPatients();
        }

        private void RefreshPatients()
        {
            if (Building == null)
            {
                return;
            }

            for (int i = hudOperationEventList.Count - 1; i >= 0; i--)
            {
                ObjectPool.ReturnToPool(hudOperationEventList[i]);
            }
            
            hudOperationEventList.Clear();
            woundedList.Clear();

            // Temporary collections are borrowed from the generic pool and returned at the end of
            // the method.
            List<ActorHuman> doctors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            HashSet<AIBehaviourOperate> doctorsWithDifferentOperations = ObjectPool.GetFromGenericPool<HashSet<AIBehaviourOperate>>();
            
            // Only actors with the doctor job in worker slots are considered.
            Building.Holder.FetchActorsInsideWithJob("doctor", ref doctors, SlotType.Worker);
            foreach (ActorHuman doctor in doctors)
            {
                AIBehaviourOperate nurseOperate = doctor.CurrentBehaviour as AIBehaviourOperate;
                if (nurseOperate != null)
                {
                    doctorsWithDifferentOperations.Add(nurseOperate);
                }
            }
            
            foreach (AIBehaviourOperate operation in doctorsWithDifferentOperations)
            {
                // The list stops at MaxPatientListCount rows. Rows are taken in the set's
                // enumeration order, so the code does not decide which operations are left out.
                if(hudOperationEventList.Count >= MaxPatientListCount)
                    break;
                
                HUDOperationEventElement description = ObjectPool.GetFromPool(elementPool).GetComponent<HUDOperationEventElement>();
                description.transform.SetParent(content);
                description.Initialize(operation);
                
                // An emergency row goes to the top and every other row to the bottom. With two
                // emergencies, the later one ends up first.
                if (description.IsEmergency)
                {
                    description.transform.SetAsFirstSibling();
                }
                else
                {
                    description.transform.SetAsLastSibling();
                }

                hudOperationEventList.Add(description);
            }
            
            ObjectPool.ReturnToGenericPool(doctorsWithDifferentOperations);
            ObjectPool.ReturnToGenericPool(doctors);
        }
    }
}
