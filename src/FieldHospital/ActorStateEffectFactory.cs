/*
 * Hands out state effect objects by state ID, reusing pooled objects kept per Type string. Any ID
 * found in the injury table becomes "injury" first. A known ID then pops from its pool or
 * constructs the matching class, and an unknown ID falls back to a pooled or new ActorStateEmpty.
 * ActorStateEffect.Dispose brings objects back through ReturnStateEffect.
 */
using System.Collections.Generic;
using Base;
using Base.Common;

namespace FieldHospital
{
    public static class ActorStateEffectFactory
    {
        private static Dictionary<string, Stack<ActorStateEffect>> _effectsPool;

        public static ActorStateEffect GetStateEffect(string type)
        {
            // ReturnStateEffect never creates the dictionary, so it relies on this lazy setup
            // having run in an earlier call here.
            if (_effectsPool == null) { _effectsPool = new Dictionary<string, Stack<ActorStateEffect>>(100); }
            // All IDs listed in the injury table share one effect class and one pool.
            if(Base.GameData.Injuries.HasKey(type)) { type = "injury"; }
            if (_effectsPool.TryGetValue(type, out Stack<ActorStateEffect> pool))
            {
                if (pool.Count > 0)
                {
                    return pool.Pop();
                }
            }
            // Each case string doubles as the pool key, so it must equal the built class's Type
            // for returned objects to be found again. For example, "disability" builds
            // ActorStateHandicapped, whose Type is "disability".
            switch (type)
            {
                case "injury":  return new ActorStateInjury();
                case "nurse":   return new ActorStateNurse();
                case "cadaver": return new ActorStateCadaver();
                case "disability":  return new ActorStateHandicapped();
                case "rehab":   return new ActorStateRehab();
                case "postCombatDecompose": return new ActorStatePostCombatDecompose();
                case "hunger":  return new ActorStateHunger();
                case "starvation": return new ActorStateStarvation();
                case "reappear_phys":   return new ActorStateReappearPhys();
                case "reappear_chem":   return new ActorStateReappearChem();
                case "reappear_trauma":   return new ActorStateReappearTrauma();
                case "delayedRailroad": return new ActorStateRailroad();
                case "effectiveTrait": return new ActorStateTrait();
                case "emergencyTravel": return new ActorStateEmergencyTravel();
                case "emergency": return new ActorStateEmergency();
            }
            // An unrecognised ID is served from the "empty" pool, which ActorStateEmpty objects
            // fill on return.
            if (_effectsPool.TryGetValue("empty", out Stack<ActorStateEffect> emptyPool))
            {
                if (emptyPool.Count > 0)
                {
                    return emptyPool.Pop();
                }
            }
            return new ActorStateEmpty();
        }

        public static void ReturnStateEffect(ActorStateEffect effect)
        {
            // The pool for a type is created with room for 100 entries the first time an object of
            // that type comes back.
            _effectsPool.TryGetValue(effect.Type, out Stack<ActorStateEffect> pool);
            if(pool == null)
            {
                pool = new Stack<ActorStateEffect>(100);
                _effectsPool[effect.Type] = pool;
            }
            pool.Push(effect);
        }
    }
}
