/*
 * Checks that the error-providing service maps XIL electrical errors to channel names and values
 * through provider files loaded on the gateway. Small classes implementing the XIL error
 * interfaces carry an error kind and a signal name. A helper writes one provider file into a fresh
 * temp folder and returns that folder for loading. The test loads two providers, then resolves
 * single errors, error sets and configurations of sets. It finally reloads with the last flag
 * false to show that the earlier provider is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASAM.XIL.Interfaces.Testbench.EESPort;
using ASAM.XIL.Interfaces.Testbench.EESPort.ErrorObjects;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class ErrorProvidingTests
    {
        public enum ErrorKind
        {
            OpenCircuit,
            ShortToGround,
        }

        // What an XIL testbench hands in.
        private class ElectricalError : IBaseError
        {
            public ErrorKind ErrorType { get; set; }
            public string Signal { get; set; }
        }

        private class ErrorSet : IErrorSet
        {
            public IEnumerable<IBaseError> Errors { get; set; }
        }

        private class ErrorConfiguration : IErrorConfiguration
        {
            public int Count => ErrorSets.Count;
            public IList<IErrorSet> ErrorSets { get; set; }
        }

        private static readonly IBaseError Open = new ElectricalError { ErrorType = ErrorKind.OpenCircuit, Signal = "Speed Sensor" };
        private static readonly IBaseError Short = new ElectricalError { ErrorType = ErrorKind.ShortToGround, Signal = "Throttle Sensor" };
        private readonly IErrorProviding _errors = new Factory().GetIErrorProviding(GatewayFixture.Address);

        /// <summary>
        /// Each provider line gives the error kind, the signal, a colon, then one or more "channel
        /// = value" pairs separated by semicolons. A new GUID folder per call lets each load point
        /// at exactly one provider file.
        /// </summary>
        private static string Providers(string text)
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "sensors.errorprovider"), text);
            return directory;
        }

        [Fact]
        public void ErrorsMapToTheLoadedProvidersChannels()
        {
            string first = Providers("OpenCircuit Speed Sensor: Targets/Controller/User Channels/Engine Speed = 0\n");
            string second = Providers("ShortToGround Throttle Sensor: Targets/Controller/User Channels/Throttle = -1; Targets/Logger/User Channels/Log Trigger = 1\n");
            // The first load passes false as the last flag and the second passes true. Open still
            // resolving afterwards shows that the true load adds to the providers already loaded.
            Assert.False(_errors.LoadErrorProviders(new[] { first }, false, false).IsError);
            Assert.False(_errors.LoadErrorProviders(new[] { second }, false, true).IsError);

            string[] names;
            double[] values;
            Assert.False(_errors.GetChannelNamesAndValuesFromError(Open, out names, out values).IsError);
            Assert.Equal(new[] { "Targets/Controller/User Channels/Engine Speed" }, names);
            Assert.Equal(new[] { 0.0 }, values);

            // A set yields one flat list: one channel for Open, then two for Short, gives 3 names
            // with values 0, -1 and 1 in that order.
            Assert.False(_errors.GetChannelNamesAndValuesFromErrors(new ErrorSet { Errors = new[] { Open, Short } }, out names, out values).IsError);
            Assert.Equal(3, names.Length);
            Assert.Equal(new[] { 0.0, -1, 1 }, values);

            string[][] setNames;
            double[][] setValues;
            var configuration = new ErrorConfiguration { ErrorSets = new List<IErrorSet> { new ErrorSet { Errors = new[] { Short } }, new ErrorSet { Errors = new[] { Open } } } };
            // A configuration yields one array per set, in set order: Short's two channels, then
            // Open's one, whose value is 0.
            Assert.False(_errors.GetChannelNamesAndValuesFromErrors(configuration, out setNames, out setValues).IsError);
            Assert.Equal(new[] { 2, 1 }, setNames.Select(n => n.Length));
            Assert.Equal(new[] { 0.0 }, setValues[1]);

            // Reloading only the second provider with the flag false leaves Open unmapped.
            // Resolving Open then fails, as does any configuration that contains it, and loading a
            // folder that does not exist fails too.
            Assert.False(_errors.LoadErrorProviders(new[] { second }, false, false).IsError);
            Assert.True(_errors.GetChannelNamesAndValuesFromError(Open, out names, out values).IsError);
            Assert.True(_errors.GetChannelNamesAndValuesFromErrors(configuration, out setNames, out setValues).IsError);
            Assert.True(_errors.LoadErrorProviders(new[] { Path.Combine(first, "missing") }, false, true).IsError);
            Directory.Delete(first, true);
            Directory.Delete(second, true);
        }
    }
}
