/*
 * Changes a linked squad's DogsCount parameter by adding the count input or replacing the
 * parameter with it, as the stored mode decides, and keeps the result between zero and the
 * configured scouting maximum.
 */
using System.Collections.Generic;
using System;
using Base;
using FSM;

namespace FieldHospital
{
    public class SetSquadDogCountNode : ActionNode
    {
        private enum Mode
        {
            Modify,
            Set
        }

        private Mode enumValue;

        public SetSquadDogCountNode(NodeData data) : base(data)
        {
            // The stored integer is cast directly, so 0 means Modify and 1 means Set.
            enumValue = (Mode)data.GetInt("EnumValue");
        }

        public override void Begin()
        {
            base.Begin();
            Actor squad = GetLinkedObject("squad") as Actor;
            // The float input is truncated toward zero, so 2.9 gives 2 and -1.5 gives -1.
            int count = (int)GetLinkedNumber("count");

            if (squad)
            {
                int maxDogCount = GameData.Etc.scouting.max_dog_count_int;
                int oldDogCount = (int)squad.GetParam("DogsCount");
                int newDogCount = oldDogCount;

                if (enumValue == Mode.Modify)
                {
                    newDogCount += count;
                } else
                {
                    newDogCount = count;
                }


                // Clamping keeps the result in range: 2 dogs modified by -5 gives -3, which is
                // stored as 0.
                newDogCount = UnityEngine.Mathf.Clamp(newDogCount, 0, maxDogCount);

                // The modifier is written only when the count actually changes.
                if (newDogCount != oldDogCount)
                {
                    squad.SetParamModifier("DogsCount", newDogCount);
                }
            }

            End();
        }

        static string EditorType => "FSM.ActionNodeEditor";


        static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>() 
        {
            new KeyValuePair<string, Type>("squad", typeof(Actor)),
            new KeyValuePair<string, Type>("count", typeof(float))
        };

        static Type EnumPicker => typeof(Mode);
    }
}
