/*
 * Value node that reports how many items of a named resource a linked human actor carries, as a
 * float on its 'count' output. It reads the actor and the resource name from its inputs on every
 * GetNumber call, so the value follows the actor's current inventory.
 */
using FSM;
using System.Collections.Generic;


namespace FieldHospital
{
    public class GetCarriedItemCountNode : ValueNodeBase
    {
        public GetCarriedItemCountNode(NodeData data) : base(data)
        {
        }

        public override float GetNumber(string name = "")
        {
            // The editor accepts any Actor here, but only an ActorHuman passes this cast; any
            // other actor gives a count of 0.
            var actor = GetLinkedObject("actor") as ActorHuman;
            var resourceName = GetLinkedString("resource");
            
            if (actor)
                return (float)actor.GetCarriedItemCount(resourceName);

            // Returned when no human actor is linked, so a missing actor reads as carrying
            // nothing.
            return 0f;
        }

        #region Editor Interface

        static string EditorType => "FSM.ValueNodeEditorBase";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(Actor)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("resource", typeof(string)));
                return result;
            }
        }

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> OutConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("count", typeof(float)));
                return result;
            }
        }

        static bool SimpleConnectors => true;
        #endregion Editor Interface
    }
}
