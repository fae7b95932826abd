/*
 * Saves every movable actor owned by player game agents into ActorData records, and rebuilds those
 * actors from the records on load. GatherData captures the actors. SetData is a coroutine that
 * restores them in stages: it first spawns each actor and restores its stats, position, parameters
 * and states. Once the building container reports its data stage done, it seats actors in their
 * holders. Once the behaviours container has recreated its behaviours, it reattaches those
 * behaviours. Other containers poll the public stage flags, so the two coroutines wait on each
 * other in turn.
 */
namespace FieldHospital
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Base;
    using UnityEngine;
    using static Base.SpecificPairUtility;

    public class ActorsGameSaveContainer : GameSaveContainer<ActorsGameSaveContainer.ActorData, ActorsGameSaveContainer.StagePart>
    {
        /// <summary>
        /// Each flag compares Stage against the enum order, so a stage counts as complete once
        /// Stage has reached the value after it. For example, Spawning is done when Stage is
        /// Holders or later.
        /// </summary>
        public bool SpawningStageComplete => Stage >= StagePart.Holders;
        public bool HoldersStageComplete => Stage >= StagePart.Behaviours;
        public bool BehavioursStageComplete => Stage >= StagePart.Finished;

        /// <summary>
        /// Rebuilds Elements from scratch on each call by walking every player slot. Agents that
        /// are not PlayerGameAgent are skipped.
        /// </summary>
        public override void GatherData()
        {
            Elements.Clear();
            for(int i=0; i<PlayersManager.PlayersCount; ++i)
            {
                var player = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
                if(player != null)
                {
                    foreach(var actor in player.Actors.GetAllActors())
                    {
                        // Any positive "ignore_save" parameter keeps the actor out of the save
                        // entirely.
                        if(actor.GetParam("ignore_save") > 0) continue;
                        var movableActor = actor as ActorMovable;
                        // ActorData can only be built from an ActorMovable, so other actor kinds
                        // are not saved.
                        if(movableActor == null) continue;
                        Elements.Add(new ActorData(movableActor));
                    }
                }
            }
        }

        private FHGameSaveWorker MyWorker => Worker as FHGameSaveWorker;
        /// <summary>
        /// Waits until at least one player exists, because owners are resolved through
        /// PlayersManager. The ProgressStage calls mark where the Spawning, Holders and Behaviours
        /// phases end.
        /// </summary>
        public override IEnumerator SetData()
        {
            while(PlayersManager.PlayersCount == 0) yield return null;

            // Every element adds exactly one actor here, in the same order. Later loops rely on
            // actorsAll[i] belonging to Elements[i].
            var actorsAll = new List<Actor>(Elements.Count);

            foreach(var element in Elements)
            {
                var ownerID = element.o;
                // A record with no owner (-1) is logged and given to player 0, so it still spawns.
                if(ownerID == -1)
                {
                    Debug.LogError(string.Format("Loaded actor without owner with id {0}", element.id));
                    ownerID = 0;
                }
                var player = PlayersManager.GetPlayerAgent(ownerID) as PlayerGameAgent;

                ActorMovable actor;
                // Only humans store a first name when saved, so an empty name marks a pooled
                // vehicle. Vehicles are taken from the pool, given job and owner, and kept still.
                // Humans are recreated through their owner's actor factory.
                if(string.IsNullOrEmpty(element.fNm))
                {
                    actor = ObjectPool.GetFromPool(element.pl).GetComponent<ActorVehicle>();
                    actor.AssignJob(element.j);
                    actor.AssignOwner(ownerID, false);
                    actor.Movement.ToggleMovement(false);
                }
                else
                {
                    actor = player.Actors.CreateActor(element.j, element.fNm, element.lNm, IdentifyIcon(element.fac),
                                                            element.dsc, (ActorHuman.Race)element.rac, new List<string>(element.trt), element.pl);
                    actor.ChangeStat(ActorStatType.Energy, element.ep, false, true);

                }
                
                actorsAll.Add(actor);
                actor.ChangeStat(ActorStatType.Health, element.hp, true, false);
                
                actor.SetIndex(element.id);
                actor.DeserializeInventory(element.inv);
                
                if(actor is ActorHuman human)
                {
                    human.DeserializeAdInformation(element.adI, element.adO, element.adS, element.trtT);

                    if(human.IsJob("civilian") || human.IsJob("nurse")) human.ForceWalking = true;
                }

                // A saved hID of 0 means the actor was not inside a holder. Only then are its
                // position, rotation and spline movement restored, since a held actor is
                // positioned by its holder later.
                if(element.hID == 0)
                {
                    if(!string.IsNullOrEmpty(element.spl))
                    {
                        actor.MoveBySpline(MonoSingleton<SceneObjectsCollection<BezierSpline>>.Instance.FindObject(element.spl), element.spT, 0f, element.pos, element.spS);
                    }
                    else
                    {
                        actor.Warp(element.pos);
                    }

                    actor.transform.eulerAngles = Vector3.up * element.rot;
                }
                actor.MovingOffsetX = element.spO;


                foreach(var param in element.pMd) actor.SetParamModifier(param.key, param.value);
                foreach(var param in element.pMl) actor.SetParamMultiplier(param.key, param.value);
                foreach(var param in element.pSt) actor.SetStringParam(param.key, param.value);
                foreach(var entry in element.his) actor.AddHistoryEntry(entry.date, entry.entryKey, entry.additionalEntryKey, entry.historyMemberName, entry.injuryKey, entry.injuryTier);

                foreach(var state in element.stt)
                {
                    // A state's owner is looked up by saved index among the same player's actors
                    // only. This runs while actors are still being spawned in save order.
                    actor.AddState(state.id, state.tim, state.ini, null, player.Actors.FindActorByIndex(state.oId), SpecificPairUtility.ToDictionary(state.cDt));
                }

                var sideData = actor.GetSideData<ActorSideData>();
                if(sideData) sideData.Deserialize(element.sdD);

                // Actors flagged as having a replaced model get a replacement chosen from the
                // models container.
                if(actor.GetParamFlag("replacedModel"))
                {
                    if(actor is ActorHuman h) h.ReplaceModel(ActorModelsContainer.FindReplacementModel(h));
                }
            }

            ProgressStage();
            while(!Worker.FindContainer<BuildingGameSaveContainer>().DataStageComplete) yield return null;

            // First seating pass. Actors whose holder is a human of another owner are left for the
            // second pass, so all same-owner and non-human holders are filled first.
            for(var i=0; i<actorsAll.Count; ++i)
            {
                var holderID = Elements[i].hID;
                if(holderID == 0) continue;

                var holder = FindActorByIndex(holderID);
                if(holder is ActorHuman && holder.Owner != actorsAll[i].Owner) continue;

                if(holder != null)
                {
                    // An unknown slot ID leaves the actor unseated without an error log.
                    var slot = holder.Holder.GetSlotByID(Elements[i].hSI);

                    if(slot != null)
                    {
                        var subSlot = slot.GetSubSlotByID(Elements[i].sSI);
                        slot.ClearChoosenSubSlots();
                        // The sub-slot is chosen before ActorEnter, so the actor lands in the
                        // saved sub-slot. A saved sub-slot index of -1 simply finds no sub-slot.
                        if(subSlot) subSlot.SwitchChoosenState(true);
                        holder.Holder.ActorEnter(actorsAll[i] as ActorHuman, slot, false);
                    }
                }
                else
                {
                    Debug.LogError(string.Format("This is weird, actor holder with saved index {0} not found, nowhere to go for actor {1}",
                                                holderID, Elements[i].id));
                }
            }

            // Second pass seats only actors whose holder is a human of a different owner. It then
            // checks that the actor actually ended up in that holder and re-evaluates its state
            // for the timeline.
            for(var i=0; i<actorsAll.Count; ++i)
            {
                var holderID = Elements[i].hID;
                if(holderID == 0) continue;

                var holder = FindActorByIndex(holderID);
                if(holder is ActorHuman && holder.Owner != actorsAll[i].Owner)
                {
                    if(holder != null)
                    {
                        var slot = holder.Holder.GetSlotByID(Elements[i].hSI);
                        var subSlot = slot.GetSubSlotByID(Elements[i].sSI);
                        slot.ClearChoosenSubSlots();
                        if(subSlot) subSlot.SwitchChoosenState(true);
                        var actor = actorsAll[i] as ActorHuman;
                        holder.Holder.ActorEnter(actor, slot, false);
                        if(actor.ActorContaining != holder)
                        {
                            Debug.LogError(string.Format("Failed to put actor {0} into {1} (Actor {2}, Holder: {3}, slot:{4}", 
                                actor.ToStringShort(), holder, i, Elements[i].hID, Elements[i].hSI), actor);
                        }
                        actor.CheckStateForTimeline();
                    }
                    else
                    {
                        Debug.LogError(string.Format("This is weird, actor holder with saved index {0} not found, nowhere to go for actor {1}",
                                                    holderID, Elements[i].id));
                    }
                }
            }

            ProgressStage();
            while(!Worker.FindContainer<BehavioursGameSaveContainer>().DataStageComplete) yield return null;

            for(var i=0; i<actorsAll.Count; ++i)
            {
                // Behaviour IDs are assigned from last to first. For bSt = [5, 9], behaviour 9 is
                // assigned before behaviour 5.
                for(var b = Elements[i].bSt.Length-1; b >= 0; --b)
                {
                    actorsAll[i].AssignBehaviour(MyWorker.FindBehaviourByID(Elements[i].bSt[b]));
                }
            }

            // After all behaviours are attached, each actor left idle raises the idle event once.
            for(var i=0; i<actorsAll.Count; ++i)
            {
                if(actorsAll[i].IsIdle) Events.Actors.States.OnBecomeIdle.Invoke(actorsAll[i]);
            }

            ProgressStage();
            yield break;
        }

        /// <summary>
        /// Searches player slots in order and returns the first actor with the index, or null if
        /// none has it.
        /// </summary>
        public static Actor FindActorByIndex(int index)
        {
            for(int i=0; i<PlayersManager.PlayersCount; ++i)
            {
                var player = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
                if(player == null) continue;

                var actor = player.Actors.FindActorByIndex(index);
                if(actor) return actor;
            }

            return null;
        }

        /// <summary>
        /// Tries the name as a face sprite first, then falls back to the icon container.
        /// </summary>
        private static Sprite IdentifyIcon(string name)
        {
            var face = ActorGenerator.FindFaceByName(name);

            if(face) return face;

            return IconContainer.FindIcon(name);
        }

        public enum StagePart { Spawning, Holders, Behaviours, Finished }

        /// <summary>
        /// Serialized record of one actor. Human-only fields stay at their defaults for vehicles,
        /// so an empty fNm and an hID of 0 mark a non-human, unheld actor.
        /// </summary>
        [System.Serializable]
        public class ActorData
        {
            public int id;
            public int o;
            public string j;
            public int hID;
            public int hSI;
            public int sSI;
            public int[] bSt;
            public string pl;
            public Vector3 pos;
            public float rot;
            public string spl;
            public float spT;
            public float spS;
            public float spO;
            public string fNm;
            public string lNm;
            public string dsc;
            public string fac;
            public int rac;
            public int hp;
            public int ep;
            public string[] trt;
            public StringIntPair[] trtT;
            public StringFloatPair[] pMd;
            public StringFloatPair[] pMl;
            public StringStringPair[] pSt;
            public Actor.HistoryEntry[] his;
            public StateData[] stt;
            public StringDoublePair[] inv;
            public StringStringPair[] sdD;
            public StringIntPair[] adI;
            public string adO;
            public string adS;


            public ActorData(ActorMovable actor, bool includeSideData = true)
            {
                id = actor.Index;
                o = actor.Owner;
                j = actor.Job;
                // Behaviour IDs are written in the actor's own order; SetData replays them in
                // reverse.
                actor.GetBehaviourDataForSerialization(out bSt);
                pl = actor.Poolable?.PoolName;
                pos = actor.transform.position;
                rot = actor.transform.eulerAngles.y;
                hp = actor.Health;


                actor.GetParamsForSerialization(out pMd, out pMl, out pSt);

                his = actor.History.ToArray();


                var statesList = new List<StateData>();
                foreach(var state in actor.States)
                {
                    statesList.Add(new StateData(state));
                }
                stt = statesList.ToArray();

                spl = actor.CurrentSplineName;
                spS = actor.CurrentSplineSpeed;
                spT = actor.CurrentSplineTarget;
                spO = actor.MovingOffsetX;

                inv = actor.SerializeInventory();
                
                if(actor is ActorHuman actorHuman)
                {
                    // Only humans record a holder. hID stores the holder actor's index, and hSI
                    // and sSI locate the slot and chosen sub-slot inside it.
                    if(actorHuman.ActorContaining)
                    {
                        var holder = actorHuman.ActorContaining;

                        hID = holder.Holder.Actor.Index;
                        var slot = holder.Holder.GetActorsSlot(actorHuman);
                        if(slot == null)
                        {
                            Debug.LogError("Actor in holder missing slot - " + actorHuman.ToStringShort(), actorHuman);
                        }
                        else
                        {
                            hSI = slot.Index;
                            var subSlot = slot.GetChoosenSubSlot();
                            // -1 records that no sub-slot was chosen.
                            sSI = subSlot != null ? subSlot.Index : -1;
                        }
                    }
                    else hID = 0;


                    fNm = actorHuman.FirstName;
                    lNm = actorHuman.LastName;
                    dsc = actorHuman.DescriptionLockit;
                    fac = actorHuman.Face.name;
                    rac = (int)actorHuman.ActorRace;

                    ep = actorHuman.Energy;

                    actorHuman.SerializeAdInformation(out adI, out adO, out adS, out trtT);

                    var traits = actorHuman.Traits;
                    // A null trait list is saved as an empty array.
                    trt = new string[traits?.Count ?? 0];
                    for(var t=0; t<trt.Length; ++t)
                    {
                        trt[t] = traits[t].ID;
                    }
                }

                // Side data can be left out via includeSideData, in which case sdD stays unset.
                if(includeSideData)
                {
                    var sideData = actor.GetSideData<ActorSideData>();
                    if(sideData)
                    {
                        var dataDictionary = new Dictionary<string, string>();
                        sideData.Serialize(ref dataDictionary);
                        sdD = dataDictionary.FromDictionary();
                    }
                }
            }

            [System.Serializable]
            public class StateData
            {
                public string id;
                public int ini;
                public int tim;
                public int oId;
                public StringStringPair[] cDt;

                /// <summary>
                /// Captures one active state with its timers, its owner's index and its own
                /// key/value data.
                /// </summary>
                public StateData(ActorStateInstance state)
                {
                    id = state.StateID;
                    ini = state.InitialTime;
                    tim = state.RemainingTime;
                    oId = state.Owner.Index;

                    var dictionary = new Dictionary<string, string>();
                    state.GetDataOnGameSave(dictionary);
                    cDt = dictionary.FromDictionary();
                }
            }
        }
    }
}
