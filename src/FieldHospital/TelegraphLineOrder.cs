/*
 * Delays quest orders and callbacks behind a telegraph signal. Each Trigger queues its argument
 * and starts the signal on the attached TelegraphicLineSignal with the serialized duration.
 * HandleArrival then dispatches everything queued at that moment. The two queue lists are rented
 * from the generic pool in Awake and returned in OnDestroy.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using ObjectPool = Base.ObjectPool;

namespace FieldHospital
{
    public class TelegraphLineOrder : Base.MonoSingleton<TelegraphLineOrder>
    {
        [SerializeField] private float duration;
        
        private TelegraphicLineSignal signal;
        
        private List<string> queueOrderID;
        private List<Action> queueCallbacks;
        
        public override void Awake()
        {
            base.Awake();

            signal = GetComponent<TelegraphicLineSignal>();
            
            queueOrderID = ObjectPool.GetFromGenericPool<List<string>>();
            queueCallbacks = ObjectPool.GetFromGenericPool<List<Action>>();
        }
        
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            ObjectPool.ReturnToGenericPool(queueCallbacks);
            ObjectPool.ReturnToGenericPool(queueOrderID);
        }
        
        public void Trigger(string orderID)
        {
            queueOrderID.Add(orderID);
            
            signal.StartSignal(duration, HandleArrival);
        }
        
        public void Trigger(Action callback)
        {
            queueCallbacks.Add(callback);
            
            signal.StartSignal(duration, HandleArrival);
        }

        /// <summary>
        /// Order IDs are raised through OnTelegraphOrder before any callback runs, and null
        /// callbacks are skipped. Both lists are cleared afterwards, so each queued entry fires
        /// once.
        /// </summary>
        private void HandleArrival()
        {
            foreach (string orderID in queueOrderID)
            {
                Events.Gameplay.Quest.OnTelegraphOrder.Invoke(orderID);
            }
            
            foreach (Action callback in queueCallbacks)
            {
                callback?.Invoke();
            }
            
            queueCallbacks.Clear();
            queueOrderID.Clear();
        }
    }
}
