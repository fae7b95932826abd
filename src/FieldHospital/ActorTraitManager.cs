/*
 * Singleton that builds an ActorTrait for every key in the "TEC_Units_Traits" table and selects
 * traits for actors. GetTraits turns a list of IDs into compatible trait objects. GetRandomTraits
 * rolls a starting set for a job using per-type quotas from player 0's metadata, and
 * GetRandomTrait draws one more trait of a given type for an existing human. The random pickers
 * share the traitsBuffor and traitsPicked lists, and GetRandomTraits returns traitsPicked itself,
 * which the next call to it clears.
 */
using System.Collections.Generic;
using UnityEngine;
using Base.GenericEvents;
using System.Linq;

namespace FieldHospital
{
    public class ActorTraitManager : Base.Singleton<ActorTraitManager>
    {
        public List<ActorTrait> Traits { get; private set; }

        /// <summary>
        /// Result list returned by GetRandomTraits; callers that keep the selection need their own
        /// copy before the next call.
        /// </summary>
        private List<ActorTrait> traitsPicked                                   =   new List<ActorTrait>();

        /// <summary>
        /// Scratch list of candidate traits that passed their filters and spawn rolls, reused by
        /// both random pickers.
        /// </summary>
        private List<ActorTrait> traitsBuffor                                   =   new List<ActorTrait>();

        /// <summary>
        /// Count of traits per listed job name, built on first use by HasAnyTraits.
        /// </summary>
        private Dictionary<string, int> _traitsCountPerJob = null;

        public ActorTraitManager()
        {
            Traits = new List<ActorTrait>();
            PopulateTraitsList();
        }

        private void PopulateTraitsList() {
            foreach (var trait_id in Base.GameData.Instance["TEC_Units_Traits"].Keys)
            {
                Traits.Add(new ActorTrait(trait_id));
            }
        }

        /// <summary>
        /// IDs with no matching trait are skipped. Each trait is checked against the ones already
        /// accepted, so earlier IDs win conflicts and the trait_max_count cap applies. An empty
        /// result comes back as null rather than an empty list.
        /// </summary>
        public List<ActorTrait> GetTraits(List<string> traitIDs, string job)
        {
            List<ActorTrait> traits = new List<ActorTrait>();
            foreach (string id in traitIDs)
            {
                // The indexer searches the list linearly and is evaluated up to three times per ID
                // here.
                if (this[id] != null)
                {
                    if (CheckCompatibility(this[id], traits, job))
                    {
                        traits.Add(this[id]);
                    }
                }
            }
            if (traits.Count > 0) { return traits; }
            return null;
        }

        private bool HasAnyTraits(string job)
        {
            // The cache is built once and rebuilt only if found empty. Keys are the exact job
            // strings from traits that list jobs, so traits with no jobs do not count toward any
            // job here.
            if (_traitsCountPerJob == null || _traitsCountPerJob.Count == 0)
            {
                _traitsCountPerJob = new Dictionary<string, int>();

                foreach (var trait in Traits)
                {
                    foreach (var traitJob in trait.Jobs)
                    {
                        _traitsCountPerJob.TryGetValue(traitJob, out int count);
                        _traitsCountPerJob[traitJob] = count + 1;
                    }
                }
            }
            _traitsCountPerJob.TryGetValue(job, out int result);
            return result > 0;
        }


        public List<ActorTrait> GetRandomTraits(string job)
        {
            if (!HasAnyTraits(job))
            {
                return null;
            }

            
            // Player 0's metadata supplies how many positive, neutral and negative traits to aim
            // for.
            PlayerGameAgent playerGameAgent = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            
            traitsPicked.Clear();
            traitsBuffor.Clear();
            
            foreach (var trait in Traits)
            {
                // Candidates must fit the job, fall under the trait limit and be permanent, then
                // pass an independent roll. A SpawnChance of 30 passes when the roll in [0, 100)
                // is below 30.
                if(trait.IsJobCompatible(job) && !trait.IgnoresLimit && !trait.IsTemporary)
                {
                    float rand = UnityEngine.Random.Range(0f, 100f);
                    if(trait.SpawnChance > rand)
                    {
                        traitsBuffor.Add(trait);
                    }
                }
            }

            int posCount = playerGameAgent.Metadata["traitsCount/positive"];
            int neutCount = playerGameAgent.Metadata["traitsCount/neutral"];
            int negCount = playerGameAgent.Metadata["traitsCount/negative"];

            int randomCount = posCount + neutCount + negCount;

            // Working lists come from the shared generic pool and are handed back below before
            // returning.
            var posTraits = Base.ObjectPool.GetFromGenericPool<List<ActorTrait>>();
            var neuTraits = Base.ObjectPool.GetFromGenericPool<List<ActorTrait>>();
            var negTraits = Base.ObjectPool.GetFromGenericPool<List<ActorTrait>>();
            var typesToChooseFrom = Base.ObjectPool.GetFromGenericPool<Dictionary<int, List<ActorTrait>>>();
            // The loop stops once every quota is used, no candidates remain, or no type with quota
            // left has candidates.
            while (randomCount > 0 && traitsBuffor.Count > 0)
            {
                // The per-type lists are rebuilt every pass because picks shrink traitsBuffor.
                GetListTraitsOfType(ActorTrait.TraitType.Positive, ref posTraits);
                GetListTraitsOfType(ActorTrait.TraitType.Neutral, ref neuTraits);
                GetListTraitsOfType(ActorTrait.TraitType.Negative, ref negTraits);

                typesToChooseFrom.Clear();
                // Keys 0, 1 and 2 record which quota to decrement once a trait is drawn from that
                // list.
                if (posCount > 0 && posTraits.Count > 0) { typesToChooseFrom.Add(0, posTraits); }
                if (neutCount > 0 && neuTraits.Count > 0) { typesToChooseFrom.Add(1, neuTraits); }
                if (negCount > 0 && negTraits.Count > 0) { typesToChooseFrom.Add(2, negTraits); }
                if (typesToChooseFrom.Count == 0) { break; }

                // A type is chosen uniformly among those available and then a trait uniformly
                // within it. With one positive and ten negative candidates, the lone positive
                // trait is drawn half the time.
                int randomTypes = UnityEngine.Random.Range(0, typesToChooseFrom.Count);
                KeyValuePair<int, List<ActorTrait>> chosenFromTraits = typesToChooseFrom.ElementAt(randomTypes);

                ActorTrait randomTrait = chosenFromTraits.Value[UnityEngine.Random.Range(0, chosenFromTraits.Value.Count)];
                traitsPicked.Add(randomTrait);

                switch (chosenFromTraits.Key)
                {
                    case 0: posCount--; break;
                    case 1: neutCount--; break;
                    case 2: negCount--; break;
                }

                randomCount--;

                string traitId = randomTrait.ID;
                // Drops the picked trait and every candidate whose own incompatibility list names
                // it. The loop runs backwards so RemoveAt does not shift unvisited entries.
                for (int i = traitsBuffor.Count - 1; i >= 0; i--)
                {
                    ActorTrait trait = traitsBuffor[i];
                    if (trait.ID == traitId || trait.IncompatibleTraits.Contains(traitId))
                    {
                        traitsBuffor.RemoveAt(i);
                    }
                }
            }
            
            Base.ObjectPool.ReturnToGenericPool(posTraits);
            Base.ObjectPool.ReturnToGenericPool(neuTraits);
            Base.ObjectPool.ReturnToGenericPool(negTraits);

            Base.ObjectPool.ReturnToGenericPool(typesToChooseFrom);

            // null signals that nothing was picked, matching GetTraits.
            if (traitsPicked.Count == 0) { return null; }
            return traitsPicked;
        }

        /// <summary>
        /// Fills the caller's list with the traitsBuffor candidates of one type, clearing it first.
        /// </summary>
        void GetListTraitsOfType(ActorTrait.TraitType type, ref List<ActorTrait> traits)
        {
            traits.Clear();
            foreach (var trait in traitsBuffor)
            {
                if(trait.Type == type)
                {
                    traits.Add(trait);
                }
            }
        }

        /// <summary>
        /// Candidates must match the type, be permanent unless temporary is set, and have no
        /// excluded choice whose header equals their ID. They must also fit the actor's job, be new
        /// to the actor, include relatedBuilding when one is given, and not be named incompatible
        /// by any held trait. Each survivor then passes a spawn-chance roll, and one is drawn
        /// uniformly; null if none qualify.
        /// </summary>
        public ActorTrait GetRandomTrait(ActorHuman actor, ActorTrait.TraitType type, List<ChoicePromptHolder.CommunicateChoiceInfo> excludedTraits, string relatedBuilding = "", bool temporary=false)
        {
            traitsBuffor.Clear();
            for (int i=0;i<Traits.Count;i++)
            {
                ActorTrait trait = Traits[i];
                if (trait.Type == type && (temporary || !trait.IsTemporary))
                {
                    if (excludedTraits==null || !excludedTraits.Any((ChoicePromptHolder.CommunicateChoiceInfo c) => { return c.header == trait.ID; }))
                    {
                        if (trait.IsJobCompatible(actor.Job) && !actor.Traits.Contains(trait))
                        {
                            if (string.IsNullOrEmpty(relatedBuilding) || trait.RelatedBuilding.Contains(relatedBuilding))
                            {
                                bool found = true;
                                // Only the held traits' incompatibility lists are consulted here,
                                // not the candidate's own list.
                                for (int j = 0; j < actor.Traits.Count; j++) 
                                {  
                                    if (actor.Traits[j].IncompatibleTraits.Contains(trait.ID)) 
                                    { 
                                        found = false; 
                                    } 
                                }
                                if (found) 
                                {
                                    float rand = UnityEngine.Random.Range (0f, 100f);
                                    if (trait.SpawnChance > rand) 
                                    {
                                        traitsBuffor.Add (trait);
                                    }  
                                }
                            }
                        }
                    }
                }
            }
            if (traitsBuffor.Count != 0)
            {
                return traitsBuffor [UnityEngine.Random.Range (0, traitsBuffor.Count)];
            }

            return null;
        }

        /// <summary>
        /// The cap check is skipped for traits that ignore the limit. With trait_max_count 3 and
        /// three current traits, any other trait is refused. Incompatibility is checked both ways,
        /// so either trait listing the other is enough to refuse.
        /// </summary>
        public static bool CheckCompatibility(ActorTrait newTrait, List<ActorTrait> currentTraits, string job)
        {

            if(currentTraits != null && !newTrait.IgnoresLimit)
            {
                if(currentTraits.Count >= Base.GameConsts.Int("trait_max_count"))
                {
                    return false;
                }
            }

            if (!newTrait.IsJobCompatible(job)) { return false; }
          
            for (int i = 0; i < currentTraits.Count; i++)
            {
                ActorTrait currentTrait = currentTraits[i];
                if (currentTrait.IncompatibleTraits.Contains(newTrait.ID))
                {
                    return false;
                }

                if (newTrait.IncompatibleTraits.Contains(currentTrait.ID))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear search returning the first trait with this ID, or null when none matches.
        /// </summary>
        public ActorTrait this[string id]
        {
            get
            {
                for (int i = 0; i < Traits.Count; i++)
                {
                    if (Traits[i].ID == id) return Traits[i];
                }
                return null;
            }
        }
    }
}
