/*
 * Streams a set of channels over UDP. Deploy takes no arguments, so Multicast, MaxRate, ClientPort
 * and ByteOrder are the inputs it has, and it returns the address, port and IDs to receive with.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IUDPChannelStreamSession
  {
	Error DeployUDPChannelStreamSession(out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids);
	Error UndeployUDPChannelStreamSession();

	bool Multicast
	{
	  get;
	  set;
	}

	double MaxRate
	{
	  get;
	  set;
	}

	ushort ClientPort
	{
	  get;
	  set;
	}

	ByteOrder ByteOrder
	{
	  get;
	  set;
	}
  }
}
