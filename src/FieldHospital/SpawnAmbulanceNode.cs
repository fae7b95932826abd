/*
 * Runs an ambulance's whole visit as a state machine that is driven by ticks after the node itself
 * has ended. Begin either spawns at once or, if a wide entry spline is occupied at its start,
 * saves that spline and state 0 and waits. SpawnAmbulance builds a list of wounds from the
 * weights, fills the vehicle's patient slots with soldiers, starts it on the entry spline and sets
 * state 1. Tick then moves it through arrival (state 2, waiting until empty), the exit spline
 * (state 3) and despawn. The state is saved as a float and read back as an int. The splineCache
 * key holds the spline the ambulance currently occupies.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class SpawnAmbulanceNode : ActionNode, ITickableNode
    {
        /// <summary>
        /// The values 0 to 3 match the numbers passed to Save(0f) through Save(3f).
        /// </summary>
        private enum State
        {
            WaitUntilHaveSpace,
            MovingThroughEntrySpline,
            WaitingTillEmpty,
            MovingThroughExitSpline
        }

        #region Editor config
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("toggleMovement", typeof(Action)), 
            new KeyValuePair<string, Type>("entrySpline", typeof(string)), 
            new KeyValuePair<string, Type>("exitSpline", typeof(string)), 
            new KeyValuePair<string, Type>("weights", typeof(WoundedWeights)), 
            new KeyValuePair<string, Type>("localWeightsOnly", typeof(bool)), 
            new KeyValuePair<string, Type>("woundedCount", typeof(int)), 
        };

        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("ambulance", typeof(ActorVehicle)),
            new KeyValuePair<string, Type>("actors", typeof(List<ActorHuman>)),
            new KeyValuePair<string, Type>("onReachedDestination", typeof(Action)),
            new KeyValuePair<string, Type>("onDespawn", typeof(Action)),
            new KeyValuePair<string, Type>("isMoving", typeof(bool)),
        };
        #endregion

        /// <summary>
        /// Pool of wound names for the current spawn; it is cleared at the start of each
        /// SpawnAmbulance.
        /// </summary>
        private List<string> _wounds;
        /// <summary>
        /// Reused for every "actors" request and refilled each time, so callers receive the same
        /// list instance.
        /// </summary>
        private List<ActorHuman> _wounded = new List<ActorHuman>();
        /// <summary>
        /// Separate save key, so the spline is stored apart from the vehicle and the state value.
        /// </summary>
        private string splineCache;
        
        public SpawnAmbulanceNode(NodeData data) : base(data)
        {
            _wounds = new List<string>();
            splineCache = Name + "_spline";
        }

        protected override void CreateActions()
        {
            base.CreateActions();
            _actions["toggleMovement"] = ToggleMovement;
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            _events["onReachedDestination"] = new List<Action>();
            _events["onDespawn"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();

            BezierSpline4PointWide spline =
                MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(
                    GetLinkedString("entrySpline")) as BezierSpline4PointWide;
            // A spline that is not found or not wide leads to an immediate spawn; only a found
            // wide spline that is busy at position 0 defers it.
            if (spline && !spline.IsFreeAt(0))
            {
                Save(spline,splineCache);
                Save(0f);
            }
            else
            {
                SpawnAmbulance();
            }

            // Ticking starts on both branches and End follows right away, so the rest of the visit
            // runs only through Tick.
            NodeThread.Current.StartTicking(this);
            End();
        }

        private void SpawnAmbulance()
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // The linked number is truncated, for example 3.7 becomes 3 draws.
            int count = (int)GetLinkedNumber("woundedCount");
            if (_wounds.Count > 0)
                _wounds.Clear();

            WoundedWeights weights = (WoundedWeights) GetLinkedObject("weights");

            if (weights == null)
            {
                weights = new WoundedWeights();
            }
            bool localOnly = GetLinkedFlag("localWeightsOnly");
            for (int i = 0; i < count; i++)
            {
                // Empty results are skipped, so the pool can be shorter than count; for example, 5
                // draws with 2 empty leave 3 wounds.
                string wounded = weights.GetRandom(localOnly);
                if (wounded != "")
                {
                    _wounds.Add(wounded);
                }
            }

            ActorVehicle ambulance = player.Actors.CreateVehicle("ambulance", "engineer");
            Save(ambulance);
            // Patients are limited by free slots; for example, 3 wounds and 2 free slots give 2
            // patients, and the leftover wound is dropped at the next clear.
            int capacity = Mathf.Min(_wounds.Count, ambulance.Holder.GetAvailableSlotsCount("", false, default(SlotType)));
            for (int i = 0; i < capacity; i++)
            {
                // Picks without replacement, so the remaining wounds are assigned in random order.
                int index = UnityEngine.Random.Range(0, _wounds.Count);
                string wond = _wounds[index];
                _wounds.RemoveAt(index);

                ActorHuman woundedActor = player.Actors.CreateRandomActor("soldier", forcedWound: wond);
                ambulance.Holder.ActorEnter(woundedActor, SlotType.Patient);
            }

            Events.Gameplay.Wounded.OnAmbulanceSpawned.Invoke(ambulance);
            MoveBySpline(ambulance, "entrySpline");
            // State 1: the ambulance is on the entry spline.
            Save(1f);
        }

        public void ToggleMovement()
        {
            Load(out ActorVehicle ambulance);
            ambulance.ToggleMovement(!ambulance.MovementToggled);
        }

        public override bool GetFlag(string name = "")
        {
            Load(out ActorVehicle ambulance);
            // Feeds the "isMoving" output: true only while the vehicle has positive speed.
            return ambulance.CurrentSpeed > 0;
        }
        public void Tick()
        {
            Load(out ActorVehicle ambulance);
            Load(out int stateInt);
            State state = (State) stateInt;
            // In state 0 no ambulance has been created yet, so a missing vehicle stops ticking
            // only in the later states.
            if (!ambulance && state != State.WaitUntilHaveSpace)
            {
                NodeThread.Current.StopTicking(this);
                return;
            }
            
            switch (state)
            {
                case State.WaitUntilHaveSpace:
                    Load(out BezierSpline4PointWide spline, splineCache);
                    // While position 0 stays occupied, each tick returns here and the spawn is
                    // tried again on the next one.
                    if (!spline.IsFreeAt(0))
                        return;
                    
                    SpawnAmbulance();
                    break;
                case State.MovingThroughEntrySpline:
                    if(ambulance.MovingBySpline)
                        break;
                    Load(out spline, splineCache);
                    // A spline is loaded only if a wide spline was saved under splineCache, so
                    // plain splines have nothing to release.
                    if(spline)
                        spline.RemoveActor(ambulance);
                    (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Orders.CreateBehaviour(BehaviourType.WaitUntillEmpty,
                        ambulance);
                    RaiseEvent("onReachedDestination");
                    // State 2 is set only after onReachedDestination is raised, so listeners see
                    // the arrival before the idle check begins.
                    Save(2f);
                    break;
                case State.WaitingTillEmpty:
                    if (ambulance.IsIdle)
                    {
                        Save(3f);
                        // The state is saved first, and the exit run starts from the vehicle's
                        // current position, not from the spline's start.
                        MoveBySpline(ambulance,"exitSpline",ambulance.transform.position);
                    }
                    break;
                case State.MovingThroughExitSpline:
                    if(ambulance.MovingBySpline)
                        break;
                    Load(out spline, splineCache);
                    if(spline)
                        spline.RemoveActor(ambulance);

                    // Ticking stops before the vehicle is killed, and onDespawn is raised last,
                    // after the saved object is cleared.
                    NodeThread.Current.StopTicking(this);
                    ambulance.KillActor(true);
                    ClearSavedObject();
                    RaiseEvent("onDespawn");
                    break;
                
            }
        }

        private void MoveBySpline(ActorVehicle ambulance, string splineName, Vector3 startPoint = new Vector3())
        {
            BezierSpline spline = MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(
                GetLinkedString(splineName));
            BezierSpline4PointWide spline4p = spline as BezierSpline4PointWide;
            if (spline4p)
            {
                // The end point is asked for before AddActor registers this vehicle, so the
                // vehicle gets the slot that was free at that moment.
                float endTime = spline4p.GetEndPointForNewActor();
                spline4p.AddActor(ambulance);
                Save(spline4p, splineCache);
                ambulance.MoveBySpline(spline4p,endTime,0f,startPoint);
            }
            else
            {
                // Splines that are not wide are run with an end time of 0 and are not saved, so
                // nothing is released from them later.
                ambulance.MoveBySpline(spline,0f,0f,startPoint);
            }
        }

        public override object GetObject(string name = "")
        {
            Load(out ActorVehicle ambulance);
            // "actors" returns the soldiers in patient slots; any other name returns the vehicle.
            if (name == "actors")
            {
                _wounded.Clear();
                ambulance.Holder.FetchActorsInsideWithJob("soldier", ref _wounded, SlotType.Patient);
                return _wounded;
            }
            else
                return ambulance;
        }
        
        /// <summary>
        /// Save and load hooks of the tick interface; both are empty, so nothing beyond the node's
        /// saved values survives.
        /// </summary>
        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
        }
    }
}
