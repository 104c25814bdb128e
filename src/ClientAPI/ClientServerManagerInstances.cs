/*
 * Returns the one data client cached per address, creating and initializing it on first request.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  /// <summary>
  /// Shows available client servers
  /// </summary>
  internal static class ClientServerManagerInstances
  {
    public static IDataServicesClient GetDataServices(string address)
    {
      // An empty address is cached under "localhost", but the client itself is initialized with
      // the empty string.
      return ClientServerManager<ClientDataServer>.TheInstance.GetClientServer(address);
    }
  }
}
