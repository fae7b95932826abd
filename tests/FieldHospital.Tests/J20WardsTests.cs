/*
 * Checks the ward side of the hospital: a patient dying in the doctor's line, the nurses tiring in
 * the ward loop, and the staff and patients lists. Most tests run on the level that
 * J17HospitalLevel.Build makes with its default graph; the dying-patient test hosts a level of its
 * own. The list tests register an inactive element prefab in ObjectPool and create actors. They
 * then assemble the list view from bare objects, setting some fields with PlayerLoop.SetField and
 * letting Wire fill the rest, activate it under a HUDInitializer and read its texts back through
 * reflection. ScrollView builds the scroll area both lists use, and Dispose resets the player loop
 * after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    // J20 Wards and patient lists: AIBehaviourHospitalLoop with nurses; CUIPatientsList lists the live patients.
    public class J20WardsTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly PlayerHuman _player;

        public J20WardsTests(ITestOutputHelper output)
        {
            _out = output;
            // With the default graph, the tests create the actors they need themselves.
            _player = J17HospitalLevel.Build();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        internal static HUDScrollView ScrollView(Transform parent)
        {
            // The ScrollRect's content gets a RectTransform and a VerticalLayoutGroup, and
            // HUDScrollView is added last, so the scroll rect already exists when it is created.
            // The method is internal so other test classes can build the same scroll area.
            GameObject go = new GameObject("Scroll");
            go.transform.SetParent(parent);
            ScrollRect rect = go.AddComponent<ScrollRect>();
            GameObject content = new GameObject("Content");
            content.transform.SetParent(go.transform);
            rect.content = content.AddComponent<RectTransform>();
            content.AddComponent<VerticalLayoutGroup>();
            return go.AddComponent<HUDScrollView>();
        }

        [Fact]
        public void A_patient_who_dies_in_his_doctors_line_leaves_it_for_the_tents_dead_and_the_ward_goes_on()
        {
            // Hosts a level again with J03Level.Host's own default graph and looks the human
            // player up afresh, instead of using J17HospitalLevel.Player.
            J03Level.Host();
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            PlayerLoop.Run(300, 1f / 3f);   // the chapter's ambulance brings its wounded to the admission tent
            ActorBuilding admission = human.Actors.FindBuilding("admission_tent");
            List<ActorHuman> patients = new List<ActorHuman>();
            admission.Holder.FetchActorsInsideWithJob(null, ref patients, SlotType.Patient);
            ActorHuman doctor = human.Actors.GetAllActors().OfType<ActorHuman>().First(a => a.IsJob("doctor"));
            // the admission table puts him in the doctor's line (DoctorRow), then he dies waiting
            patients[0].SetParamModifier("ready_for_operation", 1);
            patients[0].SetParamModifier("DoctorToOperate", doctor.Index + 1.1f);
            // The patient is killed right after being set for the doctor. The loop then runs on
            // with Run(600, 1/3) before the slot is checked.
            patients[0].KillActor();
            PlayerLoop.Run(600, 1f / 3f);
            // GetActorsSlot must still find the dead patient in the admission tent, now in a Dead
            // slot.
            Assert.Equal(SlotType.Dead, admission.Holder.GetActorsSlot(patients[0]).Type);
        }

        [Fact]
        public void The_ward_loop_tires_the_nurses_on_shift_but_not_the_doctors()
        {
            ActorBuilding ward = J17HospitalLevel.Building("hospital_surgical_ward");
            ActorHuman nurse = J17HospitalLevel.Staff("nurse");
            ActorHuman doctor = J17HospitalLevel.Staff("doctor");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            foreach (ActorHuman human in new[] { nurse, doctor })
            {
                // The nurse and the doctor take Worker slots and the patient a Patient slot in the
                // same ward before the loop runs for five seconds.
                ward.Holder.ActorEnter(human, ward.Holder.FindEmptySlot(human, SlotType.Worker));
            }
            ward.Holder.ActorEnter(patient, ward.Holder.FindEmptySlot(patient, SlotType.Patient));
            int nurseEnergy = nurse.Energy, doctorEnergy = doctor.Energy;
            PlayerLoop.RunSeconds(5f);
            _out.WriteLine($"{ward.CurrentBehaviour?.GetType().Name}: nurse energy {nurseEnergy} -> {nurse.Energy}, doctor energy {doctorEnergy} -> {doctor.Energy}");
            Assert.IsType<AIBehaviourHospitalLoop>(ward.CurrentBehaviour);
            Assert.True(nurse.Energy < nurseEnergy);
            // Energy is compared exactly: the doctor's must not move at all while the nurse's
            // falls.
            Assert.Equal(doctorEnergy, doctor.Energy);
        }

        [Fact]
        public void The_staff_list_lists_each_job_on_its_tab_and_the_switch_key_cycles_the_tabs()
        {
            GameObject element = new GameObject("CUI_StaffElement", typeof(RectTransform));
            element.SetActive(false);
            element.AddComponent<Button>();
            element.AddComponent<HUDButton>();
            J17HospitalLevel.Wire(element.AddComponent<CUIStaffScollElement>());
            // Registered under the same key that each subview's elementPool field gets.
            ObjectPool.RegisterPrefab("CUI_StaffElement", element);
            J17HospitalLevel.Staff("doctor");
            J17HospitalLevel.Staff("nurse");
            J17HospitalLevel.Staff("nurse");
            // The counters expect 1 doctor and 2 nurses, so the wounded soldier appears on neither
            // tab.
            J17HospitalLevel.Wounded("physical_1");

            GameObject go = new GameObject("StaffList");
            go.SetActive(false);
            CUIStaffList list = go.AddComponent<CUIStaffList>();
            List<CUIStaffListSubview> tabs = new List<CUIStaffListSubview>();
            foreach (string job in new[] { "doctor", "nurse" })
            {
                GameObject tab = new GameObject(job + "Tab");
                tab.transform.SetParent(go.transform);
                tab.SetActive(false);
                CUIStaffListSubview subview = tab.AddComponent<CUIStaffListSubview>();
                // job, elementPool and scrollView are set before Wire so they are kept. Wire fills
                // the remaining empty fields.
                PlayerLoop.SetField(subview, "job", job);
                PlayerLoop.SetField(subview, "elementPool", "CUI_StaffElement");
                PlayerLoop.SetField(subview, "scrollView", ScrollView(tab.transform));
                J17HospitalLevel.Wire(subview);
                tabs.Add(subview);
            }
            PlayerLoop.SetField(list, "subViews", tabs.ToArray());
            PlayerLoop.SetField(list, "childviewTabs", new[] { new GameObject("DoctorsTab"), new GameObject("NursesTab") });
            go.AddComponent<HUDInitializer>();
            go.SetActive(true);
            PlayerLoop.Frame();
            list.Activate();
            PlayerLoop.Frame();
            // Reads each subview's counter text by reflection.
            string Counter(int i) => PlayerLoop.GetField<TMP_Text>(tabs[i], "counter").text;
            list.ActivateChildView(0);
            PlayerLoop.Frame();
            _out.WriteLine($"doctors tab shows {Counter(0)}");
            Assert.Equal("1", Counter(0));

            // INPT_Switch2Right with a Performed context moves from the doctors tab to the nurses
            // tab.
            list.TryInvokeInput(HUDViewBase.INPT_Switch2Right, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            _out.WriteLine($"nurses tab shows {Counter(1)}, active {tabs[1].gameObject.activeSelf}");
            Assert.Equal("2", Counter(1));
            // With two tabs, a second switch to the right wraps round to the doctors tab.
            list.TryInvokeInput(HUDViewBase.INPT_Switch2Right, J17HospitalLevel.Performed());
            PlayerLoop.Frame();
            Assert.True(tabs[0].gameObject.activeSelf);
        }

        [Fact]
        public void The_patients_list_shows_the_wounded_and_the_rehabilitated_of_the_live_game()
        {
            GameObject element = new GameObject("CUI_PatientElement", typeof(RectTransform));
            element.SetActive(false);
            element.AddComponent<Button>();
            element.AddComponent<HUDButton>();
            J17HospitalLevel.Wire(element.AddComponent<CUIPatientScrollElement>());
            ObjectPool.RegisterPrefab("CUI_PatientElement", element);

            ActorHuman wounded = J17HospitalLevel.Wounded("physical_2");
            ActorHuman rehab = J17HospitalLevel.Wounded("chemical_1");
            // The second actor gets rehab for 100 in place of its chemical_1 injury. The random
            // soldier, given no state by the test, stays out of the list, so two records are
            // expected.
            rehab.RemoveState("chemical_1");
            rehab.AddState("rehab", 100);
            _player.Actors.CreateRandomActor("soldier");

            GameObject go = new GameObject("PatientsList");
            go.SetActive(false);
            CUIPatientsList list = go.AddComponent<CUIPatientsList>();
            PlayerLoop.SetField(list, "patientElementPool", "CUI_PatientElement");
            PlayerLoop.SetField(list, "scrollView", ScrollView(go.transform));
            GameObject emergency = new GameObject("Emergency");
            emergency.transform.SetParent(go.transform);
            PlayerLoop.SetField(list, "emergencyView", emergency.AddComponent<HUDEmergencyMeasureView>());
            J17HospitalLevel.Wire(list);
            foreach (string marker in new[] { "energyMarks", "chanceMarks" })
            {
                // Held as object so SetField writes into the one instance that is then stored,
                // whether DataMarker is a class or a struct. Set after Wire, these replace
                // whatever the wiring made.
                object marks = new CUIPatientsList.DataMarker { container = new GameObject(marker) };
                PlayerLoop.SetField(marks, "marks", new[] { new GameObject("Mark").AddComponent<Image>() });
                PlayerLoop.SetField(list, marker, marks);
            }
            go.AddComponent<HUDInitializer>();
            go.SetActive(true);
            PlayerLoop.Frame();
            list.Activate();
            PlayerLoop.Frame();

            HUDScrollView scroll = PlayerLoop.GetField<HUDScrollView>(list, "scrollView");
            List<string> names = scroll.Elements.Select(e => ((CUIPatientScrollElement)e).Human.ToStringShort()).ToList();
            _out.WriteLine($"records {PlayerLoop.GetField<TMP_Text>(list, "recordsCount").text}: {string.Join("; ", names)}");
            // Both the recordsCount text and ElementsCount must be 2.
            Assert.Equal("2", PlayerLoop.GetField<TMP_Text>(list, "recordsCount").text);
            Assert.Equal(2, scroll.ElementsCount);

            // Selecting the first element must put that actor's short name into actorName.
            list.OnSelectListElement((CUIPatientScrollElement)scroll.First);
            Assert.Equal(((CUIPatientScrollElement)scroll.First).Human.ToStringShort(), PlayerLoop.GetField<TMP_Text>(list, "actorName").text);
            // The list is deactivated and the loop runs one more second, so the closing path also
            // runs during the test.
            list.Deactivate();
            PlayerLoop.RunSeconds(1f);
        }
    }
}
