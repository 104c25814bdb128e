/*
 * Implements the older calibration interface over a client calibration server, which exchanges
 * scale, thermocouple, unit and CJC settings as UInt16 codes. Methods cast between those codes and
 * the client enums, and the polynomial, thermocouple and remove setters all call the same
 * SetCalibration, filling fields that do not apply with fixed values. Exceptions become Error
 * values.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
   /// <summary>This class implements the ICalibration interface.</summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
   [Obsolete("This interface is obsolete in NI VeriStand 2012 and later. Use the ICalibration2 interface instead.")]
   internal class CalibrationImpl : ICalibration
   {
      private ClientCalibrationServer _server;

      public CalibrationImpl(String address)
      {
         try
         {
             _server = VeriStand.ClientAPI.ClientServerManager<ClientCalibrationServer>.TheInstance.GetClientServer(address);
             _server.MakeConnection();
         }
         catch (Exception)
         {
             // _server is null when GetClientServer itself threw; otherwise the channel is
             // disposed before the exception is rethrown.
             if (_server != null)
             {
                 _server.DisposeChannel();
             }
             throw;
         }
      }

      public Error GetCalibration(String channelName, out ScaleType scaleType, out double[] coefficients, out ThermocoupleType thermocoupleType, out TemperatureUnits units, out CJCType cjcType, out String cjcChannelName, out double offset, out double scale)
      {
         Error error;
         try
         {
            UInt16 tmpScaleType;
            UInt16 tmpThermocoupleType;
            UInt16 tmpUnits;
            UInt16 tmpcjcType;
            error = _server.GetCalibration(channelName, out tmpScaleType, out coefficients, out tmpThermocoupleType, out tmpUnits, out tmpcjcType, out cjcChannelName, out offset, out scale);
            // An enum cast does not check range, so a code with no matching member yields an
            // unnamed enum value rather than an exception.
            scaleType = (ScaleType)tmpScaleType;
            thermocoupleType = (ThermocoupleType)tmpThermocoupleType;
            units = (TemperatureUnits)tmpUnits;
            cjcType = (CJCType)tmpcjcType;
         }
         catch (Exception e)
         {
            error = new Error(e);
            // On an exception every out parameter still gets a value: polynomial scale, type B,
            // degrees C, IC sensor, empty coefficients and CJC name, and zero offset and scale.
            scaleType = ScaleType.POLY;
            coefficients = new double[0];
            thermocoupleType = ThermocoupleType.TYPE_B;
            units = TemperatureUnits.DEGC;
            cjcType = CJCType.ICSensor;
            cjcChannelName = String.Empty;
            offset = scale = 0.0;
         }
         return error;
      }

      public Error SetPolynomialCalibration(String channelName, double[] coefficients, double offset, double scale)
      {
         try
         {
            // Thermocouple, unit and CJC fields do not apply to a polynomial scale; they are
            // filled with fixed values so the single server call gets all its arguments.
            return _server.SetCalibration(channelName, (UInt16)ScaleType.POLY, coefficients, (UInt16)ThermocoupleType.TYPE_B, (UInt16)TemperatureUnits.DEGC, (UInt16)CJCType.ICSensor, String.Empty, offset, scale);
         }
         catch (Exception e) { return new Error(e); }
      }

      public Error SetThermocoupleCalibration(String channelName, ThermocoupleType thermocoupleType, TemperatureUnits units, CJCType cjcType, String cjcChannelName, Double offset, Double scale)
      {
         Error error;
         try
         {
            // A thermocouple scale sends no coefficients.
            error = _server.SetCalibration(channelName, (UInt16)ScaleType.THERMO, new double[0], (UInt16)thermocoupleType, (UInt16)units, (UInt16)cjcType, cjcChannelName, offset, scale);
         }
         catch (Exception e){ error = new Error(e); }
         return error;
      }

      public Error RemoveCalibration(String channelName)
      {
         Error error;
         try
         {
            // Removal is a SetCalibration with ScaleType.NONE, no coefficients, and zero offset
            // and scale.
            error = _server.SetCalibration(channelName, (UInt16)ScaleType.NONE, new double[0], (UInt16)ThermocoupleType.TYPE_B, (UInt16)TemperatureUnits.DEGC, (UInt16)CJCType.ICSensor, String.Empty, 0.0, 0.0);
         }
         catch (Exception e){ error = new Error(e); }
         return error;
      }

      public Error GetRawValue(String channelName, out Double value)
      {
         // NaN is what callers get if the lookup fails or throws. The one-element values array is
         // replaced by the out call, so its initial content is never read.
         value = Double.NaN;
         Error error;
         try
         {
            String[] channels = new String[] { channelName };
            Double[] values = new Double[] { value };
            error = GetRawValues(channels, out values);
            if (!error.IsError)
            {
               value = values[0];
            }
         }
         catch (Exception e){ error = new Error(e); }
         return error;
      }

      public Error GetRawValues(String[] channelNames, out Double[] values)
      {
         try
         {
            return _server.GetRawValues(channelNames, out values);
         }
         catch (Exception e){ values = new double[0]; return new Error(e); }
      }
   }
}
