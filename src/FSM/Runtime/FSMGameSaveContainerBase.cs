/*
 * Turns the FSM's runtime state into a flat list of Data elements and rebuilds it from them.
 * GatherData writes one TempData element, then for each running thread a thread element and one
 * element per node that has status bits or saved values. SetData is a coroutine that restores the
 * elements in stages: first TempData, then (once references can be resolved) threads and plain
 * values, then (once custom data is ready) objects and node status, and finally the nodes' load
 * hooks. Derived classes supply the node lookup table and the encoding of game objects into
 * strings or ints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FSM
{
    // Saves the running threads (what each node saved, which nodes tick, wait or listen, the thread variables) and TempData.
    // The game's container turns its own objects (actors, splines) into strings and back.
    public abstract class FSMGameSaveContainerBase : GameSaveContainer<FSMGameSaveContainerBase.Data, FSMGameSaveContainerBase.StagePart>
    {
        /// <summary>
        /// The load stages in order; the two Complete properties compare Stage against this order,
        /// so callers can poll how far SetData has got.
        /// </summary>
        public enum StagePart
        {
            OutsideDataSetting,
            ThreadDependancies,
            Finished
        }

        /// <summary>
        /// These are bit flags OR-ed into Data.st, so one node can hold several. For example, a
        /// ticking node that also waits stores 1 | 4 = 5.
        /// </summary>
        private const int TICKING = 1;
        private const int RARE_TICKING = 2;
        private const int WAITING = 4;
        private const int LISTENING = 8;
        private const int ON_END = 16;
        private const int AUTO_COLLECT = 32;
        /// <summary>
        /// This thread id marks the single element that carries TempData rather than a thread.
        /// </summary>
        private const int TEMP_DATA_THREAD = -1;

        // One element per thread (nod "") with its variables, one per node of a thread with the node's state, and one for TempData.
        [Serializable]
        public class Data
        {
            /// <summary>
            /// This is the thread id shared by a thread's element and all of its nodes' elements.
            /// </summary>
            public int thr;
            /// <summary>
            /// This is the node's SerializationPath, or "" for the thread's own element and for the
            /// TempData element.
            /// </summary>
            public string nod;
            /// <summary>
            /// Holds the status bits: AUTO_COLLECT on a thread element, and the TICKING to ON_END
            /// bits on a node element.
            /// </summary>
            public int st;
            /// <summary>
            /// Holds the text from thread.ToString(), which is handed back to SetGraphName on load.
            /// </summary>
            public string grp;
            /// <summary>
            /// Holds strings, numbers, flags and vectors as key/text pairs. Numbers use
            /// SerializationHelper, flags use "1" or "0", and vectors use "x,y,z".
            /// </summary>
            public StringStringPair[] str;
            public StringStringPair[] num;
            public StringStringPair[] flg;
            public StringStringPair[] vec;
            /// <summary>
            /// lst holds lists encoded by TrySerializeList. cst and cin hold the other objects,
            /// encoded by the derived class as strings or ints.
            /// </summary>
            public StringStringPair[] lst;
            public StringStringPair[] cst;
            public StringIntPair[] cin;
        }

        /// <summary>
        /// SetData clears this table before calling ProcessNodeReferences and then finds saved
        /// nodes in it by SerializationPath, so it must be filled with every node path that may
        /// appear in the save.
        /// </summary>
        protected Dictionary<string, Node> _nodeReferences = new Dictionary<string, Node>();
        /// <summary>
        /// Holds the index of the element being restored during the object/status pass; it is -1
        /// outside that pass.
        /// </summary>
        protected int _lastIDChecked = -1;

        public bool OusideDataSettingStageComplete { get { return Stage > StagePart.OutsideDataSetting; } }
        public bool ThreadDependanciesStageComplete { get { return Stage > StagePart.ThreadDependancies; } }

        protected virtual bool IsCustomDataReady { get { return true; } }
        protected virtual bool IsReadyForReferenceDeserialization { get { return true; } }

        protected abstract object DecodeCustomDataString(string data);
        protected abstract object DecodeCustomDataInt(int data);
        protected abstract StringStringPair[] ProcessCustomDataStrings(Dictionary<string, object> data);
        protected abstract StringIntPair[] ProcessCustomDataInts(Dictionary<string, object> data);
        protected abstract void ProcessNodeReferences();

        // Lists of strings and numbers; the game adds its own list types.
        protected virtual bool TrySerializeList(IList list, out string rawData)
        {
            if (list is List<string> strings)
            {
                rawData = "LSTR::" + string.Join("\u001f", strings);
                return true;
            }
            if (list is List<float> numbers)
            {
                // Numbers are each written with SerializationHelper.SerializeFloat and joined with
                // '_', after an "LNUM::" tag.
                string[] parts = new string[numbers.Count];
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = SerializationHelper.SerializeFloat(numbers[i]);
                }
                rawData = "LNUM::" + string.Join("_", parts);
                return true;
            }
            // Returning false here means WriteObjects leaves the list out of the save, unless an
            // override recognises it.
            rawData = null;
            return false;
        }

        protected virtual bool TryDeserializeList(string rawData, out IList list)
        {
            if (rawData.StartsWith("LSTR::"))
            {
                // Both prefixes are 6 characters long, so Substring(6) drops the tag.
                list = new List<string>(rawData.Substring(6).Split('\u001f'));
                return true;
            }
            if (rawData.StartsWith("LNUM::"))
            {
                List<float> numbers = new List<float>();
                foreach (string part in rawData.Substring(6).Split('_'))
                {
                    numbers.Add(SerializationHelper.DeserializeFloat(part));
                }
                list = numbers;
                return true;
            }
            list = null;
            return false;
        }

        #region Save
        public override void GatherData()
        {
            // Elements is rebuilt from scratch each time, with TempData always as the first entry.
            Elements.Clear();
            Data temp = new Data { thr = TEMP_DATA_THREAD, nod = "" };
            temp.str = ToPairs(TempData.Strings, v => v);
            temp.num = ToPairs(TempData.Numbers, SerializationHelper.SerializeFloat);
            temp.flg = ToPairs(TempData.Flags, v => v ? "1" : "0");
            Elements.Add(temp);

            // Iterates over a copy of the thread list, so hooks that change the list cannot break
            // the loop. Threads that are not running are not saved.
            foreach (NodeThread thread in NodeTicker.Threads.ToArray())
            {
                if (!thread.Running)
                {
                    continue;
                }
                List<Node> active = thread.ActiveNodes();
                foreach (Node node in active)
                {
                    // Save hooks run before any values are read, so whatever the nodes store in
                    // the thread during the hooks ends up in the save.
                    thread.CallSaveHooks(node, false);
                }

                // Only the AUTO_COLLECT bit is set on a thread element. Its flg and vec fields
                // stay null, which ForEach accepts on load.
                Data threadData = new Data { thr = thread.ThreadID, nod = "", st = thread.AutoCollect ? AUTO_COLLECT : 0 };
                threadData.grp = thread.ToString();
                threadData.str = ToPairs(thread.StringVariables, v => v);
                threadData.num = ToPairs(thread.NumberVariables, SerializationHelper.SerializeFloat);
                WriteObjects(threadData, thread.ObjectVariables);
                Elements.Add(threadData);

                Dictionary<string, Data> byNode = new Dictionary<string, Data>();
                foreach (Node node in active)
                {
                    Data nodeData = GetNodeData(byNode, thread, node.SerializationPath);
                    // Each active node gets an element holding its combined status bits.
                    nodeData.st = (thread.IsTicking(node) ? TICKING : 0) | (thread.IsRareTicking(node) ? RARE_TICKING : 0) | (thread.IsWaiting(node) ? WAITING : 0)
                        | (thread.IsListening(node) ? LISTENING : 0) | (thread.HasOnEndAction(node) ? ON_END : 0);
                }
                // One map per ValueKind, indexed by the kind's integer value so that Get can find
                // it again.
                Dictionary<string, Dictionary<string, object>>[] values = new Dictionary<string, Dictionary<string, object>>[5];
                for (int kind = 0; kind < values.Length; kind++)
                {
                    values[kind] = SplitByNode(thread.Values((NodeThread.ValueKind)kind));
                    foreach (string path in values[kind].Keys)
                    {
                        // A node that saved values but is not active still gets an element, with
                        // st 0; on load only its values come back.
                        GetNodeData(byNode, thread, path);
                    }
                }
                foreach (KeyValuePair<string, Data> pair in byNode)
                {
                    Data nodeData = pair.Value;
                    // The object cast in each lambda must match the kind: values saved as Number
                    // must be floats, Flag must be bools, and Vector must be Vector3s.
                    nodeData.str = ToPairs(Get(values, NodeThread.ValueKind.String, pair.Key), v => v as string);
                    nodeData.num = ToPairs(Get(values, NodeThread.ValueKind.Number, pair.Key), v => SerializationHelper.SerializeFloat((float)v));
                    nodeData.flg = ToPairs(Get(values, NodeThread.ValueKind.Flag, pair.Key), v => (bool)v ? "1" : "0");
                    nodeData.vec = ToPairs(Get(values, NodeThread.ValueKind.Vector, pair.Key), v => FormatVector((Vector3)v));
                    WriteObjects(nodeData, Get(values, NodeThread.ValueKind.Object, pair.Key));
                    Elements.Add(nodeData);
                }
            }
        }

        private static Data GetNodeData(Dictionary<string, Data> byNode, NodeThread thread, string path)
        {
            // Creates at most one element per node path within a thread, because byNode is built
            // fresh for each thread.
            if (!byNode.TryGetValue(path, out Data data))
            {
                data = new Data { thr = thread.ThreadID, nod = path };
                byNode[path] = data;
            }
            return data;
        }

        private static Dictionary<string, object> Get(Dictionary<string, Dictionary<string, object>>[] values, NodeThread.ValueKind kind, string path)
        {
            values[(int)kind].TryGetValue(path, out Dictionary<string, object> result);
            // A path with no values of this kind gets an empty map, so ToPairs writes an empty
            // array.
            return result ?? new Dictionary<string, object>();
        }

        // "path|key" -> path -> key -> value
        private static Dictionary<string, Dictionary<string, object>> SplitByNode(Dictionary<string, object> values)
        {
            Dictionary<string, Dictionary<string, object>> result = new Dictionary<string, Dictionary<string, object>>();
            foreach (KeyValuePair<string, object> pair in values)
            {
                // Splits at the last '|', so the key must not contain one while the path may. For
                // example, "Quest/Wait|timer" gives path "Quest/Wait" and key "timer".
                int split = pair.Key.LastIndexOf('|');
                string path = pair.Key.Substring(0, split);
                if (!result.TryGetValue(path, out Dictionary<string, object> byKey))
                {
                    byKey = new Dictionary<string, object>();
                    result[path] = byKey;
                }
                byKey[pair.Key.Substring(split + 1)] = pair.Value;
            }
            return result;
        }

        private void WriteObjects(Data data, Dictionary<string, object> objects)
        {
            List<StringStringPair> lists = new List<StringStringPair>();
            Dictionary<string, object> custom = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> pair in objects)
            {
                // Arrays are kept off the list path and go to the custom encoders together with
                // every other non-null object.
                if (pair.Value is IList list && !(pair.Value is Array))
                {
                    // Empty lists are not written at all, so after loading that key has no object.
                    if (list.Count > 0 && TrySerializeList(list, out string raw))
                    {
                        lists.Add(new StringStringPair(pair.Key, raw));
                    }
                }
                else if (pair.Value != null)
                {
                    // Null objects are skipped, which is how ClearSavedObject's null values drop
                    // out of the save.
                    custom[pair.Key] = pair.Value;
                }
            }
            data.lst = lists.ToArray();
            // The custom encoders are called only when there is something to encode; otherwise
            // both fields get empty arrays.
            data.cst = custom.Count > 0 ? ProcessCustomDataStrings(custom) : new StringStringPair[0];
            data.cin = custom.Count > 0 ? ProcessCustomDataInts(custom) : new StringIntPair[0];
        }

        private static StringStringPair[] ToPairs<T>(Dictionary<string, T> values, Func<T, string> format)
        {
            List<StringStringPair> pairs = new List<StringStringPair>(values.Count);
            foreach (KeyValuePair<string, T> pair in values)
            {
                pairs.Add(new StringStringPair(pair.Key, format(pair.Value)));
            }
            return pairs.ToArray();
        }
        #endregion

        #region Load
        public override IEnumerator SetData()
        {
            // The first pass restores TempData on its own, before any thread exists.
            _lastIDChecked = -1;
            foreach (Data data in Elements)
            {
                if (data.thr == TEMP_DATA_THREAD)
                {
                    TempData.Clear();
                    ForEach(data.str, p => TempData.SetString(p.key, p.value));
                    ForEach(data.num, p => TempData.SetNumber(p.key, SerializationHelper.DeserializeFloat(p.value)));
                    ForEach(data.flg, p => TempData.SetFlag(p.key, p.value == "1"));
                }
            }
            // This moves the stage past OutsideDataSetting.
            ProgressStage();

            // Waits a frame at a time until the derived class can resolve references; the wait
            // never ends if the property stays false.
            while (!IsReadyForReferenceDeserialization)
            {
                yield return null;
            }
            _nodeReferences.Clear();
            ProcessNodeReferences();

            Dictionary<int, NodeThread> threads = new Dictionary<int, NodeThread>();
            foreach (Data data in Elements)
            {
                if (data.thr == TEMP_DATA_THREAD || threads.ContainsKey(data.thr))
                {
                    continue;
                }
                // Creates each thread exactly once, before any values are set, because node and
                // thread elements can come in any order.
                threads[data.thr] = NodeThread.CreateThread(data.thr);
            }

            for (int i = 0; i < Elements.Count; i++)
            {
                Data data = Elements[i];
                if (data.thr == TEMP_DATA_THREAD)
                {
                    continue;
                }
                NodeThread thread = threads[data.thr];
                if (string.IsNullOrEmpty(data.nod))
                {
                    // The thread element restores auto-collect, the graph name, and the thread's
                    // string and number variables; its objects wait for the later pass.
                    thread.ToggleAutoCollect((data.st & AUTO_COLLECT) != 0);
                    if (!string.IsNullOrEmpty(data.grp))
                    {
                        thread.SetGraphName(data.grp);
                    }
                    ForEach(data.str, p => thread.SetString(p.key, p.value));
                    ForEach(data.num, p => thread.SetNumber(p.key, SerializationHelper.DeserializeFloat(p.value)));
                    continue;
                }
                // Rebuilds the "path|key" keys that SplitByNode took apart, so nodes find their
                // values through Node.SaveKey.
                ForEach(data.str, p => thread.SaveValue(NodeThread.ValueKind.String, data.nod + "|" + p.key, p.value));
                ForEach(data.num, p => thread.SaveValue(NodeThread.ValueKind.Number, data.nod + "|" + p.key, SerializationHelper.DeserializeFloat(p.value)));
                ForEach(data.flg, p => thread.SaveValue(NodeThread.ValueKind.Flag, data.nod + "|" + p.key, p.value == "1"));
                ForEach(data.vec, p => thread.SaveValue(NodeThread.ValueKind.Vector, data.nod + "|" + p.key, ParseVector(p.value)));
            }

            // Objects are decoded only once IsCustomDataReady is true.
            while (!IsCustomDataReady)
            {
                yield return null;
            }

            List<KeyValuePair<NodeThread, Node>> active = new List<KeyValuePair<NodeThread, Node>>();
            for (int i = 0; i < Elements.Count; i++)
            {
                _lastIDChecked = i;
                Data data = Elements[i];
                if (data.thr == TEMP_DATA_THREAD)
                {
                    continue;
                }
                NodeThread thread = threads[data.thr];
                bool isThread = string.IsNullOrEmpty(data.nod);
                // Objects go into a thread variable or a node value, depending on which kind of
                // element is being restored.
                Action<string, object> set = (key, value) =>
                {
                    if (isThread)
                    {
                        thread.SetObject(key, value);
                    }
                    else
                    {
                        thread.SaveValue(NodeThread.ValueKind.Object, data.nod + "|" + key, value);
                    }
                };
                ForEach(data.lst, p =>
                {
                    if (TryDeserializeList(p.value, out IList list))
                    {
                        set(p.key, list);
                    }
                });
                ForEach(data.cst, p => set(p.key, DecodeCustomDataString(p.value)));
                // The int pairs are a different type from the other pairs, so they are
                // null-checked here instead of going through ForEach.
                if (data.cin != null)
                {
                    foreach (StringIntPair p in data.cin)
                    {
                        set(p.key, DecodeCustomDataInt(p.value));
                    }
                }
                if (isThread || data.st == 0)
                {
                    continue;
                }
                // A node path with status bits that is missing from _nodeReferences is logged and
                // skipped. Its values are still restored, but its status is not.
                if (!_nodeReferences.TryGetValue(data.nod, out Node node))
                {
                    Debug.LogError("FSM: saved node " + data.nod + " not found in the loaded graphs");
                    continue;
                }
                // A status bit only takes effect when the node implements the matching interface;
                // otherwise the bit is ignored.
                if ((data.st & TICKING) != 0 && node is ITickableNode tickable)
                {
                    thread.StartTicking(tickable);
                }
                if ((data.st & RARE_TICKING) != 0 && node is IRareTickableNode rare)
                {
                    thread.StartRareTicking(rare);
                }
                if ((data.st & WAITING) != 0)
                {
                    thread.AddWaitingNode(node);
                }
                if ((data.st & ON_END) != 0 && node is IOnThreadEndAction onEnd)
                {
                    thread.SubscribeToOnEndAction(onEnd);
                }
                active.Add(new KeyValuePair<NodeThread, Node>(thread, node));
            }
            _lastIDChecked = -1;

            // Listening nodes subscribe again in OnGameLoaded.
            foreach (KeyValuePair<NodeThread, Node> pair in active)
            {
                // Load hooks run only after every thread's objects and status are back, so a hook
                // can read the node's restored state.
                pair.Key.CallSaveHooks(pair.Value, true);
            }
            // This moves the stage past ThreadDependancies.
            ProgressStage();
        }

        private static void ForEach(StringStringPair[] pairs, Action<StringStringPair> action)
        {
            // A null array, such as the flg and vec fields on a thread element, is treated as
            // empty.
            if (pairs == null)
            {
                return;
            }
            foreach (StringStringPair pair in pairs)
            {
                action(pair);
            }
        }
        #endregion

        private static string FormatVector(Vector3 v)
        {
            return SerializationHelper.SerializeFloat(v.x) + "," + SerializationHelper.SerializeFloat(v.y) + "," + SerializationHelper.SerializeFloat(v.z);
        }

        private static Vector3 ParseVector(string value)
        {
            string[] parts = value.Split(',');
            // Missing components default to 0, so "1.5" gives (1.5, 0, 0).
            return new Vector3(SerializationHelper.DeserializeFloat(parts[0]), parts.Length > 1 ? SerializationHelper.DeserializeFloat(parts[1]) : 0f, parts.Length > 2 ? SerializationHelper.DeserializeFloat(parts[2]) : 0f);
        }
    }
}
