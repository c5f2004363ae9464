/*
 * Base of the Router's command servers: a line protocol over the plugin interface's TcpServerBase.
 * Each client gets a thread that reads ASCII request lines ending in "\n" and writes one reply line
 * per request. Fields are separated by ';' and the first one names the command, which the derived
 * server gets upper-cased. A command the server does not know, or one that throws, is answered with
 * "ERROR;<text>" and the connection stays open. CommandServerMessages sent through the messenger
 * are written once to the Router's log.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using log4net;

using UniversalDataRouter.Messages;
using UniversalDataRouter.Plugin.Interface;

#endregion

namespace UniversalDataRouter.Servers
{
    internal abstract class CommandServerBase : TcpServerBase
    {
        #region Fields

        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// One recipient for all servers, so each message is logged once however many run.
        /// </summary>
        private static readonly object _MessageRecipient = new object();

        #endregion

        #region Constructors

        static CommandServerBase()
        {
            Messenger.Default.Register<CommandServerMessage>(_MessageRecipient, message => _Log.Info($"{message.Time:yyyy-MM-dd HH:mm:ss.fff} {message.Text}"), true);
        }

        protected CommandServerBase(int port) : base(port)
        {
        }

        #endregion

        #region Public methods

        public virtual void Start()
        {
            CreateServer();
            StartServer();
        }

        public virtual void Stop()
        {
            StopServer();
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Returns the reply to an upper-cased command, or null for a command the server does not
        /// know.
        /// </summary>
        protected abstract string Execute(string command, string[] arguments);

        protected virtual void OnClientConnected()
        {
        }

        protected virtual void OnClientDisconnected()
        {
        }

        protected override Thread HandleClientConnection(TcpClient client)
        {
            var thread = new Thread(() => ServeClient(client)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        #endregion

        #region Private methods

        private void ServeClient(TcpClient client)
        {
            OnClientConnected();
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
                string request;
                while ((request = reader.ReadLine()) != null)
                {
                    writer.WriteLine(Reply(request));
                }
            }
            catch (Exception ex)
            {
                // The server closes its clients when it stops, which ends a blocked read here.
                _Log.Info("Client connection closed", ex);
            }
            finally
            {
                OnClientDisconnected();
            }
        }

        private string Reply(string request)
        {
            var fields = request.Split(';');
            try
            {
                return Execute(fields[0].Trim().ToUpperInvariant(), fields.Skip(1).ToArray()) ?? $"ERROR;Unknown command \"{fields[0]}\"";
            }
            catch (Exception ex)
            {
                _Log.Error($"Command \"{request}\" failed", ex);
                return $"ERROR;{ex.Message}";
            }
        }

        #endregion
    }
}
