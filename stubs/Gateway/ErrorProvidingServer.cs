// Part of the stand-in for the VeriStand Gateway: its error-providing server ("ErrorProvidingServer"). In place of
// error-provider plug-ins it loads provider files (*.errorprovider) of a plain format of its own, one line a mapping:
//   <error type> <signal>: <channel> = <value>; <channel> = <value> ...
// An electrical error, as JSON, is looked up by its "ErrorType" and "Signal" properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class ErrorProvidingServer : GatewayService<IServiceStatusCallback>, IErrorProvidingServices
    {
        private static readonly string DefaultLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorProviders");
        private readonly Dictionary<string, KeyValuePair<string, double>[]> _providers = new Dictionary<string, KeyValuePair<string, double>[]>();

        public ErrorProvidingServer(GatewaySystem system)
            : base(system)
        {
        }

        public Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation, bool keepExistingErrorProviders)
        {
            lock (_providers)
            {
                var directories = (directoriesToLoadFrom ?? new string[0]).ToList();
                if (loadFromDefaultLocation && Directory.Exists(DefaultLocation))
                {
                    directories.Add(DefaultLocation);
                }
                string missing = directories.FirstOrDefault(d => !Directory.Exists(d));
                if (missing != null)
                {
                    return new Error(ClientErrors.kPathNotFound, missing);
                }
                var loaded = new Dictionary<string, KeyValuePair<string, double>[]>();
                foreach (string file in directories.SelectMany(d => Directory.GetFiles(d, "*.errorprovider")))
                {
                    foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                    {
                        int colon = line.IndexOf(':');
                        try
                        {
                            loaded[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Split(';').Select(m => m.Split('='))
                                .Select(m => new KeyValuePair<string, double>(m[0].Trim(), double.Parse(m[1], CultureInfo.InvariantCulture))).ToArray();
                        }
                        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
                        {
                            return GatewaySystem.Fail(GatewayError.InvalidErrorProvider, file + ": cannot read '" + line + "'");
                        }
                    }
                }
                if (!keepExistingErrorProviders)
                {
                    _providers.Clear();
                }
                foreach (var provider in loaded)
                {
                    _providers[provider.Key] = provider.Value;
                }
                return Error.NoError;
            }
        }

        public Error GetChannelNamesAndValuesFromErrors(string[] errorSetJSONs, out string[] channelNames, out double[] channelValues)
        {
            channelNames = new string[0];
            channelValues = new double[0];
            var found = new List<KeyValuePair<string, double>>();
            lock (_providers)
            {
                foreach (string json in errorSetJSONs)
                {
                    string key;
                    try
                    {
                        JObject error = JObject.Parse(json);
                        key = (string)error["ErrorType"] + " " + (string)error["Signal"];
                    }
                    catch (JsonException ex)
                    {
                        return GatewaySystem.Fail(GatewayError.InvalidErrorProvider, "Not an electrical error: " + ex.Message);
                    }
                    KeyValuePair<string, double>[] mapping;
                    if (!_providers.TryGetValue(key, out mapping))
                    {
                        return GatewaySystem.Fail(GatewayError.InvalidErrorProvider, "No error provider knows the error " + key);
                    }
                    found.AddRange(mapping);
                }
            }
            channelNames = found.Select(m => m.Key).ToArray();
            channelValues = found.Select(m => m.Value).ToArray();
            return Error.NoError;
        }
    }
}
