/*
 * Connects a stimulus client to the data services object for an address, starting with no
 * reservation; the finalizer releases any reservation still held.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal partial class StimulusImpl : IStimulus2
    {
        private IDataServicesClient _server;
        private uint _taskID;

        public StimulusImpl(string address)
        {
            try
            {
                // Zero means no profile manager reservation is held, and
                // UnreserveStimulusProfileManager skips the server call while the id is zero.
                _taskID = 0;
                _server = ClientServerManagerInstances.GetDataServices(address);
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

        ~StimulusImpl()
        {
            // unreserve the stimulus profile manager.
            UnreserveStimulusProfileManager();
        }


    }
}
