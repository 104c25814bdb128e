/*
 * Declares the alarm service in two layers, plus the duplex callback the server uses to push
 * trips, resets and changes. The first interface addresses alarms by name. The derived one repeats
 * each operation with a target argument and adds acknowledgement and per-alarm change
 * registration. Both layers define methods with the same names, so each target overload carries an
 * explicit OperationContract Name; this keeps every operation name unique within the combined
 * contract. Every request-reply operation returns an Error, and any results come back through out
 * parameters.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's alarm server, addressing alarms by name alone.
    /// </summary>
    [ServiceContract]
    public interface IAlarmServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error GetAlarmList(out string[] alarms);

        [OperationContract]
        Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        /// <summary>
        /// One call fetches many alarms. The settings come back as an AlarmInfoType array in the
        /// same reply as the Error.
        /// </summary>
        [OperationContract]
        Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes);

        [OperationContract]
        Error SetAlarmData(string alarmName, AlarmInfoType alarmInfoType);

        [OperationContract]
        Error SetEnabledState(string alarmName, bool enabled);

        [OperationContract]
        Error SetAlarmMode(string alarmName, byte mode);
    }

    /// <summary>
    /// The gateway's alarm server, addressing alarms by target and name, with acknowledgement and change notification.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAlarmServiceStatusCallback))]
    public interface IAlarmServices2 : IAlarmServices
    {
        /// <summary>
        /// Without this Name, WCF would take "GetAlarmList" from the method name. That would clash
        /// with the inherited overload when the contract is built.
        /// </summary>
        [OperationContract(Name = "GetTargetAlarmList")]
        Error GetAlarmList(string target, out string[] alarms);

        [OperationContract(Name = "GetTargetAlarmsStatus")]
        Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        [OperationContract(Name = "GetTargetMultipleAlarmsData")]
        Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes);

        [OperationContract(Name = "SetTargetAlarmData")]
        Error SetAlarmData(string target, string alarmName, AlarmInfoType alarmInfoType);

        [OperationContract(Name = "SetTargetEnabledState")]
        Error SetEnabledState(string target, string alarmName, bool enabled);

        [OperationContract(Name = "SetTargetAlarmMode")]
        Error SetAlarmMode(string target, string alarmName, byte mode);

        /// <summary>
        /// Takes an array, so one call sets the same AcknowledgementStatus on several alarms of one
        /// target.
        /// </summary>
        [OperationContract]
        Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, AcknowledgementStatus status);

        /// <summary>
        /// Registration and unregistration name a target and one alarm. The only route back to the
        /// caller is the IAlarmServiceStatusCallback channel declared for IAlarmServices2.
        /// </summary>
        [OperationContract]
        Error RegisterForAlarmChange(string target, string alarm);

        [OperationContract]
        Error UnregisterForAlarmChange(string target, string alarm);
    }

    /// <summary>
    /// What the alarm server calls back on its clients.
    /// </summary>
    public interface IAlarmServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>
        /// One-way: the server does not wait for the client, and no fault from the client's handler
        /// travels back to the server.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAlarmTrigger2(string target, string alarm_name, double value, double system_time, string message, uint priority, string path);

        [OperationContract(IsOneWay = true)]
        void OnAlarmReset(string target, AlarmInfoType alarmInfo);

        /// <summary>
        /// The AlarmFlag argument says which kind of change is being reported, alongside the
        /// alarm's full settings.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyAlarmChange(string target, AlarmInfoType alarmInfo, AlarmFlag flag);
    }

    /// <summary>
    /// Sent as the status argument of SetAlarmsAcknowledgementStatus. An enum without contract
    /// attributes is serialized by member name, so renaming a member changes the wire value.
    /// </summary>
    public enum AcknowledgementStatus
    {
        Unacknowledged,
        Acknowledged,
    }

    /// <summary>
    /// What changed in an alarm: it was set (tripped), cleared, acknowledged or reset.
    /// </summary>
    public enum AlarmFlag
    {
        /// <summary>
        /// Members take the values 0 to 3 in declaration order, so inserting or reordering members
        /// changes their numeric values.
        /// </summary>
        Set,
        Cleared,
        Acknowledged,
        Reset,
    }
}
