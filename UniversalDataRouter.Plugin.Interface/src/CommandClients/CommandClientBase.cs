/*
 * Supplies the shared send and query flow for command clients. Subclasses provide the write and
 * read steps; this class orders them, logs each exchange with the connection prefix and turns
 * every exception into a log entry.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UniversalDataRouter.Plugin.Interface.CommandClients
{
    internal abstract class CommandClientBase
    {
        protected CommunicationLogger _logger;

        // constructors

        protected CommandClientBase(string loggerPrefix)
        {
            // The serial and TCP/IP constructors reassign this logger with their own type, so this
            // one serves only until they run.
            _logger = new CommunicationLogger(MethodBase.GetCurrentMethod()?.DeclaringType, loggerPrefix);
        }

        // methods

        public void ExecuteCommand(string command)
        {
            try
            {
                WriteCommandOrQuery(command);
                _logger.Info("Command request: " + command);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Writes before reading so the reply read belongs to this query. On any failure the error
        /// is logged and null is returned instead of an exception.
        /// </summary>
        public string ExecuteQuery(string query)
        {
            try
            {
                WriteCommandOrQuery(query);
                string response = ReadQueryResponse();
                _logger.Info("Query request: " + query + " response: " + ResponseToLogString(response));

                return response;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return null;
        }

        /// <summary>
        /// The caller's member name is filled in automatically, so Connect logs "Called method
        /// [Connect].".
        /// </summary>
        protected void TraceMethodName([CallerMemberName] string method = null)
        {
            _logger.Info("Called method [" + method + "].");
        }

        protected void HandleException(Exception ex)
        {
            _logger.Error("Exception occured.", ex);
        }

        protected virtual string ResponseToLogString(string response)
        {
            return response;
        }

        protected abstract void WriteCommandOrQuery(string request);

        protected abstract string ReadQueryResponse();
    }
}
