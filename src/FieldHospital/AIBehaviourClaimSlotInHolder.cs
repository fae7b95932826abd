/*
 * Makes a human claim a given slot in a holder. A child LeaveEnterHolder behaviour runs first with
 * the human, the holder's actor and the slot. The human then walks to the slot and slides into it
 * over about one second. The slot is reserved when the behaviour starts and entered when the slide
 * ends.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;
namespace FieldHospital{
public class AIBehaviourClaimSlotInHolder:AIBehaviour{
private class Part2_MoveToSlot:Part<AIBehaviourClaimSlotInHolder>{
private UnityEngine.Vector3 pointBySlot;
private float seekDistance;
/// <summary>
/// Completes at once if the human already stands within the slot's enter distance. Otherwise the
/// human walks there with no stop margin.
/// </summary>
public override void Fire(){base.Fire();CalculateDistance();if(IsFinished()){AutoComplete=true;return;}RecalculatePath();}
/// <summary>
/// seekDistance holds EnterDistance squared to match the squared distance.
/// </summary>
public override bool IsFinished()=>UnityEngine.Vector3.SqrMagnitude(Behaviour.Human.transform.position-pointBySlot)<seekDistance;
public override void RareUpdate()
{
    
}
public override void Update()
{
    
}
private void CalculateDistance(){
pointBySlot=Behaviour.Slot.transform.position;
seekDistance=Behaviour.Slot.EnterDistance*Behaviour.Slot.EnterDistance;
// The walk target is the slot position snapped onto the human's walkable area within 10 units.
NavigationConfig.Current.SamplePosition(ref pointBySlot,Behaviour.Human.Movement.AreaMask,10);}
private void RecalculatePath(){
Behaviour.Human.MoveTo(pointBySlot,0);
    
}}
private class Part3_ClaimSlot:Part<AIBehaviourClaimSlotInHolder>{
private float lerp;
private UnityEngine.Vector3 initialPos;
public override void Fire(){base.Fire();
initialPos=Behaviour.Human.transform.position;
// A human already on the slot needs no slide. Otherwise the jump animation starts for trench slots
// and lerp restarts at 0.
if(Mathf.Approximately(UnityEngine.Vector3.SqrMagnitude(initialPos-Behaviour.Slot.transform.position),0)){
AutoComplete=true;return;}
TrenchEnterAnimation();
lerp=0;}
public override bool IsFinished()=>lerp>=1;
public override void RareUpdate()
{
    
}
/// <summary>
/// lerp grows by frame time, so the slide takes about one second (about 30 frames at 30 fps). The
/// slot is entered in the frame lerp reaches 1.
/// </summary>
public override void Update()
{
    CalculateNewPosition();
    FaceTheSlot();
    if(IsFinished()){
    Behaviour.Slot.Enter(Behaviour.Human);
    }
}
void TrenchEnterAnimation(){
if(!Behaviour.Slot.IsTrench){return;}
Behaviour.Human.Animator.SetTrigger(_animatorJumpingHash);
}
void CalculateNewPosition(){
lerp+=UnityEngine.Time.deltaTime;
UnityEngine.Vector3 position=Vector3.Lerp(initialPos, Behaviour.Slot.transform.position, lerp);
Behaviour.Human.transform.position=position;}
/// <summary>
/// Trench slots only: turns the human about the vertical axis toward the slot, where Slerp with 1
/// yields the target rotation. Landing triggers once the human is no more than 0.5 above the slot.
/// </summary>
void FaceTheSlot(){
if(!Behaviour.Slot.IsTrench){return;}
var directionToSlot = Behaviour.Slot.transform.position - Behaviour.Human.transform.position;
directionToSlot.y = 0;
directionToSlot = directionToSlot.normalized;
float rotationY = Mathf.Atan2(directionToSlot.x, directionToSlot.z) * Mathf.Rad2Deg;
Quaternion newRotation = Quaternion.Euler(0, rotationY, 0);
Quaternion finalRotation = Quaternion.Slerp(Behaviour.Human.transform.rotation, newRotation, 1);
Behaviour.Human.transform.rotation = finalRotation;
if(Behaviour.Human.transform.position.y - Behaviour.Slot.transform.position.y <= 0.5f)
{
    Behaviour.Human.Animator.SetTrigger(_animatorLandingHash);
}
}}
public override BehaviourType Type=>BehaviourType.ClaimSlotInHolder;
private ActorHuman Human=>actors[0] as ActorHuman;
private ActorHolder Holder=>sideTargets[0].Holder;
private HolderSlot Slot=>parameters.Count>0 ? parameters[0] as HolderSlot : null;
private static int _animatorJumpingHash = Animator.StringToHash("Jumping");
private static int _animatorJumpingForwardHash = Animator.StringToHash("JumpingForward");
private static int _animatorLandingHash = Animator.StringToHash("Landing");
public AIBehaviourClaimSlotInHolder():base(){
AddPart(new Part_ChildBehaviour(BehaviourType.LeaveEnterHolder));
AddPart(new Part2_MoveToSlot());
AddPart(new Part3_ClaimSlot());}
protected override void OnDispose(){}
/// <summary>
/// Disposes and refuses when the slot or holder is missing. It refuses without disposing if the
/// human is already in the holder or slot, or already holds the reservation.
/// </summary>
protected override bool OnFire(){
if(Slot==null || Holder==null){Dispose();return false;}
if(Holder.IsActorInside(Human) || Slot.IsActorInside(Human) || Slot.IsReservedBy(Human)){return false;}
Slot.Reserve(Human);
return true;}
protected override bool GetActorForChildPart(int id,ref List<Actor>actors){actors.Add(Human);return true;}
protected override bool GetSideActorForChildPart(int id,ref List<Actor>sidetargets){sidetargets.Add(this.Holder.Actor);return true;}
protected override bool GetParametersForChildPart(int id,ref List<object>parameters){parameters.Add(Slot);return true;}
protected override void GetCustomSerializationData(Dictionary<string,string>container){base.GetCustomSerializationData(container);
container["Slot"]=SerializationHelperFH.SerializeHolderSlot(this.Slot);}
/// <summary>
/// The saved slot is appended to parameters on load, and the "Slot" key must be present.
/// </summary>
protected override void ApplyCustomSerializationData(Dictionary<string,string>container){
base.ApplyCustomSerializationData(container);
parameters.Add(SerializationHelperFH.DeserializeHolderSlot(container["Slot"]));}}
}
