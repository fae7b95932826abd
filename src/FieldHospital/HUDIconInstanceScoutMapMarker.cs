/*
 * Global-map marker for a scout handle: shows the leader's short name and the scout and dog
 * counts, read from the actor's ScoutsCount and DogsCount params. Initialize hides the name and
 * both counters and stops when the handle's actor is not an ActorHuman. Refresh updates only the
 * two counts and reads Handle.Actor without that cast.
 */
using Base;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconInstanceScoutMapMarker : HUDIconInstance
    {
        [SerializeField]
        private TMP_Text scoutLeaderName;
        [SerializeField]
        private HUDCounterImage scoutCountImage;
        [SerializeField]
        private HUDCounterImage dogsCountImage;
        private GlobalMapScoutHandle Handle => Parent as GlobalMapScoutHandle;
        #region Show
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            ActorHuman actor = Handle.Actor as ActorHuman;
            scoutLeaderName.transform.parent.gameObject.SetActive(actor != null);
            scoutCountImage.gameObject.SetActive(actor != null);
            dogsCountImage.gameObject.SetActive(actor != null);
            // Unity's object truth test; the cast above gives null for a non-ActorHuman actor.
            if(!actor)
            {
                return;
            }
            scoutLeaderName.text = actor.ToStringShort();
            // Mathf.RoundToInt rounds halves to even, so 2.5 scouts shows as 2 and 3.5 as 4.
            int scoutCount = Mathf.RoundToInt(actor.GetParam("ScoutsCount"));
            scoutCountImage.SetCounterState(scoutCount);
            int dogsCount = Mathf.RoundToInt(actor.GetParam("DogsCount"));
            dogsCountImage.SetCounterState(dogsCount);
        }
        #endregion

        #region Refresh

        public override void Refresh()
        {
            base.Refresh();
            int scoutCount = Mathf.RoundToInt(Handle.Actor.GetParam("ScoutsCount"));
            scoutCountImage.SetCounterState(scoutCount);
            int dogsCount = Mathf.RoundToInt(Handle.Actor.GetParam("DogsCount"));
            dogsCountImage.SetCounterState(dogsCount);
        }
        #endregion
    }
}
