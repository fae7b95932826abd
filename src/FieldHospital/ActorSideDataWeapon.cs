/*
 * Manages the gun a human actor carries: it gets a weapon instance from the pool or from a holder
 * slot, parents it to the running, standing or shooting hand transform, and drives the animator's
 * carrying flag, the line-of-sight range and the LineOfFire aiming root. Equip, unequip, death,
 * state, slot-entry, shot and reload events from the global Events hub call the handlers, which
 * AddEvents binds to the owning human. While a weapon is equipped and not shooting, Update swaps
 * the standing and running holders as the actor's speed changes. ActorLookAt turns the actor, or a
 * machine-gun station, so its aiming transform faces a target within the weapon's yaw clamp.
 */
using Base;
using Melravex.Graphic;
using System;
using UnityEngine;

#nullable disable
namespace FieldHospital;

public class ActorSideDataWeapon : ActorSideData
{
  [SerializeField]
  private Transform shootingWeaponHolder;
  [SerializeField]
  private Transform standingWeaponHolder;
  [SerializeField]
  private Transform runningWeaponHolder;
  [SerializeField]
  private string weaponName;
  /// <summary>
  /// Holder keys that RefreshAnimator compares to choose the parent transform; only shootingHolder
  /// marks the weapon as shooting.
  /// </summary>
  public static string shootingHolder = "shoot";
  public static string standingHolder = "hand";
  public static string runningHolder = "runningHand";
  /// <summary>
  /// Animator float set to 1 while a weapon is equipped and to 0 after unequipping.
  /// </summary>
  private static int _carryingGunHash = Animator.StringToHash("CarryingGun");
  /// <summary>
  /// Yaw bounds in degrees, recorded by GetWeapon when the weapon has a rotation clamp and read
  /// only by ActorLookAt.
  /// </summary>
  private float minRotation;
  private float maxRotation;
  /// <summary>
  /// Movement state at the last holder switch, so Update re-equips only when it changes.
  /// </summary>
  private bool _wasRunning;
  private LineOfFire _lof;
  /// <summary>
  /// Guards AddEvents against subscribing twice; RemoveEvents clears it.
  /// </summary>
  private bool _addedEvents;

  public ActorWeaponInstance Weapon { get; private set; }

  public bool IsMachineGun => this.Weapon is MachineGunStation;

  public bool IsEquipped { get; private set; }

  public bool IsShooting { get; private set; }

  private ActorHuman Human => this.Actor as ActorHuman;

  protected override void Awake()
  {
    base.Awake();
    this._lof = this.GetComponent<LineOfFire>();
  }

  public override void OnActorOwnerAssigned()
  {
    // Unsubscribes first because AddEvents returns early while the flag is set; without this, no
    // new subscription would be made for the current Human.
    if (this._addedEvents)
      this.RemoveEvents();
    this.AddEvents();
  }

  private void OnDestroy() => this.RemoveEvents();

  private void AddEvents()
  {
    if (this._addedEvents)
      return;
    this._addedEvents = true;
    Events.Actors.Equipment.OnWeaponEquip.Subscribe(this.Human, new Action<ActorHuman, string>(this.EquipWeapon));
    Events.Actors.Equipment.OnWeaponUnequip.Subscribe(this.Human, new Action<ActorHuman>(this.OnUnequipWeapon));
    Events.Actors.Equipment.OnSlotWeaponEquip.Subscribe(this.Human, new Action<ActorHuman, string, ActorWeaponInstance>(this.EquipSlotWeapon));
    // Slot entry is subscribed for every actor rather than keyed to this human, so OnSlotEnter has
    // to filter by human itself.
    Events.ActorsHolder.Slot.OnEnter.Subscribe(new Action<ActorHolder, ActorHuman>(this.OnSlotEnter));
    Events.Actors.States.OnDeath.Subscribe((Actor) this.Human, new Action<Actor, bool>(this.OnActorDeath));
    Events.Actors.States.OnStatesChanged.Subscribe((Actor) this.Human, new Action<Actor>(this.OnStateChanged));
    Events.Actors.States.OnDispose.Subscribe((Actor) this.Human, new Action<Actor>(this.UnequipWeapon));
    Events.Actors.Equipment.OnWeaponShot.Subscribe(this.Human, new Action<ActorHuman, Transform>(this.OnWeaponShot));
    Events.Actors.Equipment.OnWeaponReload.Subscribe(this.Human, new Action<ActorHuman>(this.OnWeaponReload));
  }

  private void RemoveEvents()
  {
    this._addedEvents = false;
    // Handlers are removed with new delegate instances; this works because C# delegates compare
    // equal by target and method.
    Events.Actors.Equipment.OnWeaponEquip.Unsubscribe(this.Human, new Action<ActorHuman, string>(this.EquipWeapon));
    Events.Actors.Equipment.OnWeaponUnequip.Unsubscribe(this.Human, new Action<ActorHuman>(this.OnUnequipWeapon));
    Events.Actors.Equipment.OnSlotWeaponEquip.Unsubscribe(this.Human, new Action<ActorHuman, string, ActorWeaponInstance>(this.EquipSlotWeapon));
    Events.ActorsHolder.Slot.OnEnter.Unsubscribe(new Action<ActorHolder, ActorHuman>(this.OnSlotEnter));
    Events.Actors.States.OnDeath.Unsubscribe((Actor) this.Human, new Action<Actor, bool>(this.OnActorDeath));
    Events.Actors.States.OnStatesChanged.Unsubscribe((Actor) this.Human, new Action<Actor>(this.OnStateChanged));
    Events.Actors.States.OnDispose.Unsubscribe((Actor) this.Human, new Action<Actor>(this.UnequipWeapon));
    Events.Actors.Equipment.OnWeaponShot.Unsubscribe(this.Human, new Action<ActorHuman, Transform>(this.OnWeaponShot));
    Events.Actors.Equipment.OnWeaponReload.Unsubscribe(this.Human, new Action<ActorHuman>(this.OnWeaponReload));
  }

  private void Update()
  {
    // While shooting, the weapon stays on the shooting holder whatever the speed.
    if (!this.IsEquipped || this.IsShooting)
      return;
    // Speeds above about 0.01 count as running.
    bool isRunning = (double) this.Human.CurrentSpeed > 0.0099999997764825821;
    if (isRunning == this._wasRunning)
      return;
    if (isRunning)
      this.EquipWeapon(this.Human, ActorSideDataWeapon.runningHolder);
    else
      this.EquipWeapon(this.Human, ActorSideDataWeapon.standingHolder);
    this._wasRunning = isRunning;
  }

  private void GetWeapon(ActorWeaponInstance slotWeapon = null)
  {
    // An existing weapon is kept, so a slot weapon passed here is ignored unless Weapon was
    // cleared first, as EquipSlotWeapon does for pooled weapons.
    if ((UnityEngine.Object) this.Weapon == (UnityEngine.Object) null)
    {
      if ((UnityEngine.Object) slotWeapon == (UnityEngine.Object) null)
        this.Weapon = ObjectPool.GetFromPool(this.weaponName).GetComponent<ActorWeaponInstance>();
      else
        this.Weapon = slotWeapon;
    }
    // Machine-gun stations use the machine_gun weapon data; any other weapon uses the main weapon
    // of the unit's job, and that data sets the sight range.
    string id = this.IsMachineGun ? "machine_gun" : GameData.Units[this.Human.Job].main_weapon;
    this.Human.LineOfSight.Range = GameData.Weapons[id].range_float;
    this._lof.SetAimingRoot(this.Weapon.BarrelTip);
    // A zero clamp means free rotation, and the earlier min and max values are left as they were.
    if ((double) this.Weapon.RotationClamp == 0.0)
      return;
    // Bounds are centred on the weapon's current yaw: yaw 10 with clamp 30 gives -20 to 40, and
    // ActorLookAt treats a negative minimum as a wrap past 0.
    this.minRotation = this.Weapon.transform.eulerAngles.y - this.Weapon.RotationClamp;
    this.maxRotation = this.Weapon.transform.eulerAngles.y + this.Weapon.RotationClamp;
  }

  public void EquipWeapon(ActorHuman actor, string holder)
  {
    this.GetWeapon();
    this.RefreshAnimator(holder);
  }

  public void EquipSlotWeapon(
    ActorHuman actor,
    string holder,
    ActorWeaponInstance slotWeapon = null)
  {
    // Only weapons with a pool record are returned here; a weapon without one stays assigned, and
    // GetWeapon then keeps it instead of slotWeapon.
    if ((UnityEngine.Object) this.Weapon != (UnityEngine.Object) null && this.Weapon.Poolable != null)
    {
      ObjectPool.ReturnToPool((IAutoPoolable) this.Weapon);
      this.Weapon = (ActorWeaponInstance) null;
    }
    this.GetWeapon(slotWeapon);
    this.RefreshAnimator(holder);
  }

  private void OnSlotEnter(ActorHolder holder, ActorHuman human)
  {
    if ((UnityEngine.Object) human != (UnityEngine.Object) this.Human || (UnityEngine.Object) holder == (UnityEngine.Object) null)
      return;
    HolderSlot actorsSlot = holder.GetActorsSlot(this.Human);
    // Only drive or seat slots cause an unequip; other slot types leave the weapon in hand.
    if ((actorsSlot.Type & SlotType.DrivePoint) <= SlotType.None && (actorsSlot.Type & SlotType.SeatPoint) <= SlotType.None)
      return;
    this.UnequipWeapon((Actor) this.Human);
  }

  private void RefreshAnimator(string holder)
  {
    this.Human.Animator.SetFloat(ActorSideDataWeapon._carryingGunHash, 1f);
    // Machine guns belong to their station and are not moved to a hand.
    if (!this.IsMachineGun)
    {
      if (holder == ActorSideDataWeapon.runningHolder)
        this.Weapon.transform.SetParent(this.runningWeaponHolder);
      else if (holder == ActorSideDataWeapon.standingHolder)
        this.Weapon.transform.SetParent(this.standingWeaponHolder);
      else if (holder == ActorSideDataWeapon.shootingHolder)
        this.Weapon.transform.SetParent(this.shootingWeaponHolder);
      // Snaps the weapon to the holder's origin; an unrecognised holder string leaves the parent
      // unchanged but still resets the local placement.
      this.Weapon.transform.LocalReset();
    }
    this.IsEquipped = true;
    // IsShooting also pauses Update's holder switching.
    this.IsShooting = holder == ActorSideDataWeapon.shootingHolder;
  }

  private void OnActorDeath(Actor actor, bool dispose) => this.UnequipWeapon(actor);

  private void OnStateChanged(Actor actor)
  {
    // Unequips once the human is no longer healthy; actors that are not human are ignored.
    if (!(actor is ActorHuman actorHuman) || actorHuman.IsHealthy())
      return;
    this.UnequipWeapon(actor);
  }

  public void OnUnequipWeapon(ActorHuman actor)
  {
    // Clearing Weapon first makes Dispose return early, so the instance is not sent back to the
    // pool and the aiming root stays set.
    this.Weapon = (ActorWeaponInstance) null;
    this.UnequipWeapon((Actor) actor);
  }

  public void UnequipWeapon(Actor actor)
  {
    // Does nothing while a combat behaviour runs, so death or state events during combat leave the
    // weapon equipped.
    if (actor.GetCurrentBehaviour<AIBehaviourCombatBase>(false) != null)
      return;
    this.Human.Animator.SetFloat(ActorSideDataWeapon._carryingGunHash, 0.0f);
    this.IsEquipped = false;
    this.IsShooting = false;
    // Restores the sight range from the unit's main weapon, undoing the machine-gun range that
    // GetWeapon may have set.
    this.Human.LineOfSight.Range = GameData.Weapons[GameData.Units[this.Human.Job].main_weapon].range_float;
    this.Dispose();
  }

  private void OnWeaponShot(Actor actor, Transform target)
  {
    // Muzzle effects play only when a weapon is held and the human is visible.
    if (!((UnityEngine.Object) this.Weapon != (UnityEngine.Object) null) || !this.Human.IsVisible())
      return;
    this.Weapon.Shoot();
  }

  private void OnWeaponReload(Actor actor)
  {
    if ((UnityEngine.Object) actor != (UnityEngine.Object) this.Human || !this.IsMachineGun)
      return;
    // Skips the reload when this human's slot in its containing holder has reloader as its
    // contents.
    HolderSlot actorsSlot = this.Human.ActorContaining.Holder.GetActorsSlot(this.Human);
    if ((UnityEngine.Object) actorsSlot != (UnityEngine.Object) null && actorsSlot.SlotContents == "reloader")
      return;
    this.Weapon.Reload();
  }

  public void Dispose()
  {
    if (!((UnityEngine.Object) this.Weapon != (UnityEngine.Object) null))
      return;
    // Machine guns stay with their station; only hand weapons go back to the pool.
    if (!this.IsMachineGun)
      ObjectPool.ReturnToPool(this.Weapon.Poolable);
    this._lof.SetAimingRoot((Transform) null);
    this.Weapon = (ActorWeaponInstance) null;
  }

  public void ActorLookAt(Transform target)
  {
    // The target goes to LineOfFire even when it is null, before the early return.
    if ((bool) (UnityEngine.Object) this._lof)
      this._lof.SetTarget(target);
    if ((UnityEngine.Object) target == (UnityEngine.Object) null)
      return;
    Transform transform = this.transform;
    // A machine gun rotates its own transform; otherwise the whole actor turns.
    if (this.IsMachineGun)
      transform = this.Weapon.transform;
    Quaternion inverseRotation = Quaternion.Inverse(transform.rotation);
    // Rotation of the aiming reference (the shooting holder, or the barrel tip for machine guns)
    // relative to the turned transform; it is removed below so that this reference, not the body,
    // points at the target.
    Quaternion weaponLocalRotation = !this.IsMachineGun ? inverseRotation * this.shootingWeaponHolder.transform.rotation : inverseRotation * this.Weapon.BarrelTip.rotation;
    Quaternion rotation = Quaternion.LookRotation((target.position - this.shootingWeaponHolder.position).normalized);
    Vector3 eulerAngles = (Quaternion.Inverse(weaponLocalRotation) * rotation).eulerAngles;
    // Only yaw is applied; pitch and roll are dropped.
    eulerAngles.x = eulerAngles.z = 0.0f;
    if ((UnityEngine.Object) this.Weapon != (UnityEngine.Object) null && (double) this.Weapon.RotationClamp != 0.0)
    {
      // With a non-negative minimum this is a plain clamp: bounds 20 to 80 turn a yaw of 100 into
      // 80.
      if ((double) this.minRotation >= 0.0)
      {
        eulerAngles.y = Mathf.Clamp(eulerAngles.y, this.minRotation, this.maxRotation);
      }
      else
      {
        // A negative minimum wraps past 0: with -20 to 40 the allowed yaw is 340 to 360 and 0 to
        // 40. A yaw of 100 lies in the gap and snaps to the nearer bound; since 340-100=240 is
        // more than 100-40=60, the result is 40.
        float wrappedMinRotation = 360f + this.minRotation;
        if ((double) eulerAngles.y > (double) this.maxRotation && (double) eulerAngles.y < (double) wrappedMinRotation)
        {
          if ((double) wrappedMinRotation - (double) eulerAngles.y < (double) eulerAngles.y - (double) this.maxRotation)
            eulerAngles.y = wrappedMinRotation;
          else
            eulerAngles.y = this.maxRotation;
        }
      }
    }
    transform.eulerAngles = eulerAngles;
  }
}
