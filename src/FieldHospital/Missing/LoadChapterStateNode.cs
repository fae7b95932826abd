using System;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    // The counterpart of SaveChapterStateNode, the only caller ChapterSave.Load has: a chapter's graph loads the chapter
    // save named by "levelName" (the previous chapter) into the level it starts, then raises "loadFinished", or "loadFailed"
    // when there is no such save.
    public class LoadChapterStateNode : ActionNode, IEventNode
    {
        public LoadChapterStateNode(NodeData data)
            : base(data)
        {
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();
            _events["loadFinished"] = new List<Action>();
            _events["loadFailed"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();
            NodeThread.Current.SubscribeToEvent(Base.Events.Generic.SaveState.OnChapterLoad, this, () => OnLoadDone("loadFinished"));
            NodeThread.Current.SubscribeToEvent(Base.Events.Generic.SaveState.OnChapterLoadFailed, this, () => OnLoadDone("loadFailed"));
            ChapterSave.Load(GetLinkedString("levelName"));
        }

        private void OnLoadDone(string output)
        {
            NodeThread.Current.UnsubscribeFromEvent(Base.Events.Generic.SaveState.OnChapterLoad, this);
            NodeThread.Current.UnsubscribeFromEvent(Base.Events.Generic.SaveState.OnChapterLoadFailed, this);
            RaiseEvent(output);
            End();
        }

        // The node waits only while the chapter save it asked for loads: nothing of it is saved or restored.
        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
        }
    }
}
