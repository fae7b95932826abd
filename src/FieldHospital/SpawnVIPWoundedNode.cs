/*
 * Creates one VIP wounded actor whose identity, injury and operation numbers come from the node's
 * linked inputs. The actor is placed in a holder either at once (trench, clearing station or
 * admission building) or when the next wounded train or ambulance event fires. From then on the
 * node follows that actor through admission, operation, rehabilitation and death, raising the
 * matching output events. The actor is stored with Save, and every lifecycle handler reloads it
 * and ignores events about any other actor. Subscriptions are dropped on death, disposal or a
 * rehab decision, and OnGameLoaded rebuilds them depending on whether an actor has been saved.
 */
namespace FieldHospital
{
    using Base;

    using UnityEngine;

    using FSM;

    using System;
    using System.Collections.Generic;
    using Base.Events;

    public class SpawnVIPWoundedNode : ActionNode, IEventNode
    {
        #region enum
        /// <summary>
        /// Read from EnumValue. The last three values spawn inside Begin, while the first two wait
        /// for an event.
        /// </summary>
        private enum SpawnType
            { NextTrain, NextAmbulance, Trenches, ADS, Admission }

        /// <summary>
        /// Bit flags chosen through MaskEnumPicker. The combined mask becomes the allowedRehab
        /// parameter unless the job forces a single value in SpawnActor.
        /// </summary>
        private enum AllowedRehabType
            { Trenches = 1, HQ = 2, Release = 4 }
        #endregion
        #region var
        private SpawnType enumValue;
        /// <summary>
        /// Holds the raw integer from MaskEnumValue, so any combination of 1, 2 and 4 is kept, for
        /// example 3 for Trenches plus HQ.
        /// </summary>
        private AllowedRehabType maskEnumValue;

        /// <summary>
        /// Each lifecycle event below delivers its actor in lastParam, lastParam1 or lastParam2,
        /// and each handler compares that actor with the saved one.
        /// </summary>
        Event<ActorHolder, ActorHuman> EvOnEnterHolder => Events.ActorsHolder.OnEnter;
        Event<AdmissionTableManager.DecisionType, ActorHuman> EvOnDecision => Events.Gameplay.Wounded.OnFateDecidedInitial;
        Event<Actor, bool> EvOnDeath => Events.Actors.States.OnDeathInitial;
        Event<Actor> EvOnDispose => Events.Actors.States.OnDispose;
        Event<ActorHuman> EvOnOperationComplete => Events.Actors.States.OnBecomeHealthy;
        Event<ActorHuman> EvOnRehabFinished => Events.Gameplay.Wounded.OnRehabFinished;

        Event<float> EvOnWoundedArriveByTrain => Events.Gameplay.Train.OnWoundedCome;
        Event<ActorVehicle> EvOnAmbulanceSpawned => Events.Gameplay.Wounded.OnAmbulanceSpawned;
        Event<AIBehaviourOperate> EvOnOperationStarted => Events.Gameplay.Operation.OnStart;
        #endregion

        public SpawnVIPWoundedNode(NodeData data) : base(data)
        {
            enumValue = (SpawnType)data.GetInt("EnumValue");
            maskEnumValue = (AllowedRehabType)data.GetInt("MaskEnumValue");
        }

        #region events
        protected override void CreateEvents()
        {
            base.CreateEvents();

            // Keys match the names listed in OutConnectors and the names passed to RaiseEvent and
            // TryRaiseEvent.
            _events["OnAdmissionEnter"] = new List<Action>();
            _events["OnOperation"] = new List<Action>();
            _events["OnSpecialOperation"] = new List<Action>();
            _events["OnOperationDenied"] = new List<Action>();
            _events["OnOperationStarted"] = new List<Action>();
            _events["OnOperationFinished"] = new List<Action>();

            _events["OnWoundedDeath"] = new List<Action>();

            _events["OnFinishedRehabilitation"] = new List<Action>();
            _events["OnSentToTrenches"] = new List<Action>();
            _events["OnSentToHQ"] = new List<Action>();
            _events["OnSentToRelease"] = new List<Action>();

            _events["OnBecameCivilian"] = new List<Action>();
        }
        #endregion

        #region logic
        public override void Begin()
        {
            base.Begin();

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // Stays null for NextTrain and NextAmbulance, so the Unity truth test below skips the
            // immediate spawn and the subscribed handler spawns the actor later.
            ActorBuilding container = null;
            bool grantDeathWard = false;

            switch (enumValue)
            {
                case SpawnType.NextTrain:
                    NodeThread.Current.SubscribeToEvent(EvOnWoundedArriveByTrain, this, OnWoundedArriveByTrain);
                    break;
                case SpawnType.NextAmbulance:
                    NodeThread.Current.SubscribeToEvent(EvOnAmbulanceSpawned, this, OnAmbulanceSpawned);
                    break;
                case SpawnType.Trenches:
                    container = player.Actors.FindBuilding("ccs_trench_1");
                    // Actors placed in the trench or the clearing station get the death ward
                    // modifier, which OnEnterHolder clears once they reach admission.
                    grantDeathWard = true;
                    break;
                case SpawnType.ADS:
                    container = player.Actors.FindBuilding("casualty_clearing_station"); 
                    grantDeathWard = true;
                    break;
                case SpawnType.Admission:
                    container = player.Actors.FindBuilding("admission_tent");
                    break;
            }

            if (container)
                SpawnActorInContainer(container.Holder, grantDeathWard);

            // End is called in every mode, even while a train or ambulance is still awaited.
            End();
        }

        void SpawnActorInContainer(ActorHolder holder, bool grantDeathWard)
        {
            var actor = SpawnActor();
            if (grantDeathWard)
                actor.SetParamModifier("vip_pre_ccs_death_ward", 1f);
            // A Patient slot is tried first, and the overflow slot type only when no Patient slot
            // is free.
            var slot = holder.FindEmptySlot(actor, SlotType.Patient);
            if (slot == null)
                slot = holder.FindEmptySlot(actor, SlotType.HolderCapacityOverflow);
            holder.ActorEnter(actor, slot);
        }

        ActorHuman SpawnActor()
        {
            string firstName = GetLinkedString("firstName");
            string lastName = GetLinkedString("lastName");
            // The cast comes before the divisions, so both are integer divisions: 100000 becomes
            // 1666 and then 69.
            int dateBirthday = (int)GetLinkedNumber("dateBirthday") / 60 / 24;

            string job = GetLinkedString("job");
            int combatPower = (int)GetLinkedNumber("combatPower");

            Sprite actorFace = GetLinkedObject("actorFace") as Sprite;
            // The linked number is truncated to int before it is cast to the race enum.
            ActorHuman.Race actorRace = (ActorHuman.Race)(int)GetLinkedNumber("actorRace");

            string infoLong = GetLinkedString("additionalInfoLong");
            string infoShort = GetLinkedString("additionalInfoShort");
            string infoSpecial = GetLinkedString("specialInfo");
            string injuryState = GetLinkedString("state");
            float timeTillDeath = GetLinkedNumber("time_till_death");
            float operationTime = GetLinkedNumber("op_time");
            int operationEnergyCost = (int)GetLinkedNumber("op_energy_cost");
            int operationCost = (int)GetLinkedNumber("op_cost");
            float recupTime = GetLinkedNumber("rehab_time");

            float chanceFail = GetLinkedNumber("op_chance_fail");
            float chanceComp = GetLinkedNumber("op_chance_comp");
            float chanceSimp = GetLinkedNumber("op_chance_simp");

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            if (!GameData.Lang.TryGetValue(firstName, out string firstNameLocal))
                firstNameLocal = firstName;
            if (!GameData.Lang.TryGetValue(lastName, out string lastNameLocal))
                lastNameLocal = lastName;

            var actor = player.Actors.CreateActor(
                job, firstNameLocal, lastNameLocal, actorFace, infoSpecial, actorRace, null, null, infoLong, infoShort, dateBirthday, combatPower);

            actor.AddState(injuryState);
            ActorStateInjury state = actor.GetFirstHealableState();
            // Approximately catches a zero time, which would otherwise be a division by zero, and
            // gives a cost of 0 instead. Any other value gives 100 * STAT_RESOLUTION /
            // timeTillDeath, truncated, so a time of 50 gives twice STAT_RESOLUTION.
            int implicitHealthCost = Mathf.Approximately(timeTillDeath, 0f) ? 0 : (int)((100 * Actor.STAT_RESOLUTION)/timeTillDeath);
            // The state returned by GetFirstHealableState has its health cost, operation time,
            // costs and rehab time replaced with the linked values.
            state.OverrideInjuryStats(implicitHealthCost, operationTime, operationCost, operationEnergyCost, recupTime);

            // A negative linked chance leaves that override unset. Otherwise the chance is stored
            // as 1 + chance * 100, so 0 becomes 1 and 0.25 becomes 26.
            if (chanceFail >= 0)
                actor.SetParamModifier("op_chance_fail_override", 1f + chanceFail * 100f);
            if (chanceComp >= 0)
                actor.SetParamModifier("op_chance_comp_override", 1f + chanceComp * 100f);
            if (chanceSimp >= 0)
                actor.SetParamModifier("op_chance_simp_override", 1f + chanceSimp * 100f);

            // OnAmbulanceSpawned tests this vip value against a 0.5 threshold so that VIP patients
            // are never chosen to be killed.
            actor.SetParamModifier("vip", 1);
            int maskEvent = (int)maskEnumValue;
            // The job overrides the editor mask. Enemy soldiers are limited to HQ, and jobs not
            // compatible with soldier are limited to release; both also get forced rehab and a
            // fixed post-rehab decision. Compatible jobs keep maskEnumValue.
            if (job == "enemy_soldier")
            {
                maskEvent = 2; // HQ only
                actor.SetParamModifier("PostRehabDecision", 2); // Send to pow camps
                actor.SetParamModifier("ForcedRehab", 1);
            }
            else if (!ActorMovable.IsJobCompatible(job, "soldier"))
            {
                maskEvent = 4; // Release only
                actor.SetParamModifier("PostRehabDecision", 3); // Send to HR
                actor.SetParamModifier("ForcedRehab", 1);
            }

            actor.SetParamModifier("allowedRehab", maskEvent);

            // Saved before subscribing so that every handler's Load finds this actor.
            Save(actor);

            // Lifecycle subscriptions start only once an actor exists. The train and ambulance
            // triggers are separate and are handled in Begin and OnGameLoaded.
            SubscribeToEvents();
            return actor;
        }

        void SubscribeToEvents()
        {
            NodeThread.Current.SubscribeToEvent(EvOnEnterHolder, this, OnEnterHolder);
            NodeThread.Current.SubscribeToEvent(EvOnDecision, this, OnDecision);
            NodeThread.Current.SubscribeToEvent(EvOnDeath, this, OnDeath);
            NodeThread.Current.SubscribeToEvent(EvOnOperationComplete, this, OnOperationComplete);
            NodeThread.Current.SubscribeToEvent(EvOnOperationStarted, this, OnOperationStarted);
            NodeThread.Current.SubscribeToEvent(EvOnRehabFinished, this, OnRehabComplete);
            NodeThread.Current.SubscribeToEvent(Events.Actors.States.OnActorSentFromRehab, this, OnRehabDecision);
            NodeThread.Current.SubscribeToEvent(Events.Actors.States.OnBecomeDisabled, this, OnBecomeDisabled);

            NodeThread.Current.SubscribeToEvent(EvOnDispose, this, OnDisposal);
        }

        /// <summary>
        /// Removes every subscription made in SubscribeToEvents; the train and ambulance triggers
        /// are not touched here.
        /// </summary>
        void UnsubscribeEvents()
        {
            NodeThread.Current.UnsubscribeFromEvent(EvOnEnterHolder, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnDecision, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnDeath, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnOperationComplete, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnOperationStarted, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnRehabFinished, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Actors.States.OnActorSentFromRehab, this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Actors.States.OnBecomeDisabled, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnDispose, this);
        }

        void OnEnterHolder()
        {
            ActorHuman actor = EvOnEnterHolder.lastParam2;
            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            ActorBuilding building = EvOnEnterHolder.lastParam1.Building;
            // Only entry into a building of type admission_tent counts, and only while
            // ready_for_operation is 0, so entering after the actor is ready raises nothing.
            if (building == null || !building.IsType("admission_tent") || myActor.GetParam("ready_for_operation") != 0)
                return;

            // after exiting ccs trenches, we give him the extra health so he can survive longer. Once he's ready to be operated, we remove the param since it's not needed anymore.
            myActor.SetParamModifier("vip_pre_ccs_death_ward", 0f);

            // No marker guards this output, so each qualifying entry raises OnAdmissionEnter
            // again.
            RaiseEvent("OnAdmissionEnter");
        }

        void OnDecision()
        {
            AdmissionTableManager.DecisionType decision = EvOnDecision.lastParam1;
            ActorHuman actor = EvOnDecision.lastParam2;

            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            // Any other decision type raises nothing.
            switch (decision)
            {
                case AdmissionTableManager.DecisionType.Operate:
                    TryRaiseEvent("OnOperation");
                    break;
                case AdmissionTableManager.DecisionType.Special:
                    TryRaiseEvent("OnSpecialOperation");
                    break;
                case AdmissionTableManager.DecisionType.Denied:
                    TryRaiseEvent("OnOperationDenied");
                    break;
            }
        }

        private void TryRaiseEvent(string eventType)
        {
            // It can happen to call twice the OnDecision method. This is a workaround
            // to avoid changing passing the very same wounded twice into an operation.
            string eventMarker = $"{eventType}_marker";
            // The marker name is per event, for example OnOperation_marker, so each of the three
            // decision outputs can fire once, independently of the others.
            LoadFlag(out bool _hasBeenTriggered, eventMarker);
            if (_hasBeenTriggered)
                return;

            SaveFlag(true, eventMarker);
            RaiseEvent(eventType);
        }

        void OnDeath()
        {
            // Only the first parameter is compared; the boolean is not used.
            Actor actor = EvOnDeath.lastParam1;

            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            // Raised before unsubscribing; after this the node reports nothing more about the
            // actor.
            RaiseEvent("OnWoundedDeath");
            UnsubscribeEvents();
        }

        void OnOperationComplete()
        {
            var actor = EvOnOperationComplete.lastParam;
            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;
            RaiseEvent("OnOperationFinished");
        }

        void OnOperationStarted()
        {
            var aiBehaviourOperate = EvOnOperationStarted.lastParam;
            // The operation behaviour may be null. The saved actor is matched against its Patient
            // rather than against an event parameter.
            if (aiBehaviourOperate != null)
            {
                Load(out ActorHuman myActor, "");
                if (aiBehaviourOperate.Patient == myActor)
                    RaiseEvent("OnOperationStarted");
            }
        }

        void OnRehabComplete()
        {
            var actor = EvOnRehabFinished.lastParam;
            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            RaiseEvent("OnFinishedRehabilitation");
            // Only the rehab-finished subscription is dropped here. The others stay so that
            // OnRehabDecision can still report where the actor was sent.
            NodeThread.Current.UnsubscribeFromEvent(EvOnRehabFinished, this); // to avoid sending multiple OnRehab

            // && binds tighter than ||, so everything is dropped either when none of the three
            // sent-to outputs has a registered action, or when the actor is not a soldier,
            // whatever those counts are.
            if (_events["OnSentToTrenches"].Count <= 0 && _events["OnSentToHQ"].Count <= 0 && _events["OnSentToRelease"].Count <= 0 || !myActor.IsJob("soldier")) // it's a civvie who has already been sent to do their thing
                UnsubscribeEvents();
        }

        void OnBecomeDisabled()
        {
            var actor = Events.Actors.States.OnBecomeDisabled.lastParam;
            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            RaiseEvent("OnBecameCivilian");
        }

        void OnRehabDecision()
        {
            Load(out ActorHuman myActor, "");

            var actor = Events.Actors.States.OnActorSentFromRehab.lastParam1;
            // The card box arrives as an int and is cast to CardBoxType. Values other than the
            // three below raise nothing and keep all subscriptions.
            int cardBox = Events.Actors.States.OnActorSentFromRehab.lastParam2;

            if (actor == null || actor != myActor)
                return;

            bool executeRaise = false;
            switch ((RehabTableManager.CardBoxType)cardBox)
            {
                case RehabTableManager.CardBoxType.Trenches:
                    RaiseEvent("OnSentToTrenches");
                    executeRaise = true;
                    break;
                case RehabTableManager.CardBoxType.HQ:
                    RaiseEvent("OnSentToHQ");
                    executeRaise = true;
                    break;
                case RehabTableManager.CardBoxType.ReleaseFromDuty:
                    RaiseEvent("OnSentToRelease");
                    executeRaise = true;
                    break;
            }

            if (executeRaise)
                UnsubscribeEvents();
        }

        void OnWoundedArriveByTrain()
        {
            // Unsubscribing first means only the first wounded train after Begin spawns the VIP.
            NodeThread.Current.UnsubscribeFromEvent(EvOnWoundedArriveByTrain, this);

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            ActorBuilding containerSingle = player.Actors.FindBuilding("RailroadWoundedHolder");

            // Train arrivals go into the RailroadWoundedHolder building without the death ward.
            SpawnActorInContainer(containerSingle.Holder, false);
        }

        void OnAmbulanceSpawned()
        {
            var vehicle = EvOnAmbulanceSpawned.lastParam;

            // When no Patient slot is free, room is made by killing one non-VIP soldier patient
            // who is already aboard.
            if (vehicle.Holder.GetAvailableSlotsCount(null, true, SlotType.Patient, 0, false) == 0)
            {
                var potentialTargets = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                bool foundToKill = false;
                // Ok, pick a non vip wounded. Find a soldier.
                vehicle.Holder.FetchActorsInsideWithJob("soldier", ref potentialTargets, SlotType.Patient, false);
                for (int i = 0, count = potentialTargets.Count; i < count; i++)
                {
                    // Need to check if is a VIP:
                    var target = potentialTargets[i];
                    // SpawnActor sets vip to 1 on VIP actors, so the 0.5 threshold skips them.
                    if (target.GetParam("vip") > 0.5f)
                        continue;

                    // Not a VIP:
                    target.KillActor(true);
                    foundToKill = true;
                    break;
                }
                // The pooled list goes back to the pool whether or not a target was found.
                ObjectPool.ReturnToGenericPool(potentialTargets);

                if (!foundToKill) // No room in the ambulance! We have to wait for the next one in this case.
                    return;
            }

            // Reached when a slot was free from the start or a patient was killed; dropping the
            // subscription makes this the only ambulance that carries the VIP.
            NodeThread.Current.UnsubscribeFromEvent(EvOnAmbulanceSpawned, this);
            SpawnActorInContainer(vehicle.Holder, false);
        }

        void OnDisposal()
        {
            Actor actor = EvOnDispose.lastParam;

            Load(out ActorHuman myActor, "");

            if (actor != myActor)
                return;

            // Disposal only removes the subscriptions; no output is raised.
            UnsubscribeEvents();
        }
        #endregion

        #region analytics
        public override object GetObject(string name = "")
        {
            // The saved actor is returned whatever name is passed.
            Load(out ActorHuman actor, "");
            return actor;
        }
        #endregion

        public void OnGameSave()
        { }

        public void OnGameLoaded()
        {
            // A saved actor means the spawn already happened, so its lifecycle subscriptions are
            // restored. Otherwise only the two event-driven spawn types have a trigger to restore,
            // because the other types spawn inside Begin.
            Load(out ActorHuman actor, "");
            if (actor != null)
            {
                SubscribeToEvents();
                return;
            }

            switch (enumValue)
            {
                case SpawnType.NextTrain:
                    NodeThread.Current.SubscribeToEvent(EvOnWoundedArriveByTrain, this, OnWoundedArriveByTrain);
                    break;
                case SpawnType.NextAmbulance:
                    NodeThread.Current.SubscribeToEvent(EvOnAmbulanceSpawned, this, OnAmbulanceSpawned);
                    break;
            }
        }

        #region editor
        private static string EditorType => "FSM.ActionNodeEditor";

        /// <summary>
        /// Names match the keys read in SpawnActor. The types describe the editor connectors, while
        /// the code reads each value through GetLinkedString, GetLinkedNumber or GetLinkedObject.
        /// </summary>
        private static List<System.Collections.Generic.KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var _in = new List<System.Collections.Generic.KeyValuePair<string, Type>>();

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("firstName", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("lastName", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("dateBirthday", typeof(int)));

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("job", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("combatPower", typeof(int)));

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("actorFace", typeof(Sprite)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("actorRace", typeof(ActorHuman.Race)));

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("additionalInfoLong", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("additionalInfoShort", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("specialInfo", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("state", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("time_till_death", typeof(float)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_time", typeof(float)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_energy_cost", typeof(int)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_cost", typeof(int)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("rehab_time", typeof(float)));

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_chance_fail", typeof(float)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_chance_comp", typeof(float)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("op_chance_simp", typeof(float)));

                return _in;
            }
        }

        private static List<System.Collections.Generic.KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var _out = new List<System.Collections.Generic.KeyValuePair<string, Type>>();

                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnAdmissionEnter", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnOperation", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnSpecialOperation", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnOperationDenied", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnOperationStarted", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnOperationFinished", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnWoundedDeath", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnFinishedRehabilitation", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnSentToTrenches", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnSentToHQ", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnSentToRelease", typeof(Action)));
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnBecameCivilian", typeof(Action)));

                // Unlike the entries above, this output carries the actor rather than an event and
                // has no matching _events key.
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("actor", typeof(ActorHuman)));

                return _out;
            }
        }

        private static Type EnumPicker => typeof(SpawnType);

        /// <summary>
        /// Exposes the flag enum to the editor for setting MaskEnumValue.
        /// </summary>
        private static Type MaskEnumPicker => typeof(AllowedRehabType);
        #endregion
    }
}
