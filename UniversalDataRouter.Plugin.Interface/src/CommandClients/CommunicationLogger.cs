/*
 * Wraps a log4net logger so that every message starts with a bracketed connection name, for
 * example "[COM3]: Connected". The type passed in selects the logger, and errors keep their
 * exception for the log output.
 */
using System;
using log4net;

namespace UniversalDataRouter.Plugin.Interface.CommandClients
{
    internal class CommunicationLogger
    {
        private readonly ILog _log;
        private readonly string _prefix;

        public CommunicationLogger(Type type, string prefix)
        {
            _log = LogManager.GetLogger(type);
            _prefix = "[" + prefix + "]";
        }

        public void Info(string message)
        {
            _log.Info(_prefix + ": " + message);
        }

        public void Warn(string message)
        {
            _log.Warn(_prefix + ": " + message);
        }

        public void Error(string message, Exception exception)
        {
            _log.Error(_prefix + ": " + message, exception);
        }
    }
}
