/*
 * Action node for a state-machine graph that, when started, reads an actor, an item name and a
 * count from its linked inputs, adds that many items to the actor's inventory, and ends at once.
 * The editor section declares the three input connectors that Begin reads.
 */
using FSM;

namespace FieldHospital
{
    public class AddItemToInventoryNode : ActionNode
    {
        public AddItemToInventoryNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();

            var actor = GetLinkedObject("actor") as ActorHuman;
            var medicineType = GetLinkedString("resource");
            // The int cast truncates toward zero, so a linked count of 2.9 becomes 2.
            var medicineCount = (int)GetLinkedNumber("count");

            // Validate:
            if (actor)
            {
                actor.AddItemToInventory(medicineType, medicineCount);
            }
            // End runs whether or not an actor was linked, so the graph moves on in both cases.
            End();
        }

        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(Actor)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("resource", typeof(string)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("count", typeof(float)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
