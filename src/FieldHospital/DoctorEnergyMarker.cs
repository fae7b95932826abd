/*
 * Positions a marker along the doctor's card row at the spot DoctorRow computes from the energy
 * left above energyTreshold. The post-rest variant uses a fixed 10 points instead of current
 * energy. The marker is hidden when there is no doctor, no cards, no rest target for the post-rest
 * variant, nothing above the threshold, or a computed ID too far past the cards.
 */
using UnityEngine;
using Base;

namespace FieldHospital;

public class DoctorEnergyMarker : MonoBehaviour
{
  [SerializeField]
  private int energyTreshold;
  [SerializeField]
  private bool postRestMarker;
  private DoctorRow _doctorRow;

  public int LastCardID { get; private set; }

  private void Awake()
  {
    this._doctorRow = this.GetComponentInParent<DoctorRow>();
    this.RefreshPosition();
  }

  public void RefreshPosition()
  {
    if ((Object) this._doctorRow.Doctor == (Object) null || this._doctorRow.Cards.Count == 0)
    {
      this.LastCardID = -1;
      this.gameObject.SetActive(false);
    }
    else if (this.postRestMarker && this._doctorRow.DoctorRestMarkerTargetID == -1)
    {
      this.gameObject.SetActive(false);
    }
    else
    {
      // Energy is counted in Actor.STAT_RESOLUTION units; for example, a post-rest marker with
      // threshold 3 gets 7 times the resolution.
      int fromValue = (this.postRestMarker ? 10 * Actor.STAT_RESOLUTION : this._doctorRow.Doctor.Energy) - this.energyTreshold * Actor.STAT_RESOLUTION;
      if (fromValue <= 0)
      {
        this.LastCardID = -1;
        this.gameObject.SetActive(false);
      }
      else
      {
        this.LastCardID = this._doctorRow.GetMarkerPositionIDByEnergy(fromValue, this.postRestMarker, -this.energyTreshold);
        if (this.LastCardID > this._doctorRow.Cards.Count + 1)
        {
          this.gameObject.SetActive(false);
        }
        else
        {
          this.gameObject.SetActive(true);
          this.transform.position = this._doctorRow.GetDoctorRestMarkerPosition(this.LastCardID, 0);
        }
      }
    }
  }
}
