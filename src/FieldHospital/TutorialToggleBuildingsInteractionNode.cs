/*
 * Turns interaction with selected base buildings on or off during the tutorial. The Show or Hide
 * choice and a twelve-flag building mask are read from node data. Begin checks each flag and maps
 * each set one to a building ID, then finds that building for player 0. Show turns the collider
 * on, allows visual aids and sets the room's "TutorialHide" param mod to 0; Hide does the reverse
 * and sets it to 1. The node ends immediately.
 */
using Base;
using FSM;
using System;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialToggleBuildingsInteractionNode : ActionNode
    {
        enum Toggle
        {
            Show, Hide
        }


        /// <summary>
        /// Each building is one bit, so a mask of 48 (16 | 32) selects Hospital and Kitchen.
        /// </summary>
        [Flags]
        enum BuildingsMask
        {
            AdmissionTent = 1,
            CasualtyClearingStation = 2,
            Cemetery = 4,
            EngineeringDepot = 8,
            Hospital = 16,
            Kitchen = 32,
            Pharmacy = 64,
            RehabTent = 128,
            ScoutsTent = 256,
            StaffLodging = 512,
            TrainStation = 1024,
            Warehouse = 2048
        }

        Toggle enumValue;
        BuildingsMask maskEnumValue;

        public TutorialToggleBuildingsInteractionNode(NodeData data) : base(data)
        {
            enumValue = (Toggle)data.GetInt("EnumValue");
            maskEnumValue = (BuildingsMask)data.GetInt("MaskEnumValue");
        }

        public override void Begin()
        {
            base.Begin();

            // The loop tests bits 0 to 11, values 1 to 2048, which are exactly the twelve flags,
            // so ToBuildingID never receives an undefined value from here; a mask of 48 toggles
            // "hospital_surgical_ward" and "field_kitchen".
            for (int i = 0; i < 12; i++)
            {
                BuildingsMask test = (BuildingsMask)(1 << i);
                if ((test & maskEnumValue) != 0)
                    ToggleBuilding(ToBuildingID(test), enumValue == Toggle.Show);
            }

            End();
        }

        void ToggleBuilding(string id, bool state)
        {
            ActorBuilding building = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding(id);
            // A building that is not found is skipped without any error.
            if (building == null) return;
            building.ToggleCollider(state);
            building.BlockVisualAids = !state;
            building.GetRoom().SetParamMod("TutorialHide", state ? 0 : 1);
        }

        #region action Node
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static Type EnumPicker { get { return typeof(Toggle); } }
        static Type MaskEnumPicker { get { return typeof(BuildingsMask); } }
        #endregion
        /// <summary>
        /// Only single defined flags map to an ID; any other value, such as a combination of flags,
        /// returns null.
        /// </summary>
        string ToBuildingID(BuildingsMask mask)
        {
            switch (mask)
            {
                case BuildingsMask.AdmissionTent:
                    return "admission_tent";
                case BuildingsMask.CasualtyClearingStation:
                    return "casualty_clearing_station";
                case BuildingsMask.Cemetery:
                    return "cemetery";
                case BuildingsMask.EngineeringDepot:
                    return "engineering_depot";
                case BuildingsMask.Hospital:
                    return "hospital_surgical_ward";
                case BuildingsMask.Kitchen:
                    return "field_kitchen";
                case BuildingsMask.Pharmacy:
                    return "pharmacy";
                case BuildingsMask.RehabTent:
                    return "rehab_tent";
                case BuildingsMask.ScoutsTent:
                    return "scout_tent";
                case BuildingsMask.StaffLodging:
                    return "staff_lodging";
                case BuildingsMask.TrainStation:
                    return "train_station";
                case BuildingsMask.Warehouse:
                    return "warehouse";
                default:
                    return null;
            }
        }
    }
}
