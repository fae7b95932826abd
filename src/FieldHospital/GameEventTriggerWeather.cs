/*
 * Completes when the map weather equals a named weather for as long as the timer from the
 * time-counter base requires. A snapshot is registered when the matching weather is current at
 * initialization or when it arrives. Any change to a different weather resets the snapshots.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
	public class GameEventTriggerWeather : GameEventTriggerTimeCounter
	{
		private string weather;
		public override GameEvent.TriggerType EnumType { get { return GameEvent.TriggerType.Weather; } }
		protected override bool FinishWhenTimerPasses => true;
		protected override void InitializeInner(GameEventTrigger.ITriggerSource source)
		{
			base.InitializeInner(source);
			this.weather = source.GetString("weather");
			// Checks the current weather at initialization, so a trigger created during the
			// matching weather starts counting at once.
			if (Base.MonoSingleton<DayTimeController>.Instance.CurrentWeather == this.weather)
			{
				RegisterSnapshot();
			}
			Events.Gameplay.Map.OnWeatherChanged += OnWeatherChanged;
		}

		public override void Dispose()
		{
			base.Dispose();
			Events.Gameplay.Map.OnWeatherChanged -= OnWeatherChanged;
		}

		private void OnWeatherChanged(string weather)
		{
			// Any other weather cancels the running count, so the timer needs an unbroken stretch
			// of the matching weather.
			if (this.weather != weather)
			{
				ResetSnapshots();
				return;
			}
			RegisterSnapshot();
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> inConnectors = new List<KeyValuePair<string, Type>>();
				inConnectors.Add(new KeyValuePair<string, Type>("timer", typeof(int)));
				inConnectors.Add(new KeyValuePair<string, Type>("weather", typeof(string)));
				return inConnectors;
			}
		}
	}
}
