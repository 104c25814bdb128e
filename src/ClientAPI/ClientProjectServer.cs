using System;
using System.Linq;
using NationalInstruments.VeriStand.Contracts;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI
{
  /// <summary>
  /// Callbacks from the service run on WCF's own threads instead of being posted back to the
  /// caller's synchronization context. A UI thread blocked in one of these calls is therefore not
  /// needed for a callback to run.
  /// </summary>
  [CallbackBehavior(UseSynchronizationContext = false)]
  internal class ClientProjectServer : ServiceClient<IProjectServices>, IProjectServices, IClientServer
  {
    #region ctor
    /// <summary>
    /// Construction does no network work; the endpoint address is supplied later through
    /// InitializeServer.
    /// </summary>
    public ClientProjectServer() { }
    public void InitializeServer(String address)
    {
      InitializeChannel("ProjectServer", address, ServerServiceLocation.VeriStandProject);
    }
    #endregion
    #region expose IProjectServices
    /// <summary>
    /// Opens a VeriStand project and adds it to the project dictionary, or retrieves the ID of an already open project.
    /// </summary>
    /// <param name="project_path">the path to the project file.</param>
    /// <param name="username">if project has a username and password, they should be provided</param>
    /// <param name="password">the password for the project (when project has security on)</param>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error (if any, e.g. project file does not exist, bad username, etc.)</returns>
    public Error Open(string project_path, string username, string password, out int project_id)
    {
      // Every member below has the same shape: connect, forward to the proxy, and on any exception
      // dispose the channel and rethrow. A failure the service reports as an Error value is
      // returned as is and leaves the channel in place; only exceptions tear it down.
      try
      {
        MakeConnection();
        return _proxy.Open(project_path, username, password, out project_id);
      }
      catch (Exception)
      {
        // The channel is released before the exception propagates, because a WCF channel that has
        // faulted cannot be used for further calls.
        DisposeChannel();
        // A bare throw rethrows the original exception with its stack trace, so callers see the
        // real communication or service fault rather than a wrapper.
        throw;
      }
    }// Open

    /// <summary>
    /// Closes the VeriStand Project
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error (if any, e.g. project has not been opened by the server, etc.)</returns>
    public Error Close(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.Close(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// Close

    /// <summary>
    /// Makes the project visible for the current user or hides it from the current user.
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="visible">use true to show the project and false to hide it</param>
    /// <returns>error, if any (if project is not open or does not exist)</returns>
    public Error SetVisibility(int project_id, bool visible)
    {
      try
      {
        MakeConnection();
        return _proxy.SetVisibility(project_id, visible);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// SetVisibility

    /// <summary>
    /// returns visibility status of the specified project (whether it is shown or hidden)
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="visible">the visibility flag</param>
    /// <returns>error in case project does not exist</returns>
    public Error GetVisibility(int project_id, out bool visible)
    {
      try
      {
        MakeConnection();
        return _proxy.GetVisibility(project_id, out visible);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// GetVisibility

    /// <summary>
    /// Runs the specified project.
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="show_progress">show progress UI or not</param>
    /// <returns>errors (if any, e.g. project does not exist)</returns>
    public Error Run(int project_id, bool show_progress)
    {
      try
      {
        MakeConnection();
        return _proxy.Run(project_id, show_progress);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// Run

    /// <summary>
    /// Deploys the specified VeriStand project.
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="show_progress">show progress UI or not</param>
    /// <param name="do_not_start_models">do not start models on deployment (leave them idling)</param>
    /// <returns>errors, if any (e.g. the project is either not valid, does not exist, or is already deployed)</returns>
    public Error Deploy(int project_id, bool show_progress, bool do_not_start_models)
    {
      try
      {
        MakeConnection();
        return _proxy.Deploy(project_id, show_progress, do_not_start_models);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// Deploy

    /// <summary>
    /// Undeploys the specified project: stops models, closes file streaming.
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error if any (e.g. project does not exist or not already deployed)</returns>
    public Error Undeploy(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.Undeploy(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// Undeploy

    /// <summary>
    /// Connects the specified project to the systems defined in it
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="show_progress">show the progress of connect UI to the specified user</param>
    /// <returns>error code if any</returns>
    public Error Connect(int project_id, bool show_progress)
    {
      try
      {
        MakeConnection();
        return _proxy.Connect(project_id, show_progress);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//Connect

    /// <summary>
    /// Disconnects the specified project
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error code if any</returns>
    public Error Disconnect(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.Disconnect(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//Disconnect

    /// <summary>
    /// Open the system explorer interface
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error code if any</returns>
    public Error OpenWorkspace(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.OpenWorkspace(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//OpenWorkspace

    /// <summary>
    /// Close the system explorer interface, if it is open
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error code if any</returns>
    public Error CloseWorkspace(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.CloseWorkspace(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//CloseWorkspace

    /// <summary>
    /// Opens the specified custom tool
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="tool_path">the path to the tool (if it was embedded into the current session at Project development time)</param>
    /// <returns>error code if any</returns>
    public Error OpenTool(int project_id, string tool_path)
    {
      try
      {
        MakeConnection();
        return _proxy.OpenTool(project_id, tool_path);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//OpenTool

    /// <summary>
    /// Sends a message with the specified text data to the specified custom tool
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <param name="tool_path">the path to the tool</param>
    /// <param name="command">command to send to the tool</param>
    /// <param name="data">string data passed to the tool</param>
    /// <param name="timeout">time in ms to wait for the response</param>
    /// <param name="response">string response returned from the tool</param>
    /// <returns>error if any (e.g. tool is not open/does not exist/timeout error, etc.)</returns>
    public Error SendToolMessage(int project_id, string tool_path, string command, string data, uint timeout, out string response)
    {
      // Out arguments are passed by reference, so if the call below throws, the caller's variable
      // holds an empty string instead of whatever it held before.
      response = "";
      try
      {
        MakeConnection();
        // The timeout is forwarded unchanged in milliseconds; being a uint, it can never be
        // negative.
        return _proxy.SendToolMessage(project_id, tool_path, command, data, timeout, out response);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//SendToolMessage

    /// <summary>
    /// Sends a message with the specified binary data to the specified custom tool
    /// </summary>
    /// <param name="project_id">the id number of the project (use attribute IDs in the Attributes dictionary)</param>
    /// <param name="tool_path">the path to the tool</param>
    /// <param name="command">command to send to the tool</param>
    /// <param name="data">string data passed to the tool</param>
    /// <param name="timeout">time in ms to wait for the response</param>
    /// <param name="response">binary data returned from the tool</param>
    /// <returns>error if any (e.g. tool is not open/does not exist/timeout error, etc.)</returns>
    public Error SendToolMessage(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response)
    {
      // For the same reason, the caller's variable holds a zero-length array if the call throws,
      // unless the proxy had already written a response.
      response = new byte[0];
      try
      {
        MakeConnection();
        return _proxy.SendToolMessage(project_id, tool_path, command, data, timeout, out response);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//SendToolMessage

    /// <summary>
    /// Closes the project; the project must be closed before the session ends
    /// </summary>
    /// <param name="project_id">the id number of the project</param>
    /// <returns>error code if any</returns>
    public Error Quit(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.Quit(project_id);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//Quit

    /// <summary>
    /// Gets the paths to active projects on the server
    /// </summary>
    /// <param name="active_projects">paths to active projects</param>
    /// <returns>error (if any) in case project could not be found/not open</returns>
    public Error GetActiveProjects(out string[] active_projects)
    {
      try
      {
        MakeConnection();
        return _proxy.GetActiveProjects(out active_projects);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//GetActiveProjects

    /// <summary>
    /// Connects to custom UI Manager on Project Manager desktop
    /// </summary>
    /// <param name="project_id">the id number of the project(defined only one is expected)</param>
    /// <returns>error (if any) in case project could not be found/not open</returns>
    public Error ConnectUIManager(int project_id)
    {
      try
      {
        MakeConnection();
        return _proxy.ConnectUIManager(project_id);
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
