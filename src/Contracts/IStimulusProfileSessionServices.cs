/*
 * Declares the WCF contracts a client uses to deploy stimulus profile sessions to gateway targets
 * and drive them. DeploySession sends a StimulusProfileSessionData, made of SequenceCallInfoType
 * entries that each hold SequenceParameterAssignmentType entries, and returns a session id. Every
 * later call passes that id, per sequence on one target or per session across a target array.
 * Every operation returns an Error and hands results back through out parameters. Progress comes
 * back through the one-way operations of the callback contract rather than as replies.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Data;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's stimulus profile session server: deploys sessions of sequence calls to targets and runs them.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IStimulusProfileSessionServiceStatusCallback))]
    public interface IStimulusProfileSessionServices : IServiceStatusSubscription
    {
        /// <summary>
        /// session_id is an out value, and it is the key every later session and sequence call on
        /// this contract takes.
        /// </summary>
        [OperationContract]
        Error DeploySession(string[] targets, StimulusProfileSessionData session_data, bool auto_start, out string session_id);

        [OperationContract]
        Error UndeploySession(string[] targets, string session_id);

        /// <summary>
        /// found reports whether session_id is known, separately from the returned Error.
        /// </summary>
        [OperationContract]
        Error GetSessionData(string session_id, out StimulusProfileSessionData session_data, out bool found);

        /// <summary>
        /// The value arrives as one of the types DataValue declares as known, VoidValue or
        /// DoubleValue; any other subclass could not be deserialized.
        /// </summary>
        [OperationContract]
        Error GetSequenceReturnValue(string target, string session_id, string sequence_name, out DataValue return_value);

        /// <summary>
        /// The state is carried as a raw byte; this contract does not define what its values mean.
        /// </summary>
        [OperationContract]
        Error GetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state);

        /// <summary>
        /// This call and the four after it act on a single sequence, so they take one target plus
        /// the session id and the sequence name.
        /// </summary>
        [OperationContract]
        Error AbortSequence(string target, string session_id, string sequence_name);

        [OperationContract]
        Error StopSequence(string target, string session_id, string sequence_name);

        [OperationContract]
        Error SingleStepSequence(string target, string session_id, string sequence_name);

        [OperationContract]
        Error PauseSequence(string target, string session_id, string sequence_name);

        [OperationContract]
        Error RunSequence(string target, string session_id, string sequence_name);

        [OperationContract]
        Error GetSequenceTime(string target, string session_id, string sequence_name, out double time);

        /// <summary>
        /// These session-wide calls take a target array, like DeploySession and UndeploySession,
        /// rather than the single target the per-sequence calls take.
        /// </summary>
        [OperationContract]
        Error AbortSession(string[] targets, string session_id);

        [OperationContract]
        Error PauseSession(string[] targets, string session_id);

        [OperationContract]
        Error SingleStepSession(string[] targets, string session_id);

        [OperationContract]
        Error StopSession(string[] targets, string session_id);

        [OperationContract]
        Error RunSession(string[] targets, string session_id);

        /// <summary>
        /// Changing the lock password needs the current one (old_password) as well as the new one.
        /// </summary>
        [OperationContract]
        Error LockSession(string session_id, string old_password, string new_password);

        [OperationContract]
        Error UnlockSession(string session_id, string password);

        [OperationContract]
        Error IsSessionLocked(string session_id, out bool locked);

        [OperationContract]
        Error GetOwningTarget(string channel, out string target);

        [OperationContract]
        Error GetDefaultTarget(out string target);

        [OperationContract]
        Error GetAllDeployedSessions(out string[] session_ids);
    }

    /// <summary>
    /// What the stimulus profile session server calls back on its clients.
    /// </summary>
    public interface IStimulusProfileSessionServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>
        /// IsOneWay means the server sends without waiting for the client, so a slow or failing
        /// handler does not block or reach the server.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSequenceStateChange(string session_id, string sequence_name, byte state, bool aborted);

        /// <summary>
        /// A failure is reported as a plain error_code and error_source pair rather than as an
        /// Error.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSequenceComplete(string session_id, string sequence_name, DataValue return_value, bool aborted, int error_code, string error_source);

        [OperationContract(IsOneWay = true)]
        void OnSessionUndeploy(string session_id);
    }

    /// <summary>
    /// A deployed session as the gateway keeps it.
    /// </summary>
    [DataContract]
    public class StimulusProfileSessionData
    {
        /// <summary>
        /// The arrays are kept by reference, not copied. DataContractSerializer does not run this
        /// constructor when it deserializes, so received data never passes through it.
        /// </summary>
        public StimulusProfileSessionData(string name, string[] sequenceNames, SequenceCallInfoType[] sequenceCalls, string description, bool hasFileReferences)
        {
            Name = name;
            SequenceNames = sequenceNames;
            SequenceCalls = sequenceCalls;
            Description = description;
            HasFileReferences = hasFileReferences;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string[] SequenceNames { get; set; }

        [DataMember]
        public SequenceCallInfoType[] SequenceCalls { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool HasFileReferences { get; set; }
    }

    /// <summary>
    /// A sequence call as the gateway receives it: the sequence, its target, and each parameter's channel, file or constant.
    /// </summary>
    [DataContract]
    public class SequenceCallInfoType
    {
        [DataMember]
        public string Target { get; set; }

        [DataMember]
        public string SequencePath { get; set; }

        [DataMember]
        public bool IsPluginSequenceCall { get; set; }

        [DataMember]
        public SequenceParameterAssignmentType[] Parameters { get; set; }
    }

    /// <summary>
    /// One assignment for one named parameter. Constant is a non-nullable double, so it always
    /// holds a number (0 by default), and nothing in the type marks which of Channel, FilePath or
    /// Constant applies.
    /// </summary>
    [DataContract]
    public class SequenceParameterAssignmentType
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Channel { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public double Constant { get; set; }
    }
}
