/*
 * Sets a 0 or 1 tutorial value for each of five resource item shop flags and ends immediately. The
 * mask is read once from node data. CheckResources passes each flag to CheckBlock, which writes
 * "<flag>_block" as 1 when the flag is set and as 0 when it is not.
 */
using Base;
using FSM;
using System;
using UnityEngine;

namespace FieldHospital
{
    public class BlockResourceItemNode : ActionNode
    {
        /// <summary>
        /// These are bit values; food | blueMed = 1 | 16 = 17.
        /// </summary>
        [Flags]
        public enum ItemShopMask
        {
            food = 1,
            alcohol = 1<<1,
            redMed = 1<<2,
            greenMed = 1<<3,
            blueMed = 1<<4
        }

        ItemShopMask maskEnumValue;

        public BlockResourceItemNode(NodeData data) : base(data)
        {
            maskEnumValue = (ItemShopMask)data.GetInt("MaskEnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            CheckResources();
            End();
        }

        /// <summary>
        /// All five keys are rewritten every time, so a flag absent from the mask clears any
        /// earlier block on that item.
        /// </summary>
        void CheckResources()
        {
            CheckBlock(ItemShopMask.food, "food_block");
            CheckBlock(ItemShopMask.alcohol, "alcohol_block");
            CheckBlock(ItemShopMask.redMed, "redMed_block");
            CheckBlock(ItemShopMask.greenMed, "greenMed_block");
            CheckBlock(ItemShopMask.blueMed, "blueMed_block");
        }

        void CheckBlock (ItemShopMask item, string blockID)
        {
            // With a mask of 12, redMed_block and greenMed_block become 1 and the other three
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
