/*
 * Wraps one model on a server reached by address and turns model calls into server calls that
 * return an Error instead of throwing. Each instance gets its ClientModelServer from the shared
 * ClientServerManager instance and opens the connection while it is being constructed. Every
 * method then chooses a server overload. When _target is empty it uses the overload that takes
 * only the model name, and otherwise it uses the overload that takes the target and the name.
 * Exceptions raised during a call come back as an Error built from the exception.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    internal class ModelImpl : IModel
    {
        private string _name;
        private string _target;
        private ClientModelServer _server;

        /// <summary>
        /// Leaves _target empty, so every later call goes to the server overloads that take only
        /// the model name.
        /// </summary>
        public ModelImpl(string modelname, string address)
        {
            _target = string.Empty;
            _name = modelname;
            try
            {
                // find or create the channel factory with the parameters so far.
                // transport bindings may change dynamicly for an interface object
                _server = ClientServerManager<ClientModelServer>.TheInstance.GetClientServer(address);
                // open the connection
                _server.MakeConnection();
            }
            catch (System.Exception)
            {
                // If the lookup or MakeConnection throws, any channel already obtained is disposed
                // and the exception is rethrown, so construction fails instead of returning an
                // unconnected model.
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }
        /// <summary>
        /// Passing an empty target gives the same routing as the two-argument constructor.
        /// </summary>
        public ModelImpl(string target, string modelname, string address)
        {
            _target = target;
            _name = modelname;
            try
            {
                // find or create the channel factory with the parameters so far.
                // transport bindings may change dynamicly for an interface object
                _server = ClientServerManager<ClientModelServer>.TheInstance.GetClientServer(address);
                // open the connection
                _server.MakeConnection();
            }
            catch (System.Exception)
            {
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        public Error GetModelExecutionState(out double time, out ModelState state)
        {
            // These defaults are what the caller receives when the server reports an error or
            // throws, so a failed query still shows state as Running.
            time = 0;
            state = ModelState.Running;
            Error err;
            try
            {
                byte status = 0;
                if (_target == string.Empty)
                {
                    err = _server.GetModelExecutionState(_name, out time, out status);
                }
                else
                {
                    err = _server.GetModelExecutionState(_target, _name, out time, out status);
                }

                if (!err.IsError)
                {
                    // The raw status byte is cast straight to ModelState, and only when the server
                    // call succeeded.
                    state = (ModelState)status;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including a connection failure, is returned as an Error rather
                // than propagated.
                err = new Error(ex);
            }
            return err;
        }

        public Error SetModelExecutionState(ModelCommand command)
        {
            // ask the server to execute the command...
            try
            {
                if (_target == string.Empty)
                {
                    // The command enum is sent to the server as its byte value.
                    return _server.SetModelExecutionState(_name, (byte)command);
                }
                else
                {
                    return _server.SetModelExecutionState(_target, _name, (byte)command);
                }
            }
            catch (System.Exception ex)
            {
                return new Error(ex);
            }
        }

        public Error SaveModelState(string filePath)
        {
            try
            {
                if (_target == string.Empty)
                {
                    // SaveRestoreModelState handles both directions. True here selects saving,
                    // while RestoreModelState passes false for the same file path argument.
                    return _server.SaveRestoreModelState(_name, filePath, true);
                }
                else
                {
                    return _server.SaveRestoreModelState(_target, _name, filePath, true);
                }
            }
            catch (System.Exception ex)
            {
                return new Error(ex);
            }
        }

        public Error RestoreModelState(string filePath)
        {
            // ask the server to execute the command...
            try
            {
                if (_target == string.Empty)
                {
                    return _server.SaveRestoreModelState(_name, filePath, false);
                }
                else
                {
                    return _server.SaveRestoreModelState(_target, _name, filePath, false);
                }
            }
            catch (System.Exception ex)
            {
                return new Error(ex);
            }
        }
    }
}
