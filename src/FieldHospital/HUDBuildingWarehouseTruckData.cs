/*
 * Fills one truck slot of the warehouse view: an idle panel when no truck is given, otherwise the
 * assigned region, a cargo list and an hour estimate. Refresh always shows the slot, and ToggleOFF
 * hides it. The estimate templates are cached as StringBuilders and rebuilt only when the language
 * changes, so each call only writes digits into them.
 */
using Base;

using UnityEngine;

using TMPro;

using System.Text;

// Attached to: BuildingPart_Warehouse_TruckParking/Truck[number]
namespace FieldHospital
{
	public class HUDBuildingWarehouseTruckData : MonoBehaviour
	{
		[SerializeField]
		private GameObject idleParent = null;
		[SerializeField]
		private GameObject workingParent = null;
		[SerializeField]
		private TMP_Text assignment = null;
		[SerializeField]
		private TextFormattable contents = null;
		[SerializeField]
		private TMP_Text eta = null;

		private StringBuilder timeBuilderSingle, timeBuilderDouble;
		private int builderMarkerSingle, builderMarkerDouble;
		private string _lastLanguage;

		public void Refresh(ActorVehicle truck, GlobalMapRegionSegment segment)
		{ 
			// The first '%' in each template marks where the digits go; the lookups and builders
			// are redone only on a language change.
			if(_lastLanguage != GameData.CurrentLanguage)
			{
				_lastLanguage = GameData.CurrentLanguage;

				string templateOnce = GameData.Lang["HUD_OperationEstimate1Number"];
				string templateTwice = GameData.Lang["HUD_OperationEstimate2Numbers"];

				builderMarkerSingle = templateOnce.IndexOf("%");
				builderMarkerDouble = templateTwice.IndexOf("%");

				timeBuilderSingle = new StringBuilder(templateOnce, templateOnce.Length);
				timeBuilderDouble = new StringBuilder(templateTwice, templateTwice.Length);
			}

			if(gameObject.activeSelf == false)
			{
				gameObject.SetActive(true);
			}
			
			if(truck == null)
			{
				// activeSelf is checked before each SetActive, so repeated refreshes don't toggle
				// objects that already match.
				if(idleParent.activeSelf == false)
				{
					idleParent.SetActive(true);
				}				
				if(workingParent.activeSelf)
				{
					workingParent.SetActive(false);
				}
			}
			else
			{
				if(idleParent.activeSelf)
				{
					idleParent.SetActive(false);
				}
				if(workingParent.activeSelf == false)
				{
					workingParent.SetActive(true);
				}

				assignment.SetText(GameData.Lang[segment.ParentRegion.name]);

				// Updating contents.
				var inventory = ObjectPool.GetFromGenericPool<System.Collections.Generic.Dictionary<string, double>>();
				truck.GetInventory(inventory, false);
				string output = "";

				foreach(var item in inventory)
				{
					// One line per resource: the amount cast to int, then an inline tag named by
					// ResourceToIconName.
					output += string.Format("{0} <#Resources_{1}>\n", (int)item.Value, ResourceToIconName(item.Key));
				}
				contents.SetText(output);

				// Updating ETA.
				// 24hrs by default when the truck has no depot behaviour.
				AIBehaviourGlobalMapDepot depotBehaviour = truck.GetCurrentBehaviour<AIBehaviourGlobalMapDepot>(false);
				int eta = depotBehaviour == null ? 24 : depotBehaviour.GetEstimatedRemainingTime;

				// Zero or negative hours show the less-than-an-hour text instead of a number.
				if(eta <= 0)
				{
					this.eta.SetText(GameData.Lang["HUD_OperationEstimateLessThan1Hr"]);
				}
				else
				{
					// One- and two-digit hours use separate templates, with digits written from
					// the marker on. For example, 15 fills marker and marker + 1 in the two-number
					// template.
					int digits = eta >= 10 ? 2 : 1;
					StringBuilder builder = eta >= 10 ? timeBuilderDouble : timeBuilderSingle;
					int marker = eta >= 10 ? builderMarkerDouble : builderMarkerSingle;

					TextUtility.FillIntToStringBuilder(builder, eta, marker, marker + digits - 1, false, ' ');
					this.eta.SetText(builder);
				}
			}
		}
		public void ToggleOFF()
		{
			if(gameObject.activeSelf)
			{
				gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Maps the five listed resource keys to icon names; any other key uses Freight.
		/// </summary>
		private string ResourceToIconName(string resource)
		{
			switch(resource)
			{
				case "food":
					return "Food";
				case "alcohol":
					return "Alcohol";
				case "physical_medicine":
					return "MedRed";
				case "chemical_medicine":
					return "MedGreen";
				case "psychological_medicine":
					return "MedBlue";
			}
			return "Freight";
		}
	}
}
