/*
 * Builds a fuller level and tests workers' routines over game time. J12Level registers unit and
 * ambulance prefabs, then adds human, enemy and dummy players and initializes their controllers
 * only once all three are registered. It also assigns a house volume and places a pharmacy and an
 * engineering depot. Its Building helper places further owned buildings with worker, patient and
 * overflow slots, and Card fills a UI card's serialized fields. xUnit makes a new J12WorkersTests,
 * and so a new level, for each test. The tests advance PlayerLoop in seconds and pass game minutes
 * by raising OnMinutePass themselves, then check where workers end up and their energy, shifts,
 * upgrade progress, ambulance states and rehab outcomes.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // A level's players and unit prefabs, built as GameManager.InitializeLevel and the scene's pools build them.
    public class J12Level : IDisposable
    {
        public PlayerHuman Human;

        /// <summary>
        /// Resets first as well, so the level does not depend on what an earlier test left behind.
        /// </summary>
        public J12Level()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            foreach (string prefab in new[] { "Medic_A", "Medic_B", "Doctor_A", "Doctor_B", "Nurse_A", "Nurse_B", "Engineer_A", "Soldier_A", "Soldier_B", "Civilian_Male_A", "Civilian_Female_A" })
            {
                ObjectPool.RegisterPrefab(prefab, FieldHospitalHost.Program.UnitPrefab(prefab));
            }
            new GameObject("DraftPointQuestsManager").AddComponent<DraftPointQuestsManager>();
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            ObjectPool.RegisterPrefab("Ambulance", FieldHospitalHost.Program.AmbulancePrefab());
            string[] names = { "Human", "Enemy", "Dummy" };
            // Index 0 is the human, 1 the enemy and 2 the dummy; the same index is passed to
            // Initialize and used for GetPlayerAgent.
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go = new GameObject(names[i]);
                PlayerGameAgent player = i == 0 ? go.AddComponent<PlayerHuman>() : i == 1 ? (PlayerGameAgent)go.AddComponent<PlayerEnemy>() : go.AddComponent<PlayerDummy>();
                player.Initialize(names[i], i, Color.white);
                PlayersManager.AddPlayer(player);
            }
            // A second pass, so controllers are initialized only after all players are in
            // PlayersManager.
            for (int i = 0; i < names.Length; i++)
            {
                ((PlayerAgent)PlayersManager.GetPlayerAgent(i)).InitializeControllers();
            }
            Human = (PlayerHuman)PlayersManager.GetPlayerAgent(0);
            GameObject house = new GameObject("HouseVolume");
            BoxCollider volume = house.AddComponent<BoxCollider>();
            // A 200×50×200 box centred on the origin covers every building position these tests
            // use, up to ±60 on z.
            volume.size = new Vector3(200f, 50f, 200f);
            Human.Actors.AssignHouseVolume(volume);
            // The pharmacy and depot exist in every test; the engineer tests assign workers to
            // engineering_depot.
            Pharmacy = Building("pharmacy", 1, new Vector3(30f, 0f, 0f));
            Depot = Building("engineering_depot", 2, new Vector3(-30f, 0f, 0f));
        }

        public ActorBuilding Pharmacy, Depot;

        // A building placed in the level: the building actor, its holder and its main room, owned by the human player.
        public ActorBuilding Building(string id, int sceneId, Vector3 position, BehaviourType loop = BehaviourType.Null, int slots = 0, SlotType slotType = SlotType.Worker, int patientSlots = 0, bool overflow = false, bool requiresConstruction = false, CivilianPathSpot.Category? civilianSpot = null)
        {
            GameObject go = new GameObject(id);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ActorHolder>();
            if (civilianSpot.HasValue)
            {
                PlayerLoop.SetField(go.AddComponent<CivilianPathSpot>(), "placeCategory", civilianSpot.Value);
            }
            GameObject roomObject = new GameObject(id + "_room");
            roomObject.transform.SetParent(go.transform, false);
            BuildingRoom room = roomObject.AddComponent<BuildingRoom>();
            PlayerLoop.SetField(room, "buildingID", id);
            PlayerLoop.SetField(room, "requiresConstruction", requiresConstruction);
            // Slots are laid out as worker slots first, then patient slots, then one overflow
            // slot. With slots 2, patientSlots 4 and overflow true there are 7: indices 0–1 take
            // slotType, 2–5 are Patient and 6 is HolderCapacityOverflow.
            HolderSlot[] roomSlots = new HolderSlot[slots + patientSlots + (overflow ? 1 : 0)];
            for (int i = 0; i < roomSlots.Length; i++)
            {
                GameObject slotObject = new GameObject("slot" + i);
                slotObject.transform.SetParent(roomObject.transform, false);
                // Ordinary slots stand two units in front of the room, one unit apart on x.
                slotObject.transform.localPosition = new Vector3(i, 0f, 2f);
                roomSlots[i] = slotObject.AddComponent<HolderSlot>();
                PlayerLoop.SetField(roomSlots[i], "type", i < slots ? slotType : i < slots + patientSlots ? SlotType.Patient : SlotType.HolderCapacityOverflow);
                if (civilianSpot.HasValue)
                {
                    PlayerLoop.SetField(roomSlots[i], "maxCap", -1);   // a village spot takes any number of civilians
                }
                if (i >= slots + patientSlots)
                {
                    // the overflow area in front of the building: outside, no cap
                    PlayerLoop.SetField(roomSlots[i], "isOutside", true);
                    PlayerLoop.SetField(roomSlots[i], "maxCap", -1);
                    slotObject.transform.localPosition = new Vector3(4f, 0f, -6f);
                }
            }
            PlayerLoop.SetField(room, "slots", roomSlots);
            GameObject door = new GameObject("door");
            door.transform.SetParent(go.transform, false);
            door.transform.localPosition = new Vector3(0f, 0f, -3f);
            HolderDoor holderDoor = door.AddComponent<HolderDoor>();
            // The door's entry point is the door's own transform, three units behind the building.
            PlayerLoop.SetField(holderDoor, "entryPoint", door.transform);
            PlayerLoop.SetField(holderDoor, "areaSize", new Vector2(3f, 3f));
            ActorBuilding building = go.AddComponent<ActorBuilding>();
            // With Null the behaviour field keeps its default value.
            if (loop != BehaviourType.Null)
            {
                PlayerLoop.SetField(building, "behaviour", new ActorBuilding.BuildingBehaviour { type = ActorBuilding.BuildingBehaviour.Type.OwnBehaviour, behaviourParam = loop });
            }
            PlayerLoop.SetField(building, "mainRoom", room);
            PlayerLoop.SetField(building, "buildingSceneID", sceneId);
            go.SetActive(true);
            // Owner 0 is the human player added in the constructor; one frame lets the building
            // settle before its tier is read.
            building.AssignOwner(0);
            PlayerLoop.Frame();
            // A room with no tier yet that does not require construction gets its tier-0 upgrade
            // finished. The upgrade is the first key whose related_buildings equals the ID and
            // which IsTierUpgrade reads as tier 0; Enumerable.First throws if there is none.
            if (room.UpgradeTier < 0 && !requiresConstruction)
            {
                // built as a chapter's graph builds it (SetBuildingUpgradeNode): its first tier's construction is set
                room.FinishConstruction(System.Linq.Enumerable.First(GameData.Upgrades.Keys, k => GameData.Upgrades[k].related_buildings == id && BuildingRoom.IsTierUpgrade(k, out int tier) && tier == 0), true);
            }
            return building;
        }

        // A UI card as its prefab holds it: every serialized image, text and object field points at its own child.
        public static T Card<T>(string name) where T : MonoBehaviour
        {
            // The card stays inactive while fields are filled, so its activation runs with them
            // set.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            T card = go.AddComponent<T>();
            // Walks from T up to, but not including, MonoBehaviour. DeclaredOnly reads each
            // class's own fields, so private fields of base classes are covered too.
            for (Type type = typeof(T); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Only non-public fields marked SerializeField are filled, and only while they
                    // hold no live Unity object; the comparison with null uses Unity's overloaded
                    // equality.
                    if (field.GetCustomAttributes(typeof(SerializeField), false).Length == 0 || field.GetValue(card) is UnityEngine.Object o && o != null)
                        continue;
                    // Every qualifying field gets a child named after it. Only GameObject, Image
                    // and TMP_Text fields are then assigned; others keep their value.
                    GameObject child = new GameObject(field.Name, typeof(RectTransform));
                    child.transform.SetParent(go.transform);
                    if (field.FieldType == typeof(GameObject)) field.SetValue(card, child);
                    else if (field.FieldType == typeof(UnityEngine.UI.Image)) field.SetValue(card, child.AddComponent<UnityEngine.UI.Image>());
                    else if (field.FieldType == typeof(TMPro.TMP_Text)) field.SetValue(card, child.AddComponent<TMPro.TextMeshProUGUI>());
                }
            }
            go.SetActive(true);
            return card;
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }
    }

    /// <summary>
    /// Each test builds on a fresh J12Level and reports progress through ITestOutputHelper.
    /// </summary>
    public class J12WorkersTests : IDisposable
    {
        private readonly J12Level level = new J12Level();
        private readonly ITestOutputHelper output;
        public J12WorkersTests(ITestOutputHelper output) { this.output = output; }
        public void Dispose() => level.Dispose();


        /// <summary>
        /// The doctor's stat drop is what sends him to rest, and the test expects him inside the
        /// lodging running its loop within 20 seconds.
        /// </summary>
        [Fact]
        public void An_idle_tired_doctor_without_patients_goes_to_the_staff_lodging_and_rests()
        {
            ActorBuilding lodging = level.Building("staff_lodging", 3, new Vector3(0f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorHuman doctor = level.Human.Actors.CreateRandomActor("doctor");
            doctor.ChangeStat(1, -doctor.EnergyMax / 2);
            PlayerLoop.RunSeconds(20f);
            float tired = doctor.EnergyPercentage;
            output.WriteLine($"after 20 s: inside {doctor.ActorContaining?.name}, energy {tired}, behaviour {doctor.CurrentBehaviour?.Type}, pos {doctor.transform.position}");
            Assert.Same(lodging, doctor.ActorContaining);
            Assert.Equal(BehaviourType.RestingPlaceLoop, doctor.CurrentBehaviour.Type);
            // The second argument is the frame length, as in RunMinutes; energy is a fraction
            // here, so it must rise by more than 0.3 over the tired reading.
            PlayerLoop.RunSeconds(120f, 1f / 3f);
            output.WriteLine($"after 140 s: inside {doctor.ActorContaining?.name}, energy {doctor.EnergyPercentage}");
            Assert.True(doctor.EnergyPercentage > tired + 0.3f);
        }

        [Fact]
        public void The_assignment_card_moves_an_idle_nurse_to_another_building_and_toggles_her_shift()
        {
            ActorBuilding lodging = level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding rehab = level.Building("rehab_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.Null, 4);
            ActorBuilding ccs = level.Building("casualty_clearing_station", 5, new Vector3(20f, 0f, 20f), BehaviourType.Null, 4);
            ActorHuman nurse = level.Human.Actors.CreateRandomActor("nurse");
            ActorSideDataWorker worker = nurse.GetSideData<ActorSideDataWorker>();
            PlayerLoop.RunSeconds(15f);
            // Her default ward is not built in this level: she waits at the staff lodging.
            output.WriteLine($"nurse assigned to {worker.AssignedBuildingType}, inside {nurse.ActorContaining?.name}, shift {worker.AssignedShiftType}");
            Assert.Same(lodging, nurse.ActorContaining);

            // Card fills the card's serialized fields so its methods can run without a prefab.
            CUIWorkersAssignmentWorker card = J12Level.Card<CUIWorkersAssignmentWorker>("WorkerCard");
            card.AssignWorker(nurse);
            foreach (ActorBuilding target in new[] { rehab, ccs })
            {
                // Each assignment uses the building's type without tier. The nurse must be
                // reassigned and inside the target within 20 seconds, first the rehab tent and
                // then the clearing station.
                card.ProcessAssignment(target.TypeNoTier);
                PlayerLoop.RunSeconds(20f);
                output.WriteLine($"after the card: assigned to {worker.AssignedBuildingType}, inside {nurse.ActorContaining?.name}");
                Assert.Equal(target.TypeNoTier, worker.AssignedBuildingType);
                Assert.Same(target, nurse.ActorContaining);
            }

            // From her starting shift, one toggle is expected to give Shift24H.
            card.ToggleShift();
            output.WriteLine($"shift after toggle {worker.AssignedShiftType}");
            Assert.Equal(ActorSideDataWorker.ActorShiftType.Shift24H, worker.AssignedShiftType);
        }

        [Fact]
        public void A_nurse_off_her_shift_goes_to_rest_and_returns_to_her_ward_when_it_starts()
        {
            ActorBuilding lodging = level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding rehab = level.Building("rehab_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.Null, 4);
            ActorHuman nurse = level.Human.Actors.CreateRandomActor("nurse");
            ActorSideDataWorker worker = nurse.GetSideData<ActorSideDataWorker>();
            var ended = new List<ActorHuman>();
            var started = new List<ActorHuman>();
            // Handlers collect nurses whose shift ended or started.
            Events.Actors.States.OnShiftEnded += ended.Add;
            Events.Actors.States.OnShiftStarted += started.Add;
            worker.AssignBuilding("rehab_tent");
            PlayerLoop.RunSeconds(15f);
            Assert.Same(rehab, nurse.ActorContaining);

            // Noon (the clock's hour without a day-time controller): the night shift is off.
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift12H2);
            // Invoking OnMinutePass directly stands for a passing minute, so the worker reacts to
            // the new shift without waiting for the clock.
            Events.Gameplay.Time.OnMinutePass.Invoke(DayTimeController.Hour, 1);
            PlayerLoop.RunSeconds(15f);
            output.WriteLine($"night shift at {DayTimeController.Hour}h: on shift {worker.IsOnShift()}, inside {nurse.ActorContaining?.name}, shift ended {ended.Count}");
            Assert.Same(lodging, nurse.ActorContaining);
            Assert.Contains(nurse, ended);

            // The other half-day shift at the same hour puts her back on duty, so she must return
            // to the rehab tent and raise OnShiftStarted.
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift12H1);
            Events.Gameplay.Time.OnMinutePass.Invoke(DayTimeController.Hour, 2);
            PlayerLoop.RunSeconds(15f);
            output.WriteLine($"day shift: on shift {worker.IsOnShift()}, inside {nurse.ActorContaining?.name}, shift started {started.Count}");
            Assert.Same(rehab, nurse.ActorContaining);
            Assert.Contains(nurse, started);
        }

        // Game minutes as the level's clock (DayTimeController) passes them: a second each, raising OnMinutePass.
        private static void RunMinutes(int minutes, float frame = 1f / 60f)
        {
            // Each game minute is one second of loop followed by OnMinutePass with the minute i %
            // 60. RunMinutes(5) makes five RunSeconds calls and passes minutes 0 to 4.
            for (int i = 0; i < minutes; i++)
            {
                PlayerLoop.RunSeconds(1f, frame);
                Events.Gameplay.Time.OnMinutePass.Invoke(DayTimeController.Hour, i % 60);
            }
        }

        // A road of the scene between the clearing station and the hospital, as the level's ccs_in / ccs_out splines.
        private static BezierSpline4PointWide Road(string name, Vector3 from, Vector3 to)
        {
            // The tangent points lie at 30% and 70% of the straight segment, so the road is a
            // straight line from from to to.
            BezierSpline4PointWide road = new GameObject(name).AddComponent<BezierSpline4PointWide>();
            road.CopyFrom(new[] { new BezierSpline4Point.BezierPart { start = from, startTangent = Vector3.Lerp(from, to, 0.3f), endTangent = Vector3.Lerp(from, to, 0.7f), end = to } });
            return road;
        }

        /// <summary>
        /// The clearing station lies 80 units south of the admission tent. ccs_in runs north along
        /// x=8 and ccs_out back south along x=12.
        /// </summary>
        [Fact]
        public void The_clearing_station_ambulance_is_loaded_drives_the_wounded_to_the_hospital_and_returns()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding admission = level.Building("admission_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.AdmissionTentLoop, 2, SlotType.Worker, 4);
            ActorBuilding ccs = level.Building("casualty_clearing_station", 5, new Vector3(0f, 0f, -60f), BehaviourType.Null, 4, SlotType.Worker, 2);
            Road("ccs_in", new Vector3(8f, 0f, -50f), new Vector3(8f, 0f, 10f));
            Road("ccs_out", new Vector3(12f, 0f, 10f), new Vector3(12f, 0f, -50f));
            ActorHuman admissionMedic = null;
            ActorHuman ccsMedic = level.Human.Actors.CreateRandomActor("medic");
            // The medic and his partner are both assigned to the clearing station, so it has a
            // full team to load the wounded.
            ccsMedic.GetSideData<ActorSideDataMedicTeam>().AssignBuilding("casualty_clearing_station");
            ccsMedic.GetSideData<ActorSideDataMedicTeam>().Partner.GetSideData<ActorSideDataMedicTeam>().AssignBuilding("casualty_clearing_station");
            // The admission tent's ambulance upgrade is finished: the clearing station gets its ambulances.
            Events.Building.Upgrade.OnFinish.Invoke(admission.GetRoom(), "AMB_U1");
            // The test expects the upgrade to have created two ambulances.
            List<Actor> ambulances = new List<Actor>();
            level.Human.Actors.FindVehicles("ambulance", ref ambulances);
            ActorHuman wounded = level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_1");
            ccs.Holder.ActorEnter(wounded, SlotType.Patient);
            ActorVehicle ambulance = null;
            var states = new List<float>();
            // Up to 60 rounds of 5 minutes, so at most 300 game minutes. It stops once the last
            // recorded state is 2 and the wounded is inside the admission tent.
            for (int t = 0; t < 60 && !(states.Count > 0 && states[states.Count - 1] == 2f && admission.Holder.IsActorInside(wounded)); t++)
            {
                RunMinutes(5);
                // The ambulance is the first vehicle found holding the wounded and is kept
                // afterwards; until then the state reads 0 and nothing is recorded.
                ambulance = ambulance ?? wounded.ActorContaining as ActorVehicle;
                float state = ambulance == null ? 0f : ambulance.GetParam("ccs_state");
                // The admission medic is created once, when state 5 is first seen, as the code's
                // own note explains.
                if (state == 5f && admissionMedic == null)
                {
                    admissionMedic = level.Human.Actors.CreateRandomActor("medic");   // a rested admission team takes the shift (one waiting all along would have gone to rest)
                }
                // Only changes are recorded, so states holds the sequence of transitions rather
                // than one entry per round.
                if (ambulance != null && (states.Count == 0 || states[states.Count - 1] != state)) states.Add(state);
                output.WriteLine($"t={5 * t + 5}: ambulance state {state} {ambulance?.CurrentBehaviour?.Type} at {ambulance?.transform.position}; wounded in {wounded.ActorContaining?.name} {wounded.CurrentBehaviour?.Type}; ccs medic {ccsMedic.CurrentBehaviour?.Type}; admission medic {admissionMedic?.CurrentBehaviour?.Type}");
            }
            output.WriteLine("ambulance states " + string.Join(",", states));
            Assert.Equal(2, ambulances.Count);
            Assert.Same(admission, wounded.ActorContaining);
            // loaded (waits its 5 minutes), drives in, waits until emptied, drives back and waits for the next wounded
            Assert.Equal(new[] { 3f, 4f, 5f, 2f }, states);
            // The ambulance must be back within 15 units of ccs_out's end at (12,0,-50).
            Assert.True(Vector3.Distance(ambulance.transform.position, new Vector3(12f, 0f, -50f)) < 15f);
        }

        [Fact]
        public void An_engineer_worn_out_at_his_upgrade_takes_a_break_in_the_lodging_and_returns_to_it_rested()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding kitchen = level.Building("field_kitchen", 6, new Vector3(20f, 0f, 20f), BehaviourType.KitchenLoop, 2, SlotType.Repair);
            BuildingRoom room = kitchen.GetRoom();
            ActorHuman engineer = level.Human.Actors.CreateRandomActor("engineer");
            ActorSideDataWorker worker = engineer.GetSideData<ActorSideDataWorker>();
            // HUDTaskViewPreparedWorkers.AcceptTask: the upgrade begins and the prepared engineer is put on it.
            room.BeginConstruction("FKT_U3", true);
            // The engineer belongs to the depot on a round-the-clock shift, so only tiredness can
            // take him off the upgrade.
            worker.AssignBuilding("engineering_depot", true);
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
            Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(engineer, "FKT_U3");
            worker.AssignTask("FKT_U3", false);
            // Losing 40% of EnergyMax is what the test relies on to have him worn out before the
            // upgrade is done.
            engineer.ChangeStat(1, -engineer.EnergyMax * 4 / 10);   // tired from earlier work: worn out before the upgrade is done
            var places = new List<string>();
            float progressBeforeBreak = 0f;
            // True once a lodging entry exists and a later entry shows him back at the kitchen on
            // UpgradeRoom without a break.
            bool BackAfterRest() { int r = places.FindIndex(p => p.StartsWith("staff_lodging")); return r >= 0 && places.FindLastIndex(p => p == "field_kitchen/UpgradeRoom/") > r; }
            // Up to 100 rounds of 5 minutes, with half-second frames to keep 500 game minutes
            // fast.
            for (int t = 0; t < 100 && !BackAfterRest(); t++)
            {
                float progress = room.GetUpgradeProgressPercent("FKT_U3");
                RunMinutes(5, 0.5f);
                // A place is container/behaviour/break-flag; only changes are recorded, so places
                // lists each move once.
                string place = $"{engineer.ActorContaining?.name}/{engineer.CurrentBehaviour?.Type}/{(engineer.HasState("breakTime_resting") ? "break" : "")}";
                if (places.Count == 0 || places[places.Count - 1] != place)
                {
                    // Progress is read before the step in which he first shows up in the lodging,
                    // so it is the progress he left behind.
                    if (place.StartsWith("staff_lodging") && progressBeforeBreak == 0f) progressBeforeBreak = progress;
                    places.Add(place);
                    output.WriteLine($"t={5 * t + 5} min: {place} energy {engineer.EnergyPercentage} progress {room.GetUpgradeProgressPercent("FKT_U3")}");
                }
            }
            int rest = places.FindIndex(p => p.StartsWith("staff_lodging/RestingPlaceLoop/break"));
            Assert.True(rest > 0);
            // Two entries before the first rest is the kitchen upgrade, with the walk to the
            // lodging between them.
            Assert.Equal("field_kitchen/UpgradeRoom/", places[rest - 2]);   // worked, then walked off worn out
            Assert.Equal("field_kitchen/UpgradeRoom/", places[places.Count - 1]);   // rested, back on the same upgrade
            // The precision argument rounds both values to one decimal, so energy must be full to
            // the nearest tenth.
            Assert.Equal(1f, engineer.EnergyPercentage, 1);
            Assert.True(progressBeforeBreak > 0f);
            Assert.True(room.IsCurrentlyUpgrading("FKT_U3"));
        }

        [Fact]
        public void An_engineer_finishes_his_upgrade_after_a_rest_break_in_as_many_hours_of_work_as_its_build_time()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding kitchen = level.Building("field_kitchen", 6, new Vector3(20f, 0f, 20f), BehaviourType.KitchenLoop, 2, SlotType.Repair);
            BuildingRoom room = kitchen.GetRoom();
            level.Human.Metadata["globalMorale"] = 500;   // average morale: no bonus or penalty to building or tiring
            ActorHuman engineer = level.Human.Actors.CreateRandomActor("engineer");
            ActorSideDataWorker worker = engineer.GetSideData<ActorSideDataWorker>();
            room.BeginConstruction("FKT_U3", true);
            worker.AssignBuilding("engineering_depot", true);
            worker.AssignShift(ActorSideDataWorker.ActorShiftType.Shift24H);
            Events.Gameplay.Workers.OnWorkerAssignedToTask.Invoke(engineer, "FKT_U3");
            worker.AssignTask("FKT_U3", false);
            engineer.ChangeStat(1, -engineer.EnergyMax * 55 / 100);   // tired from earlier work
            int worked = 0, rested = 0, minute = 0;
            float progressAtBreak = -1f;
            // Advances one game minute at a time, for at most 600 minutes, until the upgrade is no
            // longer in progress.
            for (; minute < 600 && room.IsCurrentlyUpgrading("FKT_U3"); minute++)
            {
                RunMinutes(1, 1f / 3f);
                // A minute counts as work only when the engineer runs the upgrade behaviour inside
                // the kitchen.
                if (engineer.CurrentBehaviour is AIBehaviourUpgradeRoom && engineer.ActorContaining == kitchen) worked++;
                if (engineer.HasState("breakTime_resting"))
                {
                    // rested++ == 0 is true only on the first resting minute, so progressAtBreak
                    // keeps the progress at the start of the break.
                    if (rested++ == 0) progressAtBreak = room.GetUpgradeProgressPercent("FKT_U3");
                }
                if (minute % 30 == 0) output.WriteLine($"t={minute} min: {engineer.ActorContaining?.name} {engineer.CurrentBehaviour?.Type} energy {engineer.EnergyPercentage} progress {room.GetUpgradeProgressPercent("FKT_U3")}");
            }
            output.WriteLine($"finished after {minute} min: worked {worked} min, rested {rested} min, progress at the break {progressAtBreak}");
            Assert.False(room.IsCurrentlyUpgrading("FKT_U3"));
            Assert.True(room.HasParam("FKT_U3"));
            Assert.InRange(progressAtBreak, 0.2f, 0.8f);   // the break fell in the middle of the work
            Assert.InRange(rested, 120, 300);              // a rest of a few hours
            // build_time_float is read in hours. A build time of 3 would accept 178 to 190 counted
            // work minutes.
            Assert.InRange(worked, GameData.Upgrades["FKT_U3"].build_time_float * 60f - 2f, GameData.Upgrades["FKT_U3"].build_time_float * 60f + 10f);
        }

        /// <summary>
        /// Two soldiers leave rehab with different decisions: the HQ one must board the train and
        /// be counted as drafts, and the released one must stay alive as a civilian and raise
        /// morale.
        /// </summary>
        [Fact]
        public void Soldiers_out_of_rehab_sent_to_headquarters_leave_by_train_for_drafts_and_released_ones_become_civilians()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding rehab = level.Building("rehab_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.Rehab, 1, SlotType.Worker, 2);
            ActorBuilding station = level.Building("train_station", 7, new Vector3(40f, 0f, -20f), BehaviourType.Null, 0, SlotType.Worker, 2);
            level.Human.Actors.CreateRandomActor("nurse").GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            var soldiers = new List<ActorHuman>();
            foreach (RehabTableManager.CardBoxType decision in new[] { RehabTableManager.CardBoxType.HQ, RehabTableManager.CardBoxType.ReleaseFromDuty })
            {
                // Traits are left out, so no trait changes the combat power read below.
                ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier", includeTraits: false);
                soldier.AddState("rehab", 10);
                soldier.SetParamModifier("PostRehabDecision", (int)decision);
                rehab.Holder.ActorEnter(soldier, SlotType.Patient);
                soldiers.Add(soldier);
            }
            ActorHuman toHQ = soldiers[0], released = soldiers[1];
            // Combat power is clamped to between 1 and upgrade_max; a value of 0 still counts as
            // 1.
            int cpHQ = Mathf.Clamp((int)toHQ.GetParam("CombatPower"), 1, GameData.Etc.combat_power.upgrade_max_int);
            int cpReleased = Mathf.Clamp((int)released.GetParam("CombatPower"), 1, GameData.Etc.combat_power.upgrade_max_int);
            level.Human.Metadata["globalMorale"] = 500;
            int draftsForRelease = 0;
            // Sums every military_drafts amount reported while the test runs.
            Events.Gameplay.Workers.OnResourceCreationProgress += (resource, amount) => { if (resource == "military_drafts") draftsForRelease += (int)amount; };
            // Up to 12 rounds of 5 minutes, stopping early once the HQ soldier's health drops to
            // zero.
            for (int t = 0; t < 12 && toHQ.Health > 0; t++)
            {
                RunMinutes(5);
                output.WriteLine($"t={5 * t + 5} min: " + string.Join("; ", soldiers.ConvertAll(x => $"{x.name} rehab {x.HasState("rehab")} {x.CurrentBehaviour?.Type} in {x.ActorContaining?.name} at {x.transform.position} health {x.Health} civilian {x.ConsideredCivilian}")) + $"; drafts {draftsForRelease} morale {level.Human.Metadata["globalMorale"]}");
            }
            Assert.True(toHQ.Health <= 0);   // gone with the train from the station
            Assert.True(Vector3.Distance(toHQ.transform.position, station.transform.position) < 6f);
            Assert.Equal(cpHQ * GameData.Etc.sending_soldiers.drafts_per_cp_int, draftsForRelease);
            Assert.True(released.ConsideredCivilian);
            Assert.True(released.Health > 0);
            // Morale started at 500, so the whole change must come from the released soldier's
            // combat power.
            Assert.Equal(500 + cpReleased * GameData.Etc.sending_soldiers.morale_per_cp_int, level.Human.Metadata["globalMorale"]);
        }

        /// <summary>
        /// The nurse gets 15 seconds to reach the tent, then 30 seconds of work at one-third-second
        /// frames, over which her energy must fall.
        /// </summary>
        [Fact]
        public void A_nurse_on_shift_in_the_admission_tent_tires()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding admission = level.Building("admission_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.AdmissionTentLoop, 4, SlotType.Worker, 2);
            ActorHuman working = level.Human.Actors.CreateRandomActor("nurse");
            working.GetSideData<ActorSideDataWorker>().AssignBuilding("admission_tent");
            PlayerLoop.RunSeconds(15f);
            Assert.Same(admission, working.ActorContaining);
            float before = working.EnergyPercentage;
            PlayerLoop.RunSeconds(30f, 1f / 3f);
            output.WriteLine($"nurse on shift in {working.ActorContaining?.name}: energy {before} -> {working.EnergyPercentage}");
            Assert.True(working.EnergyPercentage < before);
        }
    }
}
