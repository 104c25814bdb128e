/*
 * Carries sequence notifications to event handlers: one type for a change of a sequence's state
 * and one for its completion. Each is an immutable snapshot whose values are set only in its
 * constructor. The completion arguments add the return value and an Error, so a handler checks
 * Aborted and Error.IsError separately.
 */
using System;
using NationalInstruments.VeriStand.Data;

namespace NationalInstruments.VeriStand.ClientAPI
{
    public class SequenceStateChangeEventArgs : EventArgs
    {
        public SequenceStateChangeEventArgs(SequenceState state, bool aborted)
        {
            State = state;
            Aborted = aborted;
        }

        public SequenceState State { get; private set; }

        public bool Aborted { get; private set; }
    }

    public class SequenceCompleteEventArgs : EventArgs
    {
        public SequenceCompleteEventArgs(DataValue returnValue, bool aborted, Error error)
        {
            ReturnValue = returnValue;
            Aborted = aborted;
            Error = error;
        }

        public DataValue ReturnValue { get; private set; }

        public bool Aborted { get; private set; }

        public Error Error { get; private set; }
    }
}
