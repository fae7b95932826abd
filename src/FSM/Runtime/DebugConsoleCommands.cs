using Base;

namespace FSM
{
    // The FSM's command set, which DebugConsoleFH registers; no line of the game calls a command of it.
    public class DebugConsoleCommands : global::Base.DebugConsoleCommands
    {
        public DebugConsoleCommands(DebugConsole console) : base(console)
        {
        }
    }
}
