/*
 * Resolves hits on combat actors. TryHit spends the target's miss luck against accuracy.
 * TryApplyWound first lets a friendly target lose combat power in place of a wound, then draws a
 * wound from weighted injury slots and kills the target when no wound results. Draws come from one
 * random deck kept in RandomDecksCache under a fixed name, and hit or death sounds and blood
 * effects play around the result. AttackInstance turns a player's combat power into an estimated
 * defense grade and an affected amount.
 */
using Base;
using Base.Utility;
using FMODUnity;
using UnityEngine;

namespace FieldHospital
{
    public static class WoundUtility
    {
        public struct AttackInstance
        {
            public enum EstimatedOutcome
            { 
                TooFew,
                Solid,
                Good,
                Strong
            }

            public int cpMin;
            public int cpLow;
            public int cpHigh;
            public int affectedHigh;

            /// <summary>
            /// Fills in unusable thresholds. For example, cpMin 10 with the others at 0 gives cpLow
            /// 29, cpHigh 49 and affectedHigh (10-1)/2 = 4.
            /// </summary>
            public AttackInstance(int cpMin, int cpLow, int cpHigh, int affectedHigh)
            {
                if (cpLow < cpMin)
                    cpLow = cpMin + 19;

                if (cpHigh <= 0 || cpHigh < cpLow)
                    cpHigh = cpLow + 20;

                if (affectedHigh <= 0 || affectedHigh > cpMin)
                    affectedHigh = (cpMin - 1) / 2;

                this.cpMin = cpMin;
                this.cpLow = cpLow;
                this.cpHigh = cpHigh;
                this.affectedHigh = affectedHigh;
            }

            /// <summary>
            /// Maps player power between cpLow and cpHigh onto a range running from cpMin-1 down to
            /// affectedHigh, clamped at both ends. With 10/29/49/4, a power of 34 gives t = 0.25,
            /// so 9 + (4-9)*0.25 = 7.75, which rounds to 8.
            /// </summary>
            public int GetAffectedCP(int totalPlayerCP)
            {
                var t = Mathf.InverseLerp(cpLow, cpHigh, totalPlayerCP);

                return Mathf.RoundToInt(Mathf.Lerp(cpMin - 1, affectedHigh, t));
            }

            public EstimatedOutcome EstimateDefense(int totalPlayerCP)
            {
                if (totalPlayerCP < cpMin)
                    return EstimatedOutcome.TooFew;

                if (totalPlayerCP < cpLow)
                    return EstimatedOutcome.Solid;

                if (totalPlayerCP < cpHigh)
                    return EstimatedOutcome.Good;

                return EstimatedOutcome.Strong;
            }
        }

        public static bool TryHit(ActorHuman target, int accuracy)
        {
            // The reduced miss luck is written back, and the shot hits once it reaches 0 or below.
            int missLuck = (int)target.GetParam("miss_luck");
            missLuck -= accuracy;
            target.SetParamModifier("miss_luck", missLuck);

            return missLuck <= 0;
        }

        public static void TryApplyWound(ActorHuman target, int[] woundWeights, int overrideDefendersCP = -1)
        {
            // A supplied defender power triggers sound and blood effects. Without it, the struck
            // event is raised further down instead.
            if (overrideDefendersCP > -1)
            {
                PlayOnHitSounds(target);
                PlayOnHitEffect(target);
            }

            if (TryRemoveCPInstead(target, overrideDefendersCP))
                return;

            int weightSum = 0;

            for (int woundId = 0; woundId < woundWeights.Length; ++woundId)
                weightSum += woundWeights[woundId];

            string outcome = null;

            if (weightSum > 0)
            {
                // The deck value is scaled by 0.001 times the weight sum. With weights 50, 30 and
                // 20, a draw of 640 gives v = 64, which passes slot 0 (64-50 = 14) and lands in
                // slot 1 (14-30 < 0).
                int v = Mathf.RoundToInt(GetDamageDeck().Next() * 0.001f * weightSum);
                int id = woundWeights.Length - 1;

                for (int woundId = 0; woundId < woundWeights.Length; ++woundId)
                {
                    if ((v -= woundWeights[woundId]) <= 0)
                    {
                        id = woundId;
                        break;
                    }
                }

                // The chosen slot index is used as an index into the injury table's keys. A slot
                // past the end leaves no wound.
                var ids = GameData.Injuries.Keys;

                if (id >= 0 && id < ids.Length)
                    outcome = ids[id];
            }

            if(overrideDefendersCP == -1)
                Events.Gameplay.Combat.OnTargetStruck.Invoke(target);

            // A target with the vip param never dies from an empty draw; it gets physical_1
            // instead.
            if (string.IsNullOrEmpty(outcome) && target.GetParam("vip") > 0)
                outcome = "physical_1";

            if (string.IsNullOrEmpty(outcome))
            {
                PlayOnDeathSounds(target);
                target.KillActor(false);
            }
            else
            {
                target.AddState(outcome, -1, -1, null, null, null);
            }

            // Owner 1 targets also get a decompose state lasting 45 to 59, whether they died or
            // were wounded.
            if (target.Owner == 1)
            {
                target.AddState("postCombatDecompose", UnityEngine.Random.Range(45, 60), -1, null, null, null);
            }
        }

        public static void TryApplyWoundSpecific(ActorHuman target, string wound, int overrideDefendersCP = -1)
        {
            if (TryRemoveCPInstead(target, overrideDefendersCP))
                return;

            target.AddState(wound, -1, -1, null, null, null);
        }

        /// <summary>
        /// Only owner 0 targets can absorb a hit. If the defending power, taken from the override
        /// or from the player's needCombatPower metadata, is below the target's CombatPower, the
        /// target keeps the difference and no wound is applied. For example, 50 against 20 leaves
        /// 30.
        /// </summary>
        private static bool TryRemoveCPInstead(ActorHuman target, int overrideDefendersCP = -1)
        {
            if (target.Owner == 0) // 0 - own, 1 - German
            {
                int targetCP = (int)target.GetParam("CombatPower");

                var player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
                int playerCP = overrideDefendersCP != -1 ? overrideDefendersCP : player.Metadata["needCombatPower"];

                if (playerCP < targetCP)
                {
                    if (overrideDefendersCP == -1)
                        Events.Gameplay.Combat.OnTargetStruck.Invoke(target);

                    target.SetParamModifier("CombatPower", targetCP - playerCP);
                    Events.UI.Timeline.OnForceRefreshCounter.Invoke();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The deck is created once, over a range of 1000 values, and registered under a fixed
        /// name, so later calls keep drawing from the same deck.
        /// </summary>
        private static RandomDeck<int> GetDamageDeck()
        {
            var cache = Singleton<RandomDecksCache>.Instance;
            RandomDeck<int> deck;

            if (cache.IsRegistered(DamageThresholdDeck))
            {
                deck = cache.GetDeck<RandomDeck<int>>(DamageThresholdDeck);
            }
            else
            {
                deck = new RandomDeck<int>(RandomDeckUtilities.CreateRange(1000));
                cache.Register(DamageThresholdDeck, deck);
            }

            return deck;
        }

        private static readonly string[] HitFx = new string[1]
        {
            "VFX_Hit_Blood_01"
        };
        private const string OnHitAllies = "event:/Dialogues/BritHit";
        private const string OnHitGermans = "event:/Dialogues/GerHit";
        private const string OnDeathAllies = "event:/Dialogues/BritDeath";
        private const string OnDeathGermans = "event:/Dialogues/GerDeath";
        private const string DamageThresholdDeck = "damageThreshold";

        private static void PlayOnHitSounds(ActorHuman target)
        {
            RuntimeManager.PlayOneShot(target.Owner == 1 ? OnHitGermans : OnHitAllies, target.transform.position);
        }

        private static void PlayOnDeathSounds(ActorHuman target)
        {
            RuntimeManager.PlayOneShot(target.Owner == 1 ? OnDeathGermans : OnDeathAllies, target.transform.position);
        }

        private static void PlayOnHitEffect(ActorHuman target)
        {
            // The pooled particle effect and the decal are spawned only when the camera can see
            // the target.
            if (Base.RTSCamera.IsVisible(target.transform.position))
            {
                var _vfx1 = ObjectPool.GetFromPool(HitFx[UnityEngine.Random.Range(0, HitFx.Length)]).GetComponent(typeof(ParticleSystem)) as ParticleSystem;
                _vfx1.transform.position = target.VfxHitPosition;
                _vfx1.Play();
                VfxSplatter.Play("BloodDecal01", target.transform.position);
            }
        }

        
    }
}
