/*
 * Port name and baud rate for a serial connection, held as plain settable values, with the baud
 * rate unsigned.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings
{
    public class SerialConnectionSettingsModel
    {
        /// <summary>
        /// Serial port name
        /// </summary>
        public string ComPort { get; set; }

        /// <summary>
        /// Baud rate [bits/second]
        /// </summary>
        public uint BaudRate { get; set; }
    }
}
