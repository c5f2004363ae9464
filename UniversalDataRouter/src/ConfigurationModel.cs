/*
 * Root of the configuration, holding the list of external device entries.
 */
using System.Collections.Generic;

namespace UniversalDataRouter
{
    internal class ConfigurationModel
    {
        #region Properties

        public List<ExternalDeviceModel> ExternalDevices { get; set; }

        #endregion
    }
}
