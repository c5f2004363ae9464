/*
 * Sends ASCII text commands over a TCP connection and reads replies that end with a terminator.
 * CommandClientBase drives ExecuteCommand and ExecuteQuery and calls the two overrides here, which
 * take their terminators and timeouts from the shared TcpIpEndpoint. Connect must run first,
 * because it creates the TcpClient that IsConnected and the read and write paths use. Disconnect
 * closes the stream and the client, and Dispose releases the client and clears the reference.
 * Failures are logged through HandleException rather than thrown.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp
{
    internal class TcpIpCommandClient : CommandClientBase, ICommandClient
    {
        private const int READ_BUFFER_SIZE = 128;

        private TcpClient _client;
        private readonly TcpIpEndpoint _endpoint;

        public bool IsConnected => _client.Connected;

        public TcpIpCommandClient(TcpIpEndpoint endpoint)
            : base(endpoint.UniqueAddress)
        {
            _logger = new CommunicationLogger(MethodBase.GetCurrentMethod()?.DeclaringType, endpoint.UniqueAddress);
            _endpoint = endpoint;
        }

        public void Connect()
        {
            TraceMethodName();

            try
            {
                _client?.Dispose();
                _client = new TcpClient();

                // ConnectAsync tries the resolved addresses in turn. If the connection is not made
                // within ConnectionTimeout milliseconds (500 by default, -1 for no limit), Wait
                // returns false, only a warning is logged and IsConnected stays false. A refused
                // connection makes Wait throw instead, and that error is logged.
                bool completed = _client.ConnectAsync(_endpoint.IpAddresses, _endpoint.Port).Wait(_endpoint.ConnectionTimeout);
                if (!completed)
                {
                    _logger.Warn("Connect timeout elapsed");
                }

                if (IsConnected)
                {
                    _logger.Info("Connected");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void Disconnect()
        {
            TraceMethodName();

            try
            {
                if (_client != null)
                {
                    if (IsConnected) _client.GetStream().Close();
                    _client.Close();
                    _logger.Info("Disconnected");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void Dispose()
        {
            TraceMethodName();

            if (_client != null)
            {
                _client.Dispose();
                _logger.Info("Disposed");
                _client = null;
            }
        }

        protected override void WriteCommandOrQuery(string request)
        {
            // Appends the request terminator ("\n" by default) so the instrument can find the end
            // of the command. The text is ASCII-encoded, so characters outside ASCII are sent as
            // '?'.
            request += _endpoint.RequestTerminationSequence;

            byte[] data = Encoding.ASCII.GetBytes(request);
            NetworkStream stream = _client.GetStream();
            stream.WriteTimeout = _endpoint.WriteTimeout;
            stream.Write(data, 0, data.Length);
        }

        protected override string ReadQueryResponse()
        {
            string response = string.Empty;
            var buffer = new byte[READ_BUFFER_SIZE];

            NetworkStream stream = _client.GetStream();
            stream.ReadTimeout = _endpoint.ReadTimeout;

            // Reads in 128-byte chunks until the collected text contains the response terminator,
            // and each Read waits at most ReadTimeout milliseconds. A zero-byte read means the
            // peer closed the stream, and without this check the loop would never end.
            while (!response.Contains(_endpoint.ResponseTerminationSequence))
            {
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    throw new IOException("Connection closed before the response was complete.");
                }

                response += Encoding.ASCII.GetString(buffer, 0, bytesRead);
            }

            // Cuts the text at the first terminator. For example, receiving "1.23\n" with the
            // default terminator returns "1.23", and anything after the terminator in the same
            // chunk is dropped.
            return response.Remove(response.IndexOf(_endpoint.ResponseTerminationSequence, StringComparison.Ordinal));
        }
    }
}
