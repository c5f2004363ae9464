/*
 * Settings for an HTTP connection: a base address, an API key and a request timeout. None has a
 * default beyond null or zero.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings
{
    public class HttpConnectionSettingsModel
    {
        /// <summary>
        /// Connection URL
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Authentication api key
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Http request timeout in sec
        /// </summary>
        public int HttpRequestTimeoutSec { get; set; }
    }
}
