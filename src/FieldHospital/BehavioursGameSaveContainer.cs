/*
 * Saves the AI behaviours of every player game agent and recreates them on load in two stages.
 * SetData first rebuilds each behaviour from saved actor, target and parameter IDs, then restores
 * its custom data. It then waits for the actors container to attach behaviours to actors and for
 * the FSM container's thread dependencies. Only after both does it fire each behaviour at its
 * saved part. The actors container waits on DataStageComplete in turn, so the two coroutines
 * advance in lockstep.
 */
namespace FieldHospital
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Base;
    using UnityEngine;
    using static Base.SpecificPairUtility;
    
    public class BehavioursGameSaveContainer : GameSaveContainer<BehavioursGameSaveContainer.Data, BehavioursGameSaveContainer.StagePart>
    {
        public bool DataStageComplete => Stage >= StagePart.Firing;
        public bool FiringStageComplete => Stage >= StagePart.Finished;

        /// <summary>
        /// Replaces Elements with one Data record per behaviour, gathered from each player game
        /// agent's orders.
        /// </summary>
        public override void GatherData()
        {
            Elements.Clear();
            for(var i=0; i<PlayersManager.PlayersCount; ++i)
            {
                var player = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
                if(player != null)
                {
                    foreach(var behaviour in player.Orders.AllBehaviours)
                    {
                        Elements.Add(new Data(behaviour));
                    }
                }
            }
        }

        private FHGameSaveWorker MyWorker => Worker as FHGameSaveWorker;

        public override IEnumerator SetData()
        {
            while(PlayersManager.PlayersCount == 0) yield return null;
            while(!Worker.FindContainer<FSMGameSaveContainer>().OusideDataSettingStageComplete) yield return null;

            var behaviours = new List<AIBehaviour>();

            // These lists are reused for every element and cleared after each
            // CreateBehaviourOnLoad call.
            var actors = new List<Actor>();
            var targets = new List<Actor>();
            var sideTargets = new List<Actor>();
            var structParams = new List<AIBehaviour.BehaviourParam>();

            foreach(var element in Elements)
            {
                var player = PlayersManager.GetPlayerAgent(element.o) as PlayerGameAgent;

                for(int a=0; a<element.act.Length; ++a)
                {
                    // Actor IDs that no longer resolve are dropped, so a behaviour may be rebuilt
                    // with fewer actors or targets than it saved.
                    var actor = MyWorker.FindActorByID(element.act[a]);
                    if(actor) actors.Add(actor);
                }

                for(int a=0; a<element.tar.Length; ++a)
                {
                    var actor = MyWorker.FindActorByID(element.tar[a]);
                    if(actor) targets.Add(actor);
                }

                for(int a=0; a<element.sTr.Length; ++a)
                {
                    var actor = MyWorker.FindActorByID(element.sTr[a]);
                    if(actor) sideTargets.Add(actor);
                }

                for(int a=0; a<element.BPr.Length; ++a)
                {
                    structParams.Add(element.BPr[a]);
                }

                var behaviour = player.Orders.CreateBehaviourOnLoad((BehaviourType)element.typ, actors, targets, sideTargets, structParams);
                // The saved index is reassigned so actors can find this behaviour by ID.
                behaviour.AssignIndex(element.id);
                behaviours.Add(behaviour);

                actors.Clear();
                targets.Clear();
                sideTargets.Clear();
                structParams.Clear();
            }

            // Custom data is restored in a separate loop after every behaviour exists.
            // behaviours[i] matches Elements[i] because each element creates exactly one
            // behaviour.
            for(int i=0; i<behaviours.Count; ++i)
            {
                behaviours[i].SetDataOnGameLoad(SpecificPairUtility.ToDictionary(Elements[i].cDt), Elements[i].cPt);
            }

            ProgressStage();

            while(!Worker.FindContainer<ActorsGameSaveContainer>().BehavioursStageComplete) yield return null;
            while(!Worker.FindContainer<FSMGameSaveContainer>().ThreadDependanciesStageComplete) yield return null;

            // Each behaviour fires with its saved owner and current part, resuming where it
            // stopped.
            for(int i=0; i<behaviours.Count; ++i)
            {
                behaviours[i].Fire(Elements[i].o, Elements[i].cPt);
            }
        }

        public enum StagePart { Data, Firing, Finished }

        [System.Serializable]
        public class Data
        {
            public int id;
            public int o;
            public int typ;
            public int cPt;
            public int[] act;
            public int[] tar;
            public int[] sTr;
            public AIBehaviour.BehaviourParam[] BPr;
            public StringStringPair[] cDt;

            /// <summary>
            /// Arrays are sized from the behaviour's counts and then filled by enumeration. Each
            /// entry stores an actor index instead of a reference, so it can be serialized.
            /// </summary>
            public Data(AIBehaviour behaviour)
            {
                id = behaviour.Index;
                o = behaviour.Owner;
                typ = (int)behaviour.Type;
                cPt = behaviour.CurrentPart;

                act = new int[behaviour.ActorsCount];
                tar = new int[behaviour.TargetsCount];
                sTr = new int[behaviour.SideTargetsCount];
                BPr = new AIBehaviour.BehaviourParam[behaviour.StructParamsCount];

                {
                    var i = 0;
                    foreach(var a in behaviour.Actors) act[i++] = a.Index;
                    i = 0;
                    foreach(var a in behaviour.Targets) tar[i++] = a.Index;
                    i = 0;
                    foreach(var a in behaviour.SideTargets) sTr[i++] = a.Index;
                    i = 0;
                    foreach(var a in behaviour.StructParams) BPr[i++] = a;
                }

                var dataDict = new Dictionary<string, string>();
                behaviour.GetDataOnGameSave(dataDict);
                cDt = dataDict.FromDictionary();
            }
        }
    }
}
