// Part of the stand-in for the VeriStand Gateway: the project server ("ProjectServer"). A project file is a text file
// with a line "SystemDefinition = <path>" (relative to the project file); running, deploying and connecting a project
// act on the gateway's system through its data server. Opened tools answer messages as the custom devices do.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class ProjectServer : GatewayService<IServiceStatusCallback>, IProjectServices
    {
        private class Project
        {
            public string Path;
            public string SystemDefinition;
            public bool Visible = true;
            public bool WorkspaceOpen;
            public readonly HashSet<string> Tools = new HashSet<string>();
        }

        private readonly DataServer _data;
        private readonly Dictionary<int, Project> _projects = new Dictionary<int, Project>();
        private int _lastId;

        public ProjectServer(GatewaySystem system, DataServer data)
            : base(system)
        {
            _data = data;
        }

        private Error Find(int project_id, out Project project)
        {
            lock (_projects)
            {
                return _projects.TryGetValue(project_id, out project) ? Error.NoError : GatewaySystem.Fail(GatewayError.UnknownNode, "No project is open under the id " + project_id);
            }
        }

        private Error With(int project_id, System.Func<Project, Error> action)
        {
            Project project;
            Error e = Find(project_id, out project);
            return e.IsError ? e : action(project);
        }

        /// <summary>
        /// username and password are ignored, and opening the same file twice gives two projects
        /// with different ids.
        /// </summary>
        public Error Open(string project_path, string username, string password, out int project_id)
        {
            project_id = 0;
            if (!File.Exists(project_path))
            {
                return new Error(ClientErrors.kPathNotFound, project_path);
            }
            string line = File.ReadAllLines(project_path).FirstOrDefault(l => l.Trim().StartsWith("SystemDefinition"));
            if (line == null || !line.Contains("="))
            {
                return GatewaySystem.Fail(GatewayError.InvalidSystemDefinition, project_path + " names no system definition.");
            }
            lock (_projects)
            {
                project_id = ++_lastId;
                _projects.Add(project_id, new Project
                {
                    Path = Path.GetFullPath(project_path),
                    SystemDefinition = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(project_path)), line.Substring(line.IndexOf('=') + 1).Trim()),
                });
                return Error.NoError;
            }
        }

        public Error Close(int project_id) => With(project_id, p =>
        {
            lock (_projects)
            {
                _projects.Remove(project_id);
            }
            return Error.NoError;
        });

        public Error Quit(int project_id) => With(project_id, p =>
        {
            lock (_projects)
            {
                _projects.Clear();
            }
            return Error.NoError;
        });

        public Error SetVisibility(int project_id, bool visible) => With(project_id, p =>
        {
            p.Visible = visible;
            return Error.NoError;
        });

        public Error GetVisibility(int project_id, out bool visible)
        {
            Project project;
            Error e = Find(project_id, out project);
            visible = !e.IsError && project.Visible;
            return e;
        }

        /// <summary>
        /// show_progress is ignored; no progress or UI is shown, here or in Deploy and Connect.
        /// </summary>
        public Error Run(int project_id, bool show_progress) => With(project_id, p =>
        {
            p.WorkspaceOpen = true;
            return _data.ConnectToSystem(p.SystemDefinition, true, 0, string.Empty, new string[0], false);
        });

        public Error Deploy(int project_id, bool show_progress, bool do_not_start_models) =>
            With(project_id, p => _data.ConnectToSystem(p.SystemDefinition, true, 0, string.Empty, new string[0], do_not_start_models));

        public Error Connect(int project_id, bool show_progress) =>
            With(project_id, p => _data.ConnectToSystem(p.SystemDefinition, false, 0, string.Empty, new string[0], false));

        public Error Undeploy(int project_id) => With(project_id, p => _data.DisconnectFromSystem(_system.Password, true));

        public Error Disconnect(int project_id) => With(project_id, p => _data.DisconnectFromSystem(_system.Password, false));

        public Error OpenWorkspace(int project_id) => With(project_id, p =>
        {
            p.WorkspaceOpen = true;
            return Error.NoError;
        });

        public Error CloseWorkspace(int project_id) => With(project_id, p =>
        {
            p.WorkspaceOpen = false;
            return Error.NoError;
        });

        public Error OpenTool(int project_id, string tool_path) => With(project_id, p =>
        {
            p.Tools.Add(tool_path);
            return Error.NoError;
        });

        /// <summary>
        /// timeout is ignored, and the reply is built from the tool path, command and data rather
        /// than from a running tool, once that tool path has been opened under the project.
        /// </summary>
        public Error SendToolMessage(int project_id, string tool_path, string command, string data, uint timeout, out string response)
        {
            char[] reply;
            Error e = SendToolMessage(project_id, tool_path, command, (data ?? string.Empty).ToCharArray(), out reply);
            response = new string(reply);
            return e;
        }

        public Error SendToolMessage(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response)
        {
            return SendToolMessage(project_id, tool_path, command, data, out response);
        }

        private Error SendToolMessage<T>(int project_id, string tool_path, string command, T[] data, out T[] response)
        {
            Project project;
            response = new T[0];
            Error e = Find(project_id, out project);
            if (!e.IsError && !project.Tools.Contains(tool_path))
            {
                return GatewaySystem.Fail(GatewayError.UnknownNode, "The tool is not open: " + tool_path);
            }
            return e.IsError ? e : CustomDeviceServer.Reply(tool_path, command, data, out response);
        }

        public Error GetActiveProjects(out string[] active_projects)
        {
            lock (_projects)
            {
                active_projects = _projects.Values.Select(p => p.Path).ToArray();
                return Error.NoError;
            }
        }

        /// <summary>
        /// Nothing connects here; only the project id is checked.
        /// </summary>
        public Error ConnectUIManager(int project_id) => With(project_id, p => Error.NoError);
    }
}
