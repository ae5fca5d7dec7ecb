/*
 * Provides two static startup entry points. InitializeBackend starts the communication channel
 * with a DLL resource loader and the request types found in this assembly. InitializeInterfaces
 * starts optional services according to config flags, then always runs InitInterface and
 * CheckDataUpload. Both methods log exceptions and do not rethrow them.
 */
using System;
using System.Linq;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice;

namespace lernverlauf.core.Backend.Util
{
    public class StartupServices
    {
        /// <summary>
        /// Namespace of the request types; the comparison is exact and ordinal, so types in
        /// sub-namespaces are not included.
        /// </summary>
        public const string WebserviceNamespace = "protokoll.backend.Backend.Webservice.Request";


        /// <summary>
        /// Backend init, loads resources and registers webservice paths
        /// </summary>
        /// <param name="systemUtilities"></param>
        public static void InitializeBackend(ISystemUtilities systemUtilities)
        {
            try
            {
                // setup webservice resource loader
                CommunicationServices.StartCommunicationChannel(
                    new DllResourceLoader("lernverlauf.resources"),
                    systemUtilities,
                    System.Reflection.Assembly.GetExecutingAssembly().GetTypes().Where(
                        t => string.Equals(t.Namespace, WebserviceNamespace, StringComparison.Ordinal)).ToList());
            }
            catch (Exception e)
            {
                LoggingServices.Log("error in init - " + e.Message + "\n" + e.StackTrace, LoggingServices.LogLevel.Critical);
            }
        }

        /// <summary>
        /// Start interface services
        /// </summary>
        public static void InitializeInterfaces()
        {
            // A single try covers every step, so an exception in one step skips all later ones,
            // including InitInterface and CheckDataUpload.
            try
            {
                // Flags must equal exactly "true"; "True" or "1" does not match.
                if (ConfigurationServices.GetConfigSetting("interface.usecloud") == "true")
                {
                    CloudServices.StartUploadCheckTimer();
                }

                // Broadcasting is on by default and is only turned off by a value of exactly
                // "true".
                if (ConfigurationServices.GetConfigSetting("interface.disablebroadcast") != "true")
                {
                    // start broadcast listener and sender
                    BroadcastServices.StartListener();
                    // The listener starts before the sender, so the check timer and listening
                    // socket exist before the first broadcast goes out.
                    BroadcastServices.StartSender();
                }

                if (ConfigurationServices.GetConfigSetting("interface.enablemessages") == "true")
                {
                    // start tcp interface messages client
                    Interface.InterfaceServices.StartInterfaceMessageChannel();
                }

                // universal start
                Interface.InterfaceServices.InitInterface();

                // check for new data to upload
                Interface.InterfaceServices.CheckDataUpload();
            }
            catch (Exception e)
            {
                LoggingServices.Log("error init interfaces " + e.Message + " " + e.StackTrace, LoggingServices.LogLevel.Error);
            }
        }
    }
}
