using System.Collections.Generic;
using System.Globalization;
using Base;

namespace FSM
{
    public class DebugConsoleCommands : global::Base.DebugConsoleCommands
    {
        public DebugConsoleCommands(DebugConsole console) : base(console)
        {
        }

        [DebugCommand("Lists the running node threads", false)]
        private void FSMThreads()
        {
            foreach (NodeThread thread in NodeTicker.Threads)
            {
                _console.AddLine($"{thread.ThreadID}: {thread}{(thread.IsIdle ? " (idle)" : "")}{(thread.AutoCollect ? "" : " (kept)")}");
            }
        }

        [DebugCommand("Ends a running node thread", false)]
        private void FSMEndThread(string nThreadID)
        {
            NodeThread thread = int.TryParse(nThreadID, out int id) ? NodeTicker.FindThreadByID(id) : null;
            if (thread == null)
            {
                _console.AddLine("No thread " + nThreadID);
                return;
            }
            thread.ForceEndThread(true);
        }

        [DebugCommand("Lists the ports of a node class", false)]
        private void FSMNodePorts(string sType)
        {
            System.Type type = NodeData.FindType(sType);
            if (type == null)
            {
                _console.AddLine("No node class " + sType);
                return;
            }
            System.Reflection.PropertyInfo editorType = type.GetProperty("EditorType", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            _console.AddLine($"{type.FullName} ({editorType?.GetValue(null) ?? "no editor"})");
            foreach (KeyValuePair<string, System.Type> port in Node.GetConnectors(type, false))
            {
                _console.AddLine($"  in  {port.Key}: {port.Value.Name}");
            }
            foreach (KeyValuePair<string, System.Type> port in Node.GetConnectors(type, true))
            {
                _console.AddLine($"  out {port.Key}: {port.Value.Name}");
            }
        }

        [DebugCommand("Lists the FSM temp data", false)]
        private void FSMTempData()
        {
            foreach (KeyValuePair<string, string> pair in TempData.Strings)
            {
                _console.AddLine($"{pair.Key} = \"{pair.Value}\"");
            }
            foreach (KeyValuePair<string, float> pair in TempData.Numbers)
            {
                _console.AddLine($"{pair.Key} = {pair.Value.ToString(CultureInfo.InvariantCulture)}");
            }
            foreach (KeyValuePair<string, bool> pair in TempData.Flags)
            {
                _console.AddLine($"{pair.Key} = {pair.Value}");
            }
        }

        [DebugCommand("Sets an FSM temp data number (a number value) or string", false)]
        private void FSMSetTempData(string sName, string sValue)
        {
            if (float.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                TempData.SetNumber(sName, number);
            }
            else
            {
                TempData.SetString(sName, sValue);
            }
        }
    }
}
