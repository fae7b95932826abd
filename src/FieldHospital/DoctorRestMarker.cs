/*
 * Draggable rest marker for a DoctorRow. While it is dragged, the row's ghost follows the card
 * slot under the mouse. On release, the ghost is removed and the slot index is handed to the row.
 * Its resting pose comes from the row, and its scale is zero while the row hides the marker. Row
 * is set by Initialize, and only OnEnable tolerates it being null.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Base;

namespace FieldHospital;

[RequireComponent(typeof (BoxCollider))]
public class DoctorRestMarker : WSUIDraggable
{
  [SerializeField]
  private TextLocalised label;
  private static readonly string LABEL_PENDING = "REST_MARKER_SET";
  private static readonly string LABEL_IN_PLACE = "REST_MARKER";
  private static readonly Color PICKED_COLOR = new Color(0.1f, 0.4f, 0.8f);
  private Quaternion _defaultRotation;
  private float _defaultScale;

  public override Vector3 DefaultPosition => this.Row.GetDoctorRestMarkerPosition(int.MinValue, -1);

  public override Quaternion DefaultRotation => ((Component) this.Row).transform.rotation * this._defaultRotation;

  public override float DefaultScale => !this.Row.IsRestMarkerVisible() ? 0.0f : this._defaultScale;

  protected override bool FreezeYAxis => true;

  public DoctorRow Row { get; private set; }

  public override int SelectionPriority => 30;

  public override void Awake()
  {
    base.Awake();
    this._defaultRotation = this.transform.localRotation;
    this._defaultScale = this.transform.localScale.x;
  }

  public void Initialize(DoctorRow doctorRow) => this.Row = doctorRow;

  private void OnEnable()
  {
    if (!((UnityEngine.Object) this.Row != (UnityEngine.Object) null))
      return;
    // A target ID of -1 means no rest slot has been chosen yet, so the pending label is shown.
    this.RefreshLabel(this.Row.DoctorRestMarkerTargetID == -1);
  }

  protected override void OnDragStop()
  {
    int ID = this.GetNewMarkerPosID();
    this.Row.DisposeRestMarkerGhost();
    this.Row.OverrideDoctorRestMarkerPosition(ID);
  }

  protected override void Update()
  {
    base.Update();
    if (!this.IsDragged)
      return;
    int ID = this.GetNewMarkerPosID();
    this.Row.MoveRestMarkerGhost(this.Row.GetMarkerPosByID(ID, -1));
  }

  public void RefreshLabel(bool makePending)
  {
    this.label.SetText(makePending ? DoctorRestMarker.LABEL_PENDING : DoctorRestMarker.LABEL_IN_PLACE);
  }

  private int GetNewMarkerPosID()
  {
    Vector3 screenPosition = (Vector3) Mouse.current.position.ReadValue();
    // Uses the marker's own screen depth, so the mouse unprojects onto the marker's depth.
    screenPosition.z = RTSCamera.GameCamera.WorldToScreenPoint(this.transform.position).z;
    Vector3 worldPosition = RTSCamera.GameCamera.ScreenToWorldPoint(screenPosition);
    // Moves on while the point is past the right half of a non-last card or the left half of a
    // non-first card. Otherwise it returns index + 1 on the card's right side, index on its left,
    // or -1 if the point is over a card width left of the first card.
    for (int index = 0; index < this.Row.Cards.Count; ++index)
    {
      float x1 = ((Component) this.Row.Cards[index]).transform.InverseTransformPoint(worldPosition).x;
      float cardWidth = this.Row.Cards[index].GetCardWidth();
      if (index >= this.Row.Cards.Count - 1 || !(x1 > cardWidth / 2f))
      {
        if (index <= 0 || !(x1 < -cardWidth / 2f))
        {
          if (index == 0 && x1 < -cardWidth)
            return -1;
          return x1 >= 0.0f ? index + 1 : index;
        }
      }
    }
    // Reached with no cards, giving -1, or when every card was skipped.
    return this.Row.Cards.Count - 1;
  }

  protected override bool ShouldMoveToDeafaultPosition() => true;

  public void ChangeOutlineToSelected() => this.Selection.ForceOutline(DoctorRestMarker.PICKED_COLOR);

  public void ResetOutline() => this.Selection.RemoveForcedOutline();
}
