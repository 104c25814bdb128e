/*
 * Controls a project through run, deploy and connect and their reverses, plus the workspace
 * window, tools and quitting. IProjectInternal adds a deploy that can leave models unstarted and a
 * UI manager connection.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IProject
  {
	Error Close();

	bool Visible
	{
	  get;
	  set;
	}

	Error Run();
	Error Run(bool show_progress);
	Error Deploy();
	Error Deploy(bool show_progress);
	Error Undeploy();
	Error Connect();
	Error Connect(bool show_progress);
	Error Disconnect();
	Error OpenWorkspace();
	Error CloseWorkspace();
	Error OpenTool(string tool_path);
	Error SendToolMessage(string tool_path, string command, string data, uint timeout, out string response);
	Error SendToolMessage(string tool_path, string command, byte[] data, uint timeout, out byte[] response);
	Error Quit();
  }

  internal interface IProjectInternal
  {
	Error Deploy(bool show_progress, bool do_not_start_models);
	Error ConnectUIManager();
  }
}
