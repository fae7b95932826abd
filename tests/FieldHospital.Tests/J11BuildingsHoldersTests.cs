/*
 * Builds buildings as a level scene would hold them, captures console output, and tests that
 * buildings start their loops and that holders admit and release actors. J11Scene.Building
 * assembles an inactive root with a collider, holder, building actor, one room of worker slots and
 * a door, writing serialized fields through PlayerLoop.SetField. J11Scene.Place then activates the
 * building and sets its owner, and every building must pass through it before use. J11Log tees
 * Console.Out and Console.Error into a buffer that tests search for errors. The test class follows
 * the same setup and teardown as the J10 tests.
 */
using System;
using System.IO;
using System.Linq;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // A building as the level scene holds it: the building actor with its holder, one room, its slots and a door.
    internal static class J11Scene
    {
        /// <summary>
        /// loop BehaviourType.Null gives a building without its own behaviour; workerSlots is the
        /// number of one-actor worker slots.
        /// </summary>
        public static ActorBuilding Building(string name, string buildingID, BehaviourType loop, Vector3 at, int workerSlots = 2, int sceneID = 1)
        {
            GameObject root = new GameObject(name);
            // Kept inactive so that every field below is set before the components' activation
            // runs in Place.
            root.SetActive(false);
            root.transform.position = at;
            root.AddComponent<BoxCollider>();
            root.AddComponent<ActorHolder>();
            ActorBuilding building = root.AddComponent<ActorBuilding>();
            PlayerLoop.SetField(building, "autoOwner", 1);
            PlayerLoop.SetField(building, "buildingSceneID", sceneID);
            // Null maps to Type.None; any other value becomes Type.OwnBehaviour, with the loop
            // carried as behaviourParam.
            PlayerLoop.SetField(building, "behaviour", new ActorBuilding.BuildingBehaviour { type = loop == BehaviourType.Null ? ActorBuilding.BuildingBehaviour.Type.None : ActorBuilding.BuildingBehaviour.Type.OwnBehaviour, behaviourParam = loop });
            // Only the cemetery ID gets the graveyard side data component.
            if (buildingID == "cemetery")
            {
                root.AddComponent<ActorSideDataGraveyard>();
            }

            GameObject roomGo = new GameObject("Room");
            roomGo.transform.SetParent(root.transform, false);
            BuildingRoom room = roomGo.AddComponent<BuildingRoom>();
            HolderSlot[] slots = new HolderSlot[workerSlots];
            for (int i = 0; i < workerSlots; i++)
            {
                GameObject slotGo = new GameObject("Slot" + i);
                slotGo.transform.SetParent(roomGo.transform, false);
                // Slots lie one unit apart along the room's local x: slot 0 at (0,0,0), slot 2 at
                // (2,0,0).
                slotGo.transform.localPosition = new Vector3(i, 0, 0);
                slots[i] = slotGo.AddComponent<HolderSlot>();
                PlayerLoop.SetField(slots[i], "type", SlotType.Worker);
                // Each slot holds a single actor, so a one-slot building is full after one entry.
                PlayerLoop.SetField(slots[i], "maxCap", 1);
                PlayerLoop.SetField(slots[i], "enterDistance", 1f);
            }
            PlayerLoop.SetField(room, "buildingID", buildingID);
            PlayerLoop.SetField(room, "slots", slots);
            PlayerLoop.SetField(building, "mainRoom", room);

            GameObject doorGo = new GameObject("Door");
            doorGo.transform.SetParent(root.transform, false);
            // The door is three units behind the building on -z; J10 expects an actor leaving a
            // building at (15,0,0) to stand at (15,0,-3).
            doorGo.transform.localPosition = new Vector3(0, 0, -3);
            HolderDoor door = doorGo.AddComponent<HolderDoor>();
            PlayerLoop.SetField(door, "areaSize", new Vector2(2, 2));
            return building;
        }

        // GameManager.InitializeLevel: enable the building, then InitializeAutoOwner.
        public static ActorBuilding Place(ActorBuilding building)
        {
            building.gameObject.SetActive(true);
            building.InitializeAutoOwner();
            return building;
        }
    }

    // Captures what the game prints (log lines and the player loop's exceptions) while echoing it.
    internal sealed class J11Log : IDisposable
    {
        /// <summary>
        /// The original writers are kept so Dispose can put them back; until it runs, all console
        /// output of the process goes through the tee.
        /// </summary>
        private readonly TextWriter _out = Console.Out;
        private readonly TextWriter _err = Console.Error;
        private readonly StringWriter _text = new StringWriter();

        public J11Log()
        {
            Console.SetOut(new Tee(_out, _text));
            Console.SetError(new Tee(_err, _text));
        }

        public string Text => _text.ToString();

        /// <summary>
        /// A plain text search: any captured line containing "[Error]" or "Exception:" counts,
        /// wherever it came from.
        /// </summary>
        public bool HasErrors => Text.Contains("[Error]") || Text.Contains("Exception:");

        public void Dispose()
        {
            Console.SetOut(_out);
            Console.SetError(_err);
        }

        /// <summary>
        /// Writes every character or string to both writers. Other TextWriter overloads reach these
        /// through the base class's routing to Write(char); the encoding reported is the first
        /// writer's.
        /// </summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _a, _b;
            public Tee(TextWriter a, TextWriter b) { _a = a; _b = b; }
            public override System.Text.Encoding Encoding => _a.Encoding;
            public override void Write(char value) { _a.Write(value); _b.Write(value); }
            public override void Write(string value) { _a.Write(value); _b.Write(value); }
            public override void WriteLine(string value) { _a.WriteLine(value); _b.WriteLine(value); }
        }
    }

    // J11 Buildings and holders: each building starts its default loop; actors enter and leave through slots and doors.
    public class J11BuildingsHoldersTests : IDisposable
    {
        private readonly PlayerHuman player;
        private readonly J11Log log = new J11Log();

        public J11BuildingsHoldersTests()
        {
            player = J09World.Start();
        }

        public void Dispose()
        {
            log.Dispose();
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        /// <summary>
        /// Each building ID is paired with the loop passed into Building as its own behaviour.
        /// After ten seconds the building's current behaviour must be that loop, with nothing
        /// logged as an error.
        /// </summary>
        [Theory]
        [InlineData("cemetery", BehaviourType.GraveyardLoop)]
        [InlineData("staff_lodging", BehaviourType.RestingPlaceLoop)]
        [InlineData("rehab_tent", BehaviourType.Rehab)]
        [InlineData("casualty_clearing_station", BehaviourType.CasualtyClearingStation)]
        [InlineData("pharmacy", BehaviourType.ProductionBuilding)]
        [InlineData("barracks", BehaviourType.BarracksLoop)]
        [InlineData("train_station", BehaviourType.TrainStation)]
        [InlineData("field_kitchen", BehaviourType.KitchenLoop)]
        [InlineData("hospital_surgical_ward", BehaviourType.HospitalLoop)]
        [InlineData("admission_tent", BehaviourType.AdmissionTentLoop)]
        [InlineData("warehouse", BehaviourType.Warehouse)]
        public void Each_building_runs_its_default_loop(string buildingID, BehaviourType loop)
        {
            // The building stands at (20,0,0) with the default two worker slots.
            ActorBuilding building = J11Scene.Place(J11Scene.Building(buildingID, buildingID, loop, new Vector3(20, 0, 0)));
            PlayerLoop.RunSeconds(10f);
            Debug.Log("[J11] " + buildingID + " type " + building.Type + " behaviour " + building.CurrentBehaviour?.Type + " part " + building.CurrentBehaviour?.CurrentPartName);
            Assert.Equal(loop, building.CurrentBehaviour.Type);
            Assert.False(log.HasErrors, log.Text);
        }

        [Fact]
        public void Workers_enter_a_building_through_its_door_and_the_holder_raises_its_events()
        {
            ActorBuilding cemetery = J11Scene.Place(J11Scene.Building("Cemetery", "cemetery", BehaviourType.GraveyardLoop, new Vector3(20, 0, 0)));
            ActorHuman medic = player.Actors.CreateRandomActor("medic_t1");
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            var seen = new System.Collections.Generic.List<string>();
            // Handlers record the holder's name and the actor's Job, so the asserts expect the
            // holder to carry the building's name and the Job to equal the ID given to
            // CreateRandomActor.
            Action<ActorHolder, ActorHuman> enter = (h, a) => seen.Add("enter " + h.name + " " + a.Job);
            Action<ActorHolder, ActorHuman> leave = (h, a) => seen.Add("leave " + h.name + " " + a.Job);
            // Reading ContainingSlot.name requires the slot to be set by the time the slot event
            // fires.
            Action<ActorHolder, ActorHuman> slotEnter = (h, a) => seen.Add("slot " + h.name + " " + a.Job + " " + a.ContainingSlot.name);
            Events.ActorsHolder.OnEnter += enter;
            Events.ActorsHolder.OnLeave += leave;
            Events.ActorsHolder.Slot.OnEnter += slotEnter;
            // The events are static; the finally block unsubscribes even if a step throws, so the
            // handlers cannot fire in later tests.
            try
            {
                player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, medic, null, cemetery);
                player.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, nurse, null, cemetery);
                // Runs up to ten one-second steps until the nurse's entry is seen, then three more
                // seconds for the rest of the events.
                for (int s = 0; s < 10 && !seen.Contains("enter Cemetery nurse_t1"); s++)
                {
                    PlayerLoop.RunSeconds(1f);
                    Debug.Log("[J11] medic at " + medic.transform.position + " " + medic.CurrentBehaviour?.Type + ", nurse at " + nurse.transform.position + " " + nurse.CurrentBehaviour?.Type);
                }
                PlayerLoop.RunSeconds(3f);
            }
            finally
            {
                Events.ActorsHolder.OnEnter -= enter;
                Events.ActorsHolder.OnLeave -= leave;
                Events.ActorsHolder.Slot.OnEnter -= slotEnter;
            }
            Debug.Log("[J11] events: " + string.Join("; ", seen));
            Assert.Contains("enter Cemetery medic_t1", seen);
            Assert.Contains("enter Cemetery nurse_t1", seen);
            Assert.False(log.HasErrors, log.Text);
        }

        /// <summary>
        /// The holder has one worker slot, so the second actor is refused until the first leaves.
        /// Blocked then refuses entry even with the slot free.
        /// </summary>
        [Fact]
        public void A_full_or_blocked_holder_refuses_and_a_freed_slot_takes_the_next_actor()
        {
            ActorBuilding lodging = J11Scene.Place(J11Scene.Building("Lodging", "rehab_tent", BehaviourType.Null, new Vector3(10, 0, 0), 1));
            ActorHuman first = player.Actors.CreateRandomActor("engineer_t1");
            ActorHuman second = player.Actors.CreateRandomActor("engineer_t1");
            PlayerLoop.Run(2);
            Assert.True(lodging.Holder.ActorEnter(first, SlotType.Worker));
            // CanActorEnter answers the same as ActorEnter would here, without changing anything.
            Assert.False(lodging.Holder.CanActorEnter(second, SlotType.Worker));
            Assert.False(lodging.Holder.ActorEnter(second, SlotType.Worker));
            Assert.False(lodging.Holder.IsActorInside(second));

            lodging.Holder.ActorLeave(first);
            lodging.Holder.Blocked = true;
            Assert.False(lodging.Holder.ActorEnter(second, SlotType.Worker));
            lodging.Holder.Blocked = false;
            Assert.True(lodging.Holder.ActorEnter(second, SlotType.Worker));
            Debug.Log("[J11] first inside " + lodging.Holder.IsActorInside(first) + " at " + first.transform.position + ", second in " + second.ContainingSlot?.name);
            Assert.False(lodging.Holder.IsActorInside(first));
            Assert.Null(first.ContainingSlot);
            // Only the second actor is counted after the swap.
            Assert.Equal(1, lodging.Holder.ActorsInsideCount);
        }
    }
}
