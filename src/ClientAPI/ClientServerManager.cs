using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ClientAPI
{
  internal class ClientServerManager<T> where T : IClientServer, new()
  {
    #region public methods
    /// <summary>
    /// Returns a client-server with the given address
    /// </summary>
    /// <param name="address">the address of the target where to connect</param>
    /// <returns></returns>
    public T GetClientServer(string address)
    {
      // An empty address shares the "localhost" entry, but InitializeServer still receives the
      // address as passed in. A null address is not mapped, so the dictionary lookup throws
      // ArgumentNullException.
      string sanitizedAddress = address == string.Empty ? "localhost" : address;

      // Keeps check-then-add atomic so concurrent callers for one address always get the same
      // server instance.
      lock (_serverDictionary)
      {
        if (!_serverDictionary.ContainsKey(sanitizedAddress))
        {
          T aServer = new T();
          aServer.InitializeServer(address);
          _serverDictionary.Add(sanitizedAddress, aServer);
        }
        return _serverDictionary[sanitizedAddress];
      }
    }
    #endregion

    #region ctor
    /// <summary>
    /// Singleton constructor
    /// </summary>
    private ClientServerManager()
    {
      _serverDictionary = new Dictionary<string, T>();
    }
    #endregion

    #region singleton members
    public static ClientServerManager<T> TheInstance { get { return SingletonCreator.TheInstance; } }
    #endregion

    #region member variables
    //dictionary of servers
    internal Dictionary<string, T> _serverDictionary;
    #endregion

    #region nested classes
    /// <summary>
    /// The singleton is built by this nested type's static field initializer, so each closed type T
    /// gets its own manager and its own dictionary.
    /// </summary>
    private class SingletonCreator
    {
      private SingletonCreator() { }
      //creates a new singleton
      internal static readonly ClientServerManager<T> TheInstance = new ClientServerManager<T>();
    }
    #endregion
  }
}
