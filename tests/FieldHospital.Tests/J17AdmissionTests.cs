/*
 * These tests build a hospital level through J17HospitalLevel and seat identified wounded in the
 * admission tent. They then drive an AdmissionTableManager through Activate, card moves and
 * Deactivate, and read the patients' parameters to check the outcome. Cards exist only after
 * Activate plus one frame, and the decisions are read back after Deactivate. Private table and
 * inspect state is reached by reflection through PlayerLoop.GetField and SetField. Event handlers
 * are hooked just around the call under test and unhooked right after. The second class loads the
 * Chapter_1 scene through the host program instead of the test level.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J17 Admission triage: the admission tent's table (AdmissionTableManager) lays out the waiting wounded's cards; the boxes carry out the decision.
    public class J17AdmissionTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly PlayerHuman _player;
        private readonly ActorBuilding _tent;
        private readonly ActorBuilding _hospital;
        private readonly ActorHuman _doctor;

        /// <summary>
        /// Each test gets a fresh level with the admission tent, the surgical ward and one doctor.
        /// The doctor is seated in a Worker slot of the ward so that the table has a doctor row to
        /// offer; the first test reads that row as doctorLines[0].
        /// </summary>
        public J17AdmissionTests(ITestOutputHelper output)
        {
            _out = output;
            _player = J17HospitalLevel.Build();
            _tent = J17HospitalLevel.Building("admission_tent");
            _hospital = J17HospitalLevel.Building("hospital_surgical_ward");
            _doctor = J17HospitalLevel.Staff("doctor");
            _hospital.Holder.ActorEnter(_doctor, _hospital.Holder.FindEmptySlot(_doctor, SlotType.Worker));
        }

        public void Dispose()
        {
            // Resets the frame loop so the next test's Build starts from an empty world.
            PlayerLoop.Reset();
        }

        /// <summary>
        /// Creates a wounded with the given injury, seats it in a free Patient slot of the tent and
        /// sets wound_identified to 1. The governing tests set the same flag on their patients.
        /// </summary>
        private ActorHuman Waiting(string injury)
        {
            ActorHuman patient = J17HospitalLevel.Wounded(injury);
            _tent.Holder.ActorEnter(patient, _tent.Holder.FindEmptySlot(patient, SlotType.Patient));
            patient.SetParamModifier("wound_identified", 1);
            return patient;
        }

        [Fact]
        public void The_table_lays_out_the_waiting_wounded_and_the_boxes_carry_out_the_decisions()
        {
            ActorHuman first = Waiting("physical_1");
            ActorHuman second = Waiting("physical_2");
            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            // Activate alone is not enough: one frame must run before the two waiting patients
            // show up as two pending cards.
            table.Activate();
            PlayerLoop.Frame();
            _out.WriteLine($"pending {table.PendingBox.Cards.Count}, denied {table.DeniedBox.Cards.Count}");
            Assert.Equal(2, table.PendingBox.Cards.Count);

            // Reads the table's private doctorLines array; with one seated doctor, row 0 is that
            // doctor's row.
            DoctorRow row = PlayerLoop.GetField<DoctorRow[]>(table, "doctorLines")[0];
            _out.WriteLine($"doctor row shows {row.Doctor}");
            PatientCard toDeny = table.PendingBox.Cards.Find(c => c.Patient == first);
            PatientCard toOperate = table.PendingBox.Cards.Find(c => c.Patient == second);
            // TryAssignBox returns true when the move is accepted: the first patient goes to the
            // denied box, the second onto the doctor's row.
            Assert.True(toDeny.TryAssignBox(table.DeniedBox));
            Assert.True(toOperate.TryAssignBox(row));
            int decided = 0;
            // The counter only sees fate events raised while the table deactivates, and is
            // unhooked at once so that it cannot leak into later tests.
            Action<string> onDecided = building => decided++;
            Events.Gameplay.Wounded.OnFateDecided += onDecided;
            table.Deactivate();
            Events.Gameplay.Wounded.OnFateDecided -= onDecided;
            _out.WriteLine($"first ready_for_operation {first.GetParam("ready_for_operation")}, second {second.GetParam("ready_for_operation")} doctor {second.GetParam("DoctorToOperate")}, fate events {decided}");
            // Denied gives ready_for_operation -1 and a doctor row gives 1. DoctorToOperate holds
            // the doctor's index plus one, so a doctor with index 0 reads back as 1.
            Assert.Equal(-1f, first.GetParam("ready_for_operation"));
            Assert.Equal(1f, second.GetParam("ready_for_operation"));
            Assert.Equal(_doctor.Index + 1, (int)second.GetParam("DoctorToOperate"));
            Assert.True(decided > 0);
        }

        // A patient set aside (not ready for operation) with no special place free keeps his place in the tent.
        [Fact]
        public void A_patient_set_aside_without_a_free_special_place_stays_in_the_tent()
        {
            // ready_for_operation -1 marks the patient as set aside. Five seconds of play must
            // leave him seated in the tent.
            ActorHuman setAside = Waiting("physical_1");
            setAside.SetParamModifier("ready_for_operation", -1);
            PlayerLoop.RunSeconds(5f);
            _out.WriteLine($"in {setAside.ActorContaining?.name} slot {_tent.Holder.GetActorsSlot(setAside)?.Type}");
            Assert.Same(_tent, setAside.ActorContaining);
        }

        [Fact]
        public void The_special_operation_needs_the_wards_amputation_upgrade_and_toggles_off_again()
        {
            ActorHuman patient = Waiting("physical_2");
            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            table.Activate();
            PlayerLoop.Frame();
            AdmissionPatientCard card = (AdmissionPatientCard)table.PendingBox.Cards[0];

            // Without the ward's HSW_AMP construction, the toggle leaves to_be_disabled at 0.
            card.ToggleSpecialOperation();
            Assert.Equal(0, (int)patient.GetParam("to_be_disabled"));

            // Finishing HSW_AMP on the ward's room lets the next toggle set to_be_disabled to 1,
            // and a further toggle clears it back to 0.
            _hospital.GetRoom().FinishConstruction("HSW_AMP", true);
            card.ToggleSpecialOperation();
            _out.WriteLine($"to_be_disabled {patient.GetParam("to_be_disabled")}");
            Assert.Equal(1, (int)patient.GetParam("to_be_disabled"));
            card.ToggleSpecialOperation();
            Assert.Equal(0, (int)patient.GetParam("to_be_disabled"));
        }

        // The inspect key (OtherInput2 in the interior's HUD) opens the focused card's patient file with its history; Cancel closes it.
        [Fact]
        public void Inspecting_a_denied_card_shows_the_patients_file_and_history_and_cancel_puts_it_away()
        {
            ActorHuman patient = Waiting("physical_1");
            // The history entry prefab is built inactive, wired, given the text component its
            // prefab holds, and registered under the pool name HUD_HistoryElement so that the
            // inspect can spawn entries from it.
            GameObject historyEntry = new GameObject("HUD_HistoryElement");
            historyEntry.SetActive(false);
            J17HospitalLevel.Wire(historyEntry.AddComponent<HistoryElement>(), true);
            historyEntry.GetComponentInChildren<TextFormattable>(true).gameObject.AddComponent<TMPro.TextMeshProUGUI>(); // the pooled entry's text, as its prefab holds it
            ObjectPool.RegisterPrefab("HUD_HistoryElement", historyEntry);
            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            J19RehabTests.RehabTable(); // the level scene holds both interiors; the admission inspect asks the rehab table
            table.Activate();
            PlayerLoop.Frame();
            PatientInspectAdmission inspect = (PatientInspectAdmission)table.PatientInspect;
            GameObject file = PlayerLoop.GetField<GameObject>(inspect, "patientFile");
            // Denying the only card leaves it as the sole card in the denied box; the focus is
            // then moved there before inspecting.
            Assert.True(table.PendingBox.Cards[0].TryAssignBox(table.DeniedBox));
            table.OnOtherAction1(); // over to the denied box

            // After the inspect key and one frame, the table reports inspecting and the file
            // object is active. The inspect's private patientCard details point at the same
            // patient, and exactly one history entry holds the denial text.
            table.OnOtherAction2();
            PlayerLoop.Frame();
            List<HistoryElement> history = PlayerLoop.GetField<List<HistoryElement>>(inspect, "historyElements");
            _out.WriteLine($"inspecting {table.CurrentlyInspecting} {inspect.CurrentlyInspected}, file {file.activeSelf}, number '{PlayerLoop.GetField<TMPro.TMP_Text>(inspect, "documentNumber").text}', history '{history[0].Description.text}'");
            Assert.True(table.CurrentlyInspecting);
            Assert.Same(patient, inspect.CurrentlyInspected);
            Assert.True(file.activeSelf);
            Assert.Same(patient, PlayerLoop.GetField<AdmissionPatientCard.CardDetails>(inspect, "patientCard").Patient);
            Assert.Equal("Actor medical history decision denied", Assert.Single(history).Description.text);

            // Cancel with one frame clears CurrentlyInspecting and hides the file again.
            table.OnCancel();
            PlayerLoop.Frame();
            Assert.False(table.CurrentlyInspecting);
            Assert.False(file.activeSelf);
        }
    }
}

namespace FieldHospital.Tests
{
    // J17 on the host's level: the wounded that Chapter_1's ambulance brings to the admission tent, laid out on the table with the shipped icons.
    public class J17AdmissionHostLevelTests : IDisposable
    {
        /// <summary>
        /// This class does not call J17HospitalLevel.Build. Instead it clears the loop, the players
        /// and FSM temp data itself before loading a real level scene.
        /// </summary>
        public J17AdmissionHostLevelTests()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            FSM.TempData.Clear();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void The_table_lays_out_the_wounded_the_chapters_ambulance_brought_with_the_shipped_icons()
        {
            // LevelToLoad must be set before BuildLevelScene. Invoking OnLoadPreFinish then
            // finishes the scene load as a running game would.
            FSM.TempData.SetString("LevelToLoad", "Chapter_1");
            FieldHospitalHost.Program.BuildLevelScene();
            Base.Events.Scene.OnLoadPreFinish.Invoke();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding tent = human.Actors.FindBuilding("admission_tent");
            // The container is copied into a list so that FindAll can count the wounded inside the
            // tent. The run goes on until exactly two are there, with 180 as RunUntil's limit.
            J17HospitalLevel.RunUntil(() => new List<ActorHuman>(human.WoundedActors.Container).FindAll(w => w.ActorContaining == tent).Count == 2, 180f);

            AdmissionTableManager table = J17HospitalLevel.AdmissionTable();
            table.Activate();
            PlayerLoop.Frame();
            Assert.Equal(2, table.PendingBox.Cards.Count);
            // The shipped asset has a medicine icon per ward; its unknown wound stands for each wound, having no sprites per wound tier.
            foreach (PatientCard card in table.PendingBox.Cards)
            {
                // Reads each card's private unassignedDetails and the material textures of its
                // resource and wound icons.
                AdmissionPatientCard.CardDetails details = PlayerLoop.GetField<AdmissionPatientCard.CardDetails>(card, "unassignedDetails");
                Assert.EndsWith("_Medicine", PlayerLoop.GetField<MeshRenderer>(details, "resourceIcon").material.mainTexture.name);
                Assert.Equal("Wound_Unknown", PlayerLoop.GetField<MeshRenderer>(details, "woundIcon").material.mainTexture.name);
            }
        }
    }
}
