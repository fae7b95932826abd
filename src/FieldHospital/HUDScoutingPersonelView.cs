/*
 * Keeps a fixed set of scout entry widgets in step with the player's scouts while the view is
 * active. A refresh, or the spawn or disposal of a human with the "scout" job, rebuilds the slots,
 * filling them with scouts in list order and hiding unused entries. A new team member or a change
 * in a team's dog count refreshes the visible entries, when the human involved is a scout or scout
 * member. A change to the "hiring_pts" resource makes the visible entries recheck whether orders
 * are possible. Event handlers are added on activation and removed on deactivation.
 */
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingPersonelView : HUDView
    {
        /// <summary>
        /// Queried again from player agent 0 on every access; Behaviour is null when no scout tent
        /// exists.
        /// </summary>
        public ActorBuilding ScoutsTent => (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding("scout_tent");
        public AIBehaviourScoutingLoop Behaviour =>
            ScoutsTent == null ? null : ScoutsTent.GetCurrentBehaviour<AIBehaviourScoutingLoop>();

        [SerializeField] private HUDScoutingActorEditableEntry[] entries;

        protected override void OnActivate()
        {
            Events.Actors.States.OnDispose += RefreshFromChangeState;
            Events.Actors.States.OnSpawn   += RefreshFromChangeState;
            Events.Player.State.OnResourceChange += RefreshFromChangingResources;
            Events.Gameplay.Scouting.OnTeamGotNewMember += RefreshFromGotNewMember;
            Events.Gameplay.Scouting.OnTeamDogsCountChanged += RefreshFromDogsChanged;
        }

        protected override void OnDeactivate()
        {
            Events.Actors.States.OnDispose -= RefreshFromChangeState;
            Events.Actors.States.OnSpawn   -= RefreshFromChangeState;
            Events.Player.State.OnResourceChange -= RefreshFromChangingResources;
            Events.Gameplay.Scouting.OnTeamGotNewMember -= RefreshFromGotNewMember;
            Events.Gameplay.Scouting.OnTeamDogsCountChanged -= RefreshFromDogsChanged;
        }

        private void RefreshFromChangingResources(string resurce)
        {
            if (resurce == "hiring_pts")
            {
                RefreshEntityOrdersPosibility();
            }
        }

        /// <summary>
        /// Both spawn and dispose events arrive here; non-human actors are ignored, and humans take
        /// the spawn path of RefreshFromEvent.
        /// </summary>
        private void RefreshFromChangeState(Actor actor)
        {
            if (actor is ActorHuman human)
            {
                RefreshFromEvent( human, true);
            }
        }

        private void RefreshFromGotNewMember(ActorHuman scoutMember)
        {
            RefreshFromEvent(scoutMember,false);
        }


        /// <summary>
        /// Whether a dog was added or removed makes no difference; only the leader is checked.
        /// </summary>
        private void RefreshFromDogsChanged(bool isAdding, ActorHuman leader)
        {
            RefreshFromEvent(leader,false);
        }


        private void RefreshFromEvent(ActorHuman human, bool checkFromSpawn = false)
        {
            if (human == null)
            {
                return;    
            }

            // Spawn-driven events react only to the "scout" job and rebuild the slots. Team events
            // also accept "scout_member", but they only refresh the existing entries.
            if (checkFromSpawn)
            {
                if (human.IsJob("scout"))
                {
                    RefreshFromSpawn();
                }
            }
            else
            {
                if (human.IsJob("scout_member") || human.IsJob("scout"))
                {
                    RefreshEntityStates();
                }
            }
            
        }

        private void RefreshFromSpawn()
        {
            // Nothing is rebuilt when there are no entries or no scout tent, so the slots keep
            // their previous actors.
            if (entries == null)
                return;


            if (ScoutsTent == null)
                return;
            
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            List<ActorHuman> scouts = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetAllActorsWithJob("scout",ref scouts);

            // Example: with four entries and two scouts, entries 0 and 1 receive scouts[0] and
            // scouts[1] and are shown, and entries 2 and 3 are hidden. Scouts beyond the number of
            // entries get no slot.
            for (int i = 0; i < entries.Length; i++)
            {
                if (i < scouts.Count)
                {
                    entries[i].AssignActor(scouts[i]);
                    
                    if(!entries[i].gameObject.activeInHierarchy)
                        entries[i].gameObject.SetActive(true);
                }
                else
                {
                    entries[i].gameObject.SetActive(false);
                }
            }

            // The list goes back to the generic pool once the entries hold their actors.
            ObjectPool.ReturnToGenericPool<List<ActorHuman>>(scouts);
        }

        private void RefreshEntityStates()
        {
            foreach (HUDScoutingActorEditableEntry entry in entries)
            {
                // Hidden entries are skipped, so only slots filled by the last rebuild are
                // refreshed.
                if(entry.gameObject.activeInHierarchy)
                    entry.RefreshState();
            }
        }

        private void RefreshEntityOrdersPosibility()
        {
            foreach (HUDScoutingActorEditableEntry entry in entries)
            {
                if (entry.gameObject.activeInHierarchy)
                {
                    entry.CheckOrderPosibility();
                    
                }
            }
        }


        protected override void OnRefresh()
        {
            RefreshFromSpawn();
        }
    }
}
