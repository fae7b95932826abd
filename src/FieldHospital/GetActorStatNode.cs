/*
 * Value node that outputs one stat of a linked human actor as a number. The stat, health or
 * energy, is picked in the editor through the ActorStatType enum and stored as an int in the node
 * data. GetNumber returns the actor's matching percentage each time it is asked.
 */
using FSM;

namespace FieldHospital
{
    public enum ActorStatType
    {
        Health,
        Energy
    }

    public class GetActorStatNode : ValueNodeBase
    {
        private ActorStatType stat;

        public GetActorStatNode(NodeData data) : base(data)
        {
            // The saved integer is the enum's position: 0 is Health and 1 is Energy.
            stat = (ActorStatType)data.GetInt("EnumValue");
        }

        public override float GetNumber(string name = "")
        {
            var actor = GetLinkedObject("actor") as ActorHuman;
            float value;

            // Without a linked human actor the output is 0.
            if (actor == null)
                return 0f;

            // Any value other than Energy, including an out-of-range saved int, reads health.
            if (stat == ActorStatType.Energy)
                value = actor.EnergyPercentage;
            else
                value = actor.HealthPercentage;


            return value;
        }

        #region Editor Interface

        static string EditorType => "FSM.ValueNodeEditorBase";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(ActorHuman)));
                return result;
            }
        }

        /// <summary>
        /// GetNumber ignores its name argument, so this single output is the only value the node
        /// gives.
        /// </summary>
        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> OutConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("value", typeof(float)));
                return result;
            }
        }

        static bool EditorOnly => true;
        static System.Type EnumPicker => typeof(ActorStatType);

        static bool SimpleConnectors => true;

        #endregion Editor Interface
    }
}
