/*
 * Flow node that opens the task view with a merged table of required jobs, then reacts when the
 * player accepts or closes it. Begin gathers the job counts into a pooled dictionary kept in node
 * storage and raises the open event. It then saves the title under the empty key, subscribes to
 * the close and accept events, and ends without waiting. Both responses raise their own output,
 * return the dictionary to the pool and unsubscribe. OnGameLoaded subscribes again after a load.
 */
using System;
using System.Collections.Generic;
using FSM;
using Base;

namespace FieldHospital {
public class ShowTaskViewNode : ActionNode, IEventNode
{
    private readonly int _count;
    private string requiredJobsCache;
    /// <summary>
    /// Actors chosen on accept, exposed through GetObject; the list is cleared each time Begin
    /// runs.
    /// </summary>
    private List<ActorHuman> preparedActors;

    public ShowTaskViewNode(NodeData data) : base(data)
    {
        requiredJobsCache = Name + "requiredJobs";
        _count = data.GetInt("Count");
        preparedActors = new List<ActorHuman>(100);
    }

    public override void Begin()
    {
        base.Begin();
 
        string title = GetLinkedString("title");
        string objective = GetLinkedString("objective");
        int timeToComplete = (int)GetLinkedNumber("time");
        
        GetRequiredJobs();
        
        Dictionary<string, int> requiredJobs;
        Load(out requiredJobs, requiredJobsCache);
        
        Events.UI.Other.OnCallTaskView.Invoke(requiredJobs, title, objective, timeToComplete);
        
        if (preparedActors.Count > 0)
            preparedActors.Clear();
        
        // The title is kept so that OnAccept can tell an acceptance of this node's view from an
        // acceptance of another view.
        Save(title, "");
        
        SubscribeToEvent();
        
        End();
    }

    private void GetRequiredJobs()
    {
        Dictionary<string, int> requiredJobs = ObjectPool.GetFromGenericPool<Dictionary<string, int>>();

        // Job names repeated across inputs are summed; for example, two "medic" inputs of 2 and 3
        // become one entry of 5.
        for (int i = 0; i < _count; i++)
        {
            string job = GetLinkedString(PARAM[i]);
            int count = (int)GetLinkedNumber(PARAM_OUT[i]);
            
            if (!requiredJobs.ContainsKey(job))
                requiredJobs.Add(job, count);
            else
                requiredJobs[job] += count;
        }

        Save(requiredJobs, requiredJobsCache);
    }
    
    private void SubscribeToEvent()
    {
        NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnTaskViewClose, this, OnClose);
        NodeThread.Current.SubscribeToEvent(Events.UI.Other.OnAcceptTaskView, this, OnAccept);
    }

    private void UnsubscribeToEvent()
    {
        NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnTaskViewClose, this);
        NodeThread.Current.UnsubscribeFromEvent(Events.UI.Other.OnAcceptTaskView, this);
    }

    private void OnViewClose()
    {
        Dictionary<string, int> dict;
        Load(out dict, requiredJobsCache);
        ObjectPool.ReturnToGenericPool(dict);
            
        UnsubscribeToEvent();
    }

    private void OnClose()
    {
        RaiseEvent(nameof(OnClose));
        
        OnViewClose();
    }
    
    private void OnAccept()
    {
        string nodeName;
        Load(out nodeName, "");
        
        // An acceptance whose first parameter differs from the saved title is ignored and leaves
        // the subscriptions in place.
        if (nodeName != Events.UI.Other.OnAcceptTaskView.lastParam1)
            return;
        
        preparedActors.AddRange(Events.UI.Other.OnAcceptTaskView.lastParam2);
        
        RaiseEvent(nameof(OnAccept));
        
        OnViewClose();
    }

    public override object GetObject(string name = "")
    {
        return preparedActors;
    }

    protected override void CreateEvents()
    {
        base.CreateEvents();
        _events[nameof(OnAccept)] = new List<Action>();
        _events[nameof(OnClose)] = new List<Action>();
    }

    public static bool EditorOnly => true;
    public void OnGameSave() { }

    public void OnGameLoaded()
    {
        SubscribeToEvent();
    }
}

}
