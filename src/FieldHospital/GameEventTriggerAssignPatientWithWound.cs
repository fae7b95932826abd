/*
 * Counts soldiers entering the admission tent whose first healable state is of the configured
 * wound category, optionally only VIPs. The "wound" setting is read as an int and cast to Injury.
 * CheckWound compares it with the type field of the Injuries entry for that state.
 */
using Base;
using static Base.GameData;
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    public class GameEventTriggerAssignPatientWithWound : GameEventTrigger
    {
        /// <summary>
        /// Values follow the integer "wound" setting: 0 physical, 1 chemical, 2 psychological.
        /// </summary>
        private enum Injury
        {
            physical =0,
            chemical,
            psychological,
        }

        private Injury  injury;
        private bool    onlyVIP;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.AssignPatientWithWound;

        protected override void InitializeInner(ITriggerSource source)
        {
            injury = (Injury)source.GetInt("wound");
            onlyVIP = source.GetBool("onlyVIP");
            Events.ActorsHolder.OnEnter += OnActorEnter;
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.ActorsHolder.OnEnter -= OnActorEnter;
        }

        private void OnActorEnter(ActorHolder holder, ActorHuman human)
        {
            // Entries into other holders are dropped, as are non-soldiers and, with onlyVIP,
            // humans whose vip is below 1.
            if(holder.Building == null || !holder.Building.IsType("admission_tent"))
                return;
            if(!human.IsJob("soldier"))
                return;
            if(onlyVIP && human.GetParam("vip") < 1)
                return;

            if(CheckWound(human))
                ChangeProgress(1);
        }

        private bool CheckWound(ActorHuman human)
        {
            // Only the first healable state is checked, so a patient whose second wound matches is
            // not counted; no healable state means no count.
            var firstInjury = human.GetFirstHealableState();
            if(firstInjury == null)
                return false;

            var data = Injuries[firstInjury.StateID];
            switch (injury)
            {
                case Injury.physical: if(data.type == "physical") return true; break;
                case Injury.chemical: if(data.type == "chemical") return true; break;
                case Injury.psychological: if(data.type == "psychological") return true; break;
                // A wound value outside 0 to 2 never matches.
                default: return false;
            }
            return false;
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("wound", typeof(Injury)));
                list.Add(new KeyValuePair<string, Type>("onlyVIP", typeof(bool)));
                return list;
            }
        }
    }
}
