/*
 * Declares a hook that may rewrite a gateway address in place through its ref argument.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    partial class GatewayInformation
    {
        partial void ChangeAddress(ref string value);
    }
}
