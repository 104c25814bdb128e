// Part of the stand-in for the VeriStand Gateway: its calibration servers. "CalibrationServer2" keeps a polynomial per
// channel, which the channel's reading goes through; the legacy "CalibrationServer" keeps each channel's settings, and
// its polynomials scale the reading too.
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class CalibrationServer2 : GatewayService<ICalibrationServicesStatusCallback>, ICalibrationServices2
    {
        private static readonly double[] NoScaling = { 0, 1 };

        public CalibrationServer2(GatewaySystem system)
            : base(system)
        {
        }

        public Error GetCalibration(string channelName, out double[] coefficients)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                coefficients = e.IsError ? new double[0] : _system.Calibrations.TryGetValue(path, out coefficients) ? coefficients : NoScaling;
                return e;
            }
        }

        public Error GetRawValues(string[] channelNames, out double[] values)
        {
            return CalibrationServer.GetRawValues(_system, channelNames, out values);
        }

        public Error SetCalibration(string channelName, double[] coefficients, bool remove)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                if (e.IsError)
                {
                    return e;
                }
                if (remove)
                {
                    _system.Calibrations.Remove(path);
                }
                else
                {
                    _system.Calibrations[path] = coefficients;
                }
                _clients.Notify(c => c.OnCalibrationUpdate(channelName, coefficients, remove));
                _system.RaiseChannelsChanged(new[] { path });
                return Error.NoError;
            }
        }

        public Error IsUsingLegacyCalibration(out bool isLegacy)
        {
            isLegacy = _system.LegacyCalibration;
            return Error.NoError;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class CalibrationServer : GatewayService<IServiceStatusCallback>, ICalibrationServices
    {
        private readonly Dictionary<string, object[]> _settings = new Dictionary<string, object[]>();

        public CalibrationServer(GatewaySystem system)
            : base(system)
        {
        }

        public static Error GetRawValues(GatewaySystem system, string[] channelNames, out double[] values)
        {
            lock (system.Lock)
            {
                string[] paths;
                Error e = system.FindChannels(channelNames, out paths);
                values = e.IsError ? new double[0] : paths.Select(p => system.Values[p].Value[0]).ToArray();
                return e;
            }
        }

        public Error GetRawValues(string[] channelNames, out double[] values)
        {
            return GetRawValues(_system, channelNames, out values);
        }

        // The settings of a channel without calibration: scale type 0 (none), no coefficients, codes 0, scale 1.
        public Error GetCalibration(string channelName, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units, out ushort cjcType, out string cjcChannelName, out double offset, out double scale)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                object[] s;
                if (e.IsError || !_settings.TryGetValue(path, out s))
                {
                    s = new object[] { (ushort)0, new double[0], (ushort)0, (ushort)0, (ushort)0, string.Empty, 0.0, 1.0 };
                }
                scaleType = (ushort)s[0];
                coefficients = (double[])s[1];
                type = (ushort)s[2];
                units = (ushort)s[3];
                cjcType = (ushort)s[4];
                cjcChannelName = (string)s[5];
                offset = (double)s[6];
                scale = (double)s[7];
                return e;
            }
        }

        public Error SetCalibration(string channelName, ushort scaleType, double[] coefficients, ushort thermocoupleType, ushort units, ushort cjcType, string cjcChannelName, double offset, double scale)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                if (!e.IsError)
                {
                    if (scaleType == 0)
                    {
                        _settings.Remove(path);
                    }
                    else
                    {
                        _settings[path] = new object[] { scaleType, coefficients ?? new double[0], thermocoupleType, units, cjcType, cjcChannelName ?? string.Empty, offset, scale };
                    }
                    // A polynomial (scale type 1) scales the channel's reading, as CalibrationServer2's does.
                    _system.Calibrations.Remove(path);
                    if (scaleType == 1)
                    {
                        _system.Calibrations[path] = coefficients ?? new double[0];
                    }
                    _system.RaiseChannelsChanged(new[] { path });
                }
                return e;
            }
        }
    }
}
