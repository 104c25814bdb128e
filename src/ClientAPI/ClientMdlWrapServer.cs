/*
 * Wraps the model wrapper service, which is reached through the LocalNetPipe location instead of
 * the VeriStand server location used by the other clients. It loads and unloads the mdlwrap
 * library, initializes and finalizes a library and its model, and reads the model's external IO,
 * signal and parameter descriptions. Every call connects first, forwards to _proxy and returns the
 * server's raw result (a handle, a bool or an int) without interpreting it; any exception disposes
 * the channel and is rethrown. ShutDown is the one exception: it tolerates a
 * CommunicationException from the shutdown request itself.
 */
using System;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A class communicating with the model wrapper server.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientMdlWrapServer : ServiceClient<Contracts.IMdlWrapServices>, Contracts.IMdlWrapServices, IClientServer
    {
        public void InitializeServer(string address)
        {
            // Uses the LocalNetPipe location, unlike the data, fault and error-providing clients,
            // which pass VeriStandServer.
            InitializeChannel("MdlWrapServer", address, Contracts.ServerServiceLocation.LocalNetPipe);
        }

        #region Public functions
        /// <summary>
        /// Loads the mdlwrap library that is provided by VeriStand
        /// </summary>
        /// <returns>the handle to the library</returns>
        public IntPtr LoadMDLWrapDLL()
        {
            // The IntPtr from the server is returned as it is; UnloadMDLWrapDLL takes the same
            // kind of handle.
            try
            {
                MakeConnection();
                return (_proxy.LoadMDLWrapDLL());
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }


        /// <summary>
        /// The server's bool is returned unchanged; a false result is not turned into an exception
        /// here.
        /// </summary>
        public bool UnloadMDLWrapDLL(IntPtr libModule)
        {
            try
            {
                MakeConnection();
                return (_proxy.UnloadMDLWrapDLL(libModule));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// The int from the server is passed through. The calls below take an int library argument,
        /// which they forward without any check.
        /// </summary>
        public int InitializeLibrary(string libPath)
        {
            try
            {
                MakeConnection();
                return (_proxy.InitializeLibrary(libPath));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// This call returns nothing, so a caller can only detect failure through an exception.
        /// </summary>
        public void FinalizeLibrary(int library)
        {
            try
            {
                MakeConnection();
                _proxy.FinalizeLibrary(library);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Sends finalTime and receives the timestep plus the inport, outport and task counts
        /// through out parameters; the int result is returned unchanged.
        /// </summary>
        public int InitializeModel(int library, double finalTime, out double timestep, out int numberOfInports, out int numberOfOutports, out int numberOfTasks)
        {
            try
            {
                MakeConnection();
                return (_proxy.InitializeModel(library, finalTime, out timestep, out numberOfInports, out numberOfOutports, out numberOfTasks));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        public void FinalizeModel(int library)
        {
            try
            {
                MakeConnection();
                _proxy.FinalizeModel(library);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Takes a taskIndex and returns the IO index, name, tid, type and dimensions through out
        /// parameters.
        /// </summary>
        public int GetExtIOSpec(int library, int taskIndex, out int ioIndex, out string name, out int tid, out int type, out int[] dims)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetExtIOSpec(library, taskIndex, out ioIndex, out name, out tid, out type, out dims));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// signalIndex is passed by ref: the caller's value goes to the server, and the value the
        /// server sends back overwrites the caller's variable.
        /// </summary>
        public int GetSignalSpec(int library, ref int signalIndex, out string id, out string blkname, out int portnum, out string signalName, out int datatype, out int[] dims)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetSignalSpec(library, ref signalIndex, out id, out blkname, out portnum, out signalName, out datatype, out dims));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// parameterIndex is passed by ref, like signalIndex above, so the caller's variable
        /// receives the server's value after the call.
        /// </summary>
        public int GetParamSpec(int library, ref int parameterIndex, out string id, out string paramname, out int datatype, out int[] dims)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetParamSpec(library, ref parameterIndex, out id, out paramname, out datatype, out dims));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// The maximum count is forwarded as given; the length of indices is whatever the server
        /// returns.
        /// </summary>
        public int GetParameterIndices(int library, int maxNumberOfIndicesToRetrieve, out int[] indices)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetParameterIndices(library, maxNumberOfIndicesToRetrieve, out indices));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Reads a single double addressed by index and subindex, while GetParameterValue below
        /// returns a whole array for the given dimensions.
        /// </summary>
        public int GetParameter(int library, int index, int subindex, out double value)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetParameter(library, index, subindex, out value));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        public int GetParameterValue(int library, int index, int[] dimensions, out double[] valueArray)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetParameterValue(library, index, dimensions, out valueArray));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// dims and values are jagged arrays, so each entry carries its own dimension list and
        /// value list.
        /// </summary>
        public int GetParameters(int library, int maxNumberOfParameters, out int[] paramIndices, out string[] ids, out string[] names, out int[] dataTypes, out int[][] dims, out double[][] values)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetParameters(library, maxNumberOfParameters, out paramIndices, out ids, out names, out dataTypes, out dims, out values));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        public int GetModelBitness(int library, out int bitness)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetModelBitness(library, out bitness));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Called to shutdown the server.
        /// </summary>
        public new void ShutDown()
        {
            // Declared with new, so this method hides the base ShutDown: a call through a
            // ServiceClient-typed reference runs the base version instead. The outer try covers
            // MakeConnection, so a failure to connect still disposes the channel and rethrows.
            try
            {
                MakeConnection();
                try
                {
                    // A CommunicationException from the shutdown request is swallowed, so a server
                    // that drops the connection while shutting down is not reported as an error.
                    // Any other exception goes to the outer catch.
                    _proxy.ShutDown();
                }
                catch (CommunicationException)
                {
                }
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion

    }
}
