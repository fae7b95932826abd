/*
 * Action node that starts a chapter save for a linked level name and raises saveFinished when
 * OnChapterSave reports that the save is done. The subscription is made before ChapterSave.Save is
 * called, so a completion raised during that call is still caught. The node ends in Begin, and the
 * subscription stays in place to deliver the later event.
 */
using System;
using System.Collections.Generic;
using Base;
using static Base.GameData;
using Base.UI;
using FSM;
using UnityEngine;
using UnityEngine.UI;
using GameData = Base.GameData;

namespace FieldHospital
{
    public class SaveChapterStateNode :
        FSM.ActionNode,
        FSM.IEventNode
    {
        public SaveChapterStateNode(NodeData data)
            : base(data)
        {

        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // This key matches the OutConnectors name and the string passed to RaiseEvent in
            // OnLevelSaved.
            _events["saveFinished"] = new System.Collections.Generic.List<System.Action>();
        }
        
        public override void Begin()
        {
            base.Begin();
            NodeThread.Current.SubscribeToEvent(Base.Events.Generic.SaveState.OnChapterSave, this, OnLevelSaved);
            ChapterSave.Save(GetLinkedString("levelName"));
            End();
        }
        
        void OnLevelSaved()
        {
            // Removes both a directly attached handler and the node-thread subscription, so later
            // chapter saves do not raise saveFinished again.
            Base.Events.Generic.SaveState.OnChapterSave -= OnLevelSaved;
            NodeThread.Current.UnsubscribeFromEvent(Base.Events.Generic.SaveState.OnChapterSave, this);
            // Raised after End has already run in Begin, so this event only drives whatever is
            // wired to saveFinished.
            RaiseEvent("saveFinished");
        }
        
        public void OnGameSave()
        {
            
        }
        public void OnGameLoaded()
        {
            
        }

        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // levelName is the key Begin reads for ChapterSave.Save.
                list.Add(new KeyValuePair<string, Type>("levelName", typeof(string)));
                return list;
            }
        }

        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("saveFinished", typeof(Action)));
                return list;
            }
        }
    }
}
