/*
 * Holds the terminators and timeouts shared by serial and TCP/IP endpoints. Every setter goes
 * through a validator that ignores bad input and keeps the old value. Because the constructor sets
 * the defaults first ("\n" terminators and 500 ms timeouts), these properties never hold null,
 * empty or out-of-range values.
 */
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.CommandClients
{
    /// <summary>
    /// Implements connection endpoint base class.
    /// </summary>
    public abstract class ConnectionEndpointBase
        : IConnectionEndpoint
    {
        private const string DEFAULT_TERMINATION_SEQUENCE = "\n";

        protected const int DEFAULT_TIMEOUT = 500;

        private const int INFINITE_TIMEOUT = -1;

        private string _requestTerminationSequence;

        private string _responseTerminationSequence;

        private int _writeTimeout;

        private int _readTimeout;

        protected ConnectionEndpointBase()
        {
            RequestTerminationSequence = DEFAULT_TERMINATION_SEQUENCE;
            ResponseTerminationSequence = DEFAULT_TERMINATION_SEQUENCE;
            WriteTimeout = DEFAULT_TIMEOUT;
            ReadTimeout = DEFAULT_TIMEOUT;
        }

        public string RequestTerminationSequence
        {
            get => _requestTerminationSequence;
            set => SetTerminationSequence(ref _requestTerminationSequence, value);
        }

        public string ResponseTerminationSequence
        {
            get => _responseTerminationSequence;
            set => SetTerminationSequence(ref _responseTerminationSequence, value);
        }

        public int WriteTimeout
        {
            get => _writeTimeout;
            set => SetTimeout(ref _writeTimeout, value);
        }

        public int ReadTimeout
        {
            get => _readTimeout;
            set => SetTimeout(ref _readTimeout, value);
        }

        /// <summary>
        /// Because an empty or null sequence is dropped, a terminator can never be cleared once
        /// set.
        /// </summary>
        private static void SetTerminationSequence(ref string field, string newValue)
        {
            // null or empty is not allowed
            if (string.IsNullOrEmpty(newValue))
            {
                return;
            }

            field = newValue;
        }

        /// <summary>
        /// Setting 0 or -5 leaves the current value unchanged, while 2000 or -1 is stored. Because
        /// this method is protected, it also guards TcpIpEndpoint.ConnectionTimeout.
        /// </summary>
        protected static void SetTimeout(ref int field, int newValue)
        {
            // must be either greater then 0 or infinite (-1)
            if (newValue <= 0 && newValue != INFINITE_TIMEOUT)
            {
                return;
            }

            field = newValue;
        }
    }
}
