/*
 * Shows a signed nurse-bonus percentage for one building kind chosen in the inspector. While
 * enabled, it listens for language changes and for actors entering or leaving holders. The
 * building is found lazily from the first player's actors by a string ID. Each refresh rewrites a
 * "+100%" buffer: the first character is a sign chosen per building kind, and the digits show how
 * far the nurse modifier is from 1.
 */
using System;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDNurseBonusCounter : MonoBehaviour
    {
        public enum BuildingType
        {
            Rehab,
            HospitalSuccess,
            HospitalComplication,
            HospitalSimplification,
            Admission
        }
        
        [SerializeField] private BuildingType buildingType = BuildingType.Rehab;
        [SerializeField] private TMP_Text nurseBonusCounter = null;
        
        private ActorBuilding _building;

        private StringBuilder _builder;

        /// <summary>
        /// The three hospital kinds all map to the same surgical ward ID and differ only in which
        /// modifier they read.
        /// </summary>
        private string BuildingID => DoctorTypeToStringID(buildingType);

        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            Events.ActorsHolder.OnEnter += OnActorEnteredOrLeft;
            Events.ActorsHolder.OnLeave += OnActorEnteredOrLeft;
            // The buffer is created on the first enable only. A language change replaces it with a
            // fresh "+100%" template.
            if (_builder == null)
            {
                RefreshBuilders();
            }
            RefreshCounters();
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
            Events.ActorsHolder.OnEnter -= OnActorEnteredOrLeft;
            Events.ActorsHolder.OnLeave -= OnActorEnteredOrLeft;
        }

        private void RefreshBuilders()
        {
            _builder = new StringBuilder("+100%");
        }

        private void OnActorEnteredOrLeft(ActorHolder holder, ActorHuman human)
        {
            // A refresh happens when the event's holder belongs to this building, or when the
            // actor is on break in any holder. Before the building is cached, only on-break actors
            // trigger a refresh.
            if (holder.Building != _building && !human.IsOnBreak)
            {
                return;
            }

            RefreshCounters();
        }

        private void RefreshCounters()
        {
            // With no players, the building cannot be found, so the label keeps its previous text.
            if (PlayersManager.PlayersCount <= 0)
            {
                return;
            }

            // The building is looked up once from player 0 and then cached for every later
            // refresh.
            if (_building == null)
            {
                PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
                _building = player.Actors.FindBuilding(BuildingID);
            }

            float nurseBonus = 0;
            switch (buildingType)
            {
                // For Admission, the bonus stays 0 unless the building's current behaviour is the
                // admission tent loop. A bonus of 0 then displays as 100 after the formula below.
                case BuildingType.Admission:
                    _builder[0] = '-';
                    AIBehaviourAdmissionTentLoop admissionTentLoop = _building.CurrentBehaviour as AIBehaviourAdmissionTentLoop;
                    if (admissionTentLoop != null)
                    {
                        nurseBonus = admissionTentLoop.NurseBonus();
                    }
                    break;
                case BuildingType.HospitalComplication:
                    nurseBonus = AIBehaviourOperate.GetNurseModifier("op_chance_comp");
                    _builder[0] = '-';
                    break;
                case BuildingType.HospitalSuccess:
                    nurseBonus = AIBehaviourOperate.GetNurseModifier("op_chance_fail");
                    _builder[0] = '+';
                    break;
                case BuildingType.HospitalSimplification:
                    nurseBonus = AIBehaviourOperate.GetNurseModifier("op_chance_simp");
                    _builder[0] = '+';
                    break;
                case BuildingType.Rehab:
                    nurseBonus = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetBonusForActorsInsideBuilding("nurse", _building.TypeNoTier, GameData.Etc.nurse_rehab_mod.rehab_time_float, "nurse_rehab_mod");
                    _builder[0] = '+';
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
            
            // The modifier is a multiplier, shown as its absolute distance from 1 in percent. For
            // example, 0.85 gives 15, shown as "-15%" for complication, and 1.2 gives 20.
            nurseBonus = Mathf.Abs(100 * (nurseBonus - 1));
            // The rounded value fills the characters after the sign, from index 1 up to 3, with a
            // space passed as the fill character.
            TextUtility.FillIntToStringBuilder(_builder, Mathf.RoundToInt(nurseBonus), 1, 3, false, ' ');
            nurseBonusCounter.SetText(_builder);
        }

        private string DoctorTypeToStringID(BuildingType jobType)
        {
            switch (jobType)
            {
                case BuildingType.Rehab:
                    return "rehab_tent";
                case BuildingType.HospitalSuccess:
                    return "hospital_surgical_ward";
                case BuildingType.HospitalComplication:
                    return "hospital_surgical_ward";
                case BuildingType.HospitalSimplification:
                    return "hospital_surgical_ward";
                case BuildingType.Admission:
                    return "admission_tent";
            }

            return "";
        }
    }
}
