/*
 * Keeps the application's settings in one static string map, loaded on the first read or write
 * from config.xml through the running WebserviceHost's resource loader. Every element below the
 * root becomes a key named by its local name, with its text as the value. When a profile key is
 * present, the matching built-in profile fills in only the keys the file left out, so values from
 * the file win. ReloadConfigFile rebuilds the map on demand, optionally from another loader.
 * SetAppVersionNumber must run before the first load for the appversion entry to pick up that
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using protokoll.backend.Backend.Webservice;

namespace protokoll.backend.Backend.Util
{
    public class ConfigurationServices
    {
        private static string versionNumber = string.Empty;
        /// <summary>
        /// Returns the value given to SetAppVersionNumber, or the built-in literal while none, or
        /// an empty one, has been set.
        /// </summary>
        public static string VersionNumber { get => versionNumber != string.Empty ? versionNumber : "1.1.5"; }
        /// <summary>
        /// Appends the last-write date of the executing assembly's file in dd.MM.yyyy form, in
        /// parentheses after the version number.
        /// </summary>
        public static string Version { get => VersionNumber + " (" + File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("dd.MM.yyyy") + ")"; }
        /// <summary>
        /// Stays null while ReadConfigSettings finds no WebserviceHost, so every later access tries
        /// the load again.
        /// </summary>
        private static Dictionary<string, string> SettingsMap { get; set; }

        /// <summary>
        /// Builds a fresh table on each call, mapping a profile name to its default settings. The
        /// appversion entry copies VersionNumber at the moment of the call and does not follow
        /// later changes.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> GetProfileSettings()
        {
            var profileSettings = new Dictionary<string, Dictionary<string, string>>
            {
                {
                    "sylevex",
                    new Dictionary<string, string> {
                        { "startpage", "interface/schueler_sylevex.html"},
                        { "useinterface" , "true"},
                        { "hidecompletioninfo" , "true"},
                        { "hidedayreport" , "true"},
                        { "interface" , "sylevex"},
                        { "interface.disablebroadcast", "true"},
                        { "useinternalfilestore", "true"},
                        { "syncremarks", "true"},
                        { "interface.enablemessages", "true"},
                        { "interface.messageport", "8002"},
                        { "interface.quithint", "Achtung! Ihre Daten werden erst nach der Beendigung der Fahrstunde am Server gespeichert."},
                        { "showappversioninheader", "true"},
                        { "appversion", VersionNumber }
                    }
                },
                {
                    "vogel",
                    new Dictionary<string, string> {
                        { "startpage", "interface/schueler_vogel.html"},
                        { "cacheoverview", "true"},
                        { "hidecompletioninfo" , "true"},
                        { "useinterfaceidsasident" , "true"},
                        { "hidedayreport" , "true"},
                        { "interface" , "vogel"},
                        { "interface.disablebroadcast", "true"},
                        { "closewithinterface", "true"},
                        { "useinternalfilestore", "true"},
                        { "finishonpause", "true"},
                    }
                },
                {
                    "dravinor",
                    new Dictionary<string, string> {
                        { "startpage", "interface/schueler_dravinor.html"},
                        { "useinterface" , "true"},
                        { "hidedayreport" , "true"},
                        { "hidecompletioninfo" , "true"},
                        { "interface" , "dravinor"},
                        { "interface.disablebroadcast", "true"},
                        { "interface.enablemessages", "true" },
                        { "interface.messageport", "8002" },
                        { "interface.quithint", "Achtung! Ihre Daten werden erst nach der Beendigung der Fahrstunde am Server gespeichert." }
                    }
                },
                 {
                    "velnovik",
                    new Dictionary<string, string> {
                        { "startpage", "interface/schueler_velnovik.html"},
                        { "interface" , "velnovik"},
                        { "useinterfaceondayreport" , "true"},
                        { "cacheoverview" , "true"},
                        { "interface.disablebroadcast", "true"},
                        { "closewithinterface", "true"},
                        { "useinterfaceidsasident", "true"},
                        { "useinternalfilestore", "true"},
                        { "syncremarks", "true"},
                        { "interface.enablemessages", "true"},
                        { "interface.messageport", "8002"},
                        { "interface.quithint", "Achtung! Ihre Daten werden erst nach der Beendigung der Fahrstunde am Server gespeichert."},
                    }
                },
                {
                    "",
                    new Dictionary<string, string>() {  }
                }
            };

            return profileSettings;
        }

        public static void SetAppVersionNumber(string vn)
        {
            versionNumber = vn;
        }

        /// <summary>
        /// Can return null when no WebserviceHost exists yet. Otherwise callers get the shared live
        /// map, so any change they make to it affects every later lookup.
        /// </summary>
        public static Dictionary<string, string> GetConfigSettingMap()
        {
            if (SettingsMap == null)
            {
                SettingsMap = ReadConfigSettings();
            }

            return SettingsMap;

        }

        public static string GetConfigSetting(string key)
        {
            if (SettingsMap == null)
            {
                SettingsMap = ReadConfigSettings();
            }

            // A missing key and a map that could not be loaded both give an empty string, which is
            // why callers test with string.IsNullOrEmpty.
            return SettingsMap != null && SettingsMap.ContainsKey(key) ? SettingsMap[key] : "";
        }

        /// <summary>
        /// Needs a running WebserviceHost if nothing is loaded yet, because ReadConfigSettings then
        /// returns null. The value lives only in memory and is lost on ReloadConfigFile.
        /// </summary>
        public static void SetConfigSetting(string key, string value)
        {
            if (SettingsMap == null)
            {
                SettingsMap = ReadConfigSettings();
            }

            SettingsMap[key] = value;
        }

        /// <summary>
        /// On any parse or lookup failure the catch logs the error and returns what was added so
        /// far. That partial map is already cached in SettingsMap.
        /// </summary>
        private static Dictionary<string, string> ReadConfigSettings()
        {
            var settingsMap = new Dictionary<string, string>();
            try
            {
                if (WebserviceHost.Instance == null)
                {
                    //no backend, return no config
                    return null;
                }

                // cached before reading, because a loader that logs a failed read makes logging
                // read settings, which would read the file again
                SettingsMap = settingsMap;
                var configContent = WebserviceHost.Instance.RessourceLoader.ReadText("config.xml");


                var xmlDoc = XElement.Load(new StringReader(configContent));


                // Descendants walks every element below the root, nested ones included, so a
                // parent element's key gets the joined text of its children. A repeated element
                // name makes Add throw, which ends the loop through the catch.
                foreach (var element in xmlDoc.Descendants())
                {
                    settingsMap.Add(element.Name.LocalName, element.Value);
                }

                if (settingsMap.ContainsKey("profile"))
                {
                    var profileMap = GetProfileSettings();

                    // An unknown profile name throws KeyNotFoundException here, which is caught
                    // and logged. Example: profile vogel plus a startpage in the file keeps the
                    // file's startpage and adds the other vogel keys.
                    foreach (var keyValuePair in profileMap[settingsMap["profile"]])
                    {
                        if (!settingsMap.ContainsKey(keyValuePair.Key))
                            settingsMap.Add(keyValuePair.Key, keyValuePair.Value);
                    }

                }
                else
                {
                    //default
                    settingsMap.Add("showappversioninheader", "true");
                    // Without a profile, the version header is on by default and uses the version
                    // known at load time.
                    settingsMap.Add("appversion", VersionNumber);
                }
            }
            catch (Exception ex)
            {
                LoggingServices.Log("no config found " + ex.Message);
                Console.WriteLine("no config found: " + ex);
            }

            return settingsMap;

        }

        /// <summary>
        /// Replaces the map outright, so values set with SetConfigSetting are dropped. Unlike
        /// ReadConfigSettings, it adds no version defaults when no profile is set. Any failure is
        /// swallowed silently and leaves the entries added up to that point.
        /// </summary>
        public static void ReloadConfigFile(IResourceLoader resourceLoader = null)
        {
            try
            {
                SettingsMap = new Dictionary<string, string>();
                // Without a loader argument this needs WebserviceHost.Instance. If that is null,
                // the exception is swallowed and the map stays empty.
                var configFileContent = resourceLoader == null ? WebserviceHost.Instance.RessourceLoader.ReadText("config.xml") : resourceLoader.ReadText("config.xml");
                var xmlDoc = XElement.Load(new StringReader(configFileContent));


                foreach (var element in xmlDoc.Descendants())
                {
                    SettingsMap.Add(element.Name.LocalName, element.Value);
                }

                if (SettingsMap.ContainsKey("profile"))
                {
                    var profileMap = GetProfileSettings();

                    foreach (var keyValuePair in profileMap[SettingsMap["profile"]])
                    {
                        if (!SettingsMap.ContainsKey(keyValuePair.Key))
                            SettingsMap.Add(keyValuePair.Key, keyValuePair.Value);
                    }

                }
            }catch (Exception)
            {

            }
        }


    }
}
