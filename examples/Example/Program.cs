// Connects to a VeriStand Gateway, deploys a system definition, sets two channels, reads them back and prints them.
using System;
using NationalInstruments.VeriStand.ClientAPI;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exit codes are 2 for wrong usage, 1 when any gateway call fails, and 0 on success.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe <gateway address> <system definition file>");
            return 2;
        }
        IWorkspace2 workspace = new Factory().GetIWorkspace2(args[0]);
        // The first argument is the gateway address and the second is the system definition path.
        // Passing true asks for that definition to be deployed while connecting.
        Error error = workspace.ConnectToSystem(args[1], true, 60000);
        if (error.IsError)
        {
            Console.Error.WriteLine(error);
            return 1;
        }
        // The values are matched to the channels by index, so both arrays must keep the same order
        // and length.
        string[] channels = { "Targets/Controller/User Channels/Engine Speed", "Targets/Controller/User Channels/Throttle" };
        error = workspace.SetMultipleChannelValues(channels, new[] { 2500.0, 0.75 });
        double[] values;
        if (!error.IsError)
        {
            error = workspace.GetMultipleChannelValues(channels, out values);
            // The loop runs only if the read succeeded, because error does not change inside it.
            for (int i = 0; !error.IsError && i < channels.Length; i++)
            {
                Console.WriteLine(channels[i] + " = " + values[i]);
            }
        }
        // Disconnects and undeploys whether or not the set or read failed. The result of this call
        // is ignored, so the exit code reflects the last set or read.
        workspace.DisconnectFromSystem(string.Empty, true);
        Console.Error.WriteLine(error.IsError ? error.ToString() : string.Empty);
        return error.IsError ? 1 : 0;
    }
}
