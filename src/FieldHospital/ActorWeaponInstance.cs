/*
 * Pooled weapon model an actor holds: it exposes the barrel tip used for aiming and an optional
 * yaw clamp. Shoot plays the first child particle system, including inactive ones, and
 * AssignPoolable stores the pool record.
 */
using Base;
using UnityEngine;

#nullable disable
namespace FieldHospital;

public class ActorWeaponInstance : MonoBehaviour, IAutoPoolable
{
  [SerializeField]
  private Transform barrelTip;
  [SerializeField]
  private float rotationClamp;
  private ParticleSystem _shootParticles;

  public PoolableObject Poolable { get; private set; }

  public Transform BarrelTip => this.barrelTip;

  public float RotationClamp => this.rotationClamp;

  public virtual void Awake() => this._shootParticles = this.GetComponentInChildren<ParticleSystem>(true);

  public virtual void Shoot() => this._shootParticles.Play();

  public virtual void Reload()
  {
  }

  public void AssignPoolable(PoolableObject poolable) => this.Poolable = poolable;
}
