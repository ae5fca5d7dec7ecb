/*
 * Routes "interface" requests by method name to the interface services. "gui" and "exportcallback"
 * return the GUI function's response, the latter after forcing the "function" parameter to
 * "exportcallback". "login", "logincallback" and unknown methods yield an empty JSON response, and
 * "login" first starts the login.
 */
using lernverlauf.core.Backend.Data;
using lernverlauf.core.Backend.Interface;
using protokoll.backend.Backend.Webservice.Response;

namespace protokoll.backend.Backend.Webservice.Request
{
	class InterfaceRequest : IWebserviceRequest
    {
        public string GetIdentifier()
        {
            return "interface";
        }

        public Response.IWebserviceResponse ProcessRequest(string url, string parameterData, string requestMethod)
        {
            DecodedRequestData requestData = WebserviceUtilities.DecodeRequestData(url, parameterData);
            switch (requestData.RequestedMethod)
            {
                case "gui":
                    return InterfaceServices.CallGuiFunction(requestData);
                case "login":
                    InterfaceServices.Login();
                    break;
                case "logincallback":
                    break;
                case "exportcallback":
                    // Overwrites any "function" value the client sent.
                    requestData.RequestParameter["function"] = "exportcallback";
                    return InterfaceServices.CallGuiFunction(requestData);
            }
            return new protokoll.backend.Backend.Webservice.Response.JsonResponse();
        }
    }
}
