/*
 * Connects to the gateway at address and opens the project there, throwing when connecting fails
 * or when Open returns an Error with a nonzero code.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal partial class ProjectImpl : IProject, IProjectInternal
    {
        ClientProjectServer _server;
        int _id;

        internal ProjectImpl(string project_path, string username,
            string password, string address)
        {
            try
            {
                _server = ClientServerManager<ClientProjectServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
            }
            catch (Exception)
            {
                // _server is still null when GetClientServer itself threw, so a channel is
                // disposed only when a server was obtained, and the exception is then rethrown.
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }

            Error result = _server.Open(project_path, username, password, out _id);
            if (result)
            {
                throw new VeriStandException(result);
            }
        }
    }
}
