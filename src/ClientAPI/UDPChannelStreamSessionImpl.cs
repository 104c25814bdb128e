/*
 * Tracks one UDP stream for a fixed channel list, which the owning WorkspaceImpl deploys and
 * undeploys on the server. The address, port, packet size and ids the server returns are cached
 * here. A second deploy while deployed returns copies of those cached values without contacting
 * the server. The workspace's system-state event and the two public methods share the cached
 * fields, so all three lock on this object, and a change to Idle drops the cached deployment. The
 * finalizer unsubscribes and tries to undeploy, ignoring any exception.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal class UDPChannelStreamSessionImpl
        : IUDPChannelStreamSession
    {
        private String[] _channels;
        private bool _deployed;
        private WorkspaceImpl _workspace;
        private String _address;
        private UInt16 _port;
        private Int32 _maxPacketSize;
        private Int32[] _channelIds;
        private Int32[] _packetIds;
        private Int64[] _streamIds;

        public UDPChannelStreamSessionImpl(WorkspaceImpl wksp, String[] channels)
        {
            _workspace = wksp;

            _channels = channels;
            _deployed = false;

            _address = String.Empty;
            _port = 0;
            _maxPacketSize = 0;
            _channelIds = new Int32[0];
            _packetIds = new Int32[0];

            // These settable properties are read only when DeployUDPChannelStreamSession actually
            // contacts the server, so changing them while deployed has no effect until an undeploy
            // and a new deploy.
            this.Multicast = true;
            this.ClientPort = 0;
            this.MaxRate = Double.PositiveInfinity;

            _streamIds = null;
            ByteOrder = ClientAPI.ByteOrder.BigEndian;

            // The subscription lets a system returning to Idle clear the cached deployment without
            // any undeploy call from the user.
            _workspace.OnSystemStateChange += new DOnSystemStateChange(OnSystemStateChange);
        }

        private void OnSystemStateChange(Byte state)
        {
            lock (this)
            {
                if (state == (Byte)SystemState.Idle)
                {
                    _deployed = false;

                    _address = String.Empty;
                    _port = 0;
                    _maxPacketSize = 0;
                    _channelIds = new Int32[0];
                    _packetIds = new Int32[0];

                    _streamIds = null;
                }
            }
        }

        public Error DeployUDPChannelStreamSession(
            out String address,
            out UInt16 port,
            out Int32 max_packet_size,
            out Int32[] channel_ids,
            out Int32[] packet_ids)
        {
            lock (this)
            {
                Error e;
                if (!_deployed)
                {
                    e = _workspace.DeployUDPChannelStreamSession(_channels, this.MaxRate, this.Multicast,
                        this.ClientPort, this.ByteOrder, out address, out port, out max_packet_size, out channel_ids,
                        out packet_ids, out _streamIds);
                    if (!e)
                    {
                        _deployed = true;
                        _address = address;
                        _port = port;
                        _maxPacketSize = max_packet_size;
                        // Ids are cloned when stored and again when returned, so a caller editing
                        // its arrays cannot change what a later deploy call hands back.
                        _channelIds = channel_ids.Clone() as Int32[];
                        _packetIds = packet_ids.Clone() as Int32[];
                    }
                }
                else
                {
                    e = Error.NoError;
                    address = _address;
                    port = _port;
                    max_packet_size = _maxPacketSize;
                    channel_ids = _channelIds.Clone() as Int32[];
                    packet_ids = _packetIds.Clone() as Int32[];
                }

                return e;
            }
        }

        public Error UndeployUDPChannelStreamSession()
        {
            lock (this)
            {
                Error e;
                if (_deployed)
                {
                    e = _workspace.UndeployUDPChannelStreamSession(_streamIds);
                    // UnknownSession is treated like success: the server no longer knows the
                    // stream, so the local state is cleared and the next deploy asks for a new
                    // one. Any other error leaves the session marked deployed with its cached
                    // values.
                    if (!e || e.ErrorCode == ErrorCode.UnknownSession)
                    {
                        _deployed = false;

                        _address = String.Empty;
                        _port = 0;
                        _maxPacketSize = 0;
                        _channelIds = new Int32[0];
                        _packetIds = new Int32[0];
                    }
                }
                else
                {
                    e = Error.NoError;
                }

                return e;
            }
        }

        ~UDPChannelStreamSessionImpl()
        {
            // Removing a newly built delegate for the same method and target unhooks the one added
            // in the constructor, because delegate removal compares target and method.
            this._workspace.OnSystemStateChange -= new DOnSystemStateChange(this.OnSystemStateChange);

            if (this._deployed)
            {
                try
                {
                    this.UndeployUDPChannelStreamSession();
                }
                catch
                {
                }
            }
        }

        public Boolean Multicast { get; set; }
        public Double MaxRate { get; set; }
        public UInt16 ClientPort { get; set; }
        public ByteOrder ByteOrder { get; set; }
    }
}
