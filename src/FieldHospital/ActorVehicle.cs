/*
 * Drives a vehicle actor: engine sounds, night lights, stats, and a visual model that follows the
 * terrain and steers its wheels along the current spline. MoveTo and MoveBySpline start the
 * engine. Update stops it after a second at standstill and feeds a smoothed speed ratio to the
 * looping engine sound. Movement and lights both depend on a Worker being inside the holder, so
 * entering or leaving the holder and time-of-day changes recheck the lights.
 */
using Base;
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace FieldHospital;

public class ActorVehicle : ActorMovable
{
  [SerializeField]
  private Transform model;
  [SerializeField]
  private Transform[] frontWheels;
  [SerializeField]
  private Transform[] backWheels;
  [SerializeField]
  private Transform[] frontWheelsModels;
  [SerializeField]
  private Transform[] backWheelsModels;
  [SerializeField]
  private StudioEventEmitter engineStart;
  [SerializeField]
  private StudioEventEmitter engineStop;
  [SerializeField]
  private StudioEventEmitter engineLoop;
  [SerializeField]
  private GameObject lightsParent;
  [SerializeField]
  private float turningSpeedLoss;
  [SerializeField]
  private float minTurningSpeed = 2f;
  [SerializeField]
  private float wheelRadius = 0.2f;
  [SerializeField]
  private float wheelTurningSpeed = 0.25f;
  [SerializeField]
  private float wheelAngleMax = 45f;
  private bool recalculateTargets;
  private List<Vector3> targets;
  private static Vector3[] corners;
  private float targetTimeout;
  private int forcedSteeringDirection;
  private bool _engineRunning;
  private float _engineStopTimeout;
  private float _lastRPM;
  private float _wheelRotation;
  private float _wheelTurnAngle;
  protected BezierSpline _currentSpline;

  public string VehicleType => this.Job;

  public override Actor.AnimatorParams[] animatorParams => (Actor.AnimatorParams[]) null;

  protected override bool AllowWideSplineXOffset => false;

  protected override void Awake()
  {
    base.Awake();
    if (ActorVehicle.corners == null)
      ActorVehicle.corners = new Vector3[100];
    this.targets = new List<Vector3>(10);
    // Only vehicles with lights subscribe, and OnDestroy unsubscribes under the same check.
    if (!(bool) (UnityEngine.Object) this.lightsParent)
      return;
    Events.Gameplay.Time.OnTimeOfDayChange += new Action(this.CheckLights);
  }

  protected override void OnDestroy()
  {
    base.OnDestroy();
    if (!(bool) (UnityEngine.Object) this.lightsParent)
      return;
    Events.Gameplay.Time.OnTimeOfDayChange -= new Action(this.CheckLights);
  }

  protected override void Update()
  {
    base.Update();
    this.RotateModelByTerrain();
    // Standstill time accumulates only up to one second, so StopEngine is called once per stop;
    // any movement resets the timer.
    if (Mathf.Approximately(this.CurrentSpeed, 0.0f))
    {
      if ((double) this._engineStopTimeout < 1.0)
      {
        this._engineStopTimeout += Time.deltaTime;
        if ((double) this._engineStopTimeout >= 1.0)
          this.StopEngine();
      }
    }
    else
      this._engineStopTimeout = 0.0f;
    if ((UnityEngine.Object) this.engineLoop == (UnityEngine.Object) null)
      return;
    float speedRatio = this.CurrentSpeed / this.MaxSpeed;
    // Each frame moves the RPM value deltaTime*2 of the way to speed/MaxSpeed: at speed 5 of 10
    // with 0.02 s frames, it closes 4% of the gap to 0.5.
    this._lastRPM = Mathf.Lerp(this._lastRPM, speedRatio, Time.deltaTime * 2f);
    this.engineLoop.SetParameter("VehicleRPM", this._lastRPM);
  }

  protected override void InitialiseStats()
  {
    base.InitialiseStats();
    _ = GameData.DUMMY_INT;
    // Stat 0 always gets 100 times the resolution as max and rest value; any other stat left with
    // a zero max gets the same.
    this.stats[0].maxValue = this.stats[0].restValue = 100 * Actor.STAT_RESOLUTION;
    for (int index = 0; index < this.stats.Length; ++index)
    {
      if (this.stats[index].maxValue == 0)
        this.stats[index].maxValue = this.stats[index].restValue = Actor.STAT_RESOLUTION * 100;
    }
  }

  public override bool CanMove()
  {
    if (!this.CanTakeOrders())
      return false;
    // A vehicle moves only if it can take orders and at least one actor sits in a Worker slot.
    return this.Holder.CountActorsInside(null, SlotType.Worker) > 0;
  }

  public override void OnHolderEntered(Actor actor)
  {
    base.OnHolderEntered(actor);
    this.CheckLights();
  }

  public override void OnHolderLeft(Actor actor)
  {
    base.OnHolderLeft(actor);
    this.CheckLights();
  }

  protected override bool ShouldGetMudThisSecond => (double) this.CurrentSpeed > 1.0;

  public void StartEngine()
  {
    if (this._engineRunning)
      return;
    this._engineRunning = true;
    this.engineStart.Play();
    this.engineLoop.Play();
  }

  public void StopEngine()
  {
    if (!this._engineRunning)
      return;
    this._engineRunning = false;
    // With more than one actor inside, the running flag is cleared but the loop sound keeps
    // playing and no stop sound plays.
    if (this.Holder.ActorsInsideCount > 1)
      return;
    this.engineLoop.Stop();
    this.engineStop.Play();
  }

  private void CheckLights()
  {
    if ((UnityEngine.Object) this.lightsParent != (UnityEngine.Object) null)
      this.lightsParent.SetActive(!DayTimeController.IsDay && this.CanMove());
  }

  protected override void KillActorInner(bool dispose = false)
  {
    base.KillActorInner(dispose);
    this.StopEngine();
  }

  public override void MoveTo(Vector3 point, float margin = 0.0f)
  {
    base.MoveTo(point, margin);
    // A target within 1 unit (squared distance under 1) just clears any pending targets; a farther
    // target starts the engine and asks for the route to be recalculated.
    if ((double) (this.transform.position - point).sqrMagnitude < 1.0)
    {
      if (this.targets.Count <= 0)
        return;
      this.targets.Clear();
    }
    else
    {
      this.StartEngine();
      this.recalculateTargets = true;
    }
  }

  public override void MoveBySpline(
    BezierSpline spline,
    float endPoint = 0.0f,
    float startProgress = 0.0f,
    Vector3 startPoint = default (Vector3),
    float startSpeed = 0.0f)
  {
    base.MoveBySpline(spline, endPoint, startProgress, startPoint, startSpeed);
    this._currentSpline = spline;
    this.StartEngine();
  }

  private void RotateModelByTerrain()
  {
    // Below a speed of about 0.01 the model keeps its last pose.
    if ((double) this.CurrentSpeed < 0.0099999997764825821)
      return;
    if (this.frontWheels.Length == 0 || this.backWheels.Length == 0 || (UnityEngine.Object) this.model == (UnityEngine.Object) null)
      return;
    Vector3 frontAxleCenter = Vector3.zero;
    Vector3 backAxleCenter = Vector3.zero;
    for (int index = 0; index < this.frontWheels.Length; ++index)
    {
      Vector3 position = this.frontWheels[index].position;
      RaycastHit hitInfo;
      // Casts down from 5 units above each wheel, up to 100 units, against the terrain layer, and
      // keeps only the hit height.
      Physics.Raycast(new Ray(position + this.transform.up * 5f, -this.transform.up), out hitInfo, 100f, this._terrainLayer);
      position.y = hitInfo.point.y;
      frontAxleCenter += position;
    }
    frontAxleCenter /= (float) this.frontWheels.Length;
    for (int index = 0; index < this.backWheels.Length; ++index)
    {
      Vector3 position = this.backWheels[index].position;
      RaycastHit hitInfo;
      Physics.Raycast(new Ray(position + this.transform.up * 5f, -this.transform.up), out hitInfo, 100f, this._terrainLayer);
      position.y = hitInfo.point.y;
      backAxleCenter += position;
    }
    backAxleCenter /= (float) this.backWheels.Length;
    // The model sits midway between the axle centres and faces the front axle, so its pitch
    // follows the ground.
    this.model.transform.position = Vector3.Lerp(backAxleCenter, frontAxleCenter, 0.5f);
    this.model.transform.LookAt(frontAxleCenter);
    if (this.frontWheelsModels.Length == 0 || this.backWheelsModels.Length == 0 || (UnityEngine.Object) this._currentSpline == (UnityEngine.Object) null)
      return;
    // The wheel spin angle grows by CurrentSpeed/(6.2831855·wheelRadius)·deltaTime·57.29578 each
    // frame and wraps at 360.
    this._wheelRotation = (this._wheelRotation + this.CurrentSpeed / (6.2831855f * this.wheelRadius) * Time.deltaTime * 57.29578f) % 360f;
    float splineProgress;
    Vector3 toClosestSplinePoint = this._currentSpline.FindClosestPoint(frontAxleCenter, out splineProgress) - this.model.transform.position;
    // Steering aims from the model toward the spline point closest to the front axle, as a signed
    // yaw clamped to ±wheelAngleMax; a 60 degree bend with the default 45 gives 45.
    float targetTurnAngle = Mathf.Clamp(Vector3.SignedAngle(this.model.transform.forward, toClosestSplinePoint, Vector3.up), -this.wheelAngleMax, this.wheelAngleMax);
    // Each frame moves wheelTurningSpeed (0.25 by default) of the way to the target angle.
    this._wheelTurnAngle = Mathf.Lerp(this._wheelTurnAngle, targetTurnAngle, this.wheelTurningSpeed);
    // Front wheels combine the steering yaw with spin around local z; back wheels only spin.
    Quaternion frontWheelRotation = Quaternion.Euler(0.0f, this._wheelTurnAngle, this._wheelRotation);
    Quaternion backWheelRotation = Quaternion.Euler(0.0f, 0.0f, this._wheelRotation);
    foreach (Transform frontWheelsModel in this.frontWheelsModels)
      frontWheelsModel.localRotation = frontWheelRotation;
    foreach (Transform backWheelsModel in this.backWheelsModels)
      backWheelsModel.localRotation = backWheelRotation;
  }
}
