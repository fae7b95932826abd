/*
 * Flow node that spawns pairs of soldiers at a named spot, one wounded and one carrier per pair.
 * Each carrier takes its patient to the admission tent and then returns to be disposed. Begin
 * spawns the pairs, stores the spawn position and the pooled carrier list in node storage,
 * subscribes to actor disposal, starts ticking and ends at once. Each Tick inspects carriers that
 * are no longer carrying and raises the reached and despawned outputs; lastDespawned fires once
 * disposal has emptied the list. Save and load convert the list to actor indices and back.
 */
using System;
using System.Collections.Generic;
using FSM;
using Base;

namespace FieldHospital {
    
public class SpawnSoldiersForAdmissionNode : ActionNode, ITickableNode, IOnThreadEndAction, IEventNode
{
    /// <summary>
    /// Storage keys are prefixed with the node's Name, which keeps this node's saved values apart
    /// from those of other nodes.
    /// </summary>
    private string anyReachedName;
    private string anyDespawnedName;
    private string noUnwoundedName;
    private string spawnPositionName;
    private string carriersListName;

    public SpawnSoldiersForAdmissionNode(NodeData data) : base(data)
    {
        anyReachedName = Name + "_anyReached";
        anyDespawnedName = Name + "_anyDespawned";
        noUnwoundedName = Name + "_noUnwounded";
        spawnPositionName = Name + "_spawnPosition";
        carriersListName = Name + "_carriers";
    }

    protected override void CreateEvents()
    {
        base.CreateEvents();

        _events["firstReached"] = new();
        _events["lastReached"] = new();
        _events["firstDespawned"] = new();
        _events["lastDespawned"] = new();
    }

    public override void Begin()
    {
        base.Begin();

        var woundedCount = (int)GetLinkedNumber("woundedCount");
        var wounds = GetLinkedObject("wounds") as List<string>;
        var spawnRef = EventPosition.GetPosition(GetLinkedString("spawn"));
        var spawnTransform = spawnRef.transform;

        // Nothing is spawned unless the spawn point resolves and there is at least one wound and
        // one soldier to create. The node still ends either way, but without ticking or raising
        // outputs.
        if (spawnTransform && woundedCount > 0 && wounds.Count > 0)
        {
            var spawnPosition = spawnTransform.position;
            Save(spawnPosition, spawnPositionName);
            
            var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
  
            var carriers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            var wounded = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            
            for (int i = 0; i < woundedCount; i++)
            {
                // Each wounded soldier gets an independently chosen random wound, so the same
                // wound can repeat.
                var wound = wounds[UnityEngine.Random.Range(0, wounds.Count)];
                
                var unwounded = player.Actors.CreateRandomActor("soldier", false, wound, null, true, true, -1, true);
                var carrier = player.Actors.CreateRandomActor("soldier", false, "", null, true, true, -1, false);
                
                // Both soldiers of an iteration share one offset around the spawn point, so each
                // carrier starts beside its own patient.
                var spawnOffset = MathUtility.GetSemiRandomPositionAround(spawnPosition, 1.5f, i, 5);
                
                unwounded.Warp(spawnOffset);
                carrier.Warp(spawnOffset);
                
                carriers.Add(carrier);
                wounded.Add(unwounded);

                // The wound is stored as its index in the injury keys plus 1.1, and is read back
                // by casting to int and subtracting 1. For example, index 3 becomes 4.1, then 4,
                // then 3. The extra 0.1 keeps the cast at the whole number.
                unwounded.SetParamModifier("StateToAdd", Array.IndexOf(GameData.Injuries.Keys, wound) + 1.1f);
            }

            // States are added only after every pair has been spawned and warped, and the
            // parameter is then reset to 0.
            foreach (var unwounded in wounded)
            {
                var state = (int)unwounded.GetParam("StateToAdd") - 1;
                var stateName = GameData.Injuries.Keys[state];
                
                unwounded.AddState(stateName);
                unwounded.SetParamModifier("StateToAdd", 0);
            }
            
            // Saved as false, which keeps the extra firstDespawned raise in Tick's first-reached
            // branch from running.
            SaveFlag(false, noUnwoundedName);
            
            var admissionTent = player.Actors.FindBuilding("admission_tent");
            for (int i = 0; i < carriers.Count; i++)
            {
                if (carriers[i] == null)
                    continue;
                
                // Wounded soldiers and carriers share list positions, so index i pairs each
                // carrier with its own patient's slot.
                var patientSlot = admissionTent.Holder.FindPatientSlotFor(wounded[i]);
                
                // Each carrier gets two orders: carry its patient to the tent slot, and move back
                // to the spawn position to be disposed.
                player.Orders.CreateBehaviour(BehaviourType.MoveAndDispose, carriers[i], null, null, null, (AIBehaviour.BehaviourParam)spawnPosition);
                player.Orders.CreateBehaviour(BehaviourType.Carry, carriers[i], wounded[i], admissionTent, patientSlot);
            }
            
            Save(carriers, carriersListName);
            // Only the wounded list goes back to the pool here; the carrier list stays in storage
            // until the thread ends.
            ObjectPool.ReturnToGenericPool(wounded);

            SubscribeEvents();
            
            NodeThread.Current.StartTicking(this);
            NodeThread.Current.SubscribeToOnEndAction(this);
        }

        End();
    }

    private void SubscribeEvents()
    {
        NodeThread.Current.SubscribeToEvent(Events.Actors.States.OnDispose, this, OnActorDispose);
    }

    private void UnsubscribeEvents()
    {
        NodeThread.Current.UnsubscribeFromEvent(Events.Actors.States.OnDispose, this);
    }

    /// <summary>
    /// Removes a disposed carrier from the stored list; an empty list is what lets Tick finish the
    /// node.
    /// </summary>
    private void OnActorDispose()
    {
        var actor = Events.Actors.States.OnDispose.lastParam;
        
        if (actor is not ActorHuman actorH)
            return;
        
        Load(out List<ActorHuman> carriers, carriersListName);

        if (carriers != null && carriers.Contains(actorH))
        {
            carriers.Remove(actorH);
        }
    }

    public void Tick()
    {
        Load(out List<ActorHuman> carriers, carriersListName);

        // A missing list, for example after OnThreadEnd has cleared storage, stops the ticking.
        if (carriers == null)
        {
            NodeThread.Current.StopTicking(this);
            return;
        }
        
        bool backMove = false;
        bool anyDespawned = false;
        
        for (int i = 0; i < carriers.Count; i++)
        {
            // A carrier that no longer has a carry behaviour is treated as either heading back or
            // already back.
            if (carriers[i].IsCurrentBehaviour(BehaviourType.Carry) == false)
            {
                // Back to spawn point
                UnityEngine.Vector3 spawnPosition = default;
                Load(ref spawnPosition, spawnPositionName);
                
                // A carrier that IsSameAs matches to the spawn position counts as despawned.
                // Otherwise, the MovesBackToDispose parameter marks it once, so backMove is true
                // only on the tick when a carrier first turns back.
                if (carriers[i].transform.position.IsSameAs(spawnPosition, 100f))
                {
                    anyDespawned = true;
                }
                else if (carriers[i].GetParam("MovesBackToDispose") < 1)
                {
                    carriers[i].SetParamModifier("MovesBackToDispose", 1);
                    backMove = true;
                }
            }
        }

        // firstReached is raised only on the first turn-back, guarded by the saved anyReached
        // flag. lastReached is raised on any turn-back tick where no carrier still has a carry
        // behaviour.
        if (backMove)
        {
            LoadFlag(out bool anyReached, anyReachedName);
            LoadFlag(out bool noUnwounded, noUnwoundedName);

            if (anyReached == false)
            {
                SaveFlag(true, anyReachedName);
                RaiseEvent("firstReached");
                
                if (noUnwounded)
                {
                    RaiseEvent("firstDespawned");
                }
            }

            bool last = true;
            for (int i = 0; i < carriers.Count; i++)
            {
                if (carriers[i].GetCurrentBehaviour<AIBehaviourCarry>(true) != null)
                {
                    last = false;
                    break;
                }
            }

            if (last)
            {
                RaiseEvent("lastReached");
            }
        }

        // firstDespawned is raised only the first time a carrier is found at the spawn position,
        // guarded by a saved flag.
        if (anyDespawned)
        {
            LoadFlag(out bool anyDespawnedFlag, anyDespawnedName);

            if (anyDespawnedFlag == false)
            {
                SaveFlag(true, anyDespawnedName);
                RaiseEvent("firstDespawned");
            }
        }

        // Once disposal has removed every carrier, lastDespawned fires and the node stops ticking
        // and unsubscribes.
        if (carriers.Count == 0)
        {
            RaiseEvent("lastDespawned");
            PerformNode();
        }
    }
    
    private void PerformNode()
    {
        ClearSavedObject("");
        NodeThread.Current.StopTicking(this);
        
        UnsubscribeEvents();
    }

    /// <summary>
    /// Camera handle output: the middle carrier (for example, index 2 of five), or null when no
    /// carriers are left.
    /// </summary>
    public override object GetObject(string name = "")
    {
        Load(out List<ActorHuman> carriers, carriersListName);

        if (carriers == null || carriers.Count == 0)
        {
            return null;
        }

        return carriers[carriers.Count / 2];
    }

    /// <summary>
    /// When the thread ends, returns the carrier list to the pool and clears storage; it does
    /// nothing when no thread is current.
    /// </summary>
    public void OnThreadEnd(NodeThread thread)
    {
        if (NodeThread.Current == null)
            return;
        
        Load(out List<ActorHuman> carriers, carriersListName);
        
        if (carriers != null)
        {
            ObjectPool.ReturnToGenericPool(carriers);
            ClearSavedObject("");
        }
    }

    /// <summary>
    /// Stores the carrier count and each carrier's Index as floats so that OnGameLoaded can rebuild
    /// the list, and saves the spawn position again alongside them.
    /// </summary>
    public void OnGameSave()
    {
        UnityEngine.Vector3 spawnPosition = default;
        Load(ref spawnPosition, spawnPositionName);
        Load(out List<ActorHuman> carriers, carriersListName);

        if (carriers == null)
            return;
        
        Save((float)carriers.Count, Name + "_carriersCount");
        for (int i = 0; i < carriers.Count; i++)
        {
            Save((float)carriers[i].Index, $"{Name}_carriers_{i}");
        }
        
        Save(spawnPosition, spawnPositionName);
    }

    public void OnGameLoaded()
    {
        var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

        Load(out int carriersCount, Name + "_carriersCount");
        // A zero or missing count leaves the carrier list unset, and Tick then stops ticking.
        if (carriersCount > 0)
        {
            var carriers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

            for (int i = 0; i < carriersCount; i++)
            {
                Load(out int index, $"{Name}_carriers_{i}");
                // Carriers are found by their saved index; a failed lookup or a non-human actor
                // adds null to the list.
                var actor = player.Actors.FindActorByIndex(index) as ActorHuman;
            
                carriers.Add(actor);
            }

            Save(carriers, carriersListName);
        }

        SubscribeEvents();
    }

    private static string EditorType => "FSM.ActionNodeEditor";
    private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>()
    {
        new("woundedCount", typeof(int)),
        new("wounds", typeof(System.Collections.IList)),
        new("backToSpawnPoint", typeof(bool)),
        new("spawn", typeof(string))
    };
    /// <summary>
    /// cameraHandle is served by GetObject rather than by an event.
    /// </summary>
    private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>()
    {
        new("firstReached", typeof(Action)),
        new("lastReached", typeof(Action)),
        new("firstDespawned", typeof(Action)),
        new("lastDespawned", typeof(Action)),
        new("cameraHandle", typeof(Actor))
    };
}

}
