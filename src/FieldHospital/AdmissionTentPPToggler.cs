/*
 * Switches the HudVigniette override in the attached Volume's profile off while the camera custom
 * state is one of the two interior states, and on otherwise, forcing it on at Awake and OnDestroy.
 */
using UnityEngine;
using UnityEngine.Rendering;
using PlayerEffects;
using Base;

namespace FieldHospital;

public class AdmissionTentPPToggler : MonoBehaviour
{
  private Volume _volume;

  private void Awake()
  {
    this._volume = this.GetComponent<Volume>();
    this.Toggle(true);
    Base.Events.Generic.Camera.OnCameraCustomStateChange += new System.Action<string>(this.OnCameraCustomStateToggle);
  }

  private void OnDestroy()
  {
    this.Toggle(true);
    Base.Events.Generic.Camera.OnCameraCustomStateChange -= new System.Action<string>(this.OnCameraCustomStateToggle);
  }

  private void OnCameraCustomStateToggle(string state)
  {
    this.Toggle(state != "AdmissionInterior" && state != "RehabInterior");
  }

  private void Toggle(bool state)
  {
    HudVigniette component;
    // A profile with no HudVigniette override makes every toggle do nothing.
    if (!this._volume.profile.TryGet<HudVigniette>(out component))
      return;
    ((VolumeComponent) component).active = state;
  }
}
