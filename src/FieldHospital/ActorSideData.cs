/*
 * Abstract base for components that sit beside an Actor on the same object; Awake caches that
 * Actor, while the save hooks and the icon override do nothing by default.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
  public abstract class ActorSideData : MonoBehaviour
  {
    protected Actor actor;

    public Actor Actor => this.actor;

    public virtual string IconPoolOverride => (string) null;

    /// <summary>
    /// Subclasses that override Awake must call base.Awake so that actor is set before they use it.
    /// </summary>
    protected virtual void Awake() => this.actor = this.GetComponent<Actor>();

    public virtual void Serialize(ref Dictionary<string, string> buffor)
    {
    }

    public virtual void Deserialize(Base.StringStringPair[] data)
    {
    }

    public abstract void OnActorOwnerAssigned();
  }
}
