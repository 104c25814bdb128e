using System;
using System.IO;
using System.Net;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Internal.HttpServiceLocator
{
    /// <summary>
    /// Client half of the service locator: an HTTP server on the gateway machine, at the locator port of the settings,
    /// that answers which ports a service listens on. GET / answers when the locator runs;
    /// GET /{service path} answers "securedPort unsecuredPort" for a service it knows and 404 otherwise.
    /// </summary>
    internal static class HttpServiceLocatorUtils
    {
        private const int TimeoutMilliseconds = 2000;

        public static bool IsServerAvailable(string address)
        {
            string answer;
            return TryGet(address, string.Empty, out answer);
        }

        public static bool TryGetServicePorts(string address, string servicePath, out string securedPort, out string unsecuredPort)
        {
            securedPort = unsecuredPort = null;
            string answer;
            if (!TryGet(address, servicePath.TrimStart('/'), out answer))
            {
                return false;
            }
            string[] ports = answer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (ports.Length != 2)
            {
                return false;
            }
            securedPort = ports[0];
            unsecuredPort = ports[1];
            return true;
        }

        private static bool TryGet(string address, string path, out string answer)
        {
            answer = null;
            var configuration = new ServiceConfiguration();
            configuration.ReadConfiguration();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://" + address + ":" + configuration.ServiceLocatorPortNumber + "/" + path);
                request.Timeout = TimeoutMilliseconds;
                request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd().Trim();
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
