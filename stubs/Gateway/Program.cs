// Stand-in for the VeriStand Gateway: runs the gateway's services at the address given until it is stopped (Ctrl+C).
using System;
using System.Threading;

namespace NationalInstruments.VeriStand.Gateway
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && args[1] != "--legacy-calibration"))
            {
                Console.Error.WriteLine("usage: Gateway.exe <address to listen on, e.g. 127.0.0.1> [--legacy-calibration]");
                return 2;
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var host = new GatewayHost(args[0], args.Length == 2))
            {
                host.Start();
                Console.WriteLine("VeriStand Gateway stand-in listening on " + args[0] + ". Ctrl+C stops it.");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
