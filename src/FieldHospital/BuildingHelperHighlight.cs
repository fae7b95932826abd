/*
 * Outlines a building in a color that shows how many patients are waiting compared with its
 * patient slot count. A subclass supplies the candidate actors and decides which of them count as
 * waiting. The base class recomputes when an actor enters or leaves the building's holder, when an
 * interior view closes, and every ten seconds of real time. Each refresh fills a shared scratch
 * list, counts the waiting patients, maps the count to a severity band, then forces an outline or
 * removes it before emptying the list.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital;

[RequireComponent(typeof(ActorBuilding))]
public abstract class BuildingHelperHighlightBase : MonoBehaviour
{
    /// <summary>
    /// Severity bands, ordered from none to worst; each band other than NoProblem picks its own
    /// outline color.
    /// </summary>
    private enum OutputState
    {
        NoProblem,
        SlightProblem,
        LowProblem,
        MediumProblem,
        BigProblem,
        ExtremeProblem
    }
    
    /// <summary>
    /// Seconds of unscaled time between periodic refreshes.
    /// </summary>
    private const float REFRESH_RATE = 10f;
    
    protected ActorBuilding _building;
    protected ActorHolder _holder;
    /// <summary>
    /// Scratch list reused across refreshes: FetchActors appends to it and RefreshState clears it
    /// afterwards, so it is empty at the start of each fetch.
    /// </summary>
    private List<ActorHuman> _actors = new List<ActorHuman>();
    private float _refreshTimer;
    
    protected int TotalCapacity
    {
        // Patient slot count reported by the holder, used as the denominator of the fill ratio.
        get => _holder.GetAvailableSlotsCount(null, false, SlotType.Patient, 0, false);
    }
    
    protected abstract void FetchActors(List<ActorHuman> actors);
    
    protected abstract int CountWaitingPatients(List<ActorHuman> actors);
    
    private void Awake()
    {
        _building = GetComponent<ActorBuilding>();
        _holder = GetComponent<ActorHolder>();
        
        Events.ActorsHolder.OnEnter.Subscribe(_holder, OnActorEnter);
        Events.ActorsHolder.OnLeave.Subscribe(_holder, OnActorLeave);
        Events.UI.Other.OnInteriorOpen += OnInteriorOpenClose;
    }
    
    private void OnDestroy()
    {
        if (_holder == null) return;
        
        Events.ActorsHolder.OnEnter.Unsubscribe(_holder, OnActorEnter);
        Events.ActorsHolder.OnLeave.Unsubscribe(_holder, OnActorLeave);
        Events.UI.Other.OnInteriorOpen -= OnInteriorOpenClose;
    }
    
    private void Update()
    {
        // Unscaled delta keeps the timer running at the same real-time pace whatever
        // Time.timeScale is.
        if ((_refreshTimer += Time.unscaledDeltaTime) < REFRESH_RATE) return;

        // Subtracting instead of zeroing carries the overshoot into the next interval, so
        // refreshes stay ten seconds apart on average.
        _refreshTimer -= REFRESH_RATE;
        RefreshState();
    }
    
    private void OnActorEnter(ActorHolder holder, ActorHuman actor)
    {
        RefreshState();
    }
    
    private void OnActorLeave(ActorHolder holder, ActorHuman actor)
    {
        RefreshState();
    }
    
    private void OnInteriorOpenClose(string interior, bool state)
    {
        // Only closing an interior (state false) triggers a refresh; opening one is ignored.
        if (state) return;
        RefreshState();
    }
    
    private void RefreshState()
    {
        FetchActors(_actors);
        
        var count = CountWaitingPatients(_actors);
        var state = EvaluateState(count);

        // With no waiting patients, any forced outline is removed instead of drawing a clear one.
        if (state == OutputState.NoProblem)
            _building.Selection.RemoveForcedOutline();
        else
        {
            var outline = EvaluateColor(state);
            _building.Selection.ForceOutline(outline);
        }
        
        // FetchActors only adds, so without this clear the actors would pile up across refreshes
        // and inflate the count.
        _actors.Clear();
    }

    private OutputState EvaluateState(int actorsCount)
    {
        if (actorsCount == 0) return OutputState.NoProblem;

        // For example, 3 waiting against 8 slots gives 0.375, which falls in LowProblem. With zero
        // slots and a non-zero count, the float division yields infinity, which lands in
        // ExtremeProblem.
        var percentageFilled = (float)actorsCount / TotalCapacity;
        if (percentageFilled < 0.30f)
            return OutputState.SlightProblem;
        if (percentageFilled < 0.50f)
            return OutputState.LowProblem;
        if (percentageFilled < 0.75f)
            return OutputState.MediumProblem;
        if (percentageFilled < 0.90f)
            return OutputState.BigProblem;
        return OutputState.ExtremeProblem;
    }
    
    private static Color EvaluateColor(OutputState state)
    {
        // Severity maps to GetColorById ids in descending order, so the worst band uses id 0.
        var color = state switch
        {
            OutputState.SlightProblem => ActorStateInjury.GetColorById(4),
            OutputState.LowProblem => ActorStateInjury.GetColorById(3),
            OutputState.MediumProblem => ActorStateInjury.GetColorById(2),
            OutputState.BigProblem => ActorStateInjury.GetColorById(1),
            OutputState.ExtremeProblem => ActorStateInjury.GetColorById(0),
            _ => Color.clear
        };
        
        return color;
    }
}

public class BuildingHelperHighlightRehab : BuildingHelperHighlightBase
{
    protected override void FetchActors(List<ActorHuman> actors)
    {
        // A pooled list holds the query result and is handed back to the pool once the filtered
        // actors have been copied out.
        var waitingPatients = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
        (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsWithJobAndState("", "rehab", ref waitingPatients);

        // Those on crutches or wheelchairs have the waiting state.
        // However, we don't want to count them as they cannot receive the treatment.
        foreach (var actor in waitingPatients)
        {
            if (actor.HasState("disability")) continue;
            
            actors.Add(actor);
        }
        
        ObjectPool.ReturnToGenericPool<List<ActorHuman>>(waitingPatients);
    }
    
    protected override int CountWaitingPatients(List<ActorHuman> actors)
    {
        var count = 0;

        foreach (var actor in actors)
        {
            // Only actors whose PostRehabDecision parameter is 0 count as waiting.
            if ((int)actor.GetParam("PostRehabDecision") == 0) count++;
        }
        
        return count;
    }
}
