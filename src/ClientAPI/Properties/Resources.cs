/*
 * Holds the fixed English message texts the library uses for errors and exceptions, each as a
 * read-only property that returns a constant string. Several are composite format strings. The
 * alarm and parameter texts take the name as {0} and the target as {1}, and the waveform texts
 * take the stream specification as {0}. Callers of string.Format must therefore pass their
 * arguments in that order.
 */
namespace NationalInstruments.VeriStand.ClientAPI.Properties
{
    /// <summary>
    /// The library's message texts.
    /// </summary>
    internal static class Resources
    {
        internal static string NotARegisteredCallback => "The callback is not registered for this channel.";

        /// <summary>
        /// Paired with the next text. This one is for a handler missing from a non-empty handler
        /// list, and the next one is for an alarm that has no handlers at all.
        /// </summary>
        internal static string AlarmChangeInvalidUnregistration => "The handler is not registered for changes of alarm {0} on target {1}.";

        internal static string AlarmChangeUnregistrationFromEmptyDelegate => "No handler is registered for changes of alarm {0} on target {1}.";

        internal static string ParameterValueChangeInvalidParameterTargetCombo => "There is no parameter {0} on target {1}.";

        internal static string ParameterValueChangeInvalidUnregistration => "The handler is not registered for changes of parameter {0} on target {1}.";

        internal static string ParameterValueChangeUnregistrationFromEmptyDelegate => "No handler is registered for changes of parameter {0} on target {1}.";

        internal static string ChannelNameNullOrEmpty => "The channel name is null or empty.";

        internal static string ChannelPathEmptyOrNull => "The channel path is null or empty.";

        internal static string FilePathNullOrEmpty => "The file path is null or empty.";

        /// <summary>
        /// "Above 0" means zero itself is rejected here and in the rate text. The time-limit text
        /// below rejects only negatives, so zero is allowed there.
        /// </summary>
        internal static string InvalidLogBufferSize => "The log buffer size must be above 0.";

        internal static string InvalidLoggingRate => "The logging rate must be above 0.";

        internal static string NegativeLogTimeLimit => "The log time limit cannot be negative.";

        internal static string TdmsChannelGroupNameNullOrEmpty => "The TDMS channel group name is null or empty.";

        internal static string TdmsDataTypeMismatch => "The value does not have the property's data type.";

        internal static string TdmsDuplicateChannel => "The group already has a channel with this name.";

        internal static string TdmsPropertyNameNullOrEmpty => "The TDMS property name is null or empty.";

        internal static string VariableNameEmptyOrNull => "The variable name is null or empty.";

        internal static string CoefficientsOutOfRange => "A calibration has at most 10 coefficients.";

        internal static string WaveformDataInvalidUnregistration => "The handler is not registered for waveform stream specification {0}.";

        internal static string WaveformDataUnregistrationFromEmptyDelegate => "No handler is registered for waveform stream specification {0}.";

        internal static string StreamDurationEqualNaN => "The stream duration is not a number.";

        internal static string StreamDurationEqualOrLessZero => "The stream duration must be above 0.";

        /// <summary>
        /// This and the next text describe the same conflict, each worded from the side of the
        /// limit being set: 5 as high against 10 as low, or 10 as low against 5 as high.
        /// </summary>
        internal static string HighLimitLessThanLowLimit => "The high limit is less than the low limit.";

        internal static string LowLimitGreaterThanHighLimit => "The low limit is greater than the high limit.";

        internal static string WaveformPathEmptyOrNull => "The waveform path is null or empty.";

        internal static string InvalidStreamingRate => "The streaming rate must be above 0.";
    }
}
