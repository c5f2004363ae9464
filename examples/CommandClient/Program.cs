/*
 * Start of the plugin interface's command clients: makes a TCP/IP or serial endpoint from the
 * command line, gets its client from CommandClientFactory and connects. Each line of standard
 * input is sent with ExecuteQuery and the reply printed; a line starting with '!' is sent, without
 * the '!', with ExecuteCommand. At the end of input the client disconnects and is disposed.
 */
using System;
using System.IO.Ports;
using UniversalDataRouter.Plugin.Interface.CommandClients;
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;
using UniversalDataRouter.Plugin.Interface.CommandClients.Serial;
using UniversalDataRouter.Plugin.Interface.CommandClients.TcpIp;

namespace CommandClient
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "tcp" && args[0] != "serial"))
            {
                Console.Error.WriteLine("usage: CommandClient tcp <host> <port> | CommandClient serial <port> <baud>");
                return 2;
            }

            IConnectionEndpoint endpoint = args[0] == "tcp"
                ? new TcpIpEndpoint(args[1], int.Parse(args[2]))
                : (IConnectionEndpoint)new SerialEndpoint(args[1], int.Parse(args[2]), Parity.None, 8, StopBits.One);
            using (var client = CommandClientFactory.CreateClient(endpoint))
            {
                client.Connect();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.StartsWith("!"))
                    {
                        client.ExecuteCommand(line.Substring(1));
                    }
                    else
                    {
                        Console.WriteLine(client.ExecuteQuery(line) ?? "(no reply)");
                    }
                }

                client.Disconnect();
            }

            return 0;
        }
    }
}
