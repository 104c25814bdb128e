using NationalInstruments.VeriStand.ClientAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace NationalInstruments.Restricted.VeriStand.ClientAPI
{
    /// <summary>
    /// Process-wide holder for the composition container that supplies the engine and tag service.
    /// Setup runs at most once per process, and the first initialization call decides which
    /// container is used.
    /// </summary>
    public sealed class CompositionManager
    {
        private static readonly object _lock = new object();
        private static CompositionContainer _container = null;
        private static Task _initializationTask;

        public static bool Initialized { get; private set; } = false;

        // Allow internal callers to check the task below anough that they don't need to allocate a new task.
        internal static Task InitializationTask => _initializationTask;

        /// <summary>
        /// Returns <see cref="IVeriStandPefEngine"/> if one has been exported, or null otherwise.
        /// </summary>
        public static IVeriStandPefEngine Engine => _container?.GetExportedValueOrDefault<IVeriStandPefEngine>();

        /// <summary>
        /// Returns <see cref="IVeriStandPefTagService"/> if one has been exported, or null otherwise.
        /// </summary>
        public static IVeriStandPefTagService TagService => _container?.GetExportedValueOrDefault<IVeriStandPefTagService>();

        /// <summary>
        /// This method contains no await, so it runs to completion on the calling thread and
        /// returns an already finished task. Any exception is swallowed and leaves Initialized
        /// false.
        /// </summary>
        private static async Task SingletonInitializeAsync(CompositionContainer container)
        {
            try
            {
                // A container passed in by the caller is used as-is. It gets no catalog and no
                // engine check.
                _container = container;

                if (_container == null)
                {
                    // Create our catalog and container, which should find our Pef module
                    var catalog = new AggregateCatalog();
                    // The three assemblies are loaded from the folder holding this assembly, so
                    // they must be deployed alongside it.
                    var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    catalog.Catalogs.Add(new AssemblyCatalog(Path.Combine(directory, "NationalInstruments.Core.dll")));
                    catalog.Catalogs.Add(new AssemblyCatalog(Path.Combine(directory, "NationalInstruments.PefSupervisor.dll")));
                    catalog.Catalogs.Add(new AssemblyCatalog(Path.Combine(directory, "NationalInstruments.VeriStand.Pef.dll")));

                    _container = new CompositionContainer(catalog);

                    var engineInitializer = _container.GetExportedValueOrDefault<ICompositionInitializer>();
                    engineInitializer?.Initialize(_container);

                    // Ensure we have an engine
                    if (Engine?.IsEnabled != true)
                    {
                        _container.Dispose();
                        _container = null;
                    }
                }

                // This is reached whether or not an engine was kept, so true means only that setup
                // did not throw.
                Initialized = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Whichever overload is called first wins. A container passed on any later call is ignored
        /// and the existing task is returned.
        /// </summary>
        public static Task InitializeAsync(CompositionContainer container)
        {
            lock (_lock)
            {
                if (_initializationTask == null)
                {
                    _initializationTask = SingletonInitializeAsync(container);
                }
            }

            return _initializationTask;
        }

        /// <summary>
        /// The returned task is discarded. Because setup has no await, initialization has still
        /// finished when this returns.
        /// </summary>
        internal static void InitializeAndIgnoreAwait() => InitializeAsync();

        public static Task InitializeAsync()
        {
            lock (_lock)
            {
                if (_initializationTask == null)
                {
                    _initializationTask = SingletonInitializeAsync(null);
                }
            }

            return _initializationTask;
        }
    }

    public interface ICompositionInitializer
    {
        void Initialize(CompositionContainer container);
    }

    public enum VeriStandPefEngineStatus
    {
        Stopped,
        Starting,
        Started,
        Deployed,
        Connected,
        Error
    }

    public interface IVeriStandPefEngine
    {
        bool IsEnabled { get; }

        VeriStandPefEngineStatus Status { get; }

        IVeriStandPefEngineRuntimeState RuntimeState { get; }

        Task StartEngineAsync();

        Task StopEngineAsync();

        Task DeployAsync(string systemDefinitionPath);

        Task UndeployAsync();

        Task ConnectAsync(string systemDefinitionPath);

        Task DisconnectAsync();
    }

    public interface IVeriStandPefEngineRuntimeState
    {
        /// <summary>
        /// Get <seealso cref="NodeInfo"/> for specified node.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when node path is null.</exception>
        /// <exception cref="ArgumentException">Thrown when node path is not found in the system definition.</exception>
        NodeInfo GetNodeInformation(String nodePath);

        /// <summary>
        /// System Definition file that was deployed
        /// </summary>
        String DeployedSystemDefinitionPath { get; }

        /// <summary>
        /// List of targets defined in the deployed system definition file.
        /// </summary>
        IEnumerable<String> Targets { get; }

        /// <summary>
        /// MD5 Checksum generated from the deployed system definition file.
        /// </summary>
        String MD5 { get; }

        /// <summary>
        /// List of aliases defined in the deployed system definition file.
        /// </summary>
        IReadOnlyDictionary<String, String> Aliases { get; }
    }

    /// <summary>
    /// Tag service for the PEF engine. It is exposed to callers as an IChannelMonitor.
    /// </summary>
    public interface IVeriStandPefTagService : IChannelMonitor
    {
        /// <summary>
        /// Get the value of the specified channels.
        /// </summary>
        /// <param name="names">Channel names to read.</param>
        /// <param name="newValues">Values of the channels specified by <paramref name="names"/>.</param>
        void GetChannelValues(string[] names, out double[] newValues);
    }
}
