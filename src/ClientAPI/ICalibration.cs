using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Scaling types that can be used to scale the readback value of a channel.
    /// 
    /// Not supported in ICalibration2+
    /// </summary>
    [Obsolete("Obsolete. Not supported in ICalibration2+.")]
    public enum ScaleType
    {
        /// <summary>
        /// No scaling
        /// </summary>
        NONE,
        /// <summary>
        /// Polynomial scaling
        /// </summary>
        POLY,
        /// <summary>
        /// Thermocouple scaling
        /// </summary>
        THERMO
    }

    /// <summary>
    /// Thermocouple types
    /// Not supported in ICalibration2+
    /// </summary>
    [Obsolete("Obsolete. Not supported in ICalibration2+.")]
    public enum ThermocoupleType
    {
        /// <summary>
        /// Thermocouple type B
        /// </summary>
        TYPE_B,
        /// <summary>
        /// Thermocouple type C
        /// </summary>
        TYPE_C,
        /// <summary>
        /// Thermocouple type E
        /// </summary>
        TYPE_E,
        /// <summary>
        /// Thermocouple type J
        /// </summary>
        TYPE_J,
        /// <summary>
        /// Thermocouple type K
        /// </summary>
        TYPE_K,
        /// <summary>
        /// Thermocouple type N
        /// </summary>
        TYPE_N,
        /// <summary>
        /// Thermocouple type R
        /// </summary>
        TYPE_R,
        /// <summary>
        /// Thermocouple type S
        /// </summary>
        TYPE_S,
        /// <summary>
        /// Thermocouple type T
        /// </summary>
        TYPE_T
    }

    /// <summary>
    /// Temperature unit
    /// Not supported in ICalibration2+
    /// </summary>
    [Obsolete("Obsolete. Not supported in ICalibration2+.")]
    public enum TemperatureUnits
    {
        /// <summary>
        /// Degree Celsisus
        /// </summary>
        DEGC,
        /// <summary>
        /// Degree Fahrenheit
        /// </summary>
        DEGF,
        /// <summary>
        /// Degree Kelvin
        /// </summary>
        DEGK,
        /// <summary>
        /// Degree Rankine
        /// </summary>
        DEGR
    }

    /// <summary>
    /// Thermocouple compensation types
    /// </summary>
    public enum CJCType
    {
        /// <summary>
        /// IC Sensor
        /// </summary>
        ICSensor,
        /// <summary>
        /// Thermistor
        /// </summary>
        Thermistor,
        /// <summary>
        /// Degree Celsisus
        /// </summary>
        degC,
        /// <summary>
        /// NI9211
        /// </summary>
        NI9211,
        /// <summary>
        /// NI9213
        /// </summary>
        NI9213,
        /// <summary>
        /// NI9219
        /// </summary>
        NI9219
    }

    /// <summary>
    /// This interface has been deprecated and is out-of-box not supported in VeriStand 2012 and later.  See the
    /// included ICalibration2 interface instead.
    /// </summary>
    [Obsolete("This interface is obsolete in NI VeriStand 2012 and later. Use the ICalibration2 interface instead.")]
    public interface ICalibration
    {
        /// <summary>
        /// Return current calibration information
        /// </summary>
        /// <param name="channelName">Channel name for current output</param>
        /// <param name="scaleType">Calibration type.  See <see cref="ScaleType"/></param>
        /// <param name="coefficients">Contains 0-10 coefficients in order of c^0, c^1, c^2 when ScaleType == SCALE_TYPE_POLY</param>
        /// <param name="thermocoupleType">Thermocouple type.  See <see cref="ThermocoupleType"/>.  (Valid when ScaleType == SCALE_TYPE_THERMO)</param>
        /// <param name="units">Temperature unit.  See <see cref="TemperatureUnits"/>.  (Valid when ScaleType == SCALE_TYPE_THERMO)</param>
        /// <param name="cjcType">Thermocouple compensation type.  See <see cref="CJCType"/>.  (Valid when ScaleType == SCALE_TYPE_THERMO)</param>
        /// <param name="cjcChannelName">Channel name to perform the thermocouple compensation. (Valid when ScaleType == SCALE_TYPE_THERMO)</param>
        /// <param name="offset">Calibration offset</param>
        /// <param name="scale">Calibration scale factor</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetCalibration(String channelName, out ScaleType scaleType, out double[] coefficients, out ThermocoupleType thermocoupleType, out TemperatureUnits units, out CJCType cjcType, out String cjcChannelName, out double offset, out double scale);

        /// <summary>
        /// Sets polynomial calibration information for specified channel.
        /// </summary>
        /// <param name="channelName">Channel name for current output</param>
        /// <param name="coefficients">Contains 0-10 coefficients, in order of c^0, c^1, c^2</param>
        /// <param name="offset">Calibration offest</param>
        /// <param name="scale">Calibration scale factor</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetPolynomialCalibration(String channelName, double[] coefficients, double offset, double scale);

        /// <summary>
        /// Sets thermocouple calibration information for the specified channel.
        /// </summary>
        /// <param name="channelName">Channel name for output.</param>
        /// <param name="thermocoupleType">Thermocouple type.  See <see cref="ThermocoupleType"/>.</param>
        /// <param name="units">Temperature unit.  See <see cref="TemperatureUnits"/>.</param>
        /// <param name="cjcType">Thermocouple compensation type.  See <see cref="CJCType"/>.</param>
        /// <param name="cjcChannelName">Channel name to perform the thermocouple compensation.</param>
        /// <param name="offset">Calibration offset</param>
        /// <param name="scale">Calibration scale factor</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetThermocoupleCalibration(String channelName, ThermocoupleType thermocoupleType, TemperatureUnits units, CJCType cjcType, String cjcChannelName, double offset, double scale);

        /// <summary>
        /// Removes calibration from the specified channel
        /// </summary>
        /// <param name="channelName">Channel to remove calibration information</param>
        /// <returns>Information of the success of the call.</returns>
        Error RemoveCalibration(String channelName);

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
    }
}
