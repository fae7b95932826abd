/*
 * Action node that reads eight per-day shipment figures from its inputs, passes them to
 * TrainController.ConfigureDailyShipments in a single call, and ends at once. It has no outputs
 * and keeps no state of its own.
 */
using FSM;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class ConfigureResourceShipmentsNode : ActionNode
	{
		private static string EditorType => "FSM.ActionNodeEditor";

		/// <summary>
		/// These connector names must match the strings passed to GetLinkedNumber in Begin.
		/// </summary>
		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("trainsPerDay", typeof(int)),
			new KeyValuePair<string, Type>("militaryDraftsPerDay", typeof(int)),
			new KeyValuePair<string, Type>("freightPerDay", typeof(int)),
			new KeyValuePair<string, Type>("foodPerDay", typeof(int)),
			new KeyValuePair<string, Type>("alcoholPerDay", typeof(int)),
			new KeyValuePair<string, Type>("physicalMedicinePerDay", typeof(int)),
			new KeyValuePair<string, Type>("chemicalMedicinePerDay", typeof(int)),
			new KeyValuePair<string, Type>("psychologicalMedicinePerDay", typeof(int))
		};

		public ConfigureResourceShipmentsNode(NodeData data)
			: base(data)
		{
		}

		public override void Begin()
		{
			base.Begin();
			// Each linked number is truncated to an int before use.
			int trainsPerDay = (int)GetLinkedNumber("trainsPerDay");
			int militaryDraftPerDay = (int)GetLinkedNumber("militaryDraftsPerDay");
			int freightPerDay = (int)GetLinkedNumber("freightPerDay");
			int foodPerDay = (int)GetLinkedNumber("foodPerDay");
			int alcoholPerDay = (int)GetLinkedNumber("alcoholPerDay");
			int physicalMedicinePerDay = (int)GetLinkedNumber("physicalMedicinePerDay");
			int chemicalMedicinePerDay = (int)GetLinkedNumber("chemicalMedicinePerDay");
			int psychologicalMedicinePerDay = (int)GetLinkedNumber("psychologicalMedicinePerDay");
			// The argument order differs from the connector order because trainsPerDay goes last.
			// When adding a resource, keep this call aligned with the parameter list of
			// ConfigureDailyShipments.
			TrainController.ConfigureDailyShipments(militaryDraftPerDay, freightPerDay, foodPerDay, alcoholPerDay, physicalMedicinePerDay, chemicalMedicinePerDay, psychologicalMedicinePerDay, trainsPerDay);
			End();
		}
	}
}
