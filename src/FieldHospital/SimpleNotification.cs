/*
 * Wraps a CallbackParam and does nothing when its callback is invoked.
 */
using Base;

namespace FieldHospital
{
	public class SimpleNotification : ICommunicateCallback
	{
		public CallbackParam Param { get; private set; }
		public SimpleNotification(CallbackParam param)
		{
			this.Param = param;
		}

		public void OnCallback(string marker)
		{
		}
	}
}
