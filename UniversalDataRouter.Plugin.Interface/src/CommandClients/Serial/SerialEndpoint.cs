/*
 * Holds the line settings for a serial port, fixed at construction. Terminators and timeouts come
 * from ConnectionEndpointBase with its defaults, and SerialCommandClient copies all of these
 * values into a new SerialPort on every Connect.
 */
using System.IO.Ports;

namespace UniversalDataRouter.Plugin.Interface.CommandClients.Serial
{
    public class SerialEndpoint : ConnectionEndpointBase
    {
        public SerialEndpoint(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }

        public string PortName { get; }

        public int BaudRate { get; }

        public Parity Parity { get; }

        public int DataBits { get; }

        public StopBits StopBits { get; }
    }
}
