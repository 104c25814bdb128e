/*
 * Defines two immutable event-argument types. One carries a channel name, its coefficient array
 * and a removal flag for calibration updates; the other carries a target name and its new
 * TargetState. Values are set only in the constructors.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    public class CalibrationUpdateEventArgs : EventArgs
    {
        private readonly string channelName;
        private readonly double[] coefficients;
        private readonly bool remove;

        public CalibrationUpdateEventArgs(string channelName, double[] coefficients, bool remove)
        {
            this.channelName = channelName;
            // The array reference is stored as given, not copied, so later changes to the caller's
            // array show through Coefficients.
            this.coefficients = coefficients;
            this.remove = remove;
        }

        public string ChannelName
        {
            get { return channelName; }
        }

        public double[] Coefficients
        {
            get { return coefficients; }
        }

        public bool Remove
        {
            get { return remove; }
        }
    }

    public class TargetStateChangeEventArgs : EventArgs
    {
        private readonly string target;
        private readonly TargetState targetState;

        public TargetStateChangeEventArgs(string target, TargetState state)
        {
            this.target = target;
            targetState = state;
        }

        public string Target
        {
            get { return target; }
        }

        public TargetState TargetState
        {
            get { return targetState; }
        }
    }
}
