/*
 * Creates the client objects that talk to a gateway, with one getter per interface. Most getters
 * construct a new implementation object from their arguments, while the workspace and the channel
 * monitor come from WorkspaceAggregator. Most getters take the gateway address as their last
 * argument, but GetIModel takes it first and GetIMacroRecorder takes none.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// The entry point of the client API: each getter returns an interface bound to the gateway at the given address.
    /// </summary>
    public class Factory
    {
        /// <summary>
        /// Goes through WorkspaceAggregator.Create instead of a constructor. The returned workspace
        /// is the object a caller uses to connect, deploy, and set and read channels.
        /// </summary>
        public IWorkspace2 GetIWorkspace2(string address)
        {
            return WorkspaceAggregator.Create(address);
        }

        public IChannelMonitor GetIChannelMonitor(string address)
        {
            return WorkspaceAggregator.GetChannelMonitor(address);
        }

        public IChannelFault GetIChannelFault(string address)
        {
            return new ChannelFaultImpl(address);
        }

        public ICustomDevice GetICustomDevice(string device_path, string address)
        {
            return new CustomDeviceImpl(device_path, address);
        }

        public IModelManager2 GetIModelManager2(string address)
        {
            return new ModelManagerImpl(address);
        }

        public IModel GetIModel(string address, string target, string modelPath)
        {
            // The parameters arrive as (address, target, modelPath), but the constructor wants
            // (target, modelPath, address); keep this mapping when editing either side.
            return new ModelImpl(target, modelPath, address);
        }

        public IStimulus2 GetIStimulus2(string address)
        {
            return new StimulusImpl(address);
        }

        /// <summary>
        /// Describes a new session from its name, its sequence calls and its description. The
        /// overload below instead refers to an existing session by its ID.
        /// </summary>
        public IStimulusProfileSession GetIStimulusProfileSession(string name, SequenceCallInfo[] sequences, string description, string address)
        {
            return new StimulusProfileSessionImpl(name, sequences, description, address);
        }

        public IStimulusProfileSession GetIStimulusProfileSession(string session_id, string address)
        {
            return new StimulusProfileSessionImpl(session_id, address);
        }

        public IProject GetIProject(string project_path, string username, string password, string address)
        {
            return new ProjectImpl(project_path, username, password, address);
        }

        /// <summary>
        /// The recorder is created without a gateway address, unlike the player below, which is
        /// bound to one.
        /// </summary>
        public IMacroRecorder GetIMacroRecorder()
        {
            return new MacroRecorderImpl();
        }

        public IMacroPlayer GetIMacroPlayer(string address)
        {
            return new MacroPlayerImpl(address);
        }

        public Logging.IDataLogging GetIDataLogging(string address)
        {
            return new Logging.DataLoggingImpl(address);
        }

        public WaveformStreaming.IWaveformStreaming GetIWaveformStreaming(string address)
        {
            return new WaveformStreaming.WaveformStreamingImpl(address);
        }

        public IAlarm GetIAlarm(string target, string alarmName, string address)
        {
            return new AlarmImpl(target, alarmName, address);
        }

        public IAlarmManager2 GetIAlarmManager2(string address)
        {
            return new AlarmManagerImpl(address);
        }

        public IErrorProviding GetIErrorProviding(string address)
        {
            return new ErrorProvidingImpl(address);
        }

        public ICalibration2 GetICalibration2(string address)
        {
            return new CalibrationImpl2(address);
        }

        /// <summary>
        /// Kept for older callers. The attribute makes every use produce a build warning that
        /// points to GetICalibration2.
        /// </summary>
        [Obsolete("ICalibration is obsolete in NI VeriStand 2012 and later. Use GetICalibration2 instead.")]
        public ICalibration GetICalibration(string address)
        {
            return new CalibrationImpl(address);
        }
    }
}
