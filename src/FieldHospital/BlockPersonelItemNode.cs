/*
 * Writes a 0 or 1 tutorial value for each of seven personnel item shop flags and then ends at
 * once. The mask comes from the node's data. CheckResources visits every flag, and CheckBlock sets
 * "<flag>_block" to 1 when that flag is in the mask and to 0 when it is not.
 */
using Base;
using FSM;
using System;
using UnityEngine;

namespace FieldHospital
{
    public class BlockPersonelItemNode : ActionNode
    {
        /// <summary>
        /// These are single bits, so a mask combines them; surgeon | medic is 1 | 16 = 17.
        /// </summary>
        [Flags]
        public enum ItemShopMask
        {
            surgeon = 1,
            chemicalSpec = 1<<1,
            traumaSpec = 1<<2,
            engineer = 1<<3,
            medic = 1<<4,
            nurse = 1<<5,
            scout = 1<<6
        }

        ItemShopMask maskEnumValue;

        public BlockPersonelItemNode(NodeData data) : base(data)
        {
            // The mask is fixed when the node is built from its data and is not read from links at
            // run time.
            maskEnumValue = (ItemShopMask)data.GetInt("MaskEnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            CheckResources();
            End();
        }

        /// <summary>
        /// All seven keys are written on every run, so a flag missing from the mask resets any
        /// earlier block for that item to 0.
        /// </summary>
        void CheckResources()
        {
            CheckBlock(ItemShopMask.surgeon, "surgeon_block");
            CheckBlock(ItemShopMask.chemicalSpec, "chemicalSpec_block");
            CheckBlock(ItemShopMask.traumaSpec, "traumaSpec_block");
            CheckBlock(ItemShopMask.engineer, "engineer_block");
            CheckBlock(ItemShopMask.medic, "medic_block");
            CheckBlock(ItemShopMask.nurse, "nurse_block");
            CheckBlock(ItemShopMask.scout, "scout_block");
        }

        void CheckBlock(ItemShopMask item, string blockID)
        {
            // With a mask of 17, surgeon_block and medic_block become 1 and the other five keys
            // become 0.
            if ((maskEnumValue & item) > 0)
                TutorialManager.SetTutorialValue(blockID, 1);
            else
                TutorialManager.SetTutorialValue(blockID, 0);
        }

        #region action Node
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static Type MaskEnumPicker { get { return typeof(ItemShopMask); } }
        #endregion
        static bool EditorOnly { get { return true; } }
    }
}
