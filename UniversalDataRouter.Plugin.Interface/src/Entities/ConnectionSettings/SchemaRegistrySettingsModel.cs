/*
 * Schema registry access settings. UserInfo joins the user name and password with a colon, so two
 * unset values give ":".
 */
using System.Collections.Generic;

namespace UniversalDataRouter.Plugin.Interface.Entities.ConnectionSettings
{
    public class SchemaRegistrySettingsModel
    {
        public string Url { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public List<string> Topics { get; set; }

        public string UserInfo => $"{Username}:{Password}";
    }
}
