/*
 * Trench aggregation point that sends supply runs from its child TrenchSupplySlots at random
 * intervals and reports on its idle soldier slots. Awake collects the supply slots, shuffles them
 * into a queue and subscribes to the combat events. Update advances a timer and, once the interval
 * is reached, NextSupplyRun pops the first slot that can run, starts it and draws a new interval.
 * When the queue empties it is rebuilt and reshuffled. While an attack is in progress, or while a
 * save or scene is loading, no supply runs start.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
  public class ActorSideDataAggregationPoint : ActorSideData
  {
    [SerializeField]
    private IdleSoldierSlot[] idleSoldierSlots;
    private TrenchSupplySlot[] _trenchSupplySlots;
    private List<TrenchSupplySlot> nextSupplySlots;
    private float _timeBetweenSupplyRuns;
    private float _currentTimeBetween;
    private bool isAttackInProgress;

    private PlayerGameAgent DummyPlayer => PlayersManager.GetPlayerAgent(2) as PlayerGameAgent;

    public ActorBuilding Building => this.actor as ActorBuilding;

    public override string IconPoolOverride => "HUD_IconTrenches";

    protected override void Awake()
    {
      base.Awake();
      // Includes inactive children only if GetComponentsInChildren defaults allow it; the shuffle
      // below needs this array filled first.
      this._trenchSupplySlots = this.GetComponentsInChildren<TrenchSupplySlot>();
      this.RandomizeSupplySlotsOrder();
      Events.Gameplay.Combat.OnAttack += new System.Action(this.AttackStarted);
      Events.Gameplay.Combat.OnDefenseComplete += new System.Action(this.AttackFinished);
    }

    private void Start() => Events.UI.Icons.OnRequest.Invoke((IHUDIcon) this.Building);

    private void AttackStarted() => this.isAttackInProgress = true;

    private void AttackFinished() => this.isAttackInProgress = false;

    private void Update()
    {
      // Because of short-circuit evaluation, the timer only advances when nothing is loading and
      // no attack is running, so those periods pause the countdown instead of queuing a run.
      if (GameSave.LoadPending || SceneLoader.IsLoadingScene || this.isAttackInProgress || (double) (this._currentTimeBetween += DayTimeController.TimeFlowDeltaTime) < (double) this._timeBetweenSupplyRuns)
        return;
      this.NextSupplyRun();
    }

    /// <summary>
    /// Rebuilds the queue from every supply slot, then shuffles it by walking back from the end and
    /// swapping each position with a random earlier index. It also resets the interval timer.
    /// </summary>
    private void RandomizeSupplySlotsOrder()
    {
      List<TrenchSupplySlot> trenchSupplySlotList = this.nextSupplySlots;
      if (trenchSupplySlotList != null)
        trenchSupplySlotList.Clear();
      this.nextSupplySlots = new List<TrenchSupplySlot>();
      for (int index = 0; index < this._trenchSupplySlots.Length; ++index)
        this.nextSupplySlots.Add(this._trenchSupplySlots[index]);
      int remaining = this.nextSupplySlots.Count;
      while (remaining > 1)
      {
        --remaining;
        // Unity's integer Random.Range excludes the upper bound, so swapIndex is always below
        // remaining.
        int swapIndex = Random.Range(0, remaining);
        TrenchSupplySlot nextSupplySlot = this.nextSupplySlots[swapIndex];
        this.nextSupplySlots[swapIndex] = this.nextSupplySlots[remaining];
        this.nextSupplySlots[remaining] = nextSupplySlot;
      }
      this.RandomizeTimeBetweenRuns();
    }

    private void RandomizeTimeBetweenRuns()
    {
      this._currentTimeBetween = 0.0f;
      // Gives an interval between 10 and 30 units of TimeFlowDeltaTime.
      this._timeBetweenSupplyRuns = 10f + Random.Range(0.0f, 20f);
    }

    /// <summary>
    /// Takes the first queued slot whose CanRun is true and removes it from the queue; slots that
    /// cannot run stay queued for later calls.
    /// </summary>
    private void NextSupplyRun()
    {
      if (this.nextSupplySlots.Count == 0)
        this.RandomizeSupplySlotsOrder();
      TrenchSupplySlot nextSupplySlot = (TrenchSupplySlot) null;
      int slotIndex = 0;
      while ((Object) nextSupplySlot == (Object) null)
      {
        // If no queued slot can run, this returns without resetting the timer, so Update tries
        // again on every following frame until one can.
        if (slotIndex >= this.nextSupplySlots.Count)
          return;
        if (!this.nextSupplySlots[slotIndex].CanRun)
        {
          ++slotIndex;
        }
        else
        {
          nextSupplySlot = this.nextSupplySlots[slotIndex];
          this.nextSupplySlots.Remove(nextSupplySlot);
        }
      }
      nextSupplySlot.StartSupplyRun();
      this.RandomizeTimeBetweenRuns();
    }

    /// <summary>
    /// Counts only slots whose GameObject is active in the hierarchy; disabled slots are ignored.
    /// </summary>
    public int IdleSoldierSlotsCount()
    {
      int activeSlots = 0;
      for (int index = 0; index < this.idleSoldierSlots.Length; ++index)
      {
        if (this.idleSoldierSlots[index].gameObject.activeInHierarchy)
          ++activeSlots;
      }
      return activeSlots;
    }

    public int FreeIdleSoldierSlotsCount()
    {
      int freeSlots = 0;
      for (int index = 0; index < this.idleSoldierSlots.Length; ++index)
      {
        // A slot counts as free only if it is active, its Slot reports IsFree and nothing holds
        // reservation 0 on it.
        if (this.idleSoldierSlots[index].gameObject.activeInHierarchy && this.idleSoldierSlots[index].Slot.IsFree && (Object) this.idleSoldierSlots[index].Slot.GetReserver(0) == (Object) null)
          ++freeSlots;
      }
      return freeSlots;
    }

    /// <summary>
    /// Uses the same test as FreeIdleSoldierSlotsCount and returns the first match in array order,
    /// or null when none is free.
    /// </summary>
    public IdleSoldierSlot GetFreeIdleSoldierSlot()
    {
      for (int index = 0; index < this.idleSoldierSlots.Length; ++index)
      {
        if (this.idleSoldierSlots[index].gameObject.activeInHierarchy && this.idleSoldierSlots[index].Slot.IsFree && (Object) this.idleSoldierSlots[index].Slot.GetReserver(0) == (Object) null)
          return this.idleSoldierSlots[index];
      }
      return (IdleSoldierSlot) null;
    }

    public override void OnActorOwnerAssigned()
    {
    }

    /// <summary>
    /// Removes the handlers added in Awake so the events stop calling this component after it is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
      Events.Gameplay.Combat.OnAttack -= new System.Action(this.AttackStarted);
      Events.Gameplay.Combat.OnDefenseComplete -= new System.Action(this.AttackFinished);
    }
  }
}
