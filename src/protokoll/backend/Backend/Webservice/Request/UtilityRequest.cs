/*
 * Dispatches "utility" methods for quit and minimize, battery level, uploads and transfers, trial
 * notices, settings, tray handling and frontend log messages. Most branches wrap a service or
 * platform call in a JSON response. Quit, when it returns at all, and unknown methods end in a
 * null response. Parameters such as "candidateId", "client" and "msg" are read without checks, so
 * a missing one throws out of this method.
 */
using lernverlauf.core.Backend.Util;
using System;
using protokoll.backend.Backend.Util;
using protokoll.backend.Backend.Webservice.Request;
using lernverlauf.core.Backend.Database;
using lernverlauf.core.Backend.Interface;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice.Request
{
	class UtilityRequest : IWebserviceRequest
    {
        public string GetIdentifier()
        {
            return "utility";
        }
        public Response.IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            DecodedRequestData requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);
            switch (requestData.RequestedMethod)
            {
                case "quit":
                    // closewithinterface takes precedence. Otherwise the process exits only when
                    // windowmode and disableclose are both unset or empty; any other combination
                    // leaves the app running.
                    if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("closewithinterface")))
                    {
                        InterfaceServices.Quit();
                    }
                    else if (String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("windowmode")) && String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("disableclose")))
                    {
                        WebserviceHost.Instance.SystemUtilities.Quit();
                        // Terminates the process with code 0 once the platform quit call has
                        // returned.
                        System.Environment.Exit(0);
                    }
                    
                    break;
                case "minimize":
                    // Minimizes only for the value "true" in any letter case; the response is true
                    // whether or not anything was minimized.
                    if (!String.IsNullOrEmpty(ConfigurationServices.GetConfigSetting("minimizable")))
                    {
                        if (ConfigurationServices.GetConfigSetting("minimizable").ToLower() == "true")
                        {
                            WebserviceHost.Instance.SystemUtilities.MinimizeApplication();
                        }
                    }
                    return new JsonResponse() { Response = true };
                case "batterystate":
                    return new Response.JsonResponse() { Response = WebserviceHost.Instance.SystemUtilities.GetBatteryState() };
                case "upload":
                    return new JsonResponse() { Response = TransferServices.TransferData() };
                case "uploaddbservice":
                    // The two upload variants differ only in the argument: 0 here and 1 for
                    // "uploaddbserviceall".
                    return new JsonResponse() { Response = TransferServices.TransferDataDatabaseServiceUpload(0) };
                case "uploaddbserviceall":
                    return new JsonResponse() { Response = TransferServices.TransferDataDatabaseServiceUpload(1) };
                case "screenshot":
                    return new JsonResponse() { Response = WebserviceHost.Instance.SystemUtilities.GetScreenShotAsBase64() };
                case "savetrialnotice":
                    return new JsonResponse() { Response = UtilityDbServices.InsertTrialNotice(requestData) };
                case "gettrialnotices":
                    return new JsonResponse() { Response = UtilityDbServices.GetTrialNotices() };
                case "cloudupload":
                    // Convert.ToInt32 turns "12" into 12 and throws on a non-numeric id such as
                    // "12a".
                    return new JsonResponse() { Response = CloudServices.UploadData(Convert.ToInt32(requestData.RequestParameter["candidateId"])) };
                case "clouddownload":
                    return new JsonResponse() { Response = InterfaceDbServices.InsertCandidateJson(Convert.ToInt32(requestData.RequestParameter["candidateId"])) };
                case "transferclientlist":
                    // Returns the broadcast services' current client list and uses no request
                    // parameters.
                    return new JsonResponse() { Response = BroadcastServices.AvailableClients };
                case "transfercandidate":
                    return new JsonResponse() { Response = TransferServices.TransferCandidate(Convert.ToInt32(requestData.RequestParameter["candidateId"]), requestData.RequestParameter["client"]) };
                case "settings":
                    // Returns the whole configuration map.
                    return new Response.JsonResponse() { Response = ConfigurationServices.GetConfigSettingMap() };
                case "fromtray":
                    WebserviceHost.Instance.SystemUtilities.FromTray();
                    return new Response.JsonResponse() { Response = true };
                case "totray":
                    WebserviceHost.Instance.SystemUtilities.ToTray();
                    return new Response.JsonResponse() { Response = true };
                case "logginginfomessage":
                    // The "### Frontend: " prefix marks the entry as coming from the frontend.
                    LoggingServices.Log("### Frontend: " + requestData.RequestParameter["msg"]);
                    return new Response.JsonResponse() { Response = true };
            }
            // Reached by unknown methods and after the quit branch.
            return null;
        }
    }
}
