/*
 * Sends commands to one custom device through a client custom device server. The device path given
 * at construction is attached to every SendMessage call, which comes in byte-array and string
 * forms for data and response.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
   [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
   internal class CustomDeviceImpl : ICustomDevice
   {
      private String _devicePath;
      private ClientCustomDeviceServer _server;

      public CustomDeviceImpl(String device_path, String address)
      {
          // Stored before the connection attempt and never changed, so one instance always
          // addresses the same device.
          _devicePath = device_path;
         try
         {
             _server = VeriStand.ClientAPI.ClientServerManager<ClientCustomDeviceServer>.TheInstance.GetClientServer(address);
             _server.MakeConnection();
         }
         catch (Exception)
         {
             if (_server != null)
             {
                 _server.DisposeChannel();
             }
             throw;
         }
      }
      
      public Error SendMessage(String command, Byte[] data, UInt32 timeout, out Byte[] response)
      {
         Error error = Error.NoError;
         // The response is preset to empty so the exception path returns a defined value; the
         // server call replaces it on success.
         response = new Byte[0];
         try
         {
            error = _server.SendMessage(_devicePath, command, data, timeout, out response);
            return error;
         }
         catch (Exception e){ error = new Error(e); }
         return  error;
      }

      public Error SendMessage(String command, String data, UInt32 timeout, out String response)
      {
         Error error = Error.NoError;
         // Same as the byte form, with an empty string as the fallback response.
         response = String.Empty;
         try
         {
            error = _server.SendMessage(_devicePath, command, data, timeout, out response);
            return error;
         }
         catch (Exception e){ error = new Error(e); }
         return  error;
      }
   }
}
