// Part of the stand-in for the VeriStand Gateway: its model server ("ModelServer"). The models of the system
// definition run in name only: each has an execution state and a simulation time, parameters that sets change,
// and signals whose values it sends back at its next step (at once while it runs, on Start while it is paused).
// A parameter is named by its full path, or, with a target, by its path under Targets/<target>/Models/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class ModelServer : GatewayService<IModelServiceStatusCallback>, IModelServices2
    {
        private class Model
        {
            public ModelState State = ModelState.Running;
            public double Time;
            public DateTime Since = DateTime.UtcNow;
            public readonly List<Action> PendingWatches = new List<Action>();

            public double Now => Time + (State == ModelState.Running ? (DateTime.UtcNow - Since).TotalSeconds : 0);
        }

        private readonly Dictionary<string, KeyValuePair<IModelServiceStatusCallback, HashSet<string>>> _registrations =
            new Dictionary<string, KeyValuePair<IModelServiceStatusCallback, HashSet<string>>>();
        private SystemDefinition _definition;
        private Dictionary<string, DataArray> _parameters = new Dictionary<string, DataArray>();
        private Dictionary<string, Model> _models = new Dictionary<string, Model>();

        public ModelServer(GatewaySystem system)
            : base(system)
        {
        }

        // The models and parameters of the deployed system, made anew each time a definition is loaded.
        private Error Deployed()
        {
            if (!_system.Connected)
            {
                return new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.");
            }
            if (_definition != _system.Definition)
            {
                _definition = _system.Definition;
                _parameters = _definition.OfType("Parameter").ToDictionary(n => n.Path, n => new DataArray(n.InitialValue));
                _models = _definition.OfType("Model").ToDictionary(n => n.Path, n => new Model());
            }
            return Error.NoError;
        }

        private static string Prefix(string target) => "Targets/" + target + "/Models/";

        private static string TargetOf(string path) => path.Split('/')[1];

        private string Resolve(string target, string name)
        {
            string path = string.IsNullOrEmpty(target) || name.StartsWith("Targets/") ? name : Prefix(target) + name;
            return _parameters.ContainsKey(path) || _models.ContainsKey(path) ? path : null;
        }

        private Error FindParameters(string target, string[] names, out string[] paths)
        {
            Error e = Deployed();
            paths = e.IsError ? new string[0] : names.Select(n => Resolve(target, n)).ToArray();
            for (int i = 0; i < paths.Length; i++)
            {
                if (paths[i] == null || !_parameters.ContainsKey(paths[i]))
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown parameter: " + names[i]);
                }
            }
            return e;
        }

        private Error FindModel(string target, string model, out Model found, out string path)
        {
            found = null;
            path = null;
            Error e = Deployed();
            if (!e.IsError && ((path = Resolve(target, model)) == null || !_models.TryGetValue(path, out found)))
            {
                return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown model: " + model);
            }
            return e;
        }

        private string[] List(IEnumerable<string> paths, string target)
        {
            return paths.Where(p => string.IsNullOrEmpty(target) || p.StartsWith(Prefix(target)))
                .Select(p => string.IsNullOrEmpty(target) ? p : p.Substring(Prefix(target).Length)).ToArray();
        }

        public Error GetModelList(out string[] models) => GetModelList(null, out models);

        public Error GetModelList(string target, out string[] models)
        {
            lock (_system.Lock)
            {
                Error e = Deployed();
                models = List(_models.Keys, target);
                return e;
            }
        }

        public Error GetParametersList(out string[] parameters) => GetParametersList(null, out parameters);

        public Error GetParametersList(string target, out string[] parameters)
        {
            uint[] rows, cols;
            return GetParametersList(target, out parameters, out rows, out cols);
        }

        public Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims)
        {
            lock (_system.Lock)
            {
                Error e = Deployed();
                string[] paths = _parameters.Keys.Where(p => string.IsNullOrEmpty(target) || p.StartsWith(Prefix(target))).ToArray();
                parameters = List(paths, target);
                rowDims = paths.Select(p => _parameters[p].Dim[0]).ToArray();
                colDims = paths.Select(p => _parameters[p].Dim[1]).ToArray();
                return e;
            }
        }

        public bool DoesParameterExist(string target, string parameter)
        {
            lock (_system.Lock)
            {
                return (string.IsNullOrEmpty(target) && string.IsNullOrEmpty(parameter)) ||
                    (!Deployed().IsError && Resolve(target, parameter) is string path && _parameters.ContainsKey(path));
            }
        }

        public Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values)
        {
            lock (_system.Lock)
            {
                string[] paths;
                Error e = FindParameters(target, parameters, out paths);
                values = e.IsError ? new DataArray[0] : paths.Select(p => new DataArray(_parameters[p])).ToArray();
                return e;
            }
        }

        public Error GetMultipleParameterValues(string[] parameters, out double[] values) => GetMultipleParameterValues(null, parameters, out values);

        public Error GetMultipleParameterValues(string target, string[] parameters, out double[] values)
        {
            DataArray[] arrays;
            Error e = GetMultipleParameterDataArrayValues(target, parameters, out arrays);
            values = arrays.Select(a => a.Value[0]).ToArray();
            return e;
        }

        public Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values) =>
            GetParameterVectorValues(null, parameter, out rowDim, out colDim, out values);

        public Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values)
        {
            DataArray[] arrays;
            Error e = GetMultipleParameterDataArrayValues(target, new[] { parameter }, out arrays);
            rowDim = e.IsError ? 0 : arrays[0].Dim[0];
            colDim = e.IsError ? 0 : arrays[0].Dim[1];
            values = e.IsError ? new double[0] : arrays[0].Value;
            return e;
        }

        public Error SetParameterValues(string target, string[] parameters, DataArray[] values)
        {
            lock (_system.Lock)
            {
                string[] paths;
                Error e = FindParameters(target, parameters, out paths);
                if (e.IsError)
                {
                    return e;
                }
                if (parameters.Length != values.Length || paths.Where((p, i) => _parameters[p].Value.Length != values[i].Value.Length).Any())
                {
                    return GatewaySystem.Fail(GatewayError.SizeMismatch, "Each parameter needs a value with its number of elements.");
                }
                for (int i = 0; i < paths.Length; i++)
                {
                    _parameters[paths[i]].Value = (double[])values[i].Value.Clone();
                }
                Notify(paths);
                return Error.NoError;
            }
        }

        public Error SetMultipleParameterValues(string[] parameters, double[] newValues) => SetMultipleParameterValues(null, parameters, newValues);

        public Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues)
        {
            lock (_system.Lock)
            {
                string[] paths;
                Error e = FindParameters(target, parameters, out paths);
                if (e.IsError || parameters.Length != newValues.Length)
                {
                    return e.IsError ? e : GatewaySystem.Fail(GatewayError.SizeMismatch, "There must be one value for each parameter.");
                }
                return SetParameterValues(target, parameters, paths.Select((p, i) =>
                    new DataArray { Value = Enumerable.Repeat(newValues[i], _parameters[p].Value.Length).ToArray() }).ToArray());
            }
        }

        public Error SetParameterVectorValues(string parameter, double[] newValues) => SetParameterVectorValues(null, parameter, newValues);

        public Error SetParameterVectorValues(string target, string parameter, double[] newValues)
        {
            return SetParameterValues(target, new[] { parameter }, new[] { new DataArray { Value = newValues } });
        }

        // A parameter file has one line a parameter: "<name> = <values>", the name as the target (or model) names it.
        public Error UpdateParametersFromFile(string target, string[] parameter_files)
        {
            return ApplyFile(target, null, parameter_files);
        }

        private Error ApplyFile(string target, string modelPrefix, string[] files)
        {
            lock (_system.Lock)
            {
                var names = new List<string>();
                var values = new List<DataArray>();
                foreach (string file in files)
                {
                    if (!File.Exists(file))
                    {
                        return new Error(ClientErrors.kPathNotFound, file);
                    }
                    foreach (string line in File.ReadAllLines(file).Where(l => l.Contains("=")))
                    {
                        string[] parts = line.Split('=');
                        names.Add(modelPrefix + parts[0].Trim());
                        values.Add(new DataArray { Value = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray() });
                    }
                }
                return SetParameterValues(target, names.ToArray(), values.ToArray());
            }
        }

        public Error GetModelExecutionState(string modelpath, out double time, out byte status) => GetModelExecutionState(null, modelpath, out time, out status);

        public Error GetModelExecutionState(string target, string model, out double time, out byte status)
        {
            lock (_system.Lock)
            {
                Model found;
                string path;
                Error e = FindModel(target, model, out found, out path);
                time = e.IsError ? 0 : found.Now;
                status = (byte)(e.IsError ? ModelState.Idle : found.State);
                return e;
            }
        }

        public Error SetModelExecutionState(string modelpath, byte status) => SetModelExecutionState(null, modelpath, status);

        public Error SetModelExecutionState(string target, string model, byte status)
        {
            lock (_system.Lock)
            {
                Model found;
                string path;
                Error e = FindModel(target, model, out found, out path);
                if (e.IsError)
                {
                    return e;
                }
                found.Time = (ModelCommand)status == ModelCommand.Reset ? 0 : found.Now;
                found.Since = DateTime.UtcNow;
                found.State = (ModelCommand)status == ModelCommand.Pause ? ModelState.Paused : (ModelCommand)status == ModelCommand.Reset ? found.State : ModelState.Running;
                if (found.State == ModelState.Running)
                {
                    found.PendingWatches.ForEach(watch => watch());
                    found.PendingWatches.Clear();
                }
                return e;
            }
        }

        public Error SaveRestoreModelState(string modelPath, string filePath, bool save) => SaveRestoreModelState(null, modelPath, filePath, save);

        public Error SaveRestoreModelState(string target, string model, string filePath, bool save)
        {
            lock (_system.Lock)
            {
                Model found;
                string path;
                Error e = FindModel(target, model, out found, out path);
                if (e.IsError || !save)
                {
                    return e.IsError ? e : ApplyFile(null, path + "/", new[] { filePath });
                }
                try
                {
                    File.WriteAllLines(filePath, _parameters.Where(p => p.Key.StartsWith(path + "/")).Select(p =>
                        p.Key.Substring(path.Length + 1) + " = " + string.Join(" ", p.Value.Value.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
                    return Error.NoError;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    return new Error(ex);
                }
            }
        }

        public Error GetSignalValues(string target, string modelName, int[] signalIndices)
        {
            lock (_system.Lock)
            {
                Model found;
                string path;
                Error e = FindModel(target, modelName, out found, out path);
                if (e.IsError)
                {
                    return e;
                }
                SystemNode[] signals = _definition.OfType("Signal").Where(s => s.Path.StartsWith(path + "/")).ToArray();
                if (signalIndices.Any(i => i < 0 || i >= signals.Length))
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "The model " + modelName + " has " + signals.Length + " signals.");
                }
                IModelServiceStatusCallback client = Subscribers<IModelServiceStatusCallback>.Current;
                Action watch = () =>
                {
                    // Each value sent is element 0 of the signal's initial value from the system
                    // definition, so it stays the same however long the model has run; this
                    // differs from VeriStand, whose model server sends back the signals' current
                    // values.
                    double[] values = signalIndices.Select(i => signals[i].InitialValue.Value[0]).ToArray();
                    _clients.Send(new[] { client }, c => c.OnSignalValuesReceived(target, modelName, signalIndices, values, Error.NoError));
                };
                if (found.State == ModelState.Running)
                {
                    watch();
                }
                else
                {
                    found.PendingWatches.Add(watch);
                }
                return Error.NoError;
            }
        }

        public Error RegisterForParameterValueChange(string target, string parameter)
        {
            lock (_system.Lock)
            {
                if (!DoesParameterExist(target, parameter))
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown parameter: " + parameter);
                }
                string session = OperationContext.Current.SessionId;
                if (!_registrations.ContainsKey(session))
                {
                    _registrations.Add(session, new KeyValuePair<IModelServiceStatusCallback, HashSet<string>>(
                        Subscribers<IModelServiceStatusCallback>.Current, new HashSet<string>()));
                }
                _registrations[session].Value.Add(target + "\n" + parameter);
                return Error.NoError;
            }
        }

        public Error UnregisterForParameterValueChange(string target, string parameter)
        {
            lock (_system.Lock)
            {
                KeyValuePair<IModelServiceStatusCallback, HashSet<string>> registration;
                bool registered = _registrations.TryGetValue(OperationContext.Current.SessionId, out registration) && registration.Value.Remove(target + "\n" + parameter);
                return registered ? Error.NoError : GatewaySystem.Fail(GatewayError.UnknownNode, "No change of parameter " + parameter + " is registered.");
            }
        }

        // Tells each client once of each parameter that changed, under the target and name it registered it by;
        // a registration for ("", "") hears of every parameter, by its target and its name under the target.
        private void Notify(string[] paths)
        {
            foreach (var registration in _registrations.Values)
            {
                foreach (string path in paths)
                {
                    string[] parts = registration.Value.Select(key => key.Split('\n')).Where(p => p[1].Length == 0 || Resolve(p[0], p[1]) == path)
                        .OrderBy(p => p[1].Length == 0).FirstOrDefault();
                    if (parts != null)
                    {
                        string target = parts[1].Length == 0 ? TargetOf(path) : parts[0];
                        string name = parts[1].Length == 0 ? path.Substring(Prefix(target).Length) : parts[1];
                        DataArray value = new DataArray(_parameters[path]);
                        _clients.Send(new[] { registration.Key }, c => c.NotifyParameterChange(target, name, value));
                    }
                }
            }
        }
    }
}
