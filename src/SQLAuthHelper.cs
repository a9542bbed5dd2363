/*
 * Reads appSettings values from the web.config in the folder physPath. Each public getter passes
 * its own fixed key to GetAppSetting, which loads and parses the file again on every call. It then
 * selects the add element with that key and returns its value attribute, or "" when none matches.
 */
using System;
using System.IO;
using System.Xml;

namespace QeDataNet
{
    public static class SQLAuthHelper
    {
        // SQLAuth holds what the server argument holds elsewhere: a server name or a ^SERVER=..^LOGIN=..^PASSWORD=.. string.
        public static String GetSQLauthString(String physPath, String virtualPath)
        {
            return GetAppSetting(physPath, "SQLAuth");
        }

        public static String GetDatabaseString(String physPath, String virtualPath)
        {
            return GetAppSetting(physPath, "Database");
        }

        private static String GetAppSetting(String physPath, String key)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(physPath, "web.config"));
            XmlElement setting = (XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
            return setting == null ? "" : setting.GetAttribute("value");
        }
    }
}
