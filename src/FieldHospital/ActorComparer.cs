/*
 * Orders actors for meals: null actors last, then non-starving before starving and non-hungry
 * before hungry, then by ascending unit weight.
 */
using System;
using System.Collections.Generic;
using static Base.GameData;
using UnityEngine;

namespace FieldHospital {
	public class ActorComparer : IComparer<ActorHuman> {
		public int Compare(ActorHuman actor1, ActorHuman actor2) {
			if(!actor1)
				return 1;
			if(!actor2)
				return -1;
		
			bool actor1Starved = actor1.HasState("starvation");
			bool actor2Starved = actor2.HasState("starvation");
			if(actor1Starved || actor2Starved) {
				if (actor1Starved != actor2Starved) {
					if (actor1Starved)
						return 1;
					return -1;
				}
			}

			bool actor1Hungry = actor1.HasState("hunger");
			bool actor2Hungry = actor2.HasState("hunger");
			if (actor1Hungry || actor2Hungry) {
				if (actor1Hungry != actor2Hungry) {
					if (actor1Hungry)
						return 1;
					return -1;
				}
			}
			
			float weight1 = Units[actor1.Job].unit_weight_float;
			float weight2 = Units[actor2.Job].unit_weight_float;
			
			// Equal weights are broken by job: others come first, then engineers, medics, nurses
			// and doctors; two actors with none of these jobs compare equal.
			if (Math.Abs(weight1 - weight2) < float.Epsilon) {
				if (actor1.IsJob("doctor") != actor2.IsJob("doctor"))
					return actor1.IsJob("doctor") ? 1 : -1;
				if (actor1.IsJob("nurse") != actor2.IsJob("nurse"))
					return actor1.IsJob("nurse") ? 1 : -1;
				if (actor1.IsJob("medic") != actor2.IsJob("medic"))
					return actor1.IsJob("medic") ? 1 : -1;
				if (actor1.IsJob("engineer") != actor2.IsJob("engineer"))
					return actor1.IsJob("engineer") ? 1 : -1;
				return 0;
			}
			
			return weight1.CompareTo(weight2);
		}
	}
}
