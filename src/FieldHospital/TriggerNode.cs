/*
 * A value node carrying a trigger type read from its data; GetObject returns the node itself,
 * which QuestNode gathers as conditions.
 */
using FSM;

namespace FieldHospital
{
	public class TriggerNode : ValueNodeBase
	{
		public GameEvent.TriggerType TriggerType;

		protected override bool AutoCacheLinkedData
		{
			get
			{
				return true;
			}
		}

		public TriggerNode(NodeData data)
			: base(data)
		{
			TriggerType = (GameEvent.TriggerType)data.GetInt("TriggerType");
		}

		public override object GetObject(string name = "")
		{
			return this;
		}
	}
}
