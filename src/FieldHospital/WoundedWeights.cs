/*
 * Holds wound categories as name and integer-weight pairs, scaled by Actor.STAT_RESOLUTION. They
 * can be built with equal weights, from nine floats, or from serialized pairs, and Serialize
 * converts them back. GetRandom multiplies each stored weight by player 0's metadata value for
 * that name, or by 1 when asked, then picks a name by cumulative ranges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class WoundedWeights
	{
		private readonly KeyValuePair<string, int>[] woundWeights;

		public WoundedWeights()
		{
			// Every category gets weight 1.0 in fixed-point form, which is STAT_RESOLUTION itself.
			woundWeights = new KeyValuePair<string, int>[9];
			int factor = Actor.STAT_RESOLUTION;
			woundWeights[0] = new KeyValuePair<string, int>("physical_1", factor);
			woundWeights[1] = new KeyValuePair<string, int>("physical_2", factor);
			woundWeights[2] = new KeyValuePair<string, int>("physical_3", factor);
			woundWeights[3] = new KeyValuePair<string, int>("chemical_1", factor);
			woundWeights[4] = new KeyValuePair<string, int>("chemical_2", factor);
			woundWeights[5] = new KeyValuePair<string, int>("chemical_3", factor);
			woundWeights[6] = new KeyValuePair<string, int>("psychological_1", factor);
			woundWeights[7] = new KeyValuePair<string, int>("psychological_2", factor);
			woundWeights[8] = new KeyValuePair<string, int>("psychological_3", factor);
		}

		public WoundedWeights(float ph1, float ph2, float ph3, float ch1, float ch2, float ch3, float ps1, float ps2, float ps3)
		{
			woundWeights = new KeyValuePair<string, int>[9];
			int factor = Actor.STAT_RESOLUTION;
			// Float weights are scaled and truncated toward zero; for example, with a resolution
			// of 100, 0.257 becomes 25.
			woundWeights[0] = new KeyValuePair<string, int>("physical_1", (int)(ph1 * factor));
			woundWeights[1] = new KeyValuePair<string, int>("physical_2", (int)(ph2 * factor));
			woundWeights[2] = new KeyValuePair<string, int>("physical_3", (int)(ph3 * factor));
			woundWeights[3] = new KeyValuePair<string, int>("chemical_1", (int)(ch1 * factor));
			woundWeights[4] = new KeyValuePair<string, int>("chemical_2", (int)(ch2 * factor));
			woundWeights[5] = new KeyValuePair<string, int>("chemical_3", (int)(ch3 * factor));
			woundWeights[6] = new KeyValuePair<string, int>("psychological_1", (int)(ps1 * factor));
			woundWeights[7] = new KeyValuePair<string, int>("psychological_2", (int)(ps2 * factor));
			woundWeights[8] = new KeyValuePair<string, int>("psychological_3", (int)(ps3 * factor));
		}

		/// <summary>
		/// Keeps the given order and length, so arrays from Serialize round-trip unchanged.
		/// </summary>
		public WoundedWeights(Base.StringIntPair[] rawData)
		{
			woundWeights = new KeyValuePair<string, int>[rawData.Length];
			for (int i = 0; i < rawData.Length; i++)
			{
				woundWeights[i] = new KeyValuePair<string, int>(rawData[i].key, rawData[i].value);
			}
		}

		public Base.StringIntPair[] Serialize()
		{
			Base.StringIntPair[] outArray = new Base.StringIntPair[woundWeights.Length];
			for (int i = 0; i < woundWeights.Length; i++)
			{
				outArray[i] = new Base.StringIntPair(woundWeights[i].Key, woundWeights[i].Value);
			}

			return outArray;
		}

		public string GetRandom(bool localWeightsOnly)
		{
			PlayerAgent a = Base.PlayersManager.GetPlayerAgent(0) as PlayerAgent;
			// The total uses the same formula as the selection loop below, so the draw spans
			// exactly the combined ranges.
			float totalWeight = 0;
			foreach (var desc in woundWeights)
			{
				// Reads the player's metadata under the category name and turns it into a fraction
				// of STAT_RESOLUTION.
				float localWeight = localWeightsOnly ? 1 : (float)a.Metadata[desc.Key] / Actor.STAT_RESOLUTION; // local weight
				totalWeight += localWeight * desc.Value / Actor.STAT_RESOLUTION;
			}

			float randWeight = Random.Range(0f, totalWeight);

			float tempWeights = 0;
			foreach (var desc in woundWeights)
			{
				float localWeight = localWeightsOnly ? 1 : (float)a.Metadata[desc.Key] / Actor.STAT_RESOLUTION; // local weight
				float change = localWeight * desc.Value / Actor.STAT_RESOLUTION;
				// Each category owns the half-open range from tempWeights up to tempWeights +
				// change. For example, effective weights 1, 2 and 1 give ranges [0,1), [1,3) and
				// [3,4), so a draw of 2.5 picks the second.
				if (randWeight >= tempWeights && randWeight < tempWeights + change)
				{
					return desc.Key;
				}
				tempWeights += change;
			}

			// Reached when no range contains the draw, for example when every effective weight is
			// zero.
			return "";
		}
	}
}
