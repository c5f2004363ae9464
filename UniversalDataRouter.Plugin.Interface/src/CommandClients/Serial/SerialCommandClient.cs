/*
 * Sends text commands to a serial instrument and reads each reply up to the response terminator,
 * using SerialPort with the settings held in SerialEndpoint. CommandClientBase calls the two
 * overrides here from ExecuteCommand and ExecuteQuery. Connect builds and opens a new port object,
 * so it must run before IsConnected or any command is used. Disconnect closes the port, Dispose
 * releases it and clears the reference, and errors are logged, not thrown.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.CommandClients.Serial
{
    internal class SerialCommandClient : CommandClientBase, ICommandClient
    {
        private SerialPort _serialPort;
        private readonly SerialEndpoint _serialEndpoint;

        public bool IsConnected => _serialPort.IsOpen;

        public SerialCommandClient(SerialEndpoint endpoint)
            : base(endpoint.PortName)
        {
            // Replaces the logger made by the base constructor so that log lines carry this
            // class's type, with the port name as prefix, for example "[COM3]: Connected".
            _logger = new CommunicationLogger(MethodBase.GetCurrentMethod()?.DeclaringType, endpoint.PortName);
            _serialEndpoint = endpoint;

            try
            {
                // Logs the ports the system reports as a comma list with a trailing separator, for
                // example "COM1, COM3, ". A failure here is only logged and does not stop
                // construction.
                string portNames = string.Empty;
                foreach (var portName in SerialPort.GetPortNames())
                {
                    portNames += portName + ", ";
                }

                _logger.Info("Available serial ports: " + portNames);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void Connect()
        {
            TraceMethodName();

            try
            {
                _serialPort?.Dispose();
                _serialPort = new SerialPort
                              {
                                  PortName = _serialEndpoint.PortName,
                                  BaudRate = _serialEndpoint.BaudRate,
                                  Parity = _serialEndpoint.Parity,
                                  DataBits = _serialEndpoint.DataBits,
                                  StopBits = _serialEndpoint.StopBits,
                                  WriteTimeout = _serialEndpoint.WriteTimeout,
                                  ReadTimeout = _serialEndpoint.ReadTimeout
                              };

                _serialPort.Open();
                _logger.Info("Connected");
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
                if (_serialPort != null)
                {
                    _serialPort.Close();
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

            if (_serialPort != null)
            {
                _serialPort.Dispose();
                _logger.Info("Disposed");
                _serialPort = null;
            }
        }

        protected override void WriteCommandOrQuery(string request)
        {
            request += _serialEndpoint.RequestTerminationSequence;
            // A write that cannot finish within WriteTimeout throws TimeoutException, and the base
            // class logs it.
            _serialPort.Write(request);
        }

        protected override string ReadQueryResponse()
        {
            // ReadTo returns the text before the terminator and discards the terminator itself. It
            // throws TimeoutException after ReadTimeout, and ExecuteQuery then returns null.
            return _serialPort.ReadTo(_serialEndpoint.ResponseTerminationSequence);
        }
    }
}
