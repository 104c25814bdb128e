using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// This class describes an event data type, payload of an onParameterValueChanged event.
    /// </summary>
    public class ParameterValueChangeEventArgs : EventArgs
    {
        #region Private Data Members

        // private data members
        private readonly string _target;
        /// <summary>
        /// These fields are readonly and set only in the constructor, so one instance reports the
        /// same values to every handler.
        /// </summary>
        private readonly string _parameterName;
        private readonly DataArray _newValue;

        #endregion Private Data Members

        // constructor
        public ParameterValueChangeEventArgs(string target, string paramName, DataArray value)
        {
            // Arguments are stored as given, with no null or empty check, so handlers reading
            // these properties may receive null.
            _target = target;
            _parameterName = paramName;
            _newValue = value;
        }

        /// <summary>
        /// Returns the name of a target without full path.
        /// </summary>
        public string Target
        {
            get
            {
                return _target;
            }
        }

        /// <summary>
        /// Returns the name of the parameter
        /// </summary>
        public string ParameterName
        {
            get
            {
                return _parameterName;
            }
        }

        /// <summary>
        /// Returns the new value of the parameter.
        /// </summary>
        public DataArray NewValue
        {
            get
            {
                return _newValue;
            }
        }
    }// end of class ParameterValueChangeEventArgs
}
