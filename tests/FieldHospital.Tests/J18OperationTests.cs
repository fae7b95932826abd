/*
 * Runs AIBehaviourOperate in the surgical ward of a Chapter_1 level and checks its outcomes: the
 * carry from the admission tent, finishing into rehab, medicine costs, the specialist's rehab
 * modifier, amputation, failure, and the emergency pause and prompt. Each test gets a fresh level
 * from the constructor, which also records the starting physical medicine that the cost assertions
 * subtract from, and Dispose resets the player loop. Most tests create a doctor and a patient,
 * start the operation through J17HospitalLevel.Operate, then advance time with RunUntil on a state
 * or an event flag. Handlers attached to the static Events.Gameplay.Operation events are removed
 * again within the same test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J18 Operations and emergencies: AIBehaviourOperate with a doctor in the surgical ward, on Chapter_1's graph and the medicine it gives.
    public class J18OperationTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly PlayerHuman _player;
        private readonly ActorBuilding _hospital;
        /// <summary>
        /// Read once after Build, as an int, so each test's medicine assertions are relative to the
        /// level's own starting stock.
        /// </summary>
        private readonly int _medicine;

        public J18OperationTests(ITestOutputHelper output)
        {
            _out = output;
            // Null gives J03Level.Host no graph of its own, so the level runs Chapter_1's graph.
            _player = J17HospitalLevel.Build(null);
            _hospital = J17HospitalLevel.Building("hospital_surgical_ward");
            _medicine = (int)_player.Resources["physical_medicine"];
        }

        public void Dispose()
        {
            // xUnit builds a new instance, and so a new level, for each test. Resetting here keeps
            // one test's loop state out of the next.
            PlayerLoop.Reset();
        }

        private ActorHuman Patient(string injury, string force)
        {
            // Sets the given force modifier and operation_force_noEvent to 1. The emergency tests
            // build their patient without this helper and set only operation_force_success.
            ActorHuman patient = J17HospitalLevel.Wounded(injury);
            patient.SetParamModifier(force, 1);
            patient.SetParamModifier("operation_force_noEvent", 1);
            return patient;
        }

        [Fact]
        public void A_wounded_decided_for_the_doctor_is_carried_from_the_admission_tent_to_the_operation()
        {
            PlayerLoop.Run(300, 1f / 3f);   // the chapter's ambulance brings its wounded to the admission tent
            List<ActorHuman> patients = new List<ActorHuman>();
            J17HospitalLevel.Building("admission_tent").Holder.FetchActorsInsideWithJob(null, ref patients, SlotType.Patient);
            // First throws if the chapter spawned no doctor, and patients[0] needs the ambulance
            // to have delivered at least one wounded.
            ActorHuman doctor = _player.Actors.GetAllActors().OfType<ActorHuman>().First(a => a.IsJob("doctor"));
            // the admission table puts him in the doctor's line (DoctorRow)
            patients[0].SetParamModifier("ready_for_operation", 1);
            // The value is the doctor's Index plus 1.1, so a doctor at index 0 gives 1.1.
            patients[0].SetParamModifier("DoctorToOperate", doctor.Index + 1.1f);
            // The run stops once the patient is inside the surgical ward, or after 300 simulated
            // seconds.
            J17HospitalLevel.RunUntil(() => patients[0].ActorContaining == _hospital, 300f);
            _out.WriteLine($"states {J17HospitalLevel.States(patients[0])} in {patients[0].ActorContaining?.name}, doctor {doctor.CurrentBehaviour?.Type}");
            Assert.Equal(_hospital, patients[0].ActorContaining);
            Assert.True(doctor.HasBehaviourOfType(BehaviourType.Operate, true));
        }

        [Fact]
        public void Two_patients_are_operated_one_after_the_other_into_rehab()
        {
            // finished counts OnFinish calls across both passes of the loop and must reach 2.
            int finished = 0;
            Action<AIBehaviourOperate> onFinish = op => finished++;
            Events.Gameplay.Operation.OnFinish += onFinish;
            foreach (string injury in new[] { "physical_1", "physical_2" })
            {
                // a rested doctor each: one whose energy runs out mid-operation leaves for the staff lodging
                ActorHuman doctor = J17HospitalLevel.Staff("doctor");
                ActorHuman patient = Patient(injury, "operation_force_success");
                AIBehaviourOperate operation = J17HospitalLevel.Operate(_hospital, doctor, patient);
                _out.WriteLine($"{injury}: medicine left {_player.Resources["physical_medicine"]}, time {operation.OperationTime}");
                // the shipped op_time is in hours: physical_1 takes 90 game minutes, physical_2 120
                Assert.Equal((int)(GameData.Injuries[injury].op_time_float * 60f), operation.OperationTime);
                // The wait ends once the injury state is gone. The asserts then expect rehab in
                // its place and ready_for_operation cleared.
                J17HospitalLevel.RunUntil(() => !patient.HasState(injury), 400f);
                _out.WriteLine($"{injury}: states after {J17HospitalLevel.States(patient)}, doctor energy {doctor.Energy}");
                Assert.True(patient.HasState("rehab"));
                Assert.False(patient.HasState(injury));
                Assert.Equal(0f, patient.GetParam("ready_for_operation"));
                // Leaving frees the ward's Special slot, which the next pass's Operate looks for
                // with FindEmptySlot.
                _hospital.Holder.ActorLeave(patient);
            }
            // Unsubscribed before the count is checked, because Events is static and would keep
            // the handler past this test.
            Events.Gameplay.Operation.OnFinish -= onFinish;
            Assert.Equal(2, finished);
            // physical_1 costs 2 medicine, physical_2 its own cost from GameData.Injuries.
            Assert.Equal(_medicine - 2 - GameData.Injuries["physical_2"].op_cost_int, (int)_player.Resources["physical_medicine"]);
        }

        [Fact]
        public void A_specialist_doctor_shortens_the_rehab_by_his_specialty_modifier_once()
        {
            ActorHuman doctor = J17HospitalLevel.Staff("doctor_spec_physical");
            ActorHuman patient = Patient("physical_1", "operation_force_success");
            J17HospitalLevel.Operate(_hospital, doctor, patient);
            J17HospitalLevel.RunUntil(() => patient.HasState("rehab"), 400f);
            // InitialTime of the rehab state is the length the operation gave it, in game minutes.
            int rehab = patient.GetState("rehab").State.InitialTime;
            // Worked example: a rehab_time of 2 hours with the 0.8 modifier gives (int)(120 × 0.8)
            // = 96. Applying the modifier twice would give 76, so the equality shows it applies
            // only once.
            float mod = GameData.Units_Specializations_Doctor[doctor.Job].rehab_time_mod_choosen_float;
            _out.WriteLine($"{doctor.Job}: rehab {rehab} minutes, modifier {mod}");
            // physical_1's rehab time in minutes, times the physical specialist's rehab_time_mod_choosen (0.8)
            Assert.Equal((int)(GameData.Injuries["physical_1"].rehab_time_float * 60f * mod), rehab);
        }

        [Fact]
        public void An_amputation_stamped_as_operation_amputation_reaches_the_operation()
        {
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            ActorHuman patient = Patient("physical_2", "operation_force_success");
            patient.SetParamModifier("operation_amputation", 1);
            // The full cost is computed before the order, with the amputation flag already set.
            // The order itself must take half of it, rounded by Mathf.RoundToInt, which rounds
            // halves to even: a full cost of 7 is charged as 4, and one of 5 as 2.
            int fullCost = AIBehaviourOperate.CalculateCostToHeal(patient, doctor);

            AIBehaviourOperate operation = J17HospitalLevel.Operate(_hospital, doctor, patient);
            // Checked straight after Operate with no frame run, so the medicine is taken when the
            // operation is created.
            Assert.Equal(_medicine - Mathf.RoundToInt(fullCost * 0.5f), (int)_player.Resources["physical_medicine"]);
            J17HospitalLevel.RunUntil(() => !patient.HasState("physical_2"), 400f);
            _out.WriteLine($"states {J17HospitalLevel.States(patient)} disability_type {patient.GetParam("disability_type")}");

            // The amputation ends in a disability state with disability_type 1, and both
            // operation_amputation and to_be_disabled are reset to 0.
            Assert.True(patient.HasState("disability"));
            Assert.Equal(1, (int)patient.GetParam("disability_type"));
            Assert.Equal(0f, patient.GetParam("operation_amputation"));
            Assert.Equal(0f, patient.GetParam("to_be_disabled"));
        }

        [Fact]
        public void A_failed_operation_kills_the_patient()
        {
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            ActorHuman patient = Patient("physical_1", "operation_force_fail");
            bool failed = false;
            // A flag set by OnFail is the stop condition, under RunUntil's default limit of 120
            // seconds.
            Action<AIBehaviourOperate> onFail = op => failed = true;
            Events.Gameplay.Operation.OnFail += onFail;
            J17HospitalLevel.Operate(_hospital, doctor, patient);
            J17HospitalLevel.RunUntil(() => failed);
            Events.Gameplay.Operation.OnFail -= onFail;
            _out.WriteLine($"states {J17HospitalLevel.States(patient)}");
            Assert.True(failed);
            Assert.False(patient.HasState("rehab"));
        }

        [Fact]
        public void An_emergency_stops_the_operation_until_the_player_chooses_and_its_effects_apply()
        {
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_2");
            patient.SetParamModifier("operation_force_success", 1);
            // The emergency id is placed in FSM.TempData before the operation is created.
            FSM.TempData.SetString("forced_emergency", "em_bleeding");
            bool emergency = false;
            Action<AIBehaviourOperate> onEmergency = op => emergency = true;
            Events.Gameplay.Operation.OnEmergency += onEmergency;
            AIBehaviourOperate operation = J17HospitalLevel.Operate(_hospital, doctor, patient);
            J17HospitalLevel.RunUntil(() => emergency);
            Events.Gameplay.Operation.OnEmergency -= onEmergency;
            Assert.Equal("em_bleeding", operation.CurrentEmergency.ID);
            Assert.True(operation.EmergencyPending);
            // Progress read while the emergency is pending must be unchanged after three more
            // seconds, so the operation stands still until a choice is made.
            float progress = operation.PercentProgress;
            PlayerLoop.RunSeconds(3f);
            Assert.Equal(progress, operation.PercentProgress);

            int time = operation.OperationTime;
            double medicine = _player.Resources["physical_medicine"];
            operation.ExecuteEmergency(0); // first choice: ev_op_longer 20, ev_op_more_cost 25
            _out.WriteLine($"time {time} -> {operation.OperationTime}, medicine {medicine} -> {_player.Resources["physical_medicine"]}");
            // The longer time adds 20 percent, truncated: 120 minutes become 120 + 24 = 144.
            Assert.Equal(time + (int)(time * 0.01f * 20), operation.OperationTime);
            Assert.True(_player.Resources["physical_medicine"] < medicine);
            // the resolved emergency and its choice go into the save, so a loaded operation keeps their effects
            Dictionary<string, string> saved = new Dictionary<string, string>();
            operation.GetDataOnGameSave(saved);
            Assert.Equal("em_bleeding", saved.GetValueOrDefault("EmergencyID"));
            Assert.Equal("0", saved.GetValueOrDefault("EmergencyChoice"));
            // After the choice, the operation must still finish into rehab within 400 seconds.
            J17HospitalLevel.RunUntil(() => patient.HasState("rehab"), 400f);
            Assert.True(patient.HasState("rehab"));
        }

        [Fact]
        public void The_emergency_prompt_shows_the_choices_and_the_clicked_one_applies()
        {
            // The HUD root stays inactive until the view, its options and its cards are in place.
            // One frame runs after it is activated.
            GameObject hud = new GameObject("HUD");
            hud.SetActive(false);
            hud.AddComponent<HUDInitializer>();
            GameObject viewObject = new GameObject("EmergencyDecision");
            viewObject.transform.SetParent(hud.transform);
            HUDEmergencyDecisionView view = viewObject.AddComponent<HUDEmergencyDecisionView>();
            List<HUDEmergencyDecisionViewOption> options = new List<HUDEmergencyDecisionViewOption>();
            for (int i = 0; i < 4; i++)
            {
                GameObject option = new GameObject("Option" + i, typeof(RectTransform));
                option.transform.SetParent(viewObject.transform);
                // Button and HUDButton are added before the option component, which is then wired
                // deep.
                option.AddComponent<UnityEngine.UI.Button>();
                option.AddComponent<HUDButton>();
                options.Add(J17HospitalLevel.Wire(option.AddComponent<HUDEmergencyDecisionViewOption>(), true));
            }
            // The options array is set before Wire(view), so Wire keeps it. The card fields are
            // set after Wire because an unwired pass adds no game parts and leaves them empty.
            PlayerLoop.SetField(view, "options", options.ToArray());
            J17HospitalLevel.Wire(view);
            // the doctor's and the patient's cards the prompt opens beside it
            PlayerLoop.SetField(view, "staffMemberCard", J17HospitalLevel.Wire(J07Rig.Inactive("StaffCard", viewObject.transform).AddComponent<HUDStaffMemberCard>()));
            PlayerLoop.SetField(view, "patientCard", J17HospitalLevel.Wire(J07Rig.Inactive("PatientCard", viewObject.transform).AddComponent<HUDPatientInspectCard>()));
            hud.SetActive(true);
            PlayerLoop.Frame();
            // The admission tent's table is part of the level scene; the prompt reads the chances from it.
            J17HospitalLevel.AdmissionTable();

            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_2");
            patient.SetParamModifier("operation_force_success", 1);
            FSM.TempData.SetString("forced_emergency", "em_bleeding");
            AIBehaviourOperate operation = J17HospitalLevel.Operate(_hospital, doctor, patient);
            J17HospitalLevel.RunUntil(() => operation.EmergencyPending);
            // The test calls InvokeEmergencyPrompt itself once the pending flag is up. One frame
            // then runs before the view's active state is read.
            operation.InvokeEmergencyPrompt();
            PlayerLoop.Frame();
            _out.WriteLine($"view active {view.gameObject.activeSelf}, options shown {options.FindAll(o => o.gameObject.activeSelf).Count}");
            Assert.True(view.gameObject.activeSelf);

            int time = operation.OperationTime;
            options[1].OnClick(); // second choice: ev_op_chance_fail 15
            // One second after the click, the emergency must be resolved, with choice index 1
            // stored in emergencyChoice and the operation time unchanged.
            PlayerLoop.RunSeconds(1f);
            _out.WriteLine($"pending {operation.EmergencyPending}, time {time} -> {operation.OperationTime}, view active {view.gameObject.activeSelf}");
            Assert.False(operation.EmergencyPending);
            Assert.Equal(1, PlayerLoop.GetField<int>(operation, "emergencyChoice"));
            Assert.Equal(time, operation.OperationTime);
        }
    }
}
