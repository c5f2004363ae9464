/*
 * Describes one configured external device by its identifier, plugin and port.
 */
namespace UniversalDataRouter
{
    internal class ExternalDeviceModel
    {
        #region Properties

        public string Identifier { get; set; }

        public string Plugin { get; set; }

        public int Port { get; set; }

        #endregion
    }
}
