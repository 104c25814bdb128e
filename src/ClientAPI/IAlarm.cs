using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Alarm priorites.  The GUI normally switches to the alarms tab when a high priority alarm is triggered
    /// </summary>
    public enum AlarmPriority : byte
    {
        /// <summary>
        /// Low priority
        /// </summary>
        Low,
        /// <summary>
        /// Medium priority
        /// </summary>
        Medium, 
        /// <summary>
        /// High priority
        /// </summary>
        High
    }

    /// <summary>
    /// Various alarm modes.  The rest of the alarm system doesn't depend on any of these modes, so they are a bit tricky in
    /// depending on the application at hand.
    /// </summary>
    public enum AlarmMode : byte
    {
        /// <summary>
        /// Standard alarm.  The GUI will notify the user
        /// </summary>
        Normal,
        /// <summary>
        /// Alarm that doesn't normally get the attention of the user in the GUI
        /// </summary>
        IndicateOnly
    }

    /// <summary>
    /// State of the alarm.  
    /// </summary>
    public enum AlarmState : byte
    {
        /// <summary>
        /// Disabled, the limit conditions are still monitored
        /// </summary>
        Disabled,
        /// <summary>
        /// Enabled.  The alarm will trigger when the trip condition is met
        /// </summary>
        Enabled,
        /// <summary>
        /// Tripped state when the trip condition is met, will not reset until the trip condition is no longer true.
        /// </summary>
        Tripped,
        /// <summary>
        /// This state represents and alarm with a time delay from the trip condition being met to the alarm actually firing.
        /// </summary>
        DelayedTripped,
        /// <summary>
        /// Special state representing an alarm who has triggered, but is not considered a problem.  Resets with no acknowledgement (as soon
        /// as the trip condition is no longer met)
        /// </summary>
        Indicate    
    }

    /// <summary>
    /// Acknowledgement status of the alarm.
    /// </summary>
    public enum AcknowledgementStatus
    {
        /// <summary>
        /// Unacknowledged
        /// </summary>
        Unacknowledged, 
        /// <summary>
        /// Acknowledged
        /// </summary>
        Acknowledged
    }

    /// <summary>
    /// Alarm change notification
    /// </summary>
    /// <param name="target">The target owning the channel. (e.g. "BeagleBoard 1")</param>
    /// <param name="alarm_name">The name of the alarm that changed. (e.g., "P1 Speed Above Desired.sensor_speed_p1_above_max_desired")</param>
    /// <param name="value">The values of the channel when the alarm was triggered.</param>
    /// <param name="system_time">The timestamp of when the alarm was triggered. If the system time query failed for some reason, 
    /// the value will be IEEE-defined NaN which you can detect with the isnan() function.</param>
    /// <param name="message">The message that was triggered for this alarm. Can be NULL if no message is triggered.</param>
    public delegate void DOnAlarmTrigger(string target, string alarm_name, double value, double system_time, string message);

    /// <summary>
    /// Alarm change notification delegate.
    /// </summary>
    /// <param name="target">The target owning the channel. (e.g. "BeagleBoard 1")</param>
    /// <param name="e">Arguments associated with the alarm trigger. <see cref="AlarmTriggerEventArgs"/></param>
    public delegate void DOnAlarmTrigger2(string target, AlarmTriggerEventArgs e);

    /// <summary>
    /// Provides control over how an alarm operates.
    /// </summary>
    public interface IAlarm
    {
        /// <summary>
        /// Get information about the alarm
        /// </summary>
        /// <param name="alarmData">Information about the alarm</param>
        /// <param name="timeout">timeout for the command</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetAlarmData(out AlarmInfo alarmData, uint timeout);

        /// <summary>
        /// Changes the alarm information on a channel.
        /// </summary>
        /// <param name="alarmData">new alarm information.  Note: Only the following parameters are used when changing the alarm character.  
        /// <seealso cref="AlarmInfo.Enabled"/>, <seealso cref="AlarmInfo.HighLimit"/>,<seealso cref="AlarmInfo.LowLimit"/>, <seealso cref="AlarmInfo.Deadband"/>, <seealso cref="AlarmInfo.AdditionalEnableConditionChannel"/>.  
        /// The remaining parameters are ignored.  To change an alarm's priority, mode or delay, use the corresponding methods(
        /// </param>
        /// <returns>Information of the success of the call.</returns>
        Error SetAlarmData(AlarmInfo alarmData);

        /// <summary>
        /// Sets the alarm 
        /// </summary>
        /// <param name="enabled">status to set the alarm wants</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetEnabledState(bool enabled);
        
        /// <summary>
        /// Sets the mode of the alarm.  The GUI will change to the alarm tab when a Normal mode alarm is triggered.
        /// </summary>
        /// <param name="mode">Mode to switch to</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetAlarmMode(AlarmMode mode);

        /// <summary>
        /// Sets the acknowledgement status of the alarm.  Indicate mode alarms don't need this call as they acknowledge themselves when they reset.
        /// </summary>
        /// <param name="status">new status</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetAcknowledgementStatus(AcknowledgementStatus status);
    }

    /// <summary>
    /// Defines how to deal with managing multiple alarm on a given target
    /// </summary>
    public interface IAlarmManager
    {
        /// <summary>
        /// Retrieve the names of all alarms configured to a given target
        /// </summary>
        /// <param name="alarms">array of alarm names</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetAlarmList(out string[] alarms);

        /// <summary>
        /// Returns the highest priority alarm with its corresponding name.
        /// </summary>
        /// <param name="highAlarm">boolean of a high alarm being true</param>
        /// <param name="medAlarm">boolean of a medium alarm being true</param>
        /// <param name="lowAlarm">boolean of a low alarm being true</param>
        /// <param name="highAlarmName">name of the high priority alarm being true</param>
        /// <param name="medAlarmName">name of the medium priority alarm being true</param>
        /// <param name="lowAlarmName">name of the low priority alarm being true</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        /// <summary>
        /// Get information about a single or multiple alarms on the target
        /// </summary>
        /// <param name="alarmNames">channel names to determine the alarm state of</param>
        /// <param name="timeout">maximum amount of time to allow for the command to execute</param>
        /// <param name="alarmInfo">information about the alarms</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfo[] alarmInfo);
    }

    /// <summary>
    /// Extended alarm manager functionality to run on a target other than the main gateway.
    /// </summary>
    public interface IAlarmManager2 : IAlarmManager
    {
        /// <summary>
        /// Alarm on trigger event for alarms on a given target.  This event is similar to the
        /// subscription-based OnAlarmTrigger2, except that it is raised to the running gateway instead
        /// of to a module.
        /// </summary>
        event DOnAlarmTrigger OnAlarmTrigger;

        /// <summary>
        /// Alarm on trigger event for alarms on a given target.  This event is similar to the
        /// subscription-based OnAlarmTrigger2, except that it is raised to the running gateway instead
        /// of to a module.
        /// </summary>
        event DOnAlarmTrigger2 OnAlarmTrigger2;

        /// <summary>
        /// Alarm Reset Event.
        /// 
        /// Alarm Reset events are fired when a tripped alarm condition is no longer satisifed.
        /// An alarm may be:
        ///     Latching, in which case it must be reset manually (NormallyAlarmResetEvent status)
        ///     Acknowledge, in which case it must be transferred to an acknowledged state (ExplicitAlarmResetEvents status)
        ///     Indicate, in which case it requires no acknowldgement (ImplicitAlarmResetEvent status)
        /// </summary>
        /// <remarks>
        /// This event differs from the subscription-based AlarmResetEvent, since the eventhandler
        /// is called back in a background thread and does not block Post/HeartbeatEvents.  In product
        /// this should not matter, but in RealTimeSequences it is important for preventing cycle slips.
        /// </remarks>
        event EventHandler<AlarmChangeEventArgs> AlarmResetEvent;

        /// <summary>
        /// Get all alarms available on a target
        /// </summary>
        /// <param name="target">The target to request the list of alarms from</param>
        /// <param name="alarms">List of alarms available on the target</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetAlarmList(string target, out string[] alarms);

        /// <summary>
        /// Returns the highest priority alarm with its corresponding name.
        /// </summary>
        /// <remarks>
        /// Obsolete: Strict priorities of low, medium, and high are no longer supported.  
        /// This function will only test alarms in group 0.
        /// </remarks>
        /// <param name="target">desired target to get an alarm</param>
        /// <param name="highAlarm">boolean of a high alarm being true</param>
        /// <param name="medAlarm">boolean of a medium alarm being true</param>
        /// <param name="lowAlarm">boolean of a low alarm being true</param>
        /// <param name="highAlarmName">name of the high priority alarm being true</param>
        /// <param name="medAlarmName">name of the medium priority alarm being true</param>
        /// <param name="lowAlarmName">name of the low priority alarm being true</param>
        /// <returns>Information of the success of the call.</returns>
        [Obsolete("Obsolete. Strict priorities of low, medium, and high are no longer supported. Valid priorities now range from 0 - 31. This function will only test alarms in group 0.")]
        Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        /// <summary>
        /// Get information about a single or multiple alarms on the target
        /// </summary>
        /// <param name="target">target to check for the specified alarm(s)</param>
        /// <param name="alarmNames">channel names to determine the alarm state of</param>
        /// <param name="timeout">maximum amount of time to allow for the command to execute</param>
        /// <param name="alarmInfo">information about the alarms</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfo[] alarmInfo);

        /// <summary>
        /// Sets multiple alarm's acknowledgement statuses.  It is faster to call this API than to repeatedly call 
        /// <see cref="IAlarm.SetAcknowledgementStatus"/>.  Use when changing the acknowledgement status of many alarms.
        /// </summary>
        /// <param name="target">target to get the alarms from</param>
        /// <param name="alarmNames">array of alarm names</param>
        /// <param name="status">new acknowledgement status for the alarms</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, AcknowledgementStatus status);

        /// <summary>
        /// Requests for a valid change event handler for the specified alarm on the specified target.  This API is similar to 
        /// the <see cref="IChannelMonitor.RegisterChannelValueMontior"/> API.
        /// </summary>
        /// <remarks>
        /// The provided delegate will be called when the change event is triggered.  The delegate signature is
        /// AlarmResetDelegate(AlarmEventArgs args), where <seealso cref="AlarmChangeEventArgs"/>
        /// contains details of the alarm change event.
        /// </remarks>
        /// <param name="target">target to look for the alarm on</param>
        /// <param name="alarm">notification target alarm</param>
        /// <param name="eventHandler">the actual event handler that will be registered with the alarm</param>
        /// <returns>Information of the success of the call.</returns>
        Error RegisterForAlarmChange(string target, string alarm, EventHandler<AlarmChangeEventArgs> eventHandler);

        /// <summary>
        /// Unregister's a previously registered delegate to be no longer called on the alarm occurs
        /// </summary>
        /// <param name="target">the target to check for the specified alarm</param>
        /// <param name="alarm">alarm which this delegate is registered to be called on.</param>
        /// <param name="eventHandler">delegate that user wish to stop being called on the occurs</param>
        /// <returns>Information of the success of the call.</returns>
        Error UnregisterForAlarmChange(string target, string alarm, EventHandler<AlarmChangeEventArgs> eventHandler);
    }
}
