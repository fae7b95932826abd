/*
 * Holds cinematic clips with their sound events, grouped by battle outcome and by day or night for
 * artillery and gas, and returns a random entry from the chosen group. For battles, it adds up the
 * combat power of player 0's human actors in the defensive point loop behaviour. Three thresholds
 * then map that total onto four outcome tiers.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.Video;
using Random = UnityEngine.Random;

namespace FieldHospital {
    [CreateAssetMenu(fileName = "CombatCinematicContainer", menuName = "BL/CombatCinematicContainer")] 
    public class CombatCinematicContainer : ScriptableSingleton<CombatCinematicContainer> {
        
        [Serializable]
        public class CombatCinematic {
            public VideoClip clip;
            public string   soundEvent;
        }

        public CombatCinematic[] lossCinematics;
        public CombatCinematic[] slightWinCinematics;
        public CombatCinematic[] comfortableWinCinematics;
        public CombatCinematic[] definitiveCinematics;
        
        public CombatCinematic[] artilleryDay;
        public CombatCinematic[] artilleryNight;
        public CombatCinematic[] gasDay;
        public CombatCinematic[] gasNight;

        /// <summary>
        /// The thresholds are tested in the order minCP, medCP, highCP, so they are meant to be
        /// given in ascending order.
        /// </summary>
        public static CombatCinematicContainer.CombatCinematic GetCinematic(int minCP, int medCP, int highCP) {
            var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            var combatPower = 0;
            var actors = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
            player.Actors.GetAllActorsWithBehaviour(ref actors, BehaviourType.DefensivePointLoop);
            // Runs backwards, dropping non-humans and actors whose CombatPower is zero. The cast
            // to int truncates the parameter before it is summed.
            for (int i = actors.Count - 1; i >= 0; --i) {
                int cp = (int) actors[i].GetParam("CombatPower");
                if (actors[i] is not ActorHuman || cp == 0) {
                    actors.RemoveAt(i);
                    continue;
                }

                combatPower += cp;
            }
            
            Base.ObjectPool.ReturnToGenericPool(actors);

            // Example with thresholds 10, 20 and 30: a total of 9 gives loss (0), 25 gives
            // comfortable win (2), and 30 or more gives definitive (3).
            int resultCategory = combatPower < minCP ? 0 : combatPower < medCP ? 1 : combatPower < highCP ? 2 : 3;
            var cinema = resultCategory switch {
                0 => Instance.lossCinematics,
                1 => Instance.slightWinCinematics,
                2 => Instance.comfortableWinCinematics,
                _ => Instance.definitiveCinematics
            };
            
            // The upper bound is excluded, so any clip can be picked. The chosen group must not be
            // empty, or the index is out of range.
            return cinema[Random.Range(0, cinema.Length)];
        }

        public static CombatCinematicContainer.CombatCinematic GetCinematicForArtillery() {
            // Hours 6 through 18 inclusive use the day clips; all other hours use night.
            var cinema = DayTimeController.Hour is >= 6 and <= 18 ? Instance.artilleryDay : Instance.artilleryNight;
            return cinema[Random.Range(0, cinema.Length)];
        }

        public static CombatCinematicContainer.CombatCinematic GetCinematicForGas() {
            var cinema = DayTimeController.Hour is >= 6 and <= 18 ? Instance.gasDay : Instance.gasNight;
            return cinema[Random.Range(0, cinema.Length)];
        }
    }

}
