/*
 * Records a resource amount stamped with the full in-game date when created, and converts it to
 * and from the semicolon-separated form "resource;amount;time".
 */
using System;
using System.Runtime.CompilerServices;

namespace FieldHospital
{
	public readonly struct ResourceEvent
	{
		public ResourceEvent(string resource, int amount)
		{
			this.resource = resource;
			this.amount = amount;
			this.time = DayTimeController.FullDate;
		}

		public string ToSerializableString()
		{
			return this.resource + ";" + this.amount.ToString() + ";" + this.time.ToString();
		}
		/// <summary>
		/// Any input that does not split into exactly three fields, including a resource name that
		/// contains a semicolon, produces an empty resource with zero amount and time. Non-numeric
		/// amount or time fields make int.Parse throw.
		/// </summary>
		public ResourceEvent(string serializedString)
		{
			string[] fields = serializedString.Split(';', StringSplitOptions.None);
			if (fields.Length != 3)
			{
				this.resource = "";
				this.amount = 0;
				this.time = 0;
				return;
			}
			this.resource = fields[0];
			this.amount = int.Parse(fields[1]);
			this.time = int.Parse(fields[2]);
		}

		public readonly string resource;

		public readonly int amount;

		public readonly int time;
	}
}
