/*
 * Picks the client implementation from the runtime type of the endpoint, so callers only ever see
 * ICommandClient while the concrete clients stay internal.
 */
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;
using UniversalDataRouter.Plugin.Interface.CommandClients.Serial;
using UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp;

namespace UniversalDataRouter.Plugin.Interface.CommandClients
{
    /// <summary>
    /// Defines command client factory.
    /// </summary>
    public static class CommandClientFactory
    {
        public static ICommandClient CreateClient(IConnectionEndpoint endpoint)
        {
            switch (endpoint)
            {
                case TcpIpEndpoint tcpIpEndpoint:
                    return new TcpIpCommandClient(tcpIpEndpoint);

                case SerialEndpoint serialEndpoint:
                    return new SerialCommandClient(serialEndpoint);

                // Any other endpoint type, including a null endpoint, yields null rather than an
                // exception.
                default:
                    return null;
            }
        }
    }
}
