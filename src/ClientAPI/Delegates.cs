using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Gateway error notification.
    /// </summary>
    public delegate void DOnGatewayErrorNotification(Error error);

    /// <summary>
    /// Gateway status notification.
    /// </summary>
    public delegate void DOnGatewayStatusNotification(string status);

    /// <summary>
    /// Macro command line notification.
    /// </summary>
    public delegate void DOnMacroCommandLine(double seconds, string cmdLine);

    /// <summary>
    /// Macro completion notification.
    /// </summary>
    public delegate void DOnMacroComplete();

    /// <summary>
    /// Macro error notification.
    /// </summary>
    public delegate void DOnMacroErrorMessage(uint errCode, string errString);

    /// <summary>
    /// Macro progress notification.
    /// </summary>
    public delegate void DOnMacroPercentComplete(double percent);

    /// <summary>
    /// Sequence completion notification.
    /// </summary>
    public delegate void DOnSequenceComplete(object sender, SequenceCompleteEventArgs e);

    /// <summary>
    /// Sequence state change notification.
    /// </summary>
    public delegate void DOnSequenceStateChange(object sender, SequenceStateChangeEventArgs e);

    /// <summary>
    /// Session completion notification.
    /// </summary>
    public delegate void DOnSessionComplete(object sender, EventArgs e);

    /// <summary>
    /// Session undeploy notification.
    /// </summary>
    public delegate void DOnSessionUndeploy(object sender, EventArgs e);

    /// <summary>
    /// System state change notification.
    /// </summary>
    public delegate void DOnSystemStateChange(byte state);
}
