/*
 * Deals text reactions for humans into a timed queue shared by every reaction. Each SocialReaction
 * keeps a deck of text groups loaded from Base.GameData.Lang under one key. The groups are
 * shuffled into a pending list and moved to a used list as they are dealt. Callers run
 * CheckIfAllPrerequisiteMet, which rolls the chance and tests the prerequisites, then pass its
 * partner to AddToCommonQueue, which wraps the next group in an instance stamped with an expiry
 * game time. GetTopReaction pops the oldest entry, CheckReactions drops expired ones, and each
 * instance hands out its lines one at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FieldHospital
{
    public class SocialReaction
    {
        /// <summary>
        /// Backing store for CurrentTextReactions, static so all reactions feed one queue; each
        /// pair holds an instance and the game time after which CheckReactions removes it.
        /// </summary>
        private static List<KeyValuePair<SocialReactionInstance, float>> _currentTextReactions;
        /// <summary>
        /// Queue cap: AddToCommonQueue removes the oldest entries until fewer than 50 remain, and
        /// only then appends the new one.
        /// </summary>
        private static readonly int maxCountOfReactions = 50;
        /// <summary>
        /// Lifetime in DayTimeController.FullDate units; an entry queued at time 100 is removed
        /// once the time exceeds 120.
        /// </summary>
        private static readonly float timeOut = 20;
        private readonly string animationBool;
        private readonly bool animationBoolValue;
        private readonly string animationTrigger;

        private readonly List<List<string>> pendingTextReactions;
        private readonly List<SocialReactionPrerequisite> prerequisites;
        /// <summary>
        /// Probability gate for CheckIfAllPrerequisiteMet; 0 never passes because the roll is
        /// always at least 0.
        /// </summary>
        private readonly float randomChance;
        private readonly string sound;
        private readonly List<List<string>> usedTextReactions;
        private bool skip;

        private string textKey;

        public SocialReaction(List<SocialReactionPrerequisite> prerequisite, string textKey, float chance, string soundKey = "", string boolKey = "", string triggerKey = "",
            bool boolValue = false)
        {
            prerequisites = prerequisite;

            pendingTextReactions = new List<List<string>>(50);
            usedTextReactions = new List<List<string>>(50);

            randomChance = chance;
            sound = soundKey;
            animationTrigger = triggerKey;
            animationBool = boolKey;
            animationBoolValue = boolValue;
            this.textKey = textKey;

            // Order matters: RefreshLanguage fills the used list, then the shuffle moves all of it
            // to pending so the reaction starts with a full deck.
            RefreshLanguage();
            MoveAllUsedToQueue();
        }

        public void RefreshLanguage()
        {
            // Clears the static queue too, so constructing or refreshing any reaction drops every
            // instance already queued.
            _currentTextReactions?.Clear();
            pendingTextReactions.Clear();
            usedTextReactions.Clear();
            foreach (List<string> usedText in Base.GameData.Lang.GetAll(textKey))
            {
                usedTextReactions.Add(usedText);
            }
        }

        public static List<KeyValuePair<SocialReactionInstance, float>> CurrentTextReactions =>
            _currentTextReactions ?? (_currentTextReactions = new List<KeyValuePair<SocialReactionInstance, float>>(50));


        private void MoveAllUsedToQueue()
        {
            // Shuffles by repeated random picks. Random.Range with ints excludes the max, so picks
            // come from 1..Count-1 and the group at index 0 always moves last. Example: used
            // [A,B,C] gives pending [C,B,A] or [B,C,A], never with A first.
            while (usedTextReactions.Count > 1)
            {
                var randomIndex = Random.Range(1, usedTextReactions.Count);
                MoveUsedToPending(randomIndex);
            }

            if (usedTextReactions.Count > 0)
            {
                MoveUsedToPending(0);
            }
        }

        private void MoveUsedToPending(int randomIndex)
        {
            pendingTextReactions.Add(usedTextReactions[randomIndex]);
            usedTextReactions.RemoveAt(randomIndex);
        }


        public bool CheckIfAllPrerequisiteMet(ActorHuman human, out ActorHuman otherHuman)
        {
            // Unless the talktome cheat is positive, a roll from 0 to 1 must fall below
            // randomChance; with chance 0.3, a roll of 0.5 fails before any prerequisite runs.
            if (Base.DebugConsole.GetCheat("talktome") <= 0 && Random.Range(0f, 1f) >= randomChance)
            {
                otherHuman = null;
                return false;
            }

            otherHuman = null;

            // Prerequisites run in list order and the first failure returns false, so the ones
            // after it are never checked. One-shot prerequisites clear their flag when they pass,
            // so that pass is used up even if a later one fails. A prerequisite of none of the
            // three kinds below is passed over.
            foreach (SocialReactionPrerequisite prerequisite in prerequisites)
            {
                if (prerequisite is NoActorsSocialReactionPrerequisite noActors)
                {
                    if (noActors.Meets())
                    {
                        continue;
                    }

                    return false;
                }

                if (prerequisite is SingleActorSocialReactionPrerequisite singleActor)
                {
                    if (singleActor.Meets(human))
                    {
                        continue;
                    }

                    return false;
                }

                if (prerequisite is MultipleActorsSocialReactionPrerequisite twoActor)
                {
                    if (human.ActorContaining != null)
                    {
                        ActorBuilding building = human.ActorContaining.Holder.Building;
                        if (building == null)
                        {
                            return false;
                        }

                        // Pooled list filled with the actors inside the building; the first actor
                        // that satisfies the prerequisite becomes otherHuman. With several
                        // two-actor prerequisites, each picks its own partner and the last match
                        // is the one returned.
                        var listOfActors = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();

                        building.Holder.FetchAllActorsInside(ref listOfActors);

                        var actorsFound = false;

                        foreach (ActorHuman actor in listOfActors)
                        {
                            if (!twoActor.Meets(human, actor))
                            {
                                continue;
                            }

                            actorsFound = true;
                            otherHuman = actor;

                            break;
                        }

                        Base.ObjectPool.ReturnToGenericPool(listOfActors);

                        if (actorsFound)
                        {
                            continue;
                        }

                        return false;
                    }

                    if (human.ActorContaining == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void AddToCommonQueue(ActorHuman human, ActorHuman otherHuman = null)
        {
            // An empty deck first only sets skip and returns; the next call reshuffles. Example:
            // with 3 groups, calls 1 to 3 each queue one, call 4 queues nothing, call 5 reshuffles
            // and queues one.
            if (pendingTextReactions.Count == 0)
            {
                if (!skip)
                {
                    skip = true;
                    return;
                }

                MoveAllUsedToQueue();
                skip = false;
            }

            if (pendingTextReactions.Count == 0)
            {
                return;
            }

            List<string> texts = pendingTextReactions[0];
            List<string> text = texts;
            pendingTextReactions.Remove(texts);
            usedTextReactions.Add(text);


            var date = timeOut + DayTimeController.FullDate;
            while (CurrentTextReactions.Count >= maxCountOfReactions)
            {
                CurrentTextReactions.RemoveAt(0);
            }

            // The instance gets a copy of the lines because GetText removes from its list; passing
            // the group itself would empty the deck entry. A non-null partner selects the
            // two-actor instance type.
            CurrentTextReactions.Add(otherHuman != null
                ? new KeyValuePair<SocialReactionInstance, float>(
                    new SocialReactionMultipleInstance(human, otherHuman, new List<string>(text), sound, animationBool, animationBoolValue,
                        animationTrigger), date)
                : new KeyValuePair<SocialReactionInstance, float>(
                    new SocialReactionInstance(human, new List<string>(text), sound, animationBool, animationBoolValue, animationTrigger), date));
        }

        /// <summary>
        /// Returns the oldest entry and removes it unless dontDelete is true; returns null on an
        /// empty queue. Expired entries stay until CheckReactions removes them.
        /// </summary>
        public static SocialReactionInstance GetTopReaction(bool dontDelete = false)
        {
            SocialReactionInstance reaction = null;
            if (CurrentTextReactions.Count > 0)
            {
                reaction = CurrentTextReactions[0].Key;
                if (!dontDelete)
                {
                    CurrentTextReactions.RemoveAt(0);
                }
            }

            return reaction;
        }

        public static void CheckReactions()
        {
            var gameTime = DayTimeController.FullDate;
            // Walks backward so RemoveAt doesn't shift unvisited entries; an entry whose expiry
            // equals the current time is kept.
            for (var i = CurrentTextReactions.Count - 1; i >= 0; i--)
            {
                if (CurrentTextReactions[i].Value < gameTime)
                {
                    CurrentTextReactions.RemoveAt(i);
                }
            }
        }

        public void Destroy()
        {
            foreach (SocialReactionPrerequisite prerequisite in prerequisites)
            {
                prerequisite.OnDestroy();
            }

            prerequisites.Clear();
            pendingTextReactions.Clear();
            usedTextReactions.Clear();
        }
    }

    public class SocialReactionInstance
    {
        private readonly string animationBool;
        private readonly bool animationBoolValue;
        private readonly string animationTrigger;

        private readonly string sound;
        private readonly List<string> texts;
        private int currentTextIndex;

        public SocialReactionInstance(ActorHuman human, List<string> reactions, string soundName = "", string boolName = "", bool boolValue = false, string triggerName = "")
        {
            Human = human;
            texts = reactions;
            sound = soundName;
            animationBool = boolName;
            animationBoolValue = boolValue;
            animationTrigger = triggerName;
        }

        public ActorHuman Human { get; protected set; }
        public int TextCount => texts.Count;

        /// <summary>
        /// Consumes lines from the front, so TextCount drops by one per call; call only while
        /// TextCount is above 0, since texts[0] throws on an empty list.
        /// </summary>
        public string GetText()
        {
            var text = texts[0];
            texts.RemoveAt(0);
            return text;
        }

        public string GetSound()
        {
            return sound;
        }

        public string GetAnimationBool()
        {
            return animationBool;
        }

        public bool GetAnimationValue()
        {
            return animationBoolValue;
        }

        public string GetAnimationTrigger()
        {
            return animationTrigger;
        }
    }

    /// <summary>
    /// Reaction that also holds a partner human; the partner is reachable only through SwapActors,
    /// which exchanges it with Human.
    /// </summary>
    public class SocialReactionMultipleInstance : SocialReactionInstance
    {
        private ActorHuman otherHuman;

        public SocialReactionMultipleInstance(ActorHuman human, ActorHuman otherHuman, List<string> reactions, string soundName = "", string boolName = "",
            bool boolValue = false, string triggerName = "") : base(human, reactions, soundName, boolName, boolValue, triggerName)
        {
            this.otherHuman = otherHuman;
        }

        public void SwapActors()
        {
            ActorHuman tempHuman = Human;
            ActorHuman tempOtherHuman = otherHuman;

            otherHuman = tempHuman;
            Human = tempOtherHuman;
        }
    }
}
