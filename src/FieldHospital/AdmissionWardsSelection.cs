/*
 * Drives one ward tab in the admission table. The tab shows or hides itself by ward availability,
 * displays a header and a patient count, and asks AdmissionTableManager to switch ward when
 * selected. Each Update eases the tab next to the nearest active tab in its toLeft chain. It
 * raises the plaque while the tab is hovered and inactive, and shrinks it while it is not the
 * current ward.
 */
using System.Text;
using TMPro;
using UnityEngine;
using Base;

namespace FieldHospital;

public class AdmissionWardsSelection : WSUISelectable
{
  private const float PADDING = 0.005f;
  private const float HOVER_OFFSET = 0.0093f;
  private const float ANIMATION_SPEED = 0.1f;
  private const float INACTIVE_SCALE = 0.67f;
  /// <summary>
  /// Reused on every counter refresh to write the count into the label.
  /// </summary>
  private StringBuilder _builder = new StringBuilder("999", 3);
  [SerializeField]
  private string ward;
  [SerializeField]
  private GameObject plaque;
  [SerializeField]
  private TMP_Text patientsCount;
  [SerializeField]
  private AdmissionWardsSelection toLeft;
  [SerializeField]
  private TMP_Text header;
  private bool hovered;

  public int Count { get; private set; }

  public string WardName => this.ward;

  public bool IsActive => MonoSingleton<AdmissionTableManager>.Instance.CurrentWard == this.ward;

  public bool IsWardAvailable
  {
    get
    {
      if ((UnityEngine.Object) this.WardRoom == (UnityEngine.Object) null)
        return false;
      // While a patient is being inspected, a ward whose count is zero is hidden; otherwise any
      // ward with a room counts as available.
      return !MonoSingleton<AdmissionTableManager>.Instance.CurrentlyInspecting || this.Count != 0;
    }
  }

  public BuildingRoom WardRoom
  {
    get
    {
      PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
      string name;
      switch (this.ward)
      {
        case "psychological":
          name = "hospital_psychological_ward";
          break;
        case "chemical":
          name = "hospital_chemical_ward";
          break;
        // Any ward value other than psychological or chemical resolves to the surgical room.
        default:
          name = "hospital_surgical_ward";
          break;
      }
      return playerAgent.Actors.FindBuildingRoom(name, false, null);
    }
  }

  private void OnEnable() => this.Count = 0;

  private void Update()
  {
    float x = 0.0f;
    float y = 0.0f;
    float plaqueScale = this.IsActive ? 1f : 0.67f;
    if ((Object) this.toLeft != (Object) null)
    {
      AdmissionWardsSelection activeWardToLeft;
      // Skips inactive tabs so a hidden neighbour leaves no gap; if none is active, the tab goes
      // to x = 0.
      for (activeWardToLeft = this.toLeft; (Object) activeWardToLeft != (Object) null && !activeWardToLeft.gameObject.activeSelf; activeWardToLeft = activeWardToLeft.toLeft)
      {
      }
      if ((bool) (Object) activeWardToLeft)
        x = activeWardToLeft.GetRightSide() - 0.005f;
    }
    if (this.hovered && !this.IsActive)
      y = 0.0093f;
    Vector3 targetPosition = new Vector3(x, 0.0f, 0.0f);
    Vector3 plaqueTargetPosition = new Vector3(0.0f, y, 0.0f);
    // Position and hover offset move at 0.1 units per unscaled second, so the 0.0093 hover rise
    // takes about 0.09 s. Scale moves at 2 per second, going from 0.67 to 1 in about 0.17 s.
    this.transform.localPosition = Vector3.MoveTowards(this.transform.localPosition, targetPosition, UnityEngine.Time.unscaledDeltaTime * 0.1f);
    this.plaque.transform.localPosition = Vector3.MoveTowards(this.plaque.transform.localPosition, plaqueTargetPosition, UnityEngine.Time.unscaledDeltaTime * 0.1f);
    this.plaque.transform.localScale = Vector3.MoveTowards(this.plaque.transform.localScale, Vector3.one * plaqueScale, UnityEngine.Time.unscaledDeltaTime * 2f);
  }

  public void RefreshState()
  {
    bool isAvailable = this.IsWardAvailable;
    // SetActive is called only when the state actually changes.
    if (this.gameObject.activeSelf == isAvailable)
      return;
    this.gameObject.SetActive(isAvailable);
  }

  public void RefreshCounter(int count, string headerKey)
  {
    this.Count = count;
    this.header.SetText(GameData.Lang[headerKey]);
    TextUtility.FillIntToStringBuilder(this._builder, count, -1, -1);
    this.patientsCount.SetText(this._builder);
  }

  private float GetRightSide()
  {
    // Collider width times the plaque's current scale, subtracted from this tab's x. For example,
    // width 0.2 at scale 0.67 and x 0 gives -0.134, so the next tab targets -0.139.
    return -(this.Collider as BoxCollider).size.x * this.plaque.transform.localScale.x + this.transform.localPosition.x;
  }

  public override void OnSelect()
  {
    if (!(MonoSingleton<AdmissionTableManager>.Instance.CurrentWard != this.ward))
      return;
    MonoSingleton<AdmissionTableManager>.Instance.ChangeWard(this.ward);
  }

  public override void OnDeselect()
  {
  }

  public override void OnHover() => this.hovered = true;

  public override void OnDehover() => this.hovered = false;
}
