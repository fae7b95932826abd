/*
 * Drives ambient social reactions of on-screen humans. At startup, data rows are turned into
 * SocialReaction objects that each hold a list of prerequisite checks. Update calls Tick once a
 * randomly chosen interval has elapsed; Tick gathers the player's visible human actors that have
 * no live reaction handle, tests every reaction against each of them, and lets SocialReaction's
 * static queue pick a top candidate. That candidate becomes a pooled text handle, an FMOD sound,
 * or an animator bool or trigger, unless it sits too close to an existing handle. Handles stay in
 * iconHandles until RemoveSocialReaction, which can chain a further text handle.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.Pool;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using System.Linq;
using System;
using GameData = Base.GameData;
using GameSave = Base.GameSave;
using ObjectPool = Base.ObjectPool;

namespace FieldHospital
{
    public class SocialReactionsManager : Base.MonoSingleton<SocialReactionsManager>
    {
        /// <summary>
        /// Pool key passed to ObjectPool.GetFromPool when a text reaction needs an on-screen
        /// handle.
        /// </summary>
        private const string SocialReactionHandlePool = "HUD_SocialReaction";

        /// <summary>
        /// Resolved lazily in Tick from player agent 0 and then cached; it stays null until that
        /// agent exists and is a PlayerHuman.
        /// </summary>
        private PlayerHuman player;
        /// <summary>
        /// Seconds between ticks. It is re-rolled between the configured min and max after each
        /// full Tick, or set to 1 while the talktome cheat is active.
        /// </summary>
        private float rareUpdateInterval;
        /// <summary>
        /// Accumulates Time.deltaTime and is paused while a save load is pending.
        /// </summary>
        private float rareUpdateTimer;

        /// <summary>
        /// Live text handles. Their count is capped by reactions_max_int, their actors are excluded
        /// from new checks, and their positions keep new reactions apart.
        /// </summary>
        private readonly List<SocialReactionHandle> iconHandles = new List<SocialReactionHandle>();
        /// <summary>
        /// Built once in Start from game data and tested against every visible actor on each tick.
        /// </summary>
        private readonly List<SocialReaction> possibleSocialReactions = new List<SocialReaction>();

        public override void Awake()
        {
            base.Awake();

            // The first interval is randomized the same way Tick re-rolls it, so the first check
            // can land anywhere in the configured range.
            rareUpdateInterval = Random.Range(GameData.Etc.social_reactions.reaction_interval_min_float,
                GameData.Etc.social_reactions.reaction_interval_max_float);
            // Unsubscribed in OnDestroy, so the event does not keep calling into a destroyed
            // manager.
            Base.Events.Generic.OnLanguageChanged += RefreshLanguage;
        }

        private void Start()
        {
            CreatePossibleReactions();
        }

        private void OnDisable()
        {
            // CurrentTextReactions is static and shared by all SocialReaction instances, so queued
            // candidates are dropped here rather than surviving into the next enable.
            SocialReaction.CurrentTextReactions.Clear();
        }

        private void RefreshLanguage()
        {
            foreach (SocialReaction reaction in possibleSocialReactions)
            {
                reaction.RefreshLanguage();
            }
        }

        /// <summary>
        /// Builds one SocialReaction per data row whose prerequisites all parse. The target job and
        /// building columns each add a prerequisite only when their first cell is non-empty, so a
        /// target_job_cell holding a single empty string adds no job check. Each entry of
        /// prerequisite_type_cell at index i reads the value, resource and building cells at the
        /// same index. Those columns are therefore parallel arrays and must be at least as long as
        /// the type column for the types that use them.
        /// </summary>
        private void CreatePossibleReactions()
        {
            foreach (string id in GameData.SocialReactions.Keys)
            {
                GameData.DataRow_SocialReactions data = GameData.SocialReactions[id];

                List<SocialReactionPrerequisite> prerequisites = new List<SocialReactionPrerequisite>();
                string[] targetJobIDs = data.target_job_cell;
                string[] targetBuildingIDs = data.target_building_cell;
                if (targetJobIDs.Length > 0 && !string.IsNullOrEmpty(targetJobIDs[0]))
                {
                    prerequisites.Add(new SocialReactionPrerequisiteJob(targetJobIDs));
                }

                if (targetBuildingIDs.Length > 0 && !string.IsNullOrEmpty(targetBuildingIDs[0]))
                {
                    prerequisites.Add(new SocialReactionPrerequisiteBuilding(targetBuildingIDs));
                }

                // Set to true only when a type string matches no case, because every matched case
                // continues the loop before reaching the assignment. A single unmatched type drops
                // the whole row.
                bool found = false;
                for (int prereqID = 0; prereqID < data.prerequisite_type_cell.Length; prereqID++)
                {
                    switch (data.prerequisite_type_cell[prereqID])
                    {
                        case "death":
                            // The death, upgrade, carryTo, animation, rain, season and fog types
                            // take their single argument from the exact-value cell.
                            prerequisites.Add(new SocialReactionPrerequisiteDeath(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "attackInProgress":
                            prerequisites.Add(new SocialReactionPrerequisiteAttackInProgress());
                            continue;
                        case "attackEnd":
                            prerequisites.Add(new SocialReactionPrerequisiteAttackEnd());
                            continue;
                        case "artilleryInProgress":
                            prerequisites.Add(new SocialReactionPrerequisiteArtilleryInProgress());
                            continue;
                        case "artilleryStart":
                            prerequisites.Add(new SocialReactionPrerequisiteArtilleryStart());
                            continue;
                        case "plague":
                            prerequisites.Add(new SocialReactionPrerequisitePlague());
                            continue;
                        case "artilleryEnd":
                            prerequisites.Add(new SocialReactionPrerequisiteArtilleryEnd());
                            continue;
                        case "upgrade":
                            prerequisites.Add(new SocialReactionPrerequisiteUpgrade(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "carryTo":
                            prerequisites.Add(new SocialReactionPrerequisiteCarryTo(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "animation":
                            prerequisites.Add(new SocialReactionPrerequisiteAnimation(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "goingToConstruction":
                            prerequisites.Add(new SocialReactionPrerequisiteGoingToConstruction());
                            continue;
                        case "hasState":
                            prerequisites.Add(new SocialReactionPrerequisiteState(data.prerequisite_resource_cell[prereqID]));
                            continue;
                        case "actorsWithState":
                            // actorsWithState takes building, resource and a min/max range; units
                            // further down takes the same four cells but with resource before
                            // building.
                            prerequisites.Add(new SocialReactionPrerequisiteActorsWithState(data.prerequisite_building_cell[prereqID],
                                data.prerequisite_resource_cell[prereqID], data.prerequisite_value_min_cell[prereqID],
                                data.prerequisite_value_max_cell[prereqID]
                            ));
                            continue;
                        case "resource":
                            prerequisites.Add(new SocialReactionPrerequisiteResource(data.prerequisite_resource_cell[prereqID],
                                data.prerequisite_value_min_cell[prereqID], data.prerequisite_value_max_cell[prereqID]));
                            continue;
                        case "metadata":
                            prerequisites.Add(new SocialReactionPrerequisiteMetadata(data.prerequisite_resource_cell[prereqID],
                                data.prerequisite_value_min_cell[prereqID], data.prerequisite_value_max_cell[prereqID]));
                            continue;
                        case "param":
                            prerequisites.Add(new SocialReactionPrerequisiteParam(data.prerequisite_building_cell[prereqID],
                                data.prerequisite_resource_cell[prereqID], data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "rain":
                            prerequisites.Add(new SocialReactionPrerequisiteRain(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "season":
                            prerequisites.Add(new SocialReactionPrerequisiteSeason(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "trait":
                            prerequisites.Add(new SocialReactionPrerequisiteTrait(data.prerequisite_resource_cell[prereqID]));
                            continue;
                        case "opposingTrait":
                            prerequisites.Add(new SocialReactionPrerequisiteOpposingTrait(data.prerequisite_resource_cell[prereqID]));
                            continue;
                        case "traumaPatientReturn":
                            prerequisites.Add(new SocialReactionPrerequisiteTraumaPatientReturn());
                            continue;
                        case "conversationConflict":
                            prerequisites.Add(new SocialReactionPrerequisiteConversationConflict(data.prerequisite_resource_cell[prereqID],
                                data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "conversation":
                            prerequisites.Add(new SocialReactionPrerequisiteConversation());
                            continue;
                        case "story":
                             prerequisites.Add(new SocialReactionPrerequisiteStory());
                             continue;
                        case "units":
                            prerequisites.Add(new SocialReactionPrerequisiteUnits(data.prerequisite_resource_cell[prereqID],
                                data.prerequisite_building_cell[prereqID],
                                data.prerequisite_value_min_cell[prereqID], data.prerequisite_value_max_cell[prereqID]
                                ));
                            continue;
                        case "constructionFinished":
                            prerequisites.Add(new SocialReactionPrerequisiteConstructionFinished());
                            continue;
                        case "noAttackInProgress":
                            prerequisites.Add(new SocialReactionPrerequisiteNoAttackInProgress());
                            continue;
                        case "fog":
                            prerequisites.Add(new SocialReactionPrerequisiteFog(data.prerequisite_value_exact_cell[prereqID]));
                            continue;
                        case "admissionOverflow":
                            prerequisites.Add(new SocialReactionPrerequisiteAdmissionOverflow());
                            continue;
                        case "onOperationSuccess":
                            prerequisites.Add(new SocialReactionPrerequisiteOnOperationSuccess());
                            continue;
                        case "onOperationFail":
                            prerequisites.Add(new SocialReactionPrerequisiteOnOperationFail());
                            continue;
                        case "rehabOverflow":
                            prerequisites.Add(new SocialReactionPrerequisiteRehabOverflow());
                            continue;
                        case "onMeal":
                            prerequisites.Add(new SocialReactionPrerequisiteOnMeal());
                            continue;
                        case "onRehabFinished":
                            prerequisites.Add(new SocialReactionPrerequisiteRehabFinished());
                            continue;
                        case "shiftStart":
                            prerequisites.Add(new SocialReactionPrerequisiteShiftStarted());
                            continue;
                        case "shiftEnd":
                            prerequisites.Add(new SocialReactionPrerequisiteShiftEnded());
                            continue;
                        case "hasEnergy":
                            prerequisites.Add(new SocialReactionPrerequisiteHasEnergy(
                                data.prerequisite_value_min_cell[prereqID], data.prerequisite_value_max_cell[prereqID]));
                            continue;
                        case "onUnitCollapsed":
                            prerequisites.Add(new SocialReactionPrerequisiteOnUnitCollapsed());
                            continue;
                    }

                    found = true;
                }

                if (!found)
                {
                    float chance = data.chance_float;
                    string effectText = data.effect_text;
                    string effectSound = data.effect_sound;
                    string effectBool = data.effect_anim_bool;
                    // Only the exact lowercase string "true" enables the bool, so "True" or "1"
                    // give false.
                    bool effectValue = data.effect_anim_bool_value == "true";
                    string effectTrigger = data.effect_anim_trigger;

                    // Rows without any prerequisite or without effect text are skipped, so a row
                    // with only a sound or animation effect never becomes a reaction.
                    if (prerequisites.Count > 0 && !string.IsNullOrEmpty(effectText))
                    {
                        possibleSocialReactions.Add(new SocialReaction(prerequisites, effectText, chance, effectSound,
                            effectBool, effectTrigger, effectValue));
                    }
                }
            }
        }

        private void Update()
        {
            // Neither the timer nor any reaction advances while a save is loading.
            if (GameSave.LoadPending)
            {
                return;
            }

            rareUpdateTimer += Time.deltaTime;

            if (rareUpdateTimer < rareUpdateInterval)
            {
                return;
            }

            Tick();

            // Tick may have re-rolled rareUpdateInterval, so the timer resets only if it still
            // meets the new value. For example, a timer of 6 with a new interval of 8 keeps
            // counting, and the next tick comes about 2 seconds later. When Tick returns early the
            // interval is unchanged and the timer resets.
            if (rareUpdateTimer >= rareUpdateInterval)
            {
                rareUpdateTimer = 0;
            }
        }

        /// <summary>
        /// Drops a finished handle from iconHandles, which frees a slot under reactions_max_int and
        /// lets its actor be picked again. For a multi-actor instance the actors are swapped first.
        /// If TextCount is still non-zero, the follow-up handle is anchored to instance.Human as it
        /// stands after the swap.
        /// </summary>
        public void RemoveSocialReaction(SocialReactionHandle reactionHandle)
        {
            iconHandles.Remove(reactionHandle);

            SocialReactionInstance instance = reactionHandle.Instance;

            if (instance is SocialReactionMultipleInstance multipleInstance)
            {
                multipleInstance.SwapActors();
            }

            if (instance.TextCount != 0)
            {
                SpawnSocialReactionText(instance);
            }
        }

        /// <summary>
        /// Runs one reaction pass. The early exits (no player, ReactionsBlocked metadata equal to
        /// 1, or reactions_max_int handles alive) happen before the pooled list is taken, so only
        /// the later paths have to return it.
        /// </summary>
        private void Tick()
        {
            if (player == null)
            {
                player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            }

            if (player == null)
            {
                return;
            }

            if (player.Metadata["ReactionsBlocked"] == 1)
            {
                return;
            }
            
            if (iconHandles.Count >= GameData.Etc.social_reactions.reactions_max_int)
            {
                return;
            }

            // Rented from the generic pool; both exits below return it.
            List<ActorHuman> visibleActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetHumanActorsOnScreen(ref visibleActors, true);

            // Removes each actor that already carries a handle so it cannot receive a second one.
            // Removing inside the inner foreach works only because the break leaves that loop
            // before it enumerates again.
            foreach (var icon in iconHandles)
            {
                foreach (var actor in visibleActors)
                {
                    if (icon.Instance.Human != actor)
                    {
                        continue;
                    }

                    visibleActors.Remove(actor);
                    break;
                }
            }

            // Nothing is left to test once every visible actor already has a handle.
            if (visibleActors.Count <= 0)
            {
                ObjectPool.ReturnToGenericPool(visibleActors);
                return;
            }

            CheckConditions(visibleActors);

            SocialReaction.CheckReactions();

            if (SocialReaction.CurrentTextReactions.Count > 0)
            {
                // The candidate is peeked with true for the conflict check below. The one actually
                // spawned is fetched again with false, and only if the check passes.
                SocialReactionInstance instance = SocialReaction.GetTopReaction(true);
                bool discard = false;

                // A candidate is dropped if any live handle shows the same human, a human in the
                // same ActorContaining, or a human closer than reaction_min_distance_float. For
                // example, with a minimum of 3 and a handle 2 units away, discard ends true.
                // discard is overwritten on each iteration, but the loop breaks on the first true,
                // so it ends true exactly when some handle conflicts.
                foreach (SocialReactionHandle icon in iconHandles)
                {
                    if (icon.Instance.Human == instance.Human || icon.Instance.Human.ActorContaining == instance.Human.ActorContaining)
                    {
                        discard = true;
                        break;
                    }

                    Vector3 a = icon.Instance.Human.transform.position;
                    Vector3 b = instance.Human.transform.position;

                    discard = Vector3.Distance(a, b) < GameData.Etc.social_reactions.reaction_min_distance_float;
                    
                    if (discard)
                    {
                        break;
                    }
                }

                if (!discard)
                {
                    SpawnSocialReactionInstance(SocialReaction.GetTopReaction(false));
                }
            }

            ObjectPool.ReturnToGenericPool(visibleActors);

            // The interval is re-rolled only when a tick gets this far; the talktome cheat pins it
            // to one second.
            rareUpdateInterval = Base.DebugConsole.GetCheat("talktome") > 0
                ? 1
                : Random.Range(GameData.Etc.social_reactions.reaction_interval_min_float,
                    GameData.Etc.social_reactions.reaction_interval_max_float);
        }

        /// <summary>
        /// Tests every reaction against every visible actor, which is N actors times M reactions
        /// per tick. Each pass is queued together with the second actor that the check reports.
        /// </summary>
        private void CheckConditions(List<ActorHuman> visibleActors)
        {
            foreach (var targetActor in visibleActors)
            {
                foreach (var possibleReaction in possibleSocialReactions)
                {
                    if (!possibleReaction.CheckIfAllPrerequisiteMet(targetActor, out ActorHuman secondActor))
                    {
                        continue;
                    }

                    possibleReaction.AddToCommonQueue(targetActor, secondActor);
                }
            }
        }

        public override void OnDestroy()
        {
            // Each reaction gets Destroy before the list is cleared.
            foreach (SocialReaction socialReaction in possibleSocialReactions)
            {
                socialReaction.Destroy();
            }
            
            possibleSocialReactions.Clear();

            Base.Events.Generic.OnLanguageChanged -= RefreshLanguage;

            base.OnDestroy();
        }

        /// <summary>
        /// Applies exactly one effect, with priority text, then sound, then animation bool, then
        /// animation trigger; a null instance does nothing. Only text creates a tracked handle, so
        /// sound and animation reactions never count against reactions_max_int or block their
        /// actor.
        /// </summary>
        private void SpawnSocialReactionInstance(SocialReactionInstance instance)
        {
            if (instance == null)
            {
                return;
            }

            // Checking whether it will need a handle's UI.
            if (instance.TextCount > 0)
            {
                SpawnSocialReactionText(instance);
                return;
            }

            if (!string.IsNullOrEmpty(instance.GetSound()))
            {
                SpawnSocialReactionSound(instance);
                return;
            }

            if (!string.IsNullOrEmpty(instance.GetAnimationBool()))
            {
                SetSocialReactionAnimationBool(instance);
                return;
            }

            if (!string.IsNullOrEmpty(instance.GetAnimationTrigger()))
            {
                SetSocialReactionAnimationTrigger(instance);
            }
        }

        /// <summary>
        /// Takes a pooled object and initializes its handle with reaction_time_float, the actor's
        /// Face and the instance. Tracking it in iconHandles keeps its actor out of later checks
        /// until RemoveSocialReaction.
        /// </summary>
        private void SpawnSocialReactionText(SocialReactionInstance instance)
        {
            Base.PoolableObject newIcon = ObjectPool.GetFromPool(SocialReactionHandlePool);

            SocialReactionHandle handle = newIcon.GetComponent<SocialReactionHandle>();
            handle.Initialize(newIcon, GameData.Etc.social_reactions.reaction_time_float, instance.Human.Face, instance);

            iconHandles.Add(handle);
        }

        private void SpawnSocialReactionSound(SocialReactionInstance instance)
        {
            // Plays the FMOD event path from GetSound as a one-shot at the actor's current
            // position.
            RuntimeManager.PlayOneShot(instance.GetSound(), instance.Human.transform.position);
        }

        private void SetSocialReactionAnimationBool(SocialReactionInstance instance)
        {
            instance.Human.Animator.SetBool(instance.GetAnimationBool(), instance.GetAnimationValue());
        }

        private void SetSocialReactionAnimationTrigger(SocialReactionInstance instance)
        {
            instance.Human.Animator.SetTrigger(instance.GetAnimationTrigger());
        }
    }
}
