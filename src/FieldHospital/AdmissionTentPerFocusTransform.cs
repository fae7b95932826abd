/*
 * Moves this object between up to three focus transforms as the admission interior focus changes,
 * falling back to a default pose when no target applies. Awake captures the default pose. OnEnable
 * snaps to that pose and subscribes to the focus event. OnAdmissionStateChange picks the target
 * and either snaps or restarts the transition, and Update then blends position, rotation and scale
 * toward it using one of two easing modes.
 */
using System;
using UnityEngine;
using Base;

namespace FieldHospital;

public class AdmissionTentPerFocusTransform : MonoBehaviour
{
  [SerializeField]
  private Transform pendingFocusTransform;
  [SerializeField]
  private Transform deniedFocusTransform;
  [SerializeField]
  private Transform inspectFocusTransform;
  [SerializeField]
  private bool instant;
  [SerializeField]
  private bool useCameraLikeLerp;
  /// <summary>
  /// Null means the default pose; the Target properties read this transform's values each time
  /// Update runs.
  /// </summary>
  private Transform _transformChangeTarget;
  private string _focus;
  /// <summary>
  /// Progress of the non-camera-like transition; 1 means finished.
  /// </summary>
  private float _transitionLerp;
  private Vector3 _defaultPosition;
  private Quaternion _defaultRotation;
  private Vector3 _defaultScale;

  private Vector3 TargetPosition
  {
    get
    {
      return !((UnityEngine.Object) this._transformChangeTarget == (UnityEngine.Object) null) ? this._transformChangeTarget.position : this._defaultPosition;
    }
  }

  private Quaternion TargetRotation
  {
    get
    {
      return !((UnityEngine.Object) this._transformChangeTarget == (UnityEngine.Object) null) ? this._transformChangeTarget.rotation : this._defaultRotation;
    }
  }

  private Vector3 TargetScale
  {
    get
    {
      return !((UnityEngine.Object) this._transformChangeTarget == (UnityEngine.Object) null) ? this._transformChangeTarget.localScale : this._defaultScale;
    }
  }

  private void Awake()
  {
    this._focus = "pending";
    // The default pose is taken from pendingFocusTransform, or from this object's own transform
    // when that is unassigned.
    this._defaultPosition = !((UnityEngine.Object) this.pendingFocusTransform == (UnityEngine.Object) null) ? this.pendingFocusTransform.position : this.transform.position;
    this._defaultRotation = !((UnityEngine.Object) this.pendingFocusTransform == (UnityEngine.Object) null) ? this.pendingFocusTransform.rotation : this.transform.rotation;
    this._defaultScale = !((UnityEngine.Object) this.pendingFocusTransform == (UnityEngine.Object) null) ? this.pendingFocusTransform.localScale : this.transform.localScale;
    this.SetTargetState();
  }

  private void OnEnable()
  {
    this._transformChangeTarget = (Transform) null;
    // Clearing the target and snapping on every enable drops any focus left from before the object
    // was disabled.
    this._transitionLerp = 1f;
    this.SetTargetState();
    this._focus = "pending";
    Events.UI.Other.OnAdmissionInteriorFocusChange += new Action<string>(this.OnAdmissionStateChange);
  }

  private void OnDisable()
  {
    Events.UI.Other.OnAdmissionInteriorFocusChange -= new Action<string>(this.OnAdmissionStateChange);
  }

  private void SetTargetState()
  {
    this.transform.position = this.TargetPosition;
    this.transform.rotation = this.TargetRotation;
    this.transform.localScale = this.TargetScale;
  }

  private void Update()
  {
    // Camera-like mode stops once position is near the target, without checking rotation or scale;
    // the other mode stops when the counter is about 1.
    if (this.useCameraLikeLerp && this.transform.position.IsApproximately(this.TargetPosition) || !this.useCameraLikeLerp && Mathf.Approximately(this._transitionLerp, 1f))
      return;
    float a;
    if (this.useCameraLikeLerp)
      a = Mathf.Clamp(UnityEngine.Time.unscaledDeltaTime, 0.0f, 0.0333f) * 3f;
    else
      a = (this._transitionLerp += UnityEngine.Time.unscaledDeltaTime) * this._transitionLerp;
    this.transform.position = Vector3.Lerp(this.transform.position, this.TargetPosition, a);
    this.transform.rotation = Quaternion.Slerp(this.transform.rotation, this.TargetRotation, a);
    this.transform.localScale = Vector3.Lerp(this.transform.localScale, this.TargetScale, a);
  }

  private void OnAdmissionStateChange(string state)
  {
    bool instant = this.instant;
    if (this._focus == state)
      instant = this.instant;
    this._focus = state;
    switch (state)
    {
      case "pending":
        this._transformChangeTarget = this.pendingFocusTransform;
        break;
      case "denied":
        this._transformChangeTarget = this.deniedFocusTransform;
        break;
      case "patientInspect":
        this._transformChangeTarget = this.inspectFocusTransform;
        break;
      // Unknown states clear the target, so the transform heads back to its default pose.
      default:
        this._transformChangeTarget = (Transform) null;
        break;
    }
    if (instant)
    {
      this._transitionLerp = 1f;
      this.SetTargetState();
    }
    else
      this._transitionLerp = 0.0f;
  }
}
