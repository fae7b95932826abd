/*
 * These tests build the governing views on the J17 test level. WSUIGoverningPatient gets a
 * HUDGoverningBio child whose text and image fields are set by reflection, and the last test
 * assembles a HUDGoverningDecisionView under a HUDInitializer. Identified patients are cycled or
 * assigned, and the operation, rejection and amputation stamps are pressed. The tests then check
 * ready_for_operation, operation_amputation and the physical_medicine stock. An operation stamp
 * costs CalculateCostToHeal in physical_medicine and is refused without enough of it. The
 * amputation stamp works only once a seated doctor's ward has the HSW_AMP upgrade.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J26 Governing view: WSUIGoverningPatient shows a patient's file through its IViewElement children; the stamps set the decision.
    public class J26GoverningTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly PlayerHuman _player;
        private readonly ActorBuilding _hospital;
        private readonly WSUIGoverningPatient _view;
        private readonly TMP_Text _name;

        /// <summary>
        /// The view object stays inactive while its components and the bio fields are wired, and is
        /// activated before Activate is called. _name is kept so that the tests can read the shown
        /// name.
        /// </summary>
        public J26GoverningTests(ITestOutputHelper output)
        {
            _out = output;
            _player = J17HospitalLevel.Build();
            _hospital = J17HospitalLevel.Building("hospital_surgical_ward");
            GameObject go = new GameObject("GoverningPatient");
            go.SetActive(false);
            go.AddComponent<HUDGoverningHelper>();
            _view = go.AddComponent<WSUIGoverningPatient>();
            GameObject bioObject = new GameObject("Bio");
            bioObject.transform.SetParent(go.transform);
            HUDGoverningBio bio = bioObject.AddComponent<HUDGoverningBio>();
            _name = new GameObject("Name").AddComponent<TextMeshProUGUI>();
            PlayerLoop.SetField(bio, "actorName", _name);
            PlayerLoop.SetField(bio, "actorAge", new GameObject("Age").AddComponent<TextMeshProUGUI>());
            PlayerLoop.SetField(bio, "actorAdditionalInfo", new GameObject("Info").AddComponent<TextMeshProUGUI>());
            PlayerLoop.SetField(bio, "actorDescription", new GameObject("Desc").AddComponent<TextMeshProUGUI>());
            PlayerLoop.SetField(bio, "actorImage", new GameObject("Face").AddComponent<Image>());
            PlayerLoop.SetField(bio, "mustSave", new GameObject("MustSave"));
            go.SetActive(true);
            _view.Activate();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        /// <summary>
        /// Creates a wounded and marks the wound identified, without seating it in any building.
        /// </summary>
        private ActorHuman Identified(string injury)
        {
            ActorHuman patient = J17HospitalLevel.Wounded(injury);
            patient.SetParamModifier("wound_identified", 1);
            return patient;
        }

        [Fact]
        public void The_stamps_decide_the_patients_one_after_the_other()
        {
            _player.Resources["physical_medicine"] = 10;
            ActorHuman first = Identified("physical_1");
            ActorHuman second = Identified("physical_2");
            // Cycling forward from no patient lands on the first one created, whose short name
            // must show in the bio.
            _view.CycleActor(1);
            _out.WriteLine($"file shows '{_name.text}' for {first}");
            Assert.Equal(first.ToStringShort(), _name.text);

            // The operation stamp sets ready_for_operation to 1 and takes the heal cost from the
            // 10 medicine. After one frame the view has moved on to the second patient.
            _view.StampOperation();
            Assert.Equal(1f, first.GetParam("ready_for_operation"));
            Assert.Equal(10 - AIBehaviourOperate.CalculateCostToHeal(first, null), (int)_player.Resources["physical_medicine"]);
            PlayerLoop.Frame();
            Assert.Equal(second.ToStringShort(), _name.text);

            // The rejection stamp sets ready_for_operation to -1.
            _view.StampRejection();
            Assert.Equal(-1f, second.GetParam("ready_for_operation"));
            // Stamping a decided patient again changes nothing.
            _view.AssignActor(second);
            _view.StampOperation();
            Assert.Equal(-1f, second.GetParam("ready_for_operation"));
        }

        [Fact]
        public void The_file_shows_the_patients_age()
        {
            // The date is fixed before the patient is made. The bio must show "Age: " followed by
            // GetAge, which must lie between 17 and 40.
            DayTimeController.ForceDate(1916, 6, 1);
            ActorHuman patient = Identified("physical_1");
            _view.CycleActor(1);
            TMP_Text age = PlayerLoop.GetField<TMP_Text>(_view.GetComponentInChildren<HUDGoverningBio>(), "actorAge");
            _out.WriteLine($"file shows '{age.text}' for an age of {patient.GetAge()}");
            Assert.Equal("Age: " + patient.GetAge(), age.text);
            Assert.InRange(patient.GetAge(), 17, 40);
        }

        [Fact]
        public void An_operation_stamp_without_the_medicine_is_refused()
        {
            // With no medicine at all, the operation stamp leaves ready_for_operation at 0.
            _player.Resources["physical_medicine"] = 0;
            ActorHuman patient = Identified("physical_1");
            _view.CycleActor(1);
            _view.StampOperation();
            Assert.Equal(0f, patient.GetParam("ready_for_operation"));
        }

        [Fact]
        public void The_amputation_stamp_needs_a_doctor_in_a_ward_with_the_amputation_upgrade()
        {
            // A doctor is seated in the ward, but the first amputation stamp still leaves
            // operation_amputation at 0 because the ward lacks the upgrade.
            ActorHuman patient = Identified("physical_2");
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            _hospital.Holder.ActorEnter(doctor, _hospital.Holder.FindEmptySlot(doctor, SlotType.Worker));
            _view.CycleActor(1);
            _view.StampAmputation();
            Assert.Equal(0f, patient.GetParam("operation_amputation"));

            // After HSW_AMP is finished on the ward's room, the patient is assigned again so that
            // the next stamp is judged anew; it must set operation_amputation to 1.
            _hospital.GetRoom().FinishConstruction("HSW_AMP", true);
            _out.WriteLine($"ward unlock_amputation {_hospital.GetRoom().HasParam("unlock_amputation")}");
            _view.AssignActor(patient);
            _view.StampAmputation();
            Assert.Equal(1f, patient.GetParam("operation_amputation"));
        }

        [Fact]
        public void The_HUD_governing_view_shows_the_file_and_its_operation_stamp_sets_the_decision()
        {
            // The HUD root is built inactive with a HUDInitializer. The decision view gets one
            // wired child each for bio, file, patient cards and doctors, plus a button used as
            // both its default stamp and its default control.
            GameObject hud = new GameObject("HUD");
            hud.SetActive(false);
            hud.AddComponent<HUDInitializer>();
            GameObject go = new GameObject("GoverningDecision");
            go.transform.SetParent(hud.transform);
            go.AddComponent<HUDGoverningHelper>();
            HUDGoverningDecisionView view = go.AddComponent<HUDGoverningDecisionView>();
            foreach (Type part in new[] { typeof(HUDGoverningBio), typeof(HUDGoverningFile), typeof(HUDGoverningPatientCardsManager), typeof(HUDGoverningDoctorsManager) })
            {
                GameObject child = new GameObject(part.Name);
                child.transform.SetParent(go.transform);
                J17HospitalLevel.Wire((MonoBehaviour)child.AddComponent(part));
            }
            GameObject stamp = new GameObject("StampOperate", typeof(RectTransform));
            stamp.transform.SetParent(go.transform);
            stamp.AddComponent<Button>();
            HUDButton stampButton = stamp.AddComponent<HUDButton>();
            PlayerLoop.SetField(view, "defaultStamp", stampButton);
            PlayerLoop.SetField(view, "defaultControl", stampButton);
            J17HospitalLevel.Wire(view);
            // The HUD is activated and one frame runs before the view's Activate, then another
            // frame runs, so both stages are in place before a patient is assigned.
            hud.SetActive(true);
            PlayerLoop.Frame();
            view.Activate();
            PlayerLoop.Frame();

            _player.Resources["physical_medicine"] = 10;
            ActorHuman patient = Identified("physical_1");
            view.AssignActor(patient);
            // The first text component under the bio, inactive ones included, is taken as the name
            // field.
            TMP_Text name = go.GetComponentInChildren<HUDGoverningBio>().GetComponentsInChildren<TMP_Text>(true)[0];
            _out.WriteLine($"file shows '{name.text}'");
            Assert.Equal(patient.ToStringShort(), name.text);
            view.StampOperation();
            Assert.Equal(1f, patient.GetParam("ready_for_operation"));
            Assert.Equal(10 - AIBehaviourOperate.CalculateCostToHeal(patient, null), (int)_player.Resources["physical_medicine"]);
        }
    }
}
