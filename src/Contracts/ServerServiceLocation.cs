namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// Which of the gateway's hosts serves a service: the gateway itself, the project server, or the model wrapper.
    /// </summary>
    public enum ServerServiceLocation
    {
        VeriStandServer,
        VeriStandProject,
        VeriStandWrapper,
    }
}
