/*
 * Settings of the RPC add-in, read from its JSON settings file: the TCP port of the RPC server.
 */
namespace UniversalDataRouter.Entities
{
    public class CatmanRpcSettingsModel
    {
        #region Properties

        public int IpPort { get; set; }

        #endregion
    }
}
