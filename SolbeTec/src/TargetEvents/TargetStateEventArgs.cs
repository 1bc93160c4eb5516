/*
 * Event arguments that carry a target state in a public field, set by the constructor and still
 * writable.
 */
using System;
using SolbeTec.GMDebug;

namespace TargetEvents
{
    internal sealed class TargetStateEventArgs : EventArgs
    {
        public TargetState State;

        public TargetStateEventArgs(TargetState _state)
        {
            State = _state;
        }
    }
}
