/*
 * Component on a holder slot that spawns runner soldiers for player agent 2 and moves them between
 * this slot and its linked slot. StartSupplyRun creates a runner here and sends it to the linked
 * slot. Global holder and idle events then drive each leg, and the runners list marks which actors
 * belong to this instance, since every instance receives every event. The run type decides what an
 * idle runner does next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    [RequireComponent(typeof(HolderSlot))]
    public class TrenchSupplySlot : MonoBehaviour
    {
        [SerializeField] SupplyRunType runType;
        [SerializeField] bool withBox;
        [SerializeField] bool waitForAnimation;

        enum SupplyRunType { OneWay, Return, Loop}

        List<ActorHuman> runners;

        HolderSlot _slot;

        PlayerGameAgent _dummyPlayer => Base.PlayersManager.GetPlayerAgent(2) as PlayerGameAgent;

        /// <summary>
        /// A run can start only when a linked slot exists and nothing has reserved it.
        /// </summary>
        public bool CanRun => _slot.LinkedSlot != null && _slot.LinkedSlot.GetReserver() == null;

        private void Awake()
        {
            runners = new List<ActorHuman>();
            _slot = GetComponent<HolderSlot>();

            if (_slot.LinkedSlot == null) Debug.LogError(name + " is not setup correctly: missing Linked Slot");
        }

        private void Start()
        {
            // The handlers filter by the SupplyRunDummy parameter and by owner, because these
            // events fire for all actors.
            Events.ActorsHolder.OnEnter += OnActorEnterSlot;
            Events.ActorsHolder.OnLeave += OnActorLeaveSlot;

            Events.Actors.States.OnBecomeIdle += OnActorBecomeIdle;
        }

        public void StartSupplyRun()
        {
            ActorHuman soldier = _dummyPlayer.Actors.CreateRandomActor(Base.GameData.Units.soldier_t1.id_no_tier, false, "");
            soldier.SetParamModifier("SupplyRunDummy", 1f);
            // Runners walk at a reduced speed of 0.3, and StartNewRun sets it again on every later
            // leg.
            soldier.SetMovementSpeed(0.3f);
            soldier.BlockVisualAids = true;
            soldier.Warp(transform.position);

            if (withBox) ShowHideBox(soldier, true);

            _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, soldier, null, _slot.LinkedSlot.Holder.Building, _slot.LinkedSlot);

            if (!runners.Contains(soldier))
            {
                runners.Add(soldier);
            }

        }

        public void OnActorEnterSlot(ActorHolder holder, ActorHuman actor)
        {
            if ((int)actor.GetParam("SupplyRunDummy") != 1) return;
            if (_dummyPlayer.Index != actor.Owner) return;

            HolderSlot slot = holder.GetActorsSlot(actor);

            // A runner that arrives back in this slot is added again, which is how Loop and Return
            // runners regain membership after leaving the list.
            if (slot == _slot && !runners.Contains(actor))
            {
                runners.Add(actor);
            }
        }

        public void OnActorLeaveSlot(ActorHolder holder, ActorHuman actor)
        {
            if ((int)actor.GetParam("SupplyRunDummy") != 1) return;

            // The box is shown again on every leave, not only on the first leg.
            if (withBox) ShowHideBox(actor, true);
        }

        public void OnActorBecomeIdle(Actor actor)
        {

            if (Base.PlayersManager.PlayersCount == 0) return;
            if ((int)actor.GetParam("SupplyRunDummy") != 1) return;

            ActorHuman human = actor as ActorHuman;
            if (human != null)
            {

                if (_dummyPlayer.Index != actor.Owner) return;
                if (!runners.Contains(human)) return;

                ActorHolder holder = human.ActorContaining != null ? human.ActorContaining.Holder : null;
                HolderSlot slot = holder != null ? holder.GetActorsSlot(human) : null;
                if (slot == null) return;

                // A runner idle anywhere but this slot leaves the list, and OnActorEnterSlot adds
                // it again if it comes back here.
                if (slot != _slot)
                {
                    runners.Remove(human);
                }

                // && binds tighter than ||, so the runner despawns when a OneWay runner idles at
                // the linked slot or a Return runner idles back at this slot.
                if (slot == _slot.LinkedSlot && runType == SupplyRunType.OneWay || slot == _slot && runType == SupplyRunType.Return)
                {
                    DespawnDummyActor(human);
                    return;
                }

                // Any runner not despawned gets its next leg. Loop follows the current slot's
                // link, Return heads back to this slot, and OneWay gets no new order.
                StartNewRun(slot, human);

            }
        }

        void DespawnDummyActor(ActorHuman actor)
        {
            if (withBox) ShowHideBox(actor, false);

            if (runners.Contains(actor)) 
            {
                runners.Remove(actor);
            }

            actor.BlockVisualAids = false;
            actor.KillActor();
        }

        public void StartNewRun(HolderSlot slot, ActorHuman human)
        {
            if (runType == SupplyRunType.Loop)
            {
                // Loop follows the link of the slot the runner is in, so chained slots can form a
                // longer circuit.
                _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, slot.LinkedSlot.Holder.Building, slot.LinkedSlot);
            }
            else if (runType != SupplyRunType.OneWay)
            {
                _dummyPlayer.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, human, null, _slot.Holder.Building, _slot);
            }


            if (!human.BlockVisualAids) human.BlockVisualAids = true;
            human.SetMovementSpeed(0.3f);

        }

        void ShowHideBox(ActorHuman carrier, bool show)
        {
            ActorBoxCarrier box = carrier.GetComponent<ActorBoxCarrier>();
            if (box != null) box.SetState(show);
        }

        private void OnDestroy()
        {
            Events.ActorsHolder.OnEnter -= OnActorEnterSlot;
            Events.ActorsHolder.OnLeave -= OnActorLeaveSlot;

            Events.Actors.States.OnBecomeIdle -= OnActorBecomeIdle;

            runners.Clear();

        }

    }
}
