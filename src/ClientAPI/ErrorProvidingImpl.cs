using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ASAM.XIL.Interfaces;
using ASAM.XIL.Interfaces.Testbench.EESPort;
using ASAM.XIL.Interfaces.Testbench.EESPort.ErrorObjects;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
    internal class ErrorProvidingImpl : IErrorProviding
    {
        private ClientErrorProvidingServer _server;

        /// <summary>
        /// The server comes from the shared manager, so every instance for the same address uses
        /// one connection. Connecting here makes a bad address fail at construction. On failure the
        /// shared channel is disposed so the next user reconnects from scratch, and the exception
        /// is rethrown.
        /// </summary>
        public ErrorProvidingImpl(String address)
        {
            try
            {
                _server = VeriStand.ClientAPI.ClientServerManager<ClientErrorProvidingServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
            }
            catch (Exception)
            {
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        /// <summary>
        /// Failures are returned as an Error instead of thrown, and the outputs are then empty
        /// arrays, never null.
        /// </summary>
        public Error GetChannelNamesAndValuesFromError(IBaseError asamElectricalError, out string[] channelNames, out double[] channelValues)
        {
            Error error;
            try
            {
                // Convert the ASAM object of IBaseError into a JSON object.
                var nivsElectricalErrorJSON = ASAMBaseErrorToNIVSElectricalErrorJSON(asamElectricalError);
                // Wrapping the single error in a one-element array lets both overloads use the
                // same server call.
                error = _server.GetChannelNamesAndValuesFromErrors(
                            new string[] { nivsElectricalErrorJSON }, out channelNames, out channelValues);
            }
            catch (System.Exception e)
            {
                error = new Error(e);
                channelNames = new string[0];
                channelValues = new double[0];
            }

            return error;
        }

        public Error GetChannelNamesAndValuesFromErrors(IErrorSet errorSet, out string[] channelNames, out double[] channelValues)
        {
            Error error;
            try
            {
                // Convert the ASAM objects of IBaseError into JSON objects.
                var nivsElectricalErrorJSONs = errorSet.Errors.Select<IBaseError, string>(ASAMBaseErrorToNIVSElectricalErrorJSON).ToArray();
                error = _server.GetChannelNamesAndValuesFromErrors(
                    nivsElectricalErrorJSONs, out channelNames, out channelValues);
            }
            catch (System.Exception e)
            {
                error = new Error(e);
                channelNames = new string[0];
                channelValues = new double[0];
            }

            return error;
        }

        /// <summary>
        /// Makes one server call per error set and stops at the first error. Partial results are
        /// never returned. For example, with three sets where the second fails, the third is not
        /// requested and both outputs come back with length 0.
        /// </summary>
        public Error GetChannelNamesAndValuesFromErrors(IErrorConfiguration errorConfiguration, out string[][] channelNames, out double[][] channelValues)
        {
            Error error = Error.NoError;
            try
            {
                channelNames = new string[errorConfiguration.Count][];
                channelValues = new double[errorConfiguration.Count][];
                for (int i = 0; i < errorConfiguration.Count && !error.IsError; i++)
                {
                    error = this._server.GetChannelNamesAndValuesFromErrors(
                        errorConfiguration.ErrorSets[i].Errors.Select<IBaseError, string>(
                        ASAMBaseErrorToNIVSElectricalErrorJSON).ToArray(), out channelNames[i], out channelValues[i]);
                }

                if (error.IsError)
                {
                    channelNames = new string[0][];
                    channelValues = new double[0][];
                }
            }
            catch (System.Exception e)
            {
                error = new Error(e);
                channelNames = new string[0][];
                channelValues = new double[0][];
            }

            return error;
        }

        /// <summary>
        /// Like the other members, exceptions are converted to an Error.
        /// </summary>
        public Error LoadErrorProviders(string[] directoriesToLoadFrom, Boolean loadFromDefaultLocation, Boolean keepExistingErrorProviders)
        {
            Error error = Error.NoError;
            try
            {
                error = _server.LoadErrorProviders(directoriesToLoadFrom, loadFromDefaultLocation, keepExistingErrorProviders);
            }
            catch (System.Exception e)
            {
                error = new Error(e);
            }
            return error;
        }

        /// <summary>
        /// Converts an ASAM object of IBaseError into a JSON object of type JSON_Electrical_Error.
        /// </summary>
        /// <param name="asamError">
        /// The ASAM object to convert from, which should implement the IBaseError interface.
        /// </param>
        /// <returns>
        /// A JSON string that represents the ASAM object as an NI VeriStand object of 
        /// type JSON_Electrical_Error.
        /// </returns>
        private static string ASAMBaseErrorToNIVSElectricalErrorJSON(IBaseError asamError)
        {
            // Use Newtonsoft's library to serialize the ASAM object to JSON.
            // The ASAM object has the same serialized values as the JSON string received by
            // this function should have, and because of this, we can just use the straight-forward 
            // Newtonsoft serialized JSON.
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                asamError,
                new Newtonsoft.Json.JsonConverter[]
                {
                   new Newtonsoft.Json.Converters.StringEnumConverter(),
                });
        }
    }
}
