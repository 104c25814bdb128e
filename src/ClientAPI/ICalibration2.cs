using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Allows the user to both manage calibrations applied to channels and get the value of a channel without 
    /// applying any calibrations.
    /// </summary>
    public interface ICalibration2
    {
        /// <summary>
        /// Event that is fired when a calibration is applied or a channel's calibration is updated.
        /// </summary>
        event EventHandler<CalibrationUpdateEventArgs> OnCalibrationUpdate;

        /// <summary>
        /// Returns current calibration information
        /// </summary>
        /// <param name="channelName">Channel name for calibration output</param>
        /// <param name="coefficients">Contains 0 to n coefficients in order of c^0, c^1, c^2 ... c^n</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetCalibration(String channelName, out double[] coefficients);

        /// <summary>
        /// Gets the channel value without any calibration applied.
        /// </summary>
        /// <param name="channelName">Name of the channel to determine its value.</param>
        /// <param name="value">Channel value without any calibration applied.</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetRawValue(String channelName, out double value);

        /// <summary>
        /// Gets the channel value without any calibration applied.
        /// </summary>
        /// <param name="channelNames">Names of the channel to determine its value.</param>
        /// <param name="values">Channel value without any calibration applied.</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetRawValues(String[] channelNames, out double[] values);

        /// <summary>
        /// Sets polynomial calibration information for specified channel.
        /// </summary>
        /// <param name="channelName">Channel name for current output</param>
        /// <param name="coefficients">Contains 0 to n coefficients, in order of c^0, c^1 ... c^n</param>
        /// <returns>Information of the success of the call.</returns>
        /// <remarks>
        /// The PolynomialClock VeriStand Engine plugin can be used to configure clock features such 
        /// as scale, offset, modulo, and rollover with the channel's polynomial calibration.
        /// </remarks>
        Error SetCalibration(string channelName, double[] coefficients);
        
        /// <summary>
        /// Removes calibration from the specified channel
        /// </summary>
        /// <param name="channelName">Channel to remove calibration information</param>
        /// <returns>Information of the success of the call.</returns>
        /// <remarks>
        /// All plugin-controlled aspects of a channel's calibration will also be removed,
        /// including those provided by the PolynomicalClock.
        /// </remarks>
        Error RemoveCalibration(String channelName);

        /// <summary>
        /// Returns whether or not the VeriStand Gateway is using the polynomial calibration engine
        /// flag --legacy_calibration.
        /// </summary>
        /// <remarks>This API is provided for informational purposes only.  The pass/fail status of
        /// the API has NO relation to the success of the API itself.</remarks>
        /// <param name="isLegacy">True if VeriStand Gateway is using the polynomial calibration engine flag 
        /// --legacy_calibration, false otherwise.</param>
        /// <returns>Information of the success of the call.</returns>
        Error IsUsingLegacyCalibration(out bool isLegacy);
    }
}
