/*
 * Adjusts a linked squad's ScoutsCount parameter by adding the count input or overwriting the
 * parameter with that input, chosen by the mode saved on the node. The result is limited to the
 * range from zero to the scouting scout maximum, and with no squad linked the node just ends.
 */
using System;
using Base;
using FSM;
using System.Collections.Generic;

namespace FieldHospital
{
    public class SetSquadScoutCountNode : ActionNode
    {
        private enum Mode
        {
            Modify,
            Set
        }

        private Mode enumValue;

        public SetSquadScoutCountNode(NodeData data) : base(data)
        {
            // The stored integer maps onto the enum order: 0 is Modify and 1 is Set.
            enumValue = (Mode)data.GetInt("EnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            Actor squad = GetLinkedObject("squad") as Actor;
            int count = (int)GetLinkedNumber("count");

            if (squad)
            {
                int maxScoutCount = GameData.Etc.scouting.max_scout_count_int;

                int oldScoutCount = (int)squad.GetParam("ScoutsCount");
                int newScoutCount = oldScoutCount;
                
                if (enumValue == Mode.Modify)
                {
                    newScoutCount += count;
                }
                else
                {
                    newScoutCount = count;
                }

                // With a maximum of 3, Set with a count of 5 clamps to 3; if the squad already had
                // 3, nothing is written.
                newScoutCount = UnityEngine.Mathf.Clamp(newScoutCount, 0, maxScoutCount);

                if (newScoutCount != oldScoutCount)
                {
                    squad.SetParamModifier("ScoutsCount", newScoutCount);
                }
            }

            End();
        }

        static string EditorType => "FSM.ActionNodeEditor";


        /// <summary>
        /// Declares the squad and count input connectors with their expected types; count arrives
        /// as a float and Begin casts it to int.
        /// </summary>
        static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("squad", typeof(Actor)),
            new KeyValuePair<string, Type>("count", typeof(float))
        };


        static Type EnumPicker => typeof(Mode);
    }
}
