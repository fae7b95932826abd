/*
 * Spawns a pair of medics who are assigned to each other as partners. In StaffLodging mode they
 * are created at once and put into the staff lodging building. In NextTrain mode the train is
 * asked for personnel, and when the matching purchase event arrives both medics are warped to the
 * station's nearest door and OnArrival is raised. Only the first medic is saved: GetObject returns
 * it, and OnGameLoaded uses its absence to tell that a train spawn is still pending. Names and
 * birthdays come from the linked inputs declared in InConnectors.
 */
namespace FieldHospital
{
    using Base;
    using Base.Events;

    using UnityEngine;

    using FSM;

    using System;
    using System.Collections.Generic;

    public class SpawnMedicPairNode : ActionNode, IEventNode
    {
        #region enum
        private enum SpawnType
            { NextTrain, StaffLodging }
        #endregion
        #region var
        /// <summary>
        /// Spawn mode, cast directly from the node data's EnumValue integer, so a number outside
        /// the two defined values matches no switch case and spawns nothing.
        /// </summary>
        private SpawnType enumValue;

        /// <summary>
        /// The event carries a unit id and a count, which OnArriveByTrain reads from lastParam1 and
        /// lastParam2 after the event fires.
        /// </summary>
        Event<string, int> EvOnArriveByTrain => Events.Gameplay.Train.OnActorBought;
        #endregion

        public SpawnMedicPairNode(NodeData data) : base(data)
        {
            enumValue = (SpawnType)data.GetInt("EnumValue");
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();

            // OnArrival is this node's only added output, and it is raised only on the train path,
            // never for StaffLodging.
            _events["OnArrival"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            switch (enumValue)
            {
                case SpawnType.NextTrain:
                    // The subscription is made before the request. The handler only accepts a
                    // medic_t1 purchase with a second parameter of 1, the same unit id requested
                    // here.
                    NodeThread.Current.SubscribeToEvent(EvOnArriveByTrain, this, OnArriveByTrain);
                    TrainController.CallToGivePersonel(1, 0, "medic_t1", "dummy_dont_spawn");
                    break;
                case SpawnType.StaffLodging:
                    // Both medics enter the holder of the staff_lodging building in Worker slots.
                    SpawnMedics(out var medic1, out var medic2);
                    ActorHolder staffLodding = player.Actors.FindBuilding("staff_lodging").Holder;
                    staffLodding.ActorEnter(medic1, SlotType.Worker);
                    staffLodding.ActorEnter(medic2, SlotType.Worker);
                    break;
            }
            // End runs straight away in both modes; in NextTrain mode the spawn happens later, in
            // OnArriveByTrain, through the subscription.
            End();
        }

        void SpawnMedics(out ActorHuman medic1, out ActorHuman medic2)
        {
            string firstName1 = GetLinkedString("firstName1");
            string lastName1 = GetLinkedString("lastName1");
            // The cast to int happens before the divisions, so both are integer divisions that
            // truncate: a linked value of 100000 becomes 1666 and then 69.
            int dateBirthday1 = (int)GetLinkedNumber("dateBirthday1") / 60 / 24;

            string firstName2 = GetLinkedString("firstName2");
            string lastName2 = GetLinkedString("lastName2");
            int dateBirthday2 = (int)GetLinkedNumber("dateBirthday2") / 60 / 24;

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            string firstName1Local, lastName1Local;
            if (!GameData.Lang.TryGetValue(firstName1, out firstName1Local)) firstName1Local = firstName1;
            if (!GameData.Lang.TryGetValue(lastName1, out lastName1Local)) lastName1Local = lastName1;

            string firstName2Local, lastName2Local;
            if (!GameData.Lang.TryGetValue(firstName2, out firstName2Local)) firstName2Local = firstName2;
            if (!GameData.Lang.TryGetValue(lastName2, out lastName2Local)) lastName2Local = lastName2;

            // A preset is picked at random from medic_t1's preset_cell list, or an empty string is
            // passed when the list is empty. Only the face sprite and race from the generated data
            // are used, both medics receive the same ones, and the generated names and age are
            // ignored.
            string[] presets = GameData.Units["medic_t1"].preset_cell;
            ActorGenerator.GetRandomizedActorData(presets.Length != 0 ? presets[UnityEngine.Random.Range(0, presets.Length)] : "", out string nameFirst, out string nameLast,
                out int ageNum, out Sprite faceSprite, out ActorHuman.Race race);

            medic1 = player.Actors.CreateActor("medic_t1", firstName1Local, lastName1Local, faceSprite, "", race, null, null, null, null, dateBirthday1);
            medic2 = player.Actors.CreateActor("medic_t1", firstName2Local, lastName2Local, faceSprite, "", race, null, null, null, null, dateBirthday2);
            // Partnership is set from both sides so that each medic's medic-team side data refers
            // to the other.
            medic1.GetSideData<ActorSideDataMedicTeam>().AssignPartner(medic2);
            medic2.GetSideData<ActorSideDataMedicTeam>().AssignPartner(medic1);

            // Only medic1 is saved; it is what GetObject and OnGameLoaded load.
            Save(medic1);
        }

        void OnArriveByTrain()
        {
            // Other purchases raise the same event. They are ignored and the subscription is kept,
            // so the node goes on waiting.
            if (EvOnArriveByTrain.lastParam1 != "medic_t1" || EvOnArriveByTrain.lastParam2 != 1)
                return;

            // Unsubscribing before spawning means a later matching purchase cannot spawn a second
            // pair.
            NodeThread.Current.UnsubscribeFromEvent(EvOnArriveByTrain, this);

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            ActorBuilding train = player.Actors.FindBuilding("train_station");

            HolderDoor closestDoor = train.Holder.GetClosestDoor(train.transform.position, false);

            SpawnMedics(out var medic1, out var medic2);
            // Both medics are warped to the entry point of the station holder's door closest to
            // the station's own position.
            medic1.Warp(closestDoor.EntryPoint);
            medic2.Warp(closestDoor.EntryPoint);

            RaiseEvent("OnArrival");
        }

        public override object GetObject(string name = "")
        {
            // The name argument is ignored; the saved first medic is returned whatever is asked
            // for.
            Load(out ActorHuman medic, "");
            return medic;
        }

        #region IEventNode
        public void OnGameSave()
        { }

        public void OnGameLoaded()
        {
            // A saved medic means the pair already exists and nothing is restored. Otherwise only
            // NextTrain has work pending, so its train subscription is renewed; StaffLodging saves
            // its medic inside Begin itself.
            Load(out ActorHuman medic, "");

            if (medic != null)
                return;

            switch (enumValue)
            {
                case SpawnType.NextTrain:
                    NodeThread.Current.SubscribeToEvent(EvOnArriveByTrain, this, OnArriveByTrain);
                    break;
            }
        }
        #endregion

        #region editor
        private static string EditorType => "FSM.ActionNodeEditor";

        /// <summary>
        /// These names match the keys read through GetLinkedString and GetLinkedNumber in
        /// SpawnMedics.
        /// </summary>
        private static List<System.Collections.Generic.KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var _in = new List<System.Collections.Generic.KeyValuePair<string, Type>>();

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("firstName1", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("lastName1", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("dateBirthday1", typeof(int)));

                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("firstName2", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("lastName2", typeof(string)));
                _in.Add(new System.Collections.Generic.KeyValuePair<string, Type>("dateBirthday2", typeof(int)));

                return _in;
            }
        }

        private static List<System.Collections.Generic.KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var _out = new List<System.Collections.Generic.KeyValuePair<string, Type>>();
                _out.Add(new System.Collections.Generic.KeyValuePair<string, Type>("OnArrival", typeof(Action)));
                return _out;
            }
        }

        /// <summary>
        /// Exposes SpawnType to the editor for choosing the EnumValue that the constructor reads.
        /// </summary>
        private static Type EnumPicker => typeof(SpawnType);
        #endregion
    }
}
