namespace NationalInstruments.VeriStand.ClientAPI.Properties
{
    /// <summary>
    /// The library's message texts.
    /// </summary>
    internal static class Resources
    {
        internal static string NotARegisteredCallback => "The callback is not registered for this channel.";

        internal static string CoefficientsOutOfRange => "A calibration has at most 10 coefficients.";
    }
}
