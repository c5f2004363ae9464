/*
 * Stand-in for a server plugin: a TCP server on the port its settings name ({ "IpPort": n }) that
 * sends back each line a client sends. Start listens and Stop stops listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.StubPlugins
{
    public class EchoServerPlugin : TcpServerBase, IServerPlugin
    {
        private TcpIpConnectionSettingsModel _settings;

        public string Name => "EchoServer";

        public string Description => "Echoes each line its TCP clients send (stand-in for a server plugin)";

        public IPluginInfo Info { get; } = new StubPluginInfo(new Dictionary<string, int> { { "IpPort", 5200 } });

        public bool Initialize(string pluginSettings, out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return Run(() => _settings = JsonConvert.DeserializeObject<TcpIpConnectionSettingsModel>(pluginSettings) ?? throw new JsonException("No settings object"), "Parsing settings failed", problems);
        }

        public bool Start(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return Run(() => { CreateServer(_settings.IpPort); StartServer(); }, "Starting the server failed", problems);
        }

        public bool Stop(out List<IPluginProblem> problems)
        {
            problems = new List<IPluginProblem>();
            return Run(StopServer, "Stopping the server failed", problems);
        }

        protected override Thread HandleClientConnection(TcpClient client)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(line);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The server closes its clients when it stops.
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private bool Run(Action action, string message, List<IPluginProblem> problems)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                problems.Add(new PluginFatalProblem(this, message, ex));
                return false;
            }
        }
    }
}
