using System;
using System.Linq;

namespace NationalInstruments.VeriStand.ClientAPI
{
    #region Project maintenance
    /// <summary>
    /// Concrete class for Project.
    /// </summary>
    partial class ProjectImpl : IProject
    {
        #region Project management
        /// <summary>
        /// Closes the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Close()
        {
			// throws System.Exception
            try
            {
                // Every server call in this class is wrapped so that an exception comes back as an
                // Error instead of being thrown. Callers check the returned Error rather than
                // catching.
                return _server.Close(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

		/// <summary>
        /// Gets and sets the visibility of the project.
		/// </summary>
		/// <returns>True if the project is visible, false otherwise.</returns>
        public bool Visible
        {
            // Unlike the methods here, neither accessor catches exceptions, so a failing server
            // call is thrown to the caller.
            get
            {
                bool isVisible;
                _server.GetVisibility(_id, out isVisible);
                return isVisible;
            }
            set
            {
                _server.SetVisibility(_id, value);
            }
        }

        /// <summary>
        /// Quits the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Quit()
        {
			// throws System.Exception
            try
            {
                return _server.Quit(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Runs the project (connect and starts the VIs
        /// but does not deploy from disk).
        /// </summary>
        /// <param name="show_progress">Indicates whether to display progress messages.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Run(bool show_progress)
        {
            try
            {
                // show_progress is forwarded unchanged. The parameterless overload passes false.
                return _server.Run(_id, show_progress);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }
        /// <summary>
        /// Runs the project (connect and starts the VIs
        /// but does not deploy from disk).
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Run()
        {
            // Progress messages are off when no flag is given.
            return Run(false);
        }

        /// <summary>
        /// Deploys the project.
        /// </summary>
		/// <param name="show_progress">Indicates whether to display progress messages.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Deploy(bool show_progress)
        {
			// Passes false for do_not_start_models, the same as the parameterless overload, so the
			// two differ only in the progress setting.
			return Deploy(show_progress, false);
        }

        /// <summary>
        /// Deploys the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Deploy()
        {
            // Both flags are false: no progress messages and do_not_start_models unset.
            return Deploy(false, false);
        }

        /// <summary>
        /// Undeploys the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Undeploy()
        {
            try
            {
                // Undeploy takes no progress flag, unlike Deploy and Run.
                return _server.Undeploy(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Connects the project.
        /// </summary>
        /// <param name="show_progress">Indicates whether to display progress messages.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Connect(bool show_progress)
        {
            try
            {
                return _server.Connect(_id, show_progress);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Connects the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Connect()
        {
            // Progress messages are off when no flag is given.
            return Connect(false);
        }

        /// <summary>
        /// Disconnects the project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Disconnect()
        {
            try
            {
                return _server.Disconnect(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Opens the project workspace.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error OpenWorkspace()
        {
            try
            {
                return _server.OpenWorkspace(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Closes the project workspace.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error CloseWorkspace()
        {
            try
            {
                return _server.CloseWorkspace(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Opens a tool in a project.
        /// </summary>
        /// <param name="tool_path">Path to the tool.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error OpenTool(string tool_path)
        {
            try
            {
                // tool_path is forwarded without any check here. An invalid path shows up as the
                // server's Error or as an exception turned into an Error.
                return _server.OpenTool(_id, tool_path);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }



        /// <summary>
        /// response is assigned before the try because an out parameter must be set on every path.
        /// Without it, the return in the catch would not compile.
        /// </summary>
        public Error SendToolMessage(string tool_path, string command, 
            string data, uint timeout, out string response)
        {
			// throws System.Exception
            response = String.Empty;
            try
            {
                return _server.SendToolMessage(_id, tool_path, 
                     command, data, timeout, out response);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Same pattern for binary payloads. The empty array gives the catch path a non-null
        /// response, and a server call that returns replaces it through its own out argument.
        /// </summary>
        public Error SendToolMessage(string tool_path, string command, 
            byte[] data, uint timeout, out byte[] response)
        {
			// throws System.Exception
            response = new byte[0];
            try
            {
                return _server.SendToolMessage(_id, tool_path, 
                    command, data, timeout, out response);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        #endregion

        #region IProjectInternal Members

        /// <summary>
        /// Deploys the project.
        /// </summary>
        /// <param name="show_progress">Indicates whether to display progress messages.</param>
        /// <param name="do_not_start_models">Indicates whether to start simulated models.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error Deploy(bool show_progress, bool do_not_start_models)
        {
            try
            {
                // All Deploy overloads end here, so this is the only place in this class that
                // calls the server's Deploy.
                return _server.Deploy(_id, show_progress,
                    do_not_start_models);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        #endregion
        /// <summary>
        /// Connects the user interface manager to the current project.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error ConnectUIManager()
        {
            try
            {
                // throws System.Exception
                return _server.ConnectUIManager(_id);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }
    }
    #endregion
}
