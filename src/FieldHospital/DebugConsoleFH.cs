/*
 * Extends the base debug console with this game's command sets, cheat names, a default macro,
 * camera lookup and click selection. A load-time hook creates a persistent "Console" object
 * carrying this component, so no scene has to place it.
 */
using FSM;
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class DebugConsoleFH : Base.DebugConsole
    {
        /// <summary>
        /// Handed to the base console through GetInitialCheats; some of these names are also
        /// chained into the "dbfast" macro.
        /// </summary>
        private static readonly string[] InitialCheats = new string[]
        {
            "opfast",
            "opforce",
            "opemer",
            "scforce",
            "scemer",
            "allres",
            "nokill",
            "superkill",
            "reeehab",
            "rushb",
            "iamspeed",
            "iwillshowyoutheworld",
            "stayawhileandlisten",
            "imadedis",
            "gustavethecyclone",
            "bobdabuilder",
            "forceisstronk",
            "snap",
            "sweetdreamsaremadeofcheese",
            "leavemealoan",
            "namnam",
            "powerupoverwhelming",
            "chatterbox",
            "talktome",
            "irollnat21",
            "imtheonewhoknocks",
            "allyourbasearebelongtous"
        };

        public override UnityEngine.Camera GameCamera
        {
            get
            {
                UnityEngine.Camera camera = RTSCamera.GameCamera;
                // RTSCamera's camera is preferred, and the base camera is used only while it is
                // null.
                if (camera == null)
                {
                    camera = base.GameCamera;
                }
                return camera;
            }
        }

        [RuntimeInitializeOnLoadMethod]
        private static void CreateConsole()
        {
            GameObject gameObject = new GameObject("Console");
            gameObject.AddComponent<DebugConsoleFH>();
            // DontDestroyOnLoad keeps the console and its state across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }

        protected override void InitializeCommands()
        {
            base.InitializeCommands();
            this.commands.Add(new FSM.DebugConsoleCommands(this));
            // FSM and FieldHospital each define a DebugConsoleCommands type, so each is named with
            // its namespace; base commands are added first.
            this.commands.Add(new global::FieldHospital.DebugConsoleCommands(this));
        }

        protected override string[] GetInitialCheats()
        {
            return InitialCheats;
        }

        public override void InitializeDefaultMacros()
        {
            base.InitializeDefaultMacros();
            // Adds eleven cheats to "dbfast" in order, only while PlayerPrefs has no "dbfast" key.
            if (!PlayerPrefs.HasKey("dbfast"))
            {
                base.OnCommand("MAdd dbfast gustavethecyclone");
                base.OnCommand("MAdd dbfast imadedis");
                base.OnCommand("MAdd dbfast bobdabuilder");
                base.OnCommand("MAdd dbfast forceisstronk");
                base.OnCommand("MAdd dbfast opfast");
                base.OnCommand("MAdd dbfast iamspeed");
                base.OnCommand("MAdd dbfast stayawhileandlisten");
                base.OnCommand("MAdd dbfast reeehab");
                base.OnCommand("MAdd dbfast rushb");
                base.OnCommand("MAdd dbfast snap");
                base.OnCommand("MAdd dbfast sweetdreamsaremadeofcheese");
            }
        }

        protected override void ProcessSelection(RaycastHit[] hits, int hitsCount)
        {
            GameObject objectToSelect = hits[0].transform.gameObject;
            Actor selectableActor = null;
            // Scans hits from last to first: an actor is taken if none is held yet, and an
            // ActorHuman replaces it, so the earliest-indexed human wins, else the last-indexed
            // other actor. E.g. hits [A, Human, B] picks Human; [A, B] picks B. With no actors
            // hits[0] is used, so at least one hit is assumed.
            for (int i = hitsCount - 1; i >= 0; i--)
            {
                Actor hitActor = hits[i].transform.GetComponent<Actor>();
                if (hitActor != null && (hitActor is ActorHuman || selectableActor == null))
                {
                    selectableActor = hitActor;
                }
            }
            if (selectableActor)
            {
                objectToSelect = selectableActor.gameObject;
            }
            // Clicking the object that is already selected deselects it.
            if (selected == objectToSelect)
            {
                Select(null);
                return;
            }
            Select(objectToSelect);
        }
    }
}
