/*
 * Host and port pair; IpAddressAndPort renders them as "host:port", the same shape as
 * TcpIpEndpoint.UniqueAddress.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings
{
    public class TcpIpConnectionSettingsModel
    {
        public string IpAddress { get; set; }

        public int IpPort { get; set; }

        public string IpAddressAndPort => $"{IpAddress}:{IpPort}";
    }
}
