/*
 * Checks channel calibration through the client API on the shared gateway. The channel is Coolant
 * Temperature, whose raw value in the sample system is 90, read before, during and after a
 * calibration. One test uses the polynomial interface with its update event and raw-value queries.
 * The other uses the obsolete interface, with warning 618 silenced around it, to set thermocouple
 * and polynomial scales and read all their settings back. Both tests end by removing the
 * calibration, after which the channel again reads 90.
 */
using System;
using System.Threading;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class CalibrationTests
    {
        private const string Temperature = "Targets/Controller/User Channels/Coolant Temperature";
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);

        public CalibrationTests()
        {
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        /// <summary>
        /// Reads through the workspace rather than the calibration interface, so the result is the
        /// calibrated value whenever a calibration is set.
        /// </summary>
        private double Read()
        {
            double value;
            Assert.False(_workspace.GetSingleChannelValue(Temperature, out value).IsError);
            return value;
        }

        [Fact]
        public void PolynomialCalibrationScalesTheReading()
        {
            ICalibration2 calibration = new Factory().GetICalibration2(GatewayFixture.Address);
            // The update event arrives on another thread. The reset event lets the test wait for
            // it, and it makes the captured arguments visible before they are read.
            var updated = new ManualResetEventSlim();
            CalibrationUpdateEventArgs update = null;
            calibration.OnCalibrationUpdate += (sender, e) =>
            {
                update = e;
                updated.Set();
            };

            // Coefficients run in ascending powers: 32 + 1.8 × 90 gives the 194 read below,
            // compared to 9 decimal places because 1.8 × 90 is not exact in binary floating point.
            Assert.False(calibration.SetCalibration(Temperature, new[] { 32, 1.8 }).IsError);
            Assert.True(updated.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(Temperature, update.ChannelName);
            Assert.False(update.Remove);
            double[] coefficients;
            Assert.False(calibration.GetCalibration(Temperature, out coefficients).IsError);
            Assert.Equal(new[] { 32, 1.8 }, coefficients);
            Assert.Equal(194, Read(), 9);
            double raw;
            // Raw values bypass the calibration. The batch call accepts the alias Speed next to a
            // full path and answers in request order.
            Assert.False(calibration.GetRawValue(Temperature, out raw).IsError);
            Assert.Equal(90, raw);
            double[] raws;
            Assert.False(calibration.GetRawValues(new[] { Temperature, "Speed" }, out raws).IsError);
            Assert.Equal(new[] { 90.0, 1500.0 }, raws);

            // Removing the calibration restores the uncalibrated reading. An 11-coefficient array
            // is refused with the EventSupport error code.
            Assert.False(calibration.RemoveCalibration(Temperature).IsError);
            Assert.Equal(90, Read());
            Assert.Equal(unchecked((uint)ErrorCode.NIError_VeriStandClientAPI_EventSupport), calibration.SetCalibration(Temperature, new double[11]).Code);
            bool legacy;
            Assert.False(calibration.IsUsingLegacyCalibration(out legacy).IsError);
            Assert.False(legacy);
        }

#pragma warning disable 618
        [Fact]
        public void LegacyCalibrationKeepsTheChannelSettings()
        {
            // Thermocouple settings, including the cold-junction channel, offset and scale, are
            // stored and returned as given.
            ICalibration calibration = new Factory().GetICalibration(GatewayFixture.Address);
            Assert.False(calibration.SetThermocoupleCalibration(Temperature, ThermocoupleType.TYPE_K, TemperatureUnits.DEGF, CJCType.Thermistor, "Targets/Logger/User Channels/Log Trigger", 0.5, 2).IsError);
            ScaleType scaleType;
            double[] coefficients;
            ThermocoupleType type;
            TemperatureUnits units;
            CJCType cjc;
            string cjcChannel;
            double offset, scale;
            Assert.False(calibration.GetCalibration(Temperature, out scaleType, out coefficients, out type, out units, out cjc, out cjcChannel, out offset, out scale).IsError);
            Assert.Equal(new object[] { ScaleType.THERMO, ThermocoupleType.TYPE_K, TemperatureUnits.DEGF, CJCType.Thermistor, "Targets/Logger/User Channels/Log Trigger", 0.5, 2.0 },
                new object[] { scaleType, type, units, cjc, cjcChannel, offset, scale });

            // A polynomial replaces the thermocouple scale, and 1 + 2 × 90 gives the 181 read
            // below.
            Assert.False(calibration.SetPolynomialCalibration(Temperature, new[] { 1.0, 2.0 }, 0, 1).IsError);
            Assert.False(calibration.GetCalibration(Temperature, out scaleType, out coefficients, out type, out units, out cjc, out cjcChannel, out offset, out scale).IsError);
            Assert.Equal(ScaleType.POLY, scaleType);
            Assert.Equal(new[] { 1.0, 2.0 }, coefficients);
            Assert.Equal(181, Read());

            // After removal the scale type reads NONE while the raw value is still 90. An unknown
            // channel fails for reads, sets and removal alike.
            Assert.False(calibration.RemoveCalibration(Temperature).IsError);
            Assert.Equal(90, Read());
            Assert.False(calibration.GetCalibration(Temperature, out scaleType, out coefficients, out type, out units, out cjc, out cjcChannel, out offset, out scale).IsError);
            Assert.Equal(ScaleType.NONE, scaleType);
            double raw;
            Assert.False(calibration.GetRawValue(Temperature, out raw).IsError);
            Assert.Equal(90, raw);
            Assert.True(calibration.GetRawValue("Nothing", out raw).IsError);
            Assert.True(calibration.SetThermocoupleCalibration("Nothing", ThermocoupleType.TYPE_K, TemperatureUnits.DEGC, CJCType.ICSensor, string.Empty, 0, 1).IsError);
            Assert.True(calibration.RemoveCalibration("Nothing").IsError);
        }
#pragma warning restore 618
    }
}
