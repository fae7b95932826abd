/*
 * Writes a history entry for a human each time it enters the ActorHolder on the same GameObject,
 * provided the slot it got, its job and its first healable injury pass the configured filters.
 * Awake subscribes OnHolderEnter for that holder only, and OnDestroy unsubscribes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
	public class HolderHistoryMarker : MonoBehaviour
    {
		[SerializeField]
		private SlotType slotType;
		[SerializeField]
		private string jobFilter;
		[SerializeField]
		private string entryKey;
		[SerializeField]
		private string keyToReplace;
        [SerializeField]
        private List<KeysByInjury> keysByInjury;
        [SerializeField]
        private bool includeInjury;
        [SerializeField]
        private bool useInjuryFilter;
		private ActorHolder _holder;
        private void Awake()
        {
            _holder = GetComponent<ActorHolder>();
            Events.ActorsHolder.OnEnter.Subscribe(_holder, OnHolderEnter);
        }
        private void OnDestroy()
        {
            Events.ActorsHolder.OnEnter.Unsubscribe(_holder, OnHolderEnter);
        }
        private void OnHolderEnter(ActorHolder holder, ActorHuman human)
        {
            HolderSlot _holderSlot = holder.GetActorsSlot(human);
            if (_holderSlot == null) return;
            // A zero slotType accepts any slot; otherwise the slot's type must equal it exactly,
            // not merely share a flag.
            if (slotType != 0 && slotType != _holderSlot.Type) return;
            if (!String.IsNullOrEmpty(jobFilter) && !human.IsJob(jobFilter)) return;
            ActorStateInjury _firstHealableState = human.GetFirstHealableState();
            if (_firstHealableState == null) return;
            string _keyAltered = "";
            if (!useInjuryFilter) _keyAltered = entryKey;
            else
            {
                // With the injury filter on, the key comes from keysByInjury entries whose
                // injuryName equals the injury's type in GameData; continue does not stop the
                // loop, so the last match wins, and with no match the key stays empty.
                foreach (KeysByInjury _keyByInjury in keysByInjury)
                {
                    if (GameData.Injuries[_firstHealableState.StateID].type == _keyByInjury.injuryName)
                    {
                        _keyAltered = _keyByInjury.historyKey;
                        continue;
                    }
                }
            }
            // includeInjury also passes the injury's StateID with the entry.
            if (includeInjury && _firstHealableState != null) human.AddHistoryEntry(_keyAltered, "", true, "", _firstHealableState.StateID);
            else human.AddHistoryEntry(_keyAltered, "", true, "");
        }
    }
}
