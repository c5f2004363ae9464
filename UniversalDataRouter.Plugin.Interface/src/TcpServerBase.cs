/*
 * Runs a TCP listener on a thread of its own that accepts device connections on all local
 * addresses and passes each one to the derived HandleClientConnection. A port comes from the
 * constructor or from CreateServer(int), and int.MinValue means no port has been given.
 * CreateServer only builds the thread, StartServer starts it, and StopServer stops the listener
 * and waits for the thread. The thread reports the address it is bound to through OnServerStarted,
 * and when it stops it closes every accepted client before calling OnServerStopped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings;

namespace UniversalDataRouter.Plugin.Interface
{
    /// <summary>
    /// Support class to simplify the implementation of tcp/ip server client plugins
    /// </summary>
    public abstract class TcpServerBase
    {
        /// <summary>
        /// Serverthread that receives all client connections and creates new TCP/IP client listeners
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// A TCP/IP listener object that accepts incoming server requests. 
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// The logger
        /// </summary>
        protected ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Port where the client listens for incoming connection requests from external devices 
        /// </summary>
        private int _port = int.MinValue;

        /// <summary>
        /// The port stays at int.MinValue, so CreateServer() fails until a port is given through
        /// CreateServer(int).
        /// </summary>
        protected TcpServerBase() { }

        protected TcpServerBase(int port)
        {
            _port = port;
        }

        /// <summary>
        /// If you want to inherit <see cref="TcpServerBase"/> in your plugin, you have to define a tcp port in the ConnectionEndpoint and in the constructor. After that you are able to generate a TCP/IP server listener and wait for device connections.
        ///
        /// Example to receive incoming data from an URDR plugin interface:
        /// 
        ///     var tcpSettings = new TcpIpConnectionSettingsModel(connectionEndpoint);
        ///     return _tcpServer.CreateServer(tcpSettings.IpPort);
        /// 
        /// In this use case the plugin instance maintains a <see cref="TcpServerBase"/> instance <c>_tcpServer</c>.
        /// </summary>
        /// <returns></returns>
        protected bool CreateServer()
        {
            // int.MinValue, which means "no port", fails here like every other value outside the
            // port range, which IPEndPoint would refuse on the thread.
            if (_port < IPEndPoint.MinPort || _port > IPEndPoint.MaxPort)
            {
                _log.Error($"Invalid port number given: {_port}");
                return false;
            }

            // The thread is only built here, not started. The listener is created inside it, so
            // _listener stays null until the thread runs.
            _thread = new Thread(() =>
            {
                var clients = new List<TcpClient>();
                var clientThreads = new List<Thread>();
                var localEndpoint = new IPEndPoint(IPAddress.Any, _port);
                _listener = new TcpListener(localEndpoint);
                var connectionSettings = new TcpIpConnectionSettingsModel();

                try
                {
                    _listener.Start();
                    _log.Info("TCP server listener started");

                    if (_listener.LocalEndpoint is IPEndPoint boundEndpoint)
                    {
                        connectionSettings = new TcpIpConnectionSettingsModel
                        {
                            IpAddress = boundEndpoint.Address.ToString(),
                            IpPort = boundEndpoint.Port
                        };
                    }

                    OnServerStarted(connectionSettings);

                    // AcceptTcpClient blocks, so this loop ends only through an exception,
                    // normally the one caused by StopServer.
                    while (true)
                    {
                        _log.Info("Waiting for a client connection...");
                        var client = _listener.AcceptTcpClient();
                        _log.Info("Client connected");

                        // Every accepted client and its handler thread are kept so they can be
                        // closed and joined at shutdown.
                        clients.Add(client);
                        clientThreads.Add(HandleClientConnection(client));
                    }

                }
                catch (Exception ex)
                {
                    // StopServer stops the listener, which makes the blocked accept throw a
                    // SocketException with Interrupted. That case is logged as a normal
                    // cancellation, and any other exception is logged as a failure.
                    if (ex is SocketException socketException &&
                        socketException.SocketErrorCode == SocketError.Interrupted)
                    {
                        _log.Info("TCP server listener canceled");
                    }
                    else
                    {
                        _log.Error("TCP server listener failed", ex);
                    }
                }
                finally
                {
                    _listener.Stop();

                    foreach (var client in clients)
                    {
                        client.Close();
                    }

                    // Join has no timeout, so shutdown waits until every handler thread returns.
                    foreach (var clientThread in clientThreads)
                    {
                        clientThread?.Join();
                    }

                    _log.Info("TCP server listener stopped");
                    OnServerStopped(connectionSettings);
                }
            });

            // This is always true because _thread was just assigned. Problems with the socket,
            // such as a port in use, only show up in the log once the thread runs.
            return _thread != null;
        }

		/// <summary>
		/// Same as CreateServer without depending on a defined port in the constructor
		/// </summary>
		/// <param name="port">Port for incoming connections</param>
		/// <returns></returns>
		protected bool CreateServer(int port)
		{
			// This replaces any port that was set in the constructor.
			_port = port;
			return CreateServer();
		}

		/// <summary>
		/// Starts the server thread
		/// </summary>
		protected void StartServer()
        {
            // CreateServer must be called first, otherwise _thread is null. A Thread can only be
            // started once, so calling this a second time without a new CreateServer throws
            // ThreadStateException.
            _thread.Start();
        }

        /// <summary>
        /// Stops the server listener.
        /// </summary>
        protected void StopServer()
        {
            // The server thread must already have created _listener. Stopping it interrupts the
            // accept, and Join waits for the whole finally block, including the client join and
            // OnServerStopped.
            _listener.Stop();
            _thread.Join();
        }

        /// <summary>
        /// Called when the server is started. Do not create the server in this call as this would cause a deadlock.  
        /// </summary>
        /// <param name="connectionSettings"></param>
        protected virtual void OnServerStarted(TcpIpConnectionSettingsModel connectionSettings) { }
        /// <summary>
        /// Called when the server is stopped. Do not stop the server in this call as this would cause a deadlock.  
        /// </summary>
        /// <param name="connectionSettings"></param>
        protected virtual void OnServerStopped(TcpIpConnectionSettingsModel connectionSettings) { }

        /// <summary>
        /// Called when a client connected to the TCP server listener. This function should spawn a new thread, which should block until the device disconnects.
        /// The created thread can call additional functions and is responsible for any further action. If the function returns the
        /// platform will assume that the device has been disconnected.
        /// </summary>
        /// <param name="client">The client that is connected. This is available for the client plugin to read from or write to the device.</param>
        protected abstract Thread HandleClientConnection(TcpClient client);
    }
}
