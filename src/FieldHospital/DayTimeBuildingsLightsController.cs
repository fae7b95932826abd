/*
 * Switches the emissive lights of all child buildings on at night and off again later, one
 * building at a time at random intervals. Start collects the children, sets their state at once
 * from IsDay and subscribes to time-of-day changes. Turning on also subscribes a per-minute check
 * so that the switch-off time is caught. Each switch queues every building in _lightsToUpdate, and
 * Update drains that list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital;

public class DayTimeBuildingsLightsController : MonoBehaviour
{
	[SerializeField]
	private Color _emissiveColor = Color.white;

	[SerializeField]
	private int _baseRandomFactor = 20;

	private List<DayTimeBuildingLights> _lightsToUpdate = new List<DayTimeBuildingLights>();

	private DayTimeBuildingLights[] _managedBuildings;

	private bool _lightsOn;

	private bool _updateInProgress;

	private int _randomFactor;

	private int _randomIndex;

	private void Start()
	{
		_managedBuildings = GetComponentsInChildren<DayTimeBuildingLights>();
		_randomFactor = _baseRandomFactor;
		InitializeLights();
		Events.Gameplay.Time.OnTimeOfDayChange += CheckLights;
	}

	private void InitializeLights()
	{
		if (_managedBuildings.Length != 0)
		{
			if (!DayTimeController.IsDay)
			{
				UpdateAllBuildings(_emissiveColor);
				_lightsOn = true;
			}
			else if (DayTimeController.IsDay)
			{
				UpdateAllBuildings(Color.black);
				_lightsOn = false;
			}
		}
	}

	private void OnDestroy()
	{
		// Removes both subscriptions, because the per-minute handler may still be attached if the
		// lights were on.
		Events.Gameplay.Time.OnTimeOfDayChange -= CheckLights;
		Events.Gameplay.Time.OnMinutePass -= CheckLights;
	}

	private void CheckLights()
	{
		if (_managedBuildings.Length == 0)
		{
			return;
		}
		if (!_lightsOn && !DayTimeController.IsDay)
		{
			for (int i = 0; i < _managedBuildings.Length; i++)
			{
				_lightsToUpdate.Add(_managedBuildings[i]);
			}
			_lightsOn = true;
			_updateInProgress = true;
			Events.Gameplay.Time.OnMinutePass += CheckLights;
		}
		else if (_lightsOn && (DayTimeController.Time_0_24 >= 23f || DayTimeController.Time_0_24 <= 1f || DayTimeController.IsDay))
		{
			Events.Gameplay.Time.OnMinutePass -= CheckLights;
			for (int j = 0; j < _managedBuildings.Length; j++)
			{
				_lightsToUpdate.Add(_managedBuildings[j]);
			}
			_lightsOn = false;
			_updateInProgress = true;
		}
	}

	/// <summary>
	/// An overload that matches the OnMinutePass signature and ignores its arguments.
	/// </summary>
	private void CheckLights(int hour, int min)
	{
		CheckLights();
	}

	private void UpdateAllBuildings(Color color)
	{
		for (int i = 0; i < _managedBuildings.Length; i++)
		{
			_managedBuildings[i].UpdateEmissive(color);
		}
	}

	private void Update()
	{
		if (!_updateInProgress)
		{
			return;
		}
		// A draw at or past Count is a miss that shrinks the factor, so the hit chance rises each
		// frame until a building is picked. For example, with 10 pending and factor 20 the chance
		// is 10/30, and after one miss it is 10/29. Once the factor reaches 0 every draw hits, so
		// it never goes negative.
		_randomIndex = Random.Range(0, _lightsToUpdate.Count + _randomFactor);
		if (_randomIndex < _lightsToUpdate.Count)
		{
			DayTimeBuildingLights dayTimeBuildingLights = _lightsToUpdate[_randomIndex];
			if (_lightsOn && !dayTimeBuildingLights.IsOn)
			{
				dayTimeBuildingLights.UpdateEmissive(_emissiveColor);
			}
			else if (dayTimeBuildingLights.IsOn)
			{
				dayTimeBuildingLights.UpdateEmissive(Color.black);
			}
			// The processed building leaves the queue and the delay resets, so the next switch
			// again waits a random number of frames.
			_lightsToUpdate.RemoveAt(_randomIndex);
			_randomFactor = _baseRandomFactor;
			if (_lightsToUpdate.Count <= 0)
			{
				_updateInProgress = false;
			}
		}
		else
		{
			_randomFactor--;
		}
	}
}
