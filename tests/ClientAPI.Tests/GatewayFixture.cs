/*
 * Starts one GatewayHost on the loopback address for every class in the "Gateway" collection and
 * disposes it after the last of their tests has run.
 */
using System;
using System.IO;
using NationalInstruments.VeriStand.Gateway;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    /// <summary>
    /// Runs the stand-in gateway in this process on 127.0.0.1 once for all tests.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public const string Address = "127.0.0.1";
        /// <summary>
        /// The path is resolved from the test assembly's folder, so Sample.sysdef must sit beside
        /// the built assembly.
        /// </summary>
        public static readonly string SampleSystemDefinition = Path.Combine(Path.GetDirectoryName(typeof(GatewayFixture).Assembly.Location), "Sample.sysdef");
        private readonly GatewayHost _host = new GatewayHost(Address);

        public GatewayFixture()
        {
            _host.Start();
        }

        public void Dispose()
        {
            _host.Dispose();
        }
    }

    /// <summary>
    /// Ties the collection name to the fixture: xUnit creates GatewayFixture once and does not run
    /// these classes in parallel with one another.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
