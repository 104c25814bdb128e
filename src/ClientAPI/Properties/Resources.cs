namespace NationalInstruments.VeriStand.ClientAPI.Properties
{
    /// <summary>
    /// The library's message texts.
    /// </summary>
    internal static class Resources
    {
        internal static string NotARegisteredCallback => "The callback is not registered for this channel.";

        internal static string AlarmChangeInvalidUnregistration => "The handler is not registered for changes of alarm {0} on target {1}.";

        internal static string AlarmChangeUnregistrationFromEmptyDelegate => "No handler is registered for changes of alarm {0} on target {1}.";

        internal static string ParameterValueChangeInvalidParameterTargetCombo => "There is no parameter {0} on target {1}.";

        internal static string ParameterValueChangeInvalidUnregistration => "The handler is not registered for changes of parameter {0} on target {1}.";

        internal static string ParameterValueChangeUnregistrationFromEmptyDelegate => "No handler is registered for changes of parameter {0} on target {1}.";

        internal static string CoefficientsOutOfRange => "A calibration has at most 10 coefficients.";
    }
}
