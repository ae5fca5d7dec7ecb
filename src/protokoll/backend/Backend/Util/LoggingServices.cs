/*
 * Formats each message as a timestamped, level-tagged line and sends it either to App Center or to
 * a text file. Settings from ConfigurationServices choose the log directory and whether App Center
 * is used, so the first log call triggers loading the configuration. Failures while resolving the
 * path or writing the line are swallowed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace protokoll.backend.Backend.Util
{
    public class LoggingServices
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Error,
            Critical,
            AppCenter
        }

        public static void Log(string message)
        {
            Log(message, LogLevel.Info);
        }

        public static void Log(string message, LogLevel logLevel)
        {
            PrintLog(message, logLevel);
        }


        private static void PrintLog(string message, LogLevel logLevel)
        {
            var dateString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            switch (logLevel)
            {
                case LogLevel.Debug:
                    dateString += " [DEBUG]";
                    break;
                case LogLevel.Info:
                // AppCenter messages carry the INFO tag in the line text; this level only changes
                // where the line is sent.
                case LogLevel.AppCenter:
                    dateString += " [INFO]";
                    break;
                case LogLevel.Error:
                    dateString += " [ERROR]";
                    break;
                case LogLevel.Critical:
                    dateString += " [CRITICAL]";
                    break;
            }

            dateString += "\t" + message;

            try
            {
                // Directory priority is logging.dir if set, then the public Downloads folder when
                // useinternalfilestore is unset, and otherwise the user's documents folder.
                var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);


                if (string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("useinternalfilestore")))
                {
                    path = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                }

                if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("logging.dir")))
                {
                    path = ConfigurationServices.GetConfigSetting("logging.dir");
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // With an App Center id configured, no file is written. Error and Critical become
                // tracked errors, AppCenter becomes an event named by the whole line, and Debug
                // and Info are dropped.
                if (!string.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("appcenterid")))
                {

                    if (logLevel == LogLevel.Error || logLevel == LogLevel.Critical)
                    {
                        Crashes.TrackError(new System.Exception(dateString));
                    }
                    else if (logLevel == LogLevel.AppCenter)
                    {
                        Analytics.TrackEvent(dateString, new Dictionary<string, string>());
                    }
                }
                else
                {
                    // Each line ends with a newline and is appended, so the file grows across
                    // runs.
                    File.AppendAllText(Path.Combine(path, "obvovik_log.txt"), dateString + "\n");
                }


            }
            catch (System.Exception)
            {
            }
        }
    }
}
