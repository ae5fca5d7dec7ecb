/*
 * Starts the webservice host with the given loader, system utilities and optional request types.
 * Once WebserviceHost.Instance is set, later calls do nothing.
 */
using System;
using protokoll.backend.Backend.Util;
using System.Collections.Generic;

namespace protokoll.backend.Backend.Webservice
{
	public class CommunicationServices
	{
        public static void StartCommunicationChannel(IResourceLoader ressourceLoader, 
                                                    ISystemUtilities systemUtilities, List<Type> requestTypes = null)
        {
            if (WebserviceHost.Instance != null) return;

            var webserviceHost = new WebserviceHost(ressourceLoader, systemUtilities) { RequestTypes = requestTypes};
            webserviceHost.StartListening();
        }
    }
}
