/*
 * Runs a seven-step carry job in which a carrier (actors[0]), optionally joined by a helper
 * (actors[1]), walks to a person (targets[0]), picks them up, takes them to a building, a vehicle
 * or a ground point, and sets them down. Each nested part reads its inputs through the parent's
 * properties, and these map onto the shared actors, targets, sideTargets, parameters and
 * structParams lists, so those lists must be filled in that layout before OnFire. Parts run in the
 * order the constructor adds them. The pickup step slows the carrier, and the last step restores
 * speed 1 and detaches the helper. If the target dies while being carried, the job is redirected
 * to a cemetery slot or to the current spot.
 */
using System;
using System.Collections.Generic;
using Base;
namespace FieldHospital{public class AIBehaviourCarryDummy:AIBehaviour{
private const float MinNavmeshDistance=5;
private const float MaxNavmeshDistance=50;
private static readonly string CommunicateCarriedDied="CommunicateCarriedDied";
/// <summary>
/// First step gets the carriers out of whatever holder they are in. When they are already outside,
/// it completes at once without issuing the order.
/// </summary>
private class Part1_LeaveInitialHolder:Part<AIBehaviourCarryDummy>{
public override void Fire(){base.Fire();
if(Behaviour.AreActorsOutside){AutoComplete=true;return;}
Behaviour.OrderAllActors(BehaviourType.LeaveEnterHolder);}
/// <summary>
/// Waits until the LeaveEnterHolder order has run and the actors are handed back to this behaviour.
/// </summary>
public override bool IsFinished()=>ActorsBackToBehaviour;
public override void Update()
{
}
public override void RareUpdate()
{
}}
private class Part2_MoveToTarget:Part<AIBehaviourCarryDummy>{
private UnityEngine.Vector3 pointByTarget=UnityEngine.Vector3.zero;
public override void Fire(){base.Fire();CalculateDestination();}
/// <summary>
/// Done when the carrier is within 1 unit of the chosen point, compared as a squared distance below
/// 1.
/// </summary>
public override bool IsFinished()
{
    var sqrMagnitude = (this.pointByTarget - Behaviour.MainCarrier.transform.position).sqrMagnitude;
    return sqrMagnitude<1;
}
public override void Update()
{
}
/// <summary>
/// Re-issues the path when the carrier has stopped (speed under 0.1) with no path pending. With two
/// actors, the same applies to the helper. An earlier destination that was skipped therefore gets
/// retried.
/// </summary>
public override void RareUpdate(){
if(Behaviour.MainCarrier.CurrentSpeed<0.1f && !Behaviour.MainCarrier.Movement.PathPending ||
Behaviour.actors.Count>1 && Behaviour.Helper.CurrentSpeed<0.1f && !Behaviour.Helper.Movement.PathPending){
CalculateDestination();}}
private void CalculateDestination(){
// A target standing free is approached directly. A target inside a vehicle is met 3 units from the
// vehicle toward the carrier. A target in an inside slot of a building is met at the building door
// closest to the first actor.
UnityEngine.Vector3 target=Behaviour.CarryTarget.transform.position;
if(Behaviour.CarryTarget.ActorContaining!=null){
Actor actor=Behaviour.CarryTarget.ActorContaining;
if(actor is ActorVehicle){
target=UnityEngine.Vector3.MoveTowards(actor.transform.position,Behaviour.MainCarrier.transform.position,3f);
}else if(actor is ActorBuilding){
HolderSlot slot=actor.Holder.GetActorsSlot(Behaviour.CarryTarget);
if(slot!=null && !slot.IsOutside){
target=actor.Holder.GetClosestDoor(Behaviour.actors[0].transform.position,false).EntryPoint;}}}
this.pointByTarget=target;
// Snaps the point onto the carrier's walkable area within 4 units. If the snapped point lies more
// than 5 units from the wanted one, no destination is set now and RareUpdate tries again later.
NavigationConfig.Current.SamplePosition(ref this.pointByTarget,Behaviour.MainCarrier.Movement.AreaMask,4f);
if(UnityEngine.Vector3.Distance(target,this.pointByTarget)>MinNavmeshDistance){return;}
Behaviour.SetActorsDestination(this.pointByTarget);}
public override void OnDebugGUI(){base.OnDebugGUI();
DebugDrawLine(UnityEngine.Color.green,Behaviour.MainCarrier.transform.position,this.pointByTarget);}}
/// <summary>
/// Brings the helper to the carrier and puts the helper into the carrier's holder as a Worker. A
/// lone carrier skips this step.
/// </summary>
private class Part3_CombineActors:Part<AIBehaviourCarryDummy>{
public override void Fire(){base.Fire();if(Behaviour.actors.Count==1){AutoComplete=true;return;}CalculateDestination();}
/// <summary>
/// Finishes on holder membership, which CheckIfIsInRange sets once the two are close.
/// </summary>
public override bool IsFinished()=>Behaviour.MainCarrier.Holder.IsActorInside(Behaviour.Helper);
public override void Update(){CheckIfIsInRange();}
public override void RareUpdate(){if(Behaviour.Helper.CurrentSpeed<0.1f){CalculateDestination();}}
private void CalculateDestination(){
var target=Behaviour.MainCarrier.transform.position;
var prev = target;
// The helper heads for the carrier's position snapped within 1 unit, with 1 passed as the second
// destination argument. The same 5-unit rule as in the walking step skips the order.
NavigationConfig.Current.SamplePosition(ref target,Behaviour.MainCarrier.Movement.AreaMask,1f);
if(UnityEngine.Vector3.Distance(target, prev)>MinNavmeshDistance){return;}
Behaviour.SetActorsDestination(target,1);
}
private void CheckIfIsInRange(){
// Turns the carrier each frame to face along the line from the helper through the carrier, that
// is, away from the helper.
UnityEngine.Vector3 lookingDirection = Behaviour.MainCarrier.transform.position - Behaviour.Helper.transform.position;
Behaviour.MainCarrier.transform.LookAt(Behaviour.MainCarrier.transform.position+lookingDirection);
var sqrMagnitude = (Behaviour.MainCarrier.transform.position - Behaviour.Helper.transform.position).sqrMagnitude;
// A squared distance under 1.25 means about 1.12 units apart, close enough to join.
if(sqrMagnitude<1.25f){
Behaviour.MainCarrier.Holder.ActorEnter(Behaviour.Helper,SlotType.Worker);}}}
/// <summary>
/// Picks the target up within Fire and completes at once.
/// </summary>
private class Part4_FetchTarget:Part<AIBehaviourCarryDummy>{
public override void Fire(){
base.Fire();AutoComplete=true;Combine();}
public override bool IsFinished()=>true;
public override void Update()
{
}
public override void RareUpdate()
{
}
private void Combine(){
Actor containing=Behaviour.CarryTarget.ActorContaining;
// The Actor reference is tested as a bool, so a target not held anywhere skips the leave call. The
// target then enters the carrier's holder as a Patient and the slowed carry speed is applied.
if(containing){
containing.Holder.ActorLeave(Behaviour.CarryTarget);}
Behaviour.MainCarrier.Holder.ActorEnter(Behaviour.CarryTarget,SlotType.Patient);
Behaviour.ApplyMovementPenalty();}}
private class Part5_CarryTargetToDestination:Part<AIBehaviourCarryDummy>{
private UnityEngine.Vector3 movementTarget;
private HolderDoor targetDoor=null;
private float _recalculateDelay;
private float moveMargin=2;
public override void Fire(){base.Fire();this._recalculateDelay = 0;CalculateTarget();}
/// <summary>
/// With a door chosen, arrival means being inside that door's area. Otherwise it means being within
/// moveMargin (2 units) on the flat plane, compared squared against 4.
/// </summary>
public override bool IsFinished(){
if(targetDoor!=null){return targetDoor.IsWithinArea(Behaviour.MainCarrier.transform.position);}
return Behaviour.MainCarrier.transform.position.FlatSqrDistanceTo(movementTarget)<moveMargin*moveMargin;}
public override void Update()
{
    // While the carrier moves or a path is pending, the retry timer resets. Once it has stopped, a
    // nearest walkable point (within 50 units) more than 2 units away means the carrier is moved
    // onto it. Otherwise, after 1 second of unscaled stopped time (about 60 frames at 60 fps), the
    // move to movementTarget is reissued.
    if (Behaviour.MainCarrier.CurrentSpeed > 0.1f || Behaviour.MainCarrier.Movement.PathPending)
    {
        this._recalculateDelay = 0;
        return;
    }

    var position = Behaviour.MainCarrier.transform.position;
    var prev = position;

    Behaviour.MainCarrier.Movement.SamplePosition(ref position, MaxNavmeshDistance);

    if (UnityEngine.Vector3.Distance(prev, position) > moveMargin)
    {
        Behaviour.MainCarrier.LerpTo(prev, position);
    }
    else
    {
        if ((this._recalculateDelay += UnityEngine.Time.unscaledDeltaTime) < 1)
            return;
        Behaviour.MainCarrier.MoveTo(movementTarget, moveMargin);
    }
    this._recalculateDelay = 0;
}
public override void RareUpdate(){
// Handles death during the carry once, guarded by _carryingCadaver. The slot type becomes Dead,
// the old slot reservation and destination are dropped, and an empty Dead slot in the owner's
// cemetery becomes the new slot and destination. With no cemetery slot and no carry point, the
// current position becomes the carry point, so the body is set down where the carrier stands.
// CalculateTarget then redirects the move.
if(!Behaviour._carryingCadaver && Behaviour.CarryTarget.Health<=0){
Behaviour._carryingCadaver = true;
Behaviour.TargetSlotType = SlotType.Dead;
PlayerGameAgent agent = Base.PlayersManager.GetPlayerAgent(Behaviour.MainCarrier.Owner) as PlayerGameAgent;
if(Behaviour.TargetSlot!=null){
Behaviour.TargetSlot.Unreserve(Behaviour.CarryTarget);
Behaviour.parameters.Clear();}
Behaviour.sideTargets.Clear();
targetDoor = null;
ActorBuilding cemetery= agent.Actors.FindBuilding("cemetery");
HolderSlot slot = cemetery!=null ? cemetery.Holder.FindEmptySlot(Behaviour.CarryTarget,SlotType.Dead) : null;
if(slot!=null){
slot.Reserve(Behaviour.CarryTarget);
Behaviour.sideTargets.Add(cemetery);
Behaviour.parameters.Add(slot);
}else if(Behaviour.structParams.Count==0){
Behaviour.structParams.Add(Behaviour.MainCarrier.transform.position);}
CalculateTarget();}}
private void CalculateTarget(){
// With no building destination, the carrier walks to the vehicle's position or else to CarryPoint.
// For a building, it walks to an outside target slot, else to the door closest to the carrier
// (kept for IsFinished), else to the building's own position. The carrier is then moved onto the
// navmesh or sent off, using the same 2-unit rule as Update.
if(Behaviour.CarryDestination==null){
movementTarget=Behaviour.CarryDestinationVehicle!=null ? Behaviour.CarryDestinationVehicle.transform.position : Behaviour.CarryPoint;
}else if(Behaviour.TargetSlot && Behaviour.TargetSlot.IsOutside){
movementTarget=Behaviour.TargetSlot.transform.position;
}else if(Behaviour.CarryDestination.Holder.HasDoors){
targetDoor= Behaviour.CarryDestination.Holder.GetClosestDoor(Behaviour.MainCarrier.transform.position,true);
movementTarget=targetDoor.EntryPoint;
}else{
movementTarget=Behaviour.CarryDestination.transform.position;}

var position = Behaviour.MainCarrier.transform.position;
var prev = position;

Behaviour.MainCarrier.Movement.SamplePosition(ref position,MaxNavmeshDistance);


if(UnityEngine.Vector3.Distance(prev, position)>moveMargin)
{
    Behaviour.MainCarrier.LerpTo(prev, position);
}
else
{
    Behaviour.MainCarrier.MoveTo(movementTarget, moveMargin);
}
}
public override void Dispose(){base.Dispose();targetDoor=null;}
public override void OnDebugGUI(){base.OnDebugGUI();DebugDrawLine(UnityEngine.Color.blue, Behaviour.MainCarrier.transform.position, movementTarget);}}
private class Part6_PutTargetIntoSlot:Part<AIBehaviourCarryDummy>{
private bool isComplete;
private HolderSlot destinationSlot;
private UnityEngine.Vector3 dropPosition;
/// <summary>
/// For a point destination the target is released on the spot and the step completes. For a
/// building or vehicle it keeps looking for a slot.
/// </summary>
public override void Fire(){base.Fire();isComplete=!IsDestinationBuilding();if(!isComplete){SeekSlot();}}
public override bool IsFinished()=>isComplete;
public override void Update()
{
}
public override void RareUpdate()
{
// Retries every rare update until SeekSlot finds a free slot.
if(!isComplete){SeekSlot();}
}
private bool IsDestinationBuilding(){
if(Behaviour.CarryDestination==null && Behaviour.CarryDestinationVehicle==null){
Behaviour.MainCarrier.Holder.ActorLeave(Behaviour.CarryTarget);
dropPosition=Behaviour.CarryPoint;
NavigationConfig.Current.SamplePosition(ref dropPosition,Behaviour.MainCarrier.Movement.AreaMask,1f);
return false;}return true;}
private void SeekSlot(){
// A slot chosen up front is used as is. Otherwise the destination building is searched for an
// empty slot of TargetSlotType, and if none is free the step waits.
if(Behaviour.TargetSlot==null){
destinationSlot=Behaviour.CarryDestination.Holder.FindEmptySlot(Behaviour.CarryTarget,Behaviour.TargetSlotType);
if(destinationSlot==null){return;}
destinationSlot.Reserve(Behaviour.CarryTarget);
}else{destinationSlot=Behaviour.TargetSlot;}
isComplete=true;
ActorHuman actor=Behaviour.CarryTarget;
SlotType type=Behaviour.TargetSlotType;
// The target's own behaviour is cleared and it leaves the carrier with false passed. The slot is
// then reserved for it, and it enters the vehicle's holder, or else the building's, with the
// chosen slot type.
actor.ClearBehaviour();
Behaviour.MainCarrier.Holder.ActorLeave(actor,false);
if(destinationSlot){destinationSlot.Reserve(actor);}
if(Behaviour.CarryDestination==null && Behaviour.CarryDestinationVehicle!=null){
Behaviour.CarryDestinationVehicle.Holder.ActorEnter(actor,type);
}else{Behaviour.CarryDestination.Holder.ActorEnter(actor,type);
}}}
private class Part7_SplitActors:Part<AIBehaviourCarryDummy>{
public override void Fire(){
base.Fire();
AutoComplete=true;
// Restores normal speed before separating the helper from the carrier.
Behaviour.MainCarrier.SetMovementSpeed(1);
SplitActors();
}
public override bool IsFinished()=>true;
public override void Update()
{
}
public override void RareUpdate()
{
}
private void SplitActors(){
if(Behaviour.actors.Count==1 || Behaviour.Helper==null){return;}
Actor carrierPrevActorContaining=(Behaviour.MainCarrier as ActorHuman).ActorContaining;
Actor helperPrevActorContaining=Behaviour.Helper.ActorContaining;
ActorHuman helper=Behaviour.Helper;
Behaviour.MainCarrier.Holder.ActorLeave(helper);
// If the carrier is inside some actor that the helper is not already in, the helper is put into it
// as a Worker, so both end up in the same place.
if(carrierPrevActorContaining!=null && helperPrevActorContaining!=carrierPrevActorContaining){
carrierPrevActorContaining.Holder.ActorEnter(helper,SlotType.Worker);}
var position=helper.transform.position;
// The helper is warped to the nearest walkable point within 15 units and its movement is switched
// back on.
NavigationConfig.Current.SamplePosition(ref position,helper.Movement.AreaMask,15f);
helper.Movement.Warp(position);
helper.Movement.ToggleMovement(true);}}
public override BehaviourType Type=>BehaviourType.CarryDummy;
protected override OnTargetDeath OnTargetDeathEffect=>OnTargetDeath.Nothing;
/// <summary>
/// Set in OnFire and on death during the carry, so the death handling runs at most once.
/// </summary>
private bool _carryingCadaver=false;
public ActorMovable MainCarrier=>actors[0] as ActorMovable;
public ActorHuman Helper=>actors.Count>1 ? actors[1] as ActorHuman : null;
public ActorHuman CarryTarget=>targets[0] as ActorHuman;
/// <summary>
/// Both destination properties read sideTargets[0], so at most one of them is non-null. Empty lists
/// yield null or Vector3.zero.
/// </summary>
public ActorBuilding CarryDestination=>sideTargets.Count>0 ? sideTargets[0] as ActorBuilding : null;
public ActorVehicle CarryDestinationVehicle=>sideTargets.Count>0 ? sideTargets[0] as ActorVehicle : null;
public UnityEngine.Vector3 CarryPoint=>structParams.Count>0 ? structParams[0].Vector3 : UnityEngine.Vector3.zero;
public HolderSlot TargetSlot=>parameters.Count>0 ? parameters[0] as HolderSlot : null;
/// <summary>
/// Slot kind requested from the destination: Dead, Patient or BuildingOverflow. It is set in OnFire
/// and switched to Dead on death.
/// </summary>
private SlotType TargetSlotType;
public AIBehaviourCarryDummy():base(){
AddPart(new Part1_LeaveInitialHolder());
AddPart(new Part2_MoveToTarget());
AddPart(new Part3_CombineActors());
AddPart(new Part4_FetchTarget());
AddPart(new Part5_CarryTargetToDestination());
AddPart(new Part6_PutTargetIntoSlot());
AddPart(new Part7_SplitActors());}
protected override bool OnFire(){
// Refuses to start without a target, or without any of a building destination, a slot parameter or
// a carry point.
if(CarryTarget==null){return false;}
if(CarryDestination==null && parameters.Count==0 && structParams.Count==0){return false;}
_carryingCadaver=CarryTarget.Health<=0;
// A dead or "cadaver" target always goes to a Dead slot. A living one goes to Patient, or to
// BuildingOverflow when the given slot has type HolderCapacityOverflow. A given slot is reserved
// right away.
if(TargetSlot!=null){
if(TargetSlot.Type != SlotType.HolderCapacityOverflow)
{
    TargetSlotType = CarryTarget.Health<=0 || CarryTarget.HasState("cadaver") ? SlotType.Dead : SlotType.Patient; 
}
else
{
    TargetSlotType = CarryTarget.Health<=0 || CarryTarget.HasState("cadaver") ? SlotType.Dead : SlotType.BuildingOverflow;
}
TargetSlot.Reserve(CarryTarget);}
else{TargetSlotType = CarryTarget.Health<=0 || CarryTarget.HasState("cadaver") ? SlotType.Dead : SlotType.Patient;}
// When a save is being loaded and the current part index is 4, the carry speed penalty is applied
// again.
if(GameSave.LoadPending)
{
    if(CurrentPart==4)
    {
        ApplyMovementPenalty();
    }
}
return true;}
protected override void OnDispose(){}
/// <summary>
/// Saves the target slot under "Slot". Loading appends it to parameters, where TargetSlot reads it.
/// </summary>
protected override void GetCustomSerializationData(Dictionary<string,string>container){base.GetCustomSerializationData(container);
if(TargetSlot!=null){container["Slot"]=SerializationHelperFH.SerializeHolderSlot(TargetSlot);}}
protected override void ApplyCustomSerializationData(Dictionary<string,string>container){base.ApplyCustomSerializationData(container);
if(container.TryGetValue("Slot",out string slot)){parameters.Add(SerializationHelperFH.DeserializeHolderSlot(slot));}}
/// <summary>
/// Reads the carrier job's velocity_load. When that is 0 it falls back to 0.6 with a helper or 0.4
/// alone, so a lone carrier walks at 0.4 until the last step sets 1.
/// </summary>
private void ApplyMovementPenalty(){
float speedPenalty=GameData.Units[MainCarrier.Job].GetFloat("velocity_load");
if(UnityEngine.Mathf.Approximately(speedPenalty,0)){speedPenalty=0.6f;if(Helper==null){speedPenalty=0.4f;}}
MainCarrier.SetMovementSpeed(speedPenalty);}
}}
