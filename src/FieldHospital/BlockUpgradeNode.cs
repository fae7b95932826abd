/*
 * Blocks or unlocks upgrades by writing state values into player 0's metadata, with one entry per
 * key in the upgrades data sheet. The mode is fixed from node data. Begin reads the linked
 * "upgrade" key and CheckBlocks sends it to one of three helpers: all keys, only the matching key,
 * or every key except it. Block modes write 2 and unlock modes write 0. An entry that already
 * holds 1 is always kept at 1, so neither block nor unlock changes it.
 */
using Base;
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class BlockUpgradeNode : ActionNode
    {
        public enum BockType
        {
            BlockAll,
            BlockThisOne,
            BlockAllExpectOne,
            UnlockAll,
            UnlockThisOne,
            UnlockAllExpectOne 
        }

        /// <summary>
        /// The mode is read once from node data, and its int value follows the order of BockType: 0
        /// is BlockAll and 5 is UnlockAllExpectOne.
        /// </summary>
        BockType enumValue;

        public BlockUpgradeNode(NodeData data) : base(data)
        {
            enumValue = (BockType)data.GetInt("EnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            // The upgrade key is read in every mode, but BlockAll and UnlockAll ignore it.
            string upgradeKey = GetLinkedString("upgrade");
            CheckBlocks(upgradeKey);
            End();
        }

        void CheckBlocks(string upgradeKey)
        {
            // Each unlock mode reuses the matching block helper with isBlock false, so the two
            // modes in a pair differ only in the value they write.
            switch (enumValue)
            {
                case BockType.BlockAll:
                    BlockAll(true);
                    break;
                case BockType.BlockThisOne:
                    BlockThisOne(upgradeKey, true);
                    break;
                case BockType.BlockAllExpectOne:
                    BlockAllExpectOne(upgradeKey, true);
                    break;
                case BockType.UnlockAll:
                    BlockAll(false);
                    break;
                case BockType.UnlockThisOne:
                    BlockThisOne(upgradeKey, false);
                    break;
                case BockType.UnlockAllExpectOne:
                    BlockAllExpectOne(upgradeKey, false);
                    break;
            }
        }

        /// <summary>
        /// With isBlock true, metadata values 0, 1 and 2 become 2, 1 and 2; with isBlock false they
        /// become 0, 1 and 0.
        /// </summary>
        void BlockAll(bool isBlock)
        {
            // The helpers assume that agent 0 is a PlayerGameAgent; with any other type the as
            // cast gives null.
            PlayerGameAgent agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            int blockState = isBlock ? 2 : 0;
            foreach (string predefinedPopup in PredefinedPopupArray)
                agent.Metadata[predefinedPopup] = agent.Metadata[predefinedPopup] == 1 ? 1 : blockState;
        }

        /// <summary>
        /// The loop stops at the first key that matches; if upgradeKey matches no key, no metadata
        /// is changed.
        /// </summary>
        void BlockThisOne(string upgradeKey, bool isBlock)
        {
            PlayerGameAgent agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            int blockState = isBlock ? 2 : 0;
            foreach (string predefinedPopup in PredefinedPopupArray)
                if (predefinedPopup == upgradeKey)
                {
                    agent.Metadata[predefinedPopup] = agent.Metadata[predefinedPopup] == 1 ? 1 : blockState;
                    break;
                }
        }

        /// <summary>
        /// Every key except upgradeKey is written, so a key that matches nothing makes this behave
        /// the same as BlockAll.
        /// </summary>
        void BlockAllExpectOne(string upgradeKey, bool isBlock)
        {
            PlayerGameAgent agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            int blockState = isBlock ? 2 : 0;
            foreach (string predefinedPopup in PredefinedPopupArray)
                if (predefinedPopup != upgradeKey)
                {
                    agent.Metadata[predefinedPopup] = agent.Metadata[predefinedPopup] == 1 ? 1 : blockState;
                }
        }

        /// <summary>
        /// Every access reads the key list again from the upgrades data sheet.
        /// </summary>
        static string[] PredefinedPopupArray { get { return ((GameData.DataSheetBase<GameData.DataRow_Upgrades>)GameData.Upgrades).Keys; } }

        #region action Node
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("upgrade", typeof(string)));
                return list;
            }
        }
        static Type EnumPicker { get { return typeof(BockType); } }
        #endregion
        static bool EditorOnly { get { return true; } }
    }
}
