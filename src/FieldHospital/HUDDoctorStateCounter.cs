/*
 * Shows how many of the first player's doctors with one specialisation are working, idle or
 * resting, in three text fields. The counts are taken only when the component is enabled. They
 * come from the actors holding the job ID mapped from the inspector's DoctorType. A language
 * change recreates the shared StringBuilder that all three texts are written from.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;
using Base;

namespace FieldHospital
{
    public class HUDDoctorStateCounter : MonoBehaviour
    {
        public enum DoctorType
        {
            Surgeon,
            Chemical,
            Psychiatrist
        }

        [SerializeField]
        private DoctorType assignableJobType = DoctorType.Surgeon;

        [SerializeField]
        private TMP_Text workingText = null;
        [SerializeField]
        private TMP_Text idleText = null;
        [SerializeField]
        private TMP_Text restingText = null;

        private string JobID => DoctorTypeToStringID(assignableJobType);

        private PlayerHuman player = null;

        private int previousPickedNumber = 0;
        private int valueIndex = 0;
        private StringBuilder workersBuilder = null;

        /// <summary>
        /// Subscribes before the first count. The builder is created here only when missing, since
        /// a language change recreates it anyway.
        /// </summary>
        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            if (workersBuilder == null)
            {
                RefreshBuilders();
            }
            RefreshAssignableSlots();
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
        }

        private void RefreshBuilders()
        {
            workersBuilder = new StringBuilder("99");
        }

        private void RefreshAssignableSlots()
        {
            // With no players yet, the texts keep their previous values.
            if (PlayersManager.PlayersCount <= 0)
            {
                return;
            }
            // Player 0 is cached after the first lookup.
            if (!player)
            {
                player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            }
            // A pooled list is borrowed here and handed back after the counts are written.
            List<ActorHuman> tempActors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            player.Actors.GetAllActorsWithJob(JobID, ref tempActors);
            int restingDoctors = 0;
            int notWorkingDoctors = 0;
            int workingDoctors = 0;
            foreach (ActorHuman actor in tempActors)
            {
                bool isResting = actor.HasBehaviourOfType(BehaviourType.RestingPlaceLoop, true);
                bool isWorking = actor.HasBehaviourOfType(BehaviourType.Operate, true);
                // Resting wins over operating, so a doctor with both behaviours counts only as
                // resting, and each doctor lands in exactly one count.
                if (isResting)
                {
                    restingDoctors += 1;
                } else if (isWorking)
                {
                    workingDoctors += 1;
                } else
                {
                    notWorkingDoctors += 1;
                }
            }
            // The one builder is refilled before each SetText, so the three numbers are written
            // one after another from the same buffer.
            TextUtility.FillIntToStringBuilder(workersBuilder, workingDoctors, 0, 1, false, ' ');
            workingText.SetText(workersBuilder);

            TextUtility.FillIntToStringBuilder(workersBuilder, notWorkingDoctors, 0, 1, false, ' ');
            idleText.SetText(workersBuilder);

            TextUtility.FillIntToStringBuilder(workersBuilder, restingDoctors, 0, 1, false, ' ');
            restingText.SetText(workersBuilder);
            ObjectPool.ReturnToGenericPool(tempActors);
        }

        private string DoctorTypeToStringID(DoctorType jobType)
        {
            switch (jobType)
            {
                case DoctorType.Surgeon:
                    return "doctor_spec_physical";
                case DoctorType.Chemical:
                    return "doctor_spec_chemical";
                case DoctorType.Psychiatrist:
                    return "doctor_spec_psychological";
            }
            // Any other value maps to an empty job ID.
            return "";
        }
    }
}
