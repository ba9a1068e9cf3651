/*
 * Reads settings from the service's own application configuration and, separately, from the
 * agent's configuration file as raw XML. The typed getter turns a missing or empty setting into
 * null and parses only int and bool.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DiscoveryAgentUpdate.Services
{
    public static class AppSettings
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static bool _debug;

        static AppSettings()
        {
            _debug = GetAppSettingByKey<bool>("Debug") ?? false;
        }

        public static string GetAppSettingByKey(string key)
        {
            return ConfigurationManager.AppSettings.Get(key);
        }

        /// <summary>
        /// Returns null only for a missing or empty value. An unparsable value returns the type's
        /// default because result starts as default(T), not null: "yes" for bool gives false and
        /// "abc" for int gives 0. Struct types other than int and bool always come back as their
        /// default.
        /// </summary>
        public static T? GetAppSettingByKey<T>(string key) where T : struct
        {
            T? result = default(T);

            string appSettingValue = GetAppSettingByKey(key);

            if (string.IsNullOrEmpty(appSettingValue))
            {
                return null;
            }

            if (result is int && int.TryParse(appSettingValue, out int resultInt))
            {
                result = (T)(object)resultInt;
            }
            else if (result is bool)
            {
                if (bool.TryParse(appSettingValue, out bool resultBool))
                {
                    result = (T)(object)resultBool;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects every add element under any appSettings element. A missing file gives an empty
        /// dictionary, a repeated key makes Add throw, and an add element lacking a key or value
        /// attribute throws on .Value.
        /// </summary>
        public static IDictionary<string, string> GetAgentAppSettings(string configPathName)
        {
            var result = new Dictionary<string, string>();
            if (System.IO.File.Exists(configPathName))
            {
                XDocument xDoc = XDocument.Load(configPathName);

                var elements = xDoc.Root.Descendants("appSettings").Descendants("add").ToList(); //to ensure sequential evaluation
                foreach (var element in elements)
                {
                    var key = element.Attribute("key").Value;
                    var value = element.Attribute("value").Value;

                    if (_debug)
                    {
                        _log.Info($"Config appSettings Nodes: key: {key}");
                    }

                    result.Add(key, value);
                }
            }
            else
            {
                _log.Info($"The Discovery Agent Config file does not exist - {configPathName}");
            }

            return result;
        }
    }
}
