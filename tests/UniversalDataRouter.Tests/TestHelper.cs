/*
 * Waits for conditions that the code under test reaches on threads or tasks of its own, connects a
 * command client to a server that starts listening on a thread of its own, and finds free and
 * closed loopback ports.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UniversalDataRouter.Plugin.Interface.CommandClients;
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;
using UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp;

namespace UniversalDataRouter.Tests
{
    internal static class TestHelper
    {
        public static bool Eventually(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public static ICommandClient Connect(int port)
        {
            ICommandClient client = null;
            Eventually(() =>
            {
                client?.Dispose();
                client = CommandClientFactory.CreateClient(new TcpIpEndpoint("localhost", port) { ReadTimeout = 3000 });
                client.Connect();
                return client.IsConnected;
            });
            return client;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Refused(int port)
        {
            try
            {
                new TcpClient("localhost", port).Dispose();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }
    }
}
