/*
 * These tests put nurses and rehab patients into a rehab tent, either on the J17 test level or on
 * the host level through J03Level.Host. They then advance frames and check what the post-rehab
 * decision does: the rehab state ends, a history entry appears, drafts are released, and the
 * soldier walks to his destination. The decision is a PostRehabDecision modifier holding a
 * RehabTableManager.CardBoxType value. It is set either directly when the patient is seated, or by
 * moving cards on the table that RehabTable builds. RehabTable is internal and static because the
 * admission inspect test needs a rehab table in the scene too.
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
    // J19 Rehab: the rehab tent's AIBehaviourRehab with its nurses runs ActorStateRehab, then the post-rehab decision is carried out.
    public class J19RehabTests : IDisposable
    {
        private readonly ITestOutputHelper _out;
        private readonly PlayerHuman _player;
        private readonly ActorBuilding _rehab;

        /// <summary>
        /// Builds the J17 test level and keeps its rehab tent; nurses and patients are added per
        /// test.
        /// </summary>
        public J19RehabTests(ITestOutputHelper output)
        {
            _out = output;
            _player = J17HospitalLevel.Build();
            _rehab = J17HospitalLevel.Building("rehab_tent");
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        /// <summary>
        /// Turns a fresh physical_1 wounded into a rehab patient. It removes the injury state,
        /// records it as last_healed, adds rehab with the given minutes, sets the decision, and
        /// only then seats him in a Patient slot. The decision is therefore already in place when
        /// the tent first sees him.
        /// </summary>
        private ActorHuman InRehab(int minutes, int decision)
        {
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            patient.RemoveState("physical_1");
            patient.SetStringParam("last_healed", "physical_1");
            patient.AddState("rehab", minutes);
            patient.SetParamModifier("PostRehabDecision", decision);
            _rehab.Holder.ActorEnter(patient, _rehab.Holder.FindEmptySlot(patient, SlotType.Patient));
            return patient;
        }

        /// <summary>
        /// The nurse is assigned to rehab_tent before entering its Worker slot. The no-nurse test
        /// shows that rehab does not advance without one.
        /// </summary>
        private void AddNurse()
        {
            ActorHuman nurse = J17HospitalLevel.Staff("nurse");
            nurse.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            _rehab.Holder.ActorEnter(nurse, _rehab.Holder.FindEmptySlot(nurse, SlotType.Worker));
        }

        [Fact]
        public void Nurses_rehabilitate_the_patients_and_the_decided_one_leaves_for_the_trenches()
        {
            _out.WriteLine($"rehab behaviour {_rehab.CurrentBehaviour?.GetType().Name}");
            AddNurse();
            // Both patients get 30 minutes of rehab, but only the Trenches one has a decision. The
            // run stops when he leaves rehab (200 is RunUntil's limit). The Pending one must still
            // be in rehab and must have raised OnWaitingAfterRehab at least once.
            ActorHuman decided = InRehab(30, (int)RehabTableManager.CardBoxType.Trenches);
            ActorHuman waiting = InRehab(30, (int)RehabTableManager.CardBoxType.Pending);
            int waitingEvents = 0;
            Action<ActorHuman> onWaiting = h => waitingEvents++;
            Events.Gameplay.Wounded.OnWaitingAfterRehab += onWaiting;
            J17HospitalLevel.RunUntil(() => !decided.HasState("rehab"), 200f);
            Events.Gameplay.Wounded.OnWaitingAfterRehab -= onWaiting;
            _out.WriteLine($"decided: {J17HospitalLevel.States(decided)}; waiting: {J17HospitalLevel.States(waiting)}, waiting events {waitingEvents}");
            Assert.False(decided.HasState("rehab"));
            Assert.True(waiting.HasState("rehab"));
            Assert.True(waitingEvents > 0);
            Assert.Contains(decided.History, h => h.entryKey == "actor_medical_history_sending_trenches");
        }

        // On the host's level: a nurse in the rehab tent and a soldier in rehab with the given decision.
        private static ActorHuman HostRehabPatient(RehabTableManager.CardBoxType decision, out PlayerHuman human)
        {
            // Loads the host level and uses player 0's own rehab tent. It seats a random nurse by
            // slot type, then a trait-less soldier with 20 minutes of rehab and the given
            // decision.
            J03Level.Host();
            human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding rehab = human.Actors.FindBuilding("rehab_tent");
            ActorHuman nurse = human.Actors.CreateRandomActor("nurse");
            nurse.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            rehab.Holder.ActorEnter(nurse, SlotType.Worker);
            ActorHuman soldier = human.Actors.CreateRandomActor("soldier", includeTraits: false);
            soldier.AddState("rehab", 20);
            soldier.SetParamModifier("PostRehabDecision", (int)decision);
            rehab.Holder.ActorEnter(soldier, SlotType.Patient);
            return soldier;
        }

        // On the host's level: the soldier the rehab sends to HQ turns into drafts, leaves by train and goes back to the pool,
        // leaving no body and counting no death.
        [Fact]
        public void On_the_host_level_a_soldier_sent_to_HQ_becomes_drafts_and_leaves_by_train()
        {
            ActorHuman soldier = HostRehabPatient(RehabTableManager.CardBoxType.HQ, out PlayerHuman human);
            // The drafts stock is taken before the run so that the end check can allow for drafts
            // added from elsewhere; the handler sums only military_drafts progress.
            double drafts = human.Resources["military_drafts"];
            float released = 0;
            Action<string, float> onDrafts = (resource, count) => released += resource == "military_drafts" ? count : 0;
            Events.Gameplay.Workers.OnResourceCreationProgress += onDrafts;
            // The expected drafts come from CombatPower clamped to 1 through upgrade_max_int,
            // times drafts_per_cp_int. A CombatPower of 0 therefore still counts as 1, so with 2
            // drafts per point it would give 2, and a power of 3 would give 6.
            int expected = Mathf.Clamp((int)soldier.GetParam("CombatPower"), 1, GameData.Etc.combat_power.upgrade_max_int) * GameData.Etc.sending_soldiers.drafts_per_cp_int;
            // Runs at most 6000 frames of 0.1 (600 in all) and stops as soon as the soldier's
            // Poolable is no longer taken, meaning he has gone back to the pool.
            for (int t = 0; t < 6000 && soldier.Poolable.Taken; t++)
            {
                PlayerLoop.Frame(0.1f);
            }
            Events.Gameplay.Workers.OnResourceCreationProgress -= onDrafts;
            _out.WriteLine($"expected {expected}, released {released}, drafts {drafts} -> {human.Resources["military_drafts"]}; deaths {FSM.TempData.GetNumber("sum_deaths")}");
            // The released sum must match exactly, while the stock only has to grow by at least
            // that much. No cadaver state and a sum_deaths of 0 show he left alive.
            Assert.Equal(expected, released);
            Assert.True(human.Resources["military_drafts"] >= drafts + expected);
            Assert.False(soldier.Poolable.Taken);
            Assert.False(soldier.HasState("cadaver"));
            Assert.Equal(0, FSM.TempData.GetNumber("sum_deaths"));
        }

        // On the host's level: the soldier the rehab sends back to the trenches reports at the including place, then mans the
        // defensive point's nest.
        [Fact]
        public void On_the_host_level_a_soldier_sent_back_to_the_trenches_reaches_the_defensive_point()
        {
            ActorHuman soldier = HostRehabPatient(RehabTableManager.CardBoxType.Trenches, out PlayerHuman human);
            ActorBuilding poi = human.Actors.FindBuilding("poi");
            // the places he walks to, in order
            var walks = new List<string>();
            // The loop stops when the soldier is inside the poi, or after 6000 frames. While he
            // runs a leave/enter behaviour, the name of its first side target is recorded,
            // skipping repeats of the last entry. A walk held for many frames thus adds one name.
            for (int t = 0; t < 6000 && soldier.ActorContaining != poi; t++)
            {
                PlayerLoop.Frame(0.1f);
                string to = soldier.CurrentBehaviour is AIBehaviourLeaveEnterHolder walk ? System.Linq.Enumerable.FirstOrDefault(walk.SideTargets)?.name : null;
                if (to != null && (walks.Count == 0 || walks[walks.Count - 1] != to))
                {
                    walks.Add(to);
                }
            }
            _out.WriteLine($"walks to {string.Join(", ", walks)}; in {soldier.ActorContaining?.name} doing {soldier.CurrentBehaviour?.Type}");
            // Exactly two walks, first to includingPlace and then to the poi, after which he must
            // be running the defensive point loop.
            Assert.Equal(new[] { "includingPlace", "poi" }, walks);
            Assert.Same(poi, soldier.ActorContaining);
            Assert.True(soldier.HasBehaviourOfType(BehaviourType.DefensivePointLoop, true));
        }

        // The rehab tent interior's table (RehabTableManager) with its four boxes and the card pool, as its prefab holds them.
        internal static RehabTableManager RehabTable()
        {
            // The card prefab is built inactive. Its root gets a collider, a selection, a
            // rigidbody and the drag component, and a child named Card holds the card face. It is
            // registered under RHB_PatientCard, the same name given to patientCardPool below.
            GameObject card = new GameObject("RHB_PatientCard");
            card.SetActive(false);
            card.AddComponent<BoxCollider>();
            card.AddComponent<Selection>();
            card.AddComponent<Rigidbody>();
            J17HospitalLevel.Wire(card.AddComponent<RehabPatientCardDrag>(), true);
            GameObject cardFace = new GameObject("Card");
            cardFace.transform.SetParent(card.transform);
            J17HospitalLevel.Wire(cardFace.AddComponent<RehabPatientCard>(), true);
            ObjectPool.RegisterPrefab("RHB_PatientCard", card);

            GameObject go = new GameObject("RehabTable");
            go.SetActive(false);
            RehabTableManager table = go.AddComponent<RehabTableManager>();
            // Each box object is named after the table field it fills. Its type is set by
            // reflection before the box is stored in that field, so pendingBox holds the Pending
            // box, trenchesBox the Trenches box, and so on.
            foreach (var (field, type) in new[] { ("pendingBox", RehabTableManager.CardBoxType.Pending), ("trenchesBox", RehabTableManager.CardBoxType.Trenches), ("hqBox", RehabTableManager.CardBoxType.HQ), ("releaseBox", RehabTableManager.CardBoxType.ReleaseFromDuty) })
            {
                GameObject boxObject = new GameObject(field);
                boxObject.transform.SetParent(go.transform);
                boxObject.AddComponent<BoxCollider>();
                boxObject.AddComponent<Selection>();
                RehabPatientCardBox box = J17HospitalLevel.Wire(boxObject.AddComponent<RehabPatientCardBox>(), true);
                PlayerLoop.SetField(box, "type", type);
                PlayerLoop.SetField(table, field, box);
            }
            GameObject inspect = new GameObject("Inspect");
            inspect.transform.SetParent(go.transform);
            PlayerLoop.SetField(table, "patientCardPool", "RHB_PatientCard");
            PlayerLoop.SetField(table, "topCardPosition", new GameObject("Top").transform);
            PlayerLoop.SetField(table, "bottomCardPosition", new GameObject("Bottom").transform);
            PlayerLoop.SetField(table, "inspect", J17HospitalLevel.Wire(inspect.AddComponent<PatientInspectRehab>(), true));
            // The table object is activated only after every field is set, and one frame runs
            // before it is handed back.
            go.SetActive(true);
            PlayerLoop.Frame();
            return table;
        }

        [Fact]
        public void The_rehab_table_sorts_the_patients_into_boxes_and_the_confirmed_decision_is_carried_out()
        {
            ActorBuilding front = J17HospitalLevel.Building("includingPlace");
            AddNurse();
            // Both patients start as Pending; only one is moved by hand, so the other gives the
            // baseline decision of 0.
            ActorHuman toTrenches = InRehab(30, (int)RehabTableManager.CardBoxType.Pending);
            ActorHuman undecided = InRehab(30, (int)RehabTableManager.CardBoxType.Pending);
            J17HospitalLevel.AdmissionTable(); // the level scene holds both interiors; the rehab cards lay out with the admission table's SetRandomPosition
            RehabTableManager table = RehabTable();
            table.Activate();
            PlayerLoop.Frame();
            _out.WriteLine($"pending {table.PendingBox.Cards.Count}, trenches {table.TrenchesBox.Cards.Count}");
            Assert.Equal(2, table.PendingBox.Cards.Count);

            PatientCard card = table.PendingBox.Cards.Find(c => c.Patient == toTrenches);
            // The move takes three actions in order: focus the pending box and act, choose the
            // card and act to pick it up, then focus the trenches box and act to drop it there.
            table.SetSelected(table.PendingBox);
            table.OnAction();
            table.PendingBox.SelectCard(card);
            table.OnAction();
            table.SetSelected(table.TrenchesBox);
            table.OnAction();
            _out.WriteLine($"after the move: pending {table.PendingBox.Cards.Count}, trenches {table.TrenchesBox.Cards.Count}, picked {table.IsCardPickedUp}");
            Assert.Same(table.TrenchesBox, card.CurrentBox);
            // Deactivating writes the card placement back: the moved patient's PostRehabDecision
            // becomes the Trenches value, and the other stays at 0.
            table.Deactivate();
            _out.WriteLine($"decisions {toTrenches.GetParam("PostRehabDecision")} {undecided.GetParam("PostRehabDecision")}");
            Assert.Equal((float)RehabTableManager.CardBoxType.Trenches, toTrenches.GetParam("PostRehabDecision"));
            Assert.Equal(0f, undecided.GetParam("PostRehabDecision"));

            // The nurse-driven rehab must first end for the moved patient, within 200, before any
            // walk can begin.
            J17HospitalLevel.RunUntil(() => !toTrenches.HasState("rehab"), 200f);
            _out.WriteLine($"decided: {J17HospitalLevel.States(toTrenches)} in {toTrenches.ActorContaining} doing {toTrenches.CurrentBehaviour?.GetType().Name}; undecided: {J17HospitalLevel.States(undecided)}");
            // WorkerActorsManager carries the decision out: the soldier sent to the trenches walks to the front (the level's "includingPlace").
            J17HospitalLevel.RunUntil(() => toTrenches.CurrentBehaviour is AIBehaviourLeaveEnterHolder, 30f);
            AIBehaviour walking = toTrenches.CurrentBehaviour;
            _out.WriteLine($"then: {walking?.GetType().Name} to {string.Join(",", System.Linq.Enumerable.Select(walking?.SideTargets ?? new Actor[0], a => a.name))}, history {string.Join(",", System.Linq.Enumerable.Select(toTrenches.History, h => h.entryKey))}");
            Assert.Contains(toTrenches.History, h => h.entryKey == "actor_medical_history_sending_trenches");
            Assert.True(undecided.HasState("rehab"));
            // The moved soldier has left the rehab tent and walks with includingPlace among his
            // targets. The undecided one is still seated and still in rehab.
            Assert.NotSame(_rehab, toTrenches.ActorContaining);
            Assert.Contains(front, walking.SideTargets);
            Assert.Same(_rehab, undecided.ActorContaining);
        }

        // A language change refreshes the table's cards and its inspect card, which holds no patient while none is inspected.
        [Fact]
        public void A_language_change_with_no_patient_inspected_refreshes_the_table()
        {
            // The inspect holds no patient here, and the language change must still leave the
            // pending card bound to the same patient.
            ActorHuman patient = InRehab(30, (int)RehabTableManager.CardBoxType.Pending);
            J17HospitalLevel.AdmissionTable(); // the rehab cards lay out with the admission table's SetRandomPosition
            RehabTableManager table = RehabTable();
            table.Activate();
            PlayerLoop.Frame();
            Assert.Null(table.PatientInspect.CurrentlyInspected);
            Base.Events.Generic.OnLanguageChanged.Invoke();
            Assert.Same(patient, table.PendingBox.Cards[0].Patient);
        }

        [Fact]
        public void Without_a_nurse_the_rehab_does_not_progress()
        {
            // Even with a Trenches decision and 60 seconds of play, the rehab state stays because
            // no nurse is seated.
            ActorHuman patient = InRehab(30, (int)RehabTableManager.CardBoxType.Trenches);
            PlayerLoop.RunSeconds(60f);
            Assert.True(patient.HasState("rehab"));
        }

        // In a world without a rehab tent (J09's) a soldier in rehab waits, his state's rare updates not throwing.
        [Fact]
        public void Without_a_rehab_tent_a_soldier_in_rehab_waits_without_errors()
        {
            // J09World has no rehab tent. J11Log captures the log during five seconds of play, and
            // no exception text may appear while the soldier keeps his rehab state.
            ActorHuman soldier = J09World.Start().Actors.CreateRandomActor("soldier");
            soldier.AddState("rehab", 30);
            using (J11Log log = new J11Log())
            {
                PlayerLoop.RunSeconds(5f);
                Assert.DoesNotContain("Exception", log.Text);
            }
            Assert.True(soldier.HasState("rehab"));
        }

        [Fact]
        public void Emergency_measures_send_the_nearly_rehabilitated_soldiers_back_to_duty()
        {
            ActorBuilding waitingPlace = J17HospitalLevel.Building("emergency_waiting_place");
            // Both start with 100 minutes of rehab; cutting 80 from the first one's remaining time
            // puts him far ahead of the other before the emergency.
            ActorHuman nearlyDone = InRehab(100, (int)RehabTableManager.CardBoxType.Pending);
            ActorHuman freshlyOperated = InRehab(100, (int)RehabTableManager.CardBoxType.Pending);
            nearlyDone.ChangeStateRemainintTime("rehab", -80);
            _out.WriteLine($"rehab left {nearlyDone.GetStateTimePercent("rehab")} and {freshlyOperated.GetStateTimePercent("rehab")}");

            // The view is built inactive, gets its blur and warning objects by reflection, and is
            // then activated, initialized and activated as a view before one frame runs.
            GameObject viewObject = new GameObject("EmergencyMeasureView");
            viewObject.SetActive(false);
            HUDEmergencyMeasureView view = viewObject.AddComponent<HUDEmergencyMeasureView>();
            PlayerLoop.SetField(view, "blur", new GameObject("Blur"));
            PlayerLoop.SetField(view, "warning", new GameObject("Warning"));
            viewObject.SetActive(true);
            view.Initialize();
            view.Activate();
            PlayerLoop.Frame();
            // Accepting a DischargeAble emergency sets PostRehabDecision to 1 for the nearly done
            // soldier only; the one that has barely started keeps 0.
            view.preparedEmergency = PlayerActorsContainer.EmergencyType.DischargeAble;
            view.AcceptEmergency();

            _out.WriteLine($"decisions {nearlyDone.GetParam("PostRehabDecision")} {freshlyOperated.GetParam("PostRehabDecision")}, waiting place states {J17HospitalLevel.States(waitingPlace)}");
            Assert.Equal(1f, nearlyDone.GetParam("PostRehabDecision"));
            Assert.Equal(0f, freshlyOperated.GetParam("PostRehabDecision"));
        }
    }
}
