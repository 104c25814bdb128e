// Stand-in for the VeriStand Gateway: hosts, over net.tcp at one address, one WCF service per client class of the
// library, all answered from one system kept in memory, and the HTTP service locator that tells their ports.
// Mono cannot share a net.tcp port between services, so each service of a location takes the next port after the
// location's port in the settings, and clients learn it from the locator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using ServiceConfiguration = NationalInstruments.VeriStand.ClientAPI.ServiceConfiguration;

namespace NationalInstruments.VeriStand.Gateway
{
    public class GatewayHost : IDisposable
    {
        private readonly ServiceConfiguration _configuration = new ServiceConfiguration();
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();
        private readonly List<IDisposable> _services = new List<IDisposable>();
        private readonly Dictionary<string, int> _ports = new Dictionary<string, int>();
        private readonly HttpListener _locator = new HttpListener();
        private readonly string _address;

        public GatewayHost(string address, bool legacyCalibration = false)
        {
            _address = address;
            _configuration.ReadConfiguration();
            var system = new GatewaySystem(address) { LegacyCalibration = legacyCalibration };
            var data = new DataServer(system);
            Host<IDataServices2>(data, "DataServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IProjectServices>(new ProjectServer(system, data), "ProjectServer", _configuration.ProjectURIBase, _configuration.ProjectPortNumber);
            Host<IChannelServices>(new ChannelServer(system), "ChannelServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IFaultServices>(new FaultServer(system), "FaultServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<ICalibrationServices2>(new CalibrationServer2(system), "CalibrationServer2", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<ICalibrationServices>(new CalibrationServer(system), "CalibrationServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IStimulusProfileSessionServices>(new StimulusProfileSessionServer(system), "StimulusProfileSessionServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IFileTransferServices>(new FileTransferServer(), "IFileTransferServer", _configuration.ServerURIBase, _configuration.ServerStreamingPortNumber, _configuration.TcpStreaming);
            Host<IModelServices2>(new ModelServer(system), "ModelServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IAlarmServices2>(new AlarmServer(system), "AlarmServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<IErrorProvidingServices>(new ErrorProvidingServer(system), "ErrorProvidingServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<ICustomDeviceServices>(new CustomDeviceServer(system), "CustomDeviceServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<Contracts.WaveformStreaming.IWaveformStreamingServices>(new WaveformStreamingServer(system), "WaveformStreamingServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
            Host<Contracts.Logging.IDataLoggingServices>(new DataLoggingServer(system), "DataLoggingServer", _configuration.ServerURIBase, _configuration.ServerPortNumber);
        }

        private void Host<TContract>(object service, string serviceName, string uriBase, int locationPort, ChannelBindingSettings settings = null)
        {
            settings = settings ?? _configuration.TcpBinding;
            int port = locationPort;
            while (_ports.ContainsValue(port))
            {
                port++;
            }
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = settings.TransferMode,
                MaxBufferPoolSize = settings.MaxBufferPoolSize,
                MaxBufferSize = settings.MaxBufferSize,
                MaxReceivedMessageSize = settings.MaxReceivedMessageSize,
                CloseTimeout = TimeSpan.Parse(settings.CloseTimeout),
                OpenTimeout = TimeSpan.Parse(settings.OpenTimeout),
                ReceiveTimeout = TimeSpan.Parse(settings.ReceiveTimeout),
                SendTimeout = TimeSpan.Parse(settings.SendTimeout),
            };
            settings.ReaderQuotas.CopyTo(binding.ReaderQuotas);
            var host = new ServiceHost(service);
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().MaxItemsInObjectGraph = settings.MaxItemsInObjectGraph;
            host.AddServiceEndpoint(typeof(TContract), binding, "net.tcp://" + _address + ":" + port + uriBase + serviceName);
            _hosts.Add(host);
            _ports[(uriBase + serviceName).TrimStart('/')] = port;
            if (service is IDisposable)
            {
                _services.Add((IDisposable)service);
            }
        }

        public void Start()
        {
            // The services share the process's thread pool, whose threads block in Mono's net.tcp receive loops (those
            // of clients in the same process too); without threads at hand, a new connection can wait for one for good.
            ThreadPool.SetMinThreads(100, 100);
            foreach (ServiceHost host in _hosts)
            {
                host.Open();
            }
            _locator.Prefixes.Add("http://" + _address + ":" + _configuration.ServiceLocatorPortNumber + "/");
            _locator.Start();
            new Thread(AnswerLocatorQueries) { IsBackground = true }.Start();
        }

        private void AnswerLocatorQueries()
        {
            while (_locator.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _locator.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                int port;
                string answer = path.Length == 0 ? "VeriStand Gateway" :
                    _ports.TryGetValue(path, out port) ? string.Format(CultureInfo.InvariantCulture, "{0} {0}", port) : null;
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "Unknown service");
                try
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is IOException || ex is HttpListenerException)
                {
                    context.Response.Abort(); // the client gave up before the answer; the next query is answered
                }
            }
        }

        public void Dispose()
        {
            foreach (IDisposable service in _services)
            {
                service.Dispose();
            }
            if (_locator.IsListening)
            {
                _locator.Stop();
            }
            foreach (ServiceHost host in _hosts)
            {
                try
                {
                    host.Close(TimeSpan.FromSeconds(3));
                }
                catch (Exception)
                {
                    host.Abort();
                }
            }
        }
    }
}
