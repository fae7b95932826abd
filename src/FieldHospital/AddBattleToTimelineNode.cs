/*
 * Schedules a battle on the HUD timeline and keeps its parameters in node storage so they survive
 * a save. Begin reads five linked numbers and saves them under keys built from the node's Name. It
 * then creates the timeline marker, registers the node for rare ticking and calls End. RareTick
 * polls the stored date and deregisters the node once the game date reaches it. After a load,
 * OnGameLoaded rebuilds the same marker from the stored values.
 */
using Base;
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class AddBattleToTimelineNode : ActionNode, IRareTickableNode
    {
        /// <summary>
        /// Storage keys are prefixed with the node's Name so that several instances in one graph
        /// keep separate values; a node named "Battle1" saves its date under "Battle1_date".
        /// </summary>
        string dateHash;
        string cpMinHash;
        string cpLowHash;
        string cpHighHash;
        string affectedHighHash;

        public AddBattleToTimelineNode(NodeData data) : base(data)
        {
            dateHash = Name + "_date";
            cpMinHash = Name + "_cpMin";
            cpLowHash = Name + "_cpLow";
            cpHighHash = Name + "_cpHigh";
            affectedHighHash = Name + "_affectedHigh";
        }
        public override void Begin()
        {
            base.Begin();

            // Each linked number is cast to int, which drops any fraction; a date of 12.7 is
            // stored and compared as 12.
            int cpMin = (int)GetLinkedNumber("CPMin");
            int cpLow = (int)GetLinkedNumber("CPLow");
            int cpHigh = (int)GetLinkedNumber("CPHigh");
            int affectedHigh = (int)GetLinkedNumber("affectedHigh");
            int date = (int)GetLinkedNumber("date");

            Save(date, dateHash);
            WoundUtility.AttackInstance attack = new WoundUtility.AttackInstance(cpMin, cpLow, cpHigh, affectedHigh);

            // The values saved are read back from the AttackInstance rather than taken from the
            // raw inputs, so OnGameLoaded rebuilds exactly what the constructor produced.
            Save(attack.cpMin, cpMinHash);
            Save(attack.cpLow, cpLowHash);
            Save(attack.cpHigh, cpHighHash);
            Save(attack.affectedHigh, affectedHighHash);


            MonoSingleton<HUDTimeline>.Instance.CreateBattleMarker(date, attack);
            // Rare ticking is registered before End, so RareTick keeps being polled after this
            // node has finished.
            NodeThread.Current.StartRareTicking(this);
            End();
        }
        public void RareTick()
        {
            Load(out int date, dateHash);
            // Uses >= so a date already reached still stops ticking; with FullDate 12 and a stored
            // 12, the node deregisters on its first tick and does nothing else.
            if(DayTimeController.FullDate >= date)
            {
                NodeThread.Current.StopRareTicking(this);
            }
        }
        #region ISaveable implementation
        /// <summary>
        /// Left empty because Begin has already written every value that OnGameLoaded needs.
        /// </summary>
        public void OnGameSave()
        {
        }

        /// <summary>
        /// Begin is the only other place that creates the marker, so a loaded game has to recreate
        /// it here from the saved values.
        /// </summary>
        public void OnGameLoaded()
        {
            Load(out int date, dateHash);
            Load(out int cpMin, cpMinHash);
            Load(out int cpLow, cpLowHash);
            Load(out int cpHigh, cpHighHash);
            Load(out int affectedHigh, affectedHighHash);
            WoundUtility.AttackInstance attack = new WoundUtility.AttackInstance(cpMin, cpLow, cpHigh, affectedHigh);

            MonoSingleton<HUDTimeline>.Instance.CreateBattleMarker(date, attack);
        }
        #endregion

        #region Action Node
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        /// <summary>
        /// The "date" port is declared as float, but Begin truncates it to int.
        /// </summary>
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("date", typeof(float)));
                list.Add(new KeyValuePair<string, Type>("CPMin", typeof(int)));
                list.Add(new KeyValuePair<string, Type>("CPLow", typeof(int)));
                list.Add(new KeyValuePair<string, Type>("CPHigh", typeof(int)));
                list.Add(new KeyValuePair<string, Type>("affectedHigh", typeof(int)));
                return list;
            }
        }
        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("marker", typeof(HUDTimelineMarker)));
                return list;
            }
        }
        #endregion
    }
}
