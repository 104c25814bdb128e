#if !VetinariRestricted

namespace NationalInstruments.Restricted.VeriStand.ClientAPI
{
    public static class DataEngineExtensions
    {
        private const string DataEngineGatewayPrefix = @"de://";

        public static string AddDataEnginePrefix(string address)
        {
            if (address?.StartsWith(DataEngineGatewayPrefix) != true)
            {
                return $@"{DataEngineGatewayPrefix}{address}";
            }

            return address;
        }

        public static bool IsDataEngineAddress(ref string address)
        {
            if (address?.StartsWith(DataEngineGatewayPrefix) ?? false)
            {
                address = address.Substring(DataEngineGatewayPrefix.Length);
                return true;
            }

            return false;
        }
    }
}

namespace NationalInstruments.VeriStand.ClientAPI
{
    partial class GatewayInformation
    {
        partial void ChangeAddress(ref string value)
        {
            Restricted.VeriStand.ClientAPI.DataEngineExtensions.IsDataEngineAddress(ref value);
        }
    }
}
#endif
