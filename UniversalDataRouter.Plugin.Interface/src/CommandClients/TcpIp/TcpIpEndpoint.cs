/*
 * Describes a TCP/IP instrument address. The constructor resolves the host name once through DNS
 * and keeps the resulting addresses and the port. The base class supplies the terminators and the
 * read and write timeouts, and the connect timeout follows the same validation rule as those
 * timeouts.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

namespace UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp
{
    public class TcpIpEndpoint : ConnectionEndpointBase
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int _connectionTimeout;

        public TcpIpEndpoint(string hostname, int port)
        {
            UniqueAddress = $"{hostname}:{port}";
            ConnectionTimeout = DEFAULT_TIMEOUT;

            try
            {
                // If resolution throws, the error is logged and the endpoint is still created with
                // IpAddresses null and Port 0, while UniqueAddress keeps the given host and port
                // text.
                IpAddresses = Dns.GetHostAddresses(hostname);
                Port = port;
            }
            catch (Exception ex)
            {
                _Log.Error("Exception occured when resolving host name or IP address[" + hostname + "].", ex);
                IpAddresses = null;
                Port = 0;
            }
        }

        public IPAddress[] IpAddresses { get; }

        public int Port { get; }

        public string UniqueAddress { get; }

        public int ConnectionTimeout
        {
            get => _connectionTimeout;
            set => SetTimeout(ref _connectionTimeout, value);
        }
    }
}
